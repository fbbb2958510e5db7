// Stand-in for the toolkits that the LCVR mod brings: the XR Interaction Toolkit's ray interactors,
// line visuals and UI raycaster, and the Mixed Reality Toolkit's non-native keyboard. Plain holders.
using UnityEngine;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public class XRRayInteractor : MonoBehaviour
    {
        public LayerMask raycastMask { get; set; } = -1;
    }

    public class XRInteractorLineVisual : MonoBehaviour
    {
        public Gradient invalidColorGradient { get; set; } = new Gradient();
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    public class TrackedDeviceGraphicRaycaster : MonoBehaviour { }
}

namespace Microsoft.MixedReality.Toolkit.Experimental.UI
{
    public class NonNativeKeyboard : MonoBehaviour { }
}
