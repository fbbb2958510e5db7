/*
 * Keeps one text file per game session under the BepInEx root, shared by every part of the mod
 * through the static Write. Open deletes older files, creates the new one with a header and must
 * come before any write. Close flushes and drops the writer. Every I/O failure is caught, so
 * logging never interrupts the game.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TrucTweaks;

/// <summary>
/// Un fichier par session sous BepInEx/TrucTweaks/, seuls les plus récents
/// sont gardés. Partagé par les différentes parties du mod, pour voir d'un
/// coup d'œil ce qui se passait au même instant.
/// </summary>
internal static class SessionLog
{
    /// <summary>
    /// Null before Open, after a failed Open and after Close; Write then does nothing.
    /// </summary>
    static StreamWriter _w;

    internal static void Open()
    {
        try
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "TrucTweaks");
            Directory.CreateDirectory(dir);
            // On ne garde que les 15 derniers fichiers.
            foreach (var f in new DirectoryInfo(dir).GetFiles("session_*.log")
                         .OrderByDescending(f => f.Name).Skip(15))
            {
                // Names embed a timestamp that sorts chronologically, so descending name order is
                // newest first; the 15 newest survive and the new file makes 16.
                f.Delete();
            }
            // AutoFlush writes each line straight to disk, so the log survives a crash or freeze;
            // UTF8Encoding(true) puts a byte order mark at the start.
            _w = new StreamWriter(Path.Combine(dir, $"session_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log"), false, new UTF8Encoding(true))
            {
                AutoFlush = true
            };
            _w.WriteLine("# TrucTweaks 1.5.1 — heures locales du PC.");
            _w.WriteLine($"# GEL = image de plus de {Plugin.HitchThresholdMs.Value:0} ms : heure, durée | " +
                "ramasse-miettes pendant l'image | mémoire C# | dernier événement (il y a X s) | scènes chargées");
            _w.WriteLine("# EVT = moment de la partie, MIN = résumé par minute, OBJ = objets consommés (clé, trappe), " +
                "PAN = panneau terminal, CAM = caméra casque, SPC = spectateur, VOX = voix Mirage coupées");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Impossible d'ouvrir le log de session : " + ex.Message);
        }
    }

    internal static void Write(string line)
    {
        try { _w?.WriteLine(line); }
        catch { }
    }

    internal static void Close()
    {
        try { _w?.Flush(); _w?.Dispose(); _w = null; }
        catch { }
    }
}
