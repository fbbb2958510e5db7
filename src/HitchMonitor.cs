/*
 * Measures the real duration of every frame and writes a GEL line to the session log for each
 * frame at or over the threshold. Each line carries the last marker set through Event, whether a
 * gen-0 collection ran, managed memory and the loaded scene count. Markers come from scene load
 * and unload callbacks here and from static calls by other classes. Per-minute counters are
 * flushed as a MIN line when the wall-clock minute changes. On quit a FIN line reports the
 * duration buckets and the session log is closed.
 */
using BepInEx;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace TrucTweaks;

/// <summary>
/// Note les gels du jeu dans le journal de session : toute image plus longue
/// que le seuil configuré, mesurée avec Time.realtimeSinceStartupAsDouble.
///
/// Pour relier un gel à ce qui se passait, on garde aussi : le dernier
/// événement de la partie (atterrissage, levier, fin de round…), le
/// ramasse-miettes qui a tourné pendant l'image, le nombre de scènes chargées
/// et la mémoire du jeu. Un résumé par minute et un bilan en fin de session
/// complètent le journal.
/// </summary>
internal class HitchMonitor : MonoBehaviour
{
    /// <summary>
    /// Static so that Event works from patches without a component instance; every later GEL line
    /// repeats it.
    /// </summary>
    static string _lastEvent = "démarrage";
    static double _lastEventAt;
    double _prev;
    int _gc0;
    int _frames;
    int _hitches;
    int _gcInMinute;
    double _worst;
    long _mutedAtMinuteStart;
    double _minuteStart;
    int _minute = -1;
    /// <summary>
    /// Hitch counts by duration: under 250 ms, 250 to 500 ms, 500 to 1000 ms, and 1 s or more.
    /// </summary>
    readonly int[] _buckets = new int[4];

    void Awake()
    {
        _prev = Time.realtimeSinceStartupAsDouble;
        _gc0 = GC.CollectionCount(0);
        // The handlers are never removed; the component lasts as long as the game because its
        // object survives scene loads.
        SceneManager.sceneLoaded += (s, mode) => Event($"scène chargée : {s.name} ({mode})");
        SceneManager.sceneUnloaded += s => Event($"scène déchargée : {s.name}");
    }

    /// <summary>
    /// Pose un repère dans le journal de session ; il est aussi repris sur
    /// chaque ligne de gel qui suit.
    /// </summary>
    internal static void Event(string label)
    {
        _lastEvent = label;
        _lastEventAt = Time.realtimeSinceStartupAsDouble;
        Write($"EVT  {DateTime.Now:HH:mm:ss.fff}  {label}");
    }

    static void Write(string line)
    {
        SessionLog.Write(line);
    }

    internal static void Raw(string line) => SessionLog.Write(line);

    void Update()
    {
        var now = Time.realtimeSinceStartupAsDouble;
        var dt = now - _prev;
        _prev = now;
        // Only generation-0 counts are compared; a rise since the previous frame means at least
        // one collection ran during this frame.
        var gc = GC.CollectionCount(0);
        var gcDelta = gc - _gc0;
        _gc0 = gc;
        _frames++;
        _gcInMinute += gcDelta;
        if (dt > _worst)
        {
            _worst = dt;
        }
        var ms = dt * 1000.0;
        if (ms >= Plugin.HitchThresholdMs.Value)
        {
            _hitches++;
            // Example: a 300 ms frame goes to bucket 1 and a 1200 ms frame to bucket 3. Bucket 0
            // takes every hitch under 250 ms, whatever the threshold.
            _buckets[ms < 250.0 ? 0 : ms < 500.0 ? 1 : ms < 1000.0 ? 2 : 3]++;
            // Memory is the managed heap divided by 1048576 with integer division, so 157286400
            // bytes prints as 150.
            Write($"GEL  {DateTime.Now:HH:mm:ss.fff}  {ms,6:0} ms | GC:{(gcDelta > 0 ? "OUI" : "non")} | " +
                $"{GC.GetTotalMemory(false) / 1048576} Mo | " +
                $"{_lastEvent} (il y a {now - _lastEventAt:0.0} s) | {SceneManager.sceneCount} scènes");
            // Frames of a second or more also reach the BepInEx log as warnings.
            if (ms >= 1000.0)
            {
                Plugin.Log.LogWarning($"Gel de {ms:0} ms (dernier événement : {_lastEvent})");
            }
        }

        if (!Plugin.MinuteSummary.Value)
        {
            return;
        }
        // The first frame only records the current minute and mute count; no summary is written
        // until the minute changes.
        var minute = DateTime.Now.Minute;
        if (_minute == -1)
        {
            _minute = minute;
            _minuteStart = now;
            _mutedAtMinuteStart = LogFilter.Muted;
            return;
        }
        if (minute != _minute)
        {
            var mutedInMinute = LogFilter.Muted - _mutedAtMinuteStart;
            // The line is labelled with the minute that just ended, and frames are divided by the
            // seconds counted, so 4320 frames over 60 s gives 72.0 img/s.
            Write($"MIN  {DateTime.Now.AddMinutes(-1):HH:mm}  {_frames / (now - _minuteStart),5:0.0} img/s | " +
                $"pire {_worst * 1000.0,5:0} ms | gels {_hitches} | GC {_gcInMinute} | " +
                $"{GC.GetTotalMemory(false) / 1048576} Mo | messages coupés {mutedInMinute}");
            _minute = minute;
            _minuteStart = now;
            _frames = 0;
            _hitches = 0;
            _gcInMinute = 0;
            _worst = 0.0;
            _mutedAtMinuteStart = LogFilter.Muted;
        }
    }

    void OnApplicationQuit()
    {
        Write($"FIN  {DateTime.Now:HH:mm:ss}  gels 100-250 ms: {_buckets[0]}, 250-500 ms: {_buckets[1]}, " +
            $"0,5-1 s: {_buckets[2]}, >1 s: {_buckets[3]} | messages coupés au total : {LogFilter.Muted}");
        // With hitch logging off this component is never added, so the file is not closed here.
        SessionLog.Close();
    }
}
