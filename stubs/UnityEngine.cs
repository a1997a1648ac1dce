// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), which can't be had here: a
// plain scene of objects, components and transforms with no renderer behind it. It holds the
// members HelmetAvatars calls, and the few the example host uses to play the game's part.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public string name { get; set; }
        public int GetInstanceID() => id;

        // Destroys at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => other is Object obj && this == obj;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name = null)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also calls OnEnable or OnDisable on the object's components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            // Unity runs a MonoBehaviour's Awake as it is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            return component;
        }

        // Host side: the first component of that type on this object.
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Components of active objects only, as Unity gives them by default.
        public T[] GetComponentsInChildren<T>()
        {
            if (!activeSelf) return Array.Empty<T>();
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        private protected override void OnDestroyed()
        {
            transform.SetParent(null, false);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix =>
            (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1 / localScale.x, 1 / localScale.y, 1 / localScale.z))
            * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
            * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one)
            * (parent is null ? Matrix4x4.identity : parent.worldToLocalMatrix);

        // The local pose is kept whatever worldPositionStays says.
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
            {
                found = found.children.Find(child => child.gameObject.name == name);
                if (found is null) return null;
            }
            return found;
        }
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock properties = new();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Bounds localBounds { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public void SetPropertyBlock(MaterialPropertyBlock block) => properties.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(properties);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Texture> textures = new();
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(int nameID) => textures.GetValueOrDefault(nameID);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            textures.Clear();
            foreach (KeyValuePair<int, Texture> item in other.textures) textures.Add(item.Key, item.Value);
        }
    }

    // No GPU stands behind these: bounds, uploads, colours and floats have nowhere to go.
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> registered = new();
        private static readonly Dictionary<string, int> propertyIds = new();

        private Shader() { }

        /// <summary>
        /// Always true here; Unity reports whether the graphics device can run the shader.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name) => registered.GetValueOrDefault(name);

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id)) propertyIds.Add(name, id = propertyIds.Count + 1);
            return id;
        }

        // Host side: the shaders the game ships, in place of any registered before.
        public static void SetRegistered(params string[] names)
        {
            registered.Clear();
            foreach (string name in names) registered[name] = new Shader { name = name };
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    // Holds RGBA32 pixels, the one format asked for.
    public sealed class Texture2D : Texture
    {
        private byte[] data;

        /// <summary>
        /// The format and mipChain are ignored here; Unity builds a mip chain when asked for one.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixelData(byte[] data, int mipLevel)
        {
            // mipLevel is ignored and the pixels always count as level 0; in Unity they go to that
            // mip level.
            if (data.Length < width * height * 4) throw new ArgumentException("SetPixelData: the buffer is smaller than the texture.");
            this.data = (byte[])data.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Host side: the level 0 pixels as they were set.
        public byte[] GetRawTextureData() => data;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 right => new(1, 0);
        public static Vector2 up => new(0, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public override string ToString() => FormattableString.Invariant($"({x:0.000}, {y:0.000}, {z:0.000})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        // Unity turns about Z, then X, then Y.
        public static Quaternion Euler(Vector3 euler) => Turn(Vector3.up, euler.y) * Turn(Vector3.right, euler.x) * Turn(Vector3.forward, euler.z);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        private static Quaternion Turn(Vector3 axis, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            Vector3 v = axis * MathF.Sin(half);
            return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// A default Matrix4x4 has no array here, so using one throws, whereas Unity's default is
        /// all zeros.
        /// </summary>
        private float[] m; // row-major

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0, 0), y = q * new Vector3(0, s.y, 0), z = q * new Vector3(0, 0, s.z);
            return new Matrix4x4 { m = new[] { x.x, y.x, z.x, pos.x, x.y, y.y, z.y, pos.y, x.z, y.z, z.z, pos.z, 0, 0, 0, 1f } };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] r = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a.m[i * 4 + k] * b.m[k * 4 + j];
            return new Matrix4x4 { m = r };
        }

        public Vector3 MultiplyVector(Vector3 v) => Multiply(v, 0);
        public Vector3 MultiplyPoint3x4(Vector3 p) => Multiply(p, 1);
        private Vector3 Multiply(Vector3 v, float w) => new(Row(0, v, w), Row(1, v, w), Row(2, v, w));
        private float Row(int i, Vector3 v, float w) => m[i * 4] * v.x + m[i * 4 + 1] * v.y + m[i * 4 + 2] * v.z + m[i * 4 + 3] * w;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// Counts from when this class is first initialized, not from the start of the process as
        /// in Unity.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Only runs the quitting handlers, at once, and returns; Unity goes on to shut the player
        /// down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
}
