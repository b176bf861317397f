// Stand-in for the game's loot objects (the game is not available here): droplets that fly for a moment and land as
// pickups, pickups that grant into an inventory (by interaction or when a player body stands on them), option pickers
// (choice pickups, command cubes, the scrapper), and the scrapper that turns items into scrap of their tier.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Keeps per-type lists of live instances (components add themselves while enabled).
    public static partial class InstanceTracker
    {
        static class Store<T> { internal static readonly List<T> list = new(); }
        public static List<T> GetInstancesList<T>() => Store<T>.list;
        public static void Add<T>(T instance) { if (!Store<T>.list.Contains(instance)) Store<T>.list.Add(instance); }
        public static void Remove<T>(T instance) => Store<T>.list.Remove(instance);
    }

    public partial class GenericPickupController : NetworkBehaviour, IInteractable
    {
        public UniquePickup pickup = UniquePickup.none;
        public bool consumed;
        public float waitDuration = .5f;
        public float waitStartTime;
        public bool Duplicated { get; set; }
        public bool Recycled { get; set; }

        public partial struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
            public bool duplicated, recycled;
            public PickupPickerController.Option[] pickerOptions;
            public int maxOptionCount;
            public GameObject prefabOverride;
        }

        void OnEnable() { InstanceTracker.Add(this); waitStartTime = Time.time; }
        void OnDisable() => InstanceTracker.Remove(this);

        // A pickup (or, with a prefab override, a choice picker) at info.position, spawned for every client.
        public static GenericPickupController CreatePickup(ref CreatePickupInfo info)
        {
            // Without a prefab override this builds a bare object holding only a network identity
            // and this controller, with no model or collider, unlike the game, which instantiates
            // its pickup prefab.
            var go = info.prefabOverride ? UnityEngine.Object.Instantiate(info.prefabOverride, info.position, info.rotation)
                : new GameObject("GenericPickup", typeof(NetworkIdentity), typeof(GenericPickupController));
            go.transform.position = info.position; go.transform.rotation = info.rotation;
            var controller = go.GetComponent<GenericPickupController>();
            if (controller) { controller.pickup = info.pickup; controller.Duplicated = info.duplicated; controller.Recycled = info.recycled; }
            var picker = go.GetComponent<PickupPickerController>();
            if (picker && info.pickerOptions != null)
            {
                picker.SetOptionsServer(info.pickerOptions);
                picker.pickupThatGeneratedOptions = info.pickup;
                picker._grabNumbers = Math.Max(1, info.maxOptionCount);
            }
            NetworkServer.Spawn(go);
            return controller;
        }

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup, int count)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (master && def != null) Chat.SendBroadcastChat(new Chat.PlayerPickupChatMessage { subjectName = Util.GetBestMasterName(master), pickupToken = def.nameToken, pickupColor = def.baseColor, pickupQuantity = (uint)count });
        }

        public Interactability GetInteractability(Interactor activator) => On.RoR2.GenericPickupController.Call_GetInteractability(GetInteractabilityNative, this, activator);
        static Interactability GetInteractabilityNative(GenericPickupController self, Interactor activator) =>
            self.consumed || Time.time - self.waitStartTime < self.waitDuration || !activator ? Interactability.Disabled : Interactability.Available;
        public string GetContextString(Interactor activator) => Language.GetString(PickupCatalog.GetPickupDef(pickup.pickupIndex)?.nameToken);
        public void OnInteractionBegin(Interactor activator) { if (activator) AttemptGrant(activator.GetComponent<CharacterBody>()); }

        // Server: puts the item (or equipment, dropping the one held) into the body's inventory and removes the pickup.
        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.Call_AttemptGrant(AttemptGrantNative, this, body);
        static void AttemptGrantNative(GenericPickupController self, CharacterBody body)
        {
            var inventory = body ? body.inventory : null;
            var def = PickupCatalog.GetPickupDef(self.pickup.pickupIndex);
            if (!NetworkServer.active || self.consumed || !inventory || def == null) return;
            if (def.itemIndex != ItemIndex.None) inventory.GiveItemPermanent(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                var old = inventory.currentEquipmentIndex; var location = inventory.activeEquipmentLocation;
                inventory.SetEquipmentIndex(def.equipmentIndex, ref location);
                if (old != EquipmentIndex.None) PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(old)), self.transform.position, Vector3.up * 15f, false);
            }
            else return;
            self.consumed = true;
            SendPickupMessage(body.master, self.pickup, 1);
            Destroy(self.gameObject);
        }

        // Items are taken by the first living player body standing on them (equipment needs an interaction).
        void FixedUpdate()
        {
            if (!NetworkServer.active || consumed || Time.time - waitStartTime < waitDuration || GetComponent<PickupPickerController>()) return;
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || def.itemIndex == ItemIndex.None) return;
            foreach (var player in PlayerCharacterMasterController.instances.ToArray())
            {
                var body = player && player.master ? player.master.GetBody() : null;
                // A fixed radius of 2.5 units around a living player body's core, checked every
                // physics step, stands in for the game's trigger collider, whose contact grants
                // the item.
                if (body && body.healthComponent && body.healthComponent.alive && (body.corePosition - transform.position).sqrMagnitude < 2.5f * 2.5f)
                {
                    AttemptGrant(body);
                    if (consumed) return;
                }
            }
        }
    }

    public partial class PickupDropletController : NetworkBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;
        public Vector3 velocity;
        public bool landed;
        public float flightTime = 1f;
        float age;

        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity, bool duplicated) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity, duplicated = duplicated }, position, velocity);
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) =>
            On.RoR2.PickupDropletController.Call_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(CreatePickupDropletNative, pickupInfo, position, velocity);
        static void CreatePickupDropletNative(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            if (!NetworkServer.active) return;
            var go = new GameObject("PickupDroplet", typeof(NetworkIdentity), typeof(PickupDropletController));
            go.transform.position = position;
            var droplet = go.GetComponent<PickupDropletController>();
            droplet.createPickupInfo = pickupInfo; droplet.velocity = velocity;
            NetworkServer.Spawn(go);
        }

        // Drifts sideways while in flight, then lands where it is.
        void FixedUpdate()
        {
            if (!NetworkServer.active || landed) return;
            age += Time.fixedDeltaTime;
            // Only the horizontal part of the velocity moves the droplet, scaled to a quarter,
            // with no gravity or collision, unlike the game, whose droplet flies as a rigidbody
            // and lands when it hits something. Example: a shop's (0,12,4) throw moves 4 × 0.25 ×
            // 1 s = 1 unit sideways before landing after the 1 s flightTime.
            transform.position += new Vector3(velocity.x, 0f, velocity.z) * Time.fixedDeltaTime * .25f;
            if (age >= flightTime) ForcePickupInitialization();
        }
        public void ForcePickupInitialization() { if (!landed) CreatePickup(); }

        public void CreatePickup() => On.RoR2.PickupDropletController.Call_CreatePickup(CreatePickupNative, this);
        static void CreatePickupNative(PickupDropletController self)
        {
            if (self.landed) return;
            self.landed = true;
            var info = self.createPickupInfo;
            info.position = self.transform.position;
            GenericPickupController.CreatePickup(ref info);
            Destroy(self.gameObject);
        }
    }

    public partial class PickupPickerController : NetworkBehaviour, IInteractable
    {
        [Serializable] public partial struct Option { public UniquePickup pickup; public bool available; }
        public Option[] options = Array.Empty<Option>();
        public UniquePickup? pickupThatGeneratedOptions;
        public int _grabNumbers = 1, numberOfPickUpsSelected;
        public bool available = true;
        public string contextString = "";
        public Interactor currentInteractor;

        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);
        public void SetAvailable(bool newAvailable) => available = newAvailable;
        public void SetOptionsServer(Option[] newOptions) => options = (Option[])newOptions.Clone();
        public string GetContextString(Interactor activator) => Language.GetString(contextString);

        public Interactability GetInteractability(Interactor activator) => On.RoR2.PickupPickerController.Call_GetInteractability(GetInteractabilityNative, this, activator);
        static Interactability GetInteractabilityNative(PickupPickerController self, Interactor activator) => self.available ? Interactability.Available : Interactability.Disabled;

        // Opens the choice for the activator (the scrapper first fills the options from the activator's inventory);
        // the choice then arrives through SubmitChoice.
        public void OnInteractionBegin(Interactor activator) => On.RoR2.PickupPickerController.Call_OnInteractionBegin(OnInteractionBeginNative, this, activator);
        static void OnInteractionBeginNative(PickupPickerController self, Interactor activator)
        {
            if (!self.available) return;
            self.currentInteractor = activator;
            if (self.GetComponent<ScrapperController>() is ScrapperController scrapper && scrapper) scrapper.AssignPotentialInteractor(activator);
        }
        public void SubmitChoice(int choiceIndex) => HandlePickupSelected(choiceIndex);

        public void HandlePickupSelected(int choiceIndex) => On.RoR2.PickupPickerController.Call_HandlePickupSelected(HandlePickupSelectedNative, this, choiceIndex);
        static void HandlePickupSelectedNative(PickupPickerController self, int choiceIndex)
        {
            if (!NetworkServer.active || choiceIndex < 0 || choiceIndex >= self.options.Length || !self.options[choiceIndex].available) return;
            var choice = self.options[choiceIndex].pickup;
            self.numberOfPickUpsSelected++;
            if (self.GetComponent<ScrapperController>() is ScrapperController scrapper && scrapper) { scrapper.BeginScrapping(choice.pickupIndex.value); return; }
            self.options[choiceIndex].available = false;
            PickupDropletController.CreatePickupDroplet(choice, self.transform.position + Vector3.up, Vector3.up * 10f, false);
            if (self.numberOfPickUpsSelected >= self._grabNumbers) Destroy(self.gameObject);
        }
    }

    // Takes up to maxItemsToScrapAtATime of the chosen item and, a moment later, drops as much scrap of its tier.
    public partial class ScrapperController : NetworkBehaviour
    {
        public int maxItemsToScrapAtATime = 10;
        public float scrapDuration = 1.5f;
        /// <summary>
        /// Never read in this stub: the timing comes from dropAt in FixedUpdate, whereas the game
        /// runs scrapping through entity states on this machine.
        /// </summary>
        public EntityStateMachine esm;
        public Interactor interactor;
        Queue<PickupIndex> rewards = new();
        float dropAt = -1f;
        void Awake() => rewards = new(); // a copied prefab must not share it

        public bool IsRewardPickupQueueEmpty() => rewards.Count == 0;
        public void AssignPotentialInteractor(Interactor activator)
        {
            interactor = activator;
            var inventory = activator && activator.GetComponent<CharacterBody>() is CharacterBody b && b ? b.inventory : null;
            var picker = GetComponent<PickupPickerController>();
            if (!picker) return;
            picker.SetOptionsServer(inventory == null ? Array.Empty<PickupPickerController.Option>() : inventory.itemAcquisitionOrder
                .Where(i => ItemCatalog.GetItemDef(i) is ItemDef d && d.tier <= ItemTier.Boss && d.tier != ItemTier.Lunar && !d.ContainsTag(ItemTag.Scrap) && inventory.GetItemCountPermanent(i) > 0)
                .Select(i => new PickupPickerController.Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(i)), available = true }).ToArray());
        }
        public void BeginScrapping(int intPickupIndex)
        {
            var def = PickupCatalog.GetPickupDef(new PickupIndex(intPickupIndex));
            var item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
            var inventory = interactor && interactor.GetComponent<CharacterBody>() is CharacterBody b && b ? b.inventory : null;
            if (!NetworkServer.active || !item || !inventory) return;
            int count = Math.Min(maxItemsToScrapAtATime, inventory.GetItemCountPermanent(item));
            var scrap = item.tier switch { ItemTier.Tier1 => RoR2Content.Items.ScrapWhite, ItemTier.Tier2 => RoR2Content.Items.ScrapGreen, ItemTier.Tier3 => RoR2Content.Items.ScrapRed, _ => RoR2Content.Items.ScrapYellow };
            if (count <= 0) return;
            inventory.RemoveItemPermanent(item, count);
            for (int i = 0; i < count; i++) rewards.Enqueue(PickupCatalog.FindPickupIndex(scrap.itemIndex));
            dropAt = Time.time + scrapDuration;
        }
        void FixedUpdate()
        {
            if (!NetworkServer.active || rewards.Count == 0 || Time.time < dropAt) return;
            PickupDropletController.CreatePickupDroplet(new UniquePickup(rewards.Dequeue()), transform.position + Vector3.up * 1.5f, transform.forward * 8f + Vector3.up * 10f, false);
            dropAt = Time.time + .1f;
        }
    }
}
