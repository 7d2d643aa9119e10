// Stand-in for the Unity engine (UnityEngine), not the real thing: only the members the plugin and
// its host call, each doing its small work in plain C#. The host sets the time, presses keys and
// places objects; Physics finds colliders by distance and layer.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // Objects are destroyed at once, not at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (Component c in go.components) c.destroyed = true;
            }
        }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        // Reading a destroyed component's object throws, as the engine's MissingReferenceException.
        public GameObject gameObject
        {
            get => destroyed ? throw new InvalidOperationException($"The object of type {GetType().Name} has been destroyed but you are still trying to access it.") : _gameObject;
            internal set => _gameObject = value;
        }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components)
            {
                if (c is T t) return t;
            }
            return null;
        }

        // Runs the new component's Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this, name = name };
            components.Add(c);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public class Rigidbody : Component { }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (GameObject go in GameObject.Live)
            {
                if (count >= results.Length) break;
                Collider col = go.GetComponent<Collider>();
                if (col != null && (layerMask & (1 << go.layer)) != 0 && Vector3.Distance(go.transform.position, position) <= radius)
                {
                    results[count++] = col;
                }
            }
            return count;
        }
    }

    public static class LayerMask
    {
        // The project's layer names; a name not yet known gets the next free layer.
        private static readonly List<string> Layers = new List<string> { "Default" };

        public static int NameToLayer(string layerName)
        {
            if (!Layers.Contains(layerName)) Layers.Add(layerName);
            return Layers.IndexOf(layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        // The host adds a key for the frame it goes down in and clears it after.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }
}
