/*
 * Mutes, on this client only, voice streams attached to enemies that chase the local player, stand
 * in clear line of sight nearby, or are part of a group of voiced enemies. A postfix on the
 * stream's InitializeAudioReceiver decides once per phrase and records the result in _silenced,
 * keyed by the stream component's instance ID. A postfix on the voice component's FixedUpdate
 * looks up that key and applies the mute again after every tick. A stream that later gets no
 * reason is unmuted and removed. Everything is found by name, and the feature stays off if any
 * piece is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TrucTweaks
{
    /// <summary>
    /// Voix de Mirage portées par les mobs : on coupe localement la source audio d'un mob qui
    /// te poursuit, qui est à découvert tout près, ou qui fait partie d'un groupe de mobs à voix.
    ///
    /// Mirage remet la source en route à chaque tick : on la recoupe APRÈS son FixedUpdate.
    /// </summary>
    internal static class MirageQuiet
    {
        /// <summary>
        /// Maps the instance ID of a stream component to its AudioSource. An entry means the
        /// stream's current phrase stays muted.
        /// </summary>
        static readonly Dictionary<int, AudioSource> _silenced = new Dictionary<int, AudioSource>();
        static PropertyInfo _audioSource;
        static Type _voiceType;

        internal static void Patch(HarmonyLib.Harmony h)
        {
            // Without the dependency, no patch is added at all.
            if (!SoftDeps.Has("qwbarch.Mirage")) return;
            try
            {
                Type stream = AccessTools.TypeByName("Mirage.Unity.AudioStream+AudioStream");
                _voiceType = AccessTools.TypeByName("Mirage.Unity.MimicVoice+MimicVoice");
                // On décide au début de chaque phrase (InitializeAudioReceiver), et l'état est tenu
                // dans un dictionnaire par flux.
                MethodInfo phraseStart = stream == null ? null : AccessTools.Method(stream, "InitializeAudioReceiver");
                MethodInfo voiceTick = _voiceType == null ? null : AccessTools.Method(_voiceType, "FixedUpdate");
                _audioSource = stream == null ? null : AccessTools.Property(stream, "AudioSource");
                // The private audioStream field is only checked here. The tick postfix receives it
                // through Harmony's triple-underscore injection, which needs the field to exist.
                if (phraseStart == null || voiceTick == null || _audioSource == null
                    || AccessTools.Field(_voiceType, "audioStream") == null)
                {
                    Plugin.Log.LogWarning("Mirage : version non reconnue, voix laissées telles quelles.");
                    return;
                }
                h.Patch(phraseStart, postfix: new HarmonyMethod(typeof(MirageQuiet), nameof(OnPhraseStart)));
                h.Patch(voiceTick, postfix: new HarmonyMethod(typeof(MirageQuiet), nameof(AfterMirageTick)));
                Plugin.Log.LogInfo($"Mirage : mobs repérés silencieux (rayon {Plugin.MirageQuietDistance.Value} m, groupe {Plugin.MirageQuietCrowd.Value}).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mirage : patch impossible : " + e.Message);
            }
        }

        /// <summary>Au début de chaque phrase : on décide, pour le REPRENDRE ensuite à chaque tick.</summary>
        static void OnPhraseStart(Component __instance)
        {
            try
            {
                if (__instance == null) return;
                // This key must match the one AfterMirageTick computes from the voice's
                // audioStream field, which holds the same component.
                int key = __instance.GetInstanceID();
                var source = _audioSource.GetValue(__instance) as AudioSource;
                var enemy = __instance.GetComponentInParent<EnemyAI>();
                // Streams with no source, or not under an enemy, are forgotten so an old mute is
                // not applied again.
                if (source == null || enemy == null) { _silenced.Remove(key); return; }

                string reason = Reason(enemy);
                if (reason == null)
                {
                    // Unmutes only streams this class muted; mutes set elsewhere are left alone.
                    if (_silenced.Remove(key)) source.mute = false;
                    return;
                }
                // The indexer overwrites any earlier entry for the same stream, so duplicates
                // cannot pile up.
                _silenced[key] = source;
                source.mute = true;
                SessionLog.Write($"VOX  {DateTime.Now:HH:mm:ss}  {enemy.enemyType?.enemyName ?? enemy.name} muet ({reason})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mirage : " + e.Message); }
        }

        /// <summary>
        /// Après chaque tick de Mirage : on recoupe la source du flux si sa phrase doit rester silencieuse.
        /// </summary>
        static void AfterMirageTick(object ___audioStream)
        {
            // Quick exit for the usual case where nothing is muted.
            if (_silenced.Count == 0) return;
            Component stream = ___audioStream as Component;
            if (stream == null || !_silenced.TryGetValue(stream.GetInstanceID(), out AudioSource source)) return;
            // A destroyed AudioSource compares equal to null, so its stale entry is dropped
            // instead of being kept forever.
            if (source != null) { source.mute = true; return; }
            _silenced.Remove(stream.GetInstanceID());
        }

        /// <summary>Pourquoi ce mob doit se taire, ou `null` s'il garde sa voix.</summary>
        static string Reason(EnemyAI enemy)
        {
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            StartOfRound sor = StartOfRound.Instance;
            // No local player, no round object or a dead enemy all mean the voice is kept.
            if (local == null || sor == null || enemy.isEnemyDead) return null;

            // Prefers the active camera and falls back to the player's own camera. Without either,
            // the voice is kept.
            Transform eyes = sor.activeCamera != null ? sor.activeCamera.transform
                           : local.gameplayCamera != null ? local.gameplayCamera.transform : null;
            if (eyes == null) return null;
            Vector3 eye = eyes.position;
            float range = Plugin.MirageQuietDistance.Value;
            // Distance is measured from the camera, not the body. The chase rule allows twice the
            // range: with a range of 10 m, a chasing enemy at 18 m is muted and one at 21 m is
            // not.
            float dist = Vector3.Distance(eye, enemy.transform.position);

            // 1. Il te poursuit, jusqu'à deux fois le rayon.
            if (!local.isPlayerDead && enemy.targetPlayer == local && enemy.movingTowardsTargetPlayer && dist <= range * 2f)
                return $"te poursuit, {dist:0} m";

            // 2. Il est en ligne de vue directe, dans le rayon.
            if (dist <= range && InPlainSight(eye, enemy, sor))
                return $"à découvert, {dist:0} m";

            // 3. Plusieurs mobs à voix dans le rayon.
            int crowd = Plugin.MirageQuietCrowd.Value;
            // A threshold of 1 or less turns this rule off. The enemy counts itself when the voice
            // component is on its own object: with a threshold of 3, it plus two other voiced
            // enemies in range is enough.
            if (crowd > 1 && dist <= range)
            {
                int nearby = 0;
                // Without a RoundManager, nearby stays 0 and this rule never fires.
                var all = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
                if (all != null)
                    foreach (EnemyAI other in all)
                        if (other != null && !other.isEnemyDead
                            && Vector3.Distance(eye, other.transform.position) <= range
                            && other.GetComponent(_voiceType) != null) nearby++;   // seuls les mobs à voix comptent
                if (nearby >= crowd) return $"{nearby} mobs autour";
            }
            return null;
        }

        static bool InPlainSight(Vector3 eye, EnemyAI enemy, StartOfRound sor)
        {
            // Aims at the enemy's eye transform, or one unit above its origin when it has none.
            Vector3 target = enemy.eye != null ? enemy.eye.position : enemy.transform.position + Vector3.up;
            // Any collider on that mask between the two points blocks sight. Triggers are ignored,
            // so trigger volumes never hide an enemy.
            return !Physics.Linecast(eye, target, sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }
    }
}
