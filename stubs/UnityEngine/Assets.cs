// Stand-in for the Unity engine's assets and renderers: textures, sprites, materials, shaders, audio clips and sources,
// renderers, cameras' targets, layers and sorting layers. Pixels live in memory; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is run on the new instance here. Unity also calls OnEnable after Awake,
            // which this stub never does.
            Lifecycle.Find(type, "Awake")?.Invoke(o, null);
            return o;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        internal Color32[] pixels;
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        internal Color32 Sample(float u, float v)
        {
            int x = Mathf.Clamp((int)(u * width), 0, width - 1), y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    public sealed partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: this stub keeps a single level of Color32 pixels, while
        /// Unity allocates mipmaps and sets the color space from these arguments.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        void Readable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable."); }

        public bool Reinitialize(int width, int height) { Readable(); Allocate(width, height); return true; }
        public void SetPixels32(Color32[] colors) { Readable(); if (colors.Length != pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array"); colors.CopyTo(pixels, 0); }
        /// <summary>
        /// Out-of-range coordinates are always clamped, whatever wrapMode says. Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Readable(); return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }

        public void LoadRawTextureData(byte[] data)
        {
            Readable();
            int bpp = format == TextureFormat.Alpha8 ? 1 : 4;
            if (data.Length < pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i * bpp;
                pixels[i] = bpp == 1 ? new Color32(255, 255, 255, data[o]) : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            }
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored, so Apply only checks readability and
        /// may end it. Unity sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Readable(); if (makeNoLongerReadable) isReadable = false; }

        // Copies pixels from RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active RenderTexture this stub throws, while Unity reads from the screen
            // instead. recalculateMipMaps is ignored.
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new UnityException("ReadPixels called without an active RenderTexture.");
            Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height) pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }
        /// <summary>
        /// Each call makes a new texture and ignores format, and ReleaseTemporary destroys it.
        /// Unity hands out pooled textures and takes them back into its pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static partial class Graphics
    {
        // Copies source into dest, scaled by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode is not used here, unlike Unity, whose Blit samples with the
            // texture's filter mode.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static partial class ImageConversion
    {
        // Reads the size from a PNG's IHDR chunk; pixel data is not decoded (the texture is cleared).
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Only PNG data is accepted. A JPG, which Unity would decode, gives false and leaves
            // the texture unchanged.
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) ||
                data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public sealed partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds((rect.size / 2 - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        // Every shader the stand-in knows is built in: Find makes it on first use.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it cannot find. This stub never returns
            // null, so a misspelt name still gives a shader.
            if (!shaders.TryGetValue(name, out Shader s) || s == null) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source.values) values[p.Key] = p.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        // A property exists once the material or its creator has given it a value.
        public bool HasProperty(int id) => values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void Clear() => values.Clear();
    }

    public partial class Renderer : Component
    {
        bool m_Enabled = true;
        Material m_Material;
        MaterialPropertyBlock m_Block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
        // Reading material gives this renderer its own copy, as in the engine.
        public Material material
        {
            get { if (m_Material != null && !m_OwnMaterial) { m_Material = new Material(m_Material); m_OwnMaterial = true; } return m_Material; }
            set { m_Material = value; m_OwnMaterial = true; }
        }
        [NonSerialized] bool m_OwnMaterial;
        /// <summary>
        /// A zero-size box at the transform's position, while Unity computes a renderer's bounds
        /// from what it draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block != null) foreach (var p in m_Block.values) properties.values[p.Key] = p.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock();
            foreach (var p in properties.values) m_Block.values[p.Key] = p.Value;
        }
    }

    public sealed partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = sprite.bounds;
                Vector3 s = transform.lossyScale;
                Vector3 size = new Vector3(Math.Abs(b.size.x * s.x), Math.Abs(b.size.y * s.y), 0);
                return new Bounds(transform.TransformPoint(b.center), size);
            }
        }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPositions(Vector3[] values) { for (int i = 0; i < Math.Min(values.Length, positions.Length); i++) positions[i] = values[i]; }
    }

    public sealed partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        // No trail points are kept, so there is nothing to clear.
        public void Clear() { }
    }

    public sealed partial class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
    }

    public partial class Collider2D : Behaviour { }
    public enum ForceMode2D { Impulse = 1 }

    public sealed partial class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && i < data.Length; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }
    }

    // Nothing is heard: a clip plays for its length in game time.
    public sealed partial class AudioSource : Behaviour
    {
        float playingUntil = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public bool isPlaying => isActiveAndEnabled && Time.time < playingUntil;
        public void Play()
        {
            if (clip != null) playingUntil = Time.time + clip.length;
        }
        public void Stop() => playingUntil = float.NegativeInfinity;
        /// <summary>
        /// PlayOneShot does nothing here and leaves isPlaying unchanged. Unity plays the clip on
        /// this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }

    public sealed partial class AudioListener : Behaviour { }

    public partial struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        // Layer names by index.
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Projectile" };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
    }

    public partial struct SortingLayer
    {
        // Sorting layers in draw order.
        static readonly List<(int id, string name)> all = new List<(int, string)> { (0, "Default") };
        public int id { get; private set; }
        public string name { get; private set; }
        public int value => GetLayerValueFromID(id);
        public static SortingLayer[] layers => all.Select(l => new SortingLayer { id = l.id, name = l.name }).ToArray();
        public static int GetLayerValueFromID(int id) => Math.Max(0, all.FindIndex(l => l.id == id));
        public static int NameToID(string name) => all.FirstOrDefault(l => l.name == name).id;
        public static string IDToName(int id) => all.FirstOrDefault(l => l.id == id).name ?? "<unknown layer>";
    }
}
