// Stand-in for the MonoMod hook events (On.RoR2.*) of the item-side types the plug-in hooks: each native method runs
// its chain through Call_X, the last subscribed hook outermost and the stand-in's native work innermost.
namespace On.RoR2
{
    public static partial class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        /// <summary>
        /// As with every event in this file, adding a handler only stores it. The Call_ methods,
        /// which exist only in this stub, read the handler list when they run, so a hook fires only
        /// for calls that the stub's own types route through them. A MonoMod hook, by contrast,
        /// detours the game method for every caller.
        /// </summary>
        public static event hook_OnInteractionBegin OnInteractionBegin;
        internal static void Call_OnInteractionBegin(orig_OnInteractionBegin native, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator)
        {
            HookChain.Compose(native, OnInteractionBegin, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static event hook_GetInteractability GetInteractability;
        internal static global::RoR2.Interactability Call_GetInteractability(orig_GetInteractability native, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator)
        {
            return HookChain.Compose(native, GetInteractability, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate bool orig_CanBeAffordedByInteractor(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor;
        internal static bool Call_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor native, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator)
        {
            return HookChain.Compose(native, CanBeAffordedByInteractor, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate string orig_GetContextString(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate string hook_GetContextString(orig_GetContextString orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public static event hook_GetContextString GetContextString;
        internal static string Call_GetContextString(orig_GetContextString native, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator)
        {
            return HookChain.Compose(native, GetContextString, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate void orig_UpdateHologramContent(global::RoR2.PurchaseInteraction self, global::UnityEngine.GameObject hologram, global::UnityEngine.Transform viewer);
        public delegate void hook_UpdateHologramContent(orig_UpdateHologramContent orig, global::RoR2.PurchaseInteraction self, global::UnityEngine.GameObject hologram, global::UnityEngine.Transform viewer);
        public static event hook_UpdateHologramContent UpdateHologramContent;
        internal static void Call_UpdateHologramContent(orig_UpdateHologramContent native, global::RoR2.PurchaseInteraction self, global::UnityEngine.GameObject hologram, global::UnityEngine.Transform viewer)
        {
            HookChain.Compose(native, UpdateHologramContent, (h, inner) => (a0, a1, a2) => h(inner, a0, a1, a2))(self, hologram, viewer);
        }
    }
    public static partial class ShopTerminalBehavior
    {
        public delegate void orig_SetHasBeenPurchased(global::RoR2.ShopTerminalBehavior self, bool newHasBeenPurchased);
        public delegate void hook_SetHasBeenPurchased(orig_SetHasBeenPurchased orig, global::RoR2.ShopTerminalBehavior self, bool newHasBeenPurchased);
        public static event hook_SetHasBeenPurchased SetHasBeenPurchased;
        internal static void Call_SetHasBeenPurchased(orig_SetHasBeenPurchased native, global::RoR2.ShopTerminalBehavior self, bool newHasBeenPurchased)
        {
            HookChain.Compose(native, SetHasBeenPurchased, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, newHasBeenPurchased);
        }
    }
    public static partial class PickupPickerController
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public static event hook_OnInteractionBegin OnInteractionBegin;
        internal static void Call_OnInteractionBegin(orig_OnInteractionBegin native, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator)
        {
            HookChain.Compose(native, OnInteractionBegin, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator);
        public static event hook_GetInteractability GetInteractability;
        internal static global::RoR2.Interactability Call_GetInteractability(orig_GetInteractability native, global::RoR2.PickupPickerController self, global::RoR2.Interactor activator)
        {
            return HookChain.Compose(native, GetInteractability, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
        public delegate void orig_HandlePickupSelected(global::RoR2.PickupPickerController self, int choiceIndex);
        public delegate void hook_HandlePickupSelected(orig_HandlePickupSelected orig, global::RoR2.PickupPickerController self, int choiceIndex);
        public static event hook_HandlePickupSelected HandlePickupSelected;
        internal static void Call_HandlePickupSelected(orig_HandlePickupSelected native, global::RoR2.PickupPickerController self, int choiceIndex)
        {
            HookChain.Compose(native, HandlePickupSelected, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, choiceIndex);
        }
    }
    public static partial class GenericPickupController
    {
        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public static event hook_AttemptGrant AttemptGrant;
        internal static void Call_AttemptGrant(orig_AttemptGrant native, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body)
        {
            HookChain.Compose(native, AttemptGrant, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, body);
        }
        public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.GenericPickupController self, global::RoR2.Interactor activator);
        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.GenericPickupController self, global::RoR2.Interactor activator);
        public static event hook_GetInteractability GetInteractability;
        internal static global::RoR2.Interactability Call_GetInteractability(orig_GetInteractability native, global::RoR2.GenericPickupController self, global::RoR2.Interactor activator)
        {
            return HookChain.Compose(native, GetInteractability, (h, inner) => (a0, a1) => h(inner, a0, a1))(self, activator);
        }
    }
    public static partial class PickupDropletController
    {
        public delegate void orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 velocity);
        public delegate void hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 orig, global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 velocity);
        public static event hook_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3;
        internal static void Call_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3(orig_CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3 native, global::RoR2.GenericPickupController.CreatePickupInfo pickupInfo, global::UnityEngine.Vector3 position, global::UnityEngine.Vector3 velocity)
        {
            HookChain.Compose(native, CreatePickupDroplet_CreatePickupInfo_Vector3_Vector3, (h, inner) => (a0, a1, a2) => h(inner, a0, a1, a2))(pickupInfo, position, velocity);
        }
        public delegate void orig_CreatePickup(global::RoR2.PickupDropletController self);
        public delegate void hook_CreatePickup(orig_CreatePickup orig, global::RoR2.PickupDropletController self);
        public static event hook_CreatePickup CreatePickup;
        internal static void Call_CreatePickup(orig_CreatePickup native, global::RoR2.PickupDropletController self)
        {
            HookChain.Compose(native, CreatePickup, (h, inner) => (a0) => h(inner, a0))(self);
        }
    }
}
namespace On.RoR2.Artifacts
{
    public static partial class SacrificeArtifactManager
    {
        public delegate void orig_OnServerCharacterDeath(global::RoR2.DamageReport damageReport);
        public delegate void hook_OnServerCharacterDeath(orig_OnServerCharacterDeath orig, global::RoR2.DamageReport damageReport);
        public static event hook_OnServerCharacterDeath OnServerCharacterDeath;
        internal static void Call_OnServerCharacterDeath(orig_OnServerCharacterDeath native, global::RoR2.DamageReport damageReport)
        {
            HookChain.Compose(native, OnServerCharacterDeath, (h, inner) => (a0) => h(inner, a0))(damageReport);
        }
    }
}
