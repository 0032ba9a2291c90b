/*
 * Writes face-patch textures and diagnostic images to disk, and renders the face through temporary
 * orthographic cameras for the neutral capture and for checks on the projection frame. Every
 * capture creates a disabled camera, aims it with ConfigureCaptureCamera, renders it with
 * RenderCaptureCamera into a 2x-antialiased RenderTexture and reads the result back into a
 * readable RGBA32 Texture2D. Renderer enabled flags, material main textures and the active
 * RenderTexture are changed only for the duration of a capture and are restored in finally blocks.
 * The neutral capture is checked for blank results, cached under "neutral" and saved.
 * EnsureProjectionFrameMatchesNeutralAsync then compares fresh renders against it to decide which
 * projection frame to keep.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// 保存失敗は捕捉してログのみ残す安全ラッパー。
    /// </summary>
    private async UniTask SafeSaveProjectedTextureAsync(
        Texture2D texture,
        string key,
        CancellationToken ct)
    {
        // Missing input is a silent no-op, so callers need no checks of their own.
        if (texture == null || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // An empty path from the cache-path lookup means there is nowhere to write, so nothing is
        // captured.
        var path = GetProjectedTextureCachePath(key);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        byte[] rawCopy;
        GraphicsFormat graphicsFormat;
        uint width;
        uint height;
        try
        {
            // Size and format are copied into locals here because the worker-thread lambda below
            // must not touch the Texture2D.
            width = (uint)texture.width;
            height = (uint)texture.height;
            graphicsFormat = texture.graphicsFormat;

            // Texture2D.GetRawTextureData は読み込み可能な Texture2D に対して
            // メインスレッドから呼ぶ必要がある。ワーカースレッドから直接は読めないため、
            // ネイティブ画素を byte[] にコピーして渡す。
            var nativeRaw = texture.GetRawTextureData<byte>();
            // The raw buffer may also hold the mip chain, and only mip 0 is encoded. For example,
            // a 256x256 RGBA8 texture gives 262144 bytes, and only that prefix of a longer buffer
            // is copied. A non-positive size or one larger than the buffer falls back to copying
            // the whole buffer.
            int imageSize = (int)GraphicsFormatUtility.ComputeMipmapSize((int)width, (int)height, graphicsFormat);
            if (imageSize <= 0 || imageSize > nativeRaw.Length)
            {
                imageSize = nativeRaw.Length;
            }

            rawCopy = new byte[imageSize];
            // The managed copy stays valid after this method leaves the main thread, which the
            // NativeArray view is not relied on to do.
            NativeArray<byte>.Copy(nativeRaw, 0, rawCopy, 0, imageSize);
        }
        catch (Exception ex)
        {
            // Capture failures are logged and end the save; nothing is thrown to the caller.
            AppendDebugLog($"SafeSaveProjectedTextureAsync capture failed key={key} error={ex.Message}");
            return;
        }

        // PNG エンコードとファイル書き込みを thread pool 上で実行。
        // 失敗は内部でログ吸収する。
        var error = await UniTask.RunOnThreadPool(() =>
        {
            // The lambda reports failure by returning a message instead of throwing, so the error
            // can be logged back on the main thread after the await.
            try
            {
                // EncodeArrayToPNG works from the copied bytes and the captured format and size,
                // with no texture object involved.
                var pngBytes = ImageConversion.EncodeArrayToPNG(rawCopy, graphicsFormat, width, height);
                if (pngBytes == null || pngBytes.Length == 0)
                {
                    return "EncodeArrayToPNG returned empty bytes.";
                }

                var targetDirectory = Path.GetDirectoryName(path);
                // A missing cache directory is created on first save, so callers never have to
                // prepare it.
                if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }
                File.WriteAllBytes(path, pngBytes);
                // The cast gives the lambda a string return type, and null is what means success.
                return (string)null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }, configureAwait: true, cancellationToken: ct);

        // configureAwait is true, so this check and the log call run back on the main thread.
        if (!string.IsNullOrEmpty(error))
        {
            AppendDebugLog($"SafeSaveProjectedTextureAsync failed key={key} error={error}");
        }
    }

    /// <summary>
    /// Writes a readable texture as PNG under the diagnostic path, but only when
    /// saveDiagnosticTextures is on. Stems containing "live_texture" also hand over ownership of
    /// the texture.
    /// </summary>
    private void SaveDiagnosticTexture(Texture2D texture, string fileStem)
    {
        if (!saveDiagnosticTextures || texture == null || string.IsNullOrWhiteSpace(fileStem))
        {
            return;
        }

        var path = GetDiagnosticTexturePath(fileStem);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // EncodeToPNG needs a readable texture. Any exception from encoding or writing is
            // caught and logged.
            File.WriteAllBytes(path, texture.EncodeToPNG());
            AppendDebugLog($"Saved diagnostic texture path={path}");
        }
        catch (Exception ex)
        {
            AppendDebugLog($"SaveDiagnosticTexture failed key={fileStem} error={ex.Message}");
        }
        finally
        {
            // The texture is destroyed here even when the write failed, but only for stems
            // containing "live_texture" in any letter case. With any other stem the caller still
            // owns the texture and must destroy it.
            if (fileStem.IndexOf("live_texture", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Destroy(texture);
            }
        }
    }

    /// <summary>
    /// Saves one render of the current scene from the capture viewpoint against a white background,
    /// so that a projection result can be looked at outside the running app.
    /// </summary>
    private void SaveProjectionReproRender(string expressionKey)
    {
        if (!saveDiagnosticTextures || string.IsNullOrWhiteSpace(expressionKey) || patchRoot == null)
        {
            return;
        }

        var go = new GameObject("RuntimeFaceProjectionDebugCamera");
        var cam = go.AddComponent<Camera>();
        // The camera stays disabled so it renders only when Render is called explicitly, never as
        // part of the normal frame.
        cam.enabled = false;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Color.white;
        cam.allowHDR = false;
        cam.allowMSAA = true;
        ConfigureCaptureCamera(cam);

        // A square target of captureResolution matches the 1:1 aspect that ConfigureCaptureCamera
        // sets.
        var rt = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32)
        {
            antiAliasing = 2
        };
        cam.targetTexture = rt;

        try
        {
            SaveProjectionCameraRender(cam, rt, "debug_projection_render_" + expressionKey);
        }
        catch (Exception ex)
        {
            AppendDebugLog($"SaveProjectionReproRender failed key={expressionKey} error={ex.Message}");
        }
        finally
        {
            // The camera is detached from the RenderTexture before the texture is destroyed.
            cam.targetTexture = null;
            Destroy(rt);
            Destroy(go);
        }
    }

    /// <summary>
    /// Renders four views for one expression: the source alone, the shell alone, the shell with a
    /// plain white texture to show its coverage, and the original visibility. The patch renderer
    /// stays hidden through all four and is restored at the end.
    /// </summary>
    private void SaveFaceShellProjectionDiagnostics(string expressionKey, Texture shellTexture)
    {
        if (string.IsNullOrWhiteSpace(expressionKey) || patchRoot == null)
        {
            return;
        }

        if (shellTexture != null)
        {
            // The shell texture may not be readable, so a readable clone is encoded and then
            // destroyed.
            Texture2D shellCopy = CloneReadableTexture(shellTexture);
            SaveDiagnosticTexture(shellCopy, "debug_shell_input_" + expressionKey);
            Destroy(shellCopy);
        }

        var go = new GameObject("RuntimeFaceProjectionDiagnosticsCamera");
        var cam = go.AddComponent<Camera>();
        cam.enabled = false;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // A transparent background keeps empty areas distinct from white shell geometry in the
        // saved images.
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        cam.allowHDR = false;
        cam.allowMSAA = true;
        ConfigureCaptureCamera(cam);

        var rt = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32)
        {
            antiAliasing = 2
        };
        cam.targetTexture = rt;

        // The original enabled state of each renderer is recorded here so the finally block can
        // restore it. A null renderer counts as disabled.
        var originalSourceEnabled = sourceRenderer != null && sourceRenderer.enabled;
        var originalShellEnabled = faceShellRenderer != null && faceShellRenderer.enabled;
        var originalPatchEnabled = patchRenderer != null && patchRenderer.enabled;
        Texture originalShellMainTexture = null;
        try
        {
            if (patchRenderer != null)
            {
                patchRenderer.enabled = false;
            }
            if (faceShellRenderer != null)
            {
                faceShellRenderer.enabled = false;
            }
            // The "before" view shows the source face as it was configured, with no shell or patch
            // on top.
            if (sourceRenderer != null)
            {
                sourceRenderer.enabled = originalSourceEnabled;
            }
            SaveProjectionCameraRender(cam, rt, "debug_projection_before_" + expressionKey);

            if (sourceRenderer != null)
            {
                sourceRenderer.enabled = false;
            }
            if (faceShellRenderer != null)
            {
                faceShellRenderer.enabled = originalShellEnabled;
            }
            SaveProjectionCameraRender(cam, rt, "debug_projection_shell_only_" + expressionKey);

            // Swapping in Texture2D.whiteTexture shows only where the shell geometry covers the
            // face, independent of what the shell texture holds.
            if (_faceShellMaterial != null)
            {
                originalShellMainTexture = GetMaterialMainTexture(_faceShellMaterial);
                SetMaterialMainTexture(_faceShellMaterial, Texture2D.whiteTexture);
                SaveProjectionCameraRender(cam, rt, "debug_projection_shell_geometry_" + expressionKey);
                SetMaterialMainTexture(_faceShellMaterial, originalShellMainTexture);
            }

            if (sourceRenderer != null)
            {
                sourceRenderer.enabled = originalSourceEnabled;
            }
            if (faceShellRenderer != null)
            {
                faceShellRenderer.enabled = originalShellEnabled;
            }
            // This view uses the original source and shell states, with the patch still hidden.
            SaveProjectionCameraRender(cam, rt, "debug_projection_after_" + expressionKey);
        }
        catch (Exception ex)
        {
            AppendDebugLog($"SaveFaceShellProjectionDiagnostics failed key={expressionKey} error={ex.Message}");
        }
        finally
        {
            if (_faceShellMaterial != null)
            {
                // If an exception was thrown before the original texture was read, it is still
                // null, so the shell input texture is put back instead.
                SetMaterialMainTexture(_faceShellMaterial, originalShellMainTexture ?? shellTexture);
            }
            if (sourceRenderer != null)
            {
                sourceRenderer.enabled = originalSourceEnabled;
            }
            if (faceShellRenderer != null)
            {
                faceShellRenderer.enabled = originalShellEnabled;
            }
            if (patchRenderer != null)
            {
                patchRenderer.enabled = originalPatchEnabled;
            }
            cam.targetTexture = null;
            Destroy(rt);
            Destroy(go);
        }
    }

    /// <summary>
    /// Renders the camera, reads the full square back into a new readable texture and hands it to
    /// SaveDiagnosticTexture. The camera's targetTexture must already be rt, because ReadPixels
    /// reads from the active RenderTexture.
    /// </summary>
    private void SaveProjectionCameraRender(Camera camera, RenderTexture rt, string fileStem)
    {
        if (camera == null || rt == null || string.IsNullOrWhiteSpace(fileStem))
        {
            return;
        }

        // The active RenderTexture is global state, so it is restored after the readback to keep
        // other rendering unaffected.
        var previousRt = RenderTexture.active;
        RenderCaptureCamera(camera);
        RenderTexture.active = rt;
        var tex = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
        // The texture is kept readable so that EncodeToPNG can run on it.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        RenderTexture.active = previousRt;
        SaveDiagnosticTexture(tex, fileStem);
        // These stems are not owned by SaveDiagnosticTexture, so the readback is destroyed here.
        Destroy(tex);
    }

    /// <summary>
    /// Builds overlay and mask images for the selection arrays and saves each one, then destroys
    /// them. Each bool array is indexed like GetPixels32 of the texture it marks: green shows the
    /// source selection, orange the source delta, pink the target selection and blue the target
    /// candidates.
    /// </summary>
    private void SaveProjectionDebugImages(
        string expressionKey,
        Texture2D expressionTexture,
        bool[] sourceSelected,
        bool[] sourceDeltaSelected,
        Texture2D baseTexture,
        bool[] targetSelected,
        bool[] targetCandidateSelected = null)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        // Every image built below is only for saving, so when saving is off none of them is built.
        if (!saveDiagnosticTextures)
        {
            return;
        }

        if (expressionTexture != null && sourceSelected != null)
        {
            // The 0.75 blend moves selected pixels three quarters of the way toward the marker
            // colour.
            var sourceOverlay = BuildSelectionOverlayTexture(expressionTexture, sourceSelected, new Color32(80, 255, 80, 255), 0.75f);
            SaveDiagnosticTexture(sourceOverlay, "debug_source_selection_" + expressionKey);
            if (sourceOverlay != null)
            {
                Destroy(sourceOverlay);
            }
        }

        if (expressionTexture != null && sourceDeltaSelected != null)
        {
            var deltaOverlay = BuildSelectionOverlayTexture(expressionTexture, sourceDeltaSelected, new Color32(255, 180, 60, 255), 0.82f);
            SaveDiagnosticTexture(deltaOverlay, "debug_source_delta_" + expressionKey);
            if (deltaOverlay != null)
            {
                Destroy(deltaOverlay);
            }
        }

        if (baseTexture != null && targetSelected != null)
        {
            var targetOverlay = BuildSelectionOverlayTexture(baseTexture, targetSelected, new Color32(255, 70, 180, 255), 0.82f);
            SaveDiagnosticTexture(targetOverlay, "debug_target_selection_" + expressionKey);

            // The mask is null when targetSelected does not match baseTexture's width times
            // height. SaveDiagnosticTexture ignores a null texture, and the null checks below skip
            // the Destroy.
            var targetMask = BuildSelectionMaskTexture(baseTexture.width, baseTexture.height, targetSelected, new Color32(255, 255, 255, 255));
            SaveDiagnosticTexture(targetMask, "debug_target_mask_" + expressionKey);

            if (targetOverlay != null)
            {
                Destroy(targetOverlay);
            }
            if (targetMask != null)
            {
                Destroy(targetMask);
            }
        }

        if (baseTexture != null && targetCandidateSelected != null)
        {
            // Candidates use a lighter blend of 0.72 than the target selection's 0.82, so the two
            // images can be told apart.
            var candidateOverlay = BuildSelectionOverlayTexture(baseTexture, targetCandidateSelected, new Color32(80, 180, 255, 255), 0.72f);
            SaveDiagnosticTexture(candidateOverlay, "debug_target_candidate_selection_" + expressionKey);

            var candidateMask = BuildSelectionMaskTexture(baseTexture.width, baseTexture.height, targetCandidateSelected, new Color32(255, 255, 255, 255));
            SaveDiagnosticTexture(candidateMask, "debug_target_candidate_mask_" + expressionKey);

            if (candidateOverlay != null)
            {
                Destroy(candidateOverlay);
            }
            if (candidateMask != null)
            {
                Destroy(candidateMask);
            }
        }
    }

    /// <summary>
    /// Returns a new readable copy of source with each selected pixel blended toward markerColor
    /// and made opaque. The caller owns the result and must destroy it.
    /// </summary>
    private static Texture2D BuildSelectionOverlayTexture(
        Texture2D source,
        bool[] selected,
        Color32 markerColor,
        float markerBlend)
    {
        if (source == null || selected == null)
        {
            return null;
        }

        var clone = CloneReadableTexture(source);
        if (clone == null)
        {
            return null;
        }

        var pixels = clone.GetPixels32();
        // When the lengths differ, an unmarked copy is still returned, so the caller gets a
        // texture to save and destroy either way.
        if (pixels == null || pixels.Length != selected.Length)
        {
            return clone;
        }

        for (var i = 0; i < pixels.Length; i++)
        {
            if (!selected[i])
            {
                continue;
            }

            var pixel = pixels[i];
            // For example, r=100, g=20, b=200 with the green marker (80,255,80) and blend 0.75
            // becomes 85, 196 and 110 after Lerp and rounding. The results stay within 0..255
            // because blend is at most 1.
            pixel.r = (byte)Mathf.RoundToInt(Mathf.Lerp(pixel.r, markerColor.r, markerBlend));
            pixel.g = (byte)Mathf.RoundToInt(Mathf.Lerp(pixel.g, markerColor.g, markerBlend));
            pixel.b = (byte)Mathf.RoundToInt(Mathf.Lerp(pixel.b, markerColor.b, markerBlend));
            // Alpha is forced to 255 so that marked pixels show even where the source was
            // transparent.
            pixel.a = 255;
            pixels[i] = pixel;
        }

        clone.SetPixels32(pixels);
        clone.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return clone;
    }

    /// <summary>
    /// Builds an opaque mask in which selected pixels take selectedColor and all others are black.
    /// It returns null unless selected holds exactly width times height entries, in GetPixels32
    /// order.
    /// </summary>
    private static Texture2D BuildSelectionMaskTexture(int width, int height, bool[] selected, Color32 selectedColor)
    {
        if (width <= 0 || height <= 0 || selected == null || selected.Length != width * height)
        {
            return null;
        }

        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var pixels = new Color32[selected.Length];
        for (var i = 0; i < pixels.Length; i++)
        {
            pixels[i] = selected[i] ? selectedColor : new Color32(0, 0, 0, 255);
        }

        tex.SetPixels32(pixels);
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return tex;
    }

    /// <summary>
    /// Returns the neutral face texture, first from memory, then from the disk cache, and only then
    /// by rendering it. A new render that comes out blank is discarded, and null is returned.
    /// </summary>
    private async UniTask<Texture2D> CaptureNeutralTextureAsync(CancellationToken ct)
    {
        // Cache validation comes before any lookup so that a stale neutral entry is not returned.
        if (_validateExistingCache && _captureCacheDirty)
        {
            EnsureCaptureCacheValidity();
        }

        // The persisted frame is applied and the patch pose refreshed first, so that a fresh
        // capture uses the stored viewpoint.
        if (ManagesProjectionFrame && TryApplyPersistedProjectionFrame())
        {
            RefreshPatchPose();
        }

        if (NeutralTexture != null)
        {
            return NeutralTexture;
        }

        var cached = await TryLoadCachedTextureAsync("neutral", ct);
        if (cached != null)
        {
            // A texture loaded from disk still needs the baked-mesh snapshot that a fresh capture
            // would take.
            CaptureNeutralBakedMeshSnapshot();
            return cached;
        }

        // The capture flag is not yet set on this early return, so the finally block does not have
        // to run.
        if (patchRenderer == null || modelRoot == null)
        {
            return null;
        }

        _isCapturingNeutral = true;
        // The patch is hidden so that only the underlying face is captured, not the patch drawn
        // over it.
        patchRenderer.enabled = false;
        RestoreProjectionTextureForCapture();
        SetFaceShellVisible(false);

        var cameraGo = new GameObject("RuntimeFaceCaptureCamera");
        var camera = cameraGo.AddComponent<Camera>();
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0, 0, 0, 0);
        camera.allowHDR = false;
        camera.allowMSAA = true;
        ConfigureCaptureCamera(camera);
        AppendDebugLog(
            $"CaptureNeutral cameraPos={FormatVector(camera.transform.position)} " +
            $"cameraRot={FormatEuler(camera.transform.rotation.eulerAngles)} " +
            $"orthoSize={camera.orthographicSize:F4}");
        AppendDebugLog($"CaptureNeutral patchRoot={DescribeTransform(patchRoot)}");
        var rt = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32);
        rt.antiAliasing = 2;
        camera.targetTexture = rt;

        try
        {
            // The render waits until the end of the frame's late update. The hide steps are then
            // repeated, because other code may have changed visibility or the projection texture
            // during the wait.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, ct);

            RestoreProjectionTextureForCapture();
            SetFaceShellVisible(false);
            patchRenderer.enabled = false;
            var prevRt = RenderTexture.active;
            RenderCaptureCamera(camera);
            RenderTexture.active = rt;
            var tex = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            RenderTexture.active = prevRt;

            // Transparent pixels are cleaned up before both blank checks, so the checks see the
            // image that would be cached.
            CleanupTransparentPixels(tex);

            // 白一色の板が写り込んでいたら、保存せず破棄する。
            if (HasBlankPatchArtifact(tex, out var pureWhiteFraction))
            {
                AppendDebugLog($"CaptureNeutral rejected blank patch artifact pureWhite={pureWhiteFraction:P1}");
                Debug.LogWarning($"[FacePatch] 撮影に真っ白の板が写り込んだため破棄しました(純白 {pureWhiteFraction:P1})。debugLog={_debugLogPath}");
                Destroy(tex);
                // A rejected capture also removes any neutral entry from memory and disk, so a bad
                // image cannot be loaded later.
                RemoveCachedTexture("neutral", deleteOnDisk: true);
                return null;
            }

            if (!HasMeaningfulVisiblePixels(tex, out var visiblePixels, out var coloredPixels))
            {
                var cameraDescription = RM_ModelPreviewCameraUtility.DescribeRenderer(camera);
                AppendDebugLog(
                    $"CaptureNeutral rejected blank render visible={visiblePixels} colored={coloredPixels} camera={cameraDescription}");
                Debug.LogWarning($"[FacePatch] Neutral capture was blank; cache will not be saved. renderer={cameraDescription} debugLog={_debugLogPath}");
                Destroy(tex);
                RemoveCachedTexture("neutral", deleteOnDisk: true);
                return null;
            }

            // The cache takes ownership of the accepted texture, so callers must not destroy the
            // return value.
            _textureCache["neutral"] = tex;
            CaptureNeutralBakedMeshSnapshot();
            SafeSaveTexture(tex, "neutral");
            if (ManagesProjectionFrame)
            {
                SavePersistedProjectionFrame("neutral-capture");
            }

            return tex;
        }
        finally
        {
            _isCapturingNeutral = false;
            // The patch renderer is switched back on whatever its state was before the capture.
            patchRenderer.enabled = true;
            camera.targetTexture = null;
            Destroy(rt);
            Destroy(cameraGo);
        }
    }

    /// <summary>
    /// patchRenderer を除外して「現在の投影フレーム状態で描かれる顔」だけを描画する。
    /// </summary>
    private Texture2D RenderProjectionFrameProbe()
    {
        // A non-positive captureResolution would give an invalid RenderTexture size, so it is
        // rejected here along with missing roots.
        if (patchRoot == null || modelRoot == null || captureResolution <= 0)
        {
            return null;
        }

        var previousPatchEnabled = patchRenderer != null && patchRenderer.enabled;
        var cameraGo = new GameObject("RuntimeFaceFrameProbeCamera");
        var camera = cameraGo.AddComponent<Camera>();
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0, 0, 0, 0);
        camera.allowHDR = false;
        camera.allowMSAA = true;
        ConfigureCaptureCamera(camera);
        var rt = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32);
        rt.antiAliasing = 2;
        camera.targetTexture = rt;
        // The neutral-capture flag is raised during the probe as well, so the probe is treated
        // like a neutral capture while it renders.
        _isCapturingNeutral = true;
        if (patchRenderer != null)
        {
            patchRenderer.enabled = false;
        }

        // The texture is declared outside the try so the catch block can destroy a partly built
        // readback. A texture that is returned belongs to the caller.
        Texture2D tex = null;
        try
        {
            var prevRt = RenderTexture.active;
            RenderCaptureCamera(camera);
            RenderTexture.active = rt;
            tex = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            RenderTexture.active = prevRt;
            CleanupTransparentPixels(tex);

            // A blank probe gives null, which the residual measurement treats as "cannot measure".
            if (!HasMeaningfulVisiblePixels(tex, out var visiblePixels, out var coloredPixels))
            {
                AppendDebugLog($"RenderProjectionFrameProbe rejected blank render visible={visiblePixels} colored={coloredPixels}");
                Destroy(tex);
                return null;
            }

            return tex;
        }
        catch (Exception ex)
        {
            AppendDebugLog($"RenderProjectionFrameProbe failed error={ex.Message}");
            if (tex != null)
            {
                Destroy(tex);
            }
            return null;
        }
        finally
        {
            _isCapturingNeutral = false;
            if (patchRenderer != null)
            {
                // Unlike the neutral capture, the probe restores the patch renderer's previous
                // state rather than forcing it on.
                patchRenderer.enabled = previousPatchEnabled;
            }
            camera.targetTexture = null;
            Destroy(rt);
            Destroy(cameraGo);
        }
    }

    /// <summary>
    /// 壊れている可能性のあるキャッシュ済み投影テクスチャではなく、
    /// 元のテクスチャを一時的に当て直した状態で顔を描画する。
    /// 計算済みフレームが neutral.png と合っているか等の判定が、
    /// 現に壊れているキャッシュに汚染されないようにする。
    /// </summary>
    private Texture2D RenderUnmodifiedProjectionFrameProbe()
    {
        // The probe needs both the projection material and the original texture, otherwise there
        // is nothing to swap in.
        if (_projectionMaterial == null || _originalProjectionTexture == null)
        {
            return null;
        }

        // The current main texture is restored in finally even if the probe throws.
        var preserved = _projectionMaterial.mainTexture;
        try
        {
            SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
            return RenderProjectionFrameProbe();
        }
        finally
        {
            SetMaterialMainTexture(_projectionMaterial, preserved);
        }
    }

    /// <summary>
    /// 現在の投影フレームで描いた画像と neutral.png の位置合わせ残差を測定する。
    /// 残差が大きければ、投影フレーム(記録値・計算値のどちらか)が neutral.png
    /// から生成された時点のものと食い違っていることを意味するため、キャッシュを
    /// 作る前に正す。
    /// </summary>
    private async UniTask<bool> EnsureProjectionFrameMatchesNeutralAsync(CancellationToken ct)
    {
        // The check applies only to texture projection without the shell overlay, and otherwise
        // passes.
        if (!UsesTextureProjection || UsesFaceShellOverlay)
        {
            return true;
        }

        // With no neutral texture, or when a measurement gives NaN, there is nothing reliable to
        // compare, so the check passes. Only a measured mismatch that cannot be corrected returns
        // false.
        var neutral = NeutralTexture;
        if (neutral == null)
        {
            return true;
        }

        var currentResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        if (float.IsNaN(currentResidual))
        {
            return true;
        }

        if (currentResidual <= ProjectionFrameMatchTolerancePx)
        {
            AppendDebugLog($"EnsureProjectionFrameMatchesNeutral ok residual={currentResidual:F2}px");
            return true;
        }

        // Without a computed frame to try, a measured mismatch fails at once.
        if (_computedProjectionFrame == null)
        {
            AppendDebugLog(
                $"EnsureProjectionFrameMatchesNeutral mismatch residual={currentResidual:F2}px but no computed candidate.");
            return false;
        }

        // 記録済みフレームが合っていないことが分かったので、計算し直したフレームを試す。
        // 計算し直したフレームの方が合っていれば、それを採用して記録も作り直す。
        var previousFrame = BuildProjectionFrameData();
        ApplyProjectionFrameData(_computedProjectionFrame);
        RefreshPatchPose();

        var candidateResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        AppendDebugLog(
            $"EnsureProjectionFrameMatchesNeutral persisted={currentResidual:F2}px computed={candidateResidual:F2}px");

        // A NaN candidate fails every comparison, so it is rejected. For example, with a tolerance
        // of 2px, a persisted 6px and a computed 1.5px switch to the computed frame, while a
        // computed 2.5px does not.
        if (!float.IsNaN(candidateResidual)
            && candidateResidual <= ProjectionFrameMatchTolerancePx
            && candidateResidual < currentResidual)
        {
            Debug.Log(
                $"[FacePatch] 記録フレームが neutral.png と合わないため、計算し直したフレームへ切り替えました residual={currentResidual:F1}px→{candidateResidual:F1}px storage={_storageDirectory}");
            // Projected caches built under the old frame are discarded, and the new frame and
            // signature are written only when this component manages the frame.
            DiscardProjectedTextureCaches("projection-frame-switched-to-computed");
            if (ManagesProjectionFrame)
            {
                SavePersistedProjectionFrame("projection-frame-switched-to-computed");
                WriteCaptureCacheSignature();
            }
            return true;
        }

        // The pose must be refreshed after the earlier frame is put back, before recovery is
        // attempted.
        ApplyProjectionFrameData(previousFrame);
        RefreshPatchPose();

        // どちらも合わないときは記録を再確立して再計算し、
        // それでも合わなければ焼き込みを拒否する。
        await RecoverProjectionFrameAsync(ct);
        // After recovery the frame is measured once more, and only a value within tolerance
        // passes.
        var recoveredResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        if (!float.IsNaN(recoveredResidual) && recoveredResidual <= ProjectionFrameMatchTolerancePx)
        {
            AppendDebugLog($"EnsureProjectionFrameMatchesNeutral recovered residual={recoveredResidual:F2}px");
            return true;
        }

        Debug.LogWarning(
            $"[FacePatch] 投影フレームが neutral.png と一致しないため、投影キャッシュのベイクを見送りました persisted={currentResidual:F1}px computed={candidateResidual:F1}px storage={_storageDirectory}");
        return false;
    }

    /// <summary>
    /// Returns the residual in pixels between neutral and a probe rendered with the original
    /// projection texture, or NaN when cancelled, when the probe is blank or when alignment fails.
    /// The neutral texture is not destroyed here.
    /// </summary>
    private async UniTask<float> MeasureProjectionFrameResidualAsync(Texture2D neutral, CancellationToken ct)
    {
        // Waiting for the end of the frame lets a pose applied just before this call take effect
        // before rendering. Cancellation gives NaN instead of an exception.
        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
        {
            return float.NaN;
        }

        var frameProbe = RenderUnmodifiedProjectionFrameProbe();
        if (frameProbe == null)
        {
            return float.NaN;
        }

        try
        {
            // The refined alignment gives an offset and a scale, and the final residual is derived
            // from these alone.
            if (!TryMeasureAlignment(
                neutral,
                frameProbe,
                refine: true,
                out var offsetX,
                out var offsetY,
                out var scale,
                out _,
                out _))
            {
                return float.NaN;
            }

            return MeasureFrameResidualPixels(offsetX, offsetY, scale);
        }
        finally
        {
            // The probe is owned by this method, so it is destroyed whether or not measurement
            // succeeded.
            Destroy(frameProbe);
        }
    }

    /// <summary>
    /// Poses an orthographic camera in front of the patch frame, looking back along the face normal
    /// with the frame's up as image up. Image x then runs along Cross(up, -normal), as
    /// CreateExpressionImageRegion and TryApplyMeasuredFrameCorrection assume, and the half extent
    /// is max(patchSize) * 0.62, the value CaptureViewWorldSizeFor doubles.
    /// </summary>
    private void ConfigureCaptureCamera(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        // center, forward and up describe the patch frame in world space.
        GetPatchFrameWorldBasis(out Vector3 center, out Vector3 forward, out Vector3 up);
        // When facingFlipped is set, the camera is placed on the opposite side of the frame.
        Vector3 faceNormal = facingFlipped ? -forward : forward;
        float orthoSize = GetCaptureViewWorldSize() * 0.5f;
        // The camera stands well clear of the face front and sees the whole head behind it.
        float reach = Mathf.Max(Mathf.Abs(patchFrontZ) + Mathf.Abs(patchBackZ), orthoSize) * 2f;
        // For example, with patchFrontZ 0.05, patchBackZ -0.15 and orthoSize 0.1, reach is
        // max(0.2, 0.1) * 2 = 0.4. The camera then sits 0.4 in front of center with near 0.004 and
        // far 1.6.
        camera.orthographic = true;
        camera.orthographicSize = orthoSize;
        camera.aspect = 1f;
        camera.transform.SetPositionAndRotation(center + faceNormal * reach, Quaternion.LookRotation(-faceNormal, up));
        camera.nearClipPlane = reach * 0.01f;
        camera.farClipPlane = reach * 4f;
    }

    /// <summary>
    /// The built-in pipeline renders a disabled camera at once into its target texture.
    /// </summary>
    private static void RenderCaptureCamera(Camera camera)
    {
        // A null camera is skipped, so no render happens and the caller reads whatever the
        // RenderTexture already held.
        if (camera != null)
        {
            camera.Render();
        }
    }
}
