// Stand-in for Unity's object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, Camera, Texture2D) and scenes (SceneManager): objects live in the Engine's lists
// until destroyed; a destroyed object compares equal to null, as in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object : Il2CppObjectBase
    {
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        internal bool destroyed;

        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }

        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            // Destruction is immediate and sends no OnDestroy, unlike Unity, which waits until the
            // end of the current frame and calls OnDestroy on the behaviours.
            o.destroyed = true;
            switch (o)
            {
                case GameObject go:
                    foreach (var c in go.components) c.destroyed = true;
                    go.components.Clear();
                    break;
                case Component c when c.gameObject is not null:
                    c.gameObject.components.Remove(c);
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) return;
            go.dontDestroyOnLoad = true;
            go.scene = "DontDestroyOnLoad";
        }

        // The first live object of that type on an active GameObject (the host finds scene objects with it).
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in Engine.Objects())
            {
                if (!go.activeSelf) continue;
                if (go is T found) return found;
                foreach (var c in go.components)
                    if (c is T t) return t;
            }
            return null;
        }

        // Unity's fake null: a destroyed object equals null; otherwise identity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;

        public GameObject(string name = "")
        {
            this.name = name;
            scene = SceneManager.GetActiveScene().name;
            Engine.Register(this);
        }

        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public Transform transform { get; } = new Transform();
        public string scene { get; internal set; }

        public T AddComponent<T>() where T : Component
        {
            // IL2CPP-injected classes are built through their (IntPtr) constructor.
            ConstructorInfo withPtr = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr) }, null);
            T c = withPtr != null
                ? (T)withPtr.Invoke(new object[] { NextPointer() })
                : (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Register(b);
            return c;
        }

        /// <summary>
        /// Transform is not a component here, so GetComponent&lt;Transform&gt; gives null, unlike
        /// Unity, which returns the object's transform.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (!c.destroyed && c is T t) return t;
            return default;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    // Only a position: nothing here uses rotation, scale or parenting.
    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    // An orthographic 2D camera: its position is the centre of the screen, pixelsPerUnit px a cell.
    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr ptr) : base(ptr) { }
        public float pixelsPerUnit = 32f;

        public static Camera main
        {
            get
            {
                string active = SceneManager.GetActiveScene().name;
                // This takes the first enabled camera on an active object of the active scene,
                // unlike Unity, which takes the first enabled camera tagged MainCamera.
                foreach (var go in Engine.Objects())
                {
                    if (!go.activeSelf || go.scene != active) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled) return cam;
                }
                return null;
            }
        }

        // Screen y grows upward here, as in Unity; z = 10: every point of the map plane is in front.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 centre = transform.position;
            return new Vector3(Screen.width / 2f + (world.x - centre.x) * pixelsPerUnit,
                Screen.height / 2f + (world.y - centre.y) * pixelsPerUnit, 10f);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive");
            this.width = width;
            this.height = height;
        }

        public void SetPixels(Color[] colors)
        {
            // The colours are only checked, never stored, unlike Unity, which keeps them for Apply
            // to upload.
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException($"SetPixels needs {width * height} colours");
        }

        // Nothing to upload: there is no GPU here.
        public void Apply(bool updateMipmaps = true) { }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                // No pixels are kept here, so white is only its name.
                if (_white == null) _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                return _white;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static string _active = "";

        public static Scene GetActiveScene() => new Scene { name = _active };

        // Immediate, unlike Unity's next-frame load: the old scene's objects go at once.
        public static void LoadScene(string name)
        {
            foreach (var go in Engine.Objects())
                if (!go.dontDestroyOnLoad) Object.Destroy(go);
            _active = name ?? "";
        }
    }
}
