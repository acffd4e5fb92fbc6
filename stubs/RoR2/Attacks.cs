// Stand-in for the game's attack helpers: melee overlap hits, target searches, target indicators, camera shake and effect parts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    /// <summary>
    /// A melee hit over the boxes of a hit box group: every enemy hurt box touching a box,
    /// one per health component until ResetIgnoredHealthComponents, edited by the callback,
    /// then damaged with the force and the push along its push direction.
    /// </summary>
    public class OverlapAttack
    {
        public struct OverlapInfo
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public Vector3 pushDirection;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damage;
        public float procCoefficient = 1f;
        public Vector3 forceVector;
        public float pushAwayForce;
        public PhysForceFlags physForceFlags;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Action<List<OverlapInfo>> modifyOutgoingOverlapInfoCallback;

        readonly List<HealthComponent> _ignored = new();

        public void ResetIgnoredHealthComponents() => _ignored.Clear();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            var attackerHealth = attacker ? attacker.GetComponent<HealthComponent>() : null;
            var found = new List<OverlapInfo>();
            var seen = new HashSet<HealthComponent>();
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                var t = box.transform;
                var scale = t.lossyScale;
                var half = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) * 0.5f;
                foreach (var hurtBox in HurtBox.all.ToArray())
                {
                    if (!hurtBox || !hurtBox.gameObject.activeInHierarchy) continue;
                    var health = hurtBox.healthComponent;
                    if (!health || !health.alive || health == attackerHealth || _ignored.Contains(health) || seen.Contains(health)) continue;
                    if (!TeamManager.IsTeamEnemy(teamIndex, hurtBox.teamIndex)) continue;
                    if (!Touches(t.position, t.rotation, half, hurtBox, out var point)) continue;
                    seen.Add(health);
                    var from = attacker ? attacker.transform.position : t.position;
                    var away = hurtBox.transform.position - from;
                    found.Add(new OverlapInfo { hurtBox = hurtBox, hitPosition = point, pushDirection = away.sqrMagnitude > 1e-6f ? away.normalized : t.forward });
                }
            }
            modifyOutgoingOverlapInfoCallback?.Invoke(found);

            bool hit = false;
            foreach (var info in found)
            {
                var health = info.hurtBox ? info.hurtBox.healthComponent : null;
                if (!health || _ignored.Contains(health)) continue;
                _ignored.Add(health);
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = damage,
                    crit = isCrit,
                    position = info.hitPosition,
                    force = forceVector + info.pushDirection * pushAwayForce,
                    physForceFlags = physForceFlags,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                });
                hitResults?.Add(info.hurtBox);
                hit = true;
            }
            return hit;
        }

        /// <summary>Whether the hurt box's shape reaches into the box; the point is where.</summary>
        static bool Touches(Vector3 centre, Quaternion rotation, Vector3 half, HurtBox hurtBox, out Vector3 point)
        {
            hurtBox.GetShape(out var a, out var b, out float radius);
            var inverse = Quaternion.Inverse(rotation);
            const int Samples = 8;
            for (int i = 0; i <= Samples; i++)
            {
                var p = Vector3.Lerp(a, b, i / (float)Samples);
                var local = inverse * (p - centre);
                var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
                if ((local - clamped).sqrMagnitude <= radius * radius)
                {
                    point = centre + rotation * clamped;
                    return true;
                }
                if (a == b) break;
            }
            point = default;
            return false;
        }
    }

    /// <summary>Finds bullseye hurt boxes of the wanted teams within a distance and a cone, sorted.</summary>
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle }

        public TeamMask teamMaskFilter;
        public SortMode sortMode;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;

        List<(HurtBox hurtBox, float distance, float angle)> _candidates = new();

        public void RefreshCandidates()
        {
            var list = new List<(HurtBox, float, float)>();
            var seen = new HashSet<HealthComponent>();
            foreach (var hurtBox in HurtBox.all)
            {
                if (!hurtBox || !hurtBox.isBullseye || !hurtBox.gameObject.activeInHierarchy) continue;
                var health = hurtBox.healthComponent;
                if (!health || !health.alive || !teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                hurtBox.GetShape(out var a, out var b, out _);
                var to = (a + b) * 0.5f - searchOrigin;
                float distance = to.magnitude;
                if (distance > maxDistanceFilter) continue;
                float angle = distance > 1e-5f ? Vector3.Angle(searchDirection, to) : 0f;
                if (angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 1e-5f && Physics.Raycast(searchOrigin, to / distance, out _, distance, LayerIndex.world.mask)) continue;
                if (filterByDistinctEntity && !seen.Add(health)) continue;
                list.Add((hurtBox, distance, angle));
            }
            if (sortMode == SortMode.Distance) list.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            else if (sortMode == SortMode.Angle) list.Sort((x, y) => x.Item3.CompareTo(y.Item3));
            _candidates = list;
        }

        public IEnumerable<HurtBox> GetResults() => _candidates.Select(c => c.hurtBox);
    }

    /// <summary>Shows a copy of the visualizer on the target transform while active.</summary>
    public class Indicator
    {
        public readonly GameObject owner;
        public readonly GameObject visualizerPrefab;
        GameObject _instance;
        Transform _target;
        bool _active;

        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public Transform targetTransform { get => _target; set { _target = value; Refresh(); } }
        public bool active { get => _active; set { _active = value; Refresh(); } }

        void Refresh()
        {
            if (!_active || !_target || !visualizerPrefab)
            {
                if (_instance) Object.Destroy(_instance);
                _instance = null;
                return;
            }
            if (!_instance) _instance = Object.Instantiate(visualizerPrefab, _target);
            else if (_instance.transform.parent != _target) _instance.transform.SetParent(_target, false);
            _instance.transform.localPosition = Vector3.zero;
        }
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    /// <summary>A camera shake source; it removes itself when its time is up.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool amplitudeTimeDecay;
        float _age;

        /// <summary>
        /// Only the age is kept here, so no camera ever reads wave, radius or amplitudeTimeDecay.
        /// The game's ShakeEmitter shakes the cameras within its radius while it lives.
        /// </summary>
        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= duration) Destroy(gameObject);
        }

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var shake = go.AddComponent<ShakeEmitter>();
            shake.wave = wave;
            shake.duration = duration;
            shake.radius = radius;
            shake.amplitudeTimeDecay = amplitudeTimeDecay;
            return shake;
        }
    }

    // Parts of the game's effect prefabs that the plug-in removes from its copies.
    public class EffectComponent : MonoBehaviour { }
    public class EffectManagerHelper : MonoBehaviour { }
    /// <summary>
    /// The body is empty, so an object carrying this is never destroyed when its particles end,
    /// unlike the game's component of this name.
    /// </summary>
    public class DestroyOnParticleEnd : MonoBehaviour { }
    public class AlignToNormal : MonoBehaviour { }

    /// <summary>The key prompt drawn on an indicator; only found and removed here.</summary>
    public class InputBindingDisplayController : MonoBehaviour { }
}
