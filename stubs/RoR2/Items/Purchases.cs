// Stand-in for the game's interaction and purchase machinery (the game is not available here): interactors and
// interactables, cost types that check and take money / lunar coins / items of a tier, the purchase interaction
// (its native work runs inside the hook chains the plug-in installs), shop terminals, chests, cost holograms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public partial interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    // Stand-in only: what a PurchaseInteraction's purchase event is wired to (terminal drop, chest open, summon).
    public partial interface IPurchaseListener { void OnPurchased(Interactor activator); }

    public partial class Interactor : MonoBehaviour
    {
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (var target in interactableObject.GetComponents<IInteractable>())
                if (target is Behaviour b && b.isActiveAndEnabled && target.GetInteractability(this) == Interactability.Available) { target.OnInteractionBegin(this); return; }
        }
        // Stand-in only: every live object that can be interacted with (a host picks one and calls AttemptInteraction).
        public static GameObject[] FindInteractables() =>
            UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OfType<IInteractable>().Select(i => ((Component)i).gameObject).Distinct().ToArray();
    }

    /// <summary>
    /// Only these six cost types exist in this stub, whereas the game also defines others, such as
    /// costs paid in equipment or boss items.
    /// </summary>
    public enum CostTypeIndex { None, Money, LunarCoin, WhiteItem, GreenItem, RedItem }

    public partial class CostTypeDef
    {
        public string name;
        public ItemTier itemTier = ItemTier.NoTier;
        public Color color = Color.white;
        public Func<int, Interactor, bool> isAffordable;
        public Action<PayCostContext, PayCostResults> payCost;
        public Func<int, string> costString;
        public partial class PayCostContext
        {
            public Interactor activator; public CharacterBody activatorBody; public CharacterMaster activatorMaster; public Inventory activatorInventory;
            public GameObject purchasedObject; public CostTypeDef costTypeDef; public int cost; public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
        }
        public partial class PayCostResults
        {
            public readonly List<ItemIndex> itemsTaken = new();
            public void AddTakenItemsFromTransformation(ref Inventory.ItemTransformation.TryTransformResult result)
            { for (int i = 0; i < result.takenItem.count; i++) itemsTaken.Add(result.takenItem.itemIndex); }
        }
        public bool IsAffordable(int cost, Interactor activator) => isAffordable == null || isAffordable(cost, activator);
        public string BuildCostString(int cost) => costString != null ? costString(cost) : cost.ToString();
        static readonly MethodBase payCostMethod = typeof(CostTypeDef).GetMethod(nameof(PayCost));
        // Runs the plug-in's MonoMod hooks (made on this method) around the native payment.
        public void PayCost(PayCostContext context, PayCostResults result) => MonoMod.RuntimeDetour.Hook.Invoke(payCostMethod,
            a => { ((CostTypeDef)a[0]).payCost?.Invoke((PayCostContext)a[1], (PayCostResults)a[2]); return null; }, this, context, result);
    }

    public static partial class CostTypeCatalog
    {
        static readonly Dictionary<CostTypeIndex, CostTypeDef> defs = new();
        static CharacterMaster Master(Interactor a) => a && a.GetComponent<CharacterBody>() is CharacterBody b && b ? b.master : null;
        static NetworkUser User(Interactor a) => Master(a) is CharacterMaster m && m && m.GetComponent<PlayerCharacterMasterController>() is var p && p ? p.networkUser : null;
        static int TierCount(Inventory inv, ItemTier tier) => inv ? inv.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i).tier == tier).Sum(inv.GetItemCountPermanent) : 0;
        static CostTypeCatalog()
        {
            defs[CostTypeIndex.None] = new CostTypeDef { name = "None", costString = c => "" };
            defs[CostTypeIndex.Money] = new CostTypeDef
            {
                name = "Money", color = new Color(1f, .8f, .2f), costString = c => "$" + c,
                isAffordable = (c, a) => Master(a) is CharacterMaster m && m && m.money >= (uint)Math.Max(0, c),
                payCost = (c, r) => c.activatorMaster.money -= (uint)Math.Max(0, c.cost)
            };
            defs[CostTypeIndex.LunarCoin] = new CostTypeDef
            {
                name = "LunarCoin", color = new Color(.5f, .7f, 1f), costString = c => c + " Lunar",
                isAffordable = (c, a) => User(a) is NetworkUser u && u && u.lunarCoins >= (uint)Math.Max(0, c),
                payCost = (c, r) => User(c.activator).DeductLunarCoins((uint)Math.Max(0, c.cost))
            };
            foreach (var (index, tier, color) in new[] { (CostTypeIndex.WhiteItem, ItemTier.Tier1, Color.white), (CostTypeIndex.GreenItem, ItemTier.Tier2, new Color(.5f, .9f, .3f)), (CostTypeIndex.RedItem, ItemTier.Tier3, new Color(.9f, .3f, .2f)) })
                defs[index] = new CostTypeDef
                {
                    name = index.ToString(), itemTier = tier, color = color, costString = c => c + (c == 1 ? " Item" : " Items"),
                    isAffordable = (c, a) => TierCount(Master(a)?.inventory, tier) >= c,
                    payCost = (c, r) =>
                    {
                        // Scrap goes first, the avoided item last.
                        var inv = c.activatorInventory; int left = c.cost;
                        foreach (var item in inv.itemAcquisitionOrder.Where(i => ItemCatalog.GetItemDef(i).tier == tier)
                            .OrderBy(i => i == c.avoidedItemIndex ? 2 : ItemCatalog.GetItemDef(i).ContainsTag(ItemTag.Scrap) || ItemCatalog.GetItemDef(i).ContainsTag(ItemTag.PriorityScrap) ? 0 : 1).ToList())
                        {
                            int n = Math.Min(left, inv.GetItemCountPermanent(item));
                            inv.RemoveItemPermanent(item, n); left -= n;
                            for (int i = 0; i < n; i++) r.itemsTaken.Add(item);
                            if (left <= 0) break;
                        }
                    }
                };
        }
        public static CostTypeDef GetCostTypeDef(CostTypeIndex index) => defs.TryGetValue(index, out var d) ? d : null;
    }

    public partial interface IHologramContentProvider
    {
        bool ShouldDisplayHologram(GameObject viewer);
        void UpdateHologramContent(GameObject hologram, Transform viewer);
    }

    public partial class PurchaseInteraction : NetworkBehaviour, IInteractable, IHologramContentProvider
    {
        public string displayNameToken = "", contextToken = "";
        public CostTypeIndex costType;
        public int cost;
        public bool available = true, automaticallyScaleCostWithDifficulty, saleStarCompatible;
        public Interactor lastActivator;
        public CostTypeIndex NetworkcostType { get => costType; set => costType = value; }
        public int Networkcost { get => cost; set => cost = value; }
        public bool Networkavailable { get => available; set => available = value; }
        public string NetworkdisplayNameToken { get => displayNameToken; set => displayNameToken = value; }
        public string NetworkcontextToken { get => contextToken; set => contextToken = value; }

        void Start() { if (automaticallyScaleCostWithDifficulty && NetworkServer.active && Run.instance) Networkcost = Run.instance.GetDifficultyScaledCost(cost); }
        public void SetAvailable(bool newAvailable) => Networkavailable = newAvailable;
        public string GetDisplayName() => Language.GetString(displayNameToken);
        public bool ShouldDisplayHologram(GameObject viewer) => available && costType != CostTypeIndex.None;

        public bool CanBeAffordedByInteractor(Interactor activator) => On.RoR2.PurchaseInteraction.Call_CanBeAffordedByInteractor(CanBeAffordedNative, this, activator);
        static bool CanBeAffordedNative(PurchaseInteraction self, Interactor activator) => CostTypeCatalog.GetCostTypeDef(self.costType)?.IsAffordable(self.cost, activator) ?? true;

        public Interactability GetInteractability(Interactor activator) => On.RoR2.PurchaseInteraction.Call_GetInteractability(GetInteractabilityNative, this, activator);
        static Interactability GetInteractabilityNative(PurchaseInteraction self, Interactor activator) =>
            !self.available ? Interactability.Disabled : self.CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;

        public string GetContextString(Interactor activator) => On.RoR2.PurchaseInteraction.Call_GetContextString(GetContextStringNative, this, activator);
        static string GetContextStringNative(PurchaseInteraction self, Interactor activator)
        {
            var text = Language.GetString(self.contextToken);
            return self.costType == CostTypeIndex.None ? text : text + " (" + CostTypeCatalog.GetCostTypeDef(self.costType).BuildCostString(self.cost) + ")";
        }

        public void UpdateHologramContent(GameObject hologram, Transform viewer) => On.RoR2.PurchaseInteraction.Call_UpdateHologramContent(UpdateHologramContentNative, this, hologram, viewer);
        static void UpdateHologramContentNative(PurchaseInteraction self, GameObject hologram, Transform viewer)
        {
            var content = hologram ? hologram.GetComponent<CostHologramContent>() : null;
            if (content) { content.displayValue = self.cost; content.costType = self.costType; }
        }

        // Server: checks and takes the cost, then runs what the purchase is wired to.
        public void OnInteractionBegin(Interactor activator) => On.RoR2.PurchaseInteraction.Call_OnInteractionBegin(OnInteractionBeginNative, this, activator);
        static void OnInteractionBeginNative(PurchaseInteraction self, Interactor activator)
        {
            if (!NetworkServer.active || !self.available || !self.CanBeAffordedByInteractor(activator)) return;
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var def = CostTypeCatalog.GetCostTypeDef(self.costType);
            var context = new CostTypeDef.PayCostContext
            {
                activator = activator, activatorBody = body, activatorMaster = body ? body.master : null, activatorInventory = body ? body.inventory : null,
                purchasedObject = self.gameObject, costTypeDef = def, cost = self.cost, rng = Run.instance ? Run.instance.treasureRng : null
            };
            def?.PayCost(context, new CostTypeDef.PayCostResults());
            self.lastActivator = activator;
            foreach (var listener in self.GetComponents<IPurchaseListener>()) listener.OnPurchased(activator);
        }
    }

    public partial class ShopTerminalBehavior : NetworkBehaviour, IPurchaseListener
    {
        public bool selfGeneratePickup = true, hasBeenPurchased, hidden;
        public PickupDropTable dropTable;
        public int dropAmount = 1;
        public UniquePickup pickup = UniquePickup.none, displayedPickup = UniquePickup.none;
        public Vector3 dropVelocity = new Vector3(0f, 12f, 4f);
        public bool NetworkhasBeenPurchased { get => hasBeenPurchased; set => hasBeenPurchased = value; }

        void Start()
        {
            if (NetworkServer.active && selfGeneratePickup && dropTable && !pickup.isValid && Run.instance) SetPickup(dropTable.GeneratePickup(Run.instance.treasureRng), false);
            UpdatePickupDisplayAndAnimations();
        }
        public void SetPickup(UniquePickup newPickup, bool newHidden) { pickup = newPickup; hidden = newHidden; UpdatePickupDisplayAndAnimations(); }
        public void UpdatePickupDisplayAndAnimations() => displayedPickup = hasBeenPurchased || hidden ? UniquePickup.none : pickup;

        public void SetHasBeenPurchased(bool newHasBeenPurchased) => On.RoR2.ShopTerminalBehavior.Call_SetHasBeenPurchased(SetHasBeenPurchasedNative, this, newHasBeenPurchased);
        static void SetHasBeenPurchasedNative(ShopTerminalBehavior self, bool value)
        {
            if (self.hasBeenPurchased == value) return;
            self.NetworkhasBeenPurchased = value; self.UpdatePickupDisplayAndAnimations();
        }

        public void DropPickup()
        {
            if (!NetworkServer.active) return;
            SetHasBeenPurchased(true);
            for (int i = 0; i < dropAmount; i++)
                PickupDropletController.CreatePickupDroplet(pickup, transform.position + Vector3.up * 1.5f, transform.rotation * dropVelocity, false);
        }
        public void OnPurchased(Interactor activator) { GetComponent<PurchaseInteraction>()?.SetAvailable(false); DropPickup(); }
    }

    public partial class ChestBehavior : NetworkBehaviour, IPurchaseListener
    {
        public PickupDropTable dropTable;
        public int dropCount = 1;
        public bool isChestOpened;
        public void Open()
        {
            if (!NetworkServer.active || isChestOpened || !dropTable || !Run.instance) return;
            // Items drop at once on opening here, whereas in the game opening starts an animation
            // state and the drop follows from it.
            isChestOpened = true;
            for (int i = 0; i < dropCount; i++)
                PickupDropletController.CreatePickupDroplet(dropTable.GeneratePickup(Run.instance.treasureRng), transform.position + Vector3.up * 1.5f, transform.rotation * new Vector3(0f, 20f, 2f), false);
        }
        public void OnPurchased(Interactor activator) { GetComponent<PurchaseInteraction>()?.SetAvailable(false); Open(); }
    }

    public partial class CostHologramContent : MonoBehaviour
    {
        public int displayValue, oldDisplayValue = int.MinValue;
        public CostTypeIndex costType;
        public TextMeshPro targetTextMesh;
        public void FixedUpdate()
        {
            if (!targetTextMesh || displayValue == oldDisplayValue) return;
            oldDisplayValue = displayValue;
            var def = CostTypeCatalog.GetCostTypeDef(costType);
            targetTextMesh.text = def?.BuildCostString(displayValue) ?? displayValue.ToString();
            targetTextMesh.color = def?.color ?? Color.white;
        }
    }

    // Shows a cost hologram while a player body is near, filled in by the provider each frame.
    public partial class HologramProjector : MonoBehaviour
    {
        public float displayDistance = 15f;
        GameObject hologram;
        void Update()
        {
            var provider = GetComponent<IHologramContentProvider>();
            var viewer = PlayerCharacterMasterController.instances.Where(p => p && p.master).Select(p => p.master.GetBody())
                .Where(b => b && (b.corePosition - transform.position).sqrMagnitude <= displayDistance * displayDistance)
                .OrderBy(b => (b.corePosition - transform.position).sqrMagnitude).FirstOrDefault();
            if (provider == null || !viewer || !provider.ShouldDisplayHologram(viewer.gameObject)) { if (hologram) Destroy(hologram); hologram = null; return; }
            if (!hologram)
            {
                hologram = new GameObject("CostHologramContent", typeof(CostHologramContent));
                hologram.transform.SetParent(transform, false);
                var text = new GameObject("CostText", typeof(TextMeshPro));
                text.transform.SetParent(hologram.transform, false);
                hologram.GetComponent<CostHologramContent>().targetTextMesh = text.GetComponent<TextMeshPro>();
            }
            provider.UpdateHologramContent(hologram, viewer.transform);
        }
    }
}
