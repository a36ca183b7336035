// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement) and TextAsset:
// a TextAsset key is a file path under src/, an AudioClip or VideoClip key gives a blank clip of that name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly string content;

        public TextAsset(string text)
        {
            content = text ?? "";
        }

        public string text
        {
            get { return content; }
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    internal class LoadOperation<T>
    {
        public AsyncOperationStatus status;
        public T result;
        public Exception exception;
        public bool done;
        public string debugName;
        public Action<AsyncOperationHandle<T>> completed;
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly LoadOperation<T> op;

        internal AsyncOperationHandle(LoadOperation<T> operation)
        {
            op = operation;
        }

        internal LoadOperation<T> Operation
        {
            get { return op; }
        }

        public bool IsValid() => op != null;

        public bool IsDone
        {
            get { return op != null && op.done; }
        }

        public AsyncOperationStatus Status
        {
            get { return op == null ? AsyncOperationStatus.None : op.status; }
        }

        public T Result
        {
            get { return op == null ? default(T) : op.result; }
        }

        public Exception OperationException
        {
            get { return op?.exception; }
        }

        public string DebugName
        {
            get { return op?.debugName ?? "InvalidHandle"; }
        }

        // A handler added to a finished load runs at once, as in Unity.
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add
            {
                if (op == null)
                {
                    return;
                }
                if (op.done)
                {
                    value?.Invoke(this);
                }
                else
                {
                    op.completed += value;
                }
            }
            remove
            {
                if (op != null)
                {
                    op.completed -= value;
                }
            }
        }

        internal void Finish(T result, Exception error)
        {
            op.result = result;
            op.exception = error;
            op.status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            op.done = true;
            var handlers = op.completed;
            op.completed = null;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.Video;

    public static class Addressables
    {
        public enum MergeMode
        {
            None,
            UseFirst,
            Union,
            Intersection
        }

        // Loads finish at the start of the next frame, so a Completed handler added after the call always runs.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var handle = new AsyncOperationHandle<T>(new LoadOperation<T> { debugName = "Load " + key });
            Engine.Post(() =>
            {
                Exception error;
                T asset = Find<T>(key as string, out error);
                handle.Finish(asset, error);
            });
            return handle;
        }

        public static AsyncOperationHandle<IList<T>> LoadAssetsAsync<T>(IEnumerable keys, Action<T> callback, MergeMode mode)
        {
            var handle = new AsyncOperationHandle<IList<T>>(new LoadOperation<IList<T>> { debugName = "Load assets " + mode });
            Engine.Post(() =>
            {
                // Union skips keys that have nothing and fails when none has; UseFirst takes the first key found.
                var assets = new List<T>();
                Exception error = null;
                foreach (object key in keys)
                {
                    Exception missing;
                    T asset = Find<T>(key as string, out missing);
                    if (missing != null)
                    {
                        error = error ?? missing;
                        continue;
                    }
                    if (!assets.Contains(asset))
                    {
                        assets.Add(asset);
                    }
                    // Intersection is run here as Union, while Unity keeps only the assets found
                    // under every key.
                    if (mode == MergeMode.UseFirst || mode == MergeMode.None)
                    {
                        break;
                    }
                }
                if (assets.Count == 0)
                {
                    handle.Finish(null, error ?? new Exception("InvalidKeyException: no keys given"));
                    return;
                }
                foreach (T asset in assets)
                {
                    callback?.Invoke(asset);
                }
                handle.Finish(assets, null);
            });
            return handle;
        }

        /// <summary>
        /// Here Release only blanks the result of a finished load, and the handle stays valid with
        /// the asset still cached for later loads; Unity's Release drops a reference and, at zero,
        /// invalidates the handle and may unload the asset.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
            if (handle.Operation != null && handle.Operation.done)
            {
                handle.Operation.result = default(T);
            }
        }

        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        static Addressables()
        {
            Engine.OnReset += () => loaded.Clear();
        }

        private static T Find<T>(string key, out Exception error)
        {
            error = null;
            Object asset;
            string id = typeof(T).Name + ":" + key;
            if (key != null && loaded.TryGetValue(id, out asset) && asset != null)
            {
                return (T)(object)asset;
            }
            if (string.IsNullOrEmpty(key))
            {
                asset = null;
            }
            else if (typeof(T) == typeof(TextAsset))
            {
                string path = Path.Combine(Engine.ProjectPath, key);
                asset = File.Exists(path) ? new TextAsset(File.ReadAllText(path)) { name = Path.GetFileNameWithoutExtension(key) } : null;
            }
            else if (typeof(T) == typeof(AudioClip))
            {
                // Any non-empty key gives a clip here, one second long for audio and ten seconds
                // for video, whereas Unity fails a key that has no asset.
                asset = new AudioClip(key, 1f);
            }
            else if (typeof(T) == typeof(VideoClip))
            {
                asset = new VideoClip(key, 10.0);
            }
            else
            {
                asset = null;
            }
            if (asset == null)
            {
                error = new Exception("InvalidKeyException: no " + typeof(T).Name + " with the key '" + key + "'");
                return default(T);
            }
            loaded[id] = asset;
            return (T)(object)asset;
        }
    }
}
