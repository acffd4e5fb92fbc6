// Stand-in for the game's content loading: providers, content packs, the catalogs built from them, survivors and the load event.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>What a provider step is handed: somewhere to report progress (0 to 1).</summary>
    public class ContentPackLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float progress) => this.progress = progress;
    }

    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }
    public class FinalizeAsyncArgs : ContentPackLoadArgs { }

    public class GetContentPackAsyncArgs : ContentPackLoadArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
    }

    /// <summary>An ordered list of assets of one kind.</summary>
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> _assets = new();
        public void Add(T[] newAssets) { foreach (var a in newAssets) if (a != null && !_assets.Contains(a)) _assets.Add(a); }
        public void CopyFrom(NamedAssetCollection<T> other) { _assets.Clear(); _assets.AddRange(other._assets); }
        public IEnumerator<T> GetEnumerator() => _assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only seven asset collections exist in this stub; the game's content pack also carries
    /// projectiles, effects, items, equipment and many other kinds.
    /// </summary>
    public class ContentPack
    {
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new();
        public readonly NamedAssetCollection<Type> entityStateTypes = new();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
            dest.buffDefs.CopyFrom(src.buffDefs);
        }
    }

    /// <summary>
    /// Gathers the providers the plug-ins add; the host runs each provider's three steps, then
    /// hands the finished packs to SetContentPacks, which builds the catalogs.
    /// </summary>
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        public static ContentPack[] allContentPacks { get; private set; } = Array.Empty<ContentPack>();

        public static List<IContentPackProvider> CollectContentPackProviders()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            return providers;
        }

        /// <summary>Numbers the game's own buffs first, then every pack's, and lists the survivors.</summary>
        public static void SetContentPacks(IEnumerable<ContentPack> packs)
        {
            allContentPacks = new List<ContentPack>(packs).ToArray();
            var buffs = new List<BuffDef>(RoR2Content.buffDefs);
            var survivors = new List<SurvivorDef>();
            foreach (var pack in allContentPacks)
            {
                buffs.AddRange(pack.buffDefs);
                survivors.AddRange(pack.survivorDefs);
            }
            // Only the buff and survivor catalogs are built in this stub, while the game also
            // fills its body, master, skill and entity state catalogs from the same packs.
            BuffCatalog.SetBuffDefs(buffs.ToArray());
            SurvivorCatalog.SetSurvivorDefs(survivors.ToArray());
        }
    }
}

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] _defs = Array.Empty<SurvivorDef>();
        public static IReadOnlyList<SurvivorDef> allSurvivorDefs => _defs;

        /// <summary>Kept in their desired sort order.</summary>
        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs)
        {
            _defs = (SurvivorDef[])newSurvivorDefs.Clone();
            Array.Sort(_defs, (a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
        }
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        /// <summary>The host calls this once the game has finished loading.</summary>
        public static void InvokeOnLoad() => onLoad?.Invoke();
    }

    /// <summary>The game's path-keyed resources, served from the same assets as Addressables.</summary>
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }
}
