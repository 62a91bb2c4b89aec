// Stand-in for the Unity engine (UnityEngine): members the game stand-in (stubs/RoR2) needs that the
// engine stand-in did not have yet: the two-argument UnityEvent and addressable asset references.
// (Added by the RoR2 helper; the rest of stubs/UnityEngine stays the unity helper's.)
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable] public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction<T0, T1>> _calls = new();
        public void AddListener(UnityAction<T0, T1> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 a, T1 b) { foreach (UnityAction<T0, T1> c in _calls.ToArray()) c(a, b); }
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>A reference to an addressable asset by its key.</summary>
    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
        public string AssetGUID => m_AssetGUID;
        /// <summary>True when the key is set and an asset is registered under it.</summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID) && Addressables.IsRegistered(m_AssetGUID);
        public ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(m_AssetGUID);
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public ResourceManagement.AsyncOperations.AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
