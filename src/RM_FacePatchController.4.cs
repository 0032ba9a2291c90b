/*
 * Chooses which face expression texture is shown on a character's face patch, and where that
 * texture comes from. Palette and catalog queries merge built-in presets with a lazily loaded
 * custom expression library. Showing an expression first validates the caches. It then tries the
 * projected in-memory cache, the projected disk cache, the flat in-memory cache and the flat disk
 * PNG, in that order, and only then falls to a generation path that creates no image itself.
 * Nudge, flip and scale methods move the patch frame and mark the capture cache dirty. That frame
 * can also be rebuilt from a JSON record in the storage directory. Cached textures are Unity
 * objects, so each removal path here destroys them and puts the original projection texture back
 * when the one being destroyed is in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// The default lip-sync base expression always comes first, with a localized label. Presets
    /// follow, then custom entries, each in source order, so a preset wins over a custom entry
    /// whose key matches ignoring case. Each candidate is dropped if its key is null or blank,
    /// contains LipSyncVariantSeparator, is disabled in streaming (unless
    /// includeDisabledInStreaming is true) or is not available. Deduplication uses a linear Any
    /// scan over the results gathered so far.
    /// </summary>
    public IReadOnlyList<(string key, string label)> GetAvailableExpressionPaletteEntries(bool includeDisabledInStreaming = false)
    {
        List<(string key, string label)> results = new List<(string key, string label)>();
        results.Add((DefaultLipSyncBaseExpressionKey, RM_Loc.T("標準")));

        if (DefaultPresets != null)
        {
            foreach (RM_FaceExpressionPreset preset in DefaultPresets)
            {
                if (preset == null || string.IsNullOrWhiteSpace(preset.key) || preset.key.Contains(LipSyncVariantSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!includeDisabledInStreaming && IsExpressionDisabledInStreaming(preset.key))
                {
                    continue;
                }

                if (!IsExpressionAvailable(preset.key))
                {
                    continue;
                }

                // Keys are compared ignoring case, so with "Smile" already in results, a later
                // "smile" is skipped.
                if (results.Any(x => string.Equals(x.key, preset.key, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                results.Add((preset.key, preset.label));
            }
        }

        // The custom library is loaded on demand, so this must run before _expressionLibrary is
        // read; a null library or list simply adds nothing.
        EnsureExpressionLibraryLoaded();
        if (_expressionLibrary?.customExpressions != null)
        {
            foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
            {
                // Unlike presets, custom entries are also skipped when IsExpressionDeleted reports
                // them as deleted.
                if (entry == null || string.IsNullOrWhiteSpace(entry.key) || entry.key.Contains(LipSyncVariantSeparator, StringComparison.OrdinalIgnoreCase) || IsExpressionDeleted(entry.key))
                {
                    continue;
                }

                if (!includeDisabledInStreaming && IsExpressionDisabledInStreaming(entry.key))
                {
                    continue;
                }

                if (!IsExpressionAvailable(entry.key))
                {
                    continue;
                }

                if (results.Any(x => string.Equals(x.key, entry.key, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                results.Add((entry.key, entry.label));
            }
        }

        return results;
    }

    /// <summary>
    /// Reuses the palette with its default argument, so entries disabled in streaming are left out,
    /// and pairs each key with a description.
    /// </summary>
    public IReadOnlyList<(string key, string label, string description)> GetAvailableExpressionCatalogEntries()
    {
        List<(string key, string label, string description)> results = new List<(string key, string label, string description)>();
        foreach ((string key, string label) in GetAvailableExpressionPaletteEntries())
        {
            results.Add((key, label, ResolveExpressionDescription(key, label)));
        }

        return results;
    }

    /// <summary>
    /// Lookup order is the built-in description table, then the trimmed prompt of a custom entry
    /// with the same key (ignoring case), then the trimmed label, and finally an empty string.
    /// Example: a custom key with prompt "  eyes closed " and no built-in description yields "eyes
    /// closed".
    /// </summary>
    private string ResolveExpressionDescription(string expressionKey, string label)
    {
        if (!string.IsNullOrWhiteSpace(expressionKey) &&
            BuiltInExpressionDescriptions.TryGetValue(expressionKey, out string builtInDescription))
        {
            return builtInDescription;
        }

        EnsureExpressionLibraryLoaded();
        // Both the library and its list are null-checked with ?., so a missing library just falls
        // through to the label.
        RM_FaceExpressionEntry entry = _expressionLibrary?.customExpressions?.FirstOrDefault(x => x != null && string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
        if (entry != null && !string.IsNullOrWhiteSpace(entry.prompt))
        {
            return entry.prompt.Trim();
        }

        return !string.IsNullOrWhiteSpace(label) ? label.Trim() : string.Empty;
    }

    /// <summary>
    /// When neutral is showing and a non-neutral key was recorded, the last non-neutral expression
    /// is regenerated instead. Regenerating after returning to neutral therefore rebuilds the
    /// expression shown before it. With nothing recorded, neutral itself is regenerated.
    /// </summary>
    public async UniTask<bool> RegenerateCurrentExpressionAsync(CancellationToken ct)
    {
        string targetExpression = CurrentExpressionKey;
        if (string.Equals(targetExpression, "neutral", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_lastNonNeutralExpressionKey))
        {
            targetExpression = _lastNonNeutralExpressionKey;
        }

        AppendDebugLog($"RegenerateCurrentExpressionAsync target={targetExpression} current={CurrentExpressionKey} lastNonNeutral={_lastNonNeutralExpressionKey}");

        return await ShowExpressionInternalAsync(targetExpression, true, ct);
    }

    public async UniTask<bool> RegenerateExpressionAsync(string expressionKey, CancellationToken ct)
    {
        return await ShowExpressionInternalAsync(expressionKey, true, ct);
    }

    /// <summary>
    /// Returns true only after a texture is applied and _currentExpressionKey is updated. It
    /// returns false for a blank key, a failed apply from the flat caches or generation, a
    /// generation already in progress, or no obtainable texture. Cancellation raised by the awaited
    /// loads propagates to the caller.
    /// </summary>
    private async UniTask<bool> ShowExpressionInternalAsync(string expressionKey, bool forceRegenerate, CancellationToken ct)
    {
        Debug.Log($"[FacePatch] ShowExpression request key={expressionKey} forceRegenerate={forceRegenerate} current={CurrentExpressionKey} applyMode={expressionApplyMode} renderer={DescribeRenderer(sourceRenderer)} projectionMaterial={(_projectionMaterial != null ? _projectionMaterial.name : "<null>")} projectionTexture={(_originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>")} debugLog={_debugLogPath}");
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        // The last non-neutral key is recorded before any load, so even a request that later fails
        // becomes the regenerate target.
        if (!string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            _lastNonNeutralExpressionKey = expressionKey;
        }

        // The capture cache is checked only when a pose change marked it dirty; the expression
        // cache is checked on every call unless validation is turned off.
        if (_validateExistingCache)
        {
            if (_captureCacheDirty)
            {
                EnsureCaptureCacheValidity();
            }

            EnsureExpressionCacheValidity();
        }
        else
        {
            AppendDebugLog($"ShowExpressionInternalAsync skipped cache validation key={expressionKey}");
        }

        // Each failed retry bumps the failure counter. On the call that reaches 3 failures,
        // _pendingNeutralCapture is cleared and later calls stop retrying. Example: three calls
        // that each fail move the counter 1, 2, 3 and end the retries. Either way the requested
        // expression is still processed below.
        if (_pendingNeutralCapture && NeutralTexture == null && AllowProjectionBake)
        {
            AppendDebugLog($"ShowExpressionInternalAsync retrying deferred neutral capture key={expressionKey} failures={_deferredNeutralCaptureFailures}");
            Texture2D busyRetryNeutral = await CaptureNeutralWithRetryAsync(ct, 2f);
            if (busyRetryNeutral == null)
            {
                _deferredNeutralCaptureFailures++;
                if (_deferredNeutralCaptureFailures >= 3)
                {
                    _pendingNeutralCapture = false;
                    AppendDebugLog($"ShowExpressionInternalAsync giving up deferred neutral capture after {_deferredNeutralCaptureFailures} tries. 表情の色合わせは無効のまま進みます。");
                    Debug.LogWarning($"[FacePatch] neutral を撮り直せませんでした。表情の色が合わない場合があります。debugLog={_debugLogPath}");
                }
            }
        }

        // Neutral never goes through the expression caches. A forced regenerate drops the stored
        // neutral from memory and disk, and if NeutralTexture is then null, a fresh capture is
        // taken and applied.
        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (forceRegenerate)
            {
                RemoveCachedTexture("neutral", true);
            }

            if (NeutralTexture == null)
            {
                return await CaptureNeutralAndApplyAsync(false, false, ct);
            }

            // In both projection modes the original projection texture is restored and the face
            // shell hidden. Only the projected patch overlay mode also applies the neutral image
            // to the patch. The plain mode just applies the neutral texture.
            if (UsesProjectedPatchOverlay)
            {
                RestoreOriginalProjectionTexture();
                SetFaceShellVisible(false);
                ApplyTexture(NeutralTexture);
                UpdatePatchVisibility();
            }
            else if (UsesTextureProjection)
            {
                RestoreOriginalProjectionTexture();
                SetFaceShellVisible(false);
                UpdatePatchVisibility();
            }
            else
            {
                ApplyTexture(NeutralTexture);
            }

            _currentExpressionKey = "neutral";
            Debug.Log("[FacePatch] ShowExpression applied neutral.");
            return true;
        }

        // Removing the memory and disk copies, flat and projected, makes every lookup below miss,
        // so a forced request reaches the generation path.
        if (forceRegenerate)
        {
            RemoveCachedTexture(expressionKey, true);
        }

        // Projected caches are used only in texture projection without the face shell overlay. A
        // projected texture that fails to apply only logs a warning, and the search falls through
        // to the next source.
        if (UsesTextureProjection && !UsesFaceShellOverlay && !forceRegenerate)
        {
            if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D memoryProjectedTexture) && memoryProjectedTexture != null)
            {
                if (ApplyProjectedTexture(memoryProjectedTexture, expressionKey))
                {
                    SetFaceShellVisible(false);
                    UpdatePatchVisibility();
                    _currentExpressionKey = expressionKey;
                    Debug.Log($"[FacePatch] ShowExpression used projected in-memory cache key={expressionKey}.");
                    return true;
                }

                Debug.LogWarning($"[FacePatch] ShowExpression projected in-memory cache apply failed key={expressionKey}. debugLog={_debugLogPath}");
            }

            Texture2D projectedTexture = await TryLoadProjectedTextureAsync(expressionKey, ct);
            if (projectedTexture != null)
            {
                if (ApplyProjectedTexture(projectedTexture, expressionKey))
                {
                    SetFaceShellVisible(false);
                    UpdatePatchVisibility();
                    _currentExpressionKey = expressionKey;
                    Debug.Log($"[FacePatch] ShowExpression used projected cache key={expressionKey}.");
                    return true;
                }

                Debug.LogWarning($"[FacePatch] ShowExpression projected disk cache apply failed key={expressionKey}. debugLog={_debugLogPath}");
            }
        }

        // Unlike the projected caches, a flat cached texture that fails to apply ends the request
        // with false instead of trying disk.
        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            if (!ApplyExpressionTexture(cachedTexture, expressionKey))
            {
                return false;
            }

            _currentExpressionKey = expressionKey;
            Debug.Log($"[FacePatch] ShowExpression used in-memory cache key={expressionKey}.");
            return true;
        }

        Texture2D diskTexture = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (diskTexture != null)
        {
            if (!ApplyExpressionTexture(diskTexture, expressionKey))
            {
                return false;
            }

            _currentExpressionKey = expressionKey;
            Debug.Log($"[FacePatch] ShowExpression used disk cache key={expressionKey}.");
            return true;
        }

        // Only one generation runs at a time. A concurrent request returns false rather than
        // waiting, though the cache lookups above still run while a generation is in progress.
        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] ShowExpression skipped key={expressionKey}: expression generation already in progress.");
            return false;
        }

        // The flag is cleared in finally, so an exception or cancellation inside generation does
        // not leave later requests blocked.
        _isGeneratingExpression = true;
        try
        {
            Texture2D generatedTexture = await EnsureExpressionTextureAvailableInternalAsync(expressionKey, forceRegenerate, ct);
            if (generatedTexture == null)
            {
                return false;
            }

            // The entry is resolved only to show its label in status messages; the raw key is used
            // when no entry is found.
            RM_FaceExpressionEntry entry = ResolveExpressionEntry(expressionKey);
            if (!ApplyExpressionTexture(generatedTexture, expressionKey))
            {
                _statusSink?.Invoke(RM_Loc.T("表情転写失敗: {0}", entry != null ? entry.label : expressionKey));
                return false;
            }

            _currentExpressionKey = expressionKey;
            _statusSink?.Invoke(RM_Loc.T("表情切替: {0}", entry != null ? entry.label : expressionKey));
            Debug.Log($"[FacePatch] ShowExpression generated and applied key={expressionKey} label={(entry != null ? entry.label : expressionKey)}.");
            return true;
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    /// <summary>
    /// Walks the default mouth shapes that have a non-blank key, in order. For each one it reports
    /// 1-based progress, builds the variant key and ensures its texture. Example: with five shapes,
    /// progress runs 1/5 to 5/5. The first shape that fails stops the loop and returns false, while
    /// earlier variants stay cached.
    /// </summary>
    private async UniTask<bool> GenerateLipSyncVariantsInternalAsync(string baseExpressionKey, bool forceRegenerate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }

        if (_validateExistingCache)
        {
            if (_captureCacheDirty)
            {
                EnsureCaptureCacheValidity();
            }

            EnsureExpressionCacheValidity();
            AppendDebugLog($"GenerateLipSyncVariantsInternalAsync cache signature prepared base={baseExpressionKey}");
        }

        RM_FaceLipSyncMouthShape[] mouthShapes = DefaultLipSyncMouthShapes.Where(shape => shape != null && !string.IsNullOrWhiteSpace(shape.key)).ToArray();
        int total = mouthShapes.Length;
        for (int index = 0; index < total; index++)
        {
            RM_FaceLipSyncMouthShape mouthShape = mouthShapes[index];
            LipSyncVariantGenerationProgressChanged?.Invoke(index + 1, total, NormalizeLipSyncMouthShapeKey(mouthShape.key), ResolveLipSyncMouthShapeDisplayLabel(mouthShape.key));
            string variantKey = BuildLipSyncVariantKey(baseExpressionKey, mouthShape.key);
            Texture2D builtTexture = await EnsureExpressionTextureAvailableInternalAsync(variantKey, forceRegenerate, ct);
            if (builtTexture == null)
            {
                return false;
            }

            // In pure texture projection mode each variant is also applied as it is built. A
            // failed apply stops the loop.
            if (UsesTextureProjection && !UsesFaceShellOverlay && !ApplyExpressionTexture(builtTexture, variantKey))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Neutral comes from NeutralTexture, captured if missing. Other keys come from the memory
    /// cache, then disk. After that the key must resolve to a request with an entry, neutral must
    /// exist and the source expression must load. Even then no image is made: the miss is logged, a
    /// status asks the user to generate it from the creation screen, and null is returned.
    /// </summary>
    private async UniTask<Texture2D> EnsureExpressionTextureAvailableInternalAsync(string expressionKey, bool forceRegenerate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return null;
        }

        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (forceRegenerate)
            {
                RemoveCachedTexture("neutral", true);
            }

            // The && short-circuits, so a capture runs only when NeutralTexture is null.
            if (NeutralTexture == null && !await CaptureNeutralAndApplyAsync(false, false, ct))
            {
                return null;
            }

            return NeutralTexture;
        }

        if (forceRegenerate)
        {
            RemoveCachedTexture(expressionKey, true);
        }

        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            return cachedTexture;
        }

        Texture2D diskTexture = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (diskTexture != null)
        {
            return diskTexture;
        }

        ResolvedExpressionRequest request = ResolveExpressionRequest(expressionKey);
        if (request == null || request.entry == null)
        {
            Debug.LogWarning($"[FacePatch] Unknown expression key: {expressionKey}");
            return null;
        }

        if (NeutralTexture == null && !await CaptureNeutralAndApplyAsync(false, false, ct))
        {
            return null;
        }

        // A blank source key means the expression is derived from neutral. Any other source is
        // fetched recursively with forceRegenerate false, so the source is never rebuilt as a side
        // effect.
        string sourceExpressionKey = string.IsNullOrWhiteSpace(request.sourceExpressionKey) ? "neutral" : request.sourceExpressionKey;
        Texture2D sourceTexture = string.Equals(sourceExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase)
            ? NeutralTexture
            : await EnsureExpressionTextureAvailableInternalAsync(sourceExpressionKey, false, ct);

        if (sourceTexture == null)
        {
            _statusSink?.Invoke(RM_Loc.T("表情生成失敗: {0}", request.entry.label));
            return null;
        }

        AppendDebugLog($"expression cache miss expression={expressionKey} source={sourceExpressionKey}: client-side generation is removed. Use the backend ExpressionImage job.");
        _statusSink?.Invoke(RM_Loc.T("{0} の表情画像がありません。作成画面の「表情を生成」から生成してください", request.entry.label));
        return null;
    }

    /// <summary>
    /// Each pose edit marks the capture cache dirty before refreshing, so the next ShowExpression
    /// revalidates captures taken under the old pose.
    /// </summary>
    public void FlipFacing()
    {
        facingFlipped = !facingFlipped;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeUp()
    {
        // Step is 5% of patch height, but at least 0.004. Example: height 0.2 gives 0.01, while
        // height 0.05 gives 0.0025 and is raised to 0.004.
        patchCenterLocal += patchUpLocal.normalized * Mathf.Max(0.004f, patchSize.y * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeDown()
    {
        patchCenterLocal -= patchUpLocal.normalized * Mathf.Max(0.004f, patchSize.y * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeLeft()
    {
        // Sideways steps use patch width and the derived right axis instead of height and the up
        // axis.
        patchCenterLocal -= GetPatchRightLocal() * Mathf.Max(0.004f, patchSize.x * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeRight()
    {
        patchCenterLocal += GetPatchRightLocal() * Mathf.Max(0.004f, patchSize.x * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeNear()
    {
        // Depth steps are 3% of patch height, at least 0.003.
        patchFrontZ += Mathf.Max(0.003f, patchSize.y * 0.03f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeFar()
    {
        // patchFrontZ never drops below 0.002. Example: frontZ 0.004 with height 0.1 steps by
        // 0.003 to 0.001 and is clamped to 0.002.
        patchFrontZ = Mathf.Max(0.002f, patchFrontZ - Mathf.Max(0.003f, patchSize.y * 0.03f));
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void ScaleUp()
    {
        // Scaling multiplies both axes. Up and down are not exact inverses: 1.06 × 0.94 = 0.9964,
        // so one ScaleUp then one ScaleDown shrinks the patch by about 0.36%.
        patchSize *= 1.06f;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void ScaleDown()
    {
        patchSize *= 0.94f;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    private Vector3 GetPatchRightLocal()
    {
        // Right is up × forward. If the two are nearly parallel (squared length under 0.0001, so
        // length under 0.01), Vector3.right is used instead of normalizing a near-zero vector.
        Vector3 right = Vector3.Cross(patchUpLocal, patchForwardLocal);
        if (right.sqrMagnitude < 0.0001f)
        {
            return Vector3.right;
        }

        return right.normalized;
    }

    /// <summary>
    /// Loads &lt;storage&gt;/&lt;sanitized key&gt;.png. Null comes back with no storage directory,
    /// a missing file, an empty or failed read, or bytes that do not decode. It also comes back
    /// null when the image is rejected as blank. On success the texture is stored in _textureCache,
    /// and a resized one is written back so the next load skips resampling.
    /// </summary>
    private async UniTask<Texture2D> TryLoadCachedTextureAsync(string key, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return null;
        }

        string path = Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] bytes = await ReadFileBytesAsync(path, ct, $"TryLoadCachedTexture key={key}");
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded image.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        if (!texture.LoadImage(bytes))
        {
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        // Normalizing may return a new texture and destroy the input, so the reference comparison
        // records whether a resave is needed.
        Texture2D normalized = NormalizeExpressionTextureResolution(texture, key);
        bool normalizedChanged = normalized != texture;
        texture = normalized;

        if (string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            // Neutral gets transparent-pixel cleanup and a blank-patch check. A rejected neutral
            // is deleted from memory and disk so a recapture happens.
            CleanupTransparentPixels(texture);

            if (HasBlankPatchArtifact(texture, out float blankPureWhiteFraction))
            {
                AppendDebugLog($"TryLoadCachedTexture rejected blank patch artifact key={key} pureWhite={blankPureWhiteFraction:P1} path={path}");
                Debug.LogWarning($"[FacePatch] 保存済み neutral に真っ白の板が写り込んでいたため破棄しました(純白 {blankPureWhiteFraction:P1})。撮り直します。debugLog={_debugLogPath}");
                UnityEngine.Object.Destroy(texture);
                RemoveCachedTexture(key, true);
                return null;
            }
        }
        else
        {
            // Neutral is loaded before processing, which reads it for masking.
            EnsureNeutralTextureLoadedForMask();

            try
            {
                await ProcessExpressionTextureAsync(key, texture, ct);
            }
            catch
            {
                // The texture is destroyed on any exception, cancellation included, and rethrown,
                // so a failed load does not leave an orphaned texture.
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
                throw;
            }

            // After the await the component may have been destroyed; Unity's overloaded == makes
            // this == null true for a destroyed object, and the texture may have been destroyed
            // too.
            if (this == null || texture == null)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }

                return null;
            }
        }

        if (!HasMeaningfulVisiblePixels(texture, out int diskVisiblePixels, out int diskColoredPixels))
        {
            AppendDebugLog($"TryLoadCachedTexture rejected blank key={key} visible={diskVisiblePixels} colored={diskColoredPixels} path={path}");
            UnityEngine.Object.Destroy(texture);
            // Protected keys keep their file on disk even when judged blank; only this load is
            // skipped.
            if (IsProtectedCacheKey(key))
            {
                Debug.LogWarning($"[FacePatch] blank 判定のためキャッシュをスキップしました(ファイルは保持): {key}");
            }
            else
            {
                RemoveCachedTexture(key, true);
            }
            return null;
        }

        _textureCache[key] = texture;
        if (normalizedChanged)
        {
            SafeSaveTexture(texture, key);
        }
        return texture;
    }

    /// <summary>
    /// Frees only the in-memory projected texture. If the material currently uses it, the capture
    /// texture is restored first so nothing references a destroyed texture. The key is removed even
    /// when the stored value was null.
    /// </summary>
    private void ReleaseProjectedTexture(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D projectedTexture) && projectedTexture != null)
        {
            if (_appliedProjectionTexture == projectedTexture)
            {
                RestoreProjectionTextureForCapture();
                _appliedProjectionTexture = null;
            }

            UnityEngine.Object.Destroy(projectedTexture);
        }

        _projectedTextureCache.Remove(expressionKey);
    }

    /// <summary>
    /// Adds deletion of the projected PNG to the in-memory release; delete errors are ignored.
    /// </summary>
    private void DiscardProjectedTextureCache(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        ReleaseProjectedTexture(expressionKey);

        string projectedPath = GetProjectedTextureCachePath(expressionKey);
        if (string.IsNullOrWhiteSpace(projectedPath) || !File.Exists(projectedPath))
        {
            return;
        }

        try
        {
            File.Delete(projectedPath);
        }
        catch
        {
            // ignore disk cleanup errors
        }
    }

    /// <summary>
    /// Drops the flat texture and the projected texture for a key, plus the neutral reference cache
    /// when the key is neutral. With deleteOnDisk the flat and projected PNGs are also deleted,
    /// each under its own guard so one failure does not block the other.
    /// </summary>
    private void RemoveCachedTexture(string key, bool deleteOnDisk)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (_textureCache.TryGetValue(key, out Texture2D cachedTexture) && cachedTexture != null)
        {
            UnityEngine.Object.Destroy(cachedTexture);
        }

        _textureCache.Remove(key);
        if (string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            // The neutral reference cache is cleared along with neutral so it is not reused after
            // neutral is removed.
            _neutralReferenceCache = null;
        }
        ReleaseProjectedTexture(key);

        if (!deleteOnDisk)
        {
            return;
        }

        string path = GetTextureCachePath(key);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // A missing flat png does not stop the projected png below from being deleted.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // ignore disk cleanup errors
        }

        string projectedPath = GetProjectedTextureCachePath(key);
        if (!string.IsNullOrWhiteSpace(projectedPath) && File.Exists(projectedPath))
        {
            try
            {
                File.Delete(projectedPath);
            }
            catch
            {
                // ignore disk cleanup errors
            }
        }
    }

    /// <summary>
    /// Uses the same naming as TryLoadCachedTextureAsync. An empty string means no disk path, and
    /// callers skip disk work.
    /// </summary>
    private string GetTextureCachePath(string key)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
    }

    /// <summary>
    /// Empty when there is no storage directory; otherwise a fixed file name inside it.
    /// </summary>
    private string GetCaptureSignaturePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, "capture_pose_signature.txt");
    }

    private string GetExpressionSignaturePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, "expression_pipeline_signature.txt");
    }

    /// <summary>
    /// Static, so it works without an instance. It rebuilds the storage path from a fixed folder
    /// under Application.persistentDataPath and the sanitized key. It deletes neutral.png, the
    /// projection frame file, the capture signature and every projected_v*.png. Flat expression
    /// PNGs and the expression signature are left alone. The return value counts the files deleted.
    /// </summary>
    public static int DiscardLocalCachesForStorageKey(string storageKey)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            return 0;
        }

        string storageDirectory = Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6", RM_RuntimeImageIO.SanitizeFileStem(storageKey));
        if (!Directory.Exists(storageDirectory))
        {
            return 0;
        }

        int deletedCount = 0;
        // Any exception stops the loop and is logged, so the count returned is the number deleted
        // before the failure.
        try
        {
            List<string> targets = new List<string>();
            targets.Add(Path.Combine(storageDirectory, "neutral.png"));
            targets.Add(Path.Combine(storageDirectory, ProjectionFrameFileName));
            targets.Add(Path.Combine(storageDirectory, "capture_pose_signature.txt"));
            targets.AddRange(Directory.GetFiles(storageDirectory, "projected_v*.png"));
            foreach (string target in targets)
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                    deletedCount++;
                }
            }

            Debug.Log($"[FacePatch] ローカル投影キャッシュを破棄しました。key={storageKey} deleted={deletedCount}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[FacePatch] ローカル投影キャッシュの破棄に失敗しました。key={storageKey} error={ex.Message}");
        }

        return deletedCount;
    }

    private string GetProjectionFramePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, ProjectionFrameFileName);
    }

    private bool HasPersistedProjectionFrame()
    {
        string path = GetProjectionFramePath();
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    /// <summary>
    /// Version follows the bind-pose flag. The source string is set only while the geometry head
    /// frame is active, and ApplyProjectionFrameData reads it back the same way.
    /// </summary>
    private ProjectionFrameData BuildProjectionFrameData()
    {
        return new ProjectionFrameData
        {
            version = _bindPoseFrameActive ? ProjectionFrameVersionBindPose : ProjectionFrameVersion,
            captureResolution = captureResolution,
            facingFlipped = facingFlipped,
            patchCenterLocal = patchCenterLocal,
            patchForwardLocal = patchForwardLocal,
            patchUpLocal = patchUpLocal,
            patchSize = patchSize,
            patchFrontZ = patchFrontZ,
            patchBackZ = patchBackZ,
            bindPoseFrame = _bindPoseFrameActive,
            source = _geometryHeadFrameActive ? GeometryHeadFrameSource : string.Empty,
        };
    }

    /// <summary>
    /// Direction vectors are normalized on load. The bind-pose flag survives only if the basis can
    /// be rebuilt from the current mesh; otherwise the frame falls back and logs it.
    /// </summary>
    private void ApplyProjectionFrameData(ProjectionFrameData data)
    {
        if (data == null)
        {
            return;
        }

        captureResolution = data.captureResolution;
        facingFlipped = data.facingFlipped;
        patchCenterLocal = data.patchCenterLocal;
        patchForwardLocal = data.patchForwardLocal.normalized;
        patchUpLocal = data.patchUpLocal.normalized;
        patchSize = data.patchSize;
        patchFrontZ = data.patchFrontZ;
        patchBackZ = data.patchBackZ;
        _geometryHeadFrameActive = string.Equals(data.source, GeometryHeadFrameSource, StringComparison.Ordinal);
        _bindPoseFrameActive = data.bindPoseFrame && TryPrepareBindPoseFrameBasis();
        if (data.bindPoseFrame && !_bindPoseFrameActive)
        {
            AppendDebugLog("ApplyProjectionFrameData: bindPoseFrame record but basis unavailable; falling back to modelRoot-fixed pose.");
        }
    }

    /// <summary>
    /// Accepts either known version with positive resolution and size. Both direction vectors must
    /// have squared length above 0.0001 (length above 0.01) so normalizing them later is
    /// meaningful.
    /// </summary>
    private static bool IsUsableProjectionFrameData(ProjectionFrameData data)
    {
        return data != null &&
               (string.Equals(data.version, ProjectionFrameVersion, StringComparison.Ordinal) ||
                string.Equals(data.version, ProjectionFrameVersionBindPose, StringComparison.Ordinal)) &&
               data.captureResolution > 0 &&
               data.patchSize.x > 0f &&
               data.patchSize.y > 0f &&
               data.patchForwardLocal.sqrMagnitude > 0.0001f &&
               data.patchUpLocal.sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Finds headBone among the renderer's bones and stores that bone's bind pose in
    /// _meshToHeadLocal. It returns false if the renderer, mesh or head bone is missing, the bone
    /// is not in the list, or the index is past the bind poses. Exceptions are logged and also give
    /// false.
    /// </summary>
    private bool TryPrepareBindPoseFrameBasis()
    {
        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null)
        {
            return false;
        }

        try
        {
            int headIndex = Array.IndexOf(sourceRenderer.bones, headBone);
            if (headIndex < 0)
            {
                return false;
            }

            Matrix4x4[] bindposes = sourceRenderer.sharedMesh.bindposes;
            if (bindposes == null || headIndex >= bindposes.Length)
            {
                return false;
            }

            _meshToHeadLocal = bindposes[headIndex];
            return true;
        }
        catch (Exception ex)
        {
            AppendDebugLog($"TryPrepareBindPoseFrameBasis failed error={ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads the JSON record with JsonUtility. A read or parse failure and an unusable record both
    /// give false without changing any field. This only sets fields; it does not refresh the pose
    /// or mark the capture cache dirty, as the nudge methods do.
    /// </summary>
    private bool TryApplyPersistedProjectionFrame()
    {
        string path = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        ProjectionFrameData data;
        try
        {
            string json = File.ReadAllText(path);
            data = JsonUtility.FromJson<ProjectionFrameData>(json);
        }
        catch (Exception ex)
        {
            AppendDebugLog($"TryApplyPersistedProjectionFrame read failed error={ex.Message}");
            return false;
        }

        if (!IsUsableProjectionFrameData(data))
        {
            AppendDebugLog($"TryApplyPersistedProjectionFrame skipped: unusable record version={(data != null ? data.version : "<null>")} expected=projection_frame_v1");
            return false;
        }

        ApplyProjectionFrameData(data);
        AppendDebugLog($"TryApplyPersistedProjectionFrame applied center={FormatVector(patchCenterLocal)} forward={FormatVector(patchForwardLocal)} up={FormatVector(patchUpLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F5} backZ={patchBackZ:F5} res={captureResolution} flip={facingFlipped}");
        return true;
    }

    /// <summary>
    /// Reads on the thread pool. A failed read is logged and gives null; cancellation propagates.
    /// </summary>
    private async UniTask<byte[]> ReadFileBytesAsync(string path, CancellationToken ct, string logContext)
    {
        try
        {
            return await UniTask.RunOnThreadPool(() => File.ReadAllBytes(path), cancellationToken: ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught first and rethrown so the general catch below does not turn
            // it into a null result.
            throw;
        }
        catch (Exception ex)
        {
            AppendDebugLog($"{logContext} read failed path={path} error={ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Expression images are kept at the capture size so they line up pixel for pixel with
    /// neutral. A texture already at that size comes back as it is; otherwise a bilinear resample
    /// replaces it and the input is destroyed.
    /// </summary>
    private Texture2D NormalizeExpressionTextureResolution(Texture2D texture, string key)
    {
        int size = captureResolution;
        if (texture == null || size <= 0 || (texture.width == size && texture.height == size))
        {
            return texture;
        }

        Color32[] source = texture.GetPixels32();
        Color32[] resized = new Color32[size * size];
        // Dividing by size − 1 maps the first and last pixels to exactly 0 and 1. Example: with
        // size 512, x = 511 samples at 1.0. The Max(1, …) avoids dividing by zero when size is 1.
        float span = Mathf.Max(1, size - 1);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                resized[y * size + x] = SamplePixelsBilinear(source, texture.width, texture.height, x / span, y / span);
            }
        }

        Texture2D normalized = new Texture2D(size, size, TextureFormat.RGBA32, false, false)
        {
            name = texture.name
        };
        normalized.SetPixels32(resized);
        normalized.Apply(false, false);
        AppendDebugLog($"NormalizeExpressionTextureResolution key={key} {texture.width}x{texture.height} -> {size}x{size}");
        UnityEngine.Object.Destroy(texture);
        return normalized;
    }

    /// <summary>
    /// Frees every cached texture and puts the face's original texture back first, so the material
    /// never holds a destroyed texture.
    /// </summary>
    private void ClearAllCachedTextures()
    {
        RestoreOriginalProjectionTexture();
        // Flat and projected textures are destroyed in one pass, after the original projection
        // texture is back on the material.
        foreach (Texture2D texture in _textureCache.Values.Concat(_projectedTextureCache.Values))
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        _textureCache.Clear();
        _projectedTextureCache.Clear();
        _appliedProjectionTexture = null;
        _neutralReferenceCache = null;
        // No expression texture remains, so the current key falls back to neutral.
        _currentExpressionKey = "neutral";
    }
}
