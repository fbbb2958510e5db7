// Stand-in for the GeneralImprovements mod: its 14 ship monitors (MonitorsAPI) and the helper that
// builds them when the ship loads and writes the SHIP SCRAP monitor from the scrap in the ship.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GeneralImprovements.API;
using TMPro;
using UnityEngine;

namespace GeneralImprovements.API
{
    /// <summary>One monitor: its screen renderer and, for a camera monitor, the camera and its material.</summary>
    public class Monitor
    {
        public MeshRenderer MeshRenderer { get; set; }
        public int ScreenMaterialIndex { get; set; }
        public Material OverwrittenMaterial { get; set; }
        public Camera Camera { get; set; }
        public Material AssignedMaterial { get; set; }
    }

    public static class MonitorsAPI
    {
        public static Monitor GetMonitorAtIndex(int index) =>
            index >= 0 && index < Utilities.MonitorsHelper.Monitors.Count ? Utilities.MonitorsHelper.Monitors[index] : null;
    }
}

namespace GeneralImprovements.Utilities
{
    public static class MonitorsHelper
    {
        internal static readonly List<Monitor> Monitors = new List<Monitor>();
        public static List<TextMeshProUGUI> _shipScrapMonitorTexts = new List<TextMeshProUGUI>();

        /// <summary>Builds ShipMonitor1..14 anew: monitors 5 and 6 show a ship camera, monitor 3 the ship's scrap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeMonitors()
        {
            foreach (var old in Monitors) Object.Destroy(old.MeshRenderer.gameObject);
            Monitors.Clear();
            var frame = new Material(Shader.Find("HDRP/Lit")) { name = "MonitorFrame" };
            for (int i = 1; i <= 14; i++)
            {
                var go = new GameObject("ShipMonitor" + i);
                var m = new Monitor { MeshRenderer = go.AddComponent<MeshRenderer>(), ScreenMaterialIndex = 1 };
                m.AssignedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "MonitorScreen" + i };
                if (i == 5 || i == 6)
                {
                    var cam = new GameObject("ShipCamera" + i);
                    cam.transform.SetParent(go.transform, false);
                    m.Camera = cam.AddComponent<Camera>();
                    m.Camera.targetTexture = new RenderTexture(512, 384, 24);
                    m.AssignedMaterial.SetTexture("_UnlitColorMap", m.Camera.targetTexture);
                }
                if (i == 3)
                {
                    var text = new GameObject("ShipScrapText", typeof(RectTransform));
                    text.transform.SetParent(go.transform, false);
                    _shipScrapMonitorTexts = new List<TextMeshProUGUI> { text.AddComponent<TextMeshProUGUI>() };
                }
                m.MeshRenderer.sharedMaterials = new[] { frame, m.AssignedMaterial };
                Monitors.Add(m);
            }
            UpdateCalculatedScrapMonitors(true);
        }

        /// <summary>Counts the scrap lying in the ship and shows it on the SHIP SCRAP monitor.</summary>
        public static void UpdateCalculatedScrapMonitors(bool forceUpdate)
        {
            var scrap = Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.isInShipRoom && g.itemProperties != null && g.itemProperties.isScrap).ToList();
            UpdateGenericTextList(_shipScrapMonitorTexts, $"SHIP SCRAP\n${scrap.Sum(g => g.scrapValue)}\n({scrap.Count} ITEMS)");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateGenericTextList(List<TextMeshProUGUI> textList, string text)
        {
            foreach (var t in textList) if (t != null) t.text = text;
        }
    }
}
