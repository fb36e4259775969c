// Stands in for the game engine's core types: objects, components, the hierarchy and math. A plain stand-in
// for the members the plug-in uses: nothing is drawn or simulated. The frame loop is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // False for null and for an object that has been destroyed.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Copy(original, null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            // Awake runs here on every behaviour of the copy, inactive ones too, while Unity wakes
            // only those on active objects.
            return Engine.Wake(copy);
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = Copy(original, parent);
            if (worldPositionStays) copy.transform.position = original.transform.position;
            return Engine.Wake(copy);
        }

        // Copies the hierarchy with its components; a reference to an object inside it points at the copy,
        // and an event starts with no listeners.
        static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            foreach (var go in original.Hierarchy(true).ToList())
            {
                var twin = (GameObject)go.MemberwiseClone();
                twin.components = go.components.Select(c => (Component)(map[c] = (Object)c.MemberwiseClone())).ToList();
                map[go] = twin;
                GameObject.all.Add(twin);
            }

            foreach (var twin in map.Values.OfType<Component>())
            {
                for (var type = twin.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                                                         | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(twin) is Object o && map.TryGetValue(o, out var mapped))
                            field.SetValue(twin, mapped);
                        else if (field.FieldType.IsGenericType
                                 && field.FieldType.GetGenericTypeDefinition() == typeof(UnityEvent<>))
                            field.SetValue(twin, Activator.CreateInstance(field.FieldType));
                    }
                }
            }

            var root = (GameObject)map[original];
            root.name += "(Clone)";
            root.ownScene = SceneManager.GetActiveScene();
            root.transform.parent = parent;
            return root;
        }

        /// <summary>
        /// Destruction happens at once in this stub; Unity defers it to the end of the frame, so
        /// there the object still tests true until then.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            foreach (var child in obj.transform.Children().ToList()) Destroy(child.gameObject);
            if (obj.live)
            {
                foreach (var behaviour in obj.components.OfType<MonoBehaviour>()) Engine.Call(behaviour, "OnDestroy");
            }
            obj.destroyed = true;
            foreach (var component in obj.components) component.destroyed = true;
            GameObject.all.Remove(obj);
        }

        /// <summary>
        /// On a child this has no effect, as scene follows the parent; Unity too works only on root
        /// objects and logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(GameObject target) => target.ownScene = SceneManager.kept;
    }

    public sealed class GameObject : Object
    {
        // Every object that is not destroyed, scene objects and prefabs alike, in the order made.
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal Scene ownScene = SceneManager.GetActiveScene();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            AddComponent<Transform>();
        }

        // An object in no scene: it never wakes or updates.
        internal static GameObject Prefab(string name) => new GameObject(name) { ownScene = default };

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; private set; } = true;
        public Scene scene => transform.parent ? transform.parent.gameObject.scene : ownScene;
        internal bool live => scene == SceneManager.GetActiveScene() || scene == SceneManager.kept;
        internal bool activeInHierarchy =>
            activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake comes even on an inactive object here, and no OnEnable follows, while Unity
            // waits for the object to be active.
            if (live && component is MonoBehaviour behaviour) Engine.Call(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy(includeInactive).SelectMany(go => go.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) yield break;
            yield return this;
            foreach (var child in transform.Children())
                foreach (var go in child.gameObject.Hierarchy(includeInactive)) yield return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get; internal set; }

        // Rotation and scale of the parents are left out: nothing here needs them.
        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent = newParent;
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Only direct children match, by whole name; Unity's Transform.Find also follows a path
        /// such as "a/b" through nested children.
        /// </summary>
        public Transform Find(string childName) => Children().FirstOrDefault(t => t.name == childName);

        internal IEnumerable<Transform> Children() =>
            GameObject.all.Select(go => go.transform).Where(t => t.parent == this);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class SphereCollider : Collider
    {
        public bool isTrigger;
        public float radius;
    }

    public enum LightType { Point }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float range;
        public float intensity;
        public Color color;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Material : Object
    {
        public Shader shader;
    }

    public sealed class Shader : Object
    {
        public bool isSupported = true;
    }

    public enum ParticleSystemScalingMode { Hierarchy }

    public sealed class ParticleSystem : Component
    {
        bool loop;
        ParticleSystemScalingMode scalingMode;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        // Writes through to its system, so a copy taken from `main` changes the system.
        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            public bool loop { get => system.loop; set => system.loop = value; }
            public ParticleSystemScalingMode scalingMode
            {
                get => system.scalingMode;
                set => system.scalingMode = value;
            }
        }

        // No particles are simulated, so there are none to clear.
        public void Clear(bool withChildren) { }

        public void Play(bool withChildren)
        {
            foreach (var system in withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                system.isPlaying = true;
        }
    }

    public static class Resources
    {
        // Every live or prefab object of the type, active or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.all.SelectMany(go => go.components.Cast<Object>().Prepend(go)).OfType<T>().ToArray();
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components here (1 / 0 is infinity, times 0), whereas Unity
        /// returns the zero vector below a magnitude of 1e-5.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }
    }

    public static class Mathf
    {
        /// <summary>
        /// The tolerance here is at least 1e-6, so 0 and 5e-7 count as equal; Unity's tolerance
        /// scales with the values down to eight times Mathf.Epsilon, so it says they differ.
        /// </summary>
        public static bool Approximately(float a, float b) =>
            Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => source.Next(minInclusive, maxExclusive);
        /// <summary>
        /// Values stay below 1 here, as NextDouble does, while Unity's value can also be 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }
}
