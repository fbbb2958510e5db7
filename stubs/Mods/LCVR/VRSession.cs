// Stand-in for the LCVR mod: its VR session, made when the ship scene loads. It puts the
// non-native keyboard beside the ship terminal and makes the hands' and the spectator's rays.
using Microsoft.MixedReality.Toolkit.Experimental.UI;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

namespace LCVR.Managers
{
    public class VRSession : MonoBehaviour
    {
        public static VRSession Instance { get; private set; }
        public VRHUD HUD { get; private set; }

        void Awake()
        {
            Instance = this;
            InitializeVRSession();
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>What the session sets up on the ship.</summary>
        void InitializeVRSession()
        {
            HUD = new VRHUD();
            var terminal = FindObjectOfType<Terminal>();
            if (terminal != null) AddKeyboard(terminal.transform.parent.parent);
            foreach (var name in new[] { "Left Ray Interactor", "Right Ray Interactor", "Spectator Ray Interactor" })
            {
                var ray = new GameObject(name);
                ray.AddComponent<XRRayInteractor>();
                ray.AddComponent<XRInteractorLineVisual>();
            }
            gameObject.AddComponent<SpectatingManager>();
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null) return;
            // The right hand, at rest: pointing at the floor.
            var hand = new GameObject("Right Controller");
            hand.transform.SetParent(player.transform, false);
            hand.transform.localPosition = new Vector3(0.2f, 1.1f, 0.2f);
            hand.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            hand.AddComponent<LCVR.Player.VRController>();
        }

        /// <summary>A world-space canvas in front of the terminal's console, the keyboard at its usual scale.</summary>
        static void AddKeyboard(Transform console)
        {
            var canvas = new GameObject("Keyboard Canvas", typeof(RectTransform));
            canvas.layer = 5;
            canvas.transform.SetParent(console, false);
            canvas.transform.localPosition = new Vector3(0f, 1.1f, 0.35f);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var kb = new GameObject("Keyboard", typeof(RectTransform));
            kb.layer = 5;
            kb.transform.SetParent(canvas.transform, false);
            kb.transform.localScale = Vector3.one * 0.0009f;
            ((RectTransform)kb.transform).sizeDelta = new Vector2(1100f, 420f);
            kb.AddComponent<NonNativeKeyboard>();
        }
    }

    /// <summary>The VR HUD: here only the spectating menu.</summary>
    public class VRHUD
    {
        public SpectatingMenu SpectatingMenu { get; } = new SpectatingMenu();
    }

    public class SpectatingMenu
    {
        public bool IsOpen { get; set; }
    }
}
