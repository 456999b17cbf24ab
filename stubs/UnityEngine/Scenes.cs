// Stand-in for UnityEngine.SceneManagement: a Scene per loaded island, the scene that
// DontDestroyOnLoad keeps, and the moves between them. An object in no scene is a prefab.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Keeps a list of loaded scenes plus one fixed DontDestroyOnLoad scene with handle -1. A Scene
    /// is only a handle that is looked up in that list on every call, so it becomes invalid once
    /// its scene is unloaded.
    /// </summary>
    public struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        private SceneManager.Data Info => SceneManager.Get(handle);
        public bool IsValid() { return Info != null; }
        public bool isLoaded => Info != null && Info.Loaded;
        public string name => Info != null ? Info.Name : null;
        public int buildIndex => Info != null ? Info.BuildIndex : -1;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            foreach (Object o in Engine.Live(typeof(Transform), true))
            {
                Transform t = (Transform)o;
                if (t.parent == null && t.gameObject.SceneHandle == handle) list.Add(t.gameObject);
            }
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        internal sealed class Data
        {
            internal int Handle;
            internal string Name;
            internal int BuildIndex;
            internal bool Loaded = true;
        }

        private static readonly List<Data> _loaded = new List<Data>();
        private static readonly Data _keep = new Data { Handle = -1, Name = "DontDestroyOnLoad", BuildIndex = -1 };
        private static int _nextHandle = 1;
        internal static int ActiveHandle;
        internal static int DontDestroyScene => _keep.Handle;

        internal static Data Get(int handle)
        {
            if (handle == _keep.Handle) return _keep;
            foreach (Data d in _loaded)
                if (d.Handle == handle) return d;
            return null;
        }

        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) { return new Scene(_loaded[index].Handle); }
        public static Scene GetActiveScene() { return new Scene(ActiveHandle); }

        /// <summary>A loaded scene with a build index, as the game's scenes come in.</summary>
        internal static Scene Load(string name, int buildIndex)
        {
            var d = new Data { Handle = ++_nextHandle, Name = name, BuildIndex = buildIndex };
            _loaded.Add(d);
            if (ActiveHandle == 0) ActiveHandle = d.Handle;
            return new Scene(d.Handle);
        }

        /// <summary>Destroys every object in the scene and drops it from the loaded list.</summary>
        internal static void Unload(Scene scene)
        {
            foreach (GameObject go in scene.GetRootGameObjects()) Object.DestroyImmediate(go);
            _loaded.RemoveAll(d => d.Handle == scene.handle);
            if (ActiveHandle == scene.handle) ActiveHandle = _loaded.Count > 0 ? _loaded[0].Handle : 0;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // A child object or an invalid scene is silently ignored here, whereas Unity throws
            // for either.
            if (go == null || !scene.IsValid() || go.transform.parent != null) return;
            go.MoveToScene(scene.handle);
        }
    }
}
