// Engine stand-in: meshes, mesh/skinned renderers (linear-blend skinning for BakeMesh), cameras with a plain unlit software rasteriser, Screen.
// A camera also draws the Image and RawImage of the Screen Space - Camera canvases it renders, as plain alpha-blended
// quads: no material or shader is used (the custom composite shader and the built-in art are missing, so the code's
// fallbacks run), sprites are stretched whole (no 9-slicing), and TextMesh Pro text is not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum MeshTopology { Triangles }
    public enum SkinQuality { Auto }
    public enum CameraClearFlags { Skybox, SolidColor }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, weight0, weight1);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size here is a fixed 1920 by 1080 unless set internally, unlike Unity, where
        /// width and height report the current window or display resolution.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public sealed class Mesh : Object
    {
        internal Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        internal Vector4[] tans = Array.Empty<Vector4>();
        internal Vector2[] uv0 = Array.Empty<Vector2>(), uv1 = Array.Empty<Vector2>();
        internal Color[] cols = Array.Empty<Color>();
        internal BoneWeight[] weights = Array.Empty<BoneWeight>();
        internal Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        internal List<int[]> subs = new List<int[]> { Array.Empty<int>() };
        List<MeshTopology> _topo = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { }
        protected override Object CloneForInstantiate()
        {
            var m = (Mesh)base.CloneForInstantiate();
            m.subs = new List<int[]>(subs); m._topo = new List<MeshTopology>(_topo);
            return m;
        }

        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without Read/Write enabled
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => Copy(verts); set { verts = Copy(value); } }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uv0); set => uv0 = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) { subs.Add(Array.Empty<int>()); _topo.Add(MeshTopology.Triangles); }
                if (value >= 0 && subs.Count > value) { subs.RemoveRange(value, subs.Count - value); _topo.RemoveRange(value, _topo.Count - value); }
            }
        }
        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; subs[0] = Copy(value); _topo[0] = MeshTopology.Triangles; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => Copy(subs[submesh]);
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;
        public MeshTopology GetTopology(int submesh) => _topo[submesh];
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            // A submesh index past the end grows subMeshCount here, unlike Unity, which throws an
            // IndexOutOfRangeException for a submesh outside 0 to subMeshCount - 1.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subs[submesh] = Copy(indices); _topo[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public bool HasVertexAttribute(VertexAttribute attr) => attr switch
        {
            VertexAttribute.Position => verts.Length > 0,
            VertexAttribute.Normal => norms.Length > 0,
            VertexAttribute.Tangent => tans.Length > 0,
            VertexAttribute.Color => cols.Length > 0,
            VertexAttribute.TexCoord0 => uv0.Length > 0,
            VertexAttribute.TexCoord1 => uv1.Length > 0,
            VertexAttribute.BlendWeight or VertexAttribute.BlendIndices => weights.Length > 0,
            _ => false,
        };

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); uv0 = uv1 = Array.Empty<Vector2>();
            cols = Array.Empty<Color>(); weights = Array.Empty<BoneWeight>();
            subs = new List<int[]> { Array.Empty<int>() }; _topo = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int s = 0; s < subs.Count; s++)
            {
                if (_topo[s] != MeshTopology.Triangles) continue;
                var t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        /// <summary>
        /// Every tangent is set to (1, 0, 0, 1) whatever the normals and UVs are, unlike Unity,
        /// which derives tangents from the mesh's normals and first UV set.
        /// </summary>
        public void RecalculateTangents() { tans = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), verts.Length).ToArray(); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _mats = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { var m = _mats.Length > 0 ? (Material[])_mats.Clone() : new Material[1]; m[0] = value; _mats = m; }
        }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        // Like Unity, the first access gives this renderer its own copies of its materials and keeps using them.
        public Material[] materials
        {
            get
            {
                if (_mats.Any(m => m != null && m.instanceOwner != this))
                    _mats = _mats.Select(m => m == null || m.instanceOwner == this ? m : new Material(m) { name = m.name + " (Instance)", instanceOwner = this }).ToArray();
                return (Material[])_mats.Clone();
            }
            set => sharedMaterials = value;
        }
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m == null || m.instanceOwner == this) return m;
                var copy = (Material[])_mats.Clone();
                copy[0] = new Material(m) { name = m.name + " (Instance)", instanceOwner = this };
                _mats = copy;
                return copy[0];
            }
            set => sharedMaterial = value;
        }
        internal Material[] DrawMaterials => _mats;

        internal virtual Mesh DrawMesh => null;
        /// <summary>
        /// The base setter ignores its value, so a MeshRenderer keeps reporting its mesh's bounds,
        /// unlike Unity, where assigning localBounds overrides them.
        /// </summary>
        public virtual Bounds localBounds { get => DrawMesh?.bounds ?? default; set { } }
        internal virtual Matrix4x4 BoundsMatrix => transform.localToWorldMatrix;
        // World-space box around localBounds.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = BoundsMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        // World-space vertex positions for drawing.
        internal virtual Vector3[] WorldVertices() => null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawMesh => GetComponent<MeshFilter>()?.sharedMesh;
        internal override Vector3[] WorldVertices()
        {
            var mesh = DrawMesh; var m = transform.localToWorldMatrix;
            var r = new Vector3[mesh.verts.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m.MultiplyPoint3x4(mesh.verts[i]);
            return r;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = Array.Empty<Transform>();
        Bounds? _localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds localBounds { get => _localBounds ?? sharedMesh?.bounds ?? default; set => _localBounds = value; }
        internal override Matrix4x4 BoundsMatrix => (rootBone != null ? rootBone : transform).localToWorldMatrix;
        internal override Mesh DrawMesh => sharedMesh;

        // Linear-blend skinning: each vertex by the weighted sum of bone.localToWorld * bindpose. Normals in the same pass.
        void Skin(out Vector3[] pos, out Vector3[] nrm)
        {
            var mesh = sharedMesh;
            int n = mesh.verts.Length;
            pos = new Vector3[n]; nrm = new Vector3[mesh.norms.Length == n ? n : 0];
            var rootM = transform.localToWorldMatrix;
            var w = mesh.weights;
            bool skinned = _bones.Length > 0 && w.Length == n && mesh.binds.Length > 0;
            Matrix4x4[] bm = null;
            if (skinned)
            {
                bm = new Matrix4x4[_bones.Length];
                for (int b = 0; b < bm.Length; b++)
                    bm[b] = (_bones[b] != null ? _bones[b].localToWorldMatrix : rootM) * (b < mesh.binds.Length ? mesh.binds[b] : Matrix4x4.identity);
            }
            for (int i = 0; i < n; i++)
            {
                var m = rootM;
                if (skinned)
                {
                    var bw = w[i];
                    float sum = bw.weight0 + bw.weight1 + bw.weight2 + bw.weight3;
                    if (sum > 0f)
                    {
                        m = default;
                        Acc(ref m, bm, bw.boneIndex0, bw.weight0 / sum); Acc(ref m, bm, bw.boneIndex1, bw.weight1 / sum);
                        Acc(ref m, bm, bw.boneIndex2, bw.weight2 / sum); Acc(ref m, bm, bw.boneIndex3, bw.weight3 / sum);
                    }
                }
                pos[i] = m.MultiplyPoint3x4(mesh.verts[i]);
                if (nrm.Length > 0) nrm[i] = m.MultiplyVector(mesh.norms[i]).normalized;
            }
        }
        static void Acc(ref Matrix4x4 m, Matrix4x4[] bm, int idx, float wt)
        {
            if (wt == 0f || idx < 0 || idx >= bm.Length) return;
            var b = bm[idx];
            m.m00 += b.m00 * wt; m.m01 += b.m01 * wt; m.m02 += b.m02 * wt; m.m03 += b.m03 * wt;
            m.m10 += b.m10 * wt; m.m11 += b.m11 * wt; m.m12 += b.m12 * wt; m.m13 += b.m13 * wt;
            m.m20 += b.m20 * wt; m.m21 += b.m21 * wt; m.m22 += b.m22 * wt; m.m23 += b.m23 * wt;
        }

        internal override Vector3[] WorldVertices() { Skin(out var p, out _); return p; }

        // The current pose in this renderer's space (with useScale false, as if the renderer had unit scale).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            Skin(out var p, out var nr);
            var t = transform;
            var inv = Matrix4x4.TRS(t.position, t.rotation, useScale ? t.lossyScale : Vector3.one).inverse;
            for (int i = 0; i < p.Length; i++) p[i] = inv.MultiplyPoint3x4(p[i]);
            for (int i = 0; i < nr.Length; i++) nr[i] = inv.MultiplyVector(nr[i]).normalized;
            var src = sharedMesh;
            mesh.Clear();
            mesh.verts = p; mesh.norms = nr; mesh.tans = src.tans; mesh.uv0 = src.uv0; mesh.uv1 = src.uv1; mesh.cols = src.cols;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetIndices(src.subs[s], src.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public class Camera : Behaviour
    {
        Matrix4x4? _proj, _view;
        float? _aspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        public static Camera main => GameObject.All().Where(g => g.activeInHierarchy && g.CompareTag("MainCamera"))
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => _aspect = value; }
        public Matrix4x4 projectionMatrix
        {
            get => _proj ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => _proj = value;
        }
        // Camera space looks down -Z (OpenGL), so the transform's +Z forward is flipped.
        public Matrix4x4 worldToCameraMatrix
        {
            get => _view ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _view = value;
        }

        // x, y in 0..1 from the bottom-left; z = distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var eye = worldToCameraMatrix.MultiplyPoint3x4(position);
            var c = projectionMatrix * new Vector4(eye.x, eye.y, eye.z, 1f);
            if (c.w == 0f) c.w = 1e-6f;
            return new Vector3(c.x / c.w * 0.5f + 0.5f, c.y / c.w * 0.5f + 0.5f, -eye.z);
        }

        public void Render()
        {
            var rt = targetTexture;
            // Without a target texture nothing is drawn, not even the canvases, unlike Unity,
            // which renders such a camera to the screen.
            if (rt == null) return;
            new Rasterizer(rt, projectionMatrix * worldToCameraMatrix).Draw(this);
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.InstanceID))
            {
                if (!canvas.isActiveAndEnabled || canvas.renderMode != RenderMode.ScreenSpaceCamera || canvas.worldCamera != this || !canvas.isRootCanvas) continue;
                // The canvas fills the target; with Scale With Screen Size its units are the reference resolution's.
                var scaler = canvas.GetComponent<CanvasScaler>();
                float scale = scaler == null || !scaler.enabled || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize ? 1f
                    : MathF.Pow(2f, Mathf.Lerp(MathF.Log2(rt.width / scaler.referenceResolution.x), MathF.Log2(rt.height / scaler.referenceResolution.y), scaler.matchWidthOrHeight));
                DrawUi(rt, canvas.transform, new Rect(0f, 0f, rt.width / scale, rt.height / scale), Matrix4x4.Scale(new Vector3(scale, scale, 1f)), new Rect(0f, 0f, rt.width, rt.height));
            }
        }

        // One UI object and its children in hierarchy order: r is its rect in its own space, m maps that space to target
        // pixels, clip is the pixel rect a RectMask2D on the way leaves.
        static void DrawUi(RenderTexture rt, Transform t, Rect r, Matrix4x4 m, Rect clip)
        {
            var mask = t.GetComponent<RectMask2D>();
            if (mask != null && mask.isActiveAndEnabled) clip = Intersect(clip, PixelBounds(m, r));
            var image = t.GetComponent<Image>();
            if (image != null && image.isActiveAndEnabled) DrawQuad(rt, image.sprite != null ? image.sprite.texture : null, new Rect(0f, 0f, 1f, 1f), image.color, r, m, clip);
            var raw = t.GetComponent<RawImage>();
            if (raw != null && raw.isActiveAndEnabled) DrawQuad(rt, raw.texture, raw.uvRect, raw.color, r, m, clip);
            for (int i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i) is not RectTransform c || !c.gameObject.activeSelf) continue;
                // Unity's placement: the pivot sits at the anchors' reference point plus anchoredPosition.
                Vector2 amin = r.min + Vector2.Scale(r.size, c.anchorMin), amax = r.min + Vector2.Scale(r.size, c.anchorMax);
                Vector2 size = amax - amin + c.sizeDelta, pos = amin + Vector2.Scale(amax - amin, c.pivot) + c.anchoredPosition;
                var cm = m * Matrix4x4.TRS(new Vector3(pos.x, pos.y, 0f), c.localRotation, c.localScale);
                DrawUi(rt, c, new Rect(-c.pivot.x * size.x, -c.pivot.y * size.y, size.x, size.y), cm, clip);
            }
        }

        static Rect PixelBounds(Matrix4x4 m, Rect r)
        {
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
            Vector3 c = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax)), d = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            return Rect.MinMaxRect(MathF.Min(MathF.Min(a.x, b.x), MathF.Min(c.x, d.x)), MathF.Min(MathF.Min(a.y, b.y), MathF.Min(c.y, d.y)),
                MathF.Max(MathF.Max(a.x, b.x), MathF.Max(c.x, d.x)), MathF.Max(MathF.Max(a.y, b.y), MathF.Max(c.y, d.y)));
        }

        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(MathF.Max(a.xMin, b.xMin), MathF.Max(a.yMin, b.yMin), MathF.Min(a.xMax, b.xMax), MathF.Min(a.yMax, b.yMax));

        // The texture (white when none) through uv, times colour, over the pixels whose centres fall inside the rect.
        static void DrawQuad(RenderTexture rt, Texture tex, Rect uv, Color col, Rect r, Matrix4x4 m, Rect clip)
        {
            var box = Intersect(clip, PixelBounds(m, r));
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (col.a <= 0f || det == 0f || r.width <= 0f || r.height <= 0f || box.width <= 0f || box.height <= 0f) return;
            // The inverse of m in the plane: pixel centre to the rect's 0..1 coordinates.
            float ux = m.m11 / det / r.width, uy = -m.m01 / det / r.width, vx = -m.m10 / det / r.height, vy = m.m00 / det / r.height;
            float u0 = -(ux * m.m03 + uy * m.m13) - r.xMin / r.width, v0 = -(vx * m.m03 + vy * m.m13) - r.yMin / r.height;
            var px = rt.Pixels;
            // The texels are read here directly, bilinear and clamped to the edges (Texture.Sample is slow in a debug build).
            Color32[] tp = (tex as Texture2D)?.px;
            Color[] rp = (tex as RenderTexture)?.Pixels;
            int w = rt.width, tw = tex?.width ?? 0, th = tex?.height ?? 0, x0 = (int)MathF.Floor(box.xMin), x1 = (int)MathF.Ceiling(box.xMax);
            Parallel.For((int)MathF.Floor(box.yMin), (int)MathF.Ceiling(box.yMax), y =>
            {
                for (int x = x0; x < x1; x++)
                {
                    float u = u0 + (x + 0.5f) * ux + (y + 0.5f) * uy, v = v0 + (x + 0.5f) * vx + (y + 0.5f) * vy;
                    if (!(u >= 0f && u < 1f && v >= 0f && v < 1f)) continue;
                    var s = col;
                    if (tex != null)
                    {
                        float fx = (uv.x + u * uv.width) * tw - 0.5f, fy = (uv.y + v * uv.height) * th - 0.5f;
                        int ix = (int)(fx + 1f) - 1, iy = (int)(fy + 1f) - 1;
                        float tx = fx - ix, ty = fy - iy;
                        int xa = Math.Clamp(ix, 0, tw - 1), xb = Math.Clamp(ix + 1, 0, tw - 1), ya = Math.Clamp(iy, 0, th - 1) * tw, yb = Math.Clamp(iy + 1, 0, th - 1) * tw;
                        float w00 = (1f - tx) * (1f - ty), w10 = tx * (1f - ty), w01 = (1f - tx) * ty, w11 = tx * ty;
                        if (tp != null)
                        {
                            Color32 p00 = tp[ya + xa], p10 = tp[ya + xb], p01 = tp[yb + xa], p11 = tp[yb + xb];
                            s.r *= (p00.r * w00 + p10.r * w10 + p01.r * w01 + p11.r * w11) / 255f;
                            s.g *= (p00.g * w00 + p10.g * w10 + p01.g * w01 + p11.g * w11) / 255f;
                            s.b *= (p00.b * w00 + p10.b * w10 + p01.b * w01 + p11.b * w11) / 255f;
                            s.a *= (p00.a * w00 + p10.a * w10 + p01.a * w01 + p11.a * w11) / 255f;
                        }
                        else
                        {
                            Color p00 = rp[ya + xa], p10 = rp[ya + xb], p01 = rp[yb + xa], p11 = rp[yb + xb];
                            s.r *= p00.r * w00 + p10.r * w10 + p01.r * w01 + p11.r * w11;
                            s.g *= p00.g * w00 + p10.g * w10 + p01.g * w01 + p11.g * w11;
                            s.b *= p00.b * w00 + p10.b * w10 + p01.b * w01 + p11.b * w11;
                            s.a *= p00.a * w00 + p10.a * w10 + p01.a * w01 + p11.a * w11;
                        }
                    }
                    float a = Math.Clamp(s.a, 0f, 1f);
                    var d = px[y * w + x];
                    px[y * w + x] = new Color(s.r * a + d.r * (1f - a), s.g * a + d.g * (1f - a), s.b * a + d.b * (1f - a), a + d.a * (1f - a));
                }
            });
        }

        // Plain unlit rasteriser: textured triangles, depth-tested, into the camera's target.
        sealed class Rasterizer
        {
            readonly Color[] _px; readonly float[] _z; readonly int _w, _h; readonly Matrix4x4 _vp;
            public Rasterizer(RenderTexture rt, Matrix4x4 vp) { _px = rt.Pixels; _w = rt.width; _h = rt.height; _vp = vp; _z = new float[_w * _h]; Array.Fill(_z, float.MaxValue); }

            public void Draw(Camera cam)
            {
                // A Skybox clear fills with backgroundColor here, unlike Unity, which draws the
                // scene's skybox for that flag.
                if (cam.clearFlags == CameraClearFlags.SolidColor || cam.clearFlags == CameraClearFlags.Skybox) Array.Fill(_px, cam.backgroundColor);
                var draws = new List<(int queue, Renderer r, int sub, Material mat)>();
                foreach (var go in GameObject.All())
                {
                    if (!go.activeInHierarchy || (cam.cullingMask & (1 << go.layer)) == 0) continue;
                    foreach (var r in go.GetComponents<Renderer>())
                    {
                        var mesh = r.DrawMesh;
                        if (!r.enabled || mesh == null) continue;
                        var mats = r.DrawMaterials;
                        for (int s = 0; s < Math.Min(mats.Length, mesh.subMeshCount); s++)
                            if (mats[s] != null && mesh.GetTopology(s) == MeshTopology.Triangles) draws.Add((mats[s].renderQueue, r, s, mats[s]));
                    }
                }
                var cache = new Dictionary<Renderer, Vector4[]>();
                // Draws are ordered only by render queue, with ties kept in GameObject.All order,
                // unlike Unity, which also sorts transparent objects back to front by distance.
                foreach (var d in draws.OrderBy(d => d.queue))
                {
                    if (!cache.TryGetValue(d.r, out var clip))
                    {
                        var world = d.r.WorldVertices();
                        clip = new Vector4[world.Length];
                        for (int i = 0; i < world.Length; i++) clip[i] = _vp * new Vector4(world[i].x, world[i].y, world[i].z, 1f);
                        cache[d.r] = clip;
                    }
                    DrawSub(clip, d.r.DrawMesh, d.sub, d.mat);
                }
            }

            struct V { public Vector4 c; public Vector2 uv; }
            Texture _tex; Color _col; Vector2 _scale, _offset; int _mode; float _cutoff;

            void DrawSub(Vector4[] clip, Mesh mesh, int sub, Material mat)
            {
                _tex = mat.mainTexture; _col = mat.color; _scale = mat.mainTextureScale; _offset = mat.mainTextureOffset;
                int q = mat.renderQueue;
                // Blending is picked from renderQueue here, unlike Unity, where the material's
                // shader decides. From 2500 up, pixels are alpha-blended and write no depth. From
                // 2450 to 2499, pixels are alpha-tested against _Cutoff. Anything lower is opaque.
                _mode = q >= 2500 ? 2 : q >= 2450 ? 1 : 0;
                _cutoff = mat.HasProperty("_Cutoff") ? mat.GetFloat("_Cutoff") : 0.5f;
                var uv = mesh.uv0; var tri = mesh.subs[sub];
                var poly = new List<V>(4);
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    poly.Clear();
                    for (int k = 0; k < 3; k++) { int vi = tri[i + k]; poly.Add(new V { c = clip[vi], uv = vi < uv.Length ? uv[vi] : Vector2.zero }); }
                    int all = 15, near = 0;
                    foreach (var p in poly)
                    {
                        all &= (p.c.x > p.c.w ? 1 : 0) | (p.c.x < -p.c.w ? 2 : 0) | (p.c.y > p.c.w ? 4 : 0) | (p.c.y < -p.c.w ? 8 : 0);
                        if (p.c.z < -p.c.w) near++;
                    }
                    if (all != 0 || near == 3) continue;
                    if (near > 0) ClipNear(poly);
                    for (int k = 1; k + 1 < poly.Count; k++) Raster(poly[0], poly[k], poly[k + 1]);
                }
            }

            // Sutherland-Hodgman against the near plane (z >= -w).
            static void ClipNear(List<V> poly)
            {
                var input = poly.ToList(); poly.Clear();
                for (int i = 0; i < input.Count; i++)
                {
                    V a = input[i], b = input[(i + 1) % input.Count];
                    float da = a.c.z + a.c.w, db = b.c.z + b.c.w;
                    if (da >= 0) poly.Add(a);
                    if ((da >= 0) != (db >= 0))
                    {
                        float t = da / (da - db);
                        poly.Add(new V { c = Vector4.LerpUnclamped(a.c, b.c, t), uv = Vector2.LerpUnclamped(a.uv, b.uv, t) });
                    }
                }
            }

            // Edge function, computed from a fixed vertex order so two triangles sharing an edge get exactly opposite values.
            static float Edge(float ax, float ay, float bx, float by, float px, float py)
            {
                if (ax < bx || (ax == bx && ay <= by)) return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
                return -((ax - bx) * (py - by) - (ay - by) * (px - bx));
            }
            // Pixels exactly on an edge go to one of the two triangles sharing it (no gaps, no double blending).
            static bool Inside(float e, float fx, float fy, float tx, float ty) => e > 0f || (e == 0f && (ty > fy || (ty == fy && tx > fx)));

            void Raster(V a, V b, V c)
            {
                float iwa = 1f / a.c.w, iwb = 1f / b.c.w, iwc = 1f / c.c.w;
                float ax = (a.c.x * iwa * 0.5f + 0.5f) * _w, ay = (a.c.y * iwa * 0.5f + 0.5f) * _h, az = a.c.z * iwa;
                float bx = (b.c.x * iwb * 0.5f + 0.5f) * _w, by = (b.c.y * iwb * 0.5f + 0.5f) * _h, bz = b.c.z * iwb;
                float cx = (c.c.x * iwc * 0.5f + 0.5f) * _w, cy = (c.c.y * iwc * 0.5f + 0.5f) * _h, cz = c.c.z * iwc;
                float area = Edge(ax, ay, bx, by, cx, cy);
                if (area == 0f || float.IsNaN(area)) return;
                if (area < 0f) { Raster(a, c, b); return; }
                float inv = 1f / area;
                int x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(ax, MathF.Min(bx, cx)))), x1 = Math.Min(_w - 1, (int)MathF.Ceiling(MathF.Max(ax, MathF.Max(bx, cx))));
                int y0 = Math.Max(0, (int)MathF.Floor(MathF.Min(ay, MathF.Min(by, cy)))), y1 = Math.Min(_h - 1, (int)MathF.Ceiling(MathF.Max(ay, MathF.Max(by, cy))));
                for (int y = y0; y <= y1; y++)
                {
                    float py = y + 0.5f;
                    for (int x = x0; x <= x1; x++)
                    {
                        float px = x + 0.5f;
                        float e0 = Edge(bx, by, cx, cy, px, py), e1 = Edge(cx, cy, ax, ay, px, py), e2 = Edge(ax, ay, bx, by, px, py);
                        if (!Inside(e0, bx, by, cx, cy) || !Inside(e1, cx, cy, ax, ay) || !Inside(e2, ax, ay, bx, by)) continue;
                        float w0 = e0 * inv, w1 = e1 * inv, w2 = e2 * inv;
                        float z = w0 * az + w1 * bz + w2 * cz;
                        int idx = y * _w + x;
                        if (z < -1f || z > 1f || z > _z[idx]) continue;
                        float pw = w0 * iwa + w1 * iwb + w2 * iwc;
                        float u = (w0 * a.uv.x * iwa + w1 * b.uv.x * iwb + w2 * c.uv.x * iwc) / pw;
                        float v = (w0 * a.uv.y * iwa + w1 * b.uv.y * iwb + w2 * c.uv.y * iwc) / pw;
                        var col = _tex != null ? _tex.Sample(u * _scale.x + _offset.x, v * _scale.y + _offset.y) * _col : _col;
                        if (_mode == 2)
                        {
                            var d = _px[idx]; float sa = Mathf.Clamp01(col.a);
                            _px[idx] = new Color(col.r * sa + d.r * (1f - sa), col.g * sa + d.g * (1f - sa), col.b * sa + d.b * (1f - sa), sa + d.a * (1f - sa));
                            continue;
                        }
                        if (_mode == 1 && col.a < _cutoff) continue;
                        col.a = 1f;
                        _px[idx] = col; _z[idx] = z;
                    }
                }
            }
        }
    }
}
