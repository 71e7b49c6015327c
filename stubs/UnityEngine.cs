// Stand-in for the Unity engine's core types (UnityEngine), which can't be had here: only the
// members that the plug-in and the host program call, with the engine's object lifetime rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }

        internal static IEnumerable<T> LiveObjects<T>() => Live.OfType<T>();

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : !(b is null || b._destroyed) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This destroys at once here, where Unity waits until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.OnDestroyed();
        }

        // No scene is ever unloaded here, so every object already lives across scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
            Live.Remove(this);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        /// <summary>
        /// This is true whenever the object isn't destroyed, since there is no SetActive here.
        /// </summary>
        public bool activeInHierarchy => this != null;

        public Scene scene => new Scene();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake runs on adding; Unity also runs OnEnable at that point and Start before the
        /// component's first Update.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            if (component is MonoBehaviour) Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>Runs the named method, private ones too, on each live MonoBehaviour.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var behaviour in _components.OfType<MonoBehaviour>().ToList())
                if (behaviour != null) Invoke(behaviour, methodName);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal static void Invoke(object target, string methodName) =>
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var component in _components) component.OnDestroyed();
            foreach (var child in transform.Children.ToList()) child.gameObject.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public new string name => gameObject.name;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            GameObject.Invoke(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored, since these transforms hold no position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public static class Resources
    {
        private static Font _arial;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects<T>().ToArray();

        // Loaded again when a new game has unloaded every object.
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            path == "Arial.ttf" ? (_arial != null ? _arial : _arial = new Font("Arial")) as T : throw new ArgumentException("No built-in resource " + path);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty list throws here, while Unity's Mathf.Min returns 0.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Sqrt(float f) => MathF.Sqrt(f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            xMin = x;
            yMin = y;
            this.width = width;
            this.height = height;
        }

        public float xMin { get; }
        public float yMin { get; }
        public float width { get; }
        public float height { get; }
        public float xMax => xMin + width;
        public float yMax => yMin + height;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum HorizontalWrapMode
    {
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        // Every object here lives in the one loaded scene.
        public bool IsValid() => true;
    }
}
