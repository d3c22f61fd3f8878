// Stand-in for the Unity engine (UnityEngine): objects, components, behaviours and their messages,
// coroutines, time, logging and attributes, as far as the project and its host's part call them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        // A destroyed object equals null and is false as a bool, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null);
            bool bNull = ReferenceEquals(b, null);
            if (aNull || bNull)
            {
                return (aNull || a.destroyed) && (bNull || b.destroyed);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        /// <summary>Carried out at the end of the frame.</summary>
        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target as GameObject ?? (target as Component)?.gameObject);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type) => Engine.FindObjectOfType(type);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Engine.Clone(original, position, rotation);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData home;
        internal bool isPrefab;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool isPrefab)
        {
            this.name = name;
            this.isPrefab = isPrefab;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!isPrefab)
            {
                Engine.Place(this);
            }
        }

        public Transform transform { get; }

        public Scene scene => transform.parent ? transform.parent.gameObject.scene : new Scene(home);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake and OnEnable run at once, but not on a prefab.</summary>
        public Component AddComponent(Type type)
        {
            var component = AddComponentSilently(type);
            if (component is MonoBehaviour behaviour && !isPrefab)
            {
                Engine.Awaken(behaviour);
            }
            return component;
        }

        internal Component AddComponentSilently(Type type)
        {
            // DisallowMultipleComponent is not checked here, so a second copy is always added;
            // Unity refuses it.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>This object and its descendants, depth first; the list is cleared first.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            // includeInactive is ignored, since this stub has no active state; with false, Unity
            // skips inactive objects.
            results.Clear();
            Collect(this, results);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        private static void Collect<T>(GameObject gameObject, List<T> results)
        {
            foreach (var component in gameObject.components)
            {
                if (component is T found)
                {
                    results.Add(found);
                }
            }
            foreach (var child in gameObject.transform.children)
            {
                Collect(child.gameObject, results);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            // includeInactive is ignored here too.
            for (var current = transform; current; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Runs the routine's first step at once.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastReal;

        /// <summary>Seconds since start, read at each frame's start.</summary>
        public static float time { get; private set; }

        /// <summary>How fast time passes against the real clock, as in the engine.</summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            time += (float)((now - lastReal) * timeScale);
            lastReal = now;
        }
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.WriteLine(message);

        public static void LogWarning(object message, Object context = null) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message, Object context = null) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit() => Engine.Quit();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PropertyAttribute : Attribute
    {
    }
}
