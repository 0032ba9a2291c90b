// Engine stand-in: textures (pixels kept on the CPU, PNG/JPG through StbImageSharp/StbImageWriteSharp), render textures, Blit, sprites, materials, shaders, Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every texture's pixels in managed arrays with row 0 at the bottom: Texture2D holds
    /// 8-bit Color32 values, and RenderTexture holds float Colors created on first use.
    /// Texture.Sample reads either kind with its wrap mode and with bilinear or point filtering.
    /// Blit fills a render texture by sampling the source, and ReadPixels copies from
    /// RenderTexture.active back into a Texture2D. ImageConversion flips rows between that
    /// bottom-up layout and the top-down rows that StbImageSharp and StbImageWriteSharp use.
    /// Materials keep their properties in dictionaries keyed by name, and Resources reads image
    /// files from a Resources folder under Application.dataPath.
    /// </summary>
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        // Texel (x, y) with row 0 at the bottom, inside the texture.
        internal virtual Color Texel(int x, int y) => default;

        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror: { int p = ((i % (2 * n)) + 2 * n) % (2 * n); return p < n ? p : 2 * n - 1 - p; }
                case TextureWrapMode.MirrorOnce: i = i < 0 ? -i - 1 : i; return i >= n ? n - 1 : i;
                default: return i < 0 ? 0 : i >= n ? n - 1 : i;
            }
        }
        internal Color Fetch(int x, int y) => Texel(Wrap(x, width, wrapModeU), Wrap(y, height, wrapModeV));

        // Samples at uv (0,0 = bottom-left) with the texture's wrap mode; bilinear unless filterMode is Point.
        internal Color Sample(float u, float v)
        {
            if (width <= 0 || height <= 0) return default;
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return Fetch((int)MathF.Floor(fx + 0.5f), (int)MathF.Floor(fy + 0.5f));
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Fetch(x0, y0), b = Fetch(x0 + 1, y0), c = Fetch(x0, y0 + 1), d = Fetch(x0 + 1, y0 + 1);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, tx), Color.LerpUnclamped(c, d, tx), ty);
        }
    }

    public class Texture2D : Texture
    {
        internal Color32[] px;
        int _w, _h;
        bool _readable = true, _linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _linear = linear;
            Alloc(width, height);
        }

        void Alloc(int w, int h) { _w = Math.Max(1, w); _h = Math.Max(1, h); px = new Color32[_w * _h]; }
        public override int width => _w;
        public override int height => _h;
        public bool isReadable => _readable;
        public GraphicsFormat graphicsFormat => _linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
        internal override Color Texel(int x, int y) => px[y * _w + x];

        static Texture2D _black, _white;
        static Texture2D Solid(Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(t.px, c); return t; }
        public static Texture2D blackTexture => _black ??= Solid(new Color32(0, 0, 0, 0));
        public static Texture2D whiteTexture => _white ??= Solid(new Color32(255, 255, 255, 255));

        /// <summary>
        /// This still works after Apply has set makeNoLongerReadable; Unity throws for a texture
        /// that is not readable.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        /// <summary>
        /// miplevel is ignored and no mip levels exist, so this always writes the base pixels;
        /// Unity writes the level it is given.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length != px.Length) throw new ArgumentException("SetPixels32 needs one colour for each pixel of the texture.");
            Array.Copy(colors, px, px.Length);
        }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }
        protected override Object CloneForInstantiate() { var t = (Texture2D)base.CloneForInstantiate(); t.px = (Color32[])px.Clone(); return t; }
        internal void SetDecoded(int w, int h, Color32[] pixels) { _w = w; _h = h; px = pixels; }

        // Reads from RenderTexture.active; rect and destination are in pixels with y from the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            var src = rt.Pixels;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.width || y >= rt.height || dx < 0 || dy < 0 || dx >= _w || dy >= _h) continue;
                    px[dy * _w + dx] = src[y * rt.width + x];
                }
        }

        // Raw data is always 8-bit RGBA, bottom row first.
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<Color32, T>(px.AsSpan()).ToArray());
        public byte[] GetRawTextureData() => MemoryMarshal.AsBytes(px.AsSpan()).ToArray();
        /// <summary>
        /// Shorter data fills only the first pixels, and longer data is cut off; Unity throws when
        /// the data is smaller than the texture needs.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => MemoryMarshal.Cast<byte, Color32>(data.AsSpan(0, Math.Min(data.Length, px.Length * 4))).CopyTo(px);
    }

    // Unity's ImageConversion: PNG/JPG decode and encode. Texture rows are bottom-up, image files top-down.
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            var pixels = new Color32[img.Width * img.Height];
            var flipped = FlipRows(img.Data, img.Width * 4, img.Height);
            MemoryMarshal.Cast<byte, Color32>(flipped.AsSpan()).CopyTo(pixels);
            tex.SetDecoded(img.Width, img.Height, pixels);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        static byte[] FlipRows(byte[] src, int stride, int rows)
        {
            var dst = new byte[stride * rows];
            for (int y = 0; y < rows; y++) Buffer.BlockCopy(src, y * stride, dst, (rows - 1 - y) * stride, stride);
            return dst;
        }

        static byte[] Encode(byte[] rgbaBottomUp, int w, int h, bool jpg, int quality)
        {
            var data = FlipRows(rgbaBottomUp, w * 4, h);
            using var ms = new MemoryStream();
            var writer = new StbImageWriteSharp.ImageWriter();
            if (jpg) writer.WriteJpg(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            else writer.WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex.GetRawTextureData(), tex.width, tex.height, false, 0);

        // Raw pixels as GetRawTextureData gives them (8-bit RGBA/BGRA/RGB, bottom row first).
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            int w = (int)width, h = (int)height, bpp = GraphicsFormatUtility.GetBlockSize(format);
            if (bpp != 3 && bpp != 4) throw new ArgumentException("Unsupported format " + format);
            int stride = rowBytes > 0 ? (int)rowBytes : w * bpp;
            bool bgra = format == GraphicsFormat.B8G8R8A8_SRGB || format == GraphicsFormat.B8G8R8A8_UNorm;
            var rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = y * stride + x * bpp, d = (y * w + x) * 4;
                    rgba[d] = array[s + (bgra ? 2 : 0)]; rgba[d + 1] = array[s + 1]; rgba[d + 2] = array[s + (bgra ? 0 : 2)];
                    rgba[d + 3] = bpp == 4 ? array[s + 3] : (byte)255;
                }
            return Encode(rgba, w, h, false, 0);
        }
    }

    // A render target: a pixel buffer (row 0 at the bottom) that cameras and Blit draw into.
    public class RenderTexture : Texture
    {
        Color[] _px;
        readonly int _w, _h;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        /// <summary>
        /// depth and format are not used: pixels are always float Colors with no depth buffer,
        /// whereas Unity allocates the asked format and a depth buffer for depth above zero.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { _w = width; _h = height; wrapMode = TextureWrapMode.Clamp; }

        public override int width => _w;
        public override int height => _h;
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get; set; }

        internal Color[] Pixels => _px ??= new Color[Math.Max(1, _w) * Math.Max(1, _h)];
        internal override Color Texel(int x, int y) => Pixels[y * _w + x];
        protected override Object CloneForInstantiate() { var t = (RenderTexture)base.CloneForInstantiate(); t._px = (Color[])_px?.Clone(); return t; }
        public bool Create() { _ = Pixels; return true; }
        public void Release() { _px = null; }
        internal override void DestroyNow() { _px = null; if (active == this) active = null; base.DestroyNow(); }

        /// <summary>
        /// Every call makes a new texture, and ReleaseTemporary destroys it at once; Unity keeps
        /// released temporaries in a pool and hands them out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) DestroyImmediate(temp); }
    }

    public static class Graphics
    {
        // Copies source into dest, scaled with bilinear sampling. A material's shader is not run (no shaders here).
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            dest ??= RenderTexture.active;
            if (source == null || dest == null) return;
            var dst = dest.Pixels;
            int w = dest.width, h = dest.height;
            bool same = source.width == w && source.height == h && scale == Vector2.one && offset == Vector2.zero;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dst[y * w + x] = same ? source.Texel(x, y) : source.Sample(((x + 0.5f) / w) * scale.x + offset.x, ((y + 0.5f) / h) * scale.y + offset.y);
        }
    }

    public static class GL
    {
        // This stand-in renders with OpenGL conventions, so the projection needs no change.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot, pixelsPerUnit, extrude, meshType and border are not kept, and the sprite
        /// holds only the texture and a name; a Unity sprite reports them through its rect, pivot
        /// and border properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, name = texture != null ? texture.name : "" };
    }

    // No shader exists in this stand-in: Find gives null and materials keep their properties in dictionaries.
    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly List<string> _names = new List<string> { "" };
        public static Shader Find(string name) => null;
        public static int PropertyToID(string name) { lock (_ids) { if (!_ids.TryGetValue(name, out var id)) { _ids[name] = id = _names.Count; _names.Add(name); } return id; } }
        internal static string IdToName(int id) { lock (_ids) return id > 0 && id < _names.Count ? _names[id] : ""; }
    }

    public class Material : Object
    {
        Dictionary<string, Texture> _tex = new Dictionary<string, Texture>();
        Dictionary<string, Vector4> _st = new Dictionary<string, Vector4>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, Vector4> _vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Matrix4x4> _matrices = new Dictionary<string, Matrix4x4>();
        Dictionary<string, string> _tags = new Dictionary<string, string>();
        HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;
        internal Renderer instanceOwner;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; _queue = source._queue;
            _tex = new Dictionary<string, Texture>(source._tex); _st = new Dictionary<string, Vector4>(source._st);
            _floats = new Dictionary<string, float>(source._floats); _colors = new Dictionary<string, Color>(source._colors);
            _vectors = new Dictionary<string, Vector4>(source._vectors); _matrices = new Dictionary<string, Matrix4x4>(source._matrices);
            _tags = new Dictionary<string, string>(source._tags); _keywords = new HashSet<string>(source._keywords);
        }
        protected override Object CloneForInstantiate() => new Material(this);

        public Shader shader { get; set; }
        // Render queue: -1 means the shader's (Geometry, 2000).
        public int renderQueue { get => _queue < 0 ? 2000 : _queue; set => _queue = value; }
        string MainTexName => _tex.ContainsKey("_BaseMap") ? "_BaseMap" : "_MainTex";
        string ColorName => _colors.ContainsKey("_BaseColor") ? "_BaseColor" : "_Color";
        public Texture mainTexture { get => GetTexture(MainTexName); set => SetTexture(MainTexName, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexName); set => SetTextureScale(MainTexName, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexName); set => SetTextureOffset(MainTexName, value); }
        public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }

        // With no shaders, a material has the plain unlit properties plus every property set on it.
        public bool HasProperty(string name) => name == "_MainTex" || name == "_Color" || _tex.ContainsKey(name) || _floats.ContainsKey(name)
            || _colors.ContainsKey(name) || _vectors.ContainsKey(name) || _matrices.ContainsKey(name);
        public void SetTexture(string name, Texture value) => _tex[name] = value;
        public Texture GetTexture(string name) => _tex.TryGetValue(name, out var t) ? t : null;
        Vector4 ST(string name) => _st.TryGetValue(name, out var v) ? v : new Vector4(1f, 1f, 0f, 0f);
        public Vector2 GetTextureScale(string name) { var v = ST(name); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureOffset(string name) { var v = ST(name); return new Vector2(v.z, v.w); }
        public void SetTextureScale(string name, Vector2 value) { var v = ST(name); _st[name] = new Vector4(value.x, value.y, v.z, v.w); }
        public void SetTextureOffset(string name, Vector2 value) { var v = ST(name); _st[name] = new Vector4(v.x, v.y, value.x, value.y); }
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : name == "_Color" || name == "_BaseColor" ? Color.white : default;
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => _matrices[name] = value;
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        static string N(int id) => Shader.IdToName(id);
        public void SetFloat(int id, float value) => SetFloat(N(id), value);
        public void SetColor(int id, Color value) => SetColor(N(id), value);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    // Loads src/Resources/<path>.<ext>: images as Texture2D/Sprite; null where no file fits.
    public static class Resources
    {
        static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg" };
        static string FindFile(string path, string[] exts)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var root = Path.Combine(Application.dataPath, "Resources");
            foreach (var e in exts) { var f = Path.Combine(root, path + e); if (File.Exists(f)) return f; }
            return null;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            string file;
            if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)) && (file = FindFile(path, ImageExt)) != null) return LoadTexture(file, path);
            if (systemTypeInstance == typeof(Sprite) && (file = FindFile(path, ImageExt)) != null)
            {
                var t = LoadTexture(file, path);
                return t == null ? null : Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }
            return null;
        }
        static Texture2D LoadTexture(string file, string path)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileName(path) };
            return t.LoadImage(File.ReadAllBytes(file)) ? t : null;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None, R8G8B8_SRGB, R8G8B8A8_SRGB, R8G8B8_UNorm, R8G8B8A8_UNorm, B8G8R8A8_SRGB, B8G8R8A8_UNorm, R16G16B16A16_SFloat, R32G32B32A32_SFloat }

    public static class GraphicsFormatUtility
    {
        internal static int GetBlockSize(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8G8B8_SRGB or GraphicsFormat.R8G8B8_UNorm => 3,
            GraphicsFormat.R16G16B16A16_SFloat => 8,
            GraphicsFormat.R32G32B32A32_SFloat => 16,
            GraphicsFormat.None => 0,
            _ => 4,
        };
        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format) => (uint)(width * height * GetBlockSize(format));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, BlendWeight, BlendIndices }

    public abstract class RenderPipelineAsset : Object { }

    // The built-in pipeline: no render pipeline asset.
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace Unity.Collections
{
    // A managed stand-in for Unity's native array (a copy, not a view into native memory).
    public struct NativeArray<T> where T : struct
    {
        T[] _a;
        public NativeArray(T[] array) { _a = array; }
        public int Length => _a?.Length ?? 0;
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) => Array.Copy(src._a, srcIndex, dst, dstIndex, length);
    }
}
