// Stand-in for the game's model side: locators, renderer lists, skins, named children, hurt boxes, hit boxes and layers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    /// <summary>A named physics layer: its number and its mask.</summary>
    public struct LayerIndex
    {
        public readonly int intVal;
        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;
        LayerIndex(string layerName) { intVal = LayerMask.NameToLayer(layerName); }

        public static readonly LayerIndex world = new("World");
        public static readonly LayerIndex entityPrecise = new("EntityPrecise");
        public static readonly LayerIndex fakeActor = new("FakeActor");
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class ItemDisplayRuleSet : ScriptableObject { }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool ignoresMaterialOverrides;
            public bool hideOnDeath;
        }

        [Serializable]
        public struct LightInfo
        {
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public LightInfo[] baseLightInfos = Array.Empty<LightInfo>();
        public bool autoPopulateLightInfos = true;
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();

        /// <summary>
        /// Puts the skin's materials on this model's renderers and makes its renderer list the model's; the
        /// skin names renderers of its root object, so each is found here by its path under that root.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            if (skinIndex < 0 || skinIndex >= skins.Length) return;
            var skin = skins[skinIndex];
            var infos = (CharacterModel.RendererInfo[])skin.skinDefParams.rendererInfos.Clone();
            for (int i = 0; i < infos.Length; i++)
            {
                if (!infos[i].renderer) continue;
                var path = skin.rootObject ? PathUnder(skin.rootObject.transform, infos[i].renderer.transform) : null;
                if (path != null) infos[i].renderer = (path == "" ? transform : transform.Find(path))?.GetComponent<Renderer>();
                if (infos[i].renderer) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
            }
            var model = GetComponent<CharacterModel>();
            if (model) model.baseRendererInfos = infos;
        }

        static string PathUnder(Transform root, Transform t) =>
            t == root ? "" : !t.parent ? null : PathUnder(root, t.parent) is { } up ? (up == "" ? t.name : up + "/" + t.name) : null;
    }

    /// <summary>A part of a body that attacks can find and hurt.</summary>
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal }

        static readonly List<HurtBox> instances = new();
        internal static IReadOnlyList<HurtBox> all => instances;

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup;

        public TeamIndex teamIndex
        {
            get
            {
                var team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : TeamIndex.None;
            }
        }

        /// <summary>Its collider in the world as a segment swept by a radius (a point for a sphere or none).</summary>
        internal void GetShape(out Vector3 start, out Vector3 end, out float shapeRadius)
        {
            var scale = transform.lossyScale;
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule)
            {
                var centre = transform.TransformPoint(capsule.center);
                shapeRadius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - shapeRadius);
                start = centre - transform.up * half;
                end = centre + transform.up * half;
                return;
            }
            var sphere = GetComponent<SphereCollider>();
            start = end = sphere ? transform.TransformPoint(sphere.center) : transform.position;
            shapeRadius = sphere ? sphere.radius * Mathf.Abs(scale.x) : 0f;
        }

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    /// <summary>A box an attack sweeps: its transform's position, rotation and world scale.</summary>
    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }
}

/// <summary>Named child transforms of a model (outside any namespace: the plug-in finds it with only UnityEngine imported).</summary>
public class ChildLocator : MonoBehaviour
{
    [Serializable]
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    [SerializeField] private NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

    public Transform FindChild(string childName)
    {
        foreach (var pair in transformPairs)
            if (pair.name == childName) return pair.transform;
        return null;
    }
}
