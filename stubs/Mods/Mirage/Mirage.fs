// Stand-in for the Mirage mod (voice imitation by enemies): its BepInEx plug-in.
namespace Mirage

open BepInEx

[<BepInPlugin("qwbarch.Mirage", "Mirage", "1.0.0")>]
type Plugin() =
    inherit BaseUnityPlugin()
