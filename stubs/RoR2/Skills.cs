// Stand-in for the game's skills: skill definitions and families, and the slots that hold stock, recharge and start states.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool hideStockCount;
        public bool hideCooldown;

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock;

        /// <summary>A fresh activation state for the slot.</summary>
        public virtual EntityState InstantiateNextState(GenericSkill skillSlot) => activationState.Instantiate();
    }

    /// <summary>A combo skill: each activation hands its state the next step, wrapping at stepCount.</summary>
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            // The combo restarts once the slot has sat idle past the grace time.
            if (skillSlot.idleSeconds > stepGraceDuration) skillSlot.step = 0;
            if (state is IStepSetter setter) setter.SetStep(skillSlot.step);
            skillSlot.step = stepCount > 0 ? (skillSlot.step + 1) % stepCount : 0;
            return state;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => variants.Length > defaultVariantIndex ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    /// <summary>Names in the game's unlock tree; only built here.</summary>
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    /// <summary>
    /// One skill slot: the family's skill (or the strongest override), its stock and recharge,
    /// and ExecuteIfReady putting the skill's state on its named machine.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Upgrade, Contextual }

        public string skillName;
        public string loadoutTitleToken;
        [SerializeField] private SkillFamily _skillFamily;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill { get; private set; }
        public SkillDef skillDef { get; private set; }
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }
        /// <summary>The base skill's own stock and recharge, kept while an override covers it.</summary>
        public int baseStock { get; set; }
        public float baseRechargeStopwatch { get; set; }
        public int bonusStockFromBody { get; private set; }
        public int maxStock => skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 0;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, CalculateFinalRechargeInterval() - rechargeStopwatch);
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        internal int step;
        /// <summary>Seconds since the state this slot last started left its machine.</summary>
        internal float idleSeconds = float.PositiveInfinity;
        EntityState _running;
        bool _cooldownBlocked;
        readonly List<(object source, SkillDef def, SkillOverridePriority priority)> _overrides = new();

        void Awake()
        {
            if (!baseSkill && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
        }

        /// <summary>Chooses the slot's own skill (the loadout's variant) and fills its stock.</summary>
        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            baseSkill = newBaseSkill;
            baseStock = newBaseSkill ? newBaseSkill.GetMaxStock(this) + bonusStockFromBody : 0;
            baseRechargeStopwatch = 0f;
            if (_overrides.Count == 0) Assign(baseSkill);
        }

        /// <summary>
        /// A base interval between 0 and 0.5 is raised to 0.5 in this stub (0.2 gives 0.5). The
        /// game also caps the result at the base interval, so such a skill keeps its own shorter
        /// recharge there.
        /// </summary>
        public float CalculateFinalRechargeInterval()
        {
            if (!skillDef || skillDef.baseRechargeInterval <= 0f) return 0f;
            return Mathf.Max(0.5f, skillDef.baseRechargeInterval * cooldownScale - flatCooldownReduction);
        }

        public void SetBonusStockFromBody(int newBonusStockFromBody)
        {
            bonusStockFromBody = newBonusStockFromBody;
            stock = Mathf.Min(stock, maxStock);
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        public void SetBlockedCooldownSkillState(bool blocked) => _cooldownBlocked = blocked;

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (_overrides.Exists(o => o.source == source && o.def == skillDef && o.priority == priority)) return;
            _overrides.Add((source, skillDef, priority));
            Assign(Current());
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (_overrides.RemoveAll(o => o.source == source && o.def == skillDef && o.priority == priority) > 0)
                Assign(Current());
        }

        /// <summary>The strongest override (the latest among equals), else the base skill.</summary>
        SkillDef Current()
        {
            SkillDef best = baseSkill;
            int bestPriority = -1;
            foreach (var o in _overrides)
                if ((int)o.priority >= bestPriority) { best = o.def; bestPriority = (int)o.priority; }
            return best;
        }

        void Assign(SkillDef def)
        {
            if (def == skillDef) return;
            // The base skill's stock waits aside while covered, and comes back when uncovered.
            if (skillDef && skillDef == baseSkill) { baseStock = stock; baseRechargeStopwatch = rechargeStopwatch; }
            skillDef = def;
            if (def && def == baseSkill) { stock = baseStock; rechargeStopwatch = baseRechargeStopwatch; }
            else { stock = maxStock; rechargeStopwatch = 0f; }
            step = 0;
        }

        public bool CanExecute()
        {
            if (!skillDef || stock < skillDef.requiredStock) return false;
            var machine = stateMachine;
            return machine && machine.CanInterruptState(skillDef.interruptPriority);
        }

        /// <summary>Starts the skill's state on its machine when stock and the machine allow.</summary>
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var def = skillDef;
            var state = def.InstantiateNextState(this);
            if (state == null) return false;
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!stateMachine.SetInterruptState(state, def.interruptPriority)) return false;
            _running = state;
            idleSeconds = 0f;
            if (def.cancelSprintingOnActivation && characterBody) characterBody.isSprinting = false;
            stock = Mathf.Max(0, stock - def.stockToConsume);
            return true;
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var machine = stateMachine;
            bool running = machine && machine.Holds(_running);
            if (!running) { _running = null; idleSeconds += dt; }
            if (!skillDef || _cooldownBlocked) return;
            if (stock >= maxStock) { rechargeStopwatch = 0f; return; }
            // Waits while the machine runs a state of the skill's own kind, whoever started it.
            if (skillDef.beginSkillCooldownOnSkillEnd && machine && machine.state?.GetType() == skillDef.activationState.stateType) return;
            rechargeStopwatch += dt;
            float interval = CalculateFinalRechargeInterval();
            while (skillDef.rechargeStock > 0 && stock < maxStock && rechargeStopwatch >= interval)
            {
                stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
                rechargeStopwatch -= interval;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
    }
}
