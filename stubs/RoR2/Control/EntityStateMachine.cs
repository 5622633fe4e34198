// Stand-in for the game's RoR2 (not the game): the entity state machine and its network list.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public bool destroying;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        public static EntityState InstantiateState(SerializableEntityStateType type) =>
            type.stateType == null ? null : (EntityState)Activator.CreateInstance(type.stateType);

        void Awake()
        {
            state = new Uninitialized { outer = this };
        }

        void Start()
        {
            if (nextState != null || !(state is Uninitialized)) return;
            EntityState initial = InstantiateState(initialStateType) ?? InstantiateState(mainStateType);
            if (initial != null) SetState(initial);
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType) ?? new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;
        public bool IsInInitialState() => state != null && state.GetType() == initialStateType.stateType;

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            EntityState old = state;
            old?.OnExit();
            state = newState;
            StandIn.Engine.Log($"{gameObject.name} [{customName}] {Name(old)} -> {Name(newState)}");
            newState.OnEnter();
            if (state == newState && networker && Array.IndexOf(networker.stateMachines, this) >= 0) LoopBack(newState);
        }

        NetworkStateMachine networker => GetComponent<NetworkStateMachine>();

        // Host = server and client: the state is sent as the game sends it and read back into a copy that is not entered.
        void LoopBack(EntityState sent)
        {
            var writer = new NetworkWriter();
            sent.OnSerialize(writer);
            var copy = (EntityState)Activator.CreateInstance(sent.GetType());
            copy.outer = this;
            copy.OnDeserialize(new NetworkReader(writer.ToArray()));
        }

        static string Name(EntityState s) => s == null ? "none" : s.GetType().Name;

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }

        void Update()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.age += Time.deltaTime;
            state.Update();
        }

        void OnDestroy()
        {
            destroying = true;
            if (state == null) return;
            state.OnExit();
            state = null;
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
