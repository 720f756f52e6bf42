// Stand-in for Unity (UnityEngine, UnityEngine.UI), TextMeshPro (TMPro) and the platform layer Splatform: only the members
// that the plug-in and the start call, kept plain. Nothing is drawn; the start advances Time and sends each frame's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        /// <summary>
        /// As in Unity, a destroyed object counts as false, like null.
        /// </summary>
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        /// <summary>
        /// Destroying a GameObject sends OnDestroy to its components and destroys them with it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go) { go.SendMessage("OnDestroy"); foreach (Component c in go.components) c.destroyed = true; }
            o.destroyed = true;
        }
    }
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public Transform transform => GetComponent<Transform>();
        /// <summary>
        /// As in Unity, the new component's Awake runs at once.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() { T c = new T { gameObject = this }; components.Add(c); Call(c, "Awake"); return c; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Calls the named method, public or not, on every component that has it.
        /// </summary>
        public void SendMessage(string method) { foreach (Component c in components.ToArray()) Call(c, method); }
        private static void Call(Component c, string method) => c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }
    public class MonoBehaviour : Component { }
    public class Transform : Component { public Vector3 position; public Vector3 localScale = Vector3.one; }
    public sealed class RectTransform : Transform { }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public static class Mathf { public static int RoundToInt(float f) => (int)Math.Round(f); }
    public static class Time { public static float unscaledTime { get; set; } }
}
namespace UnityEngine.UI { public sealed class Image : MonoBehaviour { public Color color = new Color(1f, 1f, 1f, 1f); } }
namespace TMPro { public class TMP_Text : UnityEngine.MonoBehaviour { public UnityEngine.Color color = new UnityEngine.Color(1f, 1f, 1f, 1f); } }
namespace Splatform { public struct PlatformUserID { } }
