// Stand-in for Unity's UnityEngine.SceneManagement (SceneManager, Scene): scenes are code the player registers with Engine.RegisterScene (written from the scripts' calls and Unity's public docs).
using System;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name, int buildIndex) { this.handle = handle; this.name = name; this.buildIndex = buildIndex; }
        public int handle { get; }
        public string name { get; }
        public int buildIndex { get; }
        public bool isLoaded => handle != 0 && (handle == SceneManager.GetActiveScene().handle || handle == SceneManager.DontDestroyScene.handle);
        public bool IsValid() => handle != 0;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyScene = new(-1, "DontDestroyOnLoad", -1);
        internal static Scene Active;

        public static Scene GetActiveScene() => Active;
        // As in Unity, the load happens at the start of the next frame: objects not marked DontDestroyOnLoad go, the scene is built again.
        public static void LoadScene(int sceneBuildIndex) => Engine.RequestScene(sceneBuildIndex, sceneBuildIndex.ToString());
        public static void LoadScene(string sceneName) => Engine.RequestScene(Engine.SceneIndex(sceneName), sceneName);
    }
}
