// Stand-in for the game's damage: health, hits through TakeDamageProcess, damage reports, death and stun.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    [Flags] public enum DamageType { Generic = 0, NonLethal = 1, Stun1s = 2 }
    [Flags] public enum DamageTypeExtended { Generic = 0 }
    [Flags] public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum DamageColorIndex { Default }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new(damageType, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageTypeCombo b) =>
            new(a.damageType | b.damageType, a.damageTypeExtended | b.damageTypeExtended, a.damageSource | b.damageSource);
    }

    public static class DamageTypeComboOperators
    {
        extension(DamageType)
        {
            /// <summary>A damage type tagged with its source.</summary>
            public static DamageTypeCombo operator |(DamageType damageType, DamageSource damageSource) =>
                new(damageType, DamageTypeExtended.Generic, damageSource);
        }
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public PhysForceFlags physForceFlags;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        /// <summary>Set when the hit was refused (an invincible victim).</summary>
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public class HealthComponent : MonoBehaviour
    {
        float _health;
        bool _filled;
        readonly List<IOnIncomingDamageServerReceiver> _receivers = new();

        public CharacterBody body => GetComponent<CharacterBody>();
        public float health => _health;
        public float Networkhealth { get => _health; set => _health = value; }
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// In this stub combined health is plain health, while the game's combined health also adds
        /// shield and barrier.
        /// </summary>
        public float combinedHealth => _health;
        public bool alive => _health > 0f;

        internal void OnMaxHealthChanged(float oldMax, float newMax)
        {
            // The first stats fill the body; later rises add the difference.
            if (!_filled) { _filled = true; _health = newMax; }
            else if (newMax > oldMax && alive) _health += newMax - oldMax;
            _health = Mathf.Min(_health, newMax);
        }

        public void AddOnIncomingDamageServerReceiver(IOnIncomingDamageServerReceiver receiver)
        {
            if (receiver != null && !_receivers.Contains(receiver)) _receivers.Add(receiver);
        }

        void FixedUpdate()
        {
            var b = body;
            if (alive && b && b.regen > 0f) _health = Mathf.Min(fullHealth, _health + b.regen * Time.fixedDeltaTime);
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            // This stub applies the hit wherever it is called, while the game's TakeDamage warns
            // and returns when the server is not active.
            if (damageInfo == null || !alive) return;
            TakeDamageProcess(damageInfo);
        }

        /// <summary>
        /// The hit itself: receivers may change it, a crit multiplies it, NonLethal leaves 1
        /// health, Stun1s stuns, the force moves the victim, the report goes out, and a killed
        /// body dies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void TakeDamageProcess(DamageInfo damageInfo)
        {
            var victim = body;
            if (victim && victim.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            foreach (var receiver in _receivers.ToArray()) receiver.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;

            // No armor, shield or barrier enters the amount here, while the game scales a hit by
            // the victim's armor and takes it from barrier and shield before health.
            float amount = damageInfo.damage;
            if (damageInfo.crit)
            {
                var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
                amount *= attackerBody ? attackerBody.critMultiplier : 2f;
            }
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0)
                amount = Mathf.Min(amount, Mathf.Max(0f, _health - 1f));
            amount = Mathf.Max(0f, amount);
            _health = Mathf.Max(0f, _health - amount);

            if ((damageInfo.damageType.damageType & DamageType.Stun1s) != 0)
                GetComponent<SetStateOnHurt>()?.SetStun(1f);
            if (damageInfo.force != Vector3.zero)
                GetComponent<IPhysMotor>()?.ApplyForceImpulse(new PhysForceInfo { force = damageInfo.force, flags = damageInfo.physForceFlags });

            GlobalEventManager.ServerDamageDealt(new DamageReport(damageInfo, this, amount));
            if (!alive) GetComponent<CharacterDeathBehavior>()?.OnDeath();
        }

        /// <summary>Adds health up to full and returns what was added.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = _health;
            _health = Mathf.Min(fullHealth, _health + amount);
            return _health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);
    }

    /// <summary>Puts the body's machine into the death state and idles the others.</summary>
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(deathState.Instantiate() ?? new GenericCharacterDeath());
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }

    /// <summary>Stuns a living body by interrupting its machine with a stun state.</summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;

        public void SetStun(float duration)
        {
            var health = GetComponent<HealthComponent>();
            if (!targetStateMachine || duration <= 0f || (health && !health.alive)) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }
}
