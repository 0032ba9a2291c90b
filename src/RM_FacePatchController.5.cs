/*
 * Manages the on-disk caches behind the face patch: a persisted projection-frame JSON file,
 * projected texture PNGs in the storage directory, and two signature files recording the settings
 * the cached images were made under. EnsureCaptureCacheValidity and EnsureExpressionCacheValidity
 * build a fresh signature string, compare it with the stored text after normalizing renderer
 * paths, and on a mismatch discard the affected textures and rewrite the signature. The flags
 * _captureCacheDirty, _faceShellDirty and _needsProjectionFrameRecovery, and the in-memory
 * _projectedTextureCache, are the state these methods share with the rest of the controller. The
 * second half resolves expression keys, including lip-sync variants formed as base key, separator
 * and mouth shape, into entries with image-edit prompts, and picks which already generated
 * expression each request edits from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Applies a generated head texture projection over the VRM face.
/// The common face patch is captured in a neutral pose and reprojected under moving head motion.
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour
{

    /// <summary>
    /// Deletes the saved projection frame file. It does nothing when the path is blank or the file
    /// is missing. A delete failure is only logged, so callers carry on as if the discard happened,
    /// and the reason appears only in the log.
    /// </summary>
    private void DiscardPersistedProjectionFrame(string reason)
    {
        string framePath = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(framePath) || !File.Exists(framePath))
        {
            return;
        }

        try
        {
            File.Delete(framePath);
            AppendDebugLog("DiscardPersistedProjectionFrame reason=" + reason + " path=" + framePath);
        }
        catch (Exception ex)
        {
            AppendDebugLog("DiscardPersistedProjectionFrame failed reason=" + reason + " error=" + ex.Message);
        }
    }
    /// <summary>
    /// Writes the current frame as pretty-printed JSON (the true argument to ToJson), overwriting
    /// any earlier file. A blank path skips the save, and a write failure is only logged.
    /// </summary>
    private void SavePersistedProjectionFrame(string reason)
    {
        string framePath = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(framePath))
        {
            return;
        }

        try
        {
            // BuildProjectionFrameData is read at save time, so the saved frame and the values
            // logged below both come from the current patch fields.
            File.WriteAllText(framePath, JsonUtility.ToJson(BuildProjectionFrameData(), true));
            AppendDebugLog(string.Format(
                "SavePersistedProjectionFrame reason={0} center={1} size={2} frontZ={3:F5} res={4}",
                reason,
                FormatVector(patchCenterLocal),
                FormatVector2(patchSize),
                patchFrontZ,
                captureResolution));
        }
        catch (Exception ex)
        {
            AppendDebugLog("SavePersistedProjectionFrame failed reason=" + reason + " error=" + ex.Message);
        }
    }

    /// <summary>
    /// Restores the original projection texture first, then destroys every cached projected
    /// Texture2D and clears the map and the applied reference. It then deletes matching PNGs from
    /// storage. The return value counts only files deleted from disk, not in-memory textures
    /// destroyed.
    /// </summary>
    private int DiscardProjectedTextureCaches(string reason)
    {
        RestoreOriginalProjectionTexture();

        // Null entries are skipped, but the whole dictionary is still cleared below, so no key
        // survives this call.
        foreach (Texture2D cachedTexture in _projectedTextureCache.Values)
        {
            if (cachedTexture != null)
            {
                Destroy(cachedTexture);
            }
        }

        _projectedTextureCache.Clear();
        _appliedProjectionTexture = null;

        int deleted = 0;
        if (!string.IsNullOrWhiteSpace(_storageDirectory) && Directory.Exists(_storageDirectory))
        {
            try
            {
                // The glob is only a coarse filter. IsProjectedTextureFileStem makes the final
                // decision, so other files that happen to match "projected_v*.png" are left alone.
                // The inner try lets one failed delete be logged while the loop continues, and the
                // outer try covers failures while listing the directory.
                foreach (string filePath in Directory.GetFiles(_storageDirectory, "projected_v*.png"))
                {
                    string fileStem = Path.GetFileNameWithoutExtension(filePath);
                    if (!IsProjectedTextureFileStem(fileStem))
                    {
                        continue;
                    }

                    try
                    {
                        File.Delete(filePath);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        AppendDebugLog("DiscardProjectedTextureCaches delete failed path=" + filePath + " error=" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDebugLog("DiscardProjectedTextureCaches enumerate failed error=" + ex.Message);
            }
        }

        AppendDebugLog(string.Format(
            CultureInfo.InvariantCulture,
            "DiscardProjectedTextureCaches reason={0} deleted={1} storage={2}",
            reason,
            deleted,
            _storageDirectory));

        // The console message is emitted only when at least one file was removed. The debug log
        // above records every call, including ones that deleted nothing.
        if (deleted > 0)
        {
            Debug.Log(string.Format(
                CultureInfo.InvariantCulture,
                "[FacePatch] 投影フレームが変わったため投影キャッシュを破棄しました reason={0} deleted={1} storage={2}",
                reason,
                deleted,
                _storageDirectory));
        }

        return deleted;
    }
    /// <summary>
    /// A capture change always invalidates the face shell as well, so both flags are raised
    /// together.
    /// </summary>
    private void MarkCaptureCacheDirty()
    {
        _captureCacheDirty = true;
        _faceShellDirty = true;
    }

    /// <summary>
    /// Decides whether the neutral capture and the projection frame still match the current
    /// renderer and patch geometry. It returns early with no storage directory. If the stored
    /// signature cannot be read, it stays empty, fails the comparison and is handled as a signature
    /// change.
    /// </summary>
    private void EnsureCaptureCacheValidity()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        string currentSignature = BuildCaptureCacheSignature();
        string signaturePath = GetCaptureSignaturePath();
        string storedSignature = string.Empty;
        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
            {
                storedSignature = File.ReadAllText(signaturePath);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureCaptureCacheValidity read failed error=" + ex.Message);
        }

        // The stored text is normalized before the ordinal comparison, so a renderer path that
        // differs only by a clone or " (n)" suffix on the model root still counts as a match.
        bool signatureMatches = string.Equals(
            NormalizeStoredRendererSignature(storedSignature, true),
            currentSignature,
            StringComparison.Ordinal);
        // When this component manages the frame but no persisted frame exists, the cache is
        // treated as changed even if the signature matches, so that the frame gets recovered.
        bool projectionRecoveryRequested = ManagesProjectionFrame
            && !HasPersistedProjectionFrame();
        // Checks whether the stored signature was written for the legacy untextured face renderer
        // rather than sourceRenderer. This counts as a recoverable case only when the signature
        // otherwise differs, no frame recovery is pending, and both the saved frame and the
        // neutral texture are on disk.
        bool legacyUntexturedTargetMatches = !signatureMatches
            && _legacyUntexturedFaceRenderer != null
            && !projectionRecoveryRequested
            && HasPersistedProjectionFrame()
            && File.Exists(GetTextureCachePath("neutral"))
            && string.Equals(
                NormalizeStoredRendererSignature(storedSignature, true),
                BuildCaptureCacheSignature(_legacyUntexturedFaceRenderer),
                StringComparison.Ordinal);
        // Same check as above, but against the legacy unweighted face renderer.
        bool legacyUnweightedTargetMatches = !signatureMatches
            && _legacyUnweightedFaceRenderer != null
            && !projectionRecoveryRequested
            && HasPersistedProjectionFrame()
            && File.Exists(GetTextureCachePath("neutral"))
            && string.Equals(
                NormalizeStoredRendererSignature(storedSignature, true),
                BuildCaptureCacheSignature(_legacyUnweightedFaceRenderer),
                StringComparison.Ordinal);

        // On a match the file is rewritten only when its raw text differs from the current form,
        // which happens when normalization had to adjust it. A stored file keeps being upgraded
        // this way without invalidating anything.
        if (signatureMatches && !projectionRecoveryRequested)
        {
            if (!string.Equals(storedSignature, currentSignature, StringComparison.Ordinal))
            {
                WriteCaptureCacheSignature();
            }
            // The dirty flag is cleared on both the match path and the change path, because the
            // check itself settles the cache state.
            _captureCacheDirty = false;
            AppendDebugLog("EnsureCaptureCacheValidity matched existing signature.");
            return;
        }

        // A signature mismatch takes precedence over a missing frame record when both apply.
        string reason = !signatureMatches
            ? "capture-signature-changed"
            : "projection-frame-record-missing";
        AppendDebugLog("EnsureCaptureCacheValidity detected change reason=" + reason + ". Preserving server-managed expression cache files.");

        _captureCacheDirty = false;
        // Every detected change forces the face shell to be rebuilt, whichever branch follows.
        _faceShellDirty = true;

        // In the legacy-renderer cases, only projected textures are dropped. The neutral capture
        // and the saved frame are kept.
        if (legacyUntexturedTargetMatches || legacyUnweightedTargetMatches)
        {
            DiscardProjectedTextureCaches("projection-target-recovered");
            AppendDebugLog("EnsureCaptureCacheValidity recovered projection target; preserving neutral and capture frame for image verification.");
        }
        else if (!signatureMatches)
        {
            // On a true signature change, the neutral texture, the saved frame and the projected
            // textures are all removed. When the change was only a missing frame record, neither
            // branch deletes files.
            RemoveCachedTexture("neutral", true);
            DiscardPersistedProjectionFrame(reason);
            DiscardProjectedTextureCaches(reason);

            // Falls back to the frame computed at runtime, if there is one, and re-poses the
            // patch, so the signature written below reflects that geometry.
            if (_computedProjectionFrame != null)
            {
                ApplyProjectionFrameData(_computedProjectionFrame);
                RefreshPatchPose();
                AppendDebugLog(
                    "EnsureCaptureCacheValidity reverted to computed frame center="
                    + FormatVector(patchCenterLocal)
                    + " size="
                    + FormatVector2(patchSize));
            }
        }

        // This is set after either branch, so a managed frame is rebuilt on every detected change,
        // not only on a missing record.
        if (ManagesProjectionFrame)
        {
            _needsProjectionFrameRecovery = true;
        }

        // Written last so the signature is built from the patch fields as they stand after any
        // revert above.
        WriteCaptureCacheSignature();
    }
    /// <summary>
    /// Stores the signature for sourceRenderer, never a legacy override. A blank path skips the
    /// write, and a write failure is only logged.
    /// </summary>
    private void WriteCaptureCacheSignature()
    {
        string signaturePath = GetCaptureSignaturePath();
        if (string.IsNullOrWhiteSpace(signaturePath))
        {
            return;
        }

        try
        {
            File.WriteAllText(signaturePath, BuildCaptureCacheSignature());
        }
        catch (Exception ex)
        {
            AppendDebugLog("WriteCaptureCacheSignature failed error=" + ex.Message);
        }
    }
    /// <summary>
    /// Same compare-and-rewrite pattern as the capture check, but for expression settings.
    /// Normalization here passes false, so no bust field is inserted. A mismatch drops only the
    /// projected textures and marks the shell dirty. The neutral capture, the frame and the
    /// expression cache files stay on disk.
    /// </summary>
    private void EnsureExpressionCacheValidity()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        string currentSignature = BuildExpressionCacheSignature();
        string signaturePath = GetExpressionSignaturePath();
        string storedSignature = string.Empty;
        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
            {
                storedSignature = File.ReadAllText(signaturePath);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureExpressionCacheValidity read failed error=" + ex.Message);
        }

        if (string.Equals(
                NormalizeStoredRendererSignature(storedSignature, false),
                currentSignature,
                StringComparison.Ordinal))
        {
            AppendDebugLog("EnsureExpressionCacheValidity matched existing signature.");
            return;
        }

        AppendDebugLog("EnsureExpressionCacheValidity detected signature change. Preserving server-managed expression cache files.");
        _faceShellDirty = true;
        DiscardProjectedTextureCaches("expression-signature-changed");
        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath))
            {
                File.WriteAllText(signaturePath, currentSignature);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureExpressionCacheValidity write failed error=" + ex.Message);
        }
    }
    /// <summary>
    /// Builds a pipe-joined signature from: the version, the bust flag, the renderer identity, the
    /// capture resolution, the flip flag, and the patch center, forward, up, size and depths at
    /// five decimals. A geometry change that does not alter the fifth decimal leaves the signature
    /// unchanged. rendererOverride lets the capture check rebuild the signature as it would read
    /// for a legacy renderer.
    /// </summary>
    private string BuildCaptureCacheSignature(SkinnedMeshRenderer rendererOverride = null)
    {
        SkinnedMeshRenderer rendererForSignature = rendererOverride != null ? rendererOverride : sourceRenderer;
        string rendererIdentity = GetProjectionRendererIdentity(rendererForSignature);
        string projectionGeometry = string.Format(
            "center={0:F5},{1:F5},{2:F5}|forward={3:F5},{4:F5},{5:F5}|up={6:F5},{7:F5},{8:F5}|size={9:F5},{10:F5}|front={11:F5}|back={12:F5}",
            patchCenterLocal.x,
            patchCenterLocal.y,
            patchCenterLocal.z,
            patchForwardLocal.x,
            patchForwardLocal.y,
            patchForwardLocal.z,
            patchUpLocal.x,
            patchUpLocal.y,
            patchUpLocal.z,
            patchSize.x,
            patchSize.y,
            patchFrontZ,
            patchBackZ);

        string signature = string.Join("|", new[]
        {
            CaptureCacheSignatureVersion,
            _bustMode ? "bust=v3" : "bust=0",
            "renderer=" + rendererIdentity,
            captureResolution.ToString(CultureInfo.InvariantCulture),
            facingFlipped ? "flip=1" : "flip=0",
            projectionGeometry,
        });

        // The headFrame marker is appended only when head weights are unreliable and the legacy
        // head frame is not being kept. That state therefore gets a signature of its own.
        if (!_headWeightsUnreliable || _keepLegacyHeadFrame)
        {
            return signature;
        }

        return signature + "|headFrame=geometry-v1";
    }
    /// <summary>
    /// Removes a trailing "(Clone)" and then a trailing " (n)" where n parses as an integer.
    /// Example: "Avatar (2)(Clone)" becomes "Avatar (2)", then suffixStart is 6, the substring from
    /// index 8 with length 10-6-3=1 is "2", and the result is "Avatar". "Avatar (Old)" is kept,
    /// because "Old" does not parse.
    /// </summary>
    private static string StripRuntimeInstanceSuffix(string name)
    {
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }

        int suffixStart = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (suffixStart >= 0 && name.EndsWith(")", StringComparison.Ordinal)
            && int.TryParse(
                name.Substring(suffixStart + 2, name.Length - suffixStart - 3),
                out _))
        {
            name = name.Substring(0, suffixStart);
        }

        return name;
    }
    /// <summary>
    /// Returns "&lt;null&gt;" for no renderer, and the full transform path when the renderer lies
    /// outside modelRoot. Otherwise it returns the path from modelRoot down to the renderer. Only
    /// the root name is stripped of instance suffixes; child names are kept as they are.
    /// </summary>
    private string GetProjectionRendererIdentity(SkinnedMeshRenderer renderer)
    {
        if (renderer == null)
        {
            return "<null>";
        }

        if (modelRoot == null || !renderer.transform.IsChildOf(modelRoot))
        {
            return GetTransformPath(renderer.transform);
        }

        List<string> segments = new List<string>();
        Transform cursor = renderer.transform;
        // IsChildOf has already confirmed modelRoot is an ancestor or the transform itself, so
        // this walk ends at modelRoot. If the renderer sits on modelRoot itself, the identity is
        // just the stripped root name.
        while (cursor != modelRoot)
        {
            segments.Add(cursor.name);
            cursor = cursor.parent;
        }

        // Compare across Unity's nondeterministic VRM clone names.
        segments.Add(StripRuntimeInstanceSuffix(modelRoot.name));
        // Names are collected leaf first, so reversing yields root-to-leaf order, for example
        // "Avatar/Body/Face".
        segments.Reverse();
        return string.Join("/", segments);
    }
    /// <summary>
    /// Rewrites each "renderer=" component so its path starts at the current model root under its
    /// stripped name. Null, blank, or no modelRoot returns the input unchanged. Other components,
    /// including the geometry part with its own pipes, are rejoined untouched with the same
    /// separator.
    /// </summary>
    private string NormalizeStoredRendererSignature(string signature, bool capture)
    {
        if (string.IsNullOrWhiteSpace(signature) || modelRoot == null)
        {
            return signature;
        }

        string[] components = signature.Split('|');
        for (int i = 0; i < components.Length; i++)
        {
            if (!components[i].StartsWith("renderer=", StringComparison.Ordinal))
            {
                continue;
            }

            string[] segments = components[i].Substring("renderer=".Length).Split('/');
            string rootName = StripRuntimeInstanceSuffix(modelRoot.name);
            // The last matching segment is used, so for a stored "renderer=Scene/Avatar
            // (1)/Body/Face" with modelRoot "Avatar(Clone)", index 1 matches the root name
            // "Avatar".
            int rootIndex = Array.FindLastIndex(
                segments,
                segment => string.Equals(
                    StripRuntimeInstanceSuffix(segment),
                    rootName,
                    StringComparison.Ordinal));
            if (rootIndex >= 0)
            {
                segments[rootIndex] = rootName;
                // Segments before the root are dropped and the root is renamed, so the example
                // above becomes "renderer=Avatar/Body/Face". With no matching segment, the
                // component is left as stored.
                components[i] = "renderer=" + string.Join("/", segments.Skip(rootIndex));
            }
        }

        signature = string.Join("|", components);
        // Capture signatures of version capture_pose_v4 written before the bust field existed get
        // "bust=0" inserted, but only outside bust mode. They then compare equal to a current
        // non-bust signature.
        if (capture
            && !_bustMode
            && signature.StartsWith(
                "capture_pose_v4|renderer=",
                StringComparison.Ordinal))
        {
            signature = signature.Replace(
                "capture_pose_v4|renderer=",
                "capture_pose_v4|bust=0|renderer=");
        }
        return signature;
    }
    /// <summary>
    /// The expression signature covers the face model id and label, the renderer path, the
    /// projection material and texture names, the size of the readable texture copy, and the
    /// projection and shell tuning values, most at three decimals. Changing any of these makes
    /// EnsureExpressionCacheValidity drop the projected textures.
    /// </summary>
    private string BuildExpressionCacheSignature()
    {
        string rendererIdentity = GetProjectionRendererIdentity(sourceRenderer);

        string projectionMaterialIdentity = _projectionMaterial != null
            ? _projectionMaterial.name
            : "<null>";
        string projectionTextureIdentity = _originalProjectionTexture != null
            ? _originalProjectionTexture.name
            : "<null>";
        string projectionTextureSize = _originalProjectionTextureReadable != null
            ? _originalProjectionTextureReadable.width + "x" + _originalProjectionTextureReadable.height
            : "<null>";
        // Every default preset contributes key:prompt, so editing or reordering a preset prompt
        // also changes the signature.
        string presetShape = string.Join("||", DefaultPresets.Select(p => p.key + ":" + p.prompt));

        string signature = string.Join("|", new[]
        {
            ExpressionCacheSignatureVersion,
            _bustMode ? "bustProj=v4" : "bustProj=0",
            "faceModel=" + GetFaceExpressionModelIdForSignature(),
            "faceModelLabel=" + GetFaceExpressionModelLabel(),
            "renderer=" + rendererIdentity,
            "projectionMaterial=" + projectionMaterialIdentity,
            "projectionTexture=" + projectionTextureIdentity,
            "projectionTextureSize=" + projectionTextureSize,
            string.Format(
                "projectionUv={0:F3},{1:F3},{2:F3},{3:F3}|flattenI2I={4}|applyMode={5}|align={6}|colorMatch={7}|neutralAlpha={8}|diff={9:F3}|alpha={10:F3}|opaque={11}|brush={12}|seamPadding={13}|faceMask={14}|projMask={15:F3},{16:F3},{17:F3},{18:F3}|projRegion={19:F3},{20:F3},{21:F3},{22:F3},{23:F3}|projNormal={24:F3},{25:F3}|projHits={26},{27:F3}|shell={28}|shellCore={29}|shellUv={30:F3},{31:F3},{32:F3},{33:F3}|shellMask={34:F3},{35:F3},{36:F3},{37:F3}|shellDepth={38:F4},{39:F3},{40:F3},{41:F4},{42:F3},{43:F4}|featureMask={44:F3},{45:F3}",
                _projectionUvScale.x,
                _projectionUvScale.y,
                _projectionUvOffset.x,
                _projectionUvOffset.y,
                flattenNeutralOnWhiteForImageToImage,
                (int)expressionApplyMode,
                alignExpressionToNeutral,
                matchExpressionColorToNeutral,
                keyBlackWithNeutralAlpha,
                expressionDiffThreshold,
                projectionAlphaThreshold,
                projectionUseOpaqueReplace,
                projectionBrushRadius,
                projectionSeamPaddingRadius,
                limitProjectionToFaceMask,
                projectionFaceMaskCenter.x,
                projectionFaceMaskCenter.y,
                projectionFaceMaskRadius.x,
                projectionFaceMaskRadius.y,
                projectionFaceRegionWidthScale,
                projectionFaceRegionHeightUpScale,
                projectionFaceRegionHeightDownScale,
                projectionFaceRegionFrontScale,
                projectionFaceRegionBackScale,
                projectionTriangleHeadWeightThreshold,
                projectionFaceNormalDotThreshold,
                projectionMaxSurfaceHits,
                projectionSurfaceDepthWindow,
                useFaceShellOverlay,
                shellUseCoreFaceMask,
                shellUvScaleX,
                shellUvScaleY,
                shellUvCenter.x,
                shellUvCenter.y,
                shellSourceMaskCenter.x,
                shellSourceMaskCenter.y,
                shellSourceMaskRadius.x,
                shellSourceMaskRadius.y,
                faceShellForwardOffset,
                shellRegionFrontDepthScale,
                shellRegionBackDepthScale,
                faceShellNormalOffset,
                shellSurfaceDepthPercentile,
                shellSurfaceDepthTolerance,
                sourceHeadVerticalFraction,
                sourceHeadBottomWidthFraction),
            presetShape
        });

        // Unlike the capture signature, this suffix does not depend on _keepLegacyHeadFrame;
        // unreliable head weights alone add it.
        if (!_headWeightsUnreliable)
        {
            return signature;
        }

        return signature + "|headWeights=geometry-v1";
    }
    /// <summary>
    /// Returns the source unchanged when flattening is off or the pixel array does not match width
    /// times height, and null for null. Otherwise it returns a new opaque RGBA32 texture without
    /// mipmaps, with each pixel composited over white.
    /// </summary>
    private Texture2D BuildImageToImageInputTexture(Texture2D source)
    {
        if (source == null)
        {
            return null;
        }

        if (!flattenNeutralOnWhiteForImageToImage)
        {
            return source;
        }

        Color32[] originalPixels = source.GetPixels32();
        if (originalPixels == null || originalPixels.Length != source.width * source.height)
        {
            return source;
        }

        Texture2D flattenedTexture = new Texture2D(
            source.width,
            source.height,
            TextureFormat.RGBA32,
            false,
            false)
        {
            name = source.name + "_I2IWhite"
        };

        Color32[] flattenedPixels = new Color32[originalPixels.Length];
        for (int i = 0; i < originalPixels.Length; i++)
        {
            Color32 pixel = originalPixels[i];
            // Each channel is Lerp(255, c, a/255). Example: red 0 at alpha 128 gives 255 +
            // (0-255)*0.502, which rounds to 127. Alpha 0 gives pure white, and alpha 255 keeps
            // the colour.
            float alpha = pixel.a / 255f;
            int red = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.r, alpha));
            int green = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.g, alpha));
            int blue = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.b, alpha));
            flattenedPixels[i] = new Color32(
                (byte)red,
                (byte)green,
                (byte)blue,
                255);
        }

        flattenedTexture.SetPixels32(flattenedPixels);
        // Apply without mipmap update uploads the new pixels; the texture stays readable because
        // makeNoLongerReadable is false.
        flattenedTexture.Apply(false, false);
        return flattenedTexture;
    }
    /// <summary>
    /// Yields keys in order: lip-sync variants of the default base, then each preset followed by
    /// its variants, then each custom expression followed by its variants. Synthesized entries
    /// carry only a key, while custom entries are yielded as stored.
    /// </summary>
    private IEnumerable<RM_FaceExpressionEntry> EnumerateExpressionEntriesForCacheInvalidation()
    {
        foreach (string variantKey in EnumerateLipSyncVariantKeys(DefaultLipSyncBaseExpressionKey))
        {
            yield return new RM_FaceExpressionEntry
            {
                key = variantKey
            };
        }

        foreach (RM_FaceExpressionPreset preset in DefaultPresets)
        {
            yield return new RM_FaceExpressionEntry
            {
                key = preset.key
            };

            foreach (string variantKey in EnumerateLipSyncVariantKeys(preset.key))
            {
                yield return new RM_FaceExpressionEntry
                {
                    key = variantKey
                };
            }
        }

        // Because this is an iterator, the library is loaded only when enumeration gets this far.
        // If it stays null, the sequence ends after the presets.
        EnsureExpressionLibraryLoaded();
        if (_expressionLibrary == null)
        {
            yield break;
        }

        foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.key))
            {
                continue;
            }

            yield return entry;

            foreach (string variantKey in EnumerateLipSyncVariantKeys(entry.key))
            {
                yield return new RM_FaceExpressionEntry
                {
                    key = variantKey
                };
            }
        }
    }
    /// <summary>
    /// Lookup order is lip-sync variant parsing, then default presets, then custom expressions, all
    /// case-insensitive. A match returns a preset entry under the preset's own key casing, and no
    /// match returns null.
    /// </summary>
    private RM_FaceExpressionEntry ResolveExpressionEntry(string expressionKey)
    {
        if (TryParseLipSyncVariantKey(expressionKey, out string baseExpressionKey, out string mouthShapeKey))
        {
            return BuildLipSyncVariantEntry(baseExpressionKey, mouthShapeKey);
        }

        RM_FaceExpressionPreset preset = DefaultPresets
            .FirstOrDefault(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
        if (preset != null)
        {
            return new RM_FaceExpressionEntry
            {
                key = preset.key,
                label = preset.label,
                prompt = preset.prompt,
                isBuiltIn = true
            };
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions
            .FirstOrDefault(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Checks only the default presets, so a lip-sync variant key is not built-in here even when
    /// BuildLipSyncVariantEntry marks it so.
    /// </summary>
    private bool IsBuiltInExpressionKey(string expressionKey)
    {
        return DefaultPresets.Any(x =>
            string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns null for an unknown key. Plain expressions are edited from "neutral". A "close"
    /// variant is edited from its base expression, or from "neutral" when the base is the default
    /// lip-sync base. Every other mouth shape is edited from the closed variant of the same base.
    /// Example: base "smile" with "a" uses the "smile" close variant, and that variant is edited
    /// from "smile".
    /// </summary>
    private ResolvedExpressionRequest ResolveExpressionRequest(string expressionKey)
    {
        RM_FaceExpressionEntry entry = ResolveExpressionEntry(expressionKey);
        if (entry == null)
        {
            return null;
        }

        ResolvedExpressionRequest request = new ResolvedExpressionRequest
        {
            entry = entry,
            sourceExpressionKey = "neutral"
        };

        if (TryParseLipSyncVariantKey(expressionKey, out string baseExpressionKey, out string mouthShapeKey))
        {
            // The stored base and mouth keys are the parsed values, not the normalized ones
            // BuildLipSyncVariantEntry uses.
            request.lipSyncBaseExpressionKey = baseExpressionKey;
            request.mouthShapeKey = mouthShapeKey;
            if (string.Equals(mouthShapeKey, "close", StringComparison.OrdinalIgnoreCase))
            {
                request.sourceExpressionKey = string.Equals(
                    baseExpressionKey,
                    DefaultLipSyncBaseExpressionKey,
                    StringComparison.OrdinalIgnoreCase)
                    ? "neutral"
                    : baseExpressionKey;
            }
            else
            {
                request.sourceExpressionKey = BuildLipSyncVariantKey(baseExpressionKey, "close");
            }
        }

        return request;
    }
    /// <summary>
    /// Normalizes both keys and returns null when either is blank or the base cannot be resolved.
    /// An unknown mouth shape still yields an entry, labelled with its key in upper case.
    /// Timestamps are copied from the base, and isBuiltIn holds only for the default base.
    /// </summary>
    private RM_FaceExpressionEntry BuildLipSyncVariantEntry(string baseExpressionKey, string mouthShapeKey)
    {
        string normalizedBaseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        string normalizedMouthShapeKey = NormalizeLipSyncMouthShapeKey(mouthShapeKey);
        if (string.IsNullOrWhiteSpace(normalizedBaseExpressionKey) || string.IsNullOrWhiteSpace(normalizedMouthShapeKey))
        {
            return null;
        }

        RM_FaceExpressionEntry baseExpression = ResolveLipSyncBaseExpression(normalizedBaseExpressionKey);
        RM_FaceLipSyncMouthShape mouthShape = DefaultLipSyncMouthShapes.FirstOrDefault(
            shape => string.Equals(shape.key, normalizedMouthShapeKey, StringComparison.OrdinalIgnoreCase));
        if (baseExpression == null)
        {
            return null;
        }

        return new RM_FaceExpressionEntry
        {
            key = BuildLipSyncVariantKey(normalizedBaseExpressionKey, normalizedMouthShapeKey),
            label = baseExpression.label + " " + (mouthShape != null ? mouthShape.label : normalizedMouthShapeKey.ToUpperInvariant()),
            prompt = BuildLipSyncPrompt(baseExpression, normalizedMouthShapeKey),
            isBuiltIn = string.Equals(
                normalizedBaseExpressionKey,
                DefaultLipSyncBaseExpressionKey,
                StringComparison.OrdinalIgnoreCase),
            createdAtIso = baseExpression.createdAtIso,
            updatedAtIso = baseExpression.updatedAtIso
        };
    }
    /// <summary>
    /// Synthesizes the default base entry. Any other key is looked up among custom expressions
    /// only; default presets are not searched here.
    /// </summary>
    private RM_FaceExpressionEntry ResolveLipSyncBaseExpression(string baseExpressionKey)
    {
        if (string.Equals(baseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return new RM_FaceExpressionEntry
            {
                key = DefaultLipSyncBaseExpressionKey,
                label = "Natural",
                prompt = "current resting face",
                isBuiltIn = true
            };
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions.FirstOrDefault(
            x => string.Equals(x.key, baseExpressionKey, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Chooses among three prompts: closed mouth on the default base, closed mouth on any other
    /// base, and an open vowel shape. Only the base's key affects the choice; its own prompt text
    /// is not included, so the edit relies on the input image.
    /// </summary>
    private static string BuildLipSyncPrompt(RM_FaceExpressionEntry baseExpression, string mouthShapeKey)
    {
        if (string.Equals(NormalizeLipSyncMouthShapeKey(mouthShapeKey), "close", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(baseExpression?.key, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
            {
                return
                    "Please edit this input character face image. " +
                    "Keep the character identity and anime-style 3D rendering exactly the same. " +
                    "Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, neck, choker, colors, and lighting exactly the same. " +
                    "Keep the eyes exactly as they are: the same eye shape, eye size, iris color, pupil, eye highlights, eyelids, eyelashes, eyeline, and eyebrows. " +
                    "Never change the eye color. Keep the nose, cheeks, forehead, skin tone, face outline, jawline, and current upper-face expression exactly the same. " +
                    "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. " +
                    "They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. " +
                    "Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. " +
                    "Edit only the mouth: set only the mouth to a natural fully closed mouth for silence without auto-correcting, symmetrizing, or tidying up any painted strokes on the face or neck. " +
                    "Do not change anything outside the mouth area. " +
                    "Do not redraw, clean up, auto-correct, or reinterpret the face from imagination; this is a strictly localized mouth-only retouch of the given image. " +
                    "Do not mirror the image.";
            }

            return
                "Please edit this input character face image. " +
                "Keep the character identity and anime-style 3D rendering exactly the same. " +
                "Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, clothing design, neck, choker, body pose, colors, lighting, eyes, eyelids, eyelashes, eyebrows, nose, cheeks, forehead, skin tone, and current emotion exactly the same. " +
                "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. " +
                "They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. " +
                "Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. " +
                "Do not recreate, clean up, auto-correct, or reinterpret the expression or face from text. Edit only the mouth: set only the mouth to a natural fully closed mouth for silence without auto-correcting, symmetrizing, or tidying up any painted strokes on the face or neck. " +
                "Do not change anything outside the mouth area. " +
                "Do not mirror the image.";
        }

        // For open shapes, {0} receives the shared keep-everything-else text and {1} the per-vowel
        // instruction.
        string mouthInstruction = BuildLipSyncMouthInstruction(NormalizeLipSyncMouthShapeKey(mouthShapeKey));
        return string.Format(
            "Please edit this input character face image. " +
            "Keep the character identity and anime-style 3D rendering exactly the same. " +
            "{0}顔や首元に描かれたフリーハンドの線・非対称な塗り・模様を自動補正や左右対称化せずそのまま残し、口だけを変更してください。 " +
            "Make it look like a subtle natural conversational lip-sync mouth shape. " +
            "Avoid exaggerated anime-style mouth opening. " +
            "Keep teeth and inner mouth visibility minimal unless naturally necessary. " +
            "{1}",
            "Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, colors, lighting, eyes, eyelids, eyelashes, eyebrows, nose, cheeks, forehead, neck, choker, skin tone, and the current emotion exactly the same. " +
            "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. " +
            "They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. " +
            "Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. " +
            "Do not mirror the image. " +
            "Edit only the mouth while keeping all surrounding painted strokes and custom colors asymmetric and untouched. " +
            "Do not change anything outside the mouth area. ",
            mouthInstruction);
    }
    /// <summary>
    /// Maps the normalized keys a, i, u, e and o to vowel-specific instructions in Japanese with an
    /// English line. Any other key falls to a generic slightly-open-mouth instruction; "close" is
    /// handled earlier in BuildLipSyncPrompt.
    /// </summary>
    private static string BuildLipSyncMouthInstruction(string mouthShapeKey)
    {
        return NormalizeLipSyncMouthShapeKey(mouthShapeKey) switch
        {
            "a" =>
                "口だけを日本語の「あ」の形にしてください。 " +
                "ただし会話中の自然な小さめの口にしてください。 " +
                "少し縦に開き、あごは軽く下げる程度にしてください。 " +
                "大きく開けすぎないでください。 " +
                "English: make only the mouth into a natural conversational Japanese vowel A shape with a slightly vertical small-to-medium opening.",
            "i" =>
                "口だけを日本語の「い」の形にしてください。 " +
                "口角をやや左右に引き、細く浅く開いた自然な口にしてください。 " +
                "横に引きすぎないでください。 " +
                "English: make only the mouth into a natural conversational Japanese vowel I shape with gently stretched lips and a small narrow opening.",
            "u" =>
                "口だけを日本語の「う」の形にしてください。 " +
                "唇を軽く丸めて少し前にすぼめ、小さく控えめな丸い開口にしてください。 " +
                "強くすぼめすぎないでください。 " +
                "English: make only the mouth into a natural conversational Japanese vowel U shape with a small soft rounded puckered opening.",
            "e" =>
                "口だけを日本語の「え」の形にしてください。 " +
                "少しだけ開き、横幅が縦幅よりやや広い自然で控えめな口にしてください。 " +
                "平たすぎず大きすぎないでください。 " +
                "English: make only the mouth into a natural conversational Japanese vowel E shape with a subtle medium-wide opening.",
            "o" =>
                "口だけを日本語の「お」の形にしてください。 " +
                "小さめで自然な丸い開口にしてください。 " +
                "驚いた時のような大きな丸口にしないでください。 " +
                "English: make only the mouth into a natural conversational Japanese vowel O shape with a small soft rounded opening.",
            _ =>
                "口だけを会話中の自然な小さめの開いた口にしてください。 " +
                "大きく開けすぎないでください。 " +
                "English: make only the mouth slightly open for natural speech.",
        };
    }
    /// <summary>
    /// Yields one variant key per mouth shape, in DefaultLipSyncMouthShapes order, skipping null
    /// entries and blank keys.
    /// </summary>
    private IEnumerable<string> EnumerateLipSyncVariantKeys(string baseExpressionKey)
    {
        foreach (RM_FaceLipSyncMouthShape mouthShape in DefaultLipSyncMouthShapes)
        {
            if (mouthShape == null || string.IsNullOrWhiteSpace(mouthShape.key))
            {
                continue;
            }

            yield return BuildLipSyncVariantKey(baseExpressionKey, mouthShape.key);
        }
    }
    /// <summary>
    /// The base is trimmed, and a null or blank base becomes empty, so the key then starts with the
    /// separator. The mouth key is normalized, so differently cased shape keys yield the same
    /// variant key.
    /// </summary>
    private static string BuildLipSyncVariantKey(string baseExpressionKey, string mouthShapeKey)
    {
        return (string.IsNullOrWhiteSpace(baseExpressionKey) ? string.Empty : baseExpressionKey.Trim())
            + LipSyncVariantSeparator
            + NormalizeLipSyncMouthShapeKey(mouthShapeKey);
    }
}
