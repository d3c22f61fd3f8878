// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes and their loading.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal readonly string name;
        internal readonly string path;
        internal bool isLoaded;

        internal SceneData(string name, string path)
        {
            this.name = name;
            this.path = path;
        }
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;

        /// <summary>The path without "Assets/", ending in ".unity": the same string in every process.</summary>
        public string path => data?.path;

        public bool isLoaded => data != null && data.isLoaded;

        public bool IsValid() => data != null && (data.isLoaded || Engine.loadedScenes.Contains(data));

        public void GetRootGameObjects(List<GameObject> rootGameObjects) => Engine.GetRoots(data, rootGameObjects);

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;

        public static bool operator !=(Scene a, Scene b) => a.data != b.data;

        public override bool Equals(object other) => other is Scene scene && scene == this;

        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        /// <summary>Null, with an error logged, for a scene the catalog doesn't hold, as in the engine.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded");
                return null;
            }
            var operation = new AsyncOperation();
            Engine.Later(() =>
            {
                Engine.LoadNow(sceneName, mode);
                operation.Complete();
            }, true);
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            var scene = Engine.FindLoaded(sceneName);
            if (scene == null)
            {
                Debug.LogError("Scene to unload is invalid");
                return null;
            }
            var operation = new AsyncOperation();
            Engine.Later(() =>
            {
                Engine.UnloadNow(scene);
                operation.Complete();
            }, true);
            return operation;
        }

        public static Scene GetSceneByName(string name) => new Scene(Engine.loadedScenes.Find(x => x.name == name));

        public static Scene GetActiveScene() => new Scene(Engine.activeScene);
    }
}

namespace UnityEngine
{
    public class AsyncOperation
    {
        /// <summary>
        /// A handler added after completion is never called here; Unity calls it at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            completed?.Invoke(this);
        }
    }
}
