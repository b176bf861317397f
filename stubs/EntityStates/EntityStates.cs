// Stand-in for the game's entity-state machines (EntityStates namespace): a state object with enter/exit and
// per-step updates, run by the EntityStateMachine component; only the states the callers name exist.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;
        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
    }
    public partial class Idle : EntityState { }
    public partial class GenericCharacterMain : EntityState { }
    public partial class GenericCharacterDeath : EntityState { }

    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.AssemblyQualifiedName ?? ""; }
        public SerializableEntityStateType(string typeName) { this.typeName = typeName ?? ""; }
        public Type stateType => string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName);
    }

}

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.SerializableEntityStateType initialStateType = new(typeof(EntityStates.Idle)), mainStateType = new(typeof(EntityStates.Idle));
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;
        public static EntityStates.EntityState Instantiate(EntityStates.SerializableEntityStateType type) => type.stateType is Type t && typeof(EntityStates.EntityState).IsAssignableFrom(t) ? (EntityStates.EntityState)Activator.CreateInstance(t) : new EntityStates.Idle();
        void Awake() { if (state == null) SetState(Instantiate(initialStateType)); }
        public void SetNextState(EntityStates.EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => nextState = Instantiate(mainStateType);
        public void SetState(EntityStates.EntityState newState)
        {
            nextState = null; state?.OnExit();
            state = newState ?? new EntityStates.Idle(); state.outer = this; state.OnEnter();
        }
        void FixedUpdate() { if (nextState != null) SetState(nextState); state?.FixedUpdate(); if (nextState != null) SetState(nextState); }
        void Update() => state?.Update();
    }
}

namespace EntityStates.InfiniteTowerSafeWard
{
    // The safe ward's states: waiting for a player's activation, active (the wave zone), travelling to a new spot.
    public partial class BaseSafeWardState : EntityState
    {
        public float radius = 50f;
        protected InfiniteTowerSafeWardController safeWardController;
        public override void OnEnter() { safeWardController = GetComponent<InfiniteTowerSafeWardController>(); if (safeWardController) radius = safeWardController.radius; }
    }
    public partial class AwaitingActivation : BaseSafeWardState { }
    public partial class Active : BaseSafeWardState { }
    public partial class Travelling : BaseSafeWardState
    {
        public Vector3 destination;
        public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge < 1f) return; transform.position = destination; outer.SetNextState(new Active()); }
    }
}

namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    public partial class FireGauss : EntityState { public static string attackSoundString = "Play_engi_R_turret_shot"; }
}

namespace EntityStates.Scrapper
{
    public partial class Idle : EntityState { }
}
