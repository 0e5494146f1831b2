// Stand-in for the Unity engine's scenes and scene utilities (UnityEngine.SceneManagement). Scenes are not files: the game stand-in
// registers each one, in build order, with SceneManager.Register(string name, Action build), a function that creates
// its objects. LoadScene/LoadSceneAsync/UnloadSceneAsync take effect at the start of the next frame (PlayerLoop.RunFrame).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = ++nextHandle;
        internal readonly string name;
        internal readonly int buildIndex;
        internal bool loaded;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
    }

    public partial struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        internal SceneData Data => data;
        public int handle => data?.handle ?? 0;
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => data != null && data.loaded;
        public GameObject[] GetRootGameObjects()
        {
            if (!isLoaded) throw new ArgumentException("The scene is not loaded.");
            return data.roots.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public override string ToString() => name;
    }

    public static partial class SceneManager
    {
        static readonly List<(string name, Action build)> buildScenes = new List<(string, Action)>();
        internal static readonly List<SceneData> loaded = new List<SceneData>();
        static readonly List<Action> pending = new List<Action>();
        static SceneData active, loading;
        internal static readonly SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad", -1) { loaded = true };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        // Adds a scene to the build list; its build index is its place in the list. build creates its objects.
        public static void Register(string name, Action build) => buildScenes.Add((name, build));

        public static int sceneCountInBuildSettings => buildScenes.Count;
        // The engine's scene path form; "" past the build list, as the engine answers.
        internal static string ScenePath(int buildIndex) =>
            buildIndex >= 0 && buildIndex < buildScenes.Count ? "Assets/Scenes/" + buildScenes[buildIndex].name + ".unity" : "";
        public static Scene GetActiveScene() => new Scene(ActiveData());
        static SceneData ActiveData()
        {
            if (active == null || !active.loaded)
            {
                active = loaded.FirstOrDefault();
                if (active == null) { active = new SceneData("", -1) { loaded = true }; loaded.Add(active); }
            }
            return active;
        }

        // The scene new root objects go to: the one being built, else the active one.
        internal static SceneData TargetScene => loading ?? ActiveData();

        internal static void Move(GameObject go, SceneData scene)
        {
            Transform t = go.transform;
            if (t.parent != null) return;
            go.sceneData?.roots.Remove(go);
            go.sceneData = scene;
            scene.roots.Add(go);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (!scene.isLoaded) throw new ArgumentException("Scene is not loaded");
            Move(go, scene.Data);
        }

        /// <summary>
        /// Only the bare scene name is matched here. Unity's LoadScene also accepts a scene's path.
        /// </summary>
        static int IndexOf(string sceneName) => buildScenes.FindIndex(s => s.name == sceneName);

        public static void LoadScene(string sceneName) => Queue(IndexOf(sceneName), LoadSceneMode.Single, sceneName);
        public static void LoadScene(int sceneBuildIndex) => Queue(sceneBuildIndex, LoadSceneMode.Single, "#" + sceneBuildIndex);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, mode, "#" + sceneBuildIndex);

        static AsyncOperation Queue(int index, LoadSceneMode mode, string asked)
        {
            if (index < 0 || index >= buildScenes.Count)
            {
                Debug.LogError($"Scene '{asked}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            pending.Add(() => Load(index, mode));
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || scene.Data == DontDestroyScene || loaded.Count < 2) return null;
            pending.Add(() => Unload(scene.Data));
            return new AsyncOperation();
        }

        internal static void RunPending()
        {
            while (pending.Count > 0)
            {
                Action run = pending[0];
                pending.RemoveAt(0);
                run();
            }
        }

        static void Load(int index, LoadSceneMode mode)
        {
            SceneData old = active;
            if (mode == LoadSceneMode.Single)
                foreach (SceneData s in loaded.ToArray()) Unload(s);
            SceneData scene = new SceneData(buildScenes[index].name, index) { loaded = true };
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single) active = scene;
            loading = scene;
            try { buildScenes[index].build(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { loading = null; }
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(new Scene(old), new Scene(scene));
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        static void Unload(SceneData s)
        {
            if (!s.loaded) return;
            foreach (GameObject root in s.roots.ToArray()) Object.DestroyImmediate(root);
            s.loaded = false;
            loaded.Remove(s);
            if (active == s) active = null;
            sceneUnloaded?.Invoke(new Scene(s));
        }

        internal static void UnloadEverything()
        {
            pending.Clear();
            foreach (SceneData s in loaded.ToArray()) Unload(s);
            foreach (GameObject root in DontDestroyScene.roots.ToArray()) Object.DestroyImmediate(root);
            active = null;
        }
    }

    public static partial class SceneUtility
    {
        /// <summary>
        /// The path is built from the registered name under a fixed Assets/Scenes folder. Unity
        /// returns each scene's real project path, wherever the asset lies.
        /// </summary>
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.ScenePath(buildIndex);
    }
}
