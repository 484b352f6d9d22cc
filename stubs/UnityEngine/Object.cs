// Stand-in for the Unity engine (not the engine itself): engine objects with Unity's null rules, game
// objects with their components, behaviours and their messages, and the scene the running objects live in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => !IsNull(value);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        // A copy that is a new object of its own: same field values, not destroyed.
        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        internal virtual void OnDestroyObject() => destroyed = true;

        public static void Destroy(Object obj)
        {
            // In this stub the object is destroyed at once and compares equal to null right after
            // the call. Unity instead delays Destroy until after the current frame's Update loop,
            // and only DestroyImmediate acts at once.
            if (obj) obj.OnDestroyObject();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject gameObject) return (T)(Object)GameObject.CloneRoot(gameObject, null, true);
            // In this stub, a component passed here is copied alone, and the copy still points at
            // the source's game object without being listed among its components. Unity instead
            // clones the component's whole game object and returns the matching component of the
            // clone.
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            copy.OnCopied();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            GameObject.CloneRoot(original, parent, worldPositionStays);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = GameObject.CloneRoot(original, null, true, false);
            copy.transform.position = position;
            copy.transform.localRotation = rotation;
            GameObject.Wake(copy);
            return copy;
        }

        // Deep parts (arrays, particles) are copied here so a copy never shares them with its source.
        internal virtual void OnCopied() { }
    }

    public class ScriptableObject : Object { }

    public struct Scene
    {
        private readonly bool loaded;
        internal Scene(bool loaded) { this.loaded = loaded; }
        public bool IsValid() => loaded;
        public bool isLoaded => loaded;
    }

    public sealed class GameObject : Object
    {
        // Every live game object, assets included, for the frame loop and Resources.
        internal static readonly List<GameObject> all = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        private bool asset;
        private static int building;

        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            AddTransform(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        // Stand-in only: a prefab as the game loads it from its assets, outside the running scene, so
        // its behaviours do not wake until it is instantiated into the scene.
        public static GameObject CreatePrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.asset = true;
            return prefab;
        }

        public Transform transform { get; private set; }

        private void AddTransform(Transform transform)
        {
            this.transform = transform;
            transform.gameObject = this;
            components.Add(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(!transform.root.gameObject.asset);

        public void SetActive(bool value)
        {
            // Unlike Unity, turning an object off sends no OnDisable in this stub. Turning it on
            // sends only Awake, and only to behaviours not yet awake, with no OnEnable.
            if (active == value) return;
            active = value;
            if (value) Wake(this);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (building == 0) Wake(this);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (c as Object));

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>().Where(c => (c as Object)));
            for (var i = 0; i < gameObject.transform.childCount; i++)
                Collect(gameObject.transform.GetChild(i).gameObject, includeInactive, found);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node != null; node = node.parent)
                if (node.gameObject.activeInHierarchy && node.gameObject.GetComponent<T>() is T found && (found as Object)) return found;
            return default;
        }

        internal IEnumerable<Component> Components => components.ToArray();

        internal void RemoveComponent(Component component) => components.Remove(component);

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            for (var i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.OnDestroyObject();
            foreach (var component in components.ToArray()) if (!(component is Transform)) component.OnDestroyObject();
            transform.SetParent(null, true);
            transform.destroyed = true;
            all.Remove(this);
            base.OnDestroyObject();
        }

        // Awake runs once for each behaviour of an active object in the scene, as the engine does.
        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy || !gameObject.scene.IsValid()) return;
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
                if (behaviour && !behaviour.awake)
                {
                    behaviour.awake = true;
                    behaviour.Send("Awake");
                }
            for (var i = 0; i < gameObject.transform.childCount; i++) Wake(gameObject.transform.GetChild(i).gameObject);
        }

        // A deep copy of the hierarchy: components copied field by field, children in the same order.
        internal static GameObject CloneRoot(GameObject original, Transform parent, bool worldPositionStays, bool wake = true)
        {
            building++;
            GameObject copy;
            try { copy = CloneTree(original); }
            finally { building--; }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            if (wake) Wake(copy);
            return copy;
        }

        private static GameObject CloneTree(GameObject original)
        {
            var copy = new GameObject(original.name) { active = original.active, tag = original.tag };
            copy.components.Clear();
            copy.AddTransform(original.transform.CopyLocal());
            foreach (var component in original.components)
            {
                if (component is Transform || !component) continue;
                var clone = (Component)component.Copy();
                clone.gameObject = copy;
                clone.OnCopied();
                copy.components.Add(clone);
            }
            for (var i = 0; i < original.transform.childCount; i++)
                CloneTree(original.transform.GetChild(i).gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyObject()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object in this stub, whereas Unity
            // refuses to destroy a Transform and logs an error.
            if (this is Transform) { gameObject.OnDestroyObject(); return; }
            gameObject.RemoveComponent(this);
            base.OnDestroyObject();
            if (this is MonoBehaviour behaviour && behaviour.awake) behaviour.Send("OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal override void OnCopied() => awake = false;

        // Unity calls a behaviour's message methods by name, private ones included.
        internal bool Send(string message)
        {
            var type = GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return false;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Resources
    {
        /// <summary>
        /// This stub finds only game objects and their components; asking for Object itself gives
        /// only the components. Unity also returns other loaded objects of the type, such as
        /// materials, meshes and textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            typeof(T) == typeof(GameObject) ? GameObject.all.Cast<T>().ToArray()
                : GameObject.all.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info: Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error: Unity Log] " + message);
        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 pixels and can be set in this stub, whereas Unity's
        /// Screen.width and Screen.height are read-only and report the real display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        // Code runs only inside the frame loop here, which is play mode.
        public static bool isPlaying => true;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This stub always reports Vulkan, whereas Unity reports the graphics device actually in
        /// use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    // Stand-in only: the engine's player loop, for the host's part. One call runs one frame in the
    // engine's order: time advances, Update, LateUpdate, Camera.onPreCull for each camera, OnGUI.
    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Only these messages are sent in this stub. Unlike Unity's player loop, it sends no
            // Start, FixedUpdate or OnEnable.
            Send("Update");
            Send("LateUpdate");
            foreach (var camera in Camera.Enabled()) Camera.onPreCull?.Invoke(camera);
            GUI.drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            try { Send("OnGUI"); }
            finally { Event.current = null; }
        }

        // Runs the given seconds of frames.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (var elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += deltaTime) RunFrame(deltaTime);
        }

        private static void Send(string message)
        {
            var behaviours = GameObject.all.Where(g => g.scene.IsValid() && g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>())
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
            foreach (var behaviour in behaviours)
                if (behaviour && behaviour.awake && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Send(message);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
