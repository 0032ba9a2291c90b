/*
 * Tracks, loads, frees and applies cached face-expression textures and their lip-sync mouth-shape
 * variants, and keeps the expression library's custom, deleted and disabled keys in step. Most
 * public methods first reduce a key with ResolveExpressionFamilyKey, so a family's base key and
 * every key from EnumerateLipSyncVariantKeys are handled together. Textures live in two in-memory
 * maps, _textureCache and _projectedTextureCache. When projection is on without the face shell
 * overlay, the projected map and its files are tried before the plain ones. Library edits call
 * EnsureExpressionLibraryLoaded before reading and SaveExpressionLibrary after changing it. A
 * static pixel scan also detects patches that are mostly one solid white area.
 */
using System;
using System.Collections;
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
    /// Compares ignoring case. When the current key parses as a lip-sync variant, its base part is
    /// compared; any other current key is compared whole, so the base expression and each of its
    /// variants all count as in the base. The argument itself is not resolved to a family here.
    /// </summary>
    public bool IsCurrentExpressionInBase(string baseExpressionKey)
    {
        return TryGetLipSyncBaseExpressionKey(CurrentExpressionKey, out var currentBaseKey)
            ? string.Equals(currentBaseKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase)
            : string.Equals(CurrentExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when the current key equals, ignoring case, the key GetLipSyncVariantExpressionKey
    /// builds from both arguments; showing the base expression alone gives false.
    /// </summary>
    public bool IsCurrentLipSyncVariant(string baseExpressionKey, string mouthShapeKey)
    {
        return string.Equals(
            CurrentExpressionKey,
            GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plain negation of HasMissingLipSyncVariants, so a blank key gives false here.
    /// </summary>
    public bool HasAllLipSyncVariants(string baseExpressionKey)
    {
        return !HasMissingLipSyncVariants(baseExpressionKey);
    }

    public bool HasMissingLipSyncVariants(string baseExpressionKey)
    {
        // A blank key counts as missing, not as complete.
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return true;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        // Each entry of DefaultLipSyncMouthShapes is checked with HasCachedExpressionTexture; one
        // absent variant is enough to return true.
        return DefaultLipSyncMouthShapes.Any(shape => !HasCachedExpressionTexture(BuildLipSyncVariantKey(baseExpressionKey, shape.key)));
    }

    public bool HasLipSyncVariant(string baseExpressionKey, string mouthShapeKey)
    {
        // Either key blank gives false without any cache lookup.
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || string.IsNullOrWhiteSpace(mouthShapeKey))
        {
            return false;
        }

        return HasCachedExpressionTexture(GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey));
    }

    public bool HasExpressionCache(string expressionKey)
    {
        return !string.IsNullOrWhiteSpace(expressionKey)
            && HasCachedExpressionTexture(expressionKey);
    }

    /// <summary>
    /// Removes a family's cached textures through RemoveCachedTexture and clears the current and
    /// last non-neutral keys when they belong to it. Only the fields are reset here; no texture is
    /// applied to the face.
    /// </summary>
    public void ClearExpressionFamilyCache(string baseExpressionKey, bool includeBaseExpression)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        // The check runs after resolution, so a key that resolves to blank or neutral is also left
        // alone; neutral is never cleared.
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || string.Equals(baseExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (includeBaseExpression)
        {
            RemoveCachedTexture(baseExpressionKey, true);
        }
        foreach (var variantKey in EnumerateLipSyncVariantKeys(baseExpressionKey))
        {
            RemoveCachedTexture(variantKey, true);
        }
        // Either form of match moves the current key to neutral, so later lookups do not target
        // textures that were just removed.
        if (IsCurrentExpressionInBase(baseExpressionKey) || string.Equals(CurrentExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            _currentExpressionKey = "neutral";
        }
        // The last non-neutral key is cleared when it is the family itself or one of its variants,
        // as judged by TryGetLipSyncBaseExpressionKey.
        if (string.Equals(_lastNonNeutralExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase)
            || (TryGetLipSyncBaseExpressionKey(_lastNonNeutralExpressionKey, out var lastBaseKey)
                && string.Equals(lastBaseKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase)))
        {
            _lastNonNeutralExpressionKey = string.Empty;
        }
    }

    /// <summary>
    /// Frees only in-memory textures of the family, its base plus every variant key, and returns
    /// how many Texture2D objects were destroyed. Example: a base with both a plain and a projected
    /// texture plus one variant with only a plain texture gives 3. Blank and neutral keys give 0.
    /// </summary>
    public int EvictExpressionFamilyFromMemory(string baseExpressionKey)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return 0;
        }

        string family = ResolveExpressionFamilyKey(baseExpressionKey);
        if (string.IsNullOrWhiteSpace(family) || string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        int evicted = 0;
        evicted += EvictCachedTextureFromMemory(family);
        foreach (var variantKey in EnumerateLipSyncVariantKeys(family))
        {
            evicted += EvictCachedTextureFromMemory(variantKey);
        }
        // Logs only when something was freed, so repeated calls on an already evicted family stay
        // silent.
        if (evicted > 0)
        {
            AppendDebugLog($"EvictExpressionFamilyFromMemory base={family} evicted={evicted}");
        }
        return evicted;
    }

    /// <summary>
    /// Returns 0, 1 or 2: one for each map where a non-null texture was destroyed.
    /// </summary>
    private int EvictCachedTextureFromMemory(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return 0;
        }

        int evicted = 0;
        if (_textureCache.TryGetValue(key, out Texture2D normalTexture) && normalTexture != null)
        {
            Destroy(normalTexture);
            evicted++;
        }
        // The entry is removed even when it held null or was absent.
        _textureCache.Remove(key);

        if (_projectedTextureCache.TryGetValue(key, out Texture2D projectedTexture) && projectedTexture != null)
        {
            // A projected texture that is currently applied as the projection or face shell is
            // neither destroyed nor removed; the method returns at once with the plain-map count,
            // so the applied texture stays valid.
            if (ReferenceEquals(projectedTexture, _appliedProjectionTexture)
                || ReferenceEquals(projectedTexture, _appliedFaceShellTexture))
            {
                return evicted;
            }
            Destroy(projectedTexture);
            evicted++;
        }
        _projectedTextureCache.Remove(key);

        return evicted;
    }

    /// <summary>
    /// Tries every default mouth shape and keeps going after a failure, so as many variants as
    /// possible are loaded. Null shapes and blank shape keys are skipped and do not count as
    /// failures; with no usable shapes the result is true.
    /// </summary>
    public async UniTask<bool> LoadLipSyncVariantsFromCacheAsync(string baseExpressionKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);

        bool loadedAll = true;
        foreach (RM_FaceLipSyncMouthShape mouthShape in DefaultLipSyncMouthShapes)
        {
            if (mouthShape == null || string.IsNullOrWhiteSpace(mouthShape.key))
            {
                continue;
            }
            if (!await TryLoadLipSyncVariantToCacheAsync(baseExpressionKey, mouthShape.key, ct))
            {
                loadedAll = false;
            }
        }

        LogLipSyncDiagnostic($"[AITuberLipSync] preload result base={baseExpressionKey} loadedAll={loadedAll} storage={_storageDirectory}");
        return loadedAll;
    }

    /// <summary>
    /// Returns how many shapes loaded, not whether all did; null list or blank base gives 0.
    /// </summary>
    public async UniTask<int> LoadSpecificLipSyncVariantsAsync(string baseExpressionKey, IReadOnlyList<string> mouthShapeKeys, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || mouthShapeKeys == null)
        {
            return 0;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);

        int loaded = 0;
        foreach (string mouthShapeKey in mouthShapeKeys)
        {
            if (string.IsNullOrWhiteSpace(mouthShapeKey))
            {
                continue;
            }
            // Cancellation is checked before each shape and surfaces as
            // OperationCanceledException, not as a partial count.
            ct.ThrowIfCancellationRequested();
            if (await TryLoadLipSyncVariantToCacheAsync(baseExpressionKey, mouthShapeKey, ct))
            {
                loaded++;
            }
        }

        LogLipSyncDiagnostic($"[AITuberLipSync] specific preload result base={baseExpressionKey} loaded={loaded} storage={_storageDirectory}");
        return loaded;
    }

    /// <summary>
    /// Lookup order is projected memory, projected file, plain memory, plain file; the first hit
    /// returns true. Projected sources are used only in projection mode without the face shell, and
    /// a projected miss still falls back to the plain texture.
    /// </summary>
    private async UniTask<bool> TryLoadLipSyncVariantToCacheAsync(string baseExpressionKey, string mouthShapeKey, CancellationToken ct)
    {
        string expressionKey = BuildLipSyncVariantKey(baseExpressionKey, mouthShapeKey);
        if (UsesTextureProjection && !UsesFaceShellOverlay)
        {
            if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D projectedCachedTexture)
                && projectedCachedTexture != null)
            {
                LogLipSyncDiagnostic($"[AITuberLipSync] projected cache already in memory key={expressionKey} storage={_storageDirectory}");
                return true;
            }

            Texture2D projectedLoadedTexture = await TryLoadProjectedTextureAsync(expressionKey, ct);
            if (projectedLoadedTexture != null)
            {
                LogLipSyncDiagnostic($"[AITuberLipSync] projected cache loaded key={expressionKey} size={projectedLoadedTexture.width}x{projectedLoadedTexture.height} path={GetProjectedTextureCachePath(expressionKey)}");
                return true;
            }
        }

        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            LogLipSyncDiagnostic($"[AITuberLipSync] cache already in memory key={expressionKey} storage={_storageDirectory}");
            return true;
        }

        Texture2D loadedTexture = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (loadedTexture != null)
        {
            LogLipSyncDiagnostic($"[AITuberLipSync] cache loaded key={expressionKey} size={loadedTexture.width}x{loadedTexture.height} path={GetTextureCachePath(expressionKey)}");
            return true;
        }

        // Reached only when every source missed; both paths are logged so the absent file can be
        // located.
        LogLipSyncWarning($"[AITuberLipSync] cache missing key={expressionKey} path={GetTextureCachePath(expressionKey)} projectedPath={GetProjectedTextureCachePath(expressionKey)}");
        return false;
    }

    /// <summary>
    /// Builds the families to preload, the default base first and then one family per plain
    /// close-variant image in _storageDirectory, and returns how many families loaded fully.
    /// </summary>
    public async UniTask<int> PreloadAllCachedLipSyncVariantsAsync(CancellationToken ct)
    {
        var familyKeys = new List<string>();
        familyKeys.Add(DefaultLipSyncBaseExpressionKey);

        if (!string.IsNullOrWhiteSpace(_storageDirectory) && Directory.Exists(_storageDirectory))
        {
            const string closeSuffix = "__close";
            // Example: smile__close.png gives the stem smile__close and the family smile.
            // Projected-texture files are skipped, and the suffix is checked again, ignoring case,
            // before it is cut off.
            foreach (string filePath in Directory.GetFiles(_storageDirectory, "*__close.png"))
            {
                string fileStem = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileStem)
                    || IsProjectedTextureFileStem(fileStem)
                    || !fileStem.EndsWith(closeSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The range drops the last closeSuffix.Length (7) characters; Trim removes
                // surrounding spaces, and each family is added once, ignoring case.
                string familyKey = fileStem[..^closeSuffix.Length].Trim();
                if (!string.IsNullOrWhiteSpace(familyKey)
                    && !familyKeys.Any(x => string.Equals(x, familyKey, StringComparison.OrdinalIgnoreCase)))
                {
                    familyKeys.Add(familyKey);
                }
            }
        }

        int loadedFamilies = 0;
        foreach (string familyKey in familyKeys)
        {
            // Cancellation between families throws rather than returning a partial count.
            ct.ThrowIfCancellationRequested();
            if (await PreloadExpressionFamilyAsync(familyKey, ct))
            {
                loadedFamilies++;
            }
        }

        AppendDebugLog($"PreloadAllCachedLipSyncVariants families={familyKeys.Count} loaded={loadedFamilies} storage={_storageDirectory}");
        return loadedFamilies;
    }

    /// <summary>
    /// A family with any variant missing, as reported by HasCachedExpressionTexture, returns false
    /// before anything, its base texture included, is loaded.
    /// </summary>
    public async UniTask<bool> PreloadExpressionFamilyAsync(string baseExpressionKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        if (HasMissingLipSyncVariants(baseExpressionKey))
        {
            return false;
        }

        // The base texture is loaded first, but its outcome does not affect the result, which
        // comes from the variant loader alone.
        await PreloadBaseExpressionTextureAsync(baseExpressionKey, ct);

        return await LoadLipSyncVariantsFromCacheAsync(baseExpressionKey, ct);
    }

    /// <summary>
    /// Same lookup order as TryLoadLipSyncVariantToCacheAsync, for one key and with no result; a
    /// miss in every source is silent.
    /// </summary>
    private async UniTask PreloadBaseExpressionTextureAsync(string familyKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(familyKey))
        {
            return;
        }

        if (UsesTextureProjection && !UsesFaceShellOverlay)
        {
            if (_projectedTextureCache.TryGetValue(familyKey, out Texture2D projectedCachedTexture)
                && projectedCachedTexture != null)
            {
                return;
            }

            Texture2D projectedLoadedTexture = await TryLoadProjectedTextureAsync(familyKey, ct);
            if (projectedLoadedTexture != null)
            {
                LogLipSyncDiagnostic($"[AITuberLipSync] base expression projected cache loaded key={familyKey} storage={_storageDirectory}");
                return;
            }
        }

        if (_textureCache.TryGetValue(familyKey, out Texture2D cachedTexture)
            && cachedTexture != null)
        {
            return;
        }

        Texture2D loadedTexture = await TryLoadCachedTextureAsync(familyKey, ct);
        if (loadedTexture != null)
        {
            LogLipSyncDiagnostic($"[AITuberLipSync] base expression cache loaded key={familyKey} size={loadedTexture.width}x{loadedTexture.height} storage={_storageDirectory}");
        }
    }

    /// <summary>
    /// Visible pixels have alpha 200 or more, and a visible pixel is pure white when red, green and
    /// blue are all 253 or more. pureWhiteRatio is white over visible; a null texture or one with
    /// no visible pixels reports false with ratio 0.
    /// </summary>
    private static bool HasBlankPatchArtifact(Texture2D texture, out float pureWhiteRatio)
    {
        pureWhiteRatio = 0f;
        if (texture == null)
        {
            return false;
        }

        Color32[] pixels = texture.GetPixels32();
        const int componentBlockSize = 8;
        // Pixels are grouped into 8x8 blocks with ceiling division, so edge blocks may be partial.
        // Example: width 100 gives 13 block columns, the last only 4 pixels wide.
        int blockWidth = (texture.width + componentBlockSize - 1) / componentBlockSize;
        int blockHeight = (texture.height + componentBlockSize - 1) / componentBlockSize;
        var blockWhiteCounts = new int[blockWidth * blockHeight];
        int visibleCount = 0;
        int pureWhiteCount = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 color = pixels[i];
            if (color.a < 200)
            {
                continue;
            }

            visibleCount++;
            if (color.r >= 253 && color.g >= 253 && color.b >= 253)
            {
                pureWhiteCount++;
                // GetPixels32 returns rows one after another, so the flat index splits into column
                // and row by the texture width.
                int x = i % texture.width;
                int y = i / texture.width;
                blockWhiteCounts[(y / componentBlockSize) * blockWidth + (x / componentBlockSize)]++;
            }
        }

        if (visibleCount <= 0)
        {
            return false;
        }

        pureWhiteRatio = (float)pureWhiteCount / visibleCount;
        // Early exit: the rectangle search runs only when the overall white share already reaches
        // BlankPatchArtifactRatio.
        if (pureWhiteRatio < BlankPatchArtifactRatio)
        {
            return false;
        }

        // The search below is the largest-rectangle-in-histogram method run once per block row:
        // heights[x] counts consecutive block rows, ending at the current one, where column x is
        // nearly all white, and starts with stackHeights form a stack of rising heights.
        var heights = new int[blockWidth];
        var starts = new int[blockWidth];
        var stackHeights = new int[blockWidth];
        // A rectangle must span at least 12% of the texture's width and of its height, in pixels.
        // Example: a 100x100 texture needs at least 12 by 12 pixels.
        float minWidth = texture.width * 0.12f;
        float minHeight = texture.height * 0.12f;
        for (int y = 0; y < blockHeight; y++)
        {
            int rowHeight = Mathf.Min(componentBlockSize, texture.height - y * componentBlockSize);
            for (int x = 0; x < blockWidth; x++)
            {
                // A block counts as white when at least 95% of its real pixels are white. Example:
                // a full 8x8 block needs ceil(60.8) = 61; a 4x8 edge block needs ceil(30.4) = 31.
                // Any block below that resets the column height to 0.
                int blockLimit = Mathf.Min(componentBlockSize, texture.width - x * componentBlockSize) * rowHeight;
                heights[x] = blockWhiteCounts[y * blockWidth + x] >= Mathf.CeilToInt(blockLimit * 0.95f) ? heights[x] + 1 : 0;
            }

            int stackSize = 0;
            // The extra pass at x == blockWidth uses height 0, which empties the stack so every
            // open rectangle is measured.
            for (int x = 0; x <= blockWidth; x++)
            {
                int currentHeight = x < blockWidth ? heights[x] : 0;
                int start = x;
                // Popping a taller bar measures the rectangle it spans, from its start column to
                // just before x, and hands its start on so the shorter bar pushed next extends
                // left over it.
                while (stackSize > 0 && stackHeights[stackSize - 1] > currentHeight)
                {
                    stackSize--;
                    start = starts[stackSize];
                    // Width and height are clipped to the texture edge. Example: a bar of height 3
                    // closed at block row 5 covers rows 3 to 5, so rectHeight = 48 - 24 = 24
                    // pixels.
                    int rectWidth = Mathf.Min(texture.width, x * componentBlockSize) - start * componentBlockSize;
                    int rectHeight = Mathf.Min(texture.height, (y + 1) * componentBlockSize) - (y + 1 - stackHeights[stackSize]) * componentBlockSize;
                    // Besides the size floors, the rectangle must cover at least the ratio's share
                    // of visible pixels; the first such rectangle returns true.
                    if (rectWidth >= minWidth
                        && rectHeight >= minHeight
                        && rectWidth * (float)rectHeight >= visibleCount * BlankPatchArtifactRatio)
                    {
                        return true;
                    }
                }

                // A bar equal to the stack top is not pushed, since that entry already covers the
                // height; only rising heights are stacked.
                if (currentHeight > 0 && (stackSize == 0 || stackHeights[stackSize - 1] < currentHeight))
                {
                    starts[stackSize] = start;
                    stackHeights[stackSize] = currentHeight;
                    stackSize++;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Neutral and any key that parses as a lip-sync variant count as protected.
    /// </summary>
    private static bool IsProtectedCacheKey(string key)
    {
        return string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase)
            || TryParseLipSyncVariantKey(key, out _, out _);
    }

    /// <summary>
    /// Blank or neutral current keys fall back to DefaultLipSyncBaseExpressionKey; any other key is
    /// reduced to its family.
    /// </summary>
    public string GetPreferredLipSyncBaseExpressionKey()
    {
        string expressionKey = CurrentExpressionKey;
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return DefaultLipSyncBaseExpressionKey;
        }

        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultLipSyncBaseExpressionKey;
        }

        return ResolveExpressionFamilyKey(expressionKey);
    }

    public string ResolveLipSyncBaseExpressionKey(string expressionKey)
    {
        return ResolveExpressionFamilyKey(expressionKey);
    }

    /// <summary>
    /// Applies an expression only from textures already in memory, with no disk load. A blank key,
    /// missing texture or failed apply returns false and leaves the current key unchanged.
    /// </summary>
    public bool TryApplyCachedExpressionImmediately(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        // Validation runs before any lookup; capture validity is checked only when marked dirty,
        // expression validity every time validation is on.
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
            AppendDebugLog($"TryApplyCachedExpressionImmediately skipped cache validation key={expressionKey}");
        }

        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (NeutralTexture == null)
            {
                return false;
            }
            // Neutral is handled per mode: the projected patch overlay restores the original
            // projection and applies the neutral texture, plain projection only restores the
            // original and hides the shell, and the remaining mode just applies the neutral
            // texture.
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
            return true;
        }

        if (!string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            // Recorded before the apply below is attempted, so it is set even when that apply
            // fails.
            _lastNonNeutralExpressionKey = expressionKey;
        }

        // In projection mode without the face shell the projected texture is tried first; when
        // ApplyProjectedTexture fails a warning is logged and the plain texture path below is
        // tried.
        if (UsesTextureProjection
            && !UsesFaceShellOverlay
            && _projectedTextureCache.TryGetValue(expressionKey, out Texture2D projectedTexture)
            && projectedTexture != null)
        {
            if (ApplyProjectedTexture(projectedTexture, expressionKey))
            {
                SetFaceShellVisible(false);
                UpdatePatchVisibility();
                _currentExpressionKey = expressionKey;
                LogLipSyncDiagnostic($"[AITuberLipSync] immediate projected apply success key={expressionKey}");
                return true;
            }
            LogLipSyncWarning($"[AITuberLipSync] immediate projected apply failed key={expressionKey} path={GetProjectedTextureCachePath(expressionKey)}");
        }

        if (!_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture)
            || cachedTexture == null)
        {
            LogLipSyncWarning($"[AITuberLipSync] immediate apply failed: texture not in memory key={expressionKey} path={GetTextureCachePath(expressionKey)}");
            return false;
        }

        if (!ApplyExpressionTexture(cachedTexture, expressionKey))
        {
            return false;
        }

        _currentExpressionKey = expressionKey;
        LogLipSyncDiagnostic($"[AITuberLipSync] immediate apply success key={expressionKey}");
        return true;
    }

    /// <summary>
    /// While _isGeneratingExpression is set, another call returns false at once instead of waiting.
    /// The flag is cleared in finally, so a throw or cancellation does not leave generation
    /// blocked.
    /// </summary>
    public async UniTask<bool> GenerateLipSyncVariantsAsync(string baseExpressionKey, CancellationToken ct, bool forceRegenerate = false)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }
        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] GenerateLipSyncVariantsAsync skipped key={baseExpressionKey}: expression generation already in progress.");
            return false;
        }

        _isGeneratingExpression = true;
        try
        {
            return await GenerateLipSyncVariantsInternalAsync(baseExpressionKey, forceRegenerate, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    /// <summary>
    /// Neutral, the default lip-sync base and built-in keys are refused with false. When the family
    /// is on screen, neutral is shown first, and only then are its base and variant cache entries
    /// removed.
    /// </summary>
    public async UniTask<bool> DeleteExpressionAsync(string expressionKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        string baseExpressionKey = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(baseExpressionKey)
            || string.Equals(baseExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase)
            || string.Equals(baseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)
            || IsBuiltInExpressionKey(baseExpressionKey))
        {
            return false;
        }

        if (IsCurrentExpressionInBase(baseExpressionKey) || string.Equals(CurrentExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            await ShowExpressionAsync("neutral", ct);
        }

        RemoveCachedTexture(baseExpressionKey, true);
        foreach (var variantKey in EnumerateLipSyncVariantKeys(baseExpressionKey))
        {
            RemoveCachedTexture(variantKey, true);
        }

        // Library bookkeeping runs only when a custom entry was removed: the family is recorded in
        // deletedExpressionKeys, dropped from the disabled list and from cloud keys of the same
        // family, and the library is saved. The method still returns true when no entry existed.
        if (RemoveCustomExpressionEntry(baseExpressionKey))
        {
            _expressionLibrary.deletedExpressionKeys ??= new List<string>();
            if (!_expressionLibrary.deletedExpressionKeys.Contains(baseExpressionKey))
            {
                _expressionLibrary.deletedExpressionKeys.Add(baseExpressionKey);
            }
            _expressionLibrary.disabledExpressionKeys?.RemoveAll(k => string.Equals(k, baseExpressionKey, StringComparison.OrdinalIgnoreCase));
            _cloudExpressionKeys.RemoveWhere(key => string.Equals(ResolveExpressionFamilyKey(key), baseExpressionKey, StringComparison.OrdinalIgnoreCase));
            SaveExpressionLibrary();
        }

        // Same clearing of the last non-neutral key as in ClearExpressionFamilyCache.
        if (string.Equals(_lastNonNeutralExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase)
            || (TryGetLipSyncBaseExpressionKey(_lastNonNeutralExpressionKey, out var lastBaseKey)
                && string.Equals(lastBaseKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase)))
        {
            _lastNonNeutralExpressionKey = string.Empty;
        }
        return true;
    }

    /// <summary>
    /// Returns a new array of custom entries, newest updatedAtIso first, ordered through
    /// ParseIsoTimestamp.
    /// </summary>
    public IReadOnlyList<RM_FaceExpressionEntry> GetCustomExpressions()
    {
        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions
            .OrderByDescending(x => ParseIsoTimestamp(x.updatedAtIso))
            .ToArray();
    }

    public bool IsExpressionDeleted(string expressionKey)
    {
        EnsureExpressionLibraryLoaded();
        string family = ResolveExpressionFamilyKey(expressionKey);
        // Comparing with true turns a null deleted list into false.
        return _expressionLibrary.deletedExpressionKeys?.Any(key => string.Equals(key, family, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>
    /// Either source marks a family disabled: the disabledExpressionKeys list or the entry's own
    /// disabledInStreaming flag. Blank, neutral and the default base are never disabled, and are
    /// rejected before the library is loaded.
    /// </summary>
    public bool IsExpressionDisabledInStreaming(string expressionKey)
    {
        string family = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(family)
            || string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase)
            || string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        EnsureExpressionLibraryLoaded();
        if (_expressionLibrary.disabledExpressionKeys?.Any(k => string.Equals(k, family, StringComparison.OrdinalIgnoreCase)) == true)
        {
            return true;
        }

        RM_FaceExpressionEntry entry = _expressionLibrary.customExpressions?
            .FirstOrDefault(x => x != null && string.Equals(x.key, family, StringComparison.OrdinalIgnoreCase));
        return entry is { disabledInStreaming: true };
    }

    public bool SetExpressionDisabledInStreaming(string expressionKey, bool disabled)
    {
        string family = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(family)
            || string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase)
            || string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        EnsureExpressionLibraryLoaded();
        _expressionLibrary.disabledExpressionKeys ??= new List<string>();
        // Removing every matching key, and any blank one, before the optional add keeps at most
        // one copy of the family in the list.
        _expressionLibrary.disabledExpressionKeys.RemoveAll(k => string.IsNullOrWhiteSpace(k) || string.Equals(k, family, StringComparison.OrdinalIgnoreCase));
        if (disabled)
        {
            _expressionLibrary.disabledExpressionKeys.Add(family);
        }

        // Entry flags are kept in step with the list so both sources agree; the library is saved
        // even when nothing changed.
        if (_expressionLibrary.customExpressions != null)
        {
            foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
            {
                if (entry != null && string.Equals(entry.key, family, StringComparison.OrdinalIgnoreCase))
                {
                    entry.disabledInStreaming = disabled;
                }
            }
        }

        SaveExpressionLibrary();
        return true;
    }

    /// <summary>
    /// Merges the list and the entry flags into family keys, deduplicated ignoring case, in
    /// first-seen order with list entries first. Blank, neutral, the default base and deleted
    /// families are left out.
    /// </summary>
    public List<string> GetDisabledExpressionKeys()
    {
        EnsureExpressionLibraryLoaded();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        void AddKey(string rawKey)
        {
            string family = ResolveExpressionFamilyKey(rawKey);
            if (string.IsNullOrWhiteSpace(family)
                || string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase)
                || string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)
                || IsExpressionDeleted(family))
            {
                return;
            }

            if (keys.Add(family))
            {
                result.Add(family);
            }
        }

        if (_expressionLibrary.disabledExpressionKeys != null)
        {
            foreach (string key in _expressionLibrary.disabledExpressionKeys)
            {
                AddKey(key);
            }
        }

        if (_expressionLibrary.customExpressions != null)
        {
            foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
            {
                if (entry != null && entry.disabledInStreaming)
                {
                    AddKey(entry.key);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces the disabled list wholesale with the sanitized input; a null input changes nothing,
    /// while an empty one clears every disabled flag.
    /// </summary>
    public void SyncDisabledExpressionKeysFromCharacter(IEnumerable<string> disabledKeys)
    {
        if (disabledKeys == null)
        {
            return;
        }

        EnsureExpressionLibraryLoaded();
        var keySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sanitized = new List<string>();
        foreach (string rawKey in disabledKeys)
        {
            string family = ResolveExpressionFamilyKey(rawKey);
            if (string.IsNullOrWhiteSpace(family)
                || string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase)
                || string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)
                || IsExpressionDeleted(family)
                || !keySet.Add(family))
            {
                continue;
            }

            sanitized.Add(family);
        }

        _expressionLibrary.disabledExpressionKeys = sanitized;
        if (_expressionLibrary.customExpressions != null)
        {
            foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.key))
                {
                    // Every entry is rewritten, so an entry absent from the input becomes enabled.
                    // The set holds resolved families and is matched against entry.key as stored,
                    // ignoring case.
                    entry.disabledInStreaming = keySet.Contains(entry.key);
                }
            }
        }

        SaveExpressionLibrary();
    }

    /// <summary>
    /// Adds entries whose key is new, ignoring case; null, blank, built-in and deleted keys are
    /// skipped. Saves only when at least one entry was added, and returns that count.
    /// </summary>
    public int AddMissingCustomExpressionEntries(IEnumerable<RM_FaceExpressionEntry> entries)
    {
        EnsureExpressionLibraryLoaded();
        int added = 0;
        foreach (RM_FaceExpressionEntry entry in entries ?? Enumerable.Empty<RM_FaceExpressionEntry>())
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.key) || IsBuiltInExpressionKey(entry.key) || IsExpressionDeleted(entry.key))
            {
                continue;
            }

            if (_expressionLibrary.customExpressions.Any(existing => string.Equals(existing.key, entry.key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            _expressionLibrary.customExpressions.Add(entry);
            added++;
        }

        if (added > 0)
        {
            SaveExpressionLibrary();
        }
        return added;
    }

    /// <summary>
    /// Replaces the cloud key set with the available keys that are not deleted, kept as given
    /// without resolving families, then merges new entries like AddMissingCustomExpressionEntries,
    /// also skipping neutral and the default base.
    /// </summary>
    public int RestoreCloudExpressionMetadata(IEnumerable<RM_FaceExpressionEntry> entries, IEnumerable<string> availableKeys)
    {
        EnsureExpressionLibraryLoaded();
        _cloudExpressionKeys.Clear();
        foreach (string availableKey in availableKeys)
        {
            if (!IsExpressionDeleted(availableKey))
            {
                _cloudExpressionKeys.Add(availableKey);
            }
        }

        int added = 0;
        foreach (RM_FaceExpressionEntry entry in entries)
        {
            if (entry == null
                || string.IsNullOrWhiteSpace(entry.key)
                || IsBuiltInExpressionKey(entry.key)
                || IsExpressionDeleted(entry.key)
                || string.Equals(entry.key, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry.key, "neutral", StringComparison.OrdinalIgnoreCase)
                || _expressionLibrary.customExpressions.Any(existing => string.Equals(existing.key, entry.key, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            _expressionLibrary.customExpressions.Add(entry);
            added++;
        }

        if (added > 0)
        {
            SaveExpressionLibrary();
        }
        return added;
    }

    /// <summary>
    /// Available when the key or its close variant has a local cache or appears among the cloud
    /// keys.
    /// </summary>
    private bool IsExpressionAvailable(string key)
    {
        return HasExpressionCache(key) || HasExpressionCache(GetLipSyncCloseExpressionKey(key)) || _cloudExpressionKeys.Contains(key) || _cloudExpressionKeys.Contains(GetLipSyncCloseExpressionKey(key));
    }

    /// <summary>
    /// Loads every expression that has a local image into memory after Initialize, so the first
    /// switch does not wait on the disk. In projection mode an image without a projected cache is
    /// baked now; that slower part is reported as foreground work through the preparation counts.
    /// Cancellation ends it quietly.
    /// </summary>
    private async UniTask WarmCachedExpressionTexturesAsync(CancellationToken ct)
    {
        // For each palette family the candidates are the family, its close key and every variant
        // key, kept only if cached and added once, ignoring case. The total is fixed before any
        // work so the progress counts stay stable.
        var keys = new List<string>();
        foreach ((string key, string _) in GetAvailableExpressionPaletteEntries(true))
        {
            string family = ResolveExpressionFamilyKey(key);
            foreach (string candidate in new[] { family, GetLipSyncCloseExpressionKey(family) }.Concat(EnumerateLipSyncVariantKeys(family)))
            {
                if (HasExpressionCache(candidate) && !keys.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    keys.Add(candidate);
                }
            }
        }

        _isWarmingExpressionCaches = true;
        ExpressionCachePreparationTotal = keys.Count;
        ExpressionCachePreparationCompleted = 0;
        try
        {
            foreach (string key in keys)
            {
                if (ct.IsCancellationRequested)
                {
                    // Cancellation seen here returns before the summary log; finally still clears
                    // both flags.
                    return;
                }

                // A bake is needed only in projection mode without the face shell, when baking is
                // allowed and no projected file exists yet; any other key is just preloaded.
                bool needsBake = UsesTextureProjection && !UsesFaceShellOverlay && AllowProjectionBake
                    && !File.Exists(GetProjectedTextureCachePath(key));
                // Marks the current key as foreground work for the preparation progress; finally
                // resets it.
                _isWarmingForegroundActive = needsBake;
                if (needsBake)
                {
                    // The plain texture is taken from memory when present, otherwise loaded from
                    // disk, as input for the bake.
                    Texture2D texture = _textureCache.TryGetValue(key, out Texture2D cached) && cached != null
                        ? cached
                        : await TryLoadCachedTextureAsync(key, ct);
                    TryBakeAndSaveProjectedTexture(key, texture);
                }
                else
                {
                    await PreloadBaseExpressionTextureAsync(key, ct);
                }
                ExpressionCachePreparationCompleted++;
                // Yielding one frame per key spreads the work over frames; the yield also observes
                // cancellation, which the catch below swallows.
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
            AppendDebugLog($"WarmCachedExpressionTextures warmed={ExpressionCachePreparationCompleted}/{ExpressionCachePreparationTotal}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors are logged, not rethrown, so a failing key ends warming without failing
            // the caller.
            AppendDebugLog("WarmCachedExpressionTextures failed error=" + ex.Message);
        }
        finally
        {
            _isWarmingExpressionCaches = false;
            _isWarmingForegroundActive = false;
        }
    }
}
