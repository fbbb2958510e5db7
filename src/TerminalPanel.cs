/*
 * Adds a world-space, trigger-clickable panel beside the VR keyboard of the ship terminal. It
 * hooks the terminal by Harmony postfixes and sends commands to it by typing them into its input
 * line. When the terminal opens, the panel is built once per terminal, parented next to the
 * NonNativeKeyboard component and shown one frame later. It is hidden when the terminal quits or
 * is disabled, or when the local player dies. Each Refresh redraws the current tab by reusing
 * pooled buttons and labels laid out in top-left pixel coordinates. Most button actions call Send,
 * which submits the command and refreshes the panel at once and again shortly after. While the
 * panel is visible, the hand ray interactors are limited by reflection to the panel and keyboard
 * layers, and they are restored on hide.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrucTweaks;

// Gros boutons cliquables à la gâchette dans le terminal de l'intérieur du vaisseau, posés à côté du
// clavier virtuel LCVR (NonNativeKeyboard). Sans VR active, pas de panneau.
internal class TerminalPanel : MonoBehaviour
{
    // Panneau posé à côté du grand écran NonNative (clavier LCVR non natif) de l'intérieur.
    private const float W = 760f, H = 1000f, Pad = 10f;
    /// <summary>
    /// Vertical offsets measured downward from the panel's top edge (Rect negates y). The 10-row
    /// grid starts at 192 and each row takes RowH + Gap = 62, so the last row ends at 192 + 9*62 +
    /// 56 = 806, above the first footer row at 826. The footer rows end at 882 and 946, and the
    /// status line runs from 952 to 992 inside the 1000-unit height.
    /// </summary>
    private const float HeaderY = 8f, TabsY = 64f, ToolY = 128f, GridY = 192f, FootY1 = 826f, FootY2 = 890f, StatusY = 952f;
    private const float RowH = 56f, Gap = 6f;
    private const int Cols = 2, Rows = 10, PerPage = Cols * Rows;

    /// <summary>
    /// Background is the only slightly translucent colour. From their use: BtnOnCol marks the
    /// current selection, BtnWarnCol marks actions with effects or a pending confirmation,
    /// BtnDimCol marks paging buttons that can't move, and BtnRedCol is the close button.
    /// </summary>
    private static readonly Color BgCol = new Color(0.01f, 0.06f, 0.02f, 0.94f);
    private static readonly Color BtnCol = new Color(0.04f, 0.22f, 0.07f, 1f);
    private static readonly Color BtnOnCol = new Color(0.1f, 0.5f, 0.16f, 1f);
    private static readonly Color BtnWarnCol = new Color(0.55f, 0.32f, 0.02f, 1f);
    private static readonly Color BtnDimCol = new Color(0.05f, 0.1f, 0.06f, 1f);
    private static readonly Color BtnRedCol = new Color(0.45f, 0.06f, 0.05f, 1f);
    private static readonly Color TextCol = new Color(0.62f, 1f, 0.62f, 1f);

    /// <summary>
    /// Single live panel. It is replaced when a different terminal opens and cleared in OnDestroy.
    /// </summary>
    internal static TerminalPanel Instance;

    private Terminal _terminal;
    private Canvas _canvas;
    private RectTransform _root, _dynamic;
    private TMP_FontAsset _font;
    private TextMeshProUGUI _header, _status;
    /// <summary>
    /// _visible gates every refresh path. _refreshQueued allows at most one delayed refresh
    /// coroutine at a time.
    /// </summary>
    private bool _visible, _refreshQueued;
    private Tab _tab = Tab.Lunes;
    /// <summary>
    /// Current page per grid key ("moons", "shop0", "codes"...). The page survives tab switches and
    /// BuildGrid clamps it each time it draws.
    /// </summary>
    private readonly Dictionary<string, int> _pages = new Dictionary<string, int>();   // pages par écran, conservées
    /// <summary>
    /// _qty is the item purchase count, kept in 1..24 by SetQuantity. _shopSub indexes the four
    /// shop sub-tabs and _infoSub the three info sub-tabs.
    /// </summary>
    private int _qty = 1, _shopSub, _infoSub;
    /// <summary>
    /// Text of the last action, shown in the status line on each Refresh.
    /// </summary>
    private string _lastSent = "";
    // Recycling : on ne détruit pas les boutons entre deux pages — on les ré-utilise (plus
    // de garbage string-heavy à chaque refresh, bien plus propre sur un écran physique).
    private readonly List<TextMeshProUGUI> _lblPool = new List<TextMeshProUGUI>();
    /// <summary>
    /// Buttons are handed out in order from index _btnUsed, which Refresh resets to 0, so the same
    /// build order reuses the same objects.
    /// </summary>
    private readonly List<PooledButton> _btnPool = new List<PooledButton>();
    /// <summary>
    /// The button's rect, its Button, its text and the PanelClick component that holds the panel
    /// and the Action to run.
    /// </summary>
    private class PooledButton { public RectTransform Rt; public Button B; public TextMeshProUGUI Lbl; public PanelClick Click; }

    /// <summary>
    /// One grid cell: rich-text label, click action and fill colour.
    /// </summary>
    private class Entry
    {
        public string Label;
        public Action Click;
        public Color Color = BtnCol;
    }

    /// <summary>
    /// Tab order here matches the order of the tab buttons in BuildTabs.
    /// </summary>
    private enum Tab { Lunes, Magasin, Codes, Radar, Messages, Infos, Vente }

    /// <summary>
    /// Keyboard transform: the anchor used by Place, and the source of the second layer in the ray
    /// mask.
    /// </summary>
    private RectTransform _kb;
    /// <summary>
    /// Time of the last accepted click, used for the 0.25 s debounce in AcceptClick.
    /// </summary>
    private float _lastClickTime;

    // Rayons d'interaction restreints aux UI des panneaux/clavier (détecté au runtime, sans référence de build).
    private class RayBackup { public Component Ray, Visual; public PropertyInfo Mask, Grad; public object OldMask, OldGrad; }
    /// <summary>
    /// Static backups of the original ray masks and gradients. A non-empty list means the rays are
    /// currently tuned.
    /// </summary>
    private static readonly List<RayBackup> _rays = new List<RayBackup>();
    /// <summary>
    /// Static, so it outlives panel rebuilds: each distinct pointer name is logged only once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> SeenPointers = new HashSet<string>();

    // ---------- ouverture / fermeture ----------

    internal static void OnTerminalOpened(Terminal t)
    {
        // Started on Plugin.Runner, not on the panel, because a hidden panel's GameObject is
        // inactive or may not exist yet, and Unity can't start a coroutine on an inactive object.
        if (!Plugin.PanelEnabled.Value || t == null)
            return;
        Plugin.Runner.StartCoroutine(OpenNextFrame(t));
    }

    // Le panneau apparaît UNE FRAME APRÈS l'ouverture du terminal ; un panneau déjà créé pour ce
    // terminal est réutilisé, sinon il est recréé.
    private static System.Collections.IEnumerator OpenNextFrame(Terminal t)
    {
        // Resumes on the next frame. The terminal or the local player may have gone by then, hence
        // the recheck.
        yield return null;
        if (t == null || Local == null)
            yield break;                                          // plus de terminal, ou pas de joueur local
        // A panel built for another terminal is destroyed and replaced. Destroy is deferred to the
        // end of the frame, and OnDestroy only clears Instance if it still points to that old
        // panel.
        if (Instance == null || Instance._terminal != t)
        {
            if (Instance != null)
                Destroy(Instance.gameObject);
            Instance = Create(t);
            // Create returns null when no VR keyboard is found. Instance then stays null, so the
            // next terminal opening searches again.
            if (Instance == null)
                yield break;                                      // pas de VR active -> rien à faire
        }
        Instance.Show();
    }

    internal static void CloseAll()
    {
        if (Instance != null)
            Instance.Hide();
    }

    /// <summary>
    /// Order matters: Place sets the scale before it reads lossyScale. _visible must be true before
    /// Refresh, or Refresh returns at once. The panel's layer was copied from the keyboard in
    /// Create, so both mask bits are often the same layer.
    /// </summary>
    private void Show()
    {
        DisableSpectatorRay();
        Place();
        _visible = true;
        gameObject.SetActive(true);
        TuneUiRays(true, gameObject.layer, _kb != null ? _kb.gameObject.layer : gameObject.layer);
        Refresh();
    }

    /// <summary>
    /// StopAllCoroutines cancels any pending RefreshLater or SendManyRoutine before they reset
    /// their own flags. The flags are cleared here directly so they don't stay stuck for the next
    /// Show.
    /// </summary>
    private void Hide()
    {
        _visible = false;
        _refreshQueued = false;
        _batching = false;
        StopAllCoroutines();
        TuneUiRays(false, 0, 0);
        // Unity's overloaded null check: Hide can run from a postfix after this object was
        // destroyed.
        if (this != null && gameObject != null)
            gameObject.SetActive(false);
    }

    // Pendant le terminal, les rayons d'interaction ne touchent plus que les UI des panneaux/clavier :
    // on change le masque de l'XRRayInteractor et on remplace son gradient de rayon invalide par un
    // dégradé translucide. On remet tout à la fermeture.
    private static void TuneUiRays(bool on, int panelLayer, int kbLayer)
    {
        // All reflection is wrapped. A failure only logs a warning and leaves the rays as they
        // were.
        try
        {
            if (!on)
            {
                // Restore path: puts back each saved mask and gradient, then empties the backup
                // list so the next Show captures fresh originals.
                foreach (var r in _rays)
                {
                    if (r.Ray != null && r.Mask != null) r.Mask.SetValue(r.Ray, r.OldMask);
                    if (r.Visual != null && r.Grad != null) r.Grad.SetValue(r.Visual, r.OldGrad);
                }
                _rays.Clear();
                return;
            }
            // Already tuned. Tuning twice would save the tuned values as the "originals" and lose
            // the real ones.
            if (_rays.Count > 0) return;
            // Example: panel on layer 5 and keyboard on layer 5 give mask 1<<5 = 32. Layers 5 and
            // 8 would give 32 | 256 = 288.
            LayerMask uiLayers = (1 << panelLayer) | (1 << kbLayer);
            // 1) le rayon invalide est remplacé par un dégradé translucide, qui laisse voir le moniteur.
            // 2) le rayon ne cible plus que les UI des panneaux/clavier (masque), pour ne rien toucher d'autre.
            foreach (string rayName in new[] { "Left Ray Interactor", "Right Ray Interactor" })
            {
                // Each hand is looked up by object name. A missing hand is skipped and gets no
                // backup entry.
                var go = GameObject.Find(rayName);
                if (go == null) continue;
                var pair = new RayBackup();
                // Components are matched by type name, so the XR Interaction Toolkit types need no
                // compile-time reference.
                foreach (var c in go.GetComponents<Component>())
                {
                    string typ = c.GetType().Name;
                    if (typ == "XRRayInteractor") { pair.Ray = c; pair.Mask = AccessTools.Property(c.GetType(), "raycastMask"); }
                    else if (typ == "XRInteractorLineVisual") { pair.Visual = c; pair.Grad = AccessTools.Property(c.GetType(), "invalidColorGradient"); }
                }
                // The mask is only touched when the property really is a LayerMask. Otherwise Mask
                // is nulled so the restore path skips it.
                if (pair.Ray != null && pair.Mask != null && pair.Mask.PropertyType == typeof(LayerMask))
                {
                    pair.OldMask = pair.Mask.GetValue(pair.Ray);
                    pair.Mask.SetValue(pair.Ray, uiLayers);
                }
                else pair.Mask = null;
                if (pair.Visual != null && pair.Grad != null && pair.Grad.PropertyType == typeof(Gradient))
                {
                    pair.OldGrad = pair.Grad.GetValue(pair.Visual);
                    pair.Grad.SetValue(pair.Visual, VisibleRay());
                }
                else pair.Grad = null;
                // The entry is stored even when neither part matched. Its null fields make the
                // restore loop a no-op for it.
                _rays.Add(pair);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Panneau : réglage des rayons de visée : " + ex.Message); }
    }

    // Dégradé du rayon pendant le terminal : blanc, alpha qui chute le long du rayon (0,6 -> 0,25),
    // bien visible près de la main puis plus discret. Pas de blanc opaque.
    private static Gradient VisibleRay()
    {
        // A new Gradient on each call, assigned to the line visual's invalid-target colour.
        var g = new Gradient();
        g.mode = GradientMode.Blend;
        g.alphaKeys = new[] { new GradientAlphaKey(0.6f, 0f), new GradientAlphaKey(0.25f, 1f) };
        g.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        return g;
    }

    /// <summary>
    /// Guard so that destroying an old panel after it was replaced doesn't clear the new Instance.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    // ---------- construction ----------

    private static TerminalPanel Create(Terminal t)
    {
        // Any exception while building is logged and yields null, which the caller treats like "no
        // VR".
        try
        {
            // Panneau VR UNIQUEMENT : il se colle au clavier LCVR (NonNativeKeyboard). Pas de VR -> pas d'overlay.
            var tgRaycaster = AccessTools.TypeByName("UnityEngine.XR.Interaction.Toolkit.UI.TrackedDeviceGraphicRaycaster");
            Component kb = FindLcvrKeyboard(t);
            if (tgRaycaster == null || kb == null)
            {
                Plugin.Log.LogInfo("Panneau terminal : pas de VR active (clavier LCVR introuvable), panneau désactivé pour cette partie.");
                return null;
            }
            var go = new GameObject("TrucTweaks.TerminalPanel", typeof(RectTransform));
            // Sibling of the keyboard: both share the same parent space, so Place can work from
            // the keyboard's corners and rotation.
            go.transform.SetParent(kb.transform.parent, false);     // enfant de LA CAISSE : même espace local
            go.layer = kb.gameObject.layer;
            var panel = go.AddComponent<TerminalPanel>();
            panel._terminal = t;
            panel._root = (RectTransform)go.transform;
            // The canvas is 760x1000 local units with a centred pivot, and Place positions it by
            // that centre.
            panel._root.sizeDelta = new Vector2(W, H);
            panel._root.pivot = new Vector2(0.5f, 0.5f);
            panel._canvas = go.AddComponent<Canvas>();
            panel._canvas.renderMode = RenderMode.WorldSpace;
            // Même caméra que le clavier LCVR -> le pointeur VR le vise. TOUJOURS au-dessus (sinon le
            // rayon le traverse et vise le terrain derrière).
            Canvas kbCanvas = kb.GetComponentInParent<Canvas>();
            if (kbCanvas != null)
            {
                panel._canvas.worldCamera = kbCanvas.worldCamera;
                // One sorting step above the keyboard's canvas, drawn with the same camera.
                panel._canvas.sortingOrder = kbCanvas.sortingOrder + 1;
            }
            // Adds the XR graphic raycaster so the ray interactors can hit this canvas's graphics.
            go.AddComponent(tgRaycaster);

            TMP_FontAsset f = t.inputFieldText != null ? t.inputFieldText.font : null;
            // Uses the terminal's font when it has the accented glyphs and "$" the labels need.
            // Otherwise it uses the TMP default font, and falls back to the terminal font when
            // there is no default.
            panel._font = (f != null && f.HasCharacters("éèàçê$")) ? f : (TMP_Settings.defaultFontAsset ?? f);
            panel.BuildStatic();
            panel._kb = kb.transform as RectTransform;
            // Built hidden; Show activates it.
            go.SetActive(false);
            return panel;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Panneau terminal : création impossible : " + e);
            return null;
        }
    }

    // Place le panneau à côté du clavier LCVR, dans son plan, décalé et tourné selon la config.
    private void Place()
    {
        // The scale is applied first because the world size below is read back from lossyScale.
        if (_kb == null) return;
        transform.localScale = Vector3.one * Plugin.PanelScale.Value;
        Vector3[] c = new Vector3[4];
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[3]-c[0] runs
        // along the bottom edge and c[1]-c[0] up the left edge.
        _kb.GetWorldCorners(c);
        Vector3 right = c[3] - c[0];
        // A zero-size keyboard gives no usable edge, so the axis falls back to the keyboard's own
        // transform axis.
        if (right.sqrMagnitude < 0.000001f) right = _kb.right;
        right.Normalize();
        Vector3 up = c[1] - c[0];
        if (up.sqrMagnitude < 0.000001f) up = _kb.up;
        up.Normalize();
        Vector3 zAxis = Vector3.Cross(right, up).normalized;
        // World units per panel unit. Example: lossyScale 0.0005 makes the panel 0.38 wide and 0.5
        // high in world space.
        float s = transform.lossyScale.x;
        float w = W * s, h = H * s;
        // `onRight` is true for any PanelSide value other than "Left" (case-insensitive). In that
        // case the panel goes past the keyboard's bottom-right corner, in the +right direction.
        // For "Left" it goes from the bottom-left corner in the -right direction.
        bool onRight = !string.Equals(Plugin.PanelSide.Value, "Left", StringComparison.OrdinalIgnoreCase);
        float gap = 0.03f;
        Vector3 anchor = onRight ? c[3] : c[0];
        // The centre sits w/2 + 0.03 beyond the chosen corner and h/2 up, so the panel's bottom
        // lines up with the keyboard's bottom. Example: w = 0.38 puts the centre 0.22 from the
        // corner.
        Vector3 pos = anchor + (onRight ? 1f : -1f) * right * (gap + w / 2f) + up * (h / 2f);
        // Config offsets are added along the keyboard's own right, up and normal axes.
        pos += right * Plugin.PanelOffsetX.Value + up * Plugin.PanelOffsetY.Value + zAxis * Plugin.PanelOffsetZ.Value;
        transform.position = pos;
        transform.rotation = _kb.rotation;
        if (Mathf.Abs(Plugin.PanelYaw.Value) > 0.01f)
        {
            // Hinge point: the panel edge nearest the keyboard. The yaw sign is mirrored between
            // the two sides, so one config angle folds either side the same way.
            Vector3 center = onRight ? (pos - right * (w / 2f)) : (pos + right * (w / 2f));
            transform.RotateAround(center, up, onRight ? Plugin.PanelYaw.Value : -Plugin.PanelYaw.Value);
        }
    }

    // Trouve le clavier virtuel LCVR dans le terminal (composant "NonNativeKeyboard").
    private static Component FindLcvrKeyboard(Terminal t)
    {
        // Searches from the terminal's grandparent, or from the scene root when there isn't one,
        // and includes inactive children. The first NonNativeKeyboard with a RectTransform wins.
        Transform root = (t.transform.parent != null && t.transform.parent.parent != null) ? t.transform.parent.parent : t.transform.root;
        foreach (var c in root.GetComponentsInChildren<Component>(true))
        {
            if (c != null && c.GetType().Name == "NonNativeKeyboard" && c.transform is RectTransform)
                return c;
        }
        return null;
    }

    // Fond, en-tête et statut fixes ; le contenu recyclé va dans "Contenu".
    private void BuildStatic()
    {
        // The background takes raycasts, so a ray landing between buttons stops on the panel
        // instead of passing through it.
        var bg = Rect("Fond", _root, 0, 0, W, H).gameObject.AddComponent<Image>();
        bg.color = BgCol;
        bg.raycastTarget = true;
        // Header and status are parented to _root, not _dynamic, so Label creates them outside the
        // pool and Refresh only rewrites their text.
        _header = Label(_root, Pad, HeaderY, 740, 48, "", 26, TextAlignmentOptions.Left);
        _status = Label(_root, Pad, StatusY, 740, 40, "", 20, TextAlignmentOptions.Left);
        // Full-size container for all pooled content. It is created after the background, so it is
        // drawn above it.
        _dynamic = Rect("Contenu", _root, 0, 0, W, H);
    }

    // Hook : le terminal a changé d'écran -> re-render immédiat (pas d'attente).
    internal static void NotifyTerminalChanged()
    {
        // Called after every LoadNewNode. It is skipped during SendMany so each code in a series
        // doesn't rebuild the panel.
        if (Instance != null && Instance._visible && !Instance._batching)
            Instance.Refresh();
    }

    /// <summary>
    /// While one delayed refresh is pending, later requests are dropped together with their own
    /// delay.
    /// </summary>
    private void RefreshSoon(float delay = 0.4f)
    {
        if (!_visible || _refreshQueued)
            return;
        _refreshQueued = true;
        StartCoroutine(RefreshLater(delay));
    }

    private IEnumerator RefreshLater(float delay)
    {
        // Real time, so the delay is unaffected by Time.timeScale.
        yield return new WaitForSecondsRealtime(delay);
        _refreshQueued = false;
        if (_visible)
            Refresh();
    }

    // ---------- contenu ----------

    private void Refresh()
    {
        if (!_visible || _terminal == null)
            return;
        try
        {
            // Each Button or Label call from here on takes the next pool slot in order.
            _btnUsed = 0;            // recycling : on repart du début du pool
            _lblUsed = 0;
            _header.text = HeaderText();
            _status.text = _lastSent.Length > 0 ? "> " + _lastSent : "Vise un bouton et appuie sur la gâchette.";

            // While Itapi reports its menu as open, the tabs are replaced by a navigation pad with
            // only the confirm/cancel/close footer row.
            if (Itapi.IsActive)              // mod de maj du vaisseau ouvert : une pastille de navigation
            {
                BuildItapiPad();
                BuildFooter(false);
            }
            else
            {
                BuildTabs();
                switch (_tab)
                {
                    case Tab.Lunes: BuildMoons(); break;
                    case Tab.Magasin: BuildShop(); break;
                    case Tab.Codes: BuildCodes(); break;
                    case Tab.Radar: BuildRadar(); break;
                    case Tab.Messages: BuildMessages(); break;
                    case Tab.Infos: BuildInfos(); break;
                    case Tab.Vente: BuildSell(); break;
                }
            }
            // Pooled objects left over from a longer previous page are deactivated rather than
            // destroyed.
            for (int i = _btnUsed; i < _btnPool.Count; i++)       // boutons en trop de la page précédente
                if (_btnPool[i].Rt.gameObject.activeSelf) _btnPool[i].Rt.gameObject.SetActive(false);
            for (int i = _lblUsed; i < _lblPool.Count; i++)
                if (_lblPool[i].gameObject.activeSelf) _lblPool[i].gameObject.SetActive(false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Panneau terminal : erreur d'affichage : " + e);
        }
    }

    /// <summary>
    /// Decides whether a pointer click should run its action. Example: clicks at t = 3.00 and t =
    /// 3.10 s run only the first, because the second falls within 0.25 s.
    /// </summary>
    internal bool AcceptClick(PointerEventData e)
    {
        string name = PointerName(e);
        // HashSet.Add returns true only the first time a name is seen.
        if (SeenPointers.Add(name))        // chaque nouveau pointeur logué UNE fois (diagnostic)
            SessionLog.Write($"PAN  {DateTime.Now:HH:mm:ss}  clic reçu de : {name}");
        // Clicks from any pointer whose name contains "Spectator" are refused.
        if (name.IndexOf("Spectator", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        if (Time.unscaledTime - _lastClickTime < 0.25f)
            return false;
        _lastClickTime = Time.unscaledTime;
        return true;
    }

    // Nom du pointeur qui a déclenché OnPointerClick (interactor + rayon/main), pour filtrer ceux qui ne
    // servent à rien dans le terminal (ex. le droit pointé vers le moniteur du jeu) et voir ce qui existe.
    private static string PointerName(PointerEventData e)
    {
        // XR UI event data exposes an "interactor" property, read by reflection. Other event types
        // fall back to their type name, and null or errors give "?".
        try
        {
            var p = e?.GetType().GetProperty("interactor");
            if (p?.GetValue(e) is Component c) return c.GetType().Name + " / " + c.gameObject.name;
            return e?.GetType().Name ?? "?";
        }
        catch { return "?"; }
    }

    // Le rayon spectateur de LCVR peut rester actif alors qu'on est VIVANT. Le panneau n'étant visible
    // que vivant, ce rayon est forcément parasite à ce moment-là -> on le coupe.
    private static void DisableSpectatorRay()
    {
        try
        {
            PlayerControllerB p = Local;
            // Only acts for a living local player. Dead players use the spectator ray themselves.
            if (p == null || p.isPlayerDead) return;                // mort : ses propres rayons, on ne touche pas
            GameObject go = GameObject.Find("Spectator Ray Interactor");
            if (go == null) return;
            // Only enabled ray and line-visual components are switched off, and each one is logged
            // once as it is cut.
            var behaviours = go.GetComponents<Behaviour>();
            foreach (Behaviour b in behaviours)
            {
                string typ = b.GetType().Name;
                if (b.enabled && (typ == "XRRayInteractor" || typ == "XRInteractorLineVisual"))
                {
                    b.enabled = false;
                    SessionLog.Write($"PAN  {DateTime.Now:HH:mm:ss}  rayon spectateur LCVR actif alors qu'on est vivant : coupé ({typ})");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Panneau : rayon spectateur : " + e.Message); }
    }

    /// <summary>
    /// Example: 60 credits in orbit with 130 of a 300 quota and 3 days left gives "&lt;b&gt;60
    /// $&lt;/b&gt;  ·  En orbite  ·  Quota 130/300  ·  J-3". Mathf.Max keeps the day count from
    /// going below 0.
    /// </summary>
    private string HeaderText()
    {
        var round = StartOfRound.Instance;
        string loc = round == null ? "" : (round.inShipPhase ? "En orbite" : (round.currentLevel != null ? round.currentLevel.PlanetName + (round.shipHasLanded ? " (posé)" : "") : ""));
        string quota = "";
        var tod = TimeOfDay.Instance;
        if (tod != null)
            quota = $"  ·  Quota {tod.quotaFulfilled}/{tod.profitQuota}  ·  J-{Mathf.Max(0, tod.daysUntilDeadline)}";
        return $"<b>{_terminal.groupCredits} $</b>  ·  {loc}{quota}";
    }

    // ----- onglets -----

    private void BuildTabs()
    {
        var tabs = new List<(Tab, string)>
        {
            (Tab.Lunes, "LUNES"), (Tab.Magasin, "SHOP"), (Tab.Codes, "CODES"), (Tab.Radar, "RADAR"),
            (Tab.Messages, "MSG"), (Tab.Infos, "INFOS"), (Tab.Vente, "VENTE"),
        };
        // Seven tabs share 740 units minus six gaps: (740 - 36) / 7 ≈ 100.6 each.
        float w = (740 - (tabs.Count - 1) * Gap) / tabs.Count;
        for (int i = 0; i < tabs.Count; i++)
        {
            var tb = tabs[i];
            // `tb` is a fresh local per iteration, so each lambda keeps its own tab.
            Button(_dynamic, Pad + i * (w + Gap), TabsY, w, RowH, tb.Item2, 22, tb.Item1 == _tab ? BtnOnCol : BtnCol,
                () => { _tab = tb.Item1; Refresh(); }, TextAlignmentOptions.Center);
        }
    }

    /// <summary>Grille 2 x Rows paginée avec pied fixe (navigation + confirmer / annuler).</summary>
    private void BuildGrid(string key, List<Entry> entries, string emptyText, int rows = Rows)
    {
        // Entries fill by column: the first `rows` go down the left column, then the right one.
        // Example: 25 entries with rows 10 gives 2 pages, and page 2 shows entries 21-25 in the
        // first five left-hand rows.
        int perPage = Cols * rows;
        if (entries.Count == 0)
        {
            // Empty list: a text label takes the grid area, and only the confirm/cancel/close row
            // is drawn.
            Label(_dynamic, Pad, GridY + 10, 740, 200, emptyText, 24, TextAlignmentOptions.TopLeft);
            BuildFooter(false);
            return;
        }
        int pages = Mathf.Max(1, Mathf.CeilToInt((float)entries.Count / perPage));
        if (!_pages.TryGetValue(key, out int page)) page = 0;
        // Clamping keeps a stored page valid when the list shrinks, e.g. page 3 of a list now 1
        // page long becomes page 1.
        page = Mathf.Clamp(page, 0, pages - 1);
        _pages[key] = page;
        // Two columns of (740 - 6) / 2 = 367 units.
        float w = (740 - ((Cols - 1) * Gap)) / Cols;
        for (int i = 0; i < perPage; i++)
        {
            int idx = page * perPage + i;
            if (idx >= entries.Count)
                break;
            var e = entries[idx];
            int col = i / rows;
            int row = i % rows;
            // Row y example: row 3 is at 192 + 3*62 = 378.
            Button(_dynamic, Pad + col * (w + Gap), GridY + row * (RowH + Gap), w, RowH, e.Label, 21, e.Color, e.Click, TextAlignmentOptions.Left);
        }
        BuildFooter(pages > 1, key, page, pages);
    }

    private void BuildFooter(bool paging, string key = null, int page = 0, int pages = 1)
    {
        // Three equal columns: (740 - 2*6) / 3 = 242.67.
        const float w = 242.66667f;
        if (paging)
        {
            // The lambdas capture this build's page and page count. At either end the button is
            // dimmed and its click does nothing.
            Button(_dynamic, Pad, FootY1, w, RowH, "<< page", 22, page > 0 ? BtnCol : BtnDimCol,
                () => { if (page > 0) { _pages[key] = page - 1; Refresh(); } }, TextAlignmentOptions.Center);
            Label(_dynamic, Pad + w + Gap, FootY1, w, RowH, $"{page + 1} / {pages}", 24, TextAlignmentOptions.Center);
            Button(_dynamic, Pad + 2 * (w + Gap), FootY1, w, RowH, "page >>", 22, page < pages - 1 ? BtnCol : BtnDimCol,
                () => { if (page < pages - 1) { _pages[key] = page + 1; Refresh(); } }, TextAlignmentOptions.Center);
        }
        // CONFIRMER turns orange when the current terminal node is waiting for a yes/no.
        bool confirmWaits = TerminalWaitsForConfirm();
        Button(_dynamic, Pad, FootY2, w, RowH, "CONFIRMER", 24, confirmWaits ? BtnWarnCol : BtnCol,
            () => Send("confirm"), TextAlignmentOptions.Center);
        Button(_dynamic, Pad + w + Gap, FootY2, w, RowH, "ANNULER", 24, BtnCol,
            () => Send("deny"), TextAlignmentOptions.Center);
        Button(_dynamic, Pad + 2 * (w + Gap), FootY2, w, RowH, "FERMER X", 24, BtnRedCol,
            CloseTerminal, TextAlignmentOptions.Center);
    }

    /// <summary>Rangée d'actions contextuelles (sous-onglets, filtres).</summary>
    private void Toolbar(params (string Label, Color Color, Action Click)[] items)
    {
        // A null Click turns the item into a plain text label, used for hints.
        if (items.Length == 0)
            return;
        // Example: four items get (740 - 18) / 4 = 180.5 units each.
        float w = (740 - (items.Length - 1) * Gap) / items.Length;
        for (int i = 0; i < items.Length; i++)
        {
            var it = items[i];
            if (it.Click == null)
                Label(_dynamic, Pad + i * (w + Gap), ToolY, w, RowH, it.Label, 22, TextAlignmentOptions.Center);
            else
                Button(_dynamic, Pad + i * (w + Gap), ToolY, w, RowH, it.Label, 21, it.Color, it.Click, TextAlignmentOptions.Center);
        }
    }

    /// <summary>Le terminal attend deja un oui/non : mettre en evidence le bouton CONFIRMER.</summary>
    private bool TerminalWaitsForConfirm()
    {
        // True for a confirmation node, or for a node whose options include the noun word
        // "confirm".
        TerminalNode n = _terminal.currentNode;
        if (n == null) return false;
        if (n.isConfirmationNode) return true;
        return n.terminalOptions != null && n.terminalOptions.Any(o => o?.noun != null && o.noun.word == "confirm");
    }

    // ----- Lunes -----

    private void BuildMoons()
    {
        var round = StartOfRound.Instance;
        var entries = new List<Entry>();
        foreach (var m in Catalog.Moons(_terminal))
        {
            // Hidden moons are skipped unless the config shows them. Shown hidden moons get a "* "
            // prefix, and the current moon gets "> ".
            if (m.Hidden && !Plugin.PanelShowHiddenMoons.Value)
                continue;
            bool current = round != null && round.currentLevel == m.Level;
            string w = Weather(m.Level);
            string label = (current ? "> " : "") + (m.Hidden ? "* " : "") + m.Level.PlanetName + "  <color=#ffd35a>" + m.Cost + "$</color>" + (w.Length > 0 ? "  <color=#ff9a6a>" + w + "</color>" : "");
            // The route word is copied to a local so the lambda sends this moon's word.
            string word = m.Word;
            entries.Add(new Entry
            {
                Label = label,
                Click = () => { Send("route " + word); },
                Color = current ? BtnOnCol : BtnCol,
            });
        }
        // Only a hint: the route command is sent in any phase, and the terminal decides.
        string hint = (round != null && round.inShipPhase) ? "Choisis la lune puis CONFIRMER" : "Route possible seulement en orbite";
        Toolbar((hint, BtnCol, null));
        BuildGrid("moons", entries, "Aucune lune trouvée dans le terminal.");
    }

    /// <summary>
    /// Known weather values get a French label. Any other non-negative value shows its enum name,
    /// and negative values show nothing.
    /// </summary>
    private static string Weather(SelectableLevel l)
    {
        var w = l.currentWeather;
        switch (w)
        {
            case LevelWeatherType.None: return "";
            case LevelWeatherType.DustClouds: return "Poussière";
            case LevelWeatherType.Rainy: return "Pluie";
            case LevelWeatherType.Stormy: return "Orage";
            case LevelWeatherType.Foggy: return "Brouillard";
            case LevelWeatherType.Flooded: return "Inondé";
            case LevelWeatherType.Eclipsed: return "Éclipse";
            default: return w >= 0 ? w.ToString() : "";
        }
    }

    // ----- Magasin -----

    private void BuildShop()
    {
        string[] subs = { "Objets", "Amélio.", "Déco", "Véhicules" };
        var toolbar = new List<(string, Color, Action)>();
        for (int i = 0; i < subs.Length; i++)
        {
            // Index copy so each sub-tab lambda keeps its own value.
            int idx = i;
            toolbar.Add((subs[i], idx == _shopSub ? BtnOnCol : BtnCol, () => { _shopSub = idx; Refresh(); }));
        }
        Toolbar(toolbar.ToArray());

        var entries = new List<Entry>();
        var goodsShop = Catalog.Shop(_terminal);
        if (_shopSub == 0)
        {
            foreach (var s in goodsShop.Where(s => s.Kind == ShopKind.Item))
            {
                string word = s.Word;
                string sale = s.SalePercent > 0 ? $"  <color=#7fd7ff>-{s.SalePercent}%</color>" : "";
                entries.Add(new Entry
                {
                    Label = $"{s.Name}  <color=#ffd35a>{s.Price}$</color>{sale}",
                    Click = () => { Send($"buy {word} {_qty}"); _pendingBuyWord = word; },
                });
            }
            // Nine rows leave the tenth row free for QuantityRow, at y = 192 + 9*62 = 750.
            BuildGrid("shop0", entries, "Aucun objet en vente.", 9);
            QuantityRow();
            return;
        }
        // Sub-tab 1 is upgrades, 2 is decorations and 3 is vehicles. Each has its own page key,
        // "shop1" to "shop3".
        var kind = _shopSub == 1 ? ShopKind.Upgrade : (_shopSub == 2 ? ShopKind.Decor : ShopKind.Vehicle);
        foreach (var s in goodsShop.Where(s => s.Kind == kind))
        {
            string word = s.Word;
            entries.Add(new Entry
            {
                Label = $"{s.Name}  <color=#ffd35a>{s.Price}$</color>",
                Click = () => { Send("buy " + word); },
            });
        }
        string empty = kind == ShopKind.Decor ? "Rien en déco cette semaine (ou tout est déjà acheté)." : "Rien à acheter ici (déjà tout acheté ?).";
        BuildGrid("shop" + _shopSub, entries, empty);
    }

    private void QuantityRow()
    {
        float y = GridY + 9 * (RowH + Gap);
        // Five cells of (740 - 24) / 5 = 143.2. The label spans two cells plus a gap, then come
        // "-", the count and "+".
        float cell = (740 - 4 * Gap) / 5;
        Label(_dynamic, Pad, y, cell * 2 + Gap, RowH, "Quantité :", 24, TextAlignmentOptions.Right);
        Button(_dynamic, Pad + 2 * (cell + Gap), y, cell, RowH, "-", 30, BtnCol, () => SetQuantity(_qty - 1), TextAlignmentOptions.Center);
        Label(_dynamic, Pad + 3 * (cell + Gap), y, cell, RowH, _qty.ToString(), 30, TextAlignmentOptions.Center);
        Button(_dynamic, Pad + 4 * (cell + Gap), y, cell, RowH, "+", 30, BtnCol, () => SetQuantity(_qty + 1), TextAlignmentOptions.Center);
    }

    private void SetQuantity(int q)
    {
        // Example: "+" at 24 stays 24, and "-" at 1 stays 1.
        _qty = Mathf.Clamp(q, 1, 24);
        // Si un achat est en attente de confirmation : on rejette puis on reconfirme avec la nouvelle quantité.
        string pending = _pendingBuyWord;
        // When a purchase is still waiting for confirmation, it is denied without a refresh and
        // re-sent with the new count. The word is then stored again, since each Send clears it,
        // and the status text is overwritten with a prompt.
        if (pending != null && TerminalWaitsForConfirm())
        {
            Send("deny", refresh: false);
            Send($"buy {pending} {_qty}");
            _pendingBuyWord = pending;
            Click($"buy {pending} {_qty} : CONFIRMER pour valider");
            return;
        }
        // Nothing pending: just redraw so the count label updates.
        Refresh();
    }

    // ----- Codes (radar porte/piège) -----

    private void BuildCodes()
    {
        // Cible radar courante (la personne qu'on suit par défaut : soi-même, un joueur, un booster).
        var round = StartOfRound.Instance;
        // Codes are sorted by distance from the radar's current target. The defaults ("toi" and
        // the local player's transform) apply when the map has no valid target.
        Transform target = null; string targetName = "toi";
        try
        {
            var map = round?.mapScreen;
            if (map != null && map.radarTargets != null && map.targetTransformIndex >= 0 && map.targetTransformIndex < map.radarTargets.Count)
            {
                target = map.radarTargets[map.targetTransformIndex].transform;
                targetName = map.radarTargets[map.targetTransformIndex].name;
            }
        }
        catch { }
        if (target == null && Local != null)
            target = Local.transform;

        // Each code carries Code, Type, Distance and State. The mass-off buttons below filter this
        // list by Type.
        var codes = Catalog.Codes(target);
        Toolbar(
            // Changer ici la cible radar d'abord, puis re-trier les codes par distance depuis là.
            ("Près de " + targetName + "  >>", BtnOnCol, () =>
            {
                var map = StartOfRound.Instance?.mapScreen;
                if (map == null) return;
                // Moves the radar to its next target, then redraws after 0.3 s so the new target's
                // name and distances show.
                map.SwitchRadarTargetForward(true);
                Click("cible radar suivante");
                RefreshSoon(0.3f);
            }),
            ("Actualiser", BtnCol, () => Refresh()),
            ("Tourelles OFF", BtnWarnCol, () => SendMany(codes.Where(c => c.Type == "Tourelle").Select(c => c.Code))),
            ("Mines OFF", BtnWarnCol, () => SendMany(codes.Where(c => c.Type == "Mine").Select(c => c.Code))));
        var entries = codes.Select(c => new Entry
        {
            Label = $"<b>{c.Code.ToUpperInvariant()}</b>  {c.Type}  <color=#ffd35a>{c.Distance:0} m</color>  {c.State}",
            Color = c.Type == "Porte" ? BtnCol : BtnWarnCol * 0.8f + BtnCol * 0.2f,
            Click = () => { Send(c.Code); RefreshSoon(0.6f); },
        }).ToList();
        BuildGrid("codes", entries, "Aucun code : il faut être posé sur une lune avec des portes ou des pièges.");
    }

    // ----- Radar -----

    private void BuildRadar()
    {
        var map = StartOfRound.Instance?.mapScreen;
        // "view monitor" and "switch" are plain terminal commands.
        Toolbar(("Carte sur l'écran", BtnCol, () => Send("view monitor", refresh: true)),
                ("Cible suivante", BtnCol, () => Send("switch", refresh: true)));
        var entries = new List<Entry>();
        if (map != null && map.radarTargets != null)
        {
            for (int i = 0; i < map.radarTargets.Count; i++)
            {
                var rt = map.radarTargets[i];
                if (rt == null || rt.transform == null)
                    continue;
                int idx = i;
                bool cur = idx == map.targetTransformIndex;
                // Players go one way; non-player targets get follow, ping and flash entries.
                if (!rt.isNonPlayer)
                {
                    var p = rt.transform.GetComponent<PlayerControllerB>();
                    // Skips player slots that nobody controls and that aren't dead. Dead players
                    // stay, marked "(mort)".
                    if (p != null && !p.isPlayerControlled && !p.isPlayerDead)
                        continue;                                       // joueur non contrôlé, pas une vraie cible
                    string dead = p != null && p.isPlayerDead ? "  <color=#ff6a6a>(mort)</color>" : "";
                    entries.Add(new Entry
                    {
                        Label = (cur ? "> " : "") + "Suivre " + rt.name + dead,
                        Click = () => { map.SwitchRadarTargetAndSync(idx); Click("suivre " + rt.name); RefreshSoon(0.4f); },
                        Color = cur ? BtnOnCol : BtnCol,
                    });
                }
                else
                {
                    entries.Add(new Entry
                    {
                        Label = (cur ? "> " : "") + "Booster " + rt.name,
                        Click = () => { map.SwitchRadarTargetAndSync(idx); Click("suivre booster " + rt.name); RefreshSoon(0.4f); },
                        Color = cur ? BtnOnCol : BtnCol,
                    });
                    entries.Add(new Entry
                    {
                        Label = "   PING " + rt.name,
                        Click = () => { map.PingRadarBooster(idx); Click("ping " + rt.name); },
                    });
                    entries.Add(new Entry
                    {
                        Label = "   FLASH " + rt.name,
                        Click = () => { map.FlashRadarBooster(idx); Click("flash " + rt.name); },
                        Color = BtnWarnCol,
                    });
                }
            }
        }
        BuildGrid("radar", entries, "Aucune cible radar.");
    }

    // ----- Messages signal translator -----

    private void BuildMessages()
    {
        // Searched on each refresh, so the tab changes as soon as the translator exists.
        var translator = UnityEngine.Object.FindObjectOfType<SignalTranslator>();
        if (translator == null)
        {
            Toolbar(("Signal translator pas acheté (SHOP > Amélio.)", BtnCol, null));
            BuildGrid("msg", new List<Entry>(), "Sans signal translator, les messages ne partent pas.");
            return;
        }
        Toolbar(("Message affiché à tous (10 lettres max)", BtnCol, null));
        // Messages come from a comma-separated config value. They are trimmed, empty items are
        // dropped, and each is cut to Rows (10) characters. Example: "hello world" becomes "hello
        // worl".
        var entries = Plugin.PanelMessages.Value
            .Split(',').Select(m => m.Trim())
            .Where(m => m.Length > 0)
            .Select(m => m.Length > Rows ? m.Substring(0, Rows) : m)
            .Select(m => new Entry { Label = m, Click = () => Send("transmit " + m) })
            .ToList();
        BuildGrid("msg", entries, "Aucun message prêt (config [Panel] SignalMessages).");
    }

    // ----- Infos du terminal -----

    private void BuildInfos()
    {
        string[] subs = { "Bestiaire", "Journaux", "Commandes" };
        var toolbar = new List<(string, Color, Action)>();
        for (int i = 0; i < subs.Length; i++)
        {
            int idx = i;
            toolbar.Add((subs[i], idx == _infoSub ? BtnOnCol : BtnCol, () => { _infoSub = idx; Refresh(); }));
        }
        Toolbar(toolbar.ToArray());

        var entries = new List<Entry>();
        if (_infoSub == 0)
        {
            // Scanned IDs are de-duplicated and bounds-checked against enemyFiles before use.
            foreach (int id in _terminal.scannedEnemyIDs.Distinct())
            {
                if (id < 0 || id >= _terminal.enemyFiles.Count)
                    continue;
                var node = _terminal.enemyFiles[id];
                if (node == null)
                    continue;
                bool fresh = _terminal.newlyScannedEnemyIDs.Contains(id);
                entries.Add(new Entry
                {
                    Label = (fresh ? "<color=#ffd35a>NEW</color> " : "") + Clean(node.creatureName, "Créature " + id),
                    Click = () => ShowNode(node, id, true),
                });
            }
            // Sorting is ordinal and ignores case. Labels starting with the "<color" tag of the
            // NEW marker begin with '<', which sorts before letters, so new entries come first.
            entries.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            BuildGrid("best", entries, "Bestiaire vide : scanne des monstres pour les débloquer.");
            return;
        }
        if (_infoSub == 1)
        {
            foreach (int id in _terminal.unlockedStoryLogs.Distinct())
            {
                if (id < 0 || id >= _terminal.logEntryFiles.Count)
                    continue;
                var node = _terminal.logEntryFiles[id];
                if (node == null)
                    continue;
                bool fresh = _terminal.newlyUnlockedStoryLogs.Contains(id);
                entries.Add(new Entry
                {
                    Label = (fresh ? "<color=#ffd35a>NEW</color> " : "") + Clean(node.creatureName, "Journal " + id),
                    Click = () => ShowNode(node, id, false),
                });
            }
            // Logs are left in unlock order.
            BuildGrid("logs", entries, "Aucun journal trouvé pour l'instant.");
            return;
        }
        // Commandes
        void Add(string label, string cmd) => entries.Add(new Entry
        {
            Label = label,
            Click = () => Send(cmd),
        });
        Add("Ferraille restante (scan)", "scan");
        Add("Objets rangés (storage)", "storage");
        Add("Liste des lunes (texte)", "moons");
        Add("Magasin (texte)", "store");
        Add("Autres commandes (other)", "other");
        Add("Aide (help)", "help");
        // Extra commands appear only when the matching optional mods are present.
        if (SoftDeps.ShipInventory)
            Add("Inventaire du vaisseau (trappe)", "ship");
        if (SoftDeps.LateGameUpgrades)
            Add("Améliorations Lategame (lgu)", "lgu");
        BuildGrid("cmds", entries, "");
    }

    /// <summary>Affiche une page descriptive (créature ou journal) sur le terminal et la marque
    /// comme lue.</summary>
    private void ShowNode(TerminalNode node, int id, bool creature)
    {
        try
        {
            // The NEW mark is removed before LoadNewNode, because that call's postfix already
            // refreshes the panel.
            if (creature) _terminal.newlyScannedEnemyIDs.Remove(id);
            else _terminal.newlyUnlockedStoryLogs.Remove(id);
            _terminal.LoadNewNode(node);
            Click(node.creatureName ?? "page");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Panneau : page illisible : " + e.Message); }
    }

    private static string Clean(string s, string fallback)
    {
        if (string.IsNullOrWhiteSpace(s))
            return fallback;
        s = s.Trim();
        // Example: a 40-character name becomes its first 34 characters plus "…".
        return s.Length > 34 ? s.Substring(0, 34) + "…" : s;
    }

    // ----- Vente / quota -----

    private void BuildSell()
    {
        var round = StartOfRound.Instance;
        // Selling needs the ship landed, out of ship phase, on the level whose scene is
        // "CompanyBuilding".
        bool atCompany = round != null && !round.inShipPhase && round.shipHasLanded && round.currentLevel != null
            && round.currentLevel.sceneName == "CompanyBuilding";
        var entries = new List<Entry>();
        if (atCompany)
        {
            if (SoftDeps.SellMyScrap)
            {
                Toolbar(("Posé à la Company : choisis puis CONFIRMER", BtnCol, null));
                // These commands come from the SellMyScrap mod and still need CONFIRMER on the
                // terminal.
                entries.Add(new Entry { Label = "Vendre juste le quota", Click = () => Send("sell quota"), Color = BtnWarnCol });
                entries.Add(new Entry { Label = "Tout vendre", Click = () => Send("sell all"), Color = BtnWarnCol });
                if (SoftDeps.ShipInventory)
                {
                    entries.Add(new Entry { Label = "Quota depuis la trappe", Click = () => Send("sell quota -inv") });
                    entries.Add(new Entry { Label = "Tout vendre (trappe)", Click = () => Send("sell all -inv") });
                }
            }
            else
                Toolbar(("SellMyScrap absent : vente au comptoir à la main", BtnCol, null));
        }
        else if (round != null && round.inShipPhase)
        {
            Toolbar(("1. Va à la Company  2. Tire le levier  3. Reviens ici", BtnCol, null));
            // In orbit the tab offers only the route to the Company, found by scene name in the
            // moon catalogue.
            var company = Catalog.Moons(_terminal).FirstOrDefault(m => m.Level.sceneName == "CompanyBuilding");
            if (company != null)
            {
                string word = company.Word;
                entries.Add(new Entry
                {
                    Label = "Aller à la Company  <color=#ffd35a>" + company.Cost + "$</color>",
                    Click = () => { Send("route " + word); },
                    Color = BtnWarnCol,
                });
            }
        }
        else
            Toolbar(("La vente se fait une fois posé à la Company", BtnCol, null));
        // When SellMyScrap is present and nothing is listed, the empty grid shows no text.
        BuildGrid("sell", entries, SoftDeps.SellMyScrap ? "" : "Installe SellMyScrap pour vendre depuis le terminal.");
    }

    // ----- Itapi : manipulation du mod de maj du vaisseau sur l'écran du terminal -----

    private void BuildItapiPad()
    {
        // Menu du mod affiché sur l'écran du terminal : navigation au curseur, pages, compteurs +/-.
        Label(_dynamic, Pad, TabsY, 740, RowH, "Menu du mod ouvert sur l'écran du terminal", 24, TextAlignmentOptions.Center);
        // Rows of 89.6 units start at y = 138, 233.6 and 329.2. VALIDER is 100.8 high at 424.8,
        // and the exit row of 78.4 starts at 531.6 and ends at 610, above the footer.
        float w2 = (740 - Gap) / 2, y = ToolY + 10;
        const float h = 89.6f, h2 = 78.4f;               // hauteurs des boutons (navigation / sortie)
        // Each button passes a fixed action name to Itapi.Do.
        Button(_dynamic, Pad, y, w2, h, "HAUT", 30, BtnCol, () => Itapi.Do("MoveCursorUp"), TextAlignmentOptions.Center);
        Button(_dynamic, Pad + (w2 + Gap), y, w2, h, "BAS", 30, BtnCol, () => Itapi.Do("MoveCursorDown"), TextAlignmentOptions.Center);
        y += h + Gap;
        Button(_dynamic, Pad, y, w2, h, "<< Page", 30, BtnCol, () => Itapi.Do("ChangeScreenBackward"), TextAlignmentOptions.Center);
        Button(_dynamic, Pad + (w2 + Gap), y, w2, h, "Page >>", 30, BtnCol, () => Itapi.Do("ChangeScreenForward"), TextAlignmentOptions.Center);
        y += h + Gap;
        Button(_dynamic, Pad, y, w2, h, "MOINS -", 30, BtnCol, () => Itapi.Do("DecrementSelectedCounter"), TextAlignmentOptions.Center);
        Button(_dynamic, Pad + (w2 + Gap), y, w2, h, "PLUS +", 30, BtnCol, () => Itapi.Do("IncrementSelectedCounter"), TextAlignmentOptions.Center);
        y += h + Gap;
        // Actions that can change or close the menu redraw after 0.3 s, so the pad disappears once
        // the menu closes.
        Button(_dynamic, Pad, y, 740, h + 11.2f, "VALIDER", 34, BtnWarnCol, () => { Itapi.Do("Submit"); RefreshSoon(0.3f); }, TextAlignmentOptions.Center);
        y += h + 11.2f + Gap;
        Button(_dynamic, Pad, y, w2, h2, "Retour", 28, BtnCol, () => { Itapi.Do("PreviousScreen"); RefreshSoon(0.3f); }, TextAlignmentOptions.Center);
        Button(_dynamic, Pad + (w2 + Gap), y, w2, h2, "Quitter le menu", 28, BtnRedCol, () => { Itapi.Do("ScreenExit"); RefreshSoon(0.3f); }, TextAlignmentOptions.Center);
    }

    // ---------- envoi au terminal ----------

    private string _pendingBuyWord;     // mot d'un achat dont on attend la confirmation (pour le +/-)
    /// <summary>
    /// Set while SendManyRoutine runs. It blocks a second batch and the per-node refreshes.
    /// </summary>
    private bool _batching;             // envoi de plusieurs commandes en série (évite les re-apply en cascade)

    private void Send(string cmd, bool refresh = true)
    {
        // Commands only go through while the terminal is in use.
        if (_terminal == null || !_terminal.terminalInUse)
            return;
        // Any purchase awaiting a count change is forgotten. Callers that need it set it again
        // after this call.
        _pendingBuyWord = null;
        try
        {
            // Mime la saisie au clavier : on remplace la ligne courante du texte du terminal par la commande.
            TMP_InputField field = _terminal.screenText;
            string full = field.text ?? "";
            // textAdded is the number of characters typed on the current line. Example: 120
            // characters of text, textAdded 3 and cmd "scan" keep the first 117 characters, append
            // "scan" and set textAdded to 4, then OnSubmit parses that line.
            int add = Mathf.Clamp(_terminal.textAdded, 0, full.Length);
            field.text = full.Substring(0, full.Length - add) + cmd;
            _terminal.textAdded = cmd.Length;
            _terminal.OnSubmit();
            Click(cmd);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Panneau : commande '" + cmd + "' impossible : " + e.Message);
        }
        // Le terminal peut finir de traiter la commande un peu plus tard : on rafraîchit tout de suite,
        // puis encore une fois peu après.
        if (!refresh)
            return;
        // Redraws now and again 0.4 s later, as the comment above explains.
        Refresh();
        RefreshSoon(0.4f);
    }

    // Envoie plusieurs commandes EN SÉRIE avec un petit délai — pour les actions de masse (Codes : tourelles/mines OFF).
    private void SendMany(IEnumerable<string> codes)
    {
        // A second batch request is ignored while one is running.
        if (_batching)
            return;
        // Duplicates are removed. An empty list only reports in the status line.
        var list = codes.Distinct().ToList();
        if (list.Count == 0)
        {
            Click("aucun code de ce type");
            return;
        }
        StartCoroutine(SendManyRoutine(list));
    }

    private IEnumerator SendManyRoutine(List<string> codes)
    {
        _batching = true;
        try
        {
            // One code every 0.25 s real time. The loop stops if the panel is hidden.
            for (int i = 0; i < codes.Count; i++)
            {
                if (!_visible) yield break;
                Send(codes[i], refresh: false);
                // Overwrites the status Send just wrote with progress, e.g. "> codes 2/5 :
                // <code>".
                if (_status != null) _status.text = $"> codes {i + 1}/{codes.Count} : {codes[i].ToUpperInvariant()}";
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }
        finally { _batching = false; }
        // One redraw after the whole batch, since Send ran with refresh off.
        RefreshSoon(0.6f);
    }

    /// <summary>
    /// Records the action and plays a keyboard clip. A failed sound is ignored.
    /// </summary>
    private void Click(string what)
    {
        _lastSent = what;
        try { RoundManager.PlayRandomClip(_terminal.terminalAudio, _terminal.keyboardClips, true, 1f, 0, 1000); }
        catch { }                       // pas critique
        if (_status != null)
            _status.text = "> " + what;
    }

    private void CloseTerminal()
    {
        // The panel is hidden before quitting. The QuitTerminal postfix then calls CloseAll, which
        // hides it again with no further effect.
        Click("fermeture");
        Hide();
        try
        {
            if (_terminal != null && _terminal.terminalInUse)
                _terminal.QuitTerminal(true);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Panneau : fermeture du terminal impossible : " + e.Message); }
    }

    // ---------- outils UI ----------

    private static PlayerControllerB Local
    { get { try { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; } catch { return null; } } }
    private int _lblUsed, _btnUsed;

    /// <summary>
    /// Anchor and pivot sit at the top-left, so (x, y) is measured from the parent's top-left with
    /// y downward. Example: y = 192 gives anchoredPosition.y = -192. The layer is copied so the ray
    /// mask can hit the new object.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = parent.gameObject.layer;
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>
    /// Repositions a pooled rect without touching its anchors or pivot.
    /// </summary>
    private static void Move(RectTransform r, float x, float y, float w, float h)
    {
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
    }

    // Un texte neuf : libellé ou texte d'un bouton.
    private TextMeshProUGUI NewText(Transform parent, float x, float y, float w, float h)
    {
        var rt = Rect("Texte", parent, x, y, w, h);
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        if (_font != null) t.font = _font;
        t.color = TextCol;
        // Long labels end with an ellipsis instead of overflowing the cell.
        t.overflowMode = TextOverflowModes.Ellipsis;
        // Text never takes raycasts, so a ray over a button's label lands on the button's image.
        t.raycastTarget = false;
        t.richText = true;
        return t;
    }

    private static void SetText(TextMeshProUGUI t, string text, float size, TextAlignmentOptions align, bool wrap)
    {
        t.text = text;
        t.fontSize = size;
        t.alignment = align;
        t.enableWordWrapping = wrap;
    }

    // Les BOUTONS passent par le pool. Les libellés descriptifs (parent fourni, ailleurs que le contenu)
    // sont hors pool : un label de FOND poolé à x=0 se superposait à la colonne de gauche de la grille.
    private TextMeshProUGUI Label(Transform parent, float x, float y, float w, float h, string text, float size, TextAlignmentOptions align)
    {
        TextMeshProUGUI t;
        // Only labels under _dynamic are pooled. The header and status live under _root and are
        // created once.
        if (parent == _dynamic)          // poolé seulement quand on est bien sur le contenu recyclé
        {
            // Reuses the next pooled label, or creates and adds one when the pool is exhausted.
            if (_lblUsed < _lblPool.Count) t = _lblPool[_lblUsed];
            else { t = NewText(parent, x, y, w, h); _lblPool.Add(t); }
            _lblUsed++;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
            Move(t.rectTransform, x, y, w, h);
        }
        else t = NewText(parent, x, y, w, h);
        SetText(t, text, size, align, true);
        return t;
    }

    // Bouton poolé : la pastille ET son texte sont RECYCLÉS (plus de destroy+recreate par page).
    // Position recomposée à chaque refresh, libellé écrasé.
    private void Button(Transform parent, float x, float y, float w, float h, string text, float size,
        Color color, Action onClick, TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        PooledButton p;
        // Reuses the next pooled button. A new one is only built when the page needs more buttons
        // than any previous page did.
        if (_btnUsed < _btnPool.Count)
            p = _btnPool[_btnUsed];
        else
        {
            RectTransform rt = Rect("Bouton", parent, x, y, w, h);
            var badge = rt.gameObject.AddComponent<Image>();
            // White base image, so the ColorBlock tint gives exactly the requested colour.
            badge.color = Color.white;                       // teinte = ColorBlock à l'état Normal
            var b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = badge;
            // No navigation, so selection never jumps between buttons.
            b.navigation = new Navigation { mode = Navigation.Mode.None };

            var click = rt.gameObject.AddComponent<PanelClick>();
            click.Panel = this;
            // The label is inset 12 units on each side of the button.
            TextMeshProUGUI t = NewText(rt, 12, 0, w - 24, h);
            p = new PooledButton { Rt = rt, B = b, Lbl = t, Click = click };
            _btnPool.Add(p);
        }
        _btnUsed++;
        if (!p.Rt.gameObject.activeSelf) p.Rt.gameObject.SetActive(true);
        Move(p.Rt, x, y, w, h);
        Move(p.Lbl.rectTransform, 12, 0, w - 24, h);
        // Left-aligned buttons become vertically centred left text; everything else is centred
        // both ways. Wrapping is off.
        SetText(p.Lbl, text, size, align == TextAlignmentOptions.Left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Midline, false);
        var col = p.B.colors;                                // (ré)applique la couleur du bouton
        // Hover is 25% toward white and pressed is 50% toward white.
        col.normalColor = color; col.highlightedColor = Color.Lerp(color, Color.white, 0.25f);
        col.pressedColor = Color.Lerp(color, Color.white, 0.5f); col.selectedColor = color;
        col.colorMultiplier = 1f; col.fadeDuration = 0.05f;
        p.B.colors = col;
        // A reused button runs the action from this build, not from an older page.
        p.Click.Action = onClick;                            // un clic VR = la callback COURANTE du bouton
    }

    // ---------- patches terminal ----------

    internal static void Patch(Harmony h)
    {
        // Each hook is patched on its own, so one missing method doesn't stop the others.
        Post(h, typeof(Terminal), "BeginUsingTerminal", nameof(BeginPostfix));
        Post(h, typeof(Terminal), "QuitTerminal", nameof(QuitPostfix));
        // Disabling the terminal object also hides the panel.
        Post(h, typeof(Terminal), "OnDisable", nameof(QuitPostfix));
        Post(h, typeof(Terminal), "LoadNewNode", nameof(NodePostfix));
        Post(h, typeof(PlayerControllerB), "KillPlayer", nameof(KillPostfix));
    }

    /// <summary>
    /// A method not found, or a failed patch, is logged as a warning and skipped.
    /// </summary>
    private static void Post(Harmony h, Type type, string method, string postfix)
    {
        try
        {
            MethodInfo m = AccessTools.Method(type, method);
            if (m == null)
            { Plugin.Log.LogWarning($"Panneau : méthode introuvable {type.Name}.{method}"); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(TerminalPanel), postfix));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Panneau : patch {type.Name}.{method} impossible : {e.Message}"); }
    }

    /// <summary>
    /// Harmony fills `__instance` with the patched terminal.
    /// </summary>
    private static void BeginPostfix(Terminal __instance) => OnTerminalOpened(__instance);
    private static void QuitPostfix() => CloseAll();
    private static void NodePostfix() => NotifyTerminalChanged();
    /// <summary>
    /// Only the local player's death hides the panel.
    /// </summary>
    private static void KillPostfix(PlayerControllerB __instance)
    {
        if (__instance != null && __instance == Local)
            CloseAll();
    }
}
