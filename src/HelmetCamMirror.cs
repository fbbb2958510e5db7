/*
 * Sends the game's head-mounted camera to one monitor created by a soft dependency, optionally at
 * a larger render size, and can shrink the radar's camera thumbnail to nothing. Patch adds a
 * postfix to the dependency's monitor initialiser. That postfix starts the Apply coroutine on
 * Plugin.Runner, which retries TryApply until the radar and the target monitor both exist.
 * TryApply calls Sharpen to swap the camera's target texture, then BuildMaterial to clone a
 * monitor material that points at that texture, and reaches the monitor objects through the
 * reflection helpers Monitor, Get and Set. The static fields keep the enlarged texture and the
 * cloned material, so later initialisations reuse them.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TrucTweaks
{
    /// <summary>
    /// Affiche la caméra casque du jeu sur un écran créé par GeneralImprovements, dans une texture
    /// plus grande que celle d'origine, et peut cacher la vignette de cette caméra sur le radar.
    /// On ne touche pas au matériau de l'écran d'origine : on en prend un double.
    /// </summary>
    internal static class HelmetCamMirror
    {
        /// <summary>
        /// Reflected static method that takes an int index and returns a monitor object. It is set
        /// only when the postfix is registered, and Monitor relies on that.
        /// </summary>
        static MethodInfo _getMonitor;

        /// <summary>
        /// The clone shown on the target monitor. It is built once and rebuilt only when the
        /// head-cam texture it points at changes.
        /// </summary>
        static Material _material;
        /// <summary>
        /// The enlarged texture, created on the first Sharpen and then kept for the whole session;
        /// nothing here releases it.
        /// </summary>
        static RenderTexture _sharp;

        // La texture mise en cache dans le matériau : si le jeu en donne une autre,
        // on régénère le matériau au lieu de laisser l'écran noir.
        static RenderTexture _materialRt;

        internal static void Patch(Harmony h)
        {
            // A monitor number of 0 or less turns the feature off. Numbers are 1-based, because
            // TryApply subtracts one before the lookup.
            if (Plugin.HelmetCamMonitor.Value <= 0) return;
            if (!SoftDeps.GeneralImprovements) return; // compat uniquement, rien à faire tout seul

            // When the other camera mod is present, no patch is added at all, so the two never
            // compete for the same camera target.
            if (SoftDeps.Has("Zaggy1024.OpenBodyCams"))
            {
                Plugin.Log.LogInfo("Caméra casque : OpenBodyCams est installé, il s'en charge déjà. Miroir désactivé.");
                return;
            }

            try
            {
                Type monitorsApi = AccessTools.TypeByName("GeneralImprovements.API.MonitorsAPI");
                Type monitorsHelper = AccessTools.TypeByName("GeneralImprovements.Utilities.MonitorsHelper");
                // Both types are looked up by name, so the plugin loads without a hard reference.
                // Any missing piece leaves a null here and the feature is abandoned just below.
                _getMonitor = monitorsApi == null ? null : AccessTools.Method(monitorsApi, "GetMonitorAtIndex", new[] { typeof(int) });
                MethodInfo initialize = monitorsHelper == null ? null : AccessTools.Method(monitorsHelper, "InitializeMonitors");

                if (_getMonitor == null || initialize == null)
                {
                    Plugin.Log.LogWarning("Caméra casque : API de GeneralImprovements introuvable, miroir désactivé.");
                    return;
                }

                // A postfix, so the target monitor already exists when it runs. Every later call
                // of the initialiser runs the whole application again.
                h.Patch(initialize, postfix: new HarmonyMethod(typeof(HelmetCamMirror), nameof(AfterMonitorsCreated)));
                Plugin.Log.LogInfo($"Caméra casque : sera affichée sur l'écran {Plugin.HelmetCamMonitor.Value}.");
            }
            catch (Exception e)
            {
                // A reflection or patch error disables only this feature; the rest of the plugin
                // keeps loading.
                Plugin.Log.LogWarning("Caméra casque : patch impossible : " + e.Message);
            }
        }

        // Après GeneralImprovements : on modifie l'écran qu'il vient de créer.
        static void AfterMonitorsCreated()
        {
            // The coroutine needs a MonoBehaviour host. If Runner is null, nothing happens for
            // this initialisation.
            if (Plugin.Runner != null) Plugin.Runner.StartCoroutine(Apply());
        }

        static IEnumerator Apply()
        {
            // Plusieurs tentatives : le radar (ManualCameraRenderer) peut être créé un peu plus tard.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // The first try comes after 0.1 s and each later one after 0.5 s, so ten attempts
                // span about 4.6 s (0.1 + 9 × 0.5). Real time is used so a scaled game clock
                // cannot stall the retries.
                yield return new WaitForSecondsRealtime(attempt == 0 ? 0.1f : 0.5f);
                if (TryApply(out string why))
                {
                    SessionLog.Write($"CAM  {DateTime.Now:HH:mm:ss}  caméra casque affichée sur l'écran {Plugin.HelmetCamMonitor.Value}");
                    yield break;
                }
                // Only the reason from the last attempt is logged, and only once, rather than a
                // warning on every retry.
                if (attempt == 9)
                    Plugin.Log.LogWarning($"Caméra casque : non affichée ({why}).");
            }
        }

        static bool TryApply(out string why)
        {
            why = "";
            try
            {
                ManualCameraRenderer map = StartOfRound.Instance?.mapScreen;
                if (map == null) { why = "radar absent"; return false; }

                // The camera's own target is read first, then the radar's UI image; either one is
                // enough.
                RenderTexture headRt = map.headMountedCam != null ? map.headMountedCam.targetTexture : null;
                if (headRt == null && map.headMountedCamUI != null)
                    headRt = map.headMountedCamUI.texture as RenderTexture;
                if (headRt == null) { why = "caméra casque du jeu introuvable"; return false; }

                // Turns the 1-based setting into a 0-based index; for example, setting 3 looks up
                // index 2.
                object monitor = Monitor(Plugin.HelmetCamMonitor.Value - 1);
                MeshRenderer screen = monitor == null ? null : Get<MeshRenderer>(monitor, "MeshRenderer");
                if (screen == null) { why = $"écran {Plugin.HelmetCamMonitor.Value} introuvable (AddMoreBetterMonitors/UseBetterMonitors actifs ?)"; return false; }
                // Falls back to 0, the first material slot, when the property is missing.
                int slot = Get<int>(monitor, "ScreenMaterialIndex");

                // Net : la caméra casque rend dans une texture plus grande, à la hauteur réglée.
                headRt = Sharpen(map, headRt);

                // If the texture changed since the clone was built, for example the original on
                // one pass and the enlarged one on a later pass, the clone points at a stale
                // texture. It is destroyed and rebuilt.
                if (_material != null && _materialRt != headRt) { UnityEngine.Object.Destroy(_material); _material = null; }
                if (_material == null)
                {
                    _material = BuildMaterial(headRt);
                    _materialRt = headRt;
                }
                if (_material == null) { why = "matériau impossible à créer"; return false; }

                HideRadarThumbnail(map);

                // Written only when the monitor object has a writable property of that name. The
                // renderer's material array is patched separately below.
                Set(monitor, "OverwrittenMaterial", _material);

                // sharedMaterials hands back a copy of the array, so the changed slot takes effect
                // only when the whole array is assigned back. A slot out of range leaves the
                // renderer alone but still counts as success.
                Material[] materials = screen.sharedMaterials;
                if (slot >= 0 && slot < materials.Length)
                {
                    materials[slot] = _material;
                    screen.sharedMaterials = materials;
                }
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps errors thrown inside the called member, so the inner message is
                // the useful one.
                why = e.InnerException?.Message ?? e.Message;
                return false;
            }
        }

        /// <summary>
        /// Fait rendre la caméra casque dans une texture à la hauteur voulue (largeur au même format),
        /// gardée telle quelle si elle l'est déjà ou si l'originale est déjà assez haute.
        /// </summary>
        static RenderTexture Sharpen(ManualCameraRenderer map, RenderTexture original)
        {
            int height = Plugin.HelmetCamHeight.Value;
            Camera camera = map.headMountedCam;
            // A height of 0 or less turns enlarging off and the original texture is used
            // unchanged.
            if (height <= 0 || camera == null || original == null) return original;
            // The camera was already redirected on an earlier pass, for example when the
            // initialiser runs again.
            if (original == _sharp) return _sharp; // déjà refaite
            // Never downscales: an original at or above the requested height is kept.
            if (original.height >= height) return original; // déjà assez nette

            if (_sharp == null)
            {
                // The width keeps the aspect ratio. With an original of 512×256 and a height of
                // 1080, the width is 1080 × 512 / 256 = 2160. It is at least 16, and Max(1, …)
                // guards against a zero height.
                int width = Mathf.Max(16, Mathf.RoundToInt((float)height * original.width / Mathf.Max(1, original.height)));
                // Copying the descriptor keeps the original's format and depth settings; only the
                // size changes.
                RenderTextureDescriptor d = original.descriptor;
                d.width = width;
                d.height = height;
                _sharp = new RenderTexture(d) { name = "TrucTweaks HelmetCam", filterMode = FilterMode.Bilinear };
                _sharp.Create();
                Plugin.Log.LogInfo($"Caméra casque : image {original.width}x{original.height} -> {width}x{height}.");
            }
            // Both the camera output and the radar image are redirected, so the next TryApply
            // reads _sharp and takes the early return above. _sharp is sized from the first
            // original only.
            camera.targetTexture = _sharp;
            if (map.headMountedCamUI != null) map.headMountedCamUI.texture = _sharp;
            return _sharp;
        }

        static void HideRadarThumbnail(ManualCameraRenderer map)
        {
            // A zero scale hides the thumbnail without disabling its object, so its texture
            // binding stays in place. Nothing here restores the scale.
            if (!Plugin.HideRadarHelmetCam.Value || map.headMountedCamUI == null) return;
            // La vignette est réduite à une échelle nulle.
            map.headMountedCamUI.rectTransform.localScale = Vector3.zero;
        }

        // --------------------------------------------------------------------------
        // Matériau
        // --------------------------------------------------------------------------

        /// <summary>
        /// On copie le matériau d'un écran existant et on y remplace la texture de sa caméra par
        /// celle de la caméra casque. À défaut, on prend un matériau « unlit » standard.
        /// </summary>
        static Material BuildMaterial(RenderTexture headRt)
        {
            // Tries monitor indices 0 to 13 and looks for one whose own camera texture appears in
            // its assigned material. Indices with no monitor come back null and are skipped.
            for (int i = 0; i < 14; i++)
            {
                object monitor = Monitor(i);
                if (monitor == null) continue;

                Camera camera = Get<Camera>(monitor, "Camera");
                Material source = Get<Material>(monitor, "AssignedMaterial");
                if (camera == null || source == null || camera.targetTexture == null) continue;

                // Cloning leaves the source monitor's material untouched.
                Material copy = new Material(source) { name = "TrucTweaks HelmetCam" };
                int patched = 0;
                // Every texture property that held that monitor's camera output is swapped. A
                // clone with no match is destroyed and the next monitor is tried.
                foreach (string property in copy.GetTexturePropertyNames())
                {
                    if (copy.GetTexture(property) == camera.targetTexture)
                    {
                        copy.SetTexture(property, headRt);
                        patched++;
                    }
                }
                if (patched > 0) return copy;
                UnityEngine.Object.Destroy(copy);
            }

            // Plan B : matériau « unlit » standard (HDRP).
            Shader unlit = Shader.Find("HDRP/Unlit");
            // If the shader cannot be found, the result is null and TryApply reports that the
            // material could not be created.
            if (unlit == null) return null;
            Material fallback = new Material(unlit) { name = "TrucTweaks HelmetCam" };
            // _UnlitColorMap is the colour texture property of the HDRP Unlit shader.
            fallback.SetTexture("_UnlitColorMap", headRt);
            return fallback;
        }

        // --------------------------------------------------------------------------
        // Accès aux membres internes (assembly séparée, pas de référence directe)
        // --------------------------------------------------------------------------

        static object Monitor(int i)
        {
            // Any exception from the invoked method becomes null, so callers treat it as no
            // monitor at that index.
            try { return _getMonitor.Invoke(null, new object[] { i }); }
            catch { return null; }
        }

        static T Get<T>(object o, string prop)
        {
            PropertyInfo p = AccessTools.Property(o.GetType(), prop);
            // Returns default(T) when the property is missing or its value is not a T, for example
            // 0 for int and null for reference types.
            return p != null && p.GetValue(o) is T value ? value : default;
        }

        static void Set(object o, string prop, object value)
        {
            PropertyInfo p = AccessTools.Property(o.GetType(), prop);
            // Missing or read-only properties are skipped without any message.
            if (p != null && p.CanWrite) p.SetValue(o, value);
        }
    }
}
