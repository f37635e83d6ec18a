// Stand-in for the Unity engine (and TextMeshPro): game objects with components and a transform
// hierarchy in memory, input and time set by the host, and GUI labels remembered for the frame.
// No rendering: a renderer only carries its settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private bool _destroyed;
        internal virtual bool Destroyed => _destroyed;

        public int GetInstanceID() => (int)Pointer;

        // Destroying a game object destroys its children and takes it out of its parent.
        public static void Destroy(Object o)
        {
            // Destruction happens at once here, children first; Unity defers it to the end of the
            // current frame.
            if (o is GameObject go)
            {
                while (go.transform.childCount > 0) Destroy(go.transform.GetChild(0).gameObject);
                go.transform.SetParent(null);
            }
            o._destroyed = true;
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public enum PrimitiveType { Cube }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public string name;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        /// <summary>
        /// includeInactive is ignored and inactive children are always searched; Unity skips them
        /// when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            _components.OfType<T>().Concat(Enumerable.Range(0, transform.childCount)
                .SelectMany(i => transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>
        /// Destroying a component alone has no effect here, since it counts as destroyed only with
        /// its game object; Unity removes that component.
        /// </summary>
        internal override bool Destroyed => gameObject.Destroyed;

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class MonoBehaviour : Component { }

    // Keeps world positions; moving a transform moves its children with it.
    public class Transform : Component
    {
        private readonly List<Transform> _children = new();
        private Vector3 _position;
        /// <summary>
        /// Setting rotation does not turn the children, unlike Unity, where child transforms follow
        /// the parent's rotation.
        /// </summary>
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new(1f, 1f, 1f);

        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 position
        {
            get => _position;
            set { Vector3 by = value - _position; _position = value; foreach (var c in _children) c.position += by; }
        }
        public Vector3 up => rotation.up;
        public Vector3 forward => rotation.forward;

        /// <summary>
        /// worldPositionStays is ignored and the world position always stays; in Unity, false keeps
        /// the local position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    // A rotation kept as the forward and up directions it turns to.
    public struct Quaternion
    {
        public Vector3 forward, up;
        public static readonly Quaternion identity = LookRotation(new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f));
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => new() { forward = forward, up = upwards };
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => System.Math.Min(a, b);
        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
        public static float Clamp01(float f) => System.Math.Clamp(f, 0f, 1f);
    }

    public static class Time
    {
        public static float unscaledTime, unscaledDeltaTime;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Return, Escape, Space, LeftAlt, Mouse0
    }

    // The keys held now and those that went down this frame, both set by the host.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new(), Down = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public class Camera : Component { public static Camera main; }
    public class Renderer : Component { public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On; }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }  // nothing is drawn
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public static class GUI
    {
        public static readonly List<string> Drawn = new();  // this frame's labels; the host clears it
        public static void Label(Rect position, string text) => Drawn.Add(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.UI
{
    public class GridLayoutGroup : Component { public int constraintCount; }
}

namespace Il2CppTMPro
{
    /// <summary>
    /// A plain object holding only text here; in TextMeshPro it is a UI component on a game object.
    /// </summary>
    public class TextMeshProUGUI { public string text; }
}
