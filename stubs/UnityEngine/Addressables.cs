// Stand-in for UnityEngine.AddressableAssets and UnityEngine.ResourceManagement.AsyncOperations, used only to build and run this repo here.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    // Assets come from what the host's part registered under an address; an unregistered address is a missing
    // asset (the handle fails and its Result is null).
    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new();
        // Not Unity API: addresses listed here stay loading (IsDone false) until removed or WaitForCompletion.
        public static readonly HashSet<string> Pending = new();
        // Not Unity API: the host's part registers an asset under an address (a GameObject becomes a prefab-like asset).
        public static void Register(string key, Object asset) { assets[key] = asset; if (asset is GameObject) Object.MarkAsAsset(asset); }
        internal static Object Lookup(string key) => key != null && assets.TryGetValue(key, out var asset) ? asset : null;
        internal static void Reset() { assets.Clear(); Pending.Clear(); }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
            => new AsyncOperationHandle<TObject>(new LoadOperation(key?.ToString(), typeof(TObject)));
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { handle.Operation.released = true; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class LoadOperation
    {
        readonly string key; readonly Type type;
        internal bool done, released; internal object result; internal AsyncOperationStatus status;
        internal LoadOperation(string key, Type type) { this.key = key; this.type = type; Poll(false); }
        internal void Poll(bool force)
        {
            if (done || !force && AddressableAssets.Addressables.Pending.Contains(key)) return;
            var asset = AddressableAssets.Addressables.Lookup(key);
            done = true;
            if (asset && type.IsInstanceOfType(asset)) { result = asset; status = AsyncOperationStatus.Succeeded; } else status = AsyncOperationStatus.Failed;
        }
    }

    public struct AsyncOperationHandle<TObject>
    {
        readonly LoadOperation op;
        internal AsyncOperationHandle(LoadOperation op) { this.op = op; }
        internal LoadOperation Operation => IsValid() ? op : throw new InvalidOperationException("Attempting to use an invalid operation handle.");
        public bool IsValid() => op != null && !op.released;
        public bool IsDone { get { Operation.Poll(false); return op.done; } }
        public AsyncOperationStatus Status { get { Operation.Poll(false); return op.done ? op.status : AsyncOperationStatus.None; } }
        public TObject Result { get { Operation.Poll(false); return op.result is TObject value ? value : default; } }
        // Finishes the load at once (even a pending one) and returns Result.
        public TObject WaitForCompletion() { Operation.Poll(true); return Result; }
    }
}
