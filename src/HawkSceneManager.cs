using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs scene loads and unloads one at a time from a single static queue. Each finished operation
/// starts the next, and onFinishedAllSceneLoadingAsync fires once the queue is empty and nothing is
/// in flight.
/// </summary>
public class HawkSceneManager : MonoBehaviour
{
    public delegate void LoadSceneDataDelegate(LoadUnloadSceneData sceneData);
    public delegate void UnloadSceneDataDelegate(LoadUnloadSceneData sceneData, string scenePath);

    public static Action onFinishedAllSceneLoadingAsync;

    public static LoadSceneDataDelegate onPreLoadActiveScene;

    public static LoadSceneDataDelegate onSceneLoaded;
    public static UnloadSceneDataDelegate onSceneUnloaded;

    /// <summary>
    /// Loads and unloads share this one queue, so they run in the order they were requested.
    /// </summary>
    private static Queue<LoadUnloadSceneData> pendingLoadingUnloading = new();
    /// <summary>
    /// Counts operations that have been dequeued but not yet completed. It is raised in HandleNext
    /// and lowered in the completion callback, including for loads that were refused.
    /// </summary>
    private static int processingCount;

    /// <summary>
    /// Keyed by GetPath(). An Addressables scene can only be unloaded if its SceneInstance was
    /// stored here when it loaded.
    /// </summary>
    private static Dictionary<string, SceneInstance> loadedAddressableScenes = new();

    /// <summary>
    /// Scenes whose async load has started but not completed. It stops the same path from being
    /// loaded twice at once.
    /// </summary>
    private static List<LoadUnloadSceneData> loadingScenes = new();

    private static LoadUnloadSceneData activeSceneData;

    private static void ClearSubScenes()
    {
        loadedAddressableScenes.Clear();
    }

    public static void LoadSceneAsync(LoadUnloadSceneData sceneData)
    {
        sceneData.mode = LoadUnloadSceneData.LoadUnloadSceneMode.Load;

        pendingLoadingUnloading.Enqueue(sceneData);
        HandleNext();
    }

    /// <summary>
    /// Returns false when the load is refused because the scene is already loading, or is already
    /// loaded additively. The caller then reports the load as failed.
    /// </summary>
    private static bool LoadSceneAsync_Internal(LoadUnloadSceneData sceneData, Action<bool, LoadUnloadSceneData, string> onComplete)
    {
        for(int i = 0; i < loadingScenes.Count; i++)
        {
            if(loadingScenes[i].GetPathRaw() == sceneData.GetPathRaw())
                return false; // scene is in the middle of loading
        }

        Scene loadedScene = sceneData.GetLoadedScene();
        // Single mode skips the already-loaded check, so the main scene can be reloaded even while
        // it is open.
        if(sceneData.loadMode != LoadSceneMode.Single
            && loadedScene.IsValid() && loadedScene.isLoaded)
        {
            return false; // scene is already loaded
        }

        // keep track of currently loading scenes
        loadingScenes.Add(sceneData);

        // single load mode is for the main scenes
        // additive load mode is for sub scenes
        if (sceneData.loadMode == LoadSceneMode.Single)
        {
            // call clear first
            ClearSubScenes();

            // then pass callback
            onPreLoadActiveScene?.Invoke(sceneData);
        }

        if(sceneData.loadMode == LoadSceneMode.Single)
        {
            // Set before the async load starts, so GetActiveSceneData returns the new scene while
            // it is still loading.
            activeSceneData = sceneData;
        }

        if (sceneData.bAddressables)
        {
            var asyncHandle = Addressables.LoadSceneAsync(sceneData.GetPath(), sceneData.loadMode);
            asyncHandle.Completed += (x) =>
            {
                var localSuccessful = x.Status == AsyncOperationStatus.Succeeded;
                if(localSuccessful)
                    loadedAddressableScenes.Add(sceneData.GetPath(), asyncHandle.Result);

                // keep track of currently loading scenes
                loadingScenes.Remove(sceneData);

                onComplete?.Invoke(localSuccessful, sceneData, sceneData.GetLoadedScene().path);
            };
        }
        else
        {
            var asyncOp = SceneManager.LoadSceneAsync(sceneData.GetPathRaw(), sceneData.loadMode);
            asyncOp.completed += (x) =>
            {
                // keep track of currently loading scenes
                loadingScenes.Remove(sceneData);

                // Built-in scene loads are always reported as successful.
                onComplete?.Invoke(true, sceneData, sceneData.GetLoadedScene().path);
            };
        }

        return true; // successful
    }

    public static void UnloadSceneAsync(LoadUnloadSceneData sceneData)
    {
        sceneData.mode = LoadUnloadSceneData.LoadUnloadSceneMode.Unload;

        pendingLoadingUnloading.Enqueue(sceneData);
        HandleNext();
    }

