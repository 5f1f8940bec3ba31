// Stand-in for the game engine (UnityEngine): not the engine, only the members that the plug-in,
// the start and the tests call. The object hierarchy does its real work; rendering is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static implicit operator bool(Object value) { return (object)value != null && !value.destroyed; }
        public static bool operator ==(Object a, Object b) { return !a && !b || ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return this == other as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Copies fields shallowly, so the copy shares arrays and nested serializable objects, such
        /// as a recipe's requirements, with the original; Unity copies serialized fields by value.
        /// </summary>
        public static T Instantiate<T>(T original) where T : ScriptableObject
        {
            T copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Deep-copies the object with its children and components under parent. The local pose is
        // kept either way; the plug-in passes false.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Clone(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.Wake();
            return copy;
        }

        private static GameObject Clone(GameObject original)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components.Where(x => !(x is Transform)))
            {
                // Each component is cloned shallowly: the copy shares nested serializable objects
                // such as an ItemData with the original, and references into the copied hierarchy
                // still point at the original objects, whereas Unity gives the copy its own data
                // and remaps those references to the copy.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                MonoBehaviour behaviour = clone as MonoBehaviour;
                if (behaviour != null) behaviour.awake = false;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform) Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            Component component = obj as Component;
            if (gameObject != null) gameObject.transform.SetParent(null, false);
            // Unlike Unity, which refuses to destroy a Transform and calls OnDestroy, this removes
            // any component given and runs nothing.
            if (component != null) component.gameObject.components.Remove(component);
            obj.MarkDestroyed();
        }

        internal virtual void MarkDestroyed() { destroyed = true; }

        // There are no scenes to unload here, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            // Only Awake runs here; Unity also calls OnEnable and OnDisable, while deactivating in
            // this stub only clears activeSelf.
            activeSelf = value;
            Wake();
        }

        // Calls Awake on every component not yet woken, when the object is active in the hierarchy.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.Wake();
            foreach (Transform child in transform.Cast<Transform>().ToArray()) child.gameObject.Wake();
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            if (activeInHierarchy) (component as MonoBehaviour)?.Wake();
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        // Depth-first: the object, then each child in order.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            foreach (Component component in components) component.MarkDestroyed();
            foreach (Transform child in transform) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        // Awake is private in the scripts, so it is found by reflection, once for each component.
        internal void Wake()
        {
            if (awake) return;
            awake = true;
            MethodInfo method = GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(this, null);
        }
    }

    public class ScriptableObject : Object { }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get { return parent ? parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        }

        // The local pose is kept either way; the plug-in passes false.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (this.parent) this.parent.children.Remove(this);
            this.parent = parent;
            if (parent) parent.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
                if ((found = found.children.FirstOrDefault(x => x.name == name)) == null) return null;
            return found;
        }

        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            return parent ? parent.TransformPoint(local) : local;
        }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        // Aiming matters only to a renderer, which this stand-in does not have.
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        // Degrees about z, then x, then y, in the engine's order.
        public static Quaternion Euler(float x, float y, float z) { return Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z); }

        private static Quaternion Axis(float x, float y, float z, float degrees)
        {
            double half = degrees * Math.PI / 360;
            float sin = (float)Math.Sin(half);
            return new Quaternion(x * sin, y * sin, z * sin, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Quaternion turned = rotation * new Quaternion(point.x, point.y, point.z, 0) * Inverse(rotation);
            return new Vector3(turned.x, turned.y, turned.z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color clear { get { return new Color(); } }
    }

    public enum CameraClearFlags { Skybox, SolidColor }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public sealed class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public sealed class Shader : Object { }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; private set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; }
        public Vector2 mainTextureOffset { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    // Holds its size only: ReadPixels leaves the picture blank, as no renderer draws one.
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> pool = new List<RenderTexture>();
        private int depth;
        private RenderTextureFormat format;

        public static RenderTexture active;

        // A released temporary texture goes back to the pool and is handed out again.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            RenderTexture texture = pool.FirstOrDefault(x => x.width == width && x.height == height && x.depth == depthBuffer && x.format == format);
            pool.Remove(texture);
            return texture ?? new RenderTexture { width = width, height = height, depth = depthBuffer, format = format };
        }

        public static void ReleaseTemporary(RenderTexture temp) { pool.Add(temp); }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public bool orthographic, allowHDR, allowMSAA, useOcclusionCulling;
        public float orthographicSize, nearClipPlane, farClipPlane;
        public RenderTexture targetTexture;

        // The renderer is not rebuilt: the target keeps a blank picture.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The sprite keeps only its texture: rect, pivot and pixelsPerUnit are dropped,
            // whereas Unity's sprite keeps them.
            return new Sprite { texture = texture };
        }
    }

    // Starts headless (Null); a host that plays a client with a graphics device sets another.
    public static class SystemInfo
    {
        /// <summary>
        /// Settable here, whereas Unity's SystemInfo.graphicsDeviceType is read-only.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public static Material defaultGraphicMaterial { get; } = new Material(new Shader { name = "UI/Default" });
    }
}
