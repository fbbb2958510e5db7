// Test helpers: the host's part, as the example does it. One game per test run (Harmony patches
// are process-wide), and separate runs of the example for another mod set or a prepared folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    static string _game;

    /// <summary>The shared game folder: every mod but OpenBodyCams (it turns the helmet cam mirror off) and
    /// TrucTweaks loaded, the ship scene loaded.</summary>
    public static string Game
    {
        get
        {
            if (_game == null)
            {
                _game = Directory.CreateTempSubdirectory("truc").FullName;
                Program.Boot(_game, "lcvr", "generalimprovements", "shipinventory", "sellmyscrap", "lgu", "itapi", "mirage", "spectateenemy");
                Engine.Frame();
            }
            return _game;
        }
    }

    /// <summary>Reads a file that the game may still be writing.</summary>
    public static string Read(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(s).ReadToEnd();
    }

    public static string PlayerLog => Read(Path.Combine(Game, "Player.log"));
    public static string BepInExLog(string game = null) => Read(Path.Combine(game ?? Game, "BepInEx", "LogOutput.log"));
    public static string SessionLog(string game = null) =>
        Read(Directory.GetFiles(Path.Combine(game ?? Game, "BepInEx", "TrucTweaks"), "session_*.log").Max());

    /// <summary>Runs the example in its own process on that folder with those mods; returns what it printed.</summary>
    public static string Run(string game, params string[] mods)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { exe, game }.Concat(mods)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }
}
