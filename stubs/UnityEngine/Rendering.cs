// Stand-in for UnityEngine's rendering types (host library not served here): plain data holders for shaders,
// materials, textures, sprites, meshes and renderers. Real work: Renderer.material gives a per-renderer copy,
// Shader.Find serves only the game's own shaders, ImageConversion.LoadImage reads a PNG's width and height.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public sealed class Shader : Object
    {
        internal readonly string address;
        internal readonly HashSet<string> props;
        internal Shader(string name, string address, string properties)
        {
            this.name = name;
            this.address = address;
            props = new HashSet<string>(properties.Split(' '));
        }
        public static Shader Find(string name) => RoR2.GameShaders.Find(name);
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        public Vector2 mainTextureOffset, mainTextureScale = Vector2.one;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }
        public Color color { get => Get<Color>("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => values.ContainsKey(n) || (shader && shader.props.Contains(n));
        T Get<T>(string n) => values.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal bool isReadable = true;
    }

    public sealed class Texture2D : Texture
    {
        [NonSerialized] internal Color[] px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored in this stub, where Unity allocates pixel storage
        /// in that format, with or without mipmaps. Here only the size is recorded, and px is
        /// allocated on the first SetPixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
        int At(int x, int y)
        {
            if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            px ??= new Color[width * height];
            return Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        }
        public void SetPixel(int x, int y, Color color) { int i = At(x, y); px[i] = color; }
        /// <summary>
        /// Unity uploads the pixels to the GPU here; this stub only acts on makeNoLongerReadable
        /// and ignores updateMipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
        // Takes the size from a PNG's IHDR chunk (pixels are not decoded); false for anything that is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < Png.Length; i++) if ((i < 8 || i > 11) && data[i] != Png[i]) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.width = w;
            tex.height = h;
            tex.px = null;
            tex.isReadable = !markNonReadable;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored here, where Unity stores them in the sprite;
        /// this stub keeps only the texture and its name, or an empty name for a null texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, name = texture ? texture.name : "" };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain array fields, so reading vertices returns the stored array itself.
        /// Unity's Mesh.vertices returns a copy, so editing elements in place changes the mesh here
        /// but not in Unity.
        /// </summary>
        public Vector3[] vertices = new Vector3[0], normals;
        public Vector2[] uv;
        public Color32[] colors32;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public int[] triangles;
        public IndexFormat indexFormat;
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices == null || vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = lo;
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial;
        [NonSerialized] Material own;
        // Unity's instancing: the first read copies sharedMaterial into this renderer's own material (which then is
        // its sharedMaterial too); later reads return that copy until another material is assigned.
        public Material material
        {
            get
            {
                if (!sharedMaterial) return null;
                if (!ReferenceEquals(own, sharedMaterial)) sharedMaterial = own = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return own;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f, minVertexDistance = 0.1f;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
    }
}
