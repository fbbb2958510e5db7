// Stand-in for the ShipInventoryUpdated mod: the ship's storage hatch (Inventory), its stored items
// (ItemData) and the network list that keeps them and tells of each change (OnListChanged).
using System;
using System.Collections.Generic;
using ShipInventoryUpdated.Objects;
using UnityEngine;

namespace ShipInventoryUpdated.Objects
{
    /// <summary>One stored item: what it is and its scrap value.</summary>
    public struct ItemData
    {
        public Item ITEM;
        public int SCRAP_VALUE;
    }

    /// <summary>Stand-in of a network list: raises OnListChanged after each change.</summary>
    public class ItemList<T>
    {
        readonly List<T> _items = new List<T>();
        public event Action<T> OnListChanged;
        public T[] ToArray() => _items.ToArray();
        public void Add(T item) { _items.Add(item); OnListChanged?.Invoke(item); }
        public void RemoveAt(int index) { T item = _items[index]; _items.RemoveAt(index); OnListChanged?.Invoke(item); }
    }
}

namespace ShipInventoryUpdated.Scripts
{
    public class Inventory : MonoBehaviour
    {
        static Inventory _instance;
        readonly ItemList<ItemData> _storedItems = new ItemList<ItemData>();

        public static ItemData[] Items => _instance == null ? new ItemData[0] : _instance._storedItems.ToArray();

        void Awake() => _instance = this;

        /// <summary>The chute: the item is despawned and kept in the hatch.</summary>
        public void Store(GrabbableObject item)
        {
            item.gameObject.SetActive(false);
            Destroy(item.gameObject);
            _storedItems.Add(new ItemData { ITEM = item.itemProperties, SCRAP_VALUE = item.scrapValue });
        }

        /// <summary>The terminal: the stored item at that index comes back into the ship.</summary>
        public GrabbableObject Take(int index)
        {
            var data = _storedItems.ToArray()[index];
            var item = new GameObject(data.ITEM.itemName).AddComponent<GrabbableObject>();
            item.itemProperties = data.ITEM;
            item.scrapValue = data.SCRAP_VALUE;
            item.isInShipRoom = true;
            _storedItems.RemoveAt(index);
            return item;
        }
    }
}
