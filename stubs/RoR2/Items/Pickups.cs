// Stand-in for the game's pickups (the game is not available here): pickup indices and definitions (one per item and
// equipment), the unique-pickup value, the drop lists a run draws from, and the drop tables that roll from them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "None";
    }

    public partial struct UniquePickup : IEquatable<UniquePickup>
    {
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
        public bool isValid => pickupIndex.isValid;
        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex;
        public override bool Equals(object obj) => obj is UniquePickup p && Equals(p);
        public override int GetHashCode() => pickupIndex.GetHashCode();
        public override string ToString() => pickupIndex.ToString();
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName, nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public Texture iconTexture;
        public Color baseColor, darkColor;
    }

    public static partial class PickupCatalog
    {
        static readonly List<PickupDef> defs = new();
        /// <summary>
        /// The catalogue fills itself from ItemsContent on first use, whereas in the game it is
        /// built during content loading.
        /// </summary>
        static PickupCatalog() => ItemsContent.Boot();
        public static int pickupCount => defs.Count;
        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < defs.Count ? defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex index) => defs.FirstOrDefault(d => index != ItemIndex.None && d.itemIndex == index)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) => defs.FirstOrDefault(d => index != EquipmentIndex.None && d.equipmentIndex == index)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(string name) => defs.FirstOrDefault(d => d.internalName == name)?.pickupIndex ?? PickupIndex.none;
        internal static void Add(ItemDef item, EquipmentDef equipment)
        {
            // Colours are fixed per tier here, and every equipment gets the same orange, whereas
            // the game takes them from its colour catalogue, where lunar equipment has its own
            // colour.
            var color = item == null ? new Color(1f, .5f, 0f) : item.tier switch
            {
                ItemTier.Tier1 => Color.white, ItemTier.Tier2 => new Color(.5f, .9f, .3f), ItemTier.Tier3 => new Color(.9f, .3f, .2f),
                ItemTier.Lunar => new Color(.3f, .6f, 1f), ItemTier.Boss => new Color(1f, .9f, .2f), _ => Color.gray
            };
            defs.Add(new PickupDef
            {
                pickupIndex = new PickupIndex(defs.Count), internalName = item ? "ItemIndex." + item.name : "EquipmentIndex." + equipment.name,
                nameToken = item ? item.nameToken : equipment.nameToken, itemIndex = item ? item.itemIndex : ItemIndex.None,
                equipmentIndex = equipment ? equipment.equipmentIndex : EquipmentIndex.None, baseColor = color, darkColor = color * .6f
            });
        }
        // Stand-in only: the run's drop lists (world's Run fills availableTier1DropList ... with these at run start).
        public static List<PickupIndex> DropList(ItemTier tier) => defs.Where(d => ItemCatalog.GetItemDef(d.itemIndex) is ItemDef i && i.tier == tier
            && !i.hidden && !i.ContainsTag(ItemTag.WorldUnique)).Select(d => d.pickupIndex).ToList();
        public static List<PickupIndex> EquipmentDropList(bool lunar = false) => defs.Where(d => EquipmentCatalog.GetEquipmentDef(d.equipmentIndex) is EquipmentDef e
            && e.canDrop && !e.isBoss && e.isLunar == lunar).Select(d => d.pickupIndex).ToList();
    }

    // Rolls a pickup from weighted run drop lists; regenerated for the current run when first used in it.
    public abstract partial class PickupDropTable : ScriptableObject
    {
        protected readonly List<(PickupIndex pickup, float weight)> selection = new();
        Run generatedFor;
        public virtual void RegenerateDropTable(Run run) { selection.Clear(); generatedFor = run; Regenerate(run); }
        protected abstract void Regenerate(Run run);
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng)
        {
            if (!generatedFor || generatedFor != Run.instance) RegenerateDropTable(Run.instance);
            float total = selection.Sum(s => s.weight);
            if (total <= 0f) return UniquePickup.none;
            float roll = rng.nextNormalizedFloat * total;
            foreach (var (pickup, weight) in selection) { if (roll < weight) return new UniquePickup(pickup); roll -= weight; }
            return new UniquePickup(selection.Last(s => s.weight > 0).pickup);
        }
    }

    public partial class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = .8f, tier2Weight = .2f, tier3Weight = .01f, lunarItemWeight, equipmentWeight;
        public ItemTag[] requiredItemTags = Array.Empty<ItemTag>(), bannedItemTags = Array.Empty<ItemTag>();
        protected override void Regenerate(Run run)
        {
            if (!run) return;
            void Add(List<PickupIndex> list, float weight)
            {
                if (weight <= 0f || list == null) return;
                var allowed = list.Where(p => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(p)?.itemIndex ?? ItemIndex.None) is not ItemDef i
                    || requiredItemTags.All(i.ContainsTag) && !bannedItemTags.Any(i.ContainsTag)).ToList();
                foreach (var p in allowed) selection.Add((p, weight / allowed.Count));
            }
            Add(run.availableTier1DropList, tier1Weight); Add(run.availableTier2DropList, tier2Weight); Add(run.availableTier3DropList, tier3Weight);
            Add(run.availableLunarItemDropList, lunarItemWeight); Add(run.availableEquipmentDropList, equipmentWeight);
        }
    }

    // A fixed list of pickups (a champion's own drops).
    public partial class ExplicitPickupDropTable : PickupDropTable
    {
        [Serializable] public struct PickupDefEntry { public UnityEngine.Object pickupDef; public float pickupWeight; }
        public PickupDefEntry[] pickupEntries = Array.Empty<PickupDefEntry>();
        protected override void Regenerate(Run run)
        {
            foreach (var e in pickupEntries)
            {
                var p = e.pickupDef is ItemDef i ? PickupCatalog.FindPickupIndex(i.itemIndex) : e.pickupDef is EquipmentDef q ? PickupCatalog.FindPickupIndex(q.equipmentIndex) : PickupIndex.none;
                if (p.isValid) selection.Add((p, e.pickupWeight));
            }
        }
    }
}
