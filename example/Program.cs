// The host's part: loads the stand-in mods and TrucTweaks as BepInEx would, loads the ship
// scene, runs the game loop a few seconds, quits and tells where the files are.
// Usage: dotnet run --project example -- [gameFolder] [mod ...]   (no mod named = all of them)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    static readonly Dictionary<string, Type> Mods = new()
    {
        ["lcvr"] = typeof(LCVR.Plugin),
        ["generalimprovements"] = typeof(GeneralImprovements.Plugin),
        ["shipinventory"] = typeof(ShipInventoryUpdated.Plugin),
        ["sellmyscrap"] = typeof(SellMyScrap.Plugin),
        ["lgu"] = typeof(MoreShipUpgrades.Plugin),
        ["itapi"] = typeof(InteractiveTerminalAPI.Plugin),
        ["openbodycams"] = typeof(OpenBodyCams.Plugin),
        ["mirage"] = typeof(Mirage.Plugin),
        ["spectateenemy"] = typeof(SpectateEnemy.Plugin),
    };

    public static void Boot(string gameFolder, params string[] mods)
    {
        Directory.CreateDirectory(gameFolder);
        Engine.Start(gameFolder);
        Paths.BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
        var types = mods.Length == 0 ? Mods.Values : mods.Select(m => Mods[m.ToLowerInvariant()]);
        Chainloader.Load(types.Append(typeof(TrucTweaks.Plugin)).ToArray());
        ShipScene.Load();
    }

    public static void Main(string[] args)
    {
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        Boot(game, args.Skip(1).ToArray());
        Engine.RunFor(3);
        Application.Quit();
        string root = Paths.BepInExRootPath;
        Console.WriteLine("Player.log      : " + Path.Combine(game, "Player.log"));
        Console.WriteLine("LogOutput.log   : " + Path.Combine(root, "LogOutput.log"));
        Console.WriteLine("Configuration   : " + Path.Combine(Paths.ConfigPath, TrucTweaks.Plugin.Guid + ".cfg"));
        var logs = new DirectoryInfo(Path.Combine(root, "TrucTweaks")).GetFiles("session_*.log");
        Console.WriteLine("Log de session  : " + logs.OrderBy(f => f.Name).LastOrDefault()?.FullName);
    }
}
