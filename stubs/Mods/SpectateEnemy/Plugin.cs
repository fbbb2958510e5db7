// Stand-in for the SpectateEnemy mod: its BepInEx plug-in and its config ([Enemies]: may each enemy
// type be spectated).
using BepInEx;

namespace SpectateEnemy
{
    [BepInPlugin("SpectateEnemy", "SpectateEnemy", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        static readonly string[] Enemies = { "Crawler", "Flowerman", "Hoarding bug", "Jester", "Spring", "Blob", "Centipede", "Nutcracker" };

        void Awake()
        {
            foreach (var name in Enemies) Config.Bind("Enemies", name, true, "Spectate " + name);
        }
    }
}
