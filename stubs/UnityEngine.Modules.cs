// Stands in for the game engine's scene manager, events and networking. One process plays server and client;
// nothing is sent over a network.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        readonly int handle;

        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public string name { get; }

        public bool IsValid() => handle != 0;

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object obj) => obj is Scene other && other == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int lastHandle = 1;
        static Scene active = new Scene(lastHandle, "title");
        // Where DontDestroyOnLoad puts the objects that outlive a scene.
        internal static readonly Scene kept = new Scene(-1, "DontDestroyOnLoad");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // Destroys the old scene's objects, makes the new one active and raises sceneLoaded.
        public static void LoadScene(string sceneName)
        {
            foreach (var root in GameObject.all.Where(go => go.scene == active && !go.transform.parent).ToList())
                Object.Destroy(root);
            active = new Scene(++lastHandle, sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        readonly List<Action<T>> listeners = new List<Action<T>>();

        public void AddListener(Action<T> call) => listeners.Add(call);

        public void Invoke(T arg)
        {
            foreach (var listener in listeners.ToList()) listener(arg);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Set by the host: true where this process is the server.
        public static bool active { get; set; }

        // There are no clients to send the object to.
        public static void Spawn(GameObject obj) { }
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public sealed class NetworkIdentity : Component { }
}
