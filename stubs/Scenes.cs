// Stand-in for the Unity engine's scenes, events and navigation (UnityEngine.SceneManagement,
// UnityEngine.Events, UnityEngine.AI). Scenes hold root objects and load and unload on the host's
// word; there is no baked NavMesh, so navigation finds nothing.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal sealed class Data
        {
            internal string name;
            internal bool loaded;
            internal readonly List<GameObject> roots = new();
        }

        internal readonly Data data;

        internal Scene(Data data) => this.data = data;

        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;

        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.ToArray();
    }

    public static class SceneManager
    {
        // The first scene is loaded from the start, as the game's first scene is.
        static readonly List<Scene.Data> Scenes = new() { new Scene.Data { name = "SampleSceneRelay", loaded = true } };
        static Scene.Data active = Scenes[0];

        internal static IEnumerable<Scene> Loaded() => Scenes.Where(s => s.loaded).Select(s => new Scene(s)).ToList();

        public static Scene GetActiveScene() => new(active);

        /// <summary>
        /// The scene of that name; where none is known, a new one not yet loaded, into which the
        /// host can lay objects before loading it, as the moon's scene bundle would.
        /// </summary>
        public static Scene GetSceneByName(string name)
        {
            Scene.Data found = Scenes.FirstOrDefault(s => s.name == name);
            if (found == null)
                Scenes.Add(found = new Scene.Data { name = name });
            return new Scene(found);
        }

        // Loading makes the scene active and tells the engine's own hook.
        public static Scene LoadScene(string name)
        {
            Scene scene = GetSceneByName(name);
            scene.data.loaded = true;
            active = scene.data;
            Internal_SceneLoaded(scene, LoadSceneMode.Additive);
            return scene;
        }

        // Unloading destroys the scene's objects; the first scene is active again.
        public static void UnloadScene(string name)
        {
            Scene.Data scene = Scenes.FirstOrDefault(s => s.name == name && s.loaded);
            if (scene == null)
                return;
            foreach (GameObject root in scene.roots.ToList())
                Object.Destroy(root);
            scene.loaded = false;
            Scenes.Remove(scene);
            if (active == scene)
                active = Scenes[0];
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            go.scene?.roots.Remove(go);
            go.scene = scene.data;
            scene.data.roots.Add(go);
        }

        // Where Unity tells its sceneLoaded listeners; kept out of line so a patch always reaches it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Internal_SceneLoaded(Scene scene, LoadSceneMode mode) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToList())
                call(arg0);
        }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    // No NavMesh is baked here, so nothing is found and no path is made.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => false;
    }
}
