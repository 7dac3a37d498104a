// Stand-in for the Unity engine: objects, components, the scene and the frame loop that runs them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>The first live component of type T on an active object, in the order they were added.</summary>
        public static T FindFirstObjectByType<T>() where T : Object =>
            EngineLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Destruction takes effect at once in this stub, removing the object and its children from
        /// the scene, while Unity defers it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var c in g.components) c.destroyed = true;
                g.transform.SetParent(null);
                EngineLoop.objects.Remove(g);
            }
            o.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
            EngineLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and, for a script, calls its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            // Awake runs here even when the object is inactive, while Unity waits until the object
            // is first active and also calls OnEnable, which this stub never sends.
            if (c is MonoBehaviour) EngineLoop.Send(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual void OnAdded() { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Position is a plain field with no link to the parent, so moving a parent leaves its
        /// children where they are, unlike Unity, where a child moves with its parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal int resumeFrame;
        internal double resumeTime;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield now; the loop resumes it after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine, owner = this };
            EngineLoop.Resume(c);
            return c;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Raised by Quit; a host ends its program on it.</summary>
        public static event Action quitting;
        internal static void ClearQuitting() => quitting = null;
        public static void Quit() => quitting?.Invoke();

        /// <summary>UNITY_PERSISTENT_DATA_PATH when set, else a folder under the user's local data.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Curling");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    /// <summary>
    /// The frame loop that the engine runs. Start comes before a script's first Update, Update runs
    /// each frame for enabled scripts on active objects, and coroutines resume after Update.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static double time;

        /// <summary>Empties the scene, so that each run or test starts from nothing.</summary>
        public static void Reset()
        {
            foreach (var g in objects.ToList()) Object.Destroy(g);
            coroutines.Clear();
            time = 0;
            Time.frameCount = 0;
            Time.deltaTime = 0;
            Application.ClearQuitting();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            InputSystem.Touchscreen.current = new InputSystem.Touchscreen();
            EventSystems.EventSystem.current = null;
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            time += deltaTime;
            var scripts = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (var b in scripts.Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            foreach (var b in scripts.Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy)) Send(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                coroutines.Remove(c);
                // Only the destruction of the owner ends a routine here, while in Unity
                // deactivating the owner's GameObject also stops it.
                if (c.owner.destroyed) continue;
                if (Time.frameCount < c.resumeFrame || time < c.resumeTime - 1e-6) coroutines.Add(c);
                else Resume(c);
            }
        }

        internal static void Resume(Coroutine c)
        {
            if (!c.routine.MoveNext()) return;
            c.resumeFrame = Time.frameCount + 1;
            // Anything yielded other than WaitForSeconds resumes on the next frame, while Unity
            // waits for a yielded Coroutine or nested routine to finish first.
            c.resumeTime = c.routine.Current is WaitForSeconds w ? time + w.seconds : 0;
            coroutines.Add(c);
        }

        /// <summary>Calls a script's message (Awake, Start, Update), public or not, when it has one.</summary>
        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
}
