// Stand-in for the Unity engine's core module: objects that can be destroyed and then compare
// equal to null, game objects with components, transforms with parents and children, textures
// that hold their pixels, and Engine.Step, the frame step that advances Time and runs Update on
// every live behaviour. Everything lies flat on one screen: a RectTransform's position is the sum
// of its anchoredPosition and its parents'.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object() => Live.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destruction happens at once, with children and components destroyed and the game object
        /// detached from its parent, while Unity delays destruction to the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj._destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component component in go.components) Destroy(component);
            }
        }

        private static bool Alive(Object obj) => obj is not null && !obj._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            // A new game object gets a RectTransform here, while in Unity new GameObject(name)
            // gets a plain Transform.
            AddComponent<RectTransform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component
        {
            if (transform is T own) return own;
            ConstructorInfo injected = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            if (injected != null && !ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T)))
                throw new InvalidOperationException(typeof(T).FullName + " is not registered in Il2Cpp");
            T component = (T)(injected?.Invoke(new object[] { IL2CPP.NewObject() }) ?? Activator.CreateInstance(typeof(T)));
            component.gameObject = this;
            components.Add(component);
            if (component is Transform t) transform = t;
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return null;
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>
        /// Inactive game objects are searched too, unlike Unity's GetComponentInParent&lt;T&gt;(),
        /// which without includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        /// <summary>
        /// worldPositionStays is ignored: the anchoredPosition is kept, so the position moves with
        /// the new parent, while Unity by default keeps the world position.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        /// <summary>
        /// A flat Vector2 sum of anchoredPositions that ignores anchors, pivot, size and scale,
        /// while Unity's Transform.position is a Vector3 world position that all of these shape.
        /// Example: a child at (10, -40) under a root at (200, 300) lies at (210, 260).
        /// </summary>
        public Vector2 position => (parent == null ? Vector2.zero : parent.position) + ((this as RectTransform)?.anchoredPosition ?? Vector2.zero);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class Camera : Behaviour { }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    // Rows run from the bottom up, as in Unity.
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
        public Il2CppStructArray<Color> GetPixels() => pixels.ToArray();

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        // There is no GPU copy to upload.
        public void Apply() { }

        // Copies a block of the active render texture to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Every call makes a new texture and ignores depthBuffer, format and readWrite, while
        /// Unity pools temporary render textures and uses these arguments.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Nearest-pixel copy, scaled to the destination's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] =
                        source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class RectTransformUtility
    {
        // The rectangle at the transform's screen position, sized by sizeDelta around its pivot.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // cam and localScale are ignored, while Unity maps the point through the camera for a
            // camera-space canvas and through the transform's scale and rotation. Example: pivot
            // (0.5, 0.5) and size 100 by 40 at (210, 260) cover x 160 to 260 and y 240 to 280.
            Vector2 min = rect.position - new Vector2(rect.pivot.x * rect.sizeDelta.x, rect.pivot.y * rect.sizeDelta.y);
            return screenPoint.x >= min.x && screenPoint.x <= min.x + rect.sizeDelta.x
                && screenPoint.y >= min.y && screenPoint.y <= min.y + rect.sizeDelta.y;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
        }
    }

    // The player loop: one call is one frame. Input pressed before the call counts in that frame.
    public static class Engine
    {
        // Called after the behaviours' Update, as a mod loader's update hook is.
        public static event Action Updating;

        public static void Step(float seconds = 1f / 60f)
        {
            // Only Update runs, found by reflection; Awake, Start, OnEnable and LateUpdate are
            // never called here, unlike Unity.
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
                if (behaviour.isActiveAndEnabled)
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
            Updating?.Invoke();
            Time.Advance(seconds);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => Math.Min(max, Math.Max(min, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return Lerp(from, to, t * t * (3f - 2f * t));
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
}
