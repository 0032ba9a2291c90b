/*
 * Decides which baked mesh triangles and which source pixels a face expression image lands on,
 * then puts expression textures on the face shell, the patch or the projection material. The
 * triangle passes move baked vertices to world space through sourceRenderer and project them with
 * a probe camera into viewport space. They keep only triangles whose viewport centroid lies in the
 * face mask ellipse. One pass then keeps triangles near a depth percentile along the patch frame's
 * forward axis, and the other rasterizes them into per-pixel nearest and second-nearest buffers.
 * The mask helpers narrow, clip or grow bool pixel masks laid out row by row. The apply methods
 * pick the path by mode and share baked textures through _projectedTextureCache and PNG files at
 * the cache paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Returns a new triangle mask holding the allowed, in-region triangles whose centroid depth
    /// along the patch forward axis is at most a percentile of the core-mask depths plus
    /// shellSurfaceDepthTolerance. It returns allowedTriangles unchanged when an input is missing,
    /// when there are too few samples or when too few triangles survive, so callers may get back
    /// null.
    /// </summary>
    private bool[] FilterTrianglesToPreferredShellSurface(Camera probeCamera, Mesh bakedMesh, int[] triangles, bool[] allowedTriangles)
    {
        // modelRoot is required because without it GetPatchLocalCoordinates returns the world
        // point itself, and z would then not be a depth in the patch frame.
        if (probeCamera == null || bakedMesh == null || triangles == null || triangles.Length < 3 ||
            sourceRenderer == null || modelRoot == null)
        {
            return allowedTriangles;
        }

        // Unity's Mesh.vertices hands back a new array on each access, so it is read once here
        // instead of inside the triangle loop.
        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return allowedTriangles;
        }

        // Integer division drops trailing indices that do not form a whole triangle; 10 indices
        // give 3 triangles.
        int triCount = triangles.Length / 3;
        float[] triangleViewDepth = new float[triCount];
        for (int i = 0; i < triangleViewDepth.Length; i++)
        {
            // NaN marks every triangle the first pass skips, so the second pass can reject them
            // with one IsNaN test.
            triangleViewDepth[i] = float.NaN;
        }

        List<float> keptViewDepths = new List<float>(triCount);
        for (int tri = 0; tri < triCount; tri++)
        {
            // A null allowedTriangles admits every triangle, while a short array rejects each
            // triangle past its end.
            if (allowedTriangles != null && (tri >= allowedTriangles.Length || !allowedTriangles[tri]))
            {
                continue;
            }

            int triStart = tri * 3;
            int i0 = triangles[triStart];
            int i1 = triangles[triStart + 1];
            int i2 = triangles[triStart + 2];
            // Out-of-range indices skip the triangle instead of throwing on the vertex lookup.
            if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length)
            {
                continue;
            }

            Vector3 world0 = sourceRenderer.transform.TransformPoint(vertices[i0]);
            Vector3 world1 = sourceRenderer.transform.TransformPoint(vertices[i1]);
            Vector3 world2 = sourceRenderer.transform.TransformPoint(vertices[i2]);
            Vector3 src0 = probeCamera.WorldToViewportPoint(world0);
            Vector3 src1 = probeCamera.WorldToViewportPoint(world1);
            Vector3 src2 = probeCamera.WorldToViewportPoint(world2);
            // Viewport z is the distance in front of the camera, so a triangle with any vertex on
            // or behind the camera plane is dropped before the region test.
            if (src0.z <= 0f || src1.z <= 0f || src2.z <= 0f ||
                !IsTriangleInsideShellRegion(world0, world1, world2, src0, src1, src2))
            {
                continue;
            }

            Vector3 worldCentroid = (world0 + world1 + world2) / 3f;
            // Depth is taken in the patch frame rather than from camera z, so the threshold
            // follows the patch's forward axis whatever the probe camera's angle.
            Vector3 localCentroid = GetPatchLocalCoordinates(worldCentroid);
            // Every in-region triangle gets a depth here, but only those whose viewport centroid
            // is inside the core mask feed the percentile.
            triangleViewDepth[tri] = localCentroid.z;

            float centroidU = (src0.x + src1.x + src2.x) / 3f;
            float centroidV = (src0.y + src1.y + src2.y) / 3f;
            if (IsInsideShellSourceCoreMask(centroidU, centroidV))
            {
                keptViewDepths.Add(localCentroid.z);
            }
        }

        // The minimum sample count is CustomExpressionLabelMaxLength; with fewer samples the input
        // mask is returned untouched.
        if (keptViewDepths.Count < CustomExpressionLabelMaxLength)
        {
            AppendDebugLog("FilterTrianglesToPreferredShellSurface fallback: insufficient depth samples.");
            return allowedTriangles;
        }

        keptViewDepths.Sort();
        // With 101 samples and a percentile of 0.25, round(100 × 0.25) = 25 picks the 26th
        // smallest depth; the clamp keeps the index valid for percentiles outside 0..1.
        int thresholdIndex = Mathf.Clamp(Mathf.RoundToInt((keptViewDepths.Count - 1) * shellSurfaceDepthPercentile), 0, keptViewDepths.Count - 1);
        float depthThreshold = keptViewDepths[thresholdIndex] + shellSurfaceDepthTolerance;

        bool[] filteredTriangles = new bool[triCount];
        int keptCount = 0;
        for (int tri = 0; tri < triCount; tri++)
        {
            if (allowedTriangles != null && (tri >= allowedTriangles.Length || !allowedTriangles[tri]))
            {
                continue;
            }

            float depth = triangleViewDepth[tri];
            // Core-mask membership is not needed here; any triangle that got a depth in the first
            // pass is kept if it is no deeper than the threshold.
            if (float.IsNaN(depth) || depth > depthThreshold)
            {
                continue;
            }

            filteredTriangles[tri] = true;
            keptCount++;
        }

        // A second fallback keeps the caller's mask when the threshold leaves too few triangles.
        if (keptCount < CustomExpressionLabelMaxLength)
        {
            AppendDebugLog(string.Format("FilterTrianglesToPreferredShellSurface fallback: kept={0} threshold={1:F4}", keptCount, depthThreshold));
            return allowedTriangles;
        }

        AppendDebugLog(string.Format("FilterTrianglesToPreferredShellSurface kept={0}/{1} percentile={2:F2} threshold={3:F4}",
            keptCount, triCount, shellSurfaceDepthPercentile, depthThreshold));
        return filteredTriangles;
    }

    /// <summary>
    /// Rasterizes each allowed, in-region triangle into a width × height grid over viewport space
    /// and keeps the nearest and second-nearest distinct triangle per pixel by interpolated camera
    /// depth. Pixels the sourceMask rejects take no part. Returns allowedTriangles unchanged on bad
    /// input.
    /// </summary>
    private bool[] BuildVisibleProjectionTriangles(
        Camera probeCamera,
        Mesh bakedMesh,
        int[] triangles,
        bool[] allowedTriangles,
        int width,
        int height,
        bool[] sourceMask)
    {
        if (probeCamera == null || bakedMesh == null || triangles == null || triangles.Length < 3 || width <= 0 || height <= 0)
        {
            return allowedTriangles;
        }

        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return allowedTriangles;
        }

        int triCount = triangles.Length / 3;
        // The buffers are indexed py * width + px, with row 0 at viewport v = 0.
        float[] nearestViewDepth = new float[width * height];
        float[] secondViewDepth = new float[width * height];
        int[] nearestTriangle = new int[width * height];
        int[] secondTriangle = new int[width * height];
        for (int i = 0; i < nearestViewDepth.Length; i++)
        {
            // Infinite depth lets the first covering triangle always win, and -1 means no
            // triangle.
            nearestViewDepth[i] = float.PositiveInfinity;
            secondViewDepth[i] = float.PositiveInfinity;
            nearestTriangle[i] = -1;
            secondTriangle[i] = -1;
        }

        for (int tri = 0; tri < triCount; tri++)
        {
            if (allowedTriangles != null && (tri >= allowedTriangles.Length || !allowedTriangles[tri]))
            {
                continue;
            }

            int triStart = tri * 3;
            int i0 = triangles[triStart];
            int i1 = triangles[triStart + 1];
            int i2 = triangles[triStart + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length)
            {
                continue;
            }

            Vector3 world0 = sourceRenderer.transform.TransformPoint(vertices[i0]);
            Vector3 world1 = sourceRenderer.transform.TransformPoint(vertices[i1]);
            Vector3 world2 = sourceRenderer.transform.TransformPoint(vertices[i2]);
            Vector3 src0 = probeCamera.WorldToViewportPoint(world0);
            Vector3 src1 = probeCamera.WorldToViewportPoint(world1);
            Vector3 src2 = probeCamera.WorldToViewportPoint(world2);
            if (src0.z <= 0f || src1.z <= 0f || src2.z <= 0f ||
                !IsTriangleInsideShellRegion(world0, world1, world2, src0, src1, src2))
            {
                continue;
            }

            // Viewport 0..1 maps onto pixel coordinates 0..width-1; with width 256, x = 0.5 gives
            // 127.5.
            Vector2 p0 = new Vector2(src0.x * (width - 1), src0.y * (height - 1));
            Vector2 p1 = new Vector2(src1.x * (width - 1), src1.y * (height - 1));
            Vector2 p2 = new Vector2(src2.x * (width - 1), src2.y * (height - 1));

            // This is twice the triangle's screen area; degenerate slivers are skipped before they
            // can give unstable barycentrics.
            float area = Mathf.Abs((p1.x - p0.x) * (p2.y - p0.y) - (p1.y - p0.y) * (p2.x - p0.x));
            if (area <= 0.0001f)
            {
                continue;
            }

            // The bounding box is floored and ceiled and then clamped to the grid, so a triangle
            // partly off screen rasterizes only its on-screen part.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))), 0, width - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))), 0, width - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))), 0, height - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))), 0, height - 1);
            for (int py = minY; py <= maxY; py++)
            {
                for (int px = minX; px <= maxX; px++)
                {
                    // A null sourceMask lets every pixel through.
                    if (sourceMask != null)
                    {
                        int maskIndex = py * width + px;
                        if (maskIndex < 0 || maskIndex >= sourceMask.Length || !sourceMask[maskIndex])
                        {
                            continue;
                        }
                    }

                    // Coverage is sampled at the pixel centre.
                    Vector2 sample = new Vector2(px + 0.5f, py + 0.5f);
                    Vector3 bary;
                    if (!TryComputeBarycentric(sample, p0, p1, p2, out bary))
                    {
                        continue;
                    }
                    // The small negative tolerance lets pixels on a shared edge count for both
                    // neighbouring triangles.
                    if (bary.x < -0.0001f || bary.y < -0.0001f || bary.z < -0.0001f)
                    {
                        continue;
                    }

                    // Camera depth is interpolated linearly across the triangle in screen space.
                    float depth = (src0.z * bary.x) + (src1.z * bary.y) + (src2.z * bary.z);
                    if (depth <= 0f)
                    {
                        continue;
                    }

                    int pixelIndex = py * width + px;
                    // A new nearest must be closer by more than 0.0001; the old nearest drops to
                    // second unless it is the same triangle, so one triangle never holds both
                    // slots.
                    if (depth < nearestViewDepth[pixelIndex] - 0.0001f)
                    {
                        if (nearestTriangle[pixelIndex] != tri)
                        {
                            secondViewDepth[pixelIndex] = nearestViewDepth[pixelIndex];
                            secondTriangle[pixelIndex] = nearestTriangle[pixelIndex];
                        }
                        nearestViewDepth[pixelIndex] = depth;
                        nearestTriangle[pixelIndex] = tri;
                        continue;
                    }

                    // Otherwise a different triangle can still take the second slot if it beats
                    // the current second depth.
                    if (tri != nearestTriangle[pixelIndex] && depth < secondViewDepth[pixelIndex] - 0.0001f)
                    {
                        secondViewDepth[pixelIndex] = depth;
                        secondTriangle[pixelIndex] = tri;
                    }
                }
            }
        }

        bool[] visibleTriangles = new bool[triCount];
        int secondSurfacePixels = 0;
        for (int i = 0; i < nearestTriangle.Length; i++)
        {
            // Where two distinct triangles cover a pixel, the farther one is marked. With tri 5 at
            // depth 1.00 and tri 9 at 1.02, tri 9 is marked. The nearest is used only where one
            // triangle covers the pixel.
            int chosenTriangle = secondTriangle[i] >= 0 ? secondTriangle[i] : nearestTriangle[i];
            if (secondTriangle[i] >= 0)
            {
                secondSurfacePixels++;
            }
            if (chosenTriangle >= 0 && chosenTriangle < visibleTriangles.Length)
            {
                visibleTriangles[chosenTriangle] = true;
            }
        }

        AppendDebugLog(string.Format("BuildVisibleProjectionTriangles preferSecondSurface secondSurfacePixels={0} triCount={1}",
            secondSurfacePixels, triCount));
        return visibleTriangles;
    }

    /// <summary>
    /// Tests only the viewport centroid of the triangle against the projection face mask ellipse,
    /// widened by shellRegionScreenMaskScale.
    /// </summary>
    private bool IsTriangleInsideShellRegion(
        Vector3 world0,
        Vector3 world1,
        Vector3 world2,
        Vector3 src0,
        Vector3 src1,
        Vector3 src2)
    {
        float centroidU = (src0.x + src1.x + src2.x) / 3f;
        float centroidV = (src0.y + src1.y + src2.y) / 3f;
        return IsInsideExpandedProjectionFaceMask(centroidU, centroidV, shellRegionScreenMaskScale);
    }

    /// <summary>
    /// Takes the patch frame from one of three places, in this order: the bind-pose head frame,
    /// which follows the head bone; the modelRoot transform; or the raw local values read as world
    /// values. The directions are normalized, and the origin is moved as a point, so translation
    /// applies.
    /// </summary>
    private void GetPatchFrameWorldBasis(out Vector3 originWorld, out Vector3 forwardWorld, out Vector3 upWorld)
    {
        if (_bindPoseFrameActive && headBone != null)
        {
            // _meshToHeadLocal is applied to the patch values first, then the head bone's
            // local-to-world matrix.
            Matrix4x4 headToWorld = headBone.localToWorldMatrix * _meshToHeadLocal;
            originWorld = headToWorld.MultiplyPoint3x4(patchCenterLocal);
            forwardWorld = headToWorld.MultiplyVector(patchForwardLocal).normalized;
            upWorld = headToWorld.MultiplyVector(patchUpLocal).normalized;
            return;
        }

        if (modelRoot != null)
        {
            originWorld = modelRoot.TransformPoint(patchCenterLocal);
            forwardWorld = modelRoot.TransformDirection(patchForwardLocal).normalized;
            upWorld = modelRoot.TransformDirection(patchUpLocal).normalized;
            return;
        }

        originWorld = patchCenterLocal;
        forwardWorld = patchForwardLocal.normalized;
        upWorld = patchUpLocal.normalized;
    }

    /// <summary>
    /// Expresses a world point in the patch frame as (right, up, forward) offsets from the patch
    /// centre. Without modelRoot it returns the world point unchanged, even when the bind-pose
    /// frame is active.
    /// </summary>
    private Vector3 GetPatchLocalCoordinates(Vector3 worldPoint)
    {
        if (modelRoot == null)
        {
            return worldPoint;
        }

        Vector3 originWorld;
        Vector3 forwardWorld;
        Vector3 upWorld;
        GetPatchFrameWorldBasis(out originWorld, out forwardWorld, out upWorld);
        // Cross(up, forward) gives right in Unity's left-handed axes: up (0,1,0) and forward
        // (0,0,1) give (1,0,0). If up and forward are not perpendicular, the dot products below
        // are projections, not exact coordinates.
        Vector3 rightWorld = Vector3.Cross(upWorld, forwardWorld).normalized;
        Vector3 relative = worldPoint - originWorld;
        return new Vector3(
            Vector3.Dot(relative, rightWorld),
            Vector3.Dot(relative, upWorld),
            Vector3.Dot(relative, forwardWorld));
    }

    /// <summary>
    /// Ellipse test in viewport uv; with shellUseCoreFaceMask off, every point passes. For centre
    /// (0.5,0.5) and radius (0.2,0.3), the point (0.6,0.5) gives dx = 0.5, and 0.25 ≤ 1 puts it
    /// inside.
    /// </summary>
    private bool IsInsideShellSourceCoreMask(float u, float v)
    {
        if (!shellUseCoreFaceMask)
        {
            return true;
        }

        // Radii are floored at 0.001 so a zero radius cannot divide by zero.
        float dx = (u - shellSourceMaskCenter.x) / Mathf.Max(0.001f, shellSourceMaskRadius.x);
        float dy = (v - shellSourceMaskCenter.y) / Mathf.Max(0.001f, shellSourceMaskRadius.y);
        return (dx * dx + dy * dy) <= 1f;
    }

    /// <summary>
    /// Returns a new mask holding the selected pixels whose pixel-centre uv lies inside the
    /// ellipse. A null or wrongly sized input comes back as the same array.
    /// </summary>
    private static bool[] RestrictMaskToEllipse(bool[] selected, int width, int height, Vector2 center, Vector2 radius)
    {
        if (selected == null || selected.Length != width * height || width <= 0 || height <= 0)
        {
            return selected;
        }

        bool[] restricted = new bool[selected.Length];
        float radiusX = Mathf.Max(0.001f, radius.x);
        float radiusY = Mathf.Max(0.001f, radius.y);
        for (int y = 0; y < height; y++)
        {
            // Pixel centres map to uv as (index + 0.5) / size, so x = 0 in a width of 4 gives u =
            // 0.125.
            float v = (y + 0.5f) / Mathf.Max(1f, height);
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                if (!selected[index])
                {
                    continue;
                }

                float u = (x + 0.5f) / Mathf.Max(1f, width);
                float dx = (u - center.x) / radiusX;
                float dy = (v - center.y) / radiusY;
                if ((dx * dx + dy * dy) <= 1f)
                {
                    restricted[index] = true;
                }
            }
        }

        return restricted;
    }

    /// <summary>
    /// Returns a new mask of the selected pixels that IsInsideExpressionFeatureMask accepts for the
    /// key; the input is returned as-is when null or wrongly sized.
    /// </summary>
    private bool[] RestrictMaskToExpressionFeatures(bool[] selected, int width, int height, string expressionKey)
    {
        if (selected == null || selected.Length != width * height || width <= 0 || height <= 0)
        {
            return selected;
        }

        bool[] restricted = new bool[selected.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                if (!selected[index])
                {
                    continue;
                }

                if (IsInsideExpressionFeatureMask(expressionKey, width, height, x, y))
                {
                    restricted[index] = true;
                }
            }
        }

        return restricted;
    }

    /// <summary>
    /// Builds an RGBA texture of the expression's size that shows expression pixels inside an
    /// overlay mask and is fully transparent elsewhere. The caller owns the returned texture.
    /// overlayMask stays null when null is returned.
    /// </summary>
    private Texture2D BuildFaceShellOverlayTexture(string expressionKey, Texture2D expressionTexture, out bool[] overlayMask)
    {
        overlayMask = null;
        if (expressionTexture == null || NeutralTexture == null)
        {
            return null;
        }

        // GetPixels32 needs both textures to be CPU-readable.
        Color32[] expressionPixels = expressionTexture.GetPixels32();
        Color32[] neutralPixels = NeutralTexture.GetPixels32();
        // NeutralTexture must share the expression texture's dimensions, because pixels are paired
        // by index; otherwise no overlay is built.
        if (expressionPixels == null || neutralPixels == null || expressionPixels.Length != expressionTexture.width * expressionTexture.height
            || neutralPixels.Length != expressionPixels.Length)
        {
            return null;
        }

        // Content is cut to the head before the delta test, so pixels outside the head never count
        // as changes.
        bool[] contentMask = BuildSourceContentMask(expressionPixels, expressionTexture.width, expressionTexture.height);
        contentMask = RestrictSourceSelectionToHead(contentMask, expressionTexture.width, expressionTexture.height);
        bool[] deltaMask = new bool[expressionPixels.Length];
        int deltaCount = 0;
        for (int i = 0; i < expressionPixels.Length; i++)
        {
            if (!contentMask[i])
            {
                continue;
            }
            if (!HasMeaningfulDelta(expressionPixels[i], neutralPixels[i]))
            {
                continue;
            }
            deltaMask[i] = true;
            deltaCount++;
        }

        // When the delta mode finds no changed pixel, the whole head content is used, so an
        // expression equal to neutral still shows rather than an empty shell.
        overlayMask = shellUseDeltaOverlay && deltaCount > 0 ? deltaMask : contentMask;
        // Dilation runs before the ellipse clip, so grown edges can never spill past the ellipse.
        overlayMask = DilateMask(overlayMask, expressionTexture.width, expressionTexture.height, shellDeltaDilateRadius);
        overlayMask = RestrictMaskToEllipse(overlayMask, expressionTexture.width, expressionTexture.height, shellSourceMaskCenter, shellSourceMaskRadius);

        Texture2D overlayTexture = new Texture2D(expressionTexture.width, expressionTexture.height, TextureFormat.RGBA32, false, false)
        {
            name = "FaceShellOverlay_" + expressionKey,
        };
        Color32[] overlayPixels = new Color32[expressionPixels.Length];
        for (int i = 0; i < overlayPixels.Length; i++)
        {
            if (!overlayMask[i])
            {
                overlayPixels[i] = new Color32(0, 0, 0, 0);
                continue;
            }

            Color32 expressionPixel = expressionPixels[i];
            // Alpha comes from the neutral pixel when it has any, and from the expression pixel
            // only where neutral alpha is zero.
            overlayPixels[i] = new Color32(
                expressionPixel.r,
                expressionPixel.g,
                expressionPixel.b,
                neutralPixels[i].a > 0 ? (byte)Mathf.Min(255, neutralPixels[i].a) : expressionPixel.a);
        }

        overlayTexture.SetPixels32(overlayPixels);
        // The texture stays readable, so later GetPixels32 or EncodeToPNG calls on it keep
        // working.
        overlayTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        AppendDebugLog(string.Format("BuildFaceShellOverlayTexture key={0} deltaCount={1} useDelta={2}",
            expressionKey, deltaCount, shellUseDeltaOverlay));
        // Diagnostics are written from a separate copy that is destroyed right away, leaving the
        // returned texture as it is.
        Texture2D overlayCopy = CloneReadableTexture(overlayTexture);
        SaveDiagnosticTexture(overlayCopy, "debug_shell_overlay_" + expressionKey);
        Destroy(overlayCopy);
        return overlayTexture;
    }

    /// <summary>
    /// Grows every set pixel into a filled disc of the given radius. The half-width of each disc
    /// row is precomputed. For radius 2, row offsets -2..2 get spans 0, 1, 2, 1, 0, so each set
    /// pixel paints 13 pixels. A radius of zero or less returns source unchanged.
    /// </summary>
    private static bool[] DilateMask(bool[] source, int width, int height, int radius)
    {
        if (source == null || source.Length != width * height || width <= 0 || height <= 0 || radius <= 0)
        {
            return source;
        }

        bool[] dilated = new bool[source.Length];
        int radiusSquared = radius * radius;
        int[] dxSpanByOffsetY = new int[radius * 2 + 1];
        for (int offsetY = -radius; offsetY <= radius; offsetY++)
        {
            dxSpanByOffsetY[offsetY + radius] = Mathf.FloorToInt(Mathf.Sqrt(radiusSquared - offsetY * offsetY));
        }

        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                if (!source[rowOffset + x])
                {
                    continue;
                }

                for (int offsetY = -radius; offsetY <= radius; offsetY++)
                {
                    int ny = y + offsetY;
                    if (ny < 0 || ny >= height)
                    {
                        continue;
                    }
                    int dxSpan = dxSpanByOffsetY[offsetY + radius];
                    int minX = x - dxSpan;
                    int maxX = x + dxSpan;
                    if (minX < 0)
                    {
                        minX = 0;
                    }
                    if (maxX > width - 1)
                    {
                        maxX = width - 1;
                    }
                    int dilatedRowOffset = ny * width;
                    for (int nx = minX; nx <= maxX; nx++)
                    {
                        dilated[dilatedRowOffset + nx] = true;
                    }
                }
            }
        }

        return dilated;
    }

    /// <summary>
    /// Stores the inspector values once, on the first call, so toggling back and forth restores
    /// them instead of compounding changes. Bust mode moves the mask centre to v = 0.5, raises the
    /// vertical radius to at least 0.40 (0.3 becomes 0.40, 0.5 stays 0.5) and lowers the
    /// head-weight threshold to at most 0.05.
    /// </summary>
    private void ApplyBustModeProjectionMask(bool bustMode)
    {
        if (!_defaultProjectionFaceMaskCaptured)
        {
            _defaultProjectionFaceMaskCenter = projectionFaceMaskCenter;
            _defaultProjectionFaceMaskRadius = projectionFaceMaskRadius;
            _defaultProjectionTriangleHeadWeightThreshold = projectionTriangleHeadWeightThreshold;
            _defaultProjectionFaceMaskCaptured = true;
        }

        _bustMode = bustMode;

        if (bustMode)
        {
            projectionFaceMaskCenter = new Vector2(_defaultProjectionFaceMaskCenter.x, 0.5f);
            projectionFaceMaskRadius = new Vector2(
                _defaultProjectionFaceMaskRadius.x,
                Mathf.Max(_defaultProjectionFaceMaskRadius.y, 0.40f));
            projectionTriangleHeadWeightThreshold = Mathf.Min(_defaultProjectionTriangleHeadWeightThreshold, 0.05f);
            return;
        }

        projectionFaceMaskCenter = _defaultProjectionFaceMaskCenter;
        projectionFaceMaskRadius = _defaultProjectionFaceMaskRadius;
        projectionTriangleHeadWeightThreshold = _defaultProjectionTriangleHeadWeightThreshold;
    }

    /// <summary>
    /// Scale multiplies both radii and is floored at 0.01; with radius 0.3 and scale 1.2, the
    /// radius tested is 0.36.
    /// </summary>
    private bool IsInsideExpandedProjectionFaceMask(float u, float v, float scale)
    {
        float radiusX = Mathf.Max(0.001f, projectionFaceMaskRadius.x * Mathf.Max(0.01f, scale));
        float radiusY = Mathf.Max(0.001f, projectionFaceMaskRadius.y * Mathf.Max(0.01f, scale));
        float dx = (u - projectionFaceMaskCenter.x) / radiusX;
        float dy = (v - projectionFaceMaskCenter.y) / radiusY;
        return (dx * dx + dy * dy) <= 1f;
    }

    /// <summary>
    /// Shows a texture on the face shell, building a delta overlay first when shellUseDeltaOverlay
    /// is set and the texture is a Texture2D. If the overlay build returns null, the caller's
    /// texture is shown as is and _appliedFaceShellTexture stays null, so that texture is never
    /// destroyed here.
    /// </summary>
    private bool ApplyFaceShellExpressionTexture(Texture texture, string expressionKey)
    {
        EnsureFaceShellObjects();
        if (faceShellRenderer == null || _faceShellMaterial == null || texture == null)
        {
            AppendDebugLog("ApplyFaceShellExpressionTexture failed key=" + expressionKey + ": shell unavailable.");
            return false;
        }

        // Only an overlay this method created is destroyed, before a new one is built, so at most
        // one overlay is alive.
        if (_appliedFaceShellTexture != null)
        {
            UnityEngine.Object.Destroy(_appliedFaceShellTexture);
            _appliedFaceShellTexture = null;
        }

        if (shellUseDeltaOverlay)
        {
            Texture2D expressionTexture = texture as Texture2D;
            if (expressionTexture != null)
            {
                bool[] overlayMask;
                Texture2D overlayTexture = BuildFaceShellOverlayTexture(expressionKey, expressionTexture, out overlayMask);
                if (overlayTexture != null)
                {
                    _appliedFaceShellTexture = overlayTexture;
                    texture = overlayTexture;
                }
            }
        }

        // The shell mesh is rebuilt only when marked dirty or missing.
        if (_faceShellDirty || _faceShellMesh == null || faceShellRenderer.sharedMesh == null)
        {
            RebuildFaceShellMesh(expressionKey, null, 0, 0);
        }

        UpdateFaceShellProjectorMaterial(true);
        SetMaterialMainTexture(_faceShellMaterial, texture);
        faceShellRenderer.enabled = true;
        AppendDebugLog("ApplyFaceShellExpressionTexture key=" + expressionKey + " texture=" + (texture != null ? texture.name : "<null>"));
        SaveFaceShellProjectionDiagnostics(expressionKey, texture);
        SaveProjectionReproRender(expressionKey);
        return true;
    }

    private void SetFaceShellVisible(bool visible)
    {
        if (faceShellRenderer == null)
        {
            return;
        }

        faceShellRenderer.enabled = visible;
    }

    /// <summary>
    /// Loads a cached projected PNG for the key, sets its sampling and stores it in the cache. It
    /// returns null when the path is blank, the file is missing or decoding fails. Cancellation is
    /// rethrown to the caller; other exceptions are logged and give null.
    /// </summary>
    private async UniTask<Texture2D> TryLoadProjectedTextureAsync(string expressionKey, CancellationToken ct)
    {
        string projectedTexturePath = GetProjectedTextureCachePath(expressionKey);
        if (string.IsNullOrWhiteSpace(projectedTexturePath) || !File.Exists(projectedTexturePath))
        {
            return null;
        }

        try
        {
            Texture2D texture = await DecodePngTextureAsync(
                projectedTexturePath,
                ct,
                "TryLoadProjectedTexture key=" + expressionKey);
            if (texture == null)
            {
                return null;
            }
            texture.name = Path.GetFileNameWithoutExtension(projectedTexturePath);
            ConfigureProjectedRuntimeTexture(texture);
            StoreProjectedTexture(expressionKey, texture);
            return texture;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppendDebugLog("TryLoadProjectedTexture failed key=" + expressionKey + " error=" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// In face shell mode, the original projection texture is restored and the shell shows the
    /// expression. Otherwise a new bake is needed, which requires AllowProjectionBake and a
    /// projection target; bake exceptions are caught and logged.
    /// </summary>
    private bool ApplyProjectedExpressionTexture(string expressionKey, Texture2D expressionTexture)
    {
        if (!UsesTextureProjection || expressionTexture == null)
        {
            return false;
        }

        if (UsesFaceShellOverlay)
        {
            RestoreOriginalProjectionTexture();
            bool applied = ApplyFaceShellExpressionTexture(expressionTexture, expressionKey);
            if (applied)
            {
                UpdatePatchVisibility();
            }
            return applied;
        }

        if (!AllowProjectionBake)
        {
            AppendDebugLog("ApplyProjectedExpressionTexture skipped: projection bake disabled key=" + expressionKey);
            LogLipSyncWarning(string.Format(
                "[AITuberLipSync] projection bake disabled key={0}. 作成シーンで投影キャッシュを生成してください。", expressionKey));
            return false;
        }

        // The projection target is set up once here and then checked again below.
        if (_projectionMaterial == null || _originalProjectionTextureReadable == null)
        {
            EnsureProjectionTarget();
        }

        if (_projectionMaterial == null || _originalProjectionTextureReadable == null)
        {
            AppendDebugLog("ApplyProjectedExpressionTexture failed: projection target unavailable.");
            Debug.LogWarning("[FacePatch] ApplyProjectedExpressionTexture failed key=" + expressionKey + ": projection target unavailable. renderer=" + DescribeRenderer(sourceRenderer) + " debugLog=" + _debugLogPath);
            return false;
        }

        Texture2D bakedTexture;
        try
        {
            bakedTexture = BakeExpressionToProjectionTexture(expressionKey, expressionTexture);
        }
        catch (Exception ex)
        {
            AppendDebugLog("ApplyProjectedExpressionTexture bake exception key=" + expressionKey + " error=" + ex.Message);
            Debug.LogWarning("[FacePatch] ApplyProjectedExpressionTexture bake exception key=" + expressionKey + ": " + ex.Message + " debugLog=" + _debugLogPath);
            return false;
        }

        if (bakedTexture == null)
        {
            Debug.LogWarning("[FacePatch] ApplyProjectedExpressionTexture failed key=" + expressionKey + ": baked texture is null. debugLog=" + _debugLogPath);
            return false;
        }

        // The bake is cached and written to disk before it is applied, so it stays cached even
        // when the apply step fails.
        StoreProjectedTexture(expressionKey, bakedTexture);
        SafeSaveProjectedTexture(bakedTexture, expressionKey);
        if (!ApplyProjectedTexture(bakedTexture, expressionKey))
        {
            Debug.LogWarning("[FacePatch] ApplyProjectedExpressionTexture failed key=" + expressionKey + ": projected texture apply failed. debugLog=" + _debugLogPath);
            return false;
        }
        UpdatePatchVisibility();
        Debug.Log(string.Format("[FacePatch] ApplyProjectedExpressionTexture applied key={0} size={1}x{2} material={3}",
            expressionKey,
            bakedTexture.width,
            bakedTexture.height,
            _projectionMaterial != null ? _projectionMaterial.name : "<null>"));
        return true;
    }

    /// <summary>
    /// Pre-bakes a projection for the cache without applying it. It skips the neutral key (any
    /// case), keys already cached in memory or on disk, and meshes CanBakeProjectionFromCurrentMesh
    /// rejects.
    /// </summary>
    private void TryBakeAndSaveProjectedTexture(string expressionKey, Texture2D expressionTexture)
    {
        if (!AllowProjectionBake ||
            !UsesTextureProjection ||
            UsesFaceShellOverlay ||
            expressionTexture == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(expressionKey) ||
            string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Texture2D cachedTexture;
        if (_projectedTextureCache.TryGetValue(expressionKey, out cachedTexture) && cachedTexture != null)
        {
            return;
        }

        string projectedTexturePath = GetProjectedTextureCachePath(expressionKey);
        if (!string.IsNullOrWhiteSpace(projectedTexturePath) && File.Exists(projectedTexturePath))
        {
            return;
        }

        if (!CanBakeProjectionFromCurrentMesh())
        {
            AppendDebugLog("TryBakeAndSaveProjectedTexture skipped: mesh not readable key=" + expressionKey);
            return;
        }

        Texture2D bakedTexture = BakeExpressionToProjectionTexture(expressionKey, expressionTexture);
        if (bakedTexture == null)
        {
            return;
        }

        StoreProjectedTexture(expressionKey, bakedTexture);
        SafeSaveProjectedTexture(bakedTexture, expressionKey);
        AppendDebugLog(string.Format("TryBakeAndSaveProjectedTexture baked key={0} size={1}x{2}",
            expressionKey, bakedTexture.width, bakedTexture.height));
    }

    /// <summary>
    /// The projection target is refreshed when the material is missing or no longer among the
    /// renderer's materials. The texture is recorded as _appliedProjectionTexture, and a repro
    /// render is saved only when debugKey is given.
    /// </summary>
    private bool ApplyProjectedTexture(Texture2D texture, string debugKey = null)
    {
        if (texture == null)
        {
            AppendDebugLog("ApplyProjectedTexture failed: texture is null.");
            return false;
        }

        bool materialCurrent = IsProjectionMaterialCurrent();
        if (_projectionMaterial == null || !materialCurrent)
        {
            AppendDebugLog(string.Format("ApplyProjectedTexture refreshing projection target. material={0} current={1}",
                _projectionMaterial != null ? _projectionMaterial.name : "<null>",
                materialCurrent));
            EnsureProjectionTarget();
        }

        if (_projectionMaterial == null)
        {
            AppendDebugLog("ApplyProjectedTexture failed: projection material unavailable.");
            Debug.LogWarning("[FacePatch] ApplyProjectedTexture failed: projection material unavailable. renderer=" + DescribeRenderer(sourceRenderer) + " debugLog=" + _debugLogPath);
            return false;
        }

        ConfigureProjectedRuntimeTexture(texture);
        _appliedProjectionTexture = texture;
        SetMaterialMainTexture(_projectionMaterial, texture);
        AppendDebugLog(string.Format("ApplyProjectedTexture size={0}x{1} filter={2} wrap={3} aniso={4}",
            texture.width,
            texture.height,
            texture.filterMode,
            texture.wrapMode,
            texture.anisoLevel));
        if (!string.IsNullOrWhiteSpace(debugKey))
        {
            SaveProjectionReproRender(debugKey);
        }
        return true;
    }

    /// <summary>
    /// Matches by reference identity against each of the renderer's current materials.
    /// </summary>
    private bool IsProjectionMaterialCurrent()
    {
        if (_projectionMaterial == null || sourceRenderer == null)
        {
            return false;
        }

        Material[] materials = sourceRenderer.materials;
        if (materials == null || materials.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < materials.Length; i++)
        {
            if (ReferenceEquals(materials[i], _projectionMaterial))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Bilinear filtering with clamped wrap keeps the edges of the face image from sampling the
    /// opposite side.
    /// </summary>
    private static void ConfigureProjectedRuntimeTexture(Texture texture)
    {
        if (texture == null)
        {
            return;
        }

        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 1;
        texture.mipMapBias = 0f;
    }

    /// <summary>
    /// Overwrites the cache file for the key; encode and write errors are logged, not thrown.
    /// </summary>
    private void SafeSaveProjectedTexture(Texture2D texture, string key)
    {
        if (texture == null || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        string path = GetProjectedTextureCachePath(key);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.WriteAllBytes(path, texture.EncodeToPNG());
        }
        catch (Exception ex)
        {
            AppendDebugLog("SafeSaveProjectedTexture failed key=" + key + " error=" + ex.Message);
        }
    }

    /// <summary>
    /// Shows an expression in the current mode. Projection mode reuses a bake already made for the
    /// key (import, preload) and bakes otherwise; the projected patch overlay and the flat patch
    /// show the image on the patch.
    /// </summary>
    private bool ApplyExpressionTexture(Texture2D texture, string expressionKey)
    {
        if (texture == null)
        {
            return false;
        }

        // Patch overlay mode restores the original projection texture and hides the shell, so only
        // the patch shows the expression.
        if (UsesProjectedPatchOverlay)
        {
            RestoreOriginalProjectionTexture();
            SetFaceShellVisible(false);
            ApplyTexture(texture);
            UpdatePatchVisibility();
            return true;
        }

        // Without texture projection, only the flat patch is updated.
        if (!UsesTextureProjection)
        {
            ApplyTexture(texture);
            return true;
        }

        // A cached bake is reused only outside face shell mode; if applying it fails, control
        // falls through to the full bake path.
        if (!UsesFaceShellOverlay
            && !string.IsNullOrWhiteSpace(expressionKey)
            && _projectedTextureCache.TryGetValue(expressionKey, out Texture2D projectedTexture)
            && projectedTexture != null
            && ApplyProjectedTexture(projectedTexture, expressionKey))
        {
            SetFaceShellVisible(false);
            UpdatePatchVisibility();
            return true;
        }

        return ApplyProjectedExpressionTexture(expressionKey, texture);
    }

    /// <summary>
    /// A different texture already stored for the key is released first, which puts the original
    /// back if it was on the face, so replaced bakes do not leak.
    /// </summary>
    private void StoreProjectedTexture(string expressionKey, Texture2D texture)
    {
        if (string.IsNullOrWhiteSpace(expressionKey) || texture == null)
        {
            return;
        }

        // The reference check keeps a texture stored again under its own key from being released.
        if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D existing) && existing != null && !ReferenceEquals(existing, texture))
        {
            ReleaseProjectedTexture(expressionKey);
        }
        _projectedTextureCache[expressionKey] = texture;
    }

    /// <summary>
    /// Reads and decodes a PNG into a new texture owned by the caller, or returns null on empty
    /// data or a failed decode.
    /// </summary>
    private async UniTask<Texture2D> DecodePngTextureAsync(string path, CancellationToken ct, string logContext)
    {
        byte[] bytes = await ReadFileBytesAsync(path, ct, logContext);
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // LoadImage resizes this 2×2 texture to the image's size.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        if (!texture.LoadImage(bytes))
        {
            // The unused texture is destroyed on a failed decode so it is not left behind.
            Destroy(texture);
            AppendDebugLog(logContext + " decode failed path=" + path);
            return null;
        }
        return texture;
    }

    /// <summary>
    /// The largest channel difference, as a 0..1 fraction, must exceed expressionDiffThreshold.
    /// </summary>
    private bool HasMeaningfulDelta(Color32 expressionPixel, Color32 neutralPixel)
    {
        // Alpha is ignored. A red difference of 30 gives 30 / 255 ≈ 0.118, which counts when
        // expressionDiffThreshold is 0.1.
        int delta = Mathf.Max(
            Mathf.Abs(expressionPixel.r - neutralPixel.r),
            Mathf.Max(Mathf.Abs(expressionPixel.g - neutralPixel.g), Mathf.Abs(expressionPixel.b - neutralPixel.b)));
        return delta / 255f > expressionDiffThreshold;
    }

    /// <summary>
    /// Inside the face mask ellipse. A lip-sync variant changes only the mouth, so for those the
    /// upper half of the ellipse (viewport v runs bottom-up) is left out.
    /// </summary>
    private bool IsInsideExpressionFeatureMask(string expressionKey, int width, int height, int x, int y)
    {
        // Pixel centres are used, so y = 49 in a height of 100 gives v = 0.495, which a lip-sync
        // key keeps when the mask centre is at v = 0.5.
        float u = (x + 0.5f) / Mathf.Max(1, width);
        float v = (y + 0.5f) / Mathf.Max(1, height);
        if (!IsInsideExpandedProjectionFaceMask(u, v, 1f))
        {
            return false;
        }
        return !TryParseLipSyncVariantKey(expressionKey, out _, out _) || v <= projectionFaceMaskCenter.y;
    }

    private void SafeSaveTexture(Texture2D texture, string key)
    {
        // Nothing is written when the texture is null or the key has no cache path.
        string path = GetTextureCachePath(key);
        if (texture == null || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // As with projected textures, a failed write is logged and the in-memory copy stays.
        try
        {
            File.WriteAllBytes(path, texture.EncodeToPNG());
        }
        catch (Exception ex)
        {
            AppendDebugLog("SafeSaveTexture failed key=" + key + " error=" + ex.Message);
        }
    }
}
