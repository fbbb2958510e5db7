// Stand-in for the game's HUD, ship radar (ManualCameraRenderer) and signal translator.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI spectatingPlayerText;
    void Awake() { Instance = this; }
}

public class TransformAndName
{
    public string name;
    public Transform transform;
    public bool isNonPlayer;

    public TransformAndName(Transform newTransform, string newName, bool isNonPlayer = false)
    {
        transform = newTransform; name = newName; this.isNonPlayer = isNonPlayer;
    }
}

public class ManualCameraRenderer : MonoBehaviour
{
    public Camera cam, headMountedCam;
    public RawImage headMountedCamUI;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    /// <summary>Next target that still exists, wrapping round.</summary>
    public void SwitchRadarTargetForward(bool callRPC)
    {
        // callRPC is ignored in this stub, so the switch stays local; in the game, a true value
        // also syncs the new target to the other players.
        for (int i = 1; i <= radarTargets.Count; i++)
        {
            int j = (targetTransformIndex + i) % radarTargets.Count;
            if (radarTargets[j] != null && radarTargets[j].transform != null) { targetTransformIndex = j; return; }
        }
    }

    public void SwitchRadarTargetAndSync(int switchToIndex)
    {
        if (switchToIndex >= 0 && switchToIndex < radarTargets.Count) targetTransformIndex = switchToIndex;
    }

    public void PingRadarBooster(int playerNum) { var b = Booster(playerNum); if (b != null) b.pings++; }

    public void FlashRadarBooster(int playerNum) { var b = Booster(playerNum); if (b != null) b.flashes++; }

    RadarBoosterItem Booster(int i) =>
        i >= 0 && i < radarTargets.Count && radarTargets[i]?.transform != null ? radarTargets[i].transform.GetComponent<RadarBoosterItem>() : null;
}

/// <summary>Shows the transmitted message to everyone (here: keeps the last one).</summary>
public class SignalTranslator : MonoBehaviour
{
    public string lastMessage;
}
