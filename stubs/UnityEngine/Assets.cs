// Stand-in for the engine's Addressables: the game's content served by path; an unknown key throws, as the engine's does.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key) : base("Exception of type 'UnityEngine.AddressableAssets.InvalidKeyException' was thrown., Key=" + key) { }
    }

    public static class Addressables
    {
        // The game's catalog: address → asset, filled by the stand-in game's content.
        public static readonly Dictionary<string, Func<Object>> catalog = new Dictionary<string, Func<Object>>();

        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            RoR2.VanillaContent.Build();
            string k = key as string;
            Object asset = k != null && catalog.TryGetValue(k, out var make) ? make() : null;
            return new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(asset as T, asset is T ? null : new InvalidKeyException(key));
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        private readonly Exception error;
        internal AsyncOperationHandle(T result, Exception error) { this.result = result; this.error = error; }
        public T Result => result;
        public T WaitForCompletion()
        {
            if (error != null) throw error;
            return result;
        }
    }
}
