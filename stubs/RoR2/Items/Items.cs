// Stand-in for the game's item and equipment definitions and catalogs (the game is not available here): a small real
// set of items (with tiers, tags and the scrap items) and equipment, registered at first use with indices in order.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    /// <summary>
    /// Only the game's first six tiers are here, with the same order; the void tiers and
    /// AssignedAtRuntime that follow them in the game are not.
    /// </summary>
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    /// <summary>
    /// The order differs from the game's ItemTag, which has other tags in between, such as
    /// OnKillEffect after Utility, so numeric tag values do not carry across.
    /// </summary>
    public enum ItemTag { Any, Damage, Healing, Utility, Scrap, PriorityScrap, CannotSteal, CannotCopy, WorldUnique, HoldoutZoneRelated }
    public enum ItemTransformationTypeIndex { None = -1 }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier deprecatedTier;
        public ItemTier tier { get => deprecatedTier; set => deprecatedTier = value; }
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public bool hidden, canRemove = true;
        public string nameToken, pickupToken, descriptionToken;
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken, pickupToken, descriptionToken;
        public float cooldown;
        public bool canDrop = true, isLunar, isBoss;
        public BuffDef passiveBuffDef;
    }

    public static partial class ItemCatalog
    {
        static readonly List<ItemDef> defs = new();
        static ItemCatalog() => ItemsContent.Boot();
        public static int itemCount => defs.Count;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Count).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        // Stand-in only: adds a definition (also makes its pickup); the content bootstrap and item-adding mods use it.
        public static ItemDef Register(ItemDef def)
        {
            if (def.itemIndex != ItemIndex.None && GetItemDef(def.itemIndex) == def) return def;
            def.itemIndex = (ItemIndex)defs.Count; defs.Add(def); PickupCatalog.Add(def, null); return def;
        }
    }

    public static partial class EquipmentCatalog
    {
        static readonly List<EquipmentDef> defs = new();
        static EquipmentCatalog() => ItemsContent.Boot();
        public static IEnumerable<EquipmentIndex> allEquipment => Enumerable.Range(0, defs.Count).Select(i => (EquipmentIndex)i);
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
        public static EquipmentDef Register(EquipmentDef def)
        {
            if (def.equipmentIndex != EquipmentIndex.None && GetEquipmentDef(def.equipmentIndex) == def) return def;
            def.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(def); PickupCatalog.Add(null, def); return def;
        }
    }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            static Items() => ItemsContent.Boot();
            public static ItemDef Syringe, Hoof, Crowbar, Bear, Mushroom, Tooth, Feather, ChainLightning, Missile, IgniteOnKill, TPHealingNova,
                Behemoth, Clover, ExtraLife, LunarDagger, GoldOnHit, Knurl, ScrapWhite, ScrapGreen, ScrapRed, ScrapYellow,
                BoostHp, BoostDamage, UseAmbientLevel;
        }
        public static partial class Equipment
        {
            static Equipment() => ItemsContent.Boot();
            public static EquipmentDef Fruit, Blackhole, CritOnUse, Meteor, AffixRed;
        }
    }

    // Stand-in only: the item side of the game's content bootstrap (world's StubGame.Boot calls Boot; it is idempotent
    // and also runs on the first use of a catalog).
    public static partial class ItemsContent
    {
        static bool booted;
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            var I = typeof(RoR2Content.Items);
            ItemDef Item(string name, ItemTier tier, string title, string pickup, params ItemTag[] tags)
            {
                var d = ScriptableObject.CreateInstance<ItemDef>();
                d.name = name; d.tier = tier; d.tags = tags; d.hidden = tier == ItemTier.NoTier;
                d.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; d.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
                d.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
                // The description token gets the one-line pickup text too, unlike the game's item
                // descriptions, which are longer texts with the exact numbers.
                Language.Strings.TryAdd(d.nameToken, title); Language.Strings.TryAdd(d.pickupToken, pickup); Language.Strings.TryAdd(d.descriptionToken, pickup);
                I.GetField(name).SetValue(null, ItemCatalog.Register(d));
                return d;
            }
            Item("Syringe", ItemTier.Tier1, "Soldier's Syringe", "Increase attack speed.", ItemTag.Damage);
            Item("Hoof", ItemTier.Tier1, "Paul's Goat Hoof", "Move faster.", ItemTag.Utility);
            Item("Crowbar", ItemTier.Tier1, "Crowbar", "Deal bonus damage to healthy monsters.", ItemTag.Damage);
            Item("Bear", ItemTier.Tier1, "Tougher Times", "Chance to block incoming damage.", ItemTag.Utility);
            Item("Mushroom", ItemTier.Tier1, "Bustling Fungus", "Heal all nearby allies after standing still.", ItemTag.Healing);
            Item("Tooth", ItemTier.Tier1, "Monster Tooth", "Drop a healing orb on kill.", ItemTag.Healing);
            Item("Feather", ItemTier.Tier2, "Hopoo Feather", "Gain an extra jump.", ItemTag.Utility);
            Item("ChainLightning", ItemTier.Tier2, "Ukulele", "Chance to fire chain lightning.", ItemTag.Damage);
            Item("Missile", ItemTier.Tier2, "AtG Missile Mk. 1", "Chance to fire a missile.", ItemTag.Damage);
            Item("IgniteOnKill", ItemTier.Tier2, "Gasoline", "Killing an enemy burns nearby enemies.", ItemTag.Damage);
            Item("TPHealingNova", ItemTier.Tier2, "Lepton Daisy", "Periodically release a healing nova during holdouts.", ItemTag.Healing, ItemTag.HoldoutZoneRelated);
            Item("Behemoth", ItemTier.Tier3, "Brilliant Behemoth", "All your attacks explode.", ItemTag.Damage);
            Item("Clover", ItemTier.Tier3, "57 Leaf Clover", "Luck is on your side.", ItemTag.Utility);
            Item("ExtraLife", ItemTier.Tier3, "Dio's Best Friend", "Cheat death. Consumed on use.", ItemTag.Utility, ItemTag.CannotCopy);
            Item("LunarDagger", ItemTier.Lunar, "Shaped Glass", "Double your damage... BUT halve your health.", ItemTag.Damage);
            Item("GoldOnHit", ItemTier.Lunar, "Brittle Crown", "Gain gold on hit... BUT lose gold on getting hit.", ItemTag.Utility);
            Item("Knurl", ItemTier.Boss, "Titanic Knurl", "Boosts health and regeneration.", ItemTag.Healing);
            Item("ScrapWhite", ItemTier.Tier1, "Item Scrap, White", "Does nothing. Prioritized when used with 3D Printers.", ItemTag.Scrap, ItemTag.WorldUnique);
            Item("ScrapGreen", ItemTier.Tier2, "Item Scrap, Green", "Does nothing. Prioritized when used with 3D Printers.", ItemTag.Scrap, ItemTag.WorldUnique);
            Item("ScrapRed", ItemTier.Tier3, "Item Scrap, Red", "Does nothing. Prioritized when used with 3D Printers.", ItemTag.Scrap, ItemTag.WorldUnique);
            Item("ScrapYellow", ItemTier.Boss, "Item Scrap, Yellow", "Does nothing. Prioritized when used with 3D Printers.", ItemTag.Scrap, ItemTag.WorldUnique);
            Item("BoostHp", ItemTier.NoTier, "BoostHp", "+10% maximum health per stack.", ItemTag.CannotSteal, ItemTag.CannotCopy);
            Item("BoostDamage", ItemTier.NoTier, "BoostDamage", "+10% damage per stack.", ItemTag.CannotSteal, ItemTag.CannotCopy);
            Item("UseAmbientLevel", ItemTier.NoTier, "UseAmbientLevel", "Levels with the ambient level.", ItemTag.CannotSteal, ItemTag.CannotCopy);
            var E = typeof(RoR2Content.Equipment);
            void Equipment(string name, string title, float cooldown, bool lunar = false, bool canDrop = true)
            {
                var d = ScriptableObject.CreateInstance<EquipmentDef>();
                d.name = name; d.cooldown = cooldown; d.isLunar = lunar; d.canDrop = canDrop;
                d.nameToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_NAME"; d.pickupToken = d.descriptionToken = "EQUIPMENT_" + name.ToUpperInvariant() + "_PICKUP";
                Language.Strings.TryAdd(d.nameToken, title); Language.Strings.TryAdd(d.pickupToken, title);
                E.GetField(name).SetValue(null, EquipmentCatalog.Register(d));
            }
            Equipment("Fruit", "Foreign Fruit", 45); Equipment("Blackhole", "Primordial Cube", 60); Equipment("CritOnUse", "Ocular HUD", 60);
            Equipment("Meteor", "Glowing Meteorite", 140, lunar: true); Equipment("AffixRed", "Ifrit's Distinction", 10, canDrop: false);
            ItemsContent.BootContent();
        }
    }
}
