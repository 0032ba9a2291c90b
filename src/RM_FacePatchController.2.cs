using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 横向き表示の 3D モデルに正面表情の薄い立体パッチを重ね、生成済み表情テクスチャを差し替える。
///
/// ポイント:
/// - 自動判定はテクスチャではなくボーン/マーカー等を見る
/// - 既存の面メッシュ/マテリアル/テクスチャを壊さずに「見える顔層だけ」を表示する
/// - 表情画像は正面化済みの元キャラから作る
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour
{
    //-------------------------------------------------------------------------
    // 公開 API
    //-------------------------------------------------------------------------
    public bool Initialize(
        GameObject loadedModel,
        Transform preferredRoot,
        RM_MeshySettings meshySettings,
        string storageKeyOverride = null,
        bool validateExistingCache = true,
        bool warmExistingExpressionCache = false,
        string sourceAituberId = null,
        bool bustMode = false)
    {
        settings = meshySettings;
        _validateExistingCache = validateExistingCache;
        ApplyBustModeProjectionMask(bustMode);
        SourceAituberId = string.IsNullOrWhiteSpace(sourceAituberId) ? string.Empty : sourceAituberId.Trim();
        if (expressionApplyMode == RM_FaceExpressionApplyMode.ProjectToTexture && useFaceShellOverlay)
        {
            // This VRM runtime path is intentionally shell-free. Keeping the
            // overlay objects enabled too makes the head appear doubled.
            usePatchOverlayForExpressions = false;
        }
        modelRoot = preferredRoot != null ? preferredRoot : (loadedModel != null ? loadedModel.transform : null);
        if (modelRoot == null)
        {
            return false;
        }

        ClearAllCachedTextures();
        ClearNeutralBakedMeshSnapshot();
        string storageKey = !string.IsNullOrWhiteSpace(storageKeyOverride)
            ? storageKeyOverride
            : loadedModel != null ? loadedModel.name : modelRoot.name;
        StorageKey = storageKey;
        _expressionLibrary = null;
        _cloudExpressionKeys.Clear();
        _storageDirectory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "facepatch_v6", RM_RuntimeImageIO.SanitizeFileStem(storageKey)));
        _debugLogPath = Path.Combine(_storageDirectory, "facepatch_debug.log");
        ResetDebugLog();
        AppendDebugLog(string.Format(
            "Initialize start storage={0} validateExistingCache={1} sourceAituberId={2}",
            _storageDirectory,
            _validateExistingCache,
            string.IsNullOrWhiteSpace(SourceAituberId) ? "-" : SourceAituberId));
        _expressionSources = null;
        if (!RecoverAuxiliaryCaptureCache())
        {
            return false;
        }
        PurgeForeignExpressionCaches();
        AppendDebugLog("loadedModel=" + (loadedModel != null ? loadedModel.name : "<null>"));
        AppendDebugLog("modelRoot=" + DescribeTransform(modelRoot));

        _headWeightsUnreliable = false;
        _headWeightCoverage = -1f;
        _geometryHeadFrameActive = false;
        _keepLegacyHeadFrame = false;
        _headFrameDecision = "geometry";

        headBone = FindHeadBone(modelRoot);
        faceFrontMarker = FindFaceMarker(headBone, modelRoot, new[] { "headfront", "facefront" });
        faceTopMarker = FindFaceMarker(headBone, modelRoot, new[] { "head_end", "headend", "headtop" });
        sourceRenderer = FindBestFaceRenderer(modelRoot, headBone);

        AppendDebugLog("headBone=" + DescribeTransform(headBone));
        AppendDebugLog("faceFrontMarker=" + DescribeTransform(faceFrontMarker));
        AppendDebugLog("faceTopMarker=" + DescribeTransform(faceTopMarker));
        AppendDebugLog("sourceRenderer=" + DescribeRenderer(sourceRenderer));

        if (headBone == null)
        {
            Debug.LogWarning("[FacePatch] Head bone not found.");
            AppendDebugLog("Initialize failed: head bone not found.");
            return false;
        }

        if (sourceRenderer == null)
        {
            AppendDebugLog("Initialize failed: no compatible face renderer (texture projection requires UVs and a base texture).");
            Debug.LogWarning("[FacePatch] 表情を反映できる顔メッシュが見つかりません。UVと顔の画像テクスチャを確認してください。");
            return false;
        }

        if (TryMeasureHeadWeightCoverage(sourceRenderer, headBone, out float coverage, out int coverageSamples))
        {
            _headWeightCoverage = coverage;
            _headWeightsUnreliable = coverage < HeadWeightCoverageThreshold;
        }
        AppendDebugLog(string.Format(
            "HeadWeightCoverage coverage={0:F3} samples={1} unreliable={2} bust={3}",
            _headWeightCoverage, coverageSamples, _headWeightsUnreliable, _bustMode));

        EnsurePatchObjects();
        EnsureProjectionTarget();
        _bindPoseFrameActive = false;
        _meshToHeadLocal = Matrix4x4.identity;

        if (TryComputePatchPoseFromBindPose())
        {
            AppendDebugLog("Pose source=bindpose");
        }
        else if (TryComputePatchPoseFromMarkers())
        {
            AppendDebugLog("Pose source=markers");
        }
        else if (TryComputePatchPoseFromSkinning())
        {
            AppendDebugLog("Pose source=skinning");
        }
        else
        {
            ComputeFallbackPatchPose();
            AppendDebugLog("Pose source=fallback");
        }

        _computedProjectionFrame = UsesTextureProjection && !UsesFaceShellOverlay ? BuildProjectionFrameData() : null;
        if (UsesTextureProjection && !UsesFaceShellOverlay && TryApplyPersistedProjectionFrame())
        {
            // A persisted projection frame overrides the automatically computed pose.
            AppendDebugLog("Pose source=persistedProjectionFrame (overrode computed pose)");
            ResolveLegacyHeadFrame();
        }

        RefreshPatchPose();
        UpdatePatchVisibility();
        if (_validateExistingCache)
        {
            EnsureCaptureCacheValidity();
            EnsureExpressionCacheValidity();
        }
        else
        {
            AppendDebugLog("Initialize skipped cache validity checks.");
        }
        if (_headWeightsUnreliable)
        {
            RM_Telemetry.Track("face.head_weights_unreliable",
                ("coverage", (object)Math.Round(_headWeightCoverage, 3)),
                ("bust", (object)_bustMode),
                ("decision", (object)_headFrameDecision),
                ("managesCapture", (object)(ManagesProjectionFrame && _validateExistingCache)));
        }

        EnsureFaceShellObjects();

        Debug.Log(string.Format(
            "[FacePatch] Initialized model={0} head={1} renderer={2} projectionMaterial={3} projectionTexture={4} applyMode={5} debugLog={6}",
            modelRoot.name,
            DescribeTransform(headBone),
            DescribeRenderer(sourceRenderer),
            _projectionMaterial != null ? _projectionMaterial.name : "<null>",
            _originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>",
            expressionApplyMode,
            _debugLogPath));
        AppendDebugLog("Initialize completed.");
        CancelExpressionCacheWarming();
        if (warmExistingExpressionCache && warmCachedExpressionTexturesOnInitialize)
        {
            _warmingCts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            WarmCachedExpressionTexturesAsync(_warmingCts.Token).Forget();
        }
        return patchRenderer != null;
    }

    public async UniTask<bool> ShowExpressionAsync(string expressionKey, CancellationToken ct)
    {
        return await ShowExpressionInternalAsync(expressionKey, false, ct);
    }

    /// <summary>
    /// Switches to texture projection for VRM export and disables the shell
    /// and patch overlays.
    /// </summary>
    public void ConfigureVrmExportProjection()
    {
        expressionApplyMode = RM_FaceExpressionApplyMode.ProjectToTexture;
        useFaceShellOverlay = false;
        usePatchOverlayForExpressions = false;
    }

    /// <summary>
    /// The active projection material used for VRM export.
    /// </summary>
    public Material VrmProjectionMaterial => _projectionMaterial;

    /// <summary>
    /// Already-built projection-path cache only. No configuration, model
    /// wait, or regeneration happens during export.
    /// </summary>
    public Texture2D BakeSavedVrmExpression(string key)
    {
        if (key == "neutral")
            return CloneReadableTexture(_originalProjectionTextureReadable);

        var path = GetTextureCachePath(key);
        if (!File.Exists(path)) return null;
        var generated = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(generated, File.ReadAllBytes(path)))
                return null;
            return BakeExpressionToProjectionTexture(key, generated);
        }
        finally { Destroy(generated); }
    }

    public async UniTask<bool> ShowOrCreateCustomExpressionAsync(string prompt, CancellationToken ct, string preferredLabel = null, bool forceRegenerate = false)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        // Checked before the entry is looked up or added, so a refused request leaves the library as it was.
        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] ShowOrCreateCustomExpressionAsync skipped prompt={prompt}: expression generation already in progress.");
            return false;
        }

        var entry = FindCustomExpressionByPrompt(prompt) ?? UpsertCustomExpressionEntry(preferredLabel, prompt);

        _isGeneratingExpression = true;
        try
        {
            if (!await GenerateLipSyncVariantsInternalAsync(entry.key, forceRegenerate, ct))
            {
                return false;
            }

            return await ShowExpressionInternalAsync(GetLipSyncCloseExpressionKey(entry.key), false, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    public async UniTask<bool> CreateNewCustomExpressionAsync(string prompt, CancellationToken ct, string preferredLabel = null)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] CreateNewCustomExpressionAsync skipped prompt={prompt}: expression generation already in progress.");
            return false;
        }
        var entry = CreateCustomExpressionEntry(preferredLabel, prompt);
        _isGeneratingExpression = true;
        try
        {
            if (!await GenerateLipSyncVariantsInternalAsync(entry.key, true, ct))
            {
                return false;
            }

            return await ShowExpressionInternalAsync(GetLipSyncCloseExpressionKey(entry.key), false, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    public RM_FaceExpressionEntry CreatePendingCustomExpressionEntry(string preferredLabel, string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }
        return CreateCustomExpressionEntry(preferredLabel, prompt);
    }

    public static bool IsFaceExpressionEditPrompt(string prompt)
    {
        return NormalizePrompt(prompt).StartsWith(FaceExpressionEditPromptPrefix, StringComparison.Ordinal);
    }

    public static string EnsureFacePaintPreservationPrompt(string prompt)
    {
        string normalized = NormalizePrompt(prompt);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = normalized.Replace(
            LegacyFacePaintPreservationInstructionV1,
            FacePaintPreservationInstruction,
            StringComparison.Ordinal);
        normalized = normalized.Replace(
            LegacyFacePaintPreservationInstructionV2,
            FacePaintPreservationInstruction,
            StringComparison.Ordinal);
        normalized = normalized.Replace(
            "Keep eyelids, eye-line edges, and the skin around both eyes clean, smooth, and artifact-free.",
            "When modifying the eyes or mouth for the expression, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts while keeping all pre-existing painted strokes and asymmetric marks on the face and skin untouched.",
            StringComparison.Ordinal);
        normalized = normalized.Replace(
            "Do not add cracks, broken eyelid lines, broken line fragments, dotted eyelashes, speckles, rough hatching, scars, extra wrinkles, dirt, texture noise, skin-colored holes, or jagged artifacts around the eyes.",
            "Do not introduce new cracks, broken eyelid lines, broken line fragments, dotted eyelashes, unintended speckles, rough hatching, new dirt, skin-colored holes, or jagged rendering artifacts around the eyes, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them.",
            StringComparison.Ordinal);
        normalized = normalized.Replace(
            "Do not add cracks, broken line fragments, dots, speckles, rough hatching, dirty texture noise, scars, extra wrinkles, jagged artifacts, skin-colored holes, or extra eyelashes around the eyelids or eye corners.",
            "Do not introduce new cracks, broken line fragments, unintended dots or speckles, rough hatching, new dirty texture noise, extra wrinkles, jagged artifacts, skin-colored holes, or extra eyelashes around the eyelids or eye corners, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them.",
            StringComparison.Ordinal);

        if (!normalized.Contains("NOT an editing mask", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.TrimEnd() +
                " IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image.";
        }
        return NormalizePrompt(normalized);
    }

    public static string BuildFaceExpressionEditPrompt(string expressionInstruction)
    {
        string normalized = NormalizePrompt(expressionInstruction);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }
        return "Please edit this input character face image. Keep the same character identity and anime-style 3D rendering exactly the same. Keep the face position, face size, head angle, camera angle, framing, left-right orientation, and background exactly the same. Keep the hairstyle, hair length, hair volume, hair accessories, outfit, clothing design, neck, choker, body pose, colors, and lighting exactly the same. Do not change the face shape, head silhouette, hair, outfit, accessories, body, pose, camera, or composition. IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. Change only the facial expression areas that are necessary for the requested emotion. Do not edit eyelids or eye-line details unless the requested expression explicitly needs it. When modifying the eyes or mouth for the expression, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts while keeping all pre-existing painted strokes and asymmetric marks on the face and skin untouched. If closed smiling eyes are needed, draw each eye as one simple single continuous smooth crescent eyelid line with clean symmetrical ends. Do not introduce new cracks, broken eyelid lines, broken line fragments, dotted eyelashes, unintended speckles, rough hatching, new dirt, skin-colored holes, or jagged rendering artifacts around the eyes, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them. Apply only this custom facial expression instruction, without adding any other template expression elements: \"" + normalized + "\". Do not mirror the image.";
    }

    public async UniTask<string> EnsureNeutralImageFileAsync(CancellationToken ct)
    {
        if (NeutralTexture != null &&
            !HasMeaningfulVisiblePixels(NeutralTexture, out int visiblePixelsBeforeCapture, out int coloredPixelsBeforeCapture))
        {
            AppendDebugLog(
                $"EnsureNeutralImageFile rejected blank neutral visible={visiblePixelsBeforeCapture} colored={coloredPixelsBeforeCapture}");
            RemoveCachedTexture("neutral", true);
        }
        if (NeutralTexture == null)
        {
            if (!await CaptureNeutralAndApplyAsync(false, false, ct))
            {
                return string.Empty;
            }
        }

        string path = GetTextureCachePath("neutral");
        if (NeutralTexture != null && !string.IsNullOrWhiteSpace(path) && !File.Exists(path))
        {
            SafeSaveTexture(NeutralTexture, "neutral");
        }
        return path;
    }

    public RM_ExpressionImageRegion CreateExpressionImageRegion(string sourceImagePath)
    {
        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null || !TryPrepareBindPoseFrameBasis())
            throw new InvalidOperationException(RM_Loc.T("表情生成用の顔を確認できませんでした。キャラを読み込み直してください。"));
        Vector2Int sourceSize = RM_ExpressionImageRegion.ReadPngSize(sourceImagePath);
        Vector2Int fixedSize = RM_ExpressionImageRegion.ReadPngSize(GetTextureCachePath("neutral"));
        if (sourceSize != fixedSize)
            throw new InvalidOperationException(RM_Loc.T("表情の元画像とNeutral画像のサイズが一致しません。"));
        if (_headWeightsUnreliable)
        {
            var fallback = CreateHeadFrameFallbackExpressionImageRegion(sourceSize);
            AppendDebugLog(string.Format(
                "ExpressionImageRegion version={0} fallback=projection-mask coverage={1:F3} source={2}x{3} rect=({4},{5},{6},{7})",
                fallback.version, _headWeightCoverage, sourceSize.x, sourceSize.y,
                fallback.x, fallback.y, fallback.width, fallback.height));
            return fallback;
        }

        Mesh mesh = sourceRenderer.sharedMesh;
        Vector3[] vertices = mesh.vertices;
        Vector3[] normals = mesh.normals;
        BoneWeight[] boneWeights = mesh.boneWeights;
        int headBoneIndex = Array.IndexOf(sourceRenderer.bones, headBone);
        if (headBoneIndex < 0 || boneWeights.Length != vertices.Length || normals.Length != vertices.Length)
            throw new InvalidOperationException("Face mesh has no usable head weights or normals.");
        GetPatchFrameWorldBasis(out Vector3 frameCenter, out Vector3 frameForward, out Vector3 frameUp);
        Vector3 faceNormal = facingFlipped ? -frameForward : frameForward;
        Quaternion captureView = Quaternion.LookRotation(-faceNormal, frameUp);
        Vector3 viewRight = captureView * Vector3.right;
        Vector3 viewUp = captureView * Vector3.up;
        Matrix4x4 meshToWorld = headBone.localToWorldMatrix * _meshToHeadLocal;
        Matrix4x4 normalToWorld = meshToWorld.inverse.transpose;
        bool[] surfaceMask = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);
        float splitNeckFloor = float.NegativeInfinity;
        bool hasSplitNeckFloor = !_bustMode &&
            RM_FaceProjectionSurface.TryGetSplitNeckFloor(modelRoot, headBone, _meshToHeadLocal, out splitNeckFloor);
        if (hasSplitNeckFloor)
            splitNeckFloor = Mathf.Min(splitNeckFloor, _meshToHeadLocal.inverse.MultiplyPoint3x4(Vector3.zero).y);
        var core = new List<Vector2>();
        float viewSize = GetCaptureViewWorldSize();
        for (int vi = 0; vi < vertices.Length; vi++)
        {
            if (surfaceMask != null && !surfaceMask[vi]) continue;
            if (hasSplitNeckFloor && vertices[vi].y < splitNeckFloor) continue;
            if (GetWeightForBone(boneWeights[vi], headBoneIndex) < 0.5f) continue;
            Vector3 worldNormal = normalToWorld.MultiplyVector(normals[vi]).normalized;
            if (Vector3.Dot(worldNormal, faceNormal) < HeadBoundsFaceNormalDot) continue;
            Vector3 delta = meshToWorld.MultiplyPoint3x4(vertices[vi]) - frameCenter;
            core.Add(new Vector2(
                0.5f + Vector3.Dot(delta, viewRight) / viewSize,
                0.5f - Vector3.Dot(delta, viewUp) / viewSize));
        }

        RM_ExpressionImageRegion region;
        try { region = RM_ExpressionImageRegion.FromFaceCore(core, sourceSize.x, sourceSize.y); }
        catch (InvalidOperationException ex)
        {
            AppendDebugLog($"ExpressionImageRegion failed core={core.Count} coverage={_headWeightCoverage:F3} error={ex.Message}");
            RM_Telemetry.TrackWarning("expression.region_unavailable",
                ("core", (object)core.Count),
                ("coverage", (object)Math.Round(_headWeightCoverage, 3)),
                ("bust", (object)_bustMode));
            throw;
        }
        AppendDebugLog(string.Format(
            "ExpressionImageRegion version={0} core={1} source={2}x{3} rect=({4},{5},{6},{7})",
            region.version, core.Count, sourceSize.x, sourceSize.y,
            region.x, region.y, region.width, region.height));
        return region;
    }

    private RM_ExpressionImageRegion CreateHeadFrameFallbackExpressionImageRegion(Vector2Int size)
    {
        Vector2 maskCenter = new Vector2(
            _defaultProjectionFaceMaskCaptured ? _defaultProjectionFaceMaskCenter.x : projectionFaceMaskCenter.x,
            0.5f);
        Vector2 maskRadius = _defaultProjectionFaceMaskCaptured ? _defaultProjectionFaceMaskRadius : projectionFaceMaskRadius;
        Vector2 extent = new Vector2(maskRadius.x, Mathf.Max(maskRadius.y, 0.4f));
        Vector2 min = maskCenter - extent;
        Vector2 max = maskCenter + extent;
        return RM_ExpressionImageRegion.FromTopLeftNormalizedRect(
            min.x, 1f - max.y, max.x, 1f - min.y, size.x, size.y);
    }

    public async UniTask<bool> ImportGeneratedExpressionImageAsync(
        string expressionKey,
        string label,
        string prompt,
        string imagePath,
        CancellationToken ct,
        bool applyAfterImport = true,
        string sourceAituberId = null,
        string sourceJobId = null)
    {
        if (string.IsNullOrWhiteSpace(expressionKey) ||
            string.IsNullOrWhiteSpace(imagePath) ||
            !File.Exists(imagePath))
        {
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage skipped key={expressionKey} path={imagePath} exists={(!string.IsNullOrWhiteSpace(imagePath) ? File.Exists(imagePath).ToString() : "false")}");
            return false;
        }

        // Rejected sources and deleted expressions never import.
        if (IsRejectedExpressionSource(sourceJobId, null) ||
            IsExpressionDeleted(expressionKey)) {
            AppendDebugLog(
                "ImportGeneratedExpressionImage skipped key=" + expressionKey +
                " reason=auxiliary-capture-source");
            return false;
        }

        EnsureExpressionLibraryLoaded();
        if (!TryParseLipSyncVariantKey(expressionKey, out _, out _) &&
            !IsBuiltInExpressionKey(expressionKey) &&
            !_expressionLibrary.customExpressions.Any(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase)))
        {
            string nowIso = DateTime.UtcNow.ToString("o");
            bool disabled = _expressionLibrary.disabledExpressionKeys != null
                && _expressionLibrary.disabledExpressionKeys.Any(k => string.Equals(k, expressionKey, StringComparison.OrdinalIgnoreCase));
            _expressionLibrary.customExpressions.Insert(0, new RM_FaceExpressionEntry
            {
                key = expressionKey,
                label = string.IsNullOrWhiteSpace(label) ? expressionKey : label.Trim(),
                prompt = prompt ?? string.Empty,
                isBuiltIn = false,
                disabledInStreaming = disabled,
                createdAtIso = nowIso,
                updatedAtIso = nowIso
            });
            SaveExpressionLibrary();
        }

        var importStorageKey = StorageKey;
        var bytes = await ReadFileBytesAsync(imagePath, ct, "ImportGeneratedExpressionImage key=" + expressionKey);
        ct.ThrowIfCancellationRequested();
        if (this == null || !string.Equals(importStorageKey, StorageKey, StringComparison.Ordinal) || IsExpressionDeleted(expressionKey))
        {
            return false;
        }
        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage read empty key={expressionKey} path={imagePath}");
            return false;
        }

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
        {
            name = "CloudExpression_" + expressionKey
        };
        if (!ImageConversion.LoadImage(texture, bytes, false))
        {
            Destroy(texture);
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage decode failed key={expressionKey} bytes={bytes.Length} path={imagePath}");
            return false;
        }

        EnsureNeutralTextureLoadedForMask();
        try
        {
            await ProcessExpressionTextureAsync(expressionKey, texture, ct);
        }
        catch
        {
            if (texture != null)
            {
                Destroy(texture);
            }
            throw;
        }

        if (this == null || texture == null || !string.Equals(importStorageKey, StorageKey, StringComparison.Ordinal) || IsExpressionDeleted(expressionKey))
        {
            if (texture != null)
            {
                Destroy(texture);
            }
            return false;
        }

        // A texture cached for this key before the import is replaced, so it is destroyed here.
        if (_textureCache.TryGetValue(expressionKey, out Texture2D previousTexture) && previousTexture != null && previousTexture != texture)
        {
            Destroy(previousTexture);
        }
        _textureCache[expressionKey] = texture;
        SafeSaveTexture(texture, expressionKey);
        DiscardProjectedTextureCache(expressionKey);
        TryBakeAndSaveProjectedTexture(expressionKey, texture);
        RecordExpressionSource(expressionKey, sourceAituberId, sourceJobId);
        Debug.Log($"[FacePatch] ImportGeneratedExpressionImage cached key={expressionKey} size={texture.width}x{texture.height} bytes={bytes.Length} path={imagePath} cachePath={GetTextureCachePath(expressionKey)} applyAfterImport={applyAfterImport}");

        if (!applyAfterImport)
        {
            if (string.Equals(_currentExpressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
            {
                ApplyExpressionTexture(texture, expressionKey);
            }
            return true;
        }

        if (!ApplyExpressionTexture(texture, expressionKey))
        {
            return false;
        }

        _currentExpressionKey = expressionKey;
        _lastNonNeutralExpressionKey = expressionKey;
        return true;
    }

    public string GetLipSyncCloseExpressionKey(string baseExpressionKey)
    {
        return BuildLipSyncVariantKey(ResolveExpressionFamilyKey(baseExpressionKey), "close");
    }

    public string GetLipSyncVariantExpressionKey(string baseExpressionKey, string mouthShapeKey)
    {
        return BuildLipSyncVariantKey(ResolveExpressionFamilyKey(baseExpressionKey), mouthShapeKey);
    }

    public bool TryBuildLipSyncVariantRequest(string baseExpressionKey, string mouthShapeKey, out string expressionKey, out string label, out string prompt, out string sourceExpressionKey)
    {
        expressionKey = string.Empty;
        label = string.Empty;
        prompt = string.Empty;
        sourceExpressionKey = string.Empty;

        var entry = BuildLipSyncVariantEntry(baseExpressionKey, mouthShapeKey);
        if (entry == null || string.IsNullOrWhiteSpace(entry.key))
        {
            return false;
        }

        expressionKey = entry.key;
        label = entry.label;
        prompt = entry.prompt;

        string normalizedMouthKey = NormalizeLipSyncMouthShapeKey(mouthShapeKey);
        bool isDefaultBase = string.Equals(ResolveExpressionFamilyKey(baseExpressionKey), DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase);
        sourceExpressionKey = string.Equals(normalizedMouthKey, "close", StringComparison.OrdinalIgnoreCase)
            ? (isDefaultBase ? "neutral" : ResolveExpressionFamilyKey(baseExpressionKey))
            : GetLipSyncCloseExpressionKey(baseExpressionKey);
        return true;
    }

    public string GetCachedExpressionImageFilePath(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return string.Empty;
        }

        string path = GetTextureCachePath(expressionKey);
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            if (CachedTextureFileHasMeaningfulVisiblePixels(path, expressionKey))
            {
                return path;
            }
            // Blank captures are rejected; protected assets stay on disk.
            if (IsProtectedCacheKey(expressionKey))
            {
                AppendDebugLog("GetCachedExpressionImageFilePath rejected blank (kept on disk) key=" + expressionKey + " path=" + path);
            }
            else
            {
                RemoveCachedTexture(expressionKey, true);
            }
            return string.Empty;
        }

        if (_textureCache.TryGetValue(expressionKey, out var cachedTexture) && cachedTexture != null)
        {
            SafeSaveTexture(cachedTexture, expressionKey);
            return File.Exists(path) ? path : string.Empty;
        }
        return string.Empty;
    }

    private bool CachedTextureFileHasMeaningfulVisiblePixels(string path, string expressionKey)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        try
        {
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                return false;
            }

            bool meaningful = HasMeaningfulVisiblePixels(texture, out int visiblePixels, out int coloredPixels);
            if (!meaningful)
            {
                AppendDebugLog($"CachedTextureFileHasMeaningfulVisiblePixels blank key={expressionKey} visible={visiblePixels} colored={coloredPixels} path={path}");
            }
            return meaningful;
        }
        catch (Exception ex)
        {
            AppendDebugLog($"CachedTextureFileHasMeaningfulVisiblePixels failed key={expressionKey} error={ex.Message}");
            return false;
        }
        finally
        {
            Destroy(texture);
        }
    }
}
