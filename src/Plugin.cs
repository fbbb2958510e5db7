/*
 * Loads the mod at startup. It binds every setting in the plugin config file, opens the session
 * log, then applies only the Harmony patches and components whose switches are on. All settings
 * live in static ConfigEntry fields that the other classes read. Some are read only once here to
 * decide what to patch, others on every use. A single hidden GameObject that survives scene loads
 * carries the frame monitor, the item watcher and the coroutine host. Awake ends with a self-test
 * of the filter and a summary line in the BepInEx log.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace TrucTweaks;

/// <summary>
/// TrucTweaks pour VR — version 1.5.1.
///
/// Ce mod coupe seulement les messages de debug du jeu sans intérêt pour
/// signaler un bug (par préfixe, configurable, patch Harmony sur
/// UnityEngine.Logger.Log), tout en laissant passer avertissements et erreurs.
///
/// Il laisse aussi une trace horodatée du jeu sous BepInEx/TrucTweaks/ : on
/// peut ainsi relier un gel à ce qui se passait précisément.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
// Dépendances optionnelles.
[BepInDependency("io.daxcess.lcvr", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("ShaosilGaming.GeneralImprovements", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.lethalcompanymodding.shipinventoryupdated", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.github.zehsteam.SellMyScrap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.malco.lethalcompany.moreshipupgrades", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WhiteSpike.InteractiveTerminalAPI", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Zaggy1024.OpenBodyCams", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("SpectateEnemy", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is also the Harmony instance id, so every patch of this mod is grouped under it.
    /// </summary>
    public const string Guid = "truc.tweaks";
    public const string Name = "TrucTweaks";
    public const string Version = "1.5.1";

    /// <summary>
    /// Set first thing in Awake and static, so every class of the mod logs through the plugin's
    /// BepInEx source; it is null before Awake runs.
    /// </summary>
    internal static new ManualLogSource Log;

    /// <summary>
    /// Settings are static so patches and components reach them without a plugin instance. Switches
    /// read only in Awake decide what gets patched, so changing them needs a restart; entries such
    /// as HitchThresholdMs and MinuteSummary are read on every frame instead.
    /// </summary>
    internal static ConfigEntry<bool> MuteSpam, HitchEnabled, MinuteSummary;
    internal static ConfigEntry<string> MutedPrefixes;
    internal static ConfigEntry<float> HitchThresholdMs;
    internal static ConfigEntry<bool> ItemLogs, GhostFix;
    internal static ConfigEntry<float> GhostDelaySeconds;
    internal static ConfigEntry<bool> PanelEnabled;
    internal static ConfigEntry<string> PanelSide;
    internal static ConfigEntry<float> PanelScale, PanelOffsetX, PanelOffsetY, PanelOffsetZ, PanelYaw;
    internal static ConfigEntry<bool> PanelShowHiddenMoons;
    internal static ConfigEntry<string> PanelMessages;
    /// <summary>
    /// Coroutine host assigned in Awake from the shared monitor object; it is null until then, so
    /// no coroutine can start through it before the plugin has loaded.
    /// </summary>
    internal static MonoBehaviour Runner;
    internal static ConfigEntry<bool> ShipScrapWithInventory;
    internal static ConfigEntry<int> HelmetCamMonitor, HelmetCamHeight;
    internal static ConfigEntry<bool> HideRadarHelmetCam;
    internal static ConfigEntry<bool> SpectatorClearView, SpectatorMobsOnLeftTrigger;
    internal static ConfigEntry<bool> MirageQuietEnabled;
    internal static ConfigEntry<float> MirageQuietDistance;
    internal static ConfigEntry<int> MirageQuietCrowd;
    internal static ConfigEntry<bool> AimAssist, HandRayOnTarget;
    internal static ConfigEntry<float> AimAssistRadius, HandRayGuideAngle;

    /// <summary>
    /// Message starts muted by default, separated by semicolons. Matching is ordinal and
    /// case-sensitive on the start of the message, so trailing spaces inside an entry matter and an
    /// entry only matches text that begins exactly that way.
    /// </summary>
    private const string DefaultPrefixes =
        "Targetable A;Set puma ;Stalking frozen;Puma;puma:;PUMA AI;" +
        "Get end target tree;Getting end target tree;Got target tree;Got tree;tree #;i:;Adding tree ';" +
        "Num of trees;Checking Tree #;player knowledge;Received tree climb;" +
        "Send Stalking charge;Confirm leap to tree;Distance from startingPos;" +
        "Set GetTargetTree;Flashlight click;Flashlight being disabled or enabled;" +
        "Desk: ;enemy rush index;Time since hitting;Whining audio playing;" +
        "Reviving players;Skipping player #;Path to exit could not be calculated;" +
        "Is being used set to;secondary use ;Add to anger meter;" +
        "Setting animation on client;Item slot #;Got target player?;Interact trigger destroying;Picked up scrap ";

    private void Awake()
    {
        // Assigned before anything else so that the error handler in SessionLog.Open and the patch
        // helpers below can already log.
        Log = Logger;
        // Config.Bind returns the value stored in the config file when the entry exists and writes
        // the default otherwise. This switch is read once below, so turning it off leaves
        // Logger.Log unpatched for the whole session.
        MuteSpam = Config.Bind("Logs", "MuteVanillaSpam", true,
            "Coupe les messages de debug du jeu de base listés dans MutedPrefixes " +
            "(ils ne sont plus écrits dans Player.log).");
        // Parsed once at startup by LogFilter.Load; edits to the list only take effect on the next
        // launch.
        MutedPrefixes = Config.Bind("Logs", "MutedPrefixes", DefaultPrefixes,
            "Débuts de messages à couper, séparés par des points-virgules. " +
            "Seuls les messages d'info sont filtrés, jamais les avertissements ni les erreurs.");

        // When false the monitor component is never added, so there are no GEL, MIN or FIN lines
        // and scene loads are not marked either.
        HitchEnabled = Config.Bind("Hitches", "Enabled", true,
            "Note chaque gel du jeu (image trop longue) avec l'heure et ce qui se passait, " +
            "dans BepInEx/TrucTweaks/.");
        // Compared with each frame's duration in milliseconds, and also written into the session
        // log header when the log opens.
        HitchThresholdMs = Config.Bind("Hitches", "ThresholdMs", 100f,
            "Durée d'image à partir de laquelle on note un gel, en millisecondes (72 Hz = 14 ms par image).");
        // Read on every frame by HitchMonitor, so turning it off stops the MIN lines while GEL
        // lines keep coming.
        MinuteSummary = Config.Bind("Hitches", "MinuteSummary", true,
            "Écrit aussi un résumé par minute (images par seconde, pire image, ramasse-miettes, mémoire).");
        ItemLogs = Config.Bind("Items", "WatchItems", true,
            "Surveille les objets consommés (clés…) et note dans le log de session ce qui leur arrive " +
            "(pour la clé fantôme).");
        GhostFix = Config.Bind("Items", "HideGhostItems", true,
            "Masque chez toi un objet resté affiché en main alors qu'il n'est plus dans ton inventaire " +
            "(clé fantôme). Ne détruit rien.");
        GhostDelaySeconds = Config.Bind("Items", "GhostDelaySeconds", 2f,
            "Temps d'attente avant de considérer un objet comme fantôme, en secondes.");
        PanelEnabled = Config.Bind("Panel", "Enabled", true,
            "Affiche un panneau de boutons à côté du terminal en VR (lunes, magasin, codes, radar, messages, infos, vente).");
        PanelSide = Config.Bind("Panel", "Side", "Right",
            "Côté du clavier où placer le panneau : Right ou Left.");
        PanelScale = Config.Bind("Panel", "Scale", 0.0009f,
            "Taille du panneau (le clavier LCVR est à 0.0009). Plus grand = boutons plus gros.");
        PanelOffsetX = Config.Bind("Panel", "OffsetX", 0f, "Décalage vers la droite, en mètres (négatif = vers la gauche).");
        PanelOffsetY = Config.Bind("Panel", "OffsetY", 0f, "Décalage vers le haut, en mètres.");
        PanelOffsetZ = Config.Bind("Panel", "OffsetZ", 0f, "Décalage vers l'avant/l'arrière, en mètres.");
        PanelYaw = Config.Bind("Panel", "TurnTowardYou", 0f,
            "Tourne le panneau vers toi, en degrés (ex. 20).");
        PanelShowHiddenMoons = Config.Bind("Panel", "ShowHiddenMoons", true,
            "Affiche aussi les lunes cachées (marquées *), pour y aller sans taper leur nom.");
        PanelMessages = Config.Bind("Panel", "SignalMessages",
            "HELP,RUN,COME BACK,SHIP NOW,LEAVE NOW,WAIT,FOLLOW ME,GO LEFT,GO RIGHT,TURN BACK," +
            "FIRE EXIT,MAIN DOOR,DANGER,TURRET,MINES,DOG,GIANT,TRAP,BRING KEY,OK,NO,YES,NICE,LOL",
            "Messages prêts pour le signal translator, séparés par des virgules (10 caractères max chacun, en anglais de préférence).");
        ShipScrapWithInventory = Config.Bind("Monitors", "ShipScrapIncludesInventory", true,
            "Écran SHIP SCRAP de GeneralImprovements : ajoute la valeur des objets rangés dans la trappe " +
            "(ShipInventory). Sans effet si l'un des deux mods manque.");
        HelmetCamMonitor = Config.Bind("Monitors", "HelmetCamMonitor", 13,
            "Numéro de l'écran GeneralImprovements (1-14, même numérotation que ShipMonitorN) où afficher " +
            "la caméra casque du jeu (vue du joueur suivi). 0 = désactivé.");
        HelmetCamHeight = Config.Bind("Monitors", "HelmetCamHeight", 480,
            "Hauteur en pixels de l'image de la caméra casque (le jeu la calcule en tout petit). " +
            "Plus grand = plus net mais un peu plus coûteux. 0 = taille du jeu.");
        HideRadarHelmetCam = Config.Bind("Monitors", "HideRadarHelmetCam", true,
            "Cache le petit médaillon 'vue joueur' sur le radar quand la caméra casque est affichée en grand " +
            "(même image, inutile en double).");
        SpectatorClearView = Config.Bind("Spectator", "ClearView", true,
            "VR (LCVR) : à la mort, coupe le brouillard et allume la lampe de spectateur d'office. " +
            "Les boutons du poignet marchent toujours.");
        SpectatorMobsOnLeftTrigger = Config.Bind("Spectator", "MobsOnLeftTrigger", true,
            "VR (LCVR) + mod SpectateEnemies : mort, la gâchette gauche passe de mob en mob (la droite reste pour les joueurs).");
        MirageQuietEnabled = Config.Bind("Mirage", "QuietWhenSpotted", true,
            "Mirage : un mob ne t'imite plus la voix (chez toi seulement) s'il te poursuit, s'il est proche et à découvert, ou s'ils sont plusieurs autour de toi.");
        MirageQuietDistance = Config.Bind("Mirage", "QuietDistance", 20f,
            "Distance (mètres) en dessous de laquelle un mob à découvert se tait.");
        MirageQuietCrowd = Config.Bind("Mirage", "QuietCrowd", 3,
            "Nombre de mobs imitateurs dans ce rayon à partir duquel ils se taisent tous. 0 = règle désactivée.");
        AimAssist = Config.Bind("VR", "AimAssist", true,
            "VR (LCVR) : la visée des objets ignore l'objet tenu en main et accepte un objet tout proche du rayon " +
            "(fusibles, portes, objets au sol).");
        AimAssistRadius = Config.Bind("VR", "AimAssistRadius", 0.08f,
            "Tolérance de visée autour du rayon, en mètres (0 = rayon exact de LCVR).");
        HandRayOnTarget = Config.Bind("VR", "HandRayOnTarget", true,
            "VR (LCVR) : affiche un fin rayon de la main jusqu'à l'objet, la porte ou l'interrupteur visé, " +
            "et seulement à ce moment-là (rien quand on ne vise rien).");
        HandRayGuideAngle = Config.Bind("VR", "HandRayGuideAngle", 15f,
            "VR (LCVR) : angle (degrés) du cône de guidage. Quand un objet, une porte ou un interrupteur est " +
            "dans ce cône sans être visé, un rayon orange montre où pointe ta main pour corriger ; il devient " +
            "blanc sur la cible. 0 = rayon seulement sur la cible.");

        // Opened after all binds because its header reads HitchThresholdMs, and before any patch
        // so the first markers already have a file to go to.
        SessionLog.Open();
        // One Harmony instance under the plugin Guid carries every patch applied below.
        var harmony = new Harmony(Guid);
        if (MuteSpam.Value)
        {
            // Prefixes are loaded before patching so the first intercepted Logger.Log call already
            // sees the full list.
            LogFilter.Load(MutedPrefixes.Value);
            LogFilter.Patch(harmony);
        }

        // One shared object hosts every MonoBehaviour of the mod.
        var go = new GameObject("TrucTweaks.Monitor");
        // DontDestroyOnLoad keeps the object, and with it the per-frame monitor, alive across
        // scene loads; HideAndDontSave hides it from the hierarchy and keeps it out of saved
        // scenes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        if (HitchEnabled.Value)
        {
            // Round markers are patched only together with the monitor, so disabling hitch logging
            // also drops the EVT lines for round moments.
            go.AddComponent<HitchMonitor>();
            RoundEvents.Patch(harmony);
        }
        if (ItemLogs.Value)
        {
            go.AddComponent<ItemWatch>();
            ItemWatch.Patch(harmony);
        }
        // Added whatever the settings, so Runner is never null once Awake has finished.
        Runner = go.AddComponent<CoroutineRunner>();
        if (PanelEnabled.Value)
        {
            TerminalPanel.Patch(harmony);
        }
        if (ShipScrapWithInventory.Value)
        {
            ShipScrapBridge.Patch(harmony);
        }
        // Unlike the other features, these two patches are applied whatever the settings.
        HelmetCamMirror.Patch(harmony);
        SpectatorTweaks.Patch(harmony);
        if (MirageQuietEnabled.Value)
        {
            MirageQuiet.Patch(harmony);
        }
        // One patch set serves both options, so it is applied when either one is on.
        if (AimAssist.Value || HandRayOnTarget.Value)
        {
            VrAimAssist.Patch(harmony);
        }
        // Auto-test : ce premier message doit être coupé par le filtre.
        Debug.Log("Targetable A");
        // Sent right after the probe: when the filter works, only this line reaches the log. With
        // MuteSpam off, Count is 0 and the probe stays visible; it also stays visible if the
        // configured list no longer starts any entry with that text.
        Debug.Log($"[TrucTweaks] filtre actif : {LogFilter.Count} préfixes, " +
                  $"auto-test OK si 'Targetable A' n'est pas juste au-dessus");
        // Summary line in the BepInEx log, showing the switches as they were read at startup.
        Log.LogInfo($"{Name} {Version} chargé (filtre={MuteSpam.Value}, gels={HitchEnabled.Value}, " +
                    $"objets={ItemLogs.Value}, fantômes={GhostFix.Value}, panneau={PanelEnabled.Value})");
    }
}

/// <summary>
/// Hôte des coroutines du mod.
/// </summary>
internal class CoroutineRunner : MonoBehaviour
{
}
