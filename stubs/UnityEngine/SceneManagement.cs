// Stand-in for UnityEngine.SceneManagement, used only to build and run this repo here.
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        static int next;
        internal readonly string name; internal readonly int handle = ++next; internal bool loaded = true;
        internal SceneData(string name) { this.name = name; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public int handle => data?.handle ?? 0;
        public bool isLoaded => data != null && data.loaded;
        public bool IsValid() => isLoaded;
        // The live root objects of this scene, in creation order.
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return d == null ? Array.Empty<GameObject>() : GameObject.live.Where(g => !g.destroyed && g.transform.parentT is null && g.sceneData == d).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal static SceneData Active = new("Start"), Persistent = new("DontDestroyOnLoad");
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new(Active);
        // Loads at once: destroys the active scene's objects (not those kept by DontDestroyOnLoad), makes a new
        // empty active scene with this name, then raises activeSceneChanged(previous, next).
        public static void LoadScene(string sceneName)
        {
            var previous = Active;
            foreach (var g in new Scene(previous).GetRootGameObjects()) Object.DestroyImmediate(g);
            previous.loaded = false; Active = new SceneData(sceneName);
            activeSceneChanged?.Invoke(new Scene(previous), new Scene(Active));
        }
        internal static void ResetScenes() { Active.loaded = false; Active = new SceneData("Start"); Persistent = new SceneData("DontDestroyOnLoad"); }
    }
}
