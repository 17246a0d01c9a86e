// Stand-in for UnityEngine's rendering, audio, physics and input-facing pieces that the mod calls:
// meshes, materials, textures, renderers, cameras, GUI, audio clips and sources, colliders and
// physics queries. Nothing is drawn or played; values are only kept as set.
// The physics world is empty (no level geometry is loaded), so every cast and overlap misses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum EventType { MouseDown, MouseUp, Repaint = 7, Layout = 8 }

    public sealed class Mesh : Object
    {
        [SerializeField] Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        [SerializeField] Vector2[] uvData = new Vector2[0];
        [SerializeField] int[][] triangleData = { new int[0] };
        [SerializeField] Bounds box;
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set { vertexData = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvData.Clone(); set => uvData = (Vector2[])value.Clone(); }
        public int subMeshCount { get => triangleData.Length; set => Array.Resize(ref triangleData, value); }
        public Bounds bounds => box;
        public void SetTriangles(int[] triangles, int submesh) => triangleData[submesh] = (int[])triangles.Clone();
        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { box = default; return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (var v in vertexData) { min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z)); max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z)); }
            box = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>
        /// Empty in this stub, so no tangents are stored; Unity computes them from the normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() { }
        /// <summary>A unit cube centred on the origin, four vertices per face as the engine builds it.</summary>
        internal static Mesh Cube()
        {
            var mesh = new Mesh { name = "Cube" };
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            foreach (var n in new[] { Vector3.up, Vector3.down, Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
            {
                Vector3 u = Math.Abs(n.y) > .5f ? Vector3.right : Vector3.up, v = Vector3.Cross(n, u);
                int start = vertices.Count;
                foreach (var (a, b) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                { vertices.Add((n + u * a + v * b) * .5f); normals.Add(n); uvs.Add(new Vector2((a + 1) / 2, (b + 1) / 2)); }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.vertices = vertices.ToArray(); mesh.normals = normals.ToArray(); mesh.uv = uvs.ToArray(); mesh.SetTriangles(triangles.ToArray(), 0);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        bool ownCopy;
        /// <summary>Like the engine, the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get { if (!ownCopy && sharedMesh != null) { sharedMesh = Instantiate(sharedMesh); ownCopy = true; } return sharedMesh; }
            set { sharedMesh = value; ownCopy = true; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public virtual Bounds localBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; } }
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds; var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
                    world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
                return world;
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
        public override Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;
        /// <summary>
        /// Copies the shared mesh's vertices, normals and UVs and ignores bone poses, where Unity
        /// bakes the skinned shape.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; }
    }

    public sealed class Shader : Object
    {
        internal string[] properties = new string[0];
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColorMap", "_BaseColor", "_Smoothness", "_NormalMap", "_ZWrite" },
            ["Standard"] = new[] { "_MainTex", "_Color", "_Glossiness", "_BumpMap" },
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        /// <summary>
        /// Only the two shader names in known are found. Any other name gives null, as Unity does
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!known.TryGetValue(name, out var props)) return null;
            if (!loaded.TryGetValue(name, out var shader) || !shader) loaded[name] = shader = new Shader { name = name, properties = props };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetTexture(string name, Texture texture) => values[name] = texture;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) { Resize(width, height); }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        static Texture2D white;
        /// <summary>
        /// The pixels stay at their default of zero, so this texture is transparent black, unlike
        /// Unity's white one.
        /// </summary>
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
    }
    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its signature and IHDR chunk; pixels are not decoded.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted here, while Unity's LoadImage also takes JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            int w = Read(16), h = Read(20);
            if (w <= 0 || h <= 0) return false;
            texture.Resize(w, h);
            return true;
        }
    }
    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and no texture is kept; the sprite only takes the
        /// texture's name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// A new camera in Unity starts with a 60-degree field of view and a 0.3 near plane, so
        /// these defaults differ.
        /// </summary>
        public float fieldOfView = 66, aspect = 16 / 9f, nearClipPlane = .05f, farClipPlane = 1000;
        float Half => MathF.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        public Vector3 WorldToViewportPoint(Vector3 point)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (point - transform.position);
            return new Vector3(l.x / (l.z * Half * aspect) * .5f + .5f, l.y / (l.z * Half) * .5f + .5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v) =>
            transform.position + transform.rotation * new Vector3((v.x - .5f) * 2 * v.z * Half * aspect, (v.y - .5f) * 2 * v.z * Half, v.z);
    }

    /// <summary>
    /// The event type stays Repaint unless it is set, unlike Unity, where it changes with each GUI
    /// event.
    /// </summary>
    public sealed class Event { public EventType type = EventType.Repaint; public static Event current = new Event(); }
    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void Label(Rect position, string text) { }
        public static void Box(Rect position, string text) { }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop;
        public float spatialBlend, volume = 1, maxDistance = 500;
        public AudioClip clip;
        /// <summary>Clips started with PlayOneShot, newest last.</summary>
        public readonly List<AudioClip> oneShots = new List<AudioClip>();
        // There is no audio device: playing the looped or scheduled clip changes nothing here.
        public void Play() { }
        public void PlayScheduled(double time) { }
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) { if (clip) oneShots.Add(clip); }
    }
    /// <summary>
    /// Follows game time, unlike Unity's dspTime, which is the audio system's own clock.
    /// </summary>
    public static class AudioSettings { public static double dspTime => Time.time; }

    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Every collider kind that is not overridden below reports a zero-size box at its
        /// position, where Unity gives the collider's real world bounds.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// Rotation is ignored here: the box is scaled but not turned, whereas Unity's bounds
        /// enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public sealed class Rigidbody : Component { public bool isKinematic, useGravity = true; }
    public sealed class CharacterController : Collider
    {
        /// <summary>
        /// Unity's CharacterController defaults to radius 0.5, height 2 and a zero center.
        /// </summary>
        public float radius = .4f, height = 2.5f;
        public Vector3 center = new Vector3(0, 1.25f, 0);
        public Vector3 velocity { get; private set; }
        public override Bounds bounds => new Bounds(transform.position + center, new Vector3(radius * 2, height, radius * 2));
        /// <summary>Moves freely: the empty world has nothing to collide with.</summary>
        public void Move(Vector3 motion) { transform.position += motion; velocity = Time.deltaTime > 0 ? motion / Time.deltaTime : Vector3.zero; }
    }
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> flags = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => flags[name] = value;
    }

    public struct RaycastHit { public Vector3 point, normal; public float distance; }
    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query) { hit = default; return false; }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query) => false;
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => false;
    }
}

// The UI module is imported by a file but none of its types are used; one base type keeps the namespace.
namespace UnityEngine.UI { public abstract class Graphic : Behaviour { } }
