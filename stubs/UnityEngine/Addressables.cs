// Stand-in for the Unity engine's addressable asset system (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement.AsyncOperations). Assets come from an in-memory registry:
//   Addressables.Register(key, asset)  puts one asset under a key (the game stand-in does this while
//                                      its content loads); IsRegistered(key) tells whether one is there.
// LoadAssetAsync returns an already completed handle. A key with no asset of the asked type gives a
// Failed handle with a null Result and logs an InvalidKeyException error, as the engine does.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    /// <summary>A finished load: its Result (null when it failed) and Status; Completed handlers run at once.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        private readonly TObject _result;
        private readonly AsyncOperationStatus _status;
        public AsyncOperationHandle(TObject result, AsyncOperationStatus status) { _result = result; _status = status; }
        public TObject Result => _result;
        public AsyncOperationStatus Status => _status;
        public TObject WaitForCompletion() => _result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add { value?.Invoke(this); } remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"No Location found for Key={key}, Type={type}") { }
    }

    public static class Addressables
    {
        private static readonly Dictionary<string, object> s_assets = new();

        public static void Register(string key, object asset) { lock (s_assets) s_assets[key] = asset; }
        public static bool IsRegistered(string key) { lock (s_assets) return s_assets.ContainsKey(key); }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string k = key?.ToString() ?? "";
            object asset;
            lock (s_assets) s_assets.TryGetValue(k, out asset);
            if (IsAlive(asset) && asset is TObject t) return new AsyncOperationHandle<TObject>(t, AsyncOperationStatus.Succeeded);
            Debug.LogException(new InvalidKeyException(k, typeof(TObject)));
            return new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);
        }

        private static bool IsAlive(object asset) => asset is Object o ? (bool)o : asset != null;
    }
}
