// Stand-in for the Lategame Upgrades mod: its BepInEx plug-in and its `lgu` store, an
// InteractiveTerminalAPI counter menu. Submitting an upgrade buys the count set on it when the
// terminal's credits cover it; Bigger Lungs opens a screen with its levels.
using BepInEx;
using InteractiveTerminalAPI.UI;

namespace MoreShipUpgrades
{
    [BepInPlugin("com.malco.lethalcompany.moreshipupgrades", "Lategame Upgrades", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => InteractiveTerminalManager.RegisterCommand("lgu", UpgradeStore.Create);
    }

    /// <summary>The upgrades, three to a page.</summary>
    public class UpgradeStore : InteractiveCounterApplication
    {
        UpgradeStore(CursorElement[] upgrades) : base("Lategame Upgrades", 3, upgrades) { }

        internal static InteractiveTerminalApplication Create()
        {
            UpgradeStore store = null;
            CursorElement Upgrade(string name, int price)
            {
                var e = new CursorElement { Name = name };
                e.Action = () => store.Buy(e, price);
                return e;
            }
            var lungs = new CursorMenu { Title = "Bigger Lungs", elements = new[]
                { new CursorElement { Name = "Level 1: sprint +10% (150)" }, new CursorElement { Name = "Level 2: sprint +20% (250)" } } };
            return store = new UpgradeStore(new[] { new CursorElement { Name = "Bigger Lungs", Action = () => store.SwitchScreen(lungs) },
                Upgrade("Running Shoes", 100), Upgrade("Strong Legs", 75), Upgrade("Night Vision", 380) });
        }

        /// <summary>The count set on the upgrade, paid from the terminal's credits.</summary>
        void Buy(CursorElement e, int price)
        {
            int cost = price * e.Counter;
            if (cost == 0 || cost > terminal.groupCredits) return;
            terminal.groupCredits -= cost;
            e.Counter = 0;
        }
    }
}
