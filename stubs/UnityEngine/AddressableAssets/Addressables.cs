// Stand-in for Unity Addressables (not Unity): synchronous loads of the game assets the stand-in provides.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // Unknown keys and keys of another asset type give a null result, as a failed load does.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string path = key as string ?? (key as AssetReference)?.RuntimeKey as string;
            Object asset = null;
            if (path != null && !loaded.TryGetValue(path, out asset))
            {
                asset = RoR2.GameAssets.Load(path);
                if (asset) loaded[path] = asset;
            }
            return new AsyncOperationHandle<T>(asset is T result ? result : default);
        }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID;
        public AssetReference() { }
        public virtual object RuntimeKey => m_AssetGUID ?? "";
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
        public TObject WaitForCompletion() => Result;
    }
}
