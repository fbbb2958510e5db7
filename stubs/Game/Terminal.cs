// Stand-in for the game's ship terminal: nodes, keywords, and the typed line's parsing and purchases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "", creatureName;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions;
    public int itemCost, buyRerouteToMoon = -1, displayPlanetInfo = -1, buyItemIndex = -1, buyVehicleIndex = -1, shipUnlockableID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName;
}

public class Terminal : MonoBehaviour
{
    public bool terminalInUse;
    public TMP_InputField screenText;
    public TextMeshProUGUI inputFieldText;
    /// <summary>Characters typed on the current line, at the end of screenText.text.</summary>
    public int textAdded;
    public TerminalNode currentNode;
    public TerminalNodesList terminalNodes;
    public int groupCredits, playerDefinedAmount = 1;
    public AudioSource terminalAudio;
    public AudioClip[] keyboardClips;
    public SelectableLevel[] moonsCatalogueList;
    public Item[] buyableItemsList;
    /// <summary>Percent of the price paid per item (100: no sale).</summary>
    public int[] itemSalesPercentages;
    public BuyableVehicle[] buyableVehicles;
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    /// <summary>What the dropship will bring: item indexes, and the vehicle (-1: none).</summary>
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int orderedVehicleFromTerminal = -1;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>(), logEntryFiles = new List<TerminalNode>();
    public List<int> scannedEnemyIDs = new List<int>(), newlyScannedEnemyIDs = new List<int>(),
        unlockedStoryLogs = new List<int>(), newlyUnlockedStoryLogs = new List<int>();

    /// <summary>
    /// Only the flag is set in this stub; the game's version also turns the player's view to the
    /// screen and opens typing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal() { terminalInUse = true; }

    /// <summary>
    /// syncTerminalInUse is ignored here; in the game, a true value also tells the other players
    /// that the terminal is free.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true) { terminalInUse = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { terminalInUse = false; }

    /// <summary>Shows the node and does what it orders; a purchase node that is not a confirmation buys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        currentNode = node;
        string text = (node.isConfirmationNode ? null : Purchase(node)) ?? node.displayText;
        screenText.text = "\n\n" + text.Replace("[variableAmount]", playerDefinedAmount.ToString())
            .Replace("[totalCost]", Cost(node).ToString()).Replace("[playerCredits]", groupCredits.ToString()) + "\n\n>";
        textAdded = 0;
    }

    int Cost(TerminalNode n) => n.buyItemIndex >= 0
        ? buyableItemsList[n.buyItemIndex].creditsWorth * itemSalesPercentages[n.buyItemIndex] / 100 * playerDefinedAmount
        : n.itemCost;

    /// <summary>Returns why the purchase is refused, or null once done (or when the node buys nothing).</summary>
    string Purchase(TerminalNode n)
    {
        if (n.buyRerouteToMoon < 0 && n.buyItemIndex < 0 && n.buyVehicleIndex < 0 && n.shipUnlockableID < 0) return null;
        var round = StartOfRound.Instance;
        if (n.buyRerouteToMoon >= 0 && !round.inShipPhase) return "The ship must be in orbit to route.";
        var u = n.shipUnlockableID >= 0 ? round.unlockablesList.unlockables[n.shipUnlockableID] : null;
        if (u != null && (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked)) return "This is already unlocked.";
        int cost = Cost(n);
        if (cost > groupCredits) return "You could not afford this!";
        groupCredits -= cost;
        if (n.buyRerouteToMoon >= 0) round.ChangeLevel(n.buyRerouteToMoon);
        for (int i = 0; n.buyItemIndex >= 0 && i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(n.buyItemIndex);
        if (n.buyVehicleIndex >= 0) orderedVehicleFromTerminal = n.buyVehicleIndex;
        if (u != null)
        {
            u.hasBeenUnlockedByPlayer = true;
            if (u.shipObject != null) u.shipObject.SetActive(true);
        }
        return null;
    }

    /// <summary>Reads the typed line and loads the node it asks for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse) return;
        string all = screenText.text ?? "";
        string typed = all.Substring(all.Length - Mathf.Clamp(textAdded, 0, all.Length)).Trim();
        textAdded = 0;
        if (typed.Length == 0) return;
        LoadNewNode(Parse(typed) ?? Note("There was no action supplied with the word."));
    }

    TerminalNode Parse(string typed)
    {
        var w = typed.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var option = currentNode?.terminalOptions?.FirstOrDefault(o => o.noun != null && o.noun.word == w[0]);
        if (option != null) return option.result;
        if (w[0] == "transmit")
        {
            var translator = FindObjectOfType<SignalTranslator>();
            if (translator == null) return Note("You need a signal translator to transmit messages.");
            translator.lastMessage = typed.Substring(8).Trim();
            return Note("Transmitted message.");
        }
        var coded = FindObjectsOfType<TerminalAccessibleObject>().Where(o => o.objectCode == w[0]).ToList();
        foreach (var o in coded) o.CallFunctionFromTerminal();
        if (coded.Count > 0) return Note("");
        var k = terminalNodes.allKeywords.FirstOrDefault(x => x.word == w[0]);
        if (k == null) return null;
        playerDefinedAmount = 1;
        if (k.isVerb)
        {
            var noun = w.Length > 1 ? k.compatibleNouns?.FirstOrDefault(c => c.noun.word == w[1]) : null;
            // The amount has no upper limit in this stub, while the game's terminal refuses orders
            // that would go beyond the dropship's 12 items.
            if (w.Length > 2 && int.TryParse(w[2], out int amount)) playerDefinedAmount = Math.Max(1, amount);
            return noun?.result;
        }
        if (k.defaultVerb != null) return k.defaultVerb.compatibleNouns?.FirstOrDefault(c => c.noun == k)?.result;
        // Words after switch are ignored here; the game's terminal can switch to the radar target
        // whose name follows.
        if (k.word == "switch") StartOfRound.Instance.mapScreen.SwitchRadarTargetForward(true);
        if (k.word == "scan")
        {
            var scrap = FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.isInShipRoom).ToList();
            return Note($"There are {scrap.Count} objects outside the ship, totalling an approximate value of ${scrap.Sum(g => g.scrapValue)}.");
        }
        return k.specialKeywordResult;
    }

    static TerminalNode Note(string text) { var n = ScriptableObject.CreateInstance<TerminalNode>(); n.displayText = text; return n; }
}
