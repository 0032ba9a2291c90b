/*
 * Places a face patch under the head bone and cleans expression textures against a neutral
 * reference image. ApplyPatchPose builds a world pose from the patch frame basis and converts it
 * into head-bone local space. It then makes the face shell copy the source renderer's local
 * transform. Expression processing snapshots the component settings and the neutral reference on
 * the main thread. ProcessExpressionPixelsCore changes the pixel array either inline or on the
 * thread pool, and ApplyExpressionProcessResult writes the result back to the texture.
 * _neutralReferenceCache is shared state between snapshot building and neutral loading, and it is
 * cleared whenever a new neutral texture is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Returns early unless patchRoot, headBone and modelRoot all exist. The right axis is up ×
    /// forward, so it is perpendicular to both basis vectors from GetPatchFrameWorldBasis.
    /// </summary>
    private void ApplyPatchPose(bool emitDebugLog)
    {
        if (patchRoot == null || headBone == null || modelRoot == null)
        {
            return;
        }

        GetPatchFrameWorldBasis(out Vector3 originWorld, out Vector3 forwardWorld, out Vector3 upWorld);
        Vector3 rightWorld = Vector3.Cross(upWorld, forwardWorld).normalized;
        // Abs makes the sign of the configured Z values irrelevant. Unflipped, a patchFrontZ of
        // -0.02 still pushes the patch 0.02 forward. Flipped, the patch moves |patchBackZ|
        // backward.
        float faceEntryOffset = facingFlipped ? -Mathf.Abs(patchBackZ) : Mathf.Abs(patchFrontZ);
        float faceNormalOffset = 0f;
        // Renderer enabling and opacity are handled here only when texture projection is off. With
        // projection on, this method leaves them alone.
        bool hideBaseMeshForDebug = !UsesTextureProjection;

        float opacity;
        // If the condition short-circuits before TryGetViewAdaptiveOffset runs, faceNormalOffset
        // stays 0 and the patch gets no sideways shift.
        if (!UsesTextureProjection && enableViewAdaptivePose && TryGetViewAdaptiveOffset(originWorld, forwardWorld, rightWorld, out faceNormalOffset, out opacity))
        {
            if (hideBaseMeshForDebug)
            {
                if (patchRenderer != null)
                {
                    // Opacity at or below 0.001 disables the renderer instead of drawing an
                    // invisible quad.
                    patchRenderer.enabled = opacity > 0.001f;
                }

                SetPatchOpacity(opacity);
            }
        }
        else if (hideBaseMeshForDebug)
        {
            // Without a usable view-adaptive result, the patch is shown at full opacity.
            if (patchRenderer != null)
            {
                patchRenderer.enabled = true;
            }

            SetPatchOpacity(1f);
        }

        // faceNormalOffset moves the patch along rightWorld, and faceEntryOffset moves it along
        // forwardWorld.
        Vector3 patchWorldPosition = originWorld + (rightWorld * faceNormalOffset) + (forwardWorld * faceEntryOffset);
        // Flipping the look direction turns the patch to face back toward the head, keeping
        // upWorld as up.
        Quaternion patchWorldRotation = Quaternion.LookRotation(facingFlipped ? -forwardWorld : forwardWorld, upWorld);

        // SetParent with worldPositionStays false leaves stale local values. The next three lines
        // rebuild them from the world pose, so the final world pose matches patchWorldPosition and
        // patchWorldRotation whatever the head bone's transform is.
        patchRoot.SetParent(headBone, false);
        patchRoot.localPosition = headBone.InverseTransformPoint(patchWorldPosition);
        patchRoot.localRotation = Quaternion.Inverse(headBone.rotation) * patchWorldRotation;
        // Dividing by the head bone's lossy scale keeps the patch's world size equal to patchSize.
        patchRoot.localScale = BuildLocalScaleForParent(headBone, patchSize);

        // The shell is synced after the patch pose is set and before visibility is updated.
        SyncFaceShellPoseToPatchPose();

        if (emitDebugLog)
        {
            AppendDebugLog("RefreshPatchPose modelRoot=" + DescribeTransform(modelRoot));
            AppendDebugLog("RefreshPatchPose headBone=" + DescribeTransform(headBone));
            AppendDebugLog(string.Format(
                "RefreshPatchPose baseWorld={0} world={1} lateralOffset={2:F4} faceOffset={3:F4} flipped={4}",
                FormatVector(originWorld),
                FormatVector(patchWorldPosition),
                faceNormalOffset,
                faceEntryOffset,
                facingFlipped));
            AppendDebugLog("RefreshPatchPose forwardLocal=" + FormatVector(patchForwardLocal) + " upLocal=" + FormatVector(patchUpLocal));
            AppendDebugLog("RefreshPatchPose forwardWorld=" + FormatVector(forwardWorld) + " upWorld=" + FormatVector(upWorld) + " rightWorld=" + FormatVector(rightWorld));
            AppendDebugLog("RefreshPatchPose patchRoot=" + DescribeTransform(patchRoot));
        }

        // Visibility is decided last, after both the patch and the shell have their final poses.
        UpdatePatchVisibility();
    }

    /// <summary>
    /// Copies the source renderer's local position, rotation and scale onto faceShellRoot under the
    /// same parent, so the shell overlays the source mesh exactly. If the source renderer has no
    /// parent, modelRoot is used instead. Nothing happens if the shell or the source renderer is
    /// missing.
    /// </summary>
    private void SyncFaceShellPoseToPatchPose()
    {
        if (faceShellRoot == null || sourceRenderer == null)
        {
            return;
        }

        Transform shellParent = sourceRenderer.transform.parent != null ? sourceRenderer.transform.parent : modelRoot;
        faceShellRoot.SetParent(shellParent, false);
        faceShellRoot.localPosition = sourceRenderer.transform.localPosition;
        faceShellRoot.localRotation = sourceRenderer.transform.localRotation;
        faceShellRoot.localScale = sourceRenderer.transform.localScale;
    }

    /// <summary>
    /// Widens the ref min/max extents of the vertices accepted in the patch frame and counts them.
    /// The extents are only widened, never reset, so the caller must seed them (for example
    /// ±infinity). A vertex counts only if it passes the capture mask (a null mask allows all), has
    /// a head-bone weight of at least 0.18, and, when useNormalFilter is set, has a world normal
    /// whose dot with forwardWorld is at least HeadBoundsFaceNormalDot. normals is read only when
    /// that filter is on. Returns true if any vertex was accepted.
    /// </summary>
    private bool ScanHeadBounds(
        Vector3[] vertices,
        Vector3[] normals,
        BoneWeight[] boneWeights,
        int headIndex,
        bool useNormalFilter,
        Vector3 originWorld,
        Vector3 rightWorld,
        Vector3 upWorld,
        Vector3 forwardWorld,
        ref float minRight,
        ref float maxRight,
        ref float minUp,
        ref float maxUp,
        ref float minForward,
        ref float maxForward,
        out int acceptedCount)
    {
        acceptedCount = 0;
        bool hasAcceptedBounds = false;
        // The mask is indexed by vertex number, so it must be at least as long as vertices.
        bool[] captureMask = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);

        for (int i = 0; i < vertices.Length; i++)
        {
            if (captureMask != null && !captureMask[i])
            {
                continue;
            }
            if (GetWeightForBone(boneWeights[i], headIndex) < 0.18f)
            {
                continue;
            }

            // The local normal is turned into world space and normalized before the dot product,
            // so the threshold compares cosines.
            if (useNormalFilter && Vector3.Dot(sourceRenderer.transform.TransformDirection(normals[i]).normalized, forwardWorld) < HeadBoundsFaceNormalDot)
            {
                continue;
            }

            // Projecting onto the three axes gives coordinates in the patch frame. For example,
            // relative (0.1, 0, 0.05) with right (1,0,0), up (0,1,0) and forward (0,0,1) gives
            // right 0.1, up 0 and forward 0.05.
            Vector3 worldVertex = sourceRenderer.transform.TransformPoint(vertices[i]);
            Vector3 relative = worldVertex - originWorld;
            float right = Vector3.Dot(relative, rightWorld);
            float up = Vector3.Dot(relative, upWorld);
            float forward = Vector3.Dot(relative, forwardWorld);

            hasAcceptedBounds = true;
            acceptedCount++;
            minRight = Mathf.Min(minRight, right);
            maxRight = Mathf.Max(maxRight, right);
            minUp = Mathf.Min(minUp, up);
            maxUp = Mathf.Max(maxUp, up);
            minForward = Mathf.Min(minForward, forward);
            maxForward = Mathf.Max(maxForward, forward);
        }

        return hasAcceptedBounds;
    }

    /// <summary>
    /// Returns the local scale that gives a world scale of (size.x, size.y, 1) under the parent.
    /// For example, size (0.2, 0.1) under a lossy scale of 0.01 on each axis gives (20, 10, 100).
    /// With no parent, the size is used directly.
    /// </summary>
    private static Vector3 BuildLocalScaleForParent(Transform parent, Vector2 size)
    {
        if (parent == null)
        {
            return new Vector3(size.x, size.y, 1f);
        }

        Vector3 lossy = parent.lossyScale;
        return new Vector3(
            size.x / SafeNonZero(lossy.x),
            size.y / SafeNonZero(lossy.y),
            1f / SafeNonZero(lossy.z));
    }

    /// <summary>
    /// Takes the magnitude and keeps it at or above 0.0001. A mirrored parent axis therefore still
    /// gives a positive divisor, and a zero axis cannot cause division by zero.
    /// </summary>
    private static float SafeNonZero(float value)
    {
        return Mathf.Max(0.0001f, Mathf.Abs(value));
    }

    /// <summary>
    /// Adds up every one of the four influence slots that points at boneIndex. It returns 0 when
    /// the vertex is not skinned to that bone.
    /// </summary>
    private static float GetWeightForBone(BoneWeight weight, int boneIndex)
    {
        float sum = 0f;
        if (weight.boneIndex0 == boneIndex)
        {
            sum += weight.weight0;
        }
        if (weight.boneIndex1 == boneIndex)
        {
            sum += weight.weight1;
        }
        if (weight.boneIndex2 == boneIndex)
        {
            sum += weight.weight2;
        }
        if (weight.boneIndex3 == boneIndex)
        {
            sum += weight.weight3;
        }
        return sum;
    }

    /// <summary>
    /// Copies the current inspector settings into a value the worker uses, so processing does not
    /// read component fields mid-run. The alpha threshold moves from the 0–1 range to the byte
    /// range (0.5 becomes 127.5), and the preview size is clamped to 32–128.
    /// </summary>
    private ExpressionProcessConfig CaptureExpressionProcessConfig()
    {
        return new ExpressionProcessConfig
        {
            KeyBlackWithNeutralAlpha = keyBlackWithNeutralAlpha,
            AlignExpressionToNeutral = alignExpressionToNeutral,
            MatchExpressionColorToNeutral = matchExpressionColorToNeutral,
            CaptureAlignedDiagnostic = saveDiagnosticTextures,
            AlphaThreshold = projectionAlphaThreshold * 255f,
            AlignmentPreviewSize = Mathf.Clamp(alignmentPreviewResolution, 32, 128),
            AlignmentScaleSearchRange = alignmentScaleSearchRange,
            AlignmentTranslationSearchPx = alignmentTranslationSearchPx
        };
    }

    /// <summary>
    /// Returns a snapshot of the reference's masks and previews, reusing _neutralReferenceCache
    /// only when the texture instance, size, preview size and alpha threshold all match. The cache
    /// key ignores pixel content. Any code that replaces neutral pixels must therefore null the
    /// cache, as EnsureNeutralTextureLoadedForMask does.
    /// </summary>
    private NeutralReferenceSnapshot GetOrBuildNeutralReferenceSnapshot(Texture2D reference)
    {
        if (reference == null || reference.width <= 0 || reference.height <= 0)
        {
            return null;
        }

        int previewSizeRequested = Mathf.Clamp(alignmentPreviewResolution, 32, 128);
        float alphaThreshold = projectionAlphaThreshold * 255f;
        NeutralReferenceSnapshot cached = _neutralReferenceCache;
        if (cached != null &&
            ReferenceEquals(cached.SourceTexture, reference) &&
            cached.Width == reference.width &&
            cached.Height == reference.height &&
            cached.PreviewSize == previewSizeRequested &&
            Mathf.Approximately(cached.AlphaThreshold, alphaThreshold))
        {
            return cached;
        }

        Color32[] pixels = reference.GetPixels32();
        // A read failure or a size mismatch returns null, which callers treat as having no neutral
        // reference.
        if (pixels == null || pixels.Length != reference.width * reference.height)
        {
            return null;
        }

        NeutralReferenceSnapshot built = BuildNeutralReferenceSnapshotFromPixels(
            reference,
            pixels,
            reference.width,
            reference.height,
            previewSizeRequested,
            alphaThreshold);

        // Only the current NeutralTexture is cached. Snapshots of any other reference are rebuilt
        // on every call.
        if (ReferenceEquals(reference, NeutralTexture))
        {
            _neutralReferenceCache = built;
        }

        return built;
    }

    /// <summary>
    /// Builds the content mask and its bounds, a luminance preview at previewSize, and packed lists
    /// of its valid samples. It also builds the same data at WideAlignmentCoarseSize for wide
    /// searches.
    /// </summary>
    private static NeutralReferenceSnapshot BuildNeutralReferenceSnapshotFromPixels(
        Texture2D sourceTexture,
        Color32[] pixels,
        int width,
        int height,
        int previewSize,
        float alphaThreshold)
    {
        bool[] contentMask = BuildSourceContentMaskStatic(pixels, width, height, alphaThreshold);

        bool hasBounds = TryGetMaskBounds(contentMask, width, height, out Rect contentBounds);
        BuildAlignmentPreviewFromPixels(pixels, width, height, contentMask, previewSize, out float[] previewLum, out bool[] previewMask);
        PackValidPreviewSamples(previewLum, previewMask, previewSize, out int[] validX, out int[] validY, out float[] validLum);

        float[] coarseLum;
        bool[] coarseMask;
        int[] coarseValidX;
        int[] coarseValidY;
        float[] coarseValidLum;

        // When the two sizes are equal, the coarse fields share the same arrays as the preview
        // fields instead of holding copies.
        if (previewSize == WideAlignmentCoarseSize)
        {
            coarseLum = previewLum;
            coarseMask = previewMask;
            coarseValidX = validX;
            coarseValidY = validY;
            coarseValidLum = validLum;
        }
        else
        {
            BuildAlignmentPreviewFromPixels(pixels, width, height, contentMask, WideAlignmentCoarseSize, out coarseLum, out coarseMask);
            PackValidPreviewSamples(coarseLum, coarseMask, WideAlignmentCoarseSize, out coarseValidX, out coarseValidY, out coarseValidLum);
        }

        return new NeutralReferenceSnapshot
        {
            SourceTexture = sourceTexture,
            Pixels = pixels,
            Width = width,
            Height = height,
            AlphaThreshold = alphaThreshold,
            ContentMask = contentMask,
            HasContentBounds = hasBounds,
            ContentBounds = contentBounds,
            PreviewSize = previewSize,
            PreviewLum = previewLum,
            PreviewMask = previewMask,
            ValidPreviewX = validX,
            ValidPreviewY = validY,
            ValidPreviewLum = validLum,
            CoarseLum = coarseLum,
            CoarseMask = coarseMask,
            ValidCoarseX = coarseValidX,
            ValidCoarseY = coarseValidY,
            ValidCoarseLum = coarseValidLum
        };
    }

    /// <summary>
    /// Lists the masked preview cells in row-major order as parallel X, Y and luminance arrays.
    /// Counting first lets the arrays be allocated at exactly the right size. For example, size 2
    /// with mask [F,T,T,F] gives validX [1,0] and validY [0,1]. On invalid input, all three outputs
    /// stay null.
    /// </summary>
    private static void PackValidPreviewSamples(float[] luminance, bool[] mask, int size, out int[] validX, out int[] validY, out float[] validLum)
    {
        validX = null;
        validY = null;
        validLum = null;

        if (luminance == null || mask == null || size <= 0 || mask.Length != size * size)
        {
            return;
        }

        int count = 0;
        for (int k = 0; k < mask.Length; k++)
        {
            if (mask[k])
            {
                count++;
            }
        }

        validX = new int[count];
        validY = new int[count];
        validLum = new float[count];
        int j = 0;
        for (int vy = 0; vy < size; vy++)
        {
            int row = vy * size;
            for (int vx = 0; vx < size; vx++)
            {
                int idx = row + vx;
                if (!mask[idx])
                {
                    continue;
                }

                validX[j] = vx;
                validY[j] = vy;
                validLum[j] = luminance[idx];
                j++;
            }
        }
    }

    /// <summary>
    /// The synchronous path runs the whole pipeline on the calling thread and cannot be cancelled.
    /// </summary>
    private void ProcessExpressionTexture(string expressionKey, Texture2D texture)
    {
        if (texture == null || texture.width <= 0 || texture.height <= 0)
        {
            return;
        }

        ExpressionProcessConfig config = CaptureExpressionProcessConfig();
        // The pre-alignment diagnostic is written only when diagnostics and alignment are both
        // enabled and a neutral exists. The temporary clone is destroyed right after it is saved.
        if (config.CaptureAlignedDiagnostic && config.AlignExpressionToNeutral && NeutralTexture != null)
        {
            Texture2D alignmentInput = CloneReadableTexture(texture);
            SaveDiagnosticTexture(alignmentInput, "debug_alignment_input_" + expressionKey);
            UnityEngine.Object.Destroy(alignmentInput);
        }

        Color32[] pixels = texture.GetPixels32();
        if (pixels == null || pixels.Length != texture.width * texture.height)
        {
            return;
        }

        NeutralReferenceSnapshot neutralSnapshot = NeutralTexture != null ? GetOrBuildNeutralReferenceSnapshot(NeutralTexture) : null;
        ExpressionProcessResult result = ProcessExpressionPixelsCore(expressionKey, pixels, texture.width, texture.height, neutralSnapshot, config, System.Threading.CancellationToken.None);
        ApplyExpressionProcessResult(expressionKey, texture, result);
    }

    /// <summary>
    /// Texture reads and snapshot building happen on the main thread because they use Unity texture
    /// APIs. Only ProcessExpressionPixelsCore runs on the thread pool, and it works on the pixels
    /// array read here.
    /// </summary>
    private async UniTask ProcessExpressionTextureAsync(string expressionKey, Texture2D texture, System.Threading.CancellationToken ct)
    {
        if (texture == null || texture.width <= 0 || texture.height <= 0)
        {
            return;
        }

        ExpressionProcessConfig config = CaptureExpressionProcessConfig();
        if (config.CaptureAlignedDiagnostic && config.AlignExpressionToNeutral && NeutralTexture != null)
        {
            Texture2D alignmentInput = CloneReadableTexture(texture);
            SaveDiagnosticTexture(alignmentInput, "debug_alignment_input_" + expressionKey);
            UnityEngine.Object.Destroy(alignmentInput);
        }

        Color32[] pixels = texture.GetPixels32();
        if (pixels == null || pixels.Length != texture.width * texture.height)
        {
            return;
        }

        int width = texture.width;
        int height = texture.height;
        NeutralReferenceSnapshot neutralSnapshot = NeutralTexture != null ? GetOrBuildNeutralReferenceSnapshot(NeutralTexture) : null;

        ExpressionProcessResult result = await UniTask.RunOnThreadPool(
            () => ProcessExpressionPixelsCore(expressionKey, pixels, width, height, neutralSnapshot, config, ct),
            cancellationToken: ct);

        // Cancellation is checked again after the await, so a cancelled run never writes to the
        // texture.
        ct.ThrowIfCancellationRequested();

        // Unity's overloaded equality makes these checks true once the component or the texture
        // has been destroyed during the await.
        if (this == null || texture == null)
        {
            return;
        }

        ApplyExpressionProcessResult(expressionKey, texture, result);
    }

    /// <summary>
    /// Sends worker log lines to AppendDebugLog and saves the aligned diagnostic as a temporary
    /// texture. Pixels are uploaded only when some stage reported a change. Apply(false, false)
    /// skips mip generation and keeps the texture readable.
    /// </summary>
    private void ApplyExpressionProcessResult(string expressionKey, Texture2D texture, ExpressionProcessResult result)
    {
        if (result == null || texture == null)
        {
            return;
        }

        if (result.DebugLogs != null)
        {
            for (int i = 0; i < result.DebugLogs.Count; i++)
            {
                AppendDebugLog(result.DebugLogs[i]);
            }
        }

        if (result.AlignedDiagnosticPixels != null && saveDiagnosticTextures)
        {
            Texture2D alignedTexture = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false, false);
            alignedTexture.SetPixels32(result.AlignedDiagnosticPixels);
            alignedTexture.Apply(false, false);
            SaveDiagnosticTexture(alignedTexture, "debug_aligned_" + expressionKey);
            UnityEngine.Object.Destroy(alignedTexture);
        }

        if (result.Modified && result.Pixels != null)
        {
            texture.SetPixels32(result.Pixels);
            texture.Apply(false, false);
        }
    }

    /// <summary>
    /// A static method that touches only its arguments, which lets it run on the thread pool. The
    /// stages run in a fixed order: border-black removal, alignment, color matching, neutral alpha
    /// masking and transparent cleanup. Every stage except alignment edits pixels in place, and
    /// alignment may swap in a new array through ref. Cancellation is checked between the stages.
    /// </summary>
    private static ExpressionProcessResult ProcessExpressionPixelsCore(
        string expressionKey,
        Color32[] pixels,
        int width,
        int height,
        NeutralReferenceSnapshot neutralSnapshot,
        ExpressionProcessConfig config,
        System.Threading.CancellationToken ct)
    {
        ExpressionProcessResult result = new ExpressionProcessResult
        {
            Pixels = pixels,
            Modified = false,
            DebugLogs = new List<string>(8)
        };

        // Invalid input returns the unchanged array with Modified false.
        if (pixels == null || pixels.Length != width * height || width <= 0 || height <= 0)
        {
            return result;
        }

        if (config.KeyBlackWithNeutralAlpha)
        {
            int removedCount = RemoveConnectedBlackBackgroundPixels(pixels, width, height);
            if (removedCount > 0)
            {
                result.Modified = true;
                result.DebugLogs.Add(string.Format("RemoveConnectedBlackBackground key={0} pixels={1}", expressionKey, removedCount));
            }
        }

        ct.ThrowIfCancellationRequested();

        if (config.AlignExpressionToNeutral && neutralSnapshot != null)
        {
            if (AlignExpressionPixelsToNeutral(expressionKey, ref pixels, width, height, neutralSnapshot, config, result.DebugLogs, ct))
            {
                result.Pixels = pixels;
                result.Modified = true;
            }

            // The diagnostic copy is taken after alignment and before color matching, so it shows
            // the geometric change without the color change.
            if (config.CaptureAlignedDiagnostic)
            {
                Color32[] alignedCopy = new Color32[pixels.Length];
                Array.Copy(pixels, alignedCopy, pixels.Length);
                result.AlignedDiagnosticPixels = alignedCopy;
            }
        }

        ct.ThrowIfCancellationRequested();

        if (config.MatchExpressionColorToNeutral && neutralSnapshot != null &&
            MatchExpressionColorPixelsToNeutral(expressionKey, pixels, width, height, neutralSnapshot, config.AlphaThreshold, result.DebugLogs))
        {
            result.Modified = true;
        }

        ct.ThrowIfCancellationRequested();

        if (config.KeyBlackWithNeutralAlpha && neutralSnapshot != null &&
            ApplyNeutralAlphaMaskPixels(pixels, width, height, neutralSnapshot.Pixels, neutralSnapshot.Width, neutralSnapshot.Height))
        {
            result.Modified = true;
        }

        if (CleanupTransparentPixelsArray(pixels))
        {
            result.Modified = true;
        }

        // This is reassigned because alignment may have replaced the array reference.
        result.Pixels = pixels;
        return result;
    }

    /// <summary>
    /// Flood-fills from every border pixel through 4-connected pixels that are either fully
    /// transparent or have every RGB channel at 8 or less. Every pixel reached becomes (0,0,0,0).
    /// Dark regions that never touch background connected to the border are kept. For example, a
    /// 3×3 image that is black except for a white centre loses its 8 edge pixels and keeps the
    /// centre. The return value counts only pixels that had alpha above 0.
    /// </summary>
    private static int RemoveConnectedBlackBackgroundPixels(Color32[] pixels, int width, int height)
    {
        bool[] visited = new bool[pixels.Length];
        Queue<int> queue = new Queue<int>();

        void Add(int i)
        {
            if (visited[i])
            {
                return;
            }

            Color32 p = pixels[i];
            bool isBackground = p.a == 0 || (p.r <= 8 && p.g <= 8 && p.b <= 8);
            if (!isBackground)
            {
                return;
            }

            // Pixels are marked visited when enqueued, not when dequeued. Each pixel is therefore
            // queued at most once, and corners seeded from two edges are not queued twice.
            visited[i] = true;
            queue.Enqueue(i);
        }

        for (int x = 0; x < width; x++)
        {
            Add(x);
            Add((height - 1) * width + x);
        }

        for (int y = 0; y < height; y++)
        {
            Add(y * width);
            Add(y * width + width - 1);
        }

        int removed = 0;
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % width;
            int y = i / width;

            Color32 p = pixels[i];
            if (p.a > 0)
            {
                pixels[i] = new Color32(0, 0, 0, 0);
                removed++;
            }

            if (x > 0)
            {
                Add(i - 1);
            }
            if (x + 1 < width)
            {
                Add(i + 1);
            }
            if (y > 0)
            {
                Add(i - width);
            }
            if (y + 1 < height)
            {
                Add(i + width);
            }
        }

        return removed;
    }

    /// <summary>
    /// Samples every fourth pixel in each direction and maps it to the nearest reference pixel by
    /// normalized coordinates. A sample is skipped if the reference is at or below the alpha
    /// threshold or nearly white, or if the target is at or below the threshold. It then fits a
    /// gain and offset per channel and applies them to every pixel with alpha above 0. Returns
    /// false without changing anything if there are too few samples, a fit fails, the shift is
    /// negligible, or the mean error does not drop.
    /// </summary>
    private static bool MatchExpressionColorPixelsToNeutral(
        string expressionKey,
        Color32[] pixels,
        int width,
        int height,
        NeutralReferenceSnapshot neutral,
        float alphaThreshold,
        List<string> debugLogs)
    {
        if (pixels == null || neutral == null || neutral.Pixels == null)
        {
            return false;
        }

        if (width <= 0 || height <= 0 || neutral.Width <= 0 || neutral.Height <= 0)
        {
            return false;
        }

        Color32[] refPixels = neutral.Pixels;
        int rw = neutral.Width;
        int rh = neutral.Height;

        List<float>[] src = new List<float>[3];
        List<float>[] tgt = new List<float>[3];
        for (int c = 0; c < 3; c++)
        {
            src[c] = new List<float>(ColorMatchSampleCapacity);
            tgt[c] = new List<float>(ColorMatchSampleCapacity);
        }

        const int colorStep = 4;
        for (int y = 0; y < height; y += colorStep)
        {
            // Row mapping uses the pixel centre. For example, height 512, rh 1024 and y = 4 give
            // floor(4.5 / 512 × 1024) = 9.
            int ry = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) / height * rh), 0, rh - 1);
            int targetRowOffset = y * width;
            int refRowOffset = ry * rw;
            for (int x = 0; x < width; x += colorStep)
            {
                int rx = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) / width * rw), 0, rw - 1);

                Color32 r = refPixels[refRowOffset + rx];
                if (r.a <= alphaThreshold || IsNearlyWhiteBackground(r))
                {
                    continue;
                }

                Color32 m = pixels[targetRowOffset + x];
                if (m.a <= alphaThreshold)
                {
                    continue;
                }

                src[0].Add(m.r);
                src[1].Add(m.g);
                src[2].Add(m.b);
                tgt[0].Add(r.r);
                tgt[1].Add(r.g);
                tgt[2].Add(r.b);
            }
        }

        // The three channel lists always grow together, so checking the red count covers all of
        // them.
        if (src[0].Count < ColorMatchMinimumSamples)
        {
            debugLogs?.Add(string.Format("MatchExpressionColorToNeutral skipped key={0}: samples={1}", expressionKey, src[0].Count));
            return false;
        }

        float[] gains = new float[3];
        float[] offsets = new float[3];
        float errorBefore = 0f;
        float errorAfter = 0f;
        for (int c = 0; c < 3; c++)
        {
            if (!TryFitRobustAffine(src[c], tgt[c], out gains[c], out offsets[c], out float eb, out float ea))
            {
                debugLogs?.Add(string.Format("MatchExpressionColorToNeutral skipped key={0}: fit failed channel={1}", expressionKey, c));
                return false;
            }
            // Each channel's error is weighted by one third, so the totals are mean per-channel
            // absolute errors.
            errorBefore += eb / 3f;
            errorAfter += ea / 3f;
        }

        float maxShift = 0f;
        for (int c = 0; c < 3; c++)
        {
            // The shift is measured at mid-grey. For example, gain 1.05 and offset -2 give |134.4
            // - 2 - 128| = 4.4, which is at or below 6 and so is skipped.
            maxShift = Mathf.Max(maxShift, Mathf.Abs(gains[c] * 128f + offsets[c] - 128f));
        }

        if (maxShift <= 6f)
        {
            debugLogs?.Add(string.Format("MatchExpressionColorToNeutral skipped key={0}: shift={1:F2} is negligible (gain={2:F3},{3:F3},{4:F3})", expressionKey, maxShift, gains[0], gains[1], gains[2]));
            return false;
        }

        if (errorAfter >= errorBefore)
        {
            debugLogs?.Add(string.Format("MatchExpressionColorToNeutral skipped key={0}: errorBefore={1:F2} errorAfter={2:F2} (no improvement)", expressionKey, errorBefore, errorAfter));
            return false;
        }

        float gainR = gains[0];
        float gainG = gains[1];
        float gainB = gains[2];
        float offR = offsets[0];
        float offG = offsets[1];
        float offB = offsets[2];

        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 p = pixels[i];
            if (p.a <= 0)
            {
                continue;
            }

            // Results are rounded and clamped to 0–255 before the cast back to byte, so large
            // gains cannot wrap around.
            p.r = (byte)Mathf.Clamp(Mathf.RoundToInt((gainR * p.r) + offR), 0, 255);
            p.g = (byte)Mathf.Clamp(Mathf.RoundToInt((gainG * p.g) + offG), 0, 255);
            p.b = (byte)Mathf.Clamp(Mathf.RoundToInt((gainB * p.b) + offB), 0, 255);
            pixels[i] = p;
        }

        debugLogs?.Add(string.Format(
            "MatchExpressionColorToNeutral applied key={0} samples={1} gain=({2:F3},{3:F3},{4:F3}) offset=({5:F2},{6:F2},{7:F2}) errorBefore={8:F2} errorAfter={9:F2} shift={10:F2}",
            expressionKey, src[0].Count, gainR, gainG, gainB, offR, offG, offB, errorBefore, errorAfter, maxShift));
        return true;
    }

    /// <summary>
    /// Fits target ≈ gain × source + offset by least squares and refits three times. After each of
    /// the first two fits, it keeps only samples whose residual is within max(2, median residual ×
    /// ColorMatchMaximumGain). Each filter is recomputed over all samples, so earlier outliers can
    /// come back. errorBefore is the mean absolute difference with no correction. errorAfter uses
    /// the final fit with predictions clamped to 0–255, over all samples and not only the inliers.
    /// </summary>
    private static bool TryFitRobustAffine(
        List<float> source,
        List<float> target,
        out float gain,
        out float offset,
        out float errorBefore,
        out float errorAfter)
    {
        gain = 1f;
        offset = 0f;
        errorBefore = 0f;
        errorAfter = 0f;

        // The lists are parallel, so their counts must match and reach the minimum sample size.
        if (source == null || target == null || source.Count != target.Count || source.Count < ColorMatchMinimumSamples)
        {
            return false;
        }

        int count = source.Count;
        bool[] include = new bool[count];
        for (int i = 0; i < count; i++)
        {
            include[i] = true;
        }

        for (int i = 0; i < count; i++)
        {
            errorBefore += Mathf.Abs(target[i] - source[i]);
        }
        errorBefore /= count;

        const int iterations = 3;
        for (int iter = 0; iter < iterations; iter++)
        {
            double sumX = 0;
            double sumY = 0;
            double sumXX = 0;
            double sumXY = 0;
            int used = 0;

            for (int i = 0; i < count; i++)
            {
                if (!include[i])
                {
                    continue;
                }

                double x = source[i];
                double y = target[i];
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
                used++;
            }

            if (used < ColorMatchMinimumSamples)
            {
                return false;
            }

            // The denominator is zero when every included source value is the same. For example,
            // all 100 gives n·n·10000 − (100n)² = 0, and the fit is rejected.
            double denominator = (used * sumXX) - (sumX * sumX);
            if (Math.Abs(denominator) < 1e-6)
            {
                return false;
            }

            double nextGainD = ((used * sumXY) - (sumX * sumY)) / denominator;
            // The offset is the mean target minus gain times the mean source, so the line passes
            // through the centroid of the included samples.
            double nextOffsetD = (sumY - ((float)nextGainD * sumX)) / used;

            float nextGain = (float)nextGainD;
            float nextOffset = (float)nextOffsetD;
            if (float.IsNaN(nextGain) || float.IsNaN(nextOffset))
            {
                return false;
            }

            // Gains outside [0.4, ColorMatchMaximumGain] fail the whole fit instead of being
            // clamped.
            if (nextGain < 0.4f || nextGain > ColorMatchMaximumGain)
            {
                return false;
            }

            gain = nextGain;
            offset = nextOffset;

            if (iter == iterations - 1)
            {
                break;
            }

            List<float> absResiduals = new List<float>(used);
            for (int i = 0; i < count; i++)
            {
                if (include[i])
                {
                    absResiduals.Add(Mathf.Abs(target[i] - ((gain * source[i]) + offset)));
                }
            }

            absResiduals.Sort();
            // Taking the element at Count / 2 of the sorted list gives the upper median when the
            // count is even.
            float mad = absResiduals[absResiduals.Count / 2];
            float threshold = Mathf.Max(2f, mad * ColorMatchMaximumGain);
            for (int i = 0; i < count; i++)
            {
                include[i] = Mathf.Abs(target[i] - ((gain * source[i]) + offset)) <= threshold;
            }
        }

        for (int i = 0; i < count; i++)
        {
            errorAfter += Mathf.Abs(target[i] - Mathf.Clamp((gain * source[i]) + offset, 0f, 255f));
        }
        errorAfter /= count;

        return true;
    }

    /// <summary>
    /// Loads neutral.png from _storageDirectory only when at least one neutral-based option is
    /// enabled, no neutral texture is available yet, and the directory is set. Exceptions thrown
    /// while reading or decoding are caught and ignored.
    /// </summary>
    private void EnsureNeutralTextureLoadedForMask()
    {
        if ((!keyBlackWithNeutralAlpha && !alignExpressionToNeutral && !matchExpressionColorToNeutral) || NeutralTexture != null || string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        string path = Path.Combine(_storageDirectory, "neutral.png");
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image.
            Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            if (!loaded.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(loaded);
                return;
            }

            CleanupTransparentPixels(loaded);

            // A texture without enough visible, coloured content is destroyed and not cached. The
            // file on disk is left in place.
            if (!HasMeaningfulVisiblePixels(loaded, out int visiblePixelCount, out int coloredPixelCount))
            {
                AppendDebugLog(string.Format("EnsureNeutralTextureLoadedForMask rejected blank neutral visible={0} colored={1} path={2}", visiblePixelCount, coloredPixelCount, path));
                UnityEngine.Object.Destroy(loaded);
                Debug.LogWarning("[FacePatch] blank 判定のため neutral キャッシュをスキップしました(ファイルは保持)");
                return;
            }

            _textureCache["neutral"] = loaded;
            // Clearing the snapshot cache makes the next GetOrBuildNeutralReferenceSnapshot call
            // rebuild from the newly loaded pixels.
            _neutralReferenceCache = null;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Measures the scale and translation that best map target onto reference, without changing
    /// either texture. The target mask uses the snapshot's alpha threshold, and the target preview
    /// uses the snapshot's preview size, so both previews line up cell for cell. The search itself
    /// is done by TryMeasureAlignmentCore with the component's current search ranges. Returns
    /// false, with identity scale, zero offsets and infinite scores, if either texture is empty or
    /// either mask has no content bounds.
    /// </summary>
    private bool TryMeasureAlignment(
        Texture2D reference,
        Texture2D target,
        bool refine,
        out float bestScale,
        out float bestDxFull,
        out float bestDyFull,
        out float bestScore,
        out float identityScore)
    {
        bestScale = 1f;
        bestDxFull = 0f;
        bestDyFull = 0f;
        bestScore = float.PositiveInfinity;
        identityScore = float.PositiveInfinity;

        if (reference == null || target == null)
        {
            return false;
        }

        if (reference.width <= 0 || reference.height <= 0 || target.width <= 0 || target.height <= 0)
        {
            return false;
        }

        NeutralReferenceSnapshot snapshot = GetOrBuildNeutralReferenceSnapshot(reference);
        if (snapshot == null || !snapshot.HasContentBounds)
        {
            return false;
        }

        Color32[] targetPixels = target.GetPixels32();
        if (targetPixels == null || targetPixels.Length != target.width * target.height)
        {
            return false;
        }

        bool[] targetMask = BuildSourceContentMaskStatic(targetPixels, target.width, target.height, snapshot.AlphaThreshold);
        if (!TryGetMaskBounds(targetMask, target.width, target.height, out Rect targetBounds))
        {
            return false;
        }

        BuildAlignmentPreviewFromPixels(targetPixels, target.width, target.height, targetMask, snapshot.PreviewSize, out float[] targetLum, out bool[] targetMaskSmall);

        return TryMeasureAlignmentCore(
            snapshot,
            target.width,
            target.height,
            targetBounds,
            targetLum,
            targetMaskSmall,
            alignmentScaleSearchRange,
            alignmentTranslationSearchPx,
            refine,
            out bestScale,
            out bestDxFull,
            out bestDyFull,
            out bestScore,
            out identityScore);
    }
}
