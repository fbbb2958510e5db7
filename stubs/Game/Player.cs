// Stand-in for the game's player controller and interact triggers.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public bool interactable = true;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public float grabDistance = 3f;
        public InteractTrigger hoveringOverTrigger;
        public TextMeshProUGUI cursorTip;
        public bool isPlayerDead, isPlayerControlled, isHoldingObject;
        public GrabbableObject currentlyHeldObject, currentlyHeldObjectServer, ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        /// <summary>Held item given up by DespawnHeldObject, destroyed when the host's RPC comes.</summary>
        GrabbableObject _despawning;

        /// <summary>A client's side: empties the held slot and waits for the host, which destroys the item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObject() { Release(); }

        void Release()
        {
            _despawning = currentlyHeldObjectServer;
            if (ItemSlots[currentItemSlot] == _despawning) ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        /// <summary>The host's answer: the held item is destroyed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DespawnHeldObjectClientRpc()
        {
            if (_despawning == null) Release();
            if (_despawning != null) Destroy(_despawning.gameObject);
            _despawning = null;
        }

        /// <summary>Empties the slot (ItemSlots.Length or more: the utility slot) and destroys its item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyItemInSlot(int itemSlot)
        {
            GrabbableObject item;
            if (itemSlot >= 0 && itemSlot < ItemSlots.Length) { item = ItemSlots[itemSlot]; ItemSlots[itemSlot] = null; }
            else { item = ItemOnlySlot; ItemOnlySlot = null; }
            if (item == null) return;
            if (currentlyHeldObjectServer == item) { currentlyHeldObjectServer = null; isHoldingObject = false; }
            Destroy(item.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity) { isPlayerDead = true; }
    }
}
