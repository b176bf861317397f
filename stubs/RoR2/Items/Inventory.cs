// Stand-in for the game's Inventory (the game is not available here): permanent item stacks, the acquisition order,
// one equipment slot, the change event, and item transformations (used to take scrap as a cost).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial struct EquipmentLocation { public uint slot; }

    public partial class Inventory : NetworkBehaviour
    {
        int[] stacks = Array.Empty<int>();
        public List<ItemIndex> itemAcquisitionOrder = new();
        public bool inventoryDisabled;
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public EquipmentLocation activeEquipmentLocation => default;
        public event Action onInventoryChanged;
        // A change re-derives the stats of the owner's body, as the game's master does on its inventory's change.
        void Changed() { onInventoryChanged?.Invoke(); if (GetComponent<CharacterMaster>() is CharacterMaster m && m.GetBody() is CharacterBody b && b) b.RecalculateStats(); }

        void Awake() { stacks = Array.Empty<int>(); itemAcquisitionOrder = new(); } // a copied prefab must not share them
        static bool Valid(ItemIndex i) => ItemCatalog.GetItemDef(i) != null;
        public bool IsItemDisabled(ItemIndex itemIndex) => !Valid(itemIndex);

        public int GetItemCountPermanent(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < stacks.Length ? stacks[(int)itemIndex] : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;
        public int GetItemCount(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex);
        public int GetItemCount(ItemDef itemDef) => GetItemCountPermanent(itemDef);

        /// <summary>
        /// This stub has no server check, whereas the game's Inventory ignores an item grant or
        /// removal made while no server is active and logs a warning.
        /// </summary>
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!Valid(itemIndex) || count <= 0) return;
            if (stacks.Length < ItemCatalog.itemCount) Array.Resize(ref stacks, ItemCatalog.itemCount);
            if (stacks[(int)itemIndex] == 0) itemAcquisitionOrder.Add(itemIndex);
            stacks[(int)itemIndex] += count;
            Changed();
        }
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) GiveItemPermanent(itemDef.itemIndex, count); }
        public void GiveItem(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, count);
        public void GiveItem(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef, count);

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            int have = GetItemCountPermanent(itemIndex);
            if (have <= 0 || count <= 0) return;
            stacks[(int)itemIndex] = Math.Max(0, have - count);
            if (stacks[(int)itemIndex] == 0) itemAcquisitionOrder.Remove(itemIndex);
            Changed();
        }
        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) { if (itemDef) RemoveItemPermanent(itemDef.itemIndex, count); }
        public void RemoveItem(ItemIndex itemIndex, int count = 1) => RemoveItemPermanent(itemIndex, count);
        public void RemoveItem(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef, count);

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref EquipmentLocation location)
        {
            if (currentEquipmentIndex == newEquipmentIndex) return;
            currentEquipmentIndex = EquipmentCatalog.GetEquipmentDef(newEquipmentIndex) ? newEquipmentIndex : EquipmentIndex.None;
            Changed();
        }

        // Moves up to maxToTransform permanent stacks of one item into another item (or into nothing).
        public partial struct ItemTransformation
        {
            public ItemIndex originalItemIndex, newItemIndex;
            public int minToTransform, maxToTransform;
            public bool forbidTempItems, forbidRentItems;
            public ItemTransformationTypeIndex transformationType;
            public partial struct TakenItem { public ItemIndex itemIndex; public int count; }
            public partial struct TryTransformResult { public TakenItem takenItem, givenItem; }
            public bool TryTransform(Inventory inventory, out TryTransformResult result)
            {
                result = default;
                int have = inventory ? inventory.GetItemCountPermanent(originalItemIndex) : 0;
                int count = Math.Min(have, maxToTransform);
                if (count <= 0 || count < Math.Max(1, minToTransform)) return false;
                inventory.RemoveItemPermanent(originalItemIndex, count);
                if (newItemIndex != ItemIndex.None) inventory.GiveItemPermanent(newItemIndex, count);
                result.takenItem = new TakenItem { itemIndex = originalItemIndex, count = count };
                result.givenItem = new TakenItem { itemIndex = newItemIndex, count = newItemIndex == ItemIndex.None ? 0 : count };
                return true;
            }
        }
    }
}
