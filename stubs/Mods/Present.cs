// Stand-ins for two mods that the plug-in only checks for by GUID (SellMyScrap, OpenBodyCams):
// each is a loaded BepInEx plug-in and nothing more.
using BepInEx;

namespace SellMyScrap { [BepInPlugin("com.github.zehsteam.SellMyScrap", "SellMyScrap", "1.0.0")] public class Plugin : BaseUnityPlugin { } }
namespace OpenBodyCams { [BepInPlugin("Zaggy1024.OpenBodyCams", "OpenBodyCams", "1.0.0")] public class Plugin : BaseUnityPlugin { } }
