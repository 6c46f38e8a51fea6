// Stand-in for UnityEngine's objects, scene, assets and frames: not the real engine. It keeps the
// state the plugin gives it and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> live = new();
        private bool destroyed;

        public Object() { lock (live) live.Add(this); }
        public Object(IntPtr pointer) : base(pointer) { lock (live) live.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object o)
        {
            // Destroy acts at once here, removing the object and running OnDestroy immediately,
            // unlike Unity, which delays destruction to the end of the frame.
            if (o is null) return;
            o.destroyed = true;
            lock (live) live.Remove(o);
            o.OnDestroy();
        }

        protected virtual void OnDestroy() { }

        public static void DontDestroyOnLoad(Object o) { }

        internal static Object[] LiveOfType(System.Type type) { lock (live) return live.Where(type.IsInstanceOfType).ToArray(); }

        private static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => new(Object.LiveOfType(type.Managed));
    }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = "StreamingAssets";
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here so tests can choose a height; in Unity Screen.height is read-only.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    /// <summary>The clock and the frames, driven by the host side.</summary>
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>One frame of the host: the clock moves on, each live behaviour's Update runs,
        /// and the input pressed this frame is let go.</summary>
        public static void Frame(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            frameCount++;
            foreach (var behaviour in MonoBehaviour.Running.ToList())
                if (behaviour != null && behaviour.enabled)
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
            InputSystem.Mouse.current?.EndFrame();
            InputSystem.Keyboard.current?.EndFrame();
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);

        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive)
        {
            var found = new List<Component>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeSelf) return;
                found.AddRange(go.components.Where(c => c != null && type.Managed.IsInstanceOfType(c)));
                foreach (var child in go.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return new(found.ToArray());
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            // Position only adds parent offsets, ignoring parent rotation and scale, unlike Unity.
            get => (parent?.position ?? Vector3.zero) + localPosition;
            set => localPosition = value - (parent?.position ?? Vector3.zero);
        }

        /// <summary>
        /// worldPositionStays is ignored, so the local position is kept and the world position
        /// changes; Unity keeps the world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Running = new();
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component { public Material sharedMaterial { get; set; } }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public float aspect { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Draws nothing: counts the render into its target.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture.Renders++;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public int cullingMask { get; set; }
        public LightShadows shadows { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Mesh : Object
    {
        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> vertices { get; set; } = new Vector3[0];
        public Il2CppStructArray<Vector3> normals { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<int> triangles { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;
        private bool tangents;

        public void RecalculateBounds()
        {
            var v = vertices.ToArray();
            if (v.Length == 0) { bounds = default; return; }
            var min = v.Aggregate(Vector3.Min);
            var max = v.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateTangents() => tangents = true;
        /// <summary>
        /// Any attribute but Tangent reports present even with no normals set, unlike Unity.
        /// </summary>
        public bool HasVertexAttribute(VertexAttribute attribute) => attribute != VertexAttribute.Tangent || tangents;
        /// <summary>
        /// Does nothing, so the mesh stays readable; Unity frees the CPU copy when
        /// markNoLongerReadable is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        /// <summary>The game holds its shaders in memory: any name gives a supported one.</summary>
        public static Shader Find(string name) => new() { name = name };
        public bool isSupported => true;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public bool doubleSidedGI { get; set; }
        /// <summary>
        /// Always true here; Unity returns false for properties the shader lacks.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Color GetColor(string property) => properties.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class Sprite : Object { }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
    }

    public class AsyncOperation : Il2CppSystem.Object
    {
        private readonly int frame = Time.frameCount;
        /// <summary>Done from the next frame on.</summary>
        public bool isDone => Time.frameCount > frame;
    }

    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        /// <summary>The stand-in reads no bundles.</summary>
        public AssetBundle assetBundle => null;
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        public Il2CppReferenceArray<Object> allAssets { get; } = new(new Object[0]);
    }

    public sealed class AssetBundle : Object
    {
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new();
        public AssetBundleRequest LoadAllAssetsAsync(Il2CppSystem.Type type) => new();
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent }
    public enum CullMode { Off, Front, Back }
    public enum AmbientMode { Skybox, Trilight, Flat = 3 }
}
