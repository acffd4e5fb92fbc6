// Stand-in for the game's entity states: the state classes a machine runs, with the body parts and input they read.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>A state type kept on a prefab; Instantiate makes a fresh state of it.</summary>
    [Serializable]
    public struct SerializableEntityStateType
    {
        [SerializeField] private Type _stateType;
        public SerializableEntityStateType(Type stateType) { _stateType = stateType; }
        public Type stateType => _stateType;
        public EntityState Instantiate() => _stateType == null ? null : (EntityState)Activator.CreateInstance(_stateType);
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; protected set; }

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;
        public CharacterMotor characterMotor => outer ? outer.GetComponent<CharacterMotor>() : null;
        public CharacterDirection characterDirection => outer ? outer.GetComponent<CharacterDirection>() : null;
        public InputBankTest inputBank => outer ? outer.GetComponent<InputBankTest>() : null;
        public SkillLocator skillLocator => outer ? outer.GetComponent<SkillLocator>() : null;
        public HealthComponent healthComponent => outer ? outer.GetComponent<HealthComponent>() : null;
        public ModelLocator modelLocator => outer ? outer.GetComponent<ModelLocator>() : null;
        public TeamComponent teamComponent => outer ? outer.GetComponent<TeamComponent>() : null;

        /// <summary>The body's own authority; a machine without a body acts where the server runs.</summary>
        public bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : NetworkServer.active;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
    }

    /// <summary>Does nothing; the resting state of a machine with no other work.</summary>
    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
        public float damageStat => characterBody ? characterBody.damage : 0f;
        public float moveSpeedStat => characterBody ? characterBody.moveSpeed : 0f;
        /// <summary>No motor counts as grounded.</summary>
        public bool isGrounded => !characterMotor || characterMotor.isGrounded;

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        /// <summary>Holds the aim timer and turns the facing to the flat aim.</summary>
        protected void StartAimMode(float duration)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            var aim = GetAimRay().direction;
            aim.y = 0f;
            if (characterDirection && aim.sqrMagnitude > 0.0001f) characterDirection.forward = aim.normalized;
        }

        /// <summary>The model's hit box group with this name, or null.</summary>
        protected HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var model = GetModelTransform();
            if (!model) return null;
            foreach (var group in model.GetComponents<HitBoxGroup>())
                if (group.groupName == groupName) return group;
            return null;
        }

        protected TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        protected bool RollCrit() => characterBody && characterBody.RollCrit();
    }

    public class BaseSkillState : BaseState
    {
        /// <summary>The slot whose activation started this state (set by GenericSkill).</summary>
        public GenericSkill activatorSkillSlot;

        /// <summary>Whether the button of the activating slot is held.</summary>
        protected bool IsKeyDownAuthority()
        {
            var skills = skillLocator;
            var input = inputBank;
            if (!skills || !input || !activatorSkillSlot) return false;
            if (activatorSkillSlot == skills.primary) return input.skill1.down;
            if (activatorSkillSlot == skills.secondary) return input.skill2.down;
            if (activatorSkillSlot == skills.utility) return input.skill3.down;
            if (activatorSkillSlot == skills.special) return input.skill4.down;
            return false;
        }
    }

    /// <summary>
    /// The main state: moves and turns from the input bank, sprints, jumps, and runs the
    /// skill of every held button (pressed, for skills that need a fresh press).
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var input = inputBank;
            var motor = characterMotor;
            var body = characterBody;
            Vector3 move = input ? input.moveVector : Vector3.zero;
            if (motor) motor.moveDirection = move;
            // In aim mode (the aim timer running) the body turns to the flat aim, not to its walk.
            var aim = input && body && body.aimTimer > 0f ? Vector3.ProjectOnPlane(input.aimDirection, Vector3.up) : Vector3.zero;
            if (characterDirection) characterDirection.moveVector = aim.sqrMagnitude > 1e-4f ? aim : move;
            if (!input) return;
            if (body) body.isSprinting = input.sprint.down && move.sqrMagnitude > 0.01f;

            if (input.jump.justPressed && motor && body && (motor.isGrounded || motor.jumpCount < body.maxJumpCount))
            {
                motor.Motor.ForceUnground();
                var v = motor.velocity;
                v.y = body.jumpPower;
                motor.velocity = v;
                motor.jumpCount++;
            }

            var skills = skillLocator;
            if (!skills) return;
            Run(skills.primary, input.skill1);
            Run(skills.secondary, input.skill2);
            Run(skills.utility, input.skill3);
            Run(skills.special, input.skill4);
        }

        static void Run(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress ? button.justPressed : button.down) skill.ExecuteIfReady();
        }

        public override void OnExit()
        {
            // Leaving main stops the walk it was steering.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }

    /// <summary>The death state: stops moving and sprinting; nothing interrupts it.</summary>
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>Stunned: stands still for stunDuration, then back to main.</summary>
    public class StunState : BaseState
    {
        public float stunDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }
}

namespace EntityStates.Loader
{
    /// <summary>The charged punch state; only its shared crosshair prefab is read here.</summary>
    public class BaseChargeFist : BaseSkillState
    {
        public static GameObject crosshairOverridePrefab;
    }
}