    /// <summary>
    /// Always reports through onComplete, even when nothing is unloaded. This keeps processingCount
    /// balanced.
    /// </summary>
    private static void UnloadSceneAsync_Internal(LoadUnloadSceneData sceneData, Action<bool, LoadUnloadSceneData, string> onComplete)
    {
        // in case the object reference is stale - use name from input data
        var loaded = SceneManager.GetSceneByName(sceneData.GetName());
        if (loaded.IsValid() && loaded.isLoaded)
        {
            var cacheLoadedPath = loaded.path;

            if (sceneData.bAddressables)
            {
                if (loadedAddressableScenes.TryGetValue(sceneData.GetPath(), out var found))
                {
                    // if we're about to unload the current active scene
                    // we might as well clear sub scenes
                    if (found.Scene == SceneManager.GetActiveScene())
                    {
                        ClearSubScenes();
                    }

                    // The second argument releases the Addressables handle on unload, so the
                    // stored SceneInstance must not be used afterwards.
                    Addressables.UnloadSceneAsync(found, true).Completed += x =>
                    {
                        var localSuccessful = x.Status == AsyncOperationStatus.Succeeded;
                        if (localSuccessful)
                            loadedAddressableScenes.Remove(sceneData.GetPath());

                        onComplete?.Invoke(localSuccessful, sceneData, cacheLoadedPath);
                    };
                }
                else
                {
                    Debug.LogWarning("Scene isn't loaded (Addressables): " + sceneData.GetPath());
                    onComplete?.Invoke(false, sceneData, null);
                }
            }
            else
            {
                // if we're about to unload the current active scene
                // we might as well clear sub scenes
                if (loaded == SceneManager.GetActiveScene())
                {
                    ClearSubScenes();
                }

                var asyncOp = SceneManager.UnloadSceneAsync(sceneData.GetPathRaw());
                asyncOp.completed += x =>
                {
                    // Built-in scene unloads are always reported as successful.
                    onComplete?.Invoke(true, sceneData, cacheLoadedPath);
                };
            }
        }
        else
        {
            Debug.LogWarning("Scene isn't loaded: " + sceneData.GetPath());
            onComplete?.Invoke(false, sceneData, null);
        }
    }

    /// <summary>
    /// True only when the queue is empty and no operation is in flight. A refused or failed
    /// operation still counts down.
    /// </summary>
    public static bool HasFinishedAllSceneAsyncLoading()
    {
        return pendingLoadingUnloading.Count == 0 && processingCount == 0;
    }

    public static LoadUnloadSceneData GetActiveSceneData()
    {
        return activeSceneData;
    }

    private static void HandleNext()
    {
        if (pendingLoadingUnloading.Count == 0)
            return; // no more loads or unloads pending

        // as an optimization
        // only queue the unloads AFTER all loading is finished
        // because unloading of a scene is usually a destructive operation
        // and would be wasteful to load all data from a scene then unload immediately after
        // Q: why not pause pending unloads until loading is finished?
        // A: because we may use subscenes
        if (pendingLoadingUnloading.Peek().mode == LoadUnloadSceneData.LoadUnloadSceneMode.Unload && processingCount > 0)
            return; // waiting for loading to finish processing before unloads

        // setup all actions and callbacks to execute when a load or unload is finished
        // this is maintains logic unification between load and unload
        Action <bool, LoadUnloadSceneData, string> onComplete = (bool bSuccessful, LoadUnloadSceneData x, string s) =>
        {
            // On failure, neither onSceneLoaded nor onSceneUnloaded fires and the per-request
            // complete callback is not invoked. The callback stays attached to the data.
            if (bSuccessful)
            {
                switch (x.mode)
                {
                    case LoadUnloadSceneData.LoadUnloadSceneMode.Load:
                        onSceneLoaded?.Invoke(x);
                        break;
                    case LoadUnloadSceneData.LoadUnloadSceneMode.Unload:
                        onSceneUnloaded?.Invoke(x, s);
                        break;
                }

                // ONE TIME CALL BACK INVOKE
                // FIRE AND FORGET -- CLEAN UP
                x.complete?.Invoke(x);
                // Clearing it means reusing the same LoadUnloadSceneData for another request will
                // not fire the old callback again.
                x.complete = null;
            }

            processingCount -= 1;

            if (HasFinishedAllSceneAsyncLoading())
            {
                // we are only invoking this event if it's finished with all loading scenes
                onFinishedAllSceneLoadingAsync?.Invoke();
            }
            else
            {
                // Resumes the queue, including an unload that was held back because
                // processingCount was above zero.
                HandleNext();
            }
        };


        // Must be incremented before the load or unload starts. A synchronous failure calls
        // onComplete straight away, and that call decrements the count.
        processingCount += 1; // this also reserves this async operation

        // use previously executed onComplete callbacks to determine when it should execute the next in the queue
        var sceneData = pendingLoadingUnloading.Dequeue();
        switch(sceneData.mode)
        {
            case LoadUnloadSceneData.LoadUnloadSceneMode.Load:
                if (!LoadSceneAsync_Internal(sceneData, onComplete))
                    onComplete?.Invoke(false, sceneData, null);
                break;
            case LoadUnloadSceneData.LoadUnloadSceneMode.Unload:
                UnloadSceneAsync_Internal(sceneData, onComplete);
                break;
        }
    }
}
