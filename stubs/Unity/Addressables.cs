// Stand-in for Unity Addressables: assets the game stand-in registered under a key, handed back through a completed handle.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads finish at once: the handle already holds its result (default when the key is unknown or of another type).
    public partial struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        internal AsyncOperationHandle(TObject result) { this.result = result; }
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<string, object> assets = new Dictionary<string, object>();

        // The game stand-in's way to put an asset behind a key.
        public static void Register(string key, object asset) => assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>(assets.TryGetValue(key.ToString(), out var a) && a is TObject t ? t : default);
    }
}
