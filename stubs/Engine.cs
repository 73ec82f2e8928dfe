// Stand-in for the Unity engine's objects (UnityEngine): objects and their lifetime, game objects,
// components, transforms, the frames that run them and their coroutines, resources and asset
// bundles. No renderer and no physics: it keeps state and does the little the plugin relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, in the order made; Destroy takes it out.
        internal static readonly List<Object> All = new();
        internal bool destroyed;

        public Object() => All.Add(this);

        public virtual string name { get; set; }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // A destroyed object equals null and is false, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction happens at once here, and it reaches the children in the same call, while
        /// Unity delays it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj))
                return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            All.Remove(this);
        }

        /// <summary>
        /// Only components are gathered, so asking for GameObject finds nothing here, while Unity's
        /// FindObjectsOfType returns the active game objects.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // Components of active objects in loaded scenes.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            SceneManager.Loaded().SelectMany(s => s.GetRootGameObjects())
                .SelectMany(r => r.GetComponentsInChildren<Component>(false)).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        // Also inactive objects, prefabs and ScriptableObjects.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // The game's tags; any other throws, as an undefined tag does in Unity.
        static readonly string[] Tags = { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player",
            "GameController", "AINode", "OutsideAINode", "Enemy", "PhysicsProp", "InteractTrigger", "Grass", "Gravel",
            "Concrete", "Wood", "Metal", "Carpet", "Rock", "Snow", "Catwalk", "Aluminum", "Puddle", "PoweredLight" };

        internal readonly List<Component> components = new();
        internal Scene.Data scene;
        string tagName = "Untagged";

        // A new object is a root of the active scene.
        public GameObject(string name) : this(name, SceneManager.GetActiveScene().data) { }

        internal GameObject(string name, Scene.Data inScene)
        {
            this.name = name;
            scene = inScene;
            scene?.roots.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        // An asset, as a bundle gives it: in no scene.
        internal static GameObject Asset(string name) => new(name, null);

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public string tag
        {
            get => tagName;
            set => tagName = Tags.Contains(value) ? value : throw new UnityException($"Tag: {value} is not defined.");
        }

        /// <summary>
        /// Nothing is told of the change here, while Unity runs OnEnable or OnDisable on the
        /// object's components and stops their coroutines when it deactivates.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string value) => tagName == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Runs the component's Awake, as Unity does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even on an inactive object here, and OnEnable never does, while Unity
            // waits until the object is active and then runs both.
            Frames.Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Self first, then the children depth-first; inactive ones only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy)
                    return;
                found.AddRange(go.components.OfType<T>());
                foreach (Transform child in go.transform.children.ToList())
                    Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && (found is not Object o || Alive(o)))
                    return found;
            return default;
        }

        // With a renderer and a collider, as Unity makes it.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every shape gets a BoxCollider here and no MeshFilter, while Unity gives a sphere a
            // SphereCollider, a capsule or cylinder a CapsuleCollider and a plane or quad a
            // MeshCollider.
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.CompareTag(tag)).ToArray();

        // Takes its components and children with it.
        internal override void OnDestroyed()
        {
            Transform own = transform;
            foreach (Transform child in own.children.ToList())
                Destroy(child.gameObject);
            own.parent?.children.Remove(own);
            // Components are taken out without any OnDestroy being called, while Unity calls
            // OnDestroy on each of them.
            foreach (Component c in components.ToList())
                c.OnDestroyed();
            scene?.roots.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Runs to the first yield at once; the frames resume it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object here, while Unity refuses to start a
            // coroutine on one.
            var coroutine = new Coroutine(this, routine);
            Frames.Coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new();
        readonly MonoBehaviour owner;
        float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // It ends with its MonoBehaviour's object.
        internal bool Done => stack.Count == 0 || !Object.Alive(owner) || !Object.Alive(owner.gameObject);
        internal bool Due => Time.time >= resumeAt;

        internal void Advance()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                // A nested routine runs to its end first.
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                // A null or other yield sets the resume time to now, so a coroutine started from
                // Start or Update resumes again within that same Step, where Unity waits for the
                // next frame.
                resumeAt = top.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
                return;
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        internal static bool quit;
        public static void Quit() => quit = true;
    }

    /// <summary>
    /// The host's call that plays one frame: time moves on, each component of an active object in
    /// a loaded scene has Start once and then Update (both found by reflection, as Unity finds
    /// them), and coroutines resume. False once Application.Quit has ended the frames.
    /// </summary>
    public static class Frames
    {
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        public static bool Step(float deltaTime)
        {
            if (Application.quit)
                return false;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started && b.enabled))
            {
                b.started = true;
                Invoke(b, "Start");
            }
            foreach (MonoBehaviour b in behaviours.Where(b => b.started && b.enabled && Object.Alive(b)))
                Invoke(b, "Update");
            foreach (Coroutine c in Coroutines.ToList())
                if (!c.Done && c.Due)
                    c.Advance();
            Coroutines.RemoveAll(c => c.Done);
            return !Application.quit;
        }

        internal static void Invoke(Component target, string method)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo found))
            {
                for (Type t = type; found == null && t != null; t = t.BaseType)
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = found;
            }
            try { found?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    /// <summary>
    /// The game's bundles are art, here blank placeholders: a text file with one asset name a line.
    /// A listed name gives a blank asset of that type, the same one each time.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> Opened = new();
        readonly Dictionary<(string, Type), Object> assets = new();
        HashSet<string> names;

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            // Opening the same file again gives the bundle already open, while Unity returns null
            // with an error for a bundle that is already loaded.
            if (Opened.TryGetValue(full, out AssetBundle bundle))
                return bundle;
            string[] lines;
            try { lines = File.ReadAllLines(full); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            bundle = new AssetBundle { name = Path.GetFileName(full), names = new HashSet<string>(lines.Select(l => l.Trim())) };
            Opened[full] = bundle;
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!names.Contains(name))
                return null;
            if (!assets.TryGetValue((name, typeof(T)), out Object asset))
            {
                asset = typeof(T) == typeof(GameObject) ? GameObject.Asset(name) : (Object)Activator.CreateInstance(typeof(T), true);
                asset.name = name;
                assets[(name, typeof(T))] = asset;
            }
            return (T)asset;
        }
    }

    public static class LayerMask
    {
        // The game's layers by number; -1 for any other name.
        static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI",
            "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers",
            "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll",
            "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects",
            "PlacementBlocker", "Railing", "DecalStickableSurface", "Vehicle" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public static class Random
    {
        static readonly System.Random Rng = new();

        public static float value => (float)Rng.NextDouble();
        // Both ends included.
        public static float Range(float min, float max) => min + (max - min) * (float)(Rng.Next(0, (1 << 24) + 1) / (double)(1 << 24));
        // The maximum left out.
        public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
    }

    // No renderer: a screenshot writes nothing.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    public sealed class Sprite : Object { }

    public class Camera : Behaviour { }

    public class Animator : Behaviour { }
}
