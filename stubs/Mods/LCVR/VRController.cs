// Stand-in for the LCVR mod: the VR hand controller (its interact ray hovers and grabs items, doors
// and switches).
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace LCVR.Player
{
    public class VRController : MonoBehaviour
    {
        /// <summary>Layers Props (6), Room (8), InteractableObject (9) and 30.</summary>
        const int Mask = 1 << 6 | 1 << 8 | 1 << 9 | 1 << 30;
        public Transform InteractOrigin;
        public bool IsHovering { get; private set; }

        static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        void Awake()
        {
            InteractOrigin = new GameObject("Interact Origin").transform;
            InteractOrigin.SetParent(transform, false);
        }

        /// <summary>Each frame: what the ray's nearest hit is, shown as the player's hover.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            var player = Local;
            IsHovering = false;
            if (player == null || player.isPlayerDead) return;
            player.hoveringOverTrigger = null;
            string tip = "";
            if (Physics.Raycast(new Ray(InteractOrigin.position, InteractOrigin.forward), out RaycastHit hit, player.grabDistance, Mask)
                && hit.collider.gameObject.layer != 8 && hit.collider.gameObject.layer != 30)
            {
                var trigger = hit.collider.CompareTag("InteractTrigger") ? hit.collider.GetComponent<InteractTrigger>() : null;
                var item = hit.collider.CompareTag("PhysicsProp") ? hit.collider.GetComponent<GrabbableObject>() : null;
                if (trigger != null && trigger.interactable)
                {
                    IsHovering = true;
                    player.hoveringOverTrigger = trigger;
                    tip = trigger.hoverTip;
                }
                else if (item != null && item.grabbable && !item.isHeld)
                {
                    IsHovering = true;
                    tip = "Grab : [E]";
                }
            }
            if (player.cursorTip != null) player.cursorTip.text = tip;
        }

        /// <summary>The grab button: the item the ray hits first goes into the hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginGrabObject()
        {
            var player = Local;
            if (player == null || player.isPlayerDead) return;
            if (!Physics.Raycast(new Ray(InteractOrigin.position, InteractOrigin.forward), out RaycastHit hit, player.grabDistance, Mask)
                || hit.collider.gameObject.layer == 8 || hit.collider.gameObject.layer == 30 || !hit.collider.CompareTag("PhysicsProp")) return;
            var item = hit.collider.GetComponent<GrabbableObject>();
            if (item != null && item.grabbable && !item.isHeld) GrabItem(item);
        }

        /// <summary>Puts the item in a free slot and in the hand.</summary>
        public void GrabItem(GrabbableObject item)
        {
            var player = Local;
            int slot = Array.IndexOf(player.ItemSlots, null);
            if (slot < 0) return;
            player.ItemSlots[slot] = item;
            player.currentItemSlot = slot;
            player.currentlyHeldObject = player.currentlyHeldObjectServer = item;
            player.isHoldingObject = true;
            item.isHeld = true;
            item.playerHeldBy = player;
            item.transform.SetParent(transform, false);
            item.transform.localPosition = Vector3.zero;
        }
    }
}
