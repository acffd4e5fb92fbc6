// Stand-in for the game's state machine: runs one entity state at a time, switching at its next fixed tick.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    /// <summary>How hard a new state pushes against the running one (higher wins).</summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill, Stun, Death }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        EntityState _nextState;

        void Start()
        {
            // The spawner may change initialStateType between Instantiate and here.
            if (state != null || _nextState != null) return;
            var first = initialStateType.Instantiate() ?? mainStateType.Instantiate();
            if (first != null) SetState(first);
        }

        /// <summary>Queued; it replaces the running state at the start of the next fixed tick.</summary>
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            // A queued death stays queued.
            if (_nextState is GenericCharacterDeath && newNextState is not GenericCharacterDeath) return;
            newNextState.outer = this;
            _nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        /// <summary>True when the priority meets the running state's minimum (a queued state is simply replaced).</summary>
        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            state == null || interruptPriority >= state.GetMinimumInterruptPriority();

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        /// <summary>Switches at once: the old state exits, the new one enters.</summary>
        public void SetState(EntityState newState)
        {
            _nextState = null;
            var old = state;
            state = null;
            old?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        /// <summary>True while this exact state runs or waits to run.</summary>
        internal bool Holds(EntityState s) => s != null && (state == s || _nextState == s);

        void FixedUpdate()
        {
            if (_nextState != null) SetState(_nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy()
        {
            var old = state;
            state = null;
            old?.OnExit();
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }
    }
}
