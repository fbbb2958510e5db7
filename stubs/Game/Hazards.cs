// Stand-in for the game's terminal-coded objects: big doors, turrets and mines.
using UnityEngine;

public class Turret : MonoBehaviour { public bool turretActive = true; }

public class Landmine : MonoBehaviour { public bool mineActivated = true; }

public class TerminalAccessibleObject : MonoBehaviour
{
    public string objectCode;
    public bool isBigDoor, isPoweredOn = true, inCooldown, isDoorOpen;

    /// <summary>Typing the code: a door opens or closes, a turret or mine on this object turns off.</summary>
    public void CallFunctionFromTerminal()
    {
        if (!isPoweredOn || inCooldown) return;
        if (isBigDoor) isDoorOpen = !isDoorOpen;
        var turret = GetComponent<Turret>();
        if (turret != null) turret.turretActive = false;
        var mine = GetComponent<Landmine>();
        if (mine != null) mine.mineActivated = false;
    }
}
