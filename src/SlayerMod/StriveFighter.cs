/*
 * Base for fighter components on character bodies. HookDamage adds a global server damage listener
 * that hands each report to the attacker's StriveFighter. There, OnServerDamageDealt turns own
 * hits on live victims into OnServerHitLanded calls, stuns and knockback braking, and subclasses
 * extend both. Separately, a server-side teleport drops fall damage immunity, and FixedUpdate
 * gives it back once the body has stayed grounded for OutOfMapLanding seconds.
 */
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SlayerMod
{
    // Shared base for the fighters: hit stun, knockback braking, and a short
    // momentum store. StoreMomentum keeps a velocity for MomentumLifetime and
    // TakeMomentum hands it over once.
    public class StriveFighter : MonoBehaviour, ITeleportHandler
    {
        private const float MomentumLifetime = 0.4f;

        public bool BrakeKnockback;
        public float HitStun;
        public float AirborneHitStun;

        public virtual float SoundVolume => 1f;

        /// <summary>
        /// Own means a direct hit whose inflictor is the attacker itself, so hits with a separate
        /// inflictor, such as projectiles, and zero-proc hits don't count.
        /// </summary>
        public static bool OwnAttack(DamageInfo info) =>
            info.attacker && info.inflictor == info.attacker && info.procCoefficient > 0f;
        protected static bool OwnAttack(DamageReport report) => OwnAttack(report.damageInfo);

        public static void HookDamage()
        {
            GlobalEventManager.onServerDamageDealt += report =>
            {
                var attacker = report.attackerBody;
                var striker = attacker ? attacker.GetComponent<StriveFighter>() : null;
                if (striker) striker.OnServerDamageDealt(report);
            };
        }

        private Vector3 _momentum;
        private float _momentumAge;

        protected RoR2.CharacterBody Body;

        protected virtual void Awake() { Body = GetComponent<CharacterBody>(); }

        protected virtual void FixedUpdate()
        {
            _momentumAge += Time.fixedDeltaTime;
            // -1 means no teleport is being tracked.
            if (_outOfMapGrounded < 0f) return;
            var motor = Body.characterMotor;
            // Any tick off the ground restarts the count, so the ground time must be continuous.
            _outOfMapGrounded = motor && motor.isGrounded ? _outOfMapGrounded + Time.fixedDeltaTime : 0f;
            if (_outOfMapGrounded < OutOfMapLanding) return;
            // Back on the ground long enough: fall damage immunity returns.
            Body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            _outOfMapGrounded = -1f;
        }

        // After a teleport the body takes fall damage again until it has
        // stood on the ground for OutOfMapLanding seconds.
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
        {
            // Only bodies that had immunity lose it, so a body without the flag is never granted
            // it later.
            if (!NetworkServer.active || (Body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0) return;
            Body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            _outOfMapGrounded = 0f;
        }

        protected virtual void OnServerDamageDealt(DamageReport report)
        {
            var victim = report.victimBody;
            if (!OwnAttack(report) || !victim || !report.victim || !report.victim.alive) return;
            OnServerHitLanded(victim);
            var motor = victim.characterMotor;
            // A victim with no CharacterMotor counts as airborne when it has a RigidbodyMotor.
            bool airborne = motor ? !motor.isGrounded : victim.GetComponent<RigidbodyMotor>() != null;
            if (HitStun > 0f) victim.GetComponent<SetStateOnHurt>()?.SetStun(HitStun);
            // An airborne victim can get both stuns, with the airborne one set last.
            if (AirborneHitStun > 0f && airborne) victim.GetComponent<SetStateOnHurt>()?.SetStun(AirborneHitStun);
            if (BrakeKnockback && airborne)
            {
                var brake = victim.GetComponent<KnockbackBrake>();
                (brake ? brake : victim.gameObject.AddComponent<KnockbackBrake>()).Restart();
            }
        }

        protected virtual void OnServerHitLanded(CharacterBody victim) { }

        public void StoreMomentum(Vector3 momentum)
        {
            _momentum = momentum;
            _momentumAge = 0f;
        }

        public Vector3 TakeMomentum()
        {
            // Taking always clears the store: a velocity stored 0.3 s ago is returned once, while
            // one stored 0.5 s ago gives zero.
            var given = _momentumAge <= MomentumLifetime ? _momentum : Vector3.zero;
            _momentum = Vector3.zero;
            return given;
        }

        private float _outOfMapGrounded = -1f;
        private const float OutOfMapLanding = 1f;
    }
}
