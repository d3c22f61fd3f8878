// Stand-in for the Unity engine's Addressables (UnityEngine.AddressableAssets and
// UnityEngine.ResourceManagement): assets and scenes from the stand-in's catalog, loaded at the
// frame's async stage. An unknown GUID or key ends Failed.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// This stub makes the handle a class, whereas Unity's AsyncOperationHandle is a struct, so
    /// here a handle can be null and copies share one object.
    /// </summary>
    public class AsyncOperationHandle<T>
    {
        public T Result { get; private set; }

        public AsyncOperationStatus Status { get; private set; }

        public event Action<AsyncOperationHandle<T>> Completed;

        /// <summary>Completes at a frame's async stage with what produce gives; null or a throw fails.</summary>
        internal AsyncOperationHandle(Func<T> produce, bool scene = false)
        {
            Engine.Later(() =>
            {
                try
                {
                    Result = produce();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
                Status = Result == null ? AsyncOperationStatus.Failed : AsyncOperationStatus.Succeeded;
                Completed?.Invoke(this);
            }, scene);
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        public Scene Scene { get; internal set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        private bool loaded;
        private Object asset;

        public AssetReference(string guid)
        {
            AssetGUID = guid;
        }

        public string AssetGUID { get; }

        public string SubObjectName { get; set; }

        /// <summary>Whether the asset is loaded through this reference and not released yet.</summary>
        public bool IsValid() => loaded;

        /// <summary>The asset this reference has loaded; null until then and after its release.</summary>
        public Object Asset => asset;

        public AsyncOperationHandle<T> LoadAssetAsync<T>() where T : class
        {
            if (loaded)
            {
                Debug.LogError("Attempting to load AssetReference that has already been loaded: " + AssetGUID);
                return new AsyncOperationHandle<T>(() => null);
            }
            loaded = true;
            return new AsyncOperationHandle<T>(() => (asset = Engine.FindPrefab(AssetGUID)) as T);
        }

        public void ReleaseAsset()
        {
            loaded = false;
            asset = null;
        }

        public AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation)
        {
            return new AsyncOperationHandle<GameObject>(() => Engine.FindPrefab(AssetGUID) is GameObject prefab ? Object.Instantiate(prefab, position, rotation) : null);
        }
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single)
        {
            return new AsyncOperationHandle<SceneInstance>(() =>
            {
                if (!Engine.HasScene(key as string))
                {
                    throw new ArgumentException("Unknown scene key " + key);
                }
                return new SceneInstance { Scene = Engine.LoadNow((string)key, loadMode) };
            }, true);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            return new AsyncOperationHandle<SceneInstance>(() =>
            {
                if (!scene.Scene.isLoaded)
                {
                    throw new ArgumentException("Scene isn't loaded");
                }
                Engine.UnloadNow(scene.Scene.data);
                return scene;
            }, true);
        }
    }
}
