/*
 * Projects expression images onto a skinned face texture and keeps the capture frame that
 * projection uses lined up with a neutral reference image. Recovery renders a probe of the
 * unmodified frame and measures scale and pixel offset against the neutral texture. It turns these
 * into a pixel residual and applies corrections to patchSize and patchCenterLocal over a few
 * verified rounds, restoring a snapshot if the result is not clearly better. Baking first filters
 * mesh triangles by head weight or patch box and by facing, and masks the expression image to head
 * content. It then rasterizes the kept triangles through a capture-framed camera with a depth
 * test, maps each visible expression pixel to a mesh UV and splats it into a copy of the atlas.
 * Last, it pads seams outward from the written texels. The mask cache and the recovery flag are
 * the state shared between calls.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Runs one recovery pass. Cancellation is rethrown, any other exception is logged and not
    /// rethrown, and the finally block clears _needsProjectionFrameRecovery on every path inside
    /// the try. The early return above the try clears the flag itself.
    /// </summary>
    private async UniTask RecoverProjectionFrameAsync(CancellationToken ct)
    {
        if (!ManagesProjectionFrame)
        {
            // When this controller does not manage the projection frame there is nothing to
            // measure, so the request is dropped.
            _needsProjectionFrameRecovery = false;
            return;
        }

        try
        {
            // The neutral texture is the composition the frame is measured against. Without it no
            // scale or offset can be derived, and the pass ends with the frame untouched.
            Texture2D neutralReference = NeutralTexture;
            if (neutralReference == null)
            {
                AppendDebugLog("RecoverProjectionFrame skipped: neutral texture unavailable.");
                return;
            }

            // Waits for the last post-late-update point, so the probe is rendered from the pose
            // settled this frame. A false result means the token was cancelled, and nothing has
            // been changed yet.
            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
            {
                return;
            }

            // The probe is a new texture owned here. It is destroyed in the finally block below,
            // even if measuring throws.
            Texture2D probeTexture = RenderUnmodifiedProjectionFrameProbe();
            if (probeTexture == null)
            {
                // Even without a probe the current frame is persisted, tagged with the reason.
                SavePersistedProjectionFrame("recovery-probe-unavailable");
                return;
            }

            float measuredScale;
            float measuredDx;
            float measuredDy;
            try
            {
                // Refined measurement of how the probe differs from the neutral image. The scale
                // and the dx/dy pixel offsets feed both the residual and the correction.
                if (!TryMeasureAlignment(
                        neutralReference,
                        probeTexture,
                        refine: true,
                        out measuredScale,
                        out measuredDx,
                        out measuredDy,
                        out float normalizedScore,
                        out float identityScore))
                {
                    AppendDebugLog("RecoverProjectionFrame skipped: alignment measurement unavailable.");
                    SavePersistedProjectionFrame("recovery-measurement-unavailable");
                    return;
                }

                AppendDebugLog(
                    $"RecoverProjectionFrame measured scale={measuredScale:F4} dx={measuredDx:F2} dy={measuredDy:F2} score={normalizedScore:F4} identityScore={identityScore:F4}");
            }
            finally
            {
                Destroy(probeTexture);
            }

            // Worked example with captureResolution 512: scale 1.02, dx 3 and dy 4 give 0.02·256 +
            // 5 = 10.12 px.
            float residualBefore = MeasureFrameResidualPixels(measuredScale, measuredDx, measuredDy);
            // A residual of 3 px or less counts as already aligned. The frame is saved unchanged
            // and no correction is tried.
            if (residualBefore <= 3f)
            {
                AppendDebugLog($"RecoverProjectionFrame frame already matches neutral residual={residualBefore:F2}px");
                SavePersistedProjectionFrame("recovery-frame-matched");
                return;
            }

            // Snapshot of the frame before any correction. Every revert path restores it and then
            // refreshes the pose.
            ProjectionFrameData frameSnapshot = BuildProjectionFrameData();
            // Starts at infinity, so a pass in which no attempt produces a measurement can never
            // be accepted.
            float residualAfter = float.PositiveInfinity;
            float correctedScale = measuredScale;
            float correctedDx = measuredDx;
            float correctedDy = measuredDy;
            float previousResidual = residualBefore;
            const int recoveryAttempts = 3;
            // At most three rounds. Later rounds apply the measurement taken on the already
            // corrected frame, so the corrections build on each other.
            for (int attempt = 0; attempt < recoveryAttempts; attempt++)
            {
                if (!TryApplyMeasuredFrameCorrection(correctedScale, correctedDx, correctedDy))
                {
                    break;
                }

                // The pose is refreshed and one frame is awaited before the verify probe, so the
                // probe shows the corrected patch.
                RefreshPatchPose();
                if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
                {
                    // A cancel in the middle of a round restores the snapshot before returning, so
                    // a partial correction is not left in place.
                    ApplyProjectionFrameData(frameSnapshot);
                    RefreshPatchPose();
                    return;
                }

                // Reset each round, so a failed verify measurement is treated as no improvement
                // and ends the loop at the check below.
                residualAfter = float.PositiveInfinity;
                Texture2D verifyProbe = RenderUnmodifiedProjectionFrameProbe();
                if (verifyProbe == null)
                {
                    // With no verify probe the loop ends. residualAfter is still infinite, so the
                    // pass is reverted.
                    break;
                }

                try
                {
                    // The out arguments overwrite correctedScale, correctedDx and correctedDy, and
                    // these become the input of the next round's correction.
                    if (TryMeasureAlignment(
                            neutralReference,
                            verifyProbe,
                            refine: true,
                            out correctedScale,
                            out correctedDx,
                            out correctedDy,
                            out _,
                            out _))
                    {
                        residualAfter = MeasureFrameResidualPixels(correctedScale, correctedDx, correctedDy);
                        AppendDebugLog(
                            $"RecoverProjectionFrame verify attempt={attempt + 1} scale={correctedScale:F4} dx={correctedDx:F2} dy={correctedDy:F2}");
                    }
                }
                finally
                {
                    Destroy(verifyProbe);
                }

                // Stops once the frame is within tolerance, or when a round did not lower the
                // residual. An equal residual also stops it.
                if (residualAfter <= ProjectionFrameMatchTolerancePx || residualAfter >= previousResidual)
                {
                    break;
                }

                previousResidual = residualAfter;
            }
            // Both conditions must hold. Example: 10 px before and 4 px after passes the halving
            // test (4 < 5), but is accepted only if ProjectionFrameMatchTolerancePx is at least 4.
            bool accepted = residualAfter <= ProjectionFrameMatchTolerancePx
                            && residualAfter < residualBefore * 0.5f;

            AppendDebugLog(
                $"RecoverProjectionFrame residualBefore={residualBefore:F2}px residualAfter={residualAfter:F2}px accepted={accepted}");
            if (!accepted)
            {
                ApplyProjectionFrameData(frameSnapshot);
                RefreshPatchPose();
                AppendDebugLog("RecoverProjectionFrame reverted: correction did not reduce the mismatch.");
                SavePersistedProjectionFrame("recovery-reverted");
                return;
            }

            // Projected textures baked with the old frame are thrown away. Then the new frame is
            // persisted and the capture cache signature is written.
            DiscardProjectedTextureCaches("projection-frame-recovered");
            SavePersistedProjectionFrame("projection-frame-recovered");
            WriteCaptureCacheSignature();
            // The scale and offsets logged here are the first measurement, while the residuals
            // show the before and after values.
            Debug.Log(
                $"[FacePatch] neutral.png の構図に合わせて投影フレームを復元しました scale={measuredScale:F4} dx={measuredDx:F1} dy={measuredDy:F1} residual={residualBefore:F1}px→{residualAfter:F1}px storage={_storageDirectory}");
            // The message goes through RM_Loc.T and is sent to the status sink, if one is set.
            _statusSink?.Invoke(RM_Loc.T("表情の貼り付け基準を補正しました。投影キャッシュを作り直します。"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes up to the caller. The finally block still clears the flag.
            throw;
        }
        catch (Exception ex)
        {
            AppendDebugLog("RecoverProjectionFrame failed error=" + ex.Message);
        }
        finally
        {
            _needsProjectionFrameRecovery = false;
        }
    }

    /// <summary>
    /// Turns a measured scale and a pixel offset into a new patchSize and patchCenterLocal.
    /// Example: patchSize (0.2, 0.25) gives baseOrtho 0.155, and scale 1.1 gives 0.1409. With
    /// captureResolution 512 the center is 255.5, so dx 10 moves the patch about 0.0055 world units
    /// along -right. Nothing is changed unless every check passes.
    /// </summary>
    private bool TryApplyMeasuredFrameCorrection(float scale, float dx, float dy)
    {
        if (patchRoot == null || modelRoot == null)
        {
            return false;
        }
        // Scale is a divisor below, so values at or under 0.0001 and any non-finite input are
        // rejected.
        if (!float.IsFinite(scale) || scale <= 0.0001f || !float.IsFinite(dx) || !float.IsFinite(dy))
        {
            return false;
        }

        // Pixel offsets are measured from the image center. Dividing by this half-span and
        // multiplying by the ortho size converts pixels to world units.
        float center = (captureResolution - 1) * 0.5f;
        if (center <= 0f)
        {
            return false;
        }

        // Uses the same 0.62 factor as CaptureViewWorldSizeFor, which is twice this value, so the
        // correction matches the capture framing.
        float baseOrtho = Mathf.Max(patchSize.x, patchSize.y) * 0.62f;
        if (baseOrtho <= 0f)
        {
            return false;
        }

        float correctedOrtho = baseOrtho / scale;
        Vector3 correctedUp = patchRoot.up;
        // Right axis from up and the reversed forward. It collapses to zero if the two are
        // parallel, and then the correction is refused.
        Vector3 correctedRight = Vector3.Cross(correctedUp, -patchRoot.forward).normalized;
        if (correctedRight.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        // Both terms are negated, so the patch center moves against the measured offset.
        Vector3 worldDeltaDesired =
            -correctedRight * (dx * correctedOrtho / center)
            + -correctedUp * (dy * correctedOrtho / center);
        Vector3 localDelta;
        // In the bind-pose frame, patchCenterLocal lives in the head-bone-times-mesh space.
        // Otherwise it lives in modelRoot space. MultiplyVector and InverseTransformVector convert
        // only a direction, with no translation.
        if (_bindPoseFrameActive && headBone != null)
        {
            Matrix4x4 worldToHead = (headBone.localToWorldMatrix * _meshToHeadLocal).inverse;
            localDelta = worldToHead.MultiplyVector(worldDeltaDesired);
        }
        else
        {
            localDelta = modelRoot.InverseTransformVector(worldDeltaDesired);
        }
        if (!float.IsFinite(localDelta.x) || !float.IsFinite(localDelta.y) || !float.IsFinite(localDelta.z))
        {
            return false;
        }

        // The patch size is divided by the same scale as the ortho size, so the framing and the
        // patch stay in proportion.
        Vector2 correctedPatchSize = patchSize / scale;
        if (correctedPatchSize.x <= 0f || correctedPatchSize.y <= 0f)
        {
            return false;
        }

        // The two fields are written together only after all checks have passed.
        patchSize = correctedPatchSize;
        patchCenterLocal += localDelta;
        AppendDebugLog(
            $"TryApplyMeasuredFrameCorrection scale={scale:F4} dx={dx:F2} dy={dy:F2} ortho={baseOrtho:F5}->{correctedOrtho:F5} deltaLocal={FormatVector(localDelta)} size={FormatVector2(patchSize)} center={FormatVector(patchCenterLocal)}");
        return true;
    }

    /// <summary>
    /// Pixel mismatch for a measurement: the scale error is multiplied by half the resolution,
    /// which is the shift at the frame edge, and the length of the translation is added. Non-finite
    /// input gives infinity, which never passes acceptance.
    /// </summary>
    private float MeasureFrameResidualPixels(float scale, float dx, float dy)
    {
        if (!float.IsFinite(scale) || !float.IsFinite(dx) || !float.IsFinite(dy))
        {
            return float.PositiveInfinity;
        }

        float scaleResidual = Mathf.Abs(scale - 1.0f) * (captureResolution * 0.5f);
        float translationResidual = Mathf.Sqrt(dx * dx + dy * dy);
        return scaleResidual + translationResidual;
    }

    /// <summary>
    /// Returns a new texture, owned by the caller, with the expression painted onto a copy of the
    /// original atlas, or null after logging a reason. Every failure path after the clone destroys
    /// the result and the helper camera.
    /// </summary>
    private Texture2D BakeExpressionToProjectionTexture(string expressionKey, Texture2D expressionTexture)
    {
        if (expressionTexture == null || sourceRenderer == null || _originalProjectionTextureReadable == null)
        {
            LogBakeProjectionFailure(
                expressionKey,
                $"missing expression/source/base texture expression={expressionTexture != null} sourceRenderer={sourceRenderer != null} baseTexture={_originalProjectionTextureReadable != null}");
            return null;
        }

        // Works on a clone, so the original readable texture stays intact as the base for later
        // bakes.
        Texture2D result = CloneReadableTexture(_originalProjectionTextureReadable);
        if (result == null)
        {
            LogBakeProjectionFailure(expressionKey, "base texture clone unavailable.");
            return null;
        }

        // In the bind-pose frame, or when there is no neutral snapshot, the current pose is baked
        // into a temporary mesh that the using scope releases. Otherwise the stored neutral mesh
        // is used.
        bool forceProjectionFrame = _bindPoseFrameActive || _neutralBakedMesh == null;
        using RM_TempBakedMeshScope bakedScope = forceProjectionFrame
            ? new RM_TempBakedMeshScope(sourceRenderer)
            : default;

        Mesh mesh = forceProjectionFrame ? bakedScope.Mesh : _neutralBakedMesh;
        if (mesh == null || mesh.vertexCount == 0)
        {
            Destroy(result);
            LogBakeProjectionFailure(expressionKey, "baked mesh unavailable.");
            return null;
        }

        // The camera is disabled and only used for WorldToViewportPoint, after
        // ConfigureCaptureCamera gives it the capture framing.
        var cameraObject = new GameObject("RuntimeFaceProjectionCamera");
        var probeCamera = cameraObject.AddComponent<Camera>();
        probeCamera.enabled = false;
        ConfigureCaptureCamera(probeCamera);

        Mesh sourceMesh = sourceRenderer.sharedMesh;
        if (!CanReadMeshProjectionData(sourceMesh))
        {
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(
                expressionKey,
                $"shared mesh is not readable mesh={(sourceMesh != null ? sourceMesh.name : "<null>")}");
            return null;
        }

        // Triangles of the projection material's submesh when it can be read, otherwise every
        // triangle of the mesh.
        int[] triangles = GetProjectionTriangles(sourceMesh);
        BoneWeight[] boneWeights = sourceMesh != null ? sourceMesh.boneWeights : null;
        // The head bone's slot in the renderer's bone list is used for the weight filter. A
        // missing bone gives -1 and the bake fails.
        int headBoneIndex = sourceRenderer != null && headBone != null
            ? Array.IndexOf(sourceRenderer.bones, headBone)
            : -1;

        if (headBoneIndex < 0)
        {
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(expressionKey, $"head bone index not found in renderer bones. head={(headBone != null ? headBone.name : "<null>")}");
            return null;
        }

        bool[] allowedTriangles = BuildAllowedProjectionTriangles(
            mesh,
            triangles,
            boneWeights,
            headBoneIndex);
        if (allowedTriangles == null)
        {
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(expressionKey, "allowed triangle filter unavailable.");
            return null;
        }

        // basePixels is changed in place by the splat and padding steps, and written back into
        // result further down.
        Color32[] basePixels = result.GetPixels32();
        Color32[] exprPixels = expressionTexture.GetPixels32();
        if (basePixels == null || exprPixels == null || exprPixels.Length == 0)
        {
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(expressionKey, "texture pixels unavailable.");
            return null;
        }

        int exprWidth = expressionTexture.width;
        int exprHeight = expressionTexture.height;
        // Content is pixels above the alpha threshold that are not near-white. The mask is then
        // cut down to the head region.
        bool[] sourceSelected = BuildSourceContentMask(exprPixels, exprWidth, exprHeight);
        sourceSelected = RestrictSourceSelectionToHead(sourceSelected, exprWidth, exprHeight);

        // Copy of the selection that also collects the bounding box and pixel count for the log.
        // It also guards against a selection whose length does not match.
        bool[] sourceProjectionMask = new bool[exprWidth * exprHeight];
        int selectedMinX = exprWidth;
        int selectedMinY = exprHeight;
        int selectedMaxX = -1;
        int selectedMaxY = -1;
        int selectedPixelCount = 0;

        for (int y = 0; y < exprHeight; y++)
        {
            for (int x = 0; x < exprWidth; x++)
            {
                int index = y * exprWidth + x;
                bool isSelected = sourceSelected != null && index >= 0 && index < sourceSelected.Length && sourceSelected[index];
                if (!isSelected)
                {
                    continue;
                }

                sourceProjectionMask[index] = true;
                selectedPixelCount++;
                selectedMinX = Mathf.Min(selectedMinX, x);
                selectedMinY = Mathf.Min(selectedMinY, y);
                selectedMaxX = Mathf.Max(selectedMaxX, x);
                selectedMaxY = Mathf.Max(selectedMaxY, y);
            }
        }

        // With nothing selected, the max bounds stay at -1, which triggers this failure.
        if (selectedMaxX < selectedMinX || selectedMaxY < selectedMinY)
        {
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(expressionKey, "no source content selected.");
            return null;
        }

        // outputSelected marks texels actually written. targetCandidateSelected marks every texel
        // the visible surface maps to. Padding uses the second to avoid overwriting texels that
        // were skipped on purpose.
        bool[] outputSelected = new bool[result.width * result.height];
        bool[] targetCandidateSelected = new bool[result.width * result.height];
        int projectedPixels = RasterizeProjectionTrianglesToTexture(
            expressionKey,
            probeCamera,
            mesh,
            sourceMesh != null ? sourceMesh.uv : null,
            triangles,
            allowedTriangles,
            exprPixels,
            exprWidth,
            exprHeight,
            sourceProjectionMask,
            basePixels,
            result.width,
            result.height,
            outputSelected,
            targetCandidateSelected);

        int allowedTriangleCount;
        if (allowedTriangles != null)
        {
            // Number of triangles that passed the filter, for the log only.
            allowedTriangleCount = allowedTriangles.Count(value => value);
        }
        else
        {
            allowedTriangleCount = triangles != null ? triangles.Length / 3 : 0;
        }

        AppendDebugLog(
            $"BakeExpressionToProjectionTexture key={expressionKey} sourceProjectionPixels={selectedPixelCount} projectedPixels={projectedPixels} bbox=({selectedMinX},{selectedMinY})-({selectedMaxX},{selectedMaxY}) baseSize={result.width}x{result.height} exprSize={exprWidth}x{exprHeight} allowedTriangles={allowedTriangleCount} faceMask={limitProjectionToFaceMask} maskCenter={FormatVector2(projectionFaceMaskCenter)} maskRadius={FormatVector2(projectionFaceMaskRadius)} headWeightThreshold={projectionTriangleHeadWeightThreshold:F2} maxHits={projectionMaxSurfaceHits} depthWindow={projectionSurfaceDepthWindow:F3} neutralMeshSnapshot={_neutralBakedMesh != null}");


        // When nothing landed, the debug images are still saved so the masks can be inspected, and
        // the bake fails.
        if (projectedPixels <= 0)
        {
            SaveProjectionDebugImages(
                expressionKey,
                expressionTexture,
                sourceProjectionMask,
                sourceSelected,
                _originalProjectionTextureReadable,
                outputSelected,
                targetCandidateSelected);
            Destroy(result);
            Destroy(cameraObject);
            LogBakeProjectionFailure(
                expressionKey,
                $"no pixels were projected onto the target texture. projectedPixels=0 allowedTriangles={allowedTriangleCount}");
            return null;
        }

        // Texels belonging to rejected triangles, so seam padding cannot bleed the expression into
        // them.
        bool[] nonAllowedTriangleUvMask = GetOrBuildNonAllowedTriangleUvMask(
            sourceMesh,
            triangles,
            allowedTriangles,
            result.width,
            result.height);
        int paddedPixels = PadProjectedTextureSeams(
            basePixels,
            result.width,
            result.height,
            outputSelected,
            targetCandidateSelected,
            nonAllowedTriangleUvMask);
        if (paddedPixels > 0)
        {
            AppendDebugLog($"BakeExpressionToProjectionTexture seam padding key={expressionKey} paddedPixels={paddedPixels} radius={projectionSeamPaddingRadius}");
        }

        result.SetPixels32(basePixels);
        // The texture is kept readable, so it can later be read back with GetPixels.
        result.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        ConfigureProjectedRuntimeTexture(result);

        SaveProjectionDebugImages(
            expressionKey,
            expressionTexture,
            sourceProjectionMask,
            sourceSelected,
            _originalProjectionTextureReadable,
            outputSelected,
            targetCandidateSelected);
        Destroy(cameraObject);
        return result;
    }

    /// <summary>
    /// The reason goes to the debug log file, with a blank reason shown as &lt;unknown&gt;, and as
    /// a warning to the console together with the key and the log path.
    /// </summary>
    private void LogBakeProjectionFailure(string expressionKey, string reason)
    {
        string message = "BakeExpressionToProjectionTexture failed: " + (string.IsNullOrWhiteSpace(reason) ? "<unknown>" : reason);
        AppendDebugLog(message);
        Debug.LogWarning("[FacePatch] BakeExpressionToProjectionTexture failed key=" + expressionKey + ": " + reason + " debugLog=" + _debugLogPath);
    }

    /// <summary>
    /// One flag per triangle, default false. A triangle is kept when it passes the region test for
    /// the current mode and its normal faces along the projection axis. Triangles with out-of-range
    /// indices stay false.
    /// </summary>
    private bool[] BuildAllowedProjectionTriangles(
        Mesh bakedMesh,
        int[] triangles,
        BoneWeight[] boneWeights,
        int headBoneIndex)
    {
        if (bakedMesh == null || triangles == null || triangles.Length < 3 || sourceRenderer == null)
        {
            return null;
        }

        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return null;
        }

        Vector3[] normals = bakedMesh.normals;
        bool[] allowed = new bool[triangles.Length / 3];

        // Only the projection axis of the patch frame basis is needed for the facing test.
        GetPatchFrameWorldBasis(out _, out Vector3 projectionAxis, out _);

        for (int i = 0; i < allowed.Length; i++)
        {
            int a = i * 3;
            int idx0 = triangles[a];
            int idx1 = triangles[a + 1];
            int idx2 = triangles[a + 2];

            if (idx0 < 0 || idx1 < 0 || idx2 < 0 || idx0 >= vertices.Length || idx1 >= vertices.Length || idx2 >= vertices.Length)
            {
                continue;
            }

            Vector3 world0 = sourceRenderer.transform.TransformPoint(vertices[idx0]);
            Vector3 world1 = sourceRenderer.transform.TransformPoint(vertices[idx1]);
            Vector3 world2 = sourceRenderer.transform.TransformPoint(vertices[idx2]);

            // When bones can't be trusted, the triangle center is tested in patch-local space
            // instead: within ±0.65 of the patch size in x and y, and within a symmetric depth
            // window.
            if (_bustMode || _headWeightsUnreliable)
            {
                Vector3 triangleCenter = GetPatchLocalCoordinates((world0 + world1 + world2) / 3f);

                float halfWidth = patchSize.x * 0.65f;
                float halfHeight = patchSize.y * 0.65f;
                // Depth half-range is the larger of patchSize.y times LegacyHeadFrameMinSizeRatio
                // and 1.5 times the larger of patchFrontZ and patchBackZ.
                float widthScaledDepth = Mathf.Max(patchSize.y * LegacyHeadFrameMinSizeRatio,
                    Mathf.Max(patchFrontZ, patchBackZ) * 1.5f);
                bool inDepthRange = triangleCenter.z >= -widthScaledDepth && triangleCenter.z <= widthScaledDepth;

                if (Mathf.Abs(triangleCenter.x) > halfWidth || Mathf.Abs(triangleCenter.y) > halfHeight)
                {
                    continue;
                }
                if (!inDepthRange)
                {
                    continue;
                }
            }
            else if (boneWeights != null
                     && boneWeights.Length == vertices.Length
                     && headBoneIndex >= 0)
            {
                // The mean head weight of the three vertices must reach the threshold. Example:
                // weights 1, 0.5 and 0 average 0.5, which a threshold of 0.6 rejects. If the
                // weights are missing or their count differs, only the facing test applies.
                float headWeight0 = GetWeightForBone(boneWeights[idx0], headBoneIndex);
                float headWeight1 = GetWeightForBone(boneWeights[idx1], headBoneIndex);
                float headWeight2 = GetWeightForBone(boneWeights[idx2], headBoneIndex);

                if ((headWeight0 + headWeight1 + headWeight2) / 3f < projectionTriangleHeadWeightThreshold)
                {
                    continue;
                }
            }

            Vector3 normal;
            if (normals != null && normals.Length == vertices.Length)
            {
                // Vertex normals are summed in world space and then normalized. Without usable
                // normals the face normal from the winding order is used.
                normal = sourceRenderer.transform.TransformDirection(normals[idx0])
                         + sourceRenderer.transform.TransformDirection(normals[idx1])
                         + sourceRenderer.transform.TransformDirection(normals[idx2]);
                normal = normal.normalized;
            }
            else
            {
                normal = Vector3.Cross(world1 - world0, world2 - world0).normalized;
            }

            // facingFlipped reverses the reference axis. Example: a threshold of 0.2 keeps normals
            // within about 78° of the axis.
            float facingDot = Vector3.Dot(normal, facingFlipped ? -projectionAxis : projectionAxis);
            bool pointsOutward = facingDot >= projectionFaceNormalDotThreshold;
            allowed[i] = pointsOutward;
        }

        return allowed;
    }

    /// <summary>
    /// Null for a null or unreadable mesh. An in-range material index selects its submesh, and if
    /// reading it throws, the whole triangle list is used.
    /// </summary>
    private int[] GetProjectionTriangles(Mesh sharedMesh)
    {
        if (sharedMesh == null)
        {
            return null;
        }

        if (!sharedMesh.isReadable)
        {
            AppendDebugLog("GetProjectionTriangles skipped: mesh is not readable mesh=" + sharedMesh.name);
            return null;
        }

        if (_projectionMaterialIndex >= 0
            && _projectionMaterialIndex < sharedMesh.subMeshCount)
        {
            try
            {
                return sharedMesh.GetTriangles(_projectionMaterialIndex);
            }
            catch (Exception ex)
            {
                AppendDebugLog($"GetProjectionTriangles fallback materialIndex={_projectionMaterialIndex} error={ex.Message}");
                // サブメッシュ読み取り不能時は顔投射は全三角形判定にフォールバックする。
            }
        }

        return sharedMesh.triangles;
    }

    private bool CanBakeProjectionFromCurrentMesh()
    {
        return CanReadMeshProjectionData(sourceRenderer != null ? sourceRenderer.sharedMesh : null);
    }

    /// <summary>
    /// Projection reads vertices, UVs and triangles on the CPU, so the mesh must be readable.
    /// </summary>
    private bool CanReadMeshProjectionData(Mesh sharedMesh)
    {
        return sharedMesh != null && sharedMesh.isReadable;
    }

    /// <summary>
    /// Builds a depth buffer in the expression image's pixel grid. Each kept triangle is projected
    /// through the probe camera, and the nearest surface per pixel stores its interpolated mesh UV.
    /// Then the candidate texels are marked and each selected expression pixel is splatted at its
    /// UV. Returns the number of texel writes, so overlapping discs count more than once.
    /// </summary>
    private int RasterizeProjectionTrianglesToTexture(
        string expressionKey,
        Camera probeCamera,
        Mesh bakedMesh,
        Vector2[] uvs,
        int[] triangles,
        bool[] allowedTriangles,
        Color32[] exprPixels,
        int exprWidth,
        int exprHeight,
        bool[] sourceSelected,
        Color32[] basePixels,
        int baseWidth,
        int baseHeight,
        bool[] targetSelected,
        bool[] targetCandidateSelected)
    {
        // The UVs come from the shared mesh, so they must have one entry per baked-mesh vertex for
        // the indices to line up.
        if (probeCamera == null || bakedMesh == null || sourceRenderer == null || triangles == null || triangles.Length < 3 || uvs == null || uvs.Length != bakedMesh.vertexCount)
        {
            AppendDebugLog("RasterizeProjectionTrianglesToTexture skipped: invalid camera/mesh/uv data.");
            return 0;
        }

        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return 0;
        }

        int triCount = triangles.Length / 3;
        int pixelCount = exprWidth * exprHeight;
        // Depths start at infinity. hasData records which pixels any triangle covered.
        float[] depths = new float[pixelCount];
        Vector2[] mappedUvs = new Vector2[pixelCount];
        bool[] hasData = new bool[pixelCount];

        for (int i = 0; i < depths.Length; i++)
        {
            depths[i] = float.PositiveInfinity;
        }

        for (int t = 0; t < triCount; t++)
        {
            if (allowedTriangles != null && (t >= allowedTriangles.Length || !allowedTriangles[t]))
            {
                continue;
            }

            int triBase = t * 3;
            int i0 = triangles[triBase];
            int i1 = triangles[triBase + 1];
            int i2 = triangles[triBase + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length)
            {
                continue;
            }

            if (i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
            {
                continue;
            }

            Vector2 meshUv0 = uvs[i0];
            Vector2 meshUv1 = uvs[i1];
            Vector2 meshUv2 = uvs[i2];

            Vector3 world0 = sourceRenderer.transform.TransformPoint(vertices[i0]);
            Vector3 world1 = sourceRenderer.transform.TransformPoint(vertices[i1]);
            Vector3 world2 = sourceRenderer.transform.TransformPoint(vertices[i2]);

            Vector3 viewport0 = probeCamera.WorldToViewportPoint(world0);
            Vector3 viewport1 = probeCamera.WorldToViewportPoint(world1);
            Vector3 viewport2 = probeCamera.WorldToViewportPoint(world2);

            // A triangle with any vertex at or behind the camera plane is skipped whole.
            if (viewport0.z <= 0f || viewport1.z <= 0f || viewport2.z <= 0f)
            {
                continue;
            }

            // Viewport 0..1 is scaled to 0..size-1. Example: x 0.5 on a 512-wide image is 255.5.
            var p0 = new Vector2(viewport0.x * (exprWidth - 1), viewport0.y * (exprHeight - 1));
            var p1 = new Vector2(viewport1.x * (exprWidth - 1), viewport1.y * (exprHeight - 1));
            var p2 = new Vector2(viewport2.x * (exprWidth - 1), viewport2.y * (exprHeight - 1));

            // Twice the signed screen area. Triangles seen edge-on, or smaller than this, are
            // skipped.
            float doubleArea = (p1.x - p0.x) * (p2.y - p0.y) - (p1.y - p0.y) * (p2.x - p0.x);
            if (Mathf.Abs(doubleArea) <= 0.0001f)
            {
                continue;
            }

            // The bounding box is clamped to the image. Off-screen parts clamp to the border, and
            // the barycentric test below then rejects them.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))), 0, exprWidth - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))), 0, exprWidth - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))), 0, exprHeight - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))), 0, exprHeight - 1);
            if (maxX < minX || maxY < minY)
            {
                continue;
            }

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Samples at pixel centers.
                    if (!TryComputeBarycentric(new Vector2(x + 0.5f, y + 0.5f), p0, p1, p2, out Vector3 barycentric))
                    {
                        continue;
                    }

                    // Allows a small negative weight, so pixels on shared edges are covered by at
                    // least one triangle.
                    if (barycentric.x < -0.0001f || barycentric.y < -0.0001f || barycentric.z < -0.0001f)
                    {
                        continue;
                    }

                    // Viewport z is interpolated linearly in screen space with the same weights.
                    float depth = viewport0.z * barycentric.x + viewport1.z * barycentric.y + viewport2.z * barycentric.z;
                    if (depth <= 0f)
                    {
                        continue;
                    }

                    int pixelIndex = y * exprWidth + x;
                    if (pixelIndex < 0 || pixelIndex >= pixelCount)
                    {
                        continue;
                    }

                    // Nearer surfaces win. A depth within 0.0001 of the stored one keeps the
                    // earlier triangle.
                    if (hasData[pixelIndex] && depth >= depths[pixelIndex] - 0.0001f)
                    {
                        continue;
                    }

                    hasData[pixelIndex] = true;
                    depths[pixelIndex] = depth;
                    mappedUvs[pixelIndex] = meshUv0 * barycentric.x + meshUv1 * barycentric.y + meshUv2 * barycentric.z;
                }
            }
        }

        // Marks every texel the visible surface reaches, whether or not its expression pixel gets
        // projected.
        if (targetCandidateSelected != null)
        {
            for (int i = 0; i < pixelCount; i++)
            {
                if (hasData[i])
                {
                    MarkProjectedTarget(targetCandidateSelected, baseWidth, baseHeight, mappedUvs[i]);
                }
            }
        }

        int writtenPixels = 0;
        for (int i = 0; i < pixelCount; i++)
        {
            if (!hasData[i])
            {
                continue;
            }

            // Only pixels in the head-restricted source mask that also pass the alpha and white
            // tests are written.
            if (sourceSelected == null || i >= sourceSelected.Length || !sourceSelected[i])
            {
                continue;
            }

            Color32 pixel = exprPixels[i];
            if (!ShouldProjectPixel(expressionKey, pixel))
            {
                continue;
            }

            Vector2 uv = mappedUvs[i];
            writtenPixels += SplatProjectedPixel(basePixels, baseWidth, baseHeight, targetSelected, uv, pixel);
        }

        return writtenPixels;
    }

    /// <summary>
    /// Same content rule as the source mask: alpha above projectionAlphaThreshold·255 and not
    /// near-white.
    /// </summary>
    private bool ShouldProjectPixel(string expressionKey, Color32 expressionPixel)
    {
        if (expressionPixel.a <= projectionAlphaThreshold * 255f)
        {
            return false;
        }

        if (IsNearlyWhiteBackground(expressionPixel))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Rounds to the nearest texel after the material's UV transform, the same rule as the splat
    /// center.
    /// </summary>
    private void MarkProjectedTarget(bool[] targetSelected, int width, int height, Vector2 uv)
    {
        if (targetSelected == null || width <= 0 || height <= 0)
        {
            return;
        }

        Vector2 transformedUv = TransformProjectionUv(uv);
        int x = Mathf.Clamp(Mathf.RoundToInt(transformedUv.x * (width - 1)), 0, width - 1);
        int y = Mathf.Clamp(Mathf.RoundToInt(transformedUv.y * (height - 1)), 0, height - 1);
        int index = y * width + x;
        if (index >= 0 && index < targetSelected.Length)
        {
            targetSelected[index] = true;
        }
    }

    private bool[] BuildSourceContentMask(Color32[] pixels, int width, int height)
    {
        return BuildSourceContentMaskStatic(pixels, width, height, projectionAlphaThreshold * 255f);
    }

    /// <summary>
    /// Null when the pixel count does not equal width·height, or when a size is not positive.
    /// </summary>
    private static bool[] BuildSourceContentMaskStatic(
        Color32[] pixels,
        int width,
        int height,
        float alphaThreshold)
    {
        if (pixels == null || pixels.Length != width * height || width <= 0 || height <= 0)
        {
            return null;
        }

        var selected = new bool[width * height];

        for (int pixelIndex = 0; pixelIndex < pixels.Length; pixelIndex++)
        {
            Color32 pixel = pixels[pixelIndex];
            bool isContent = pixel.a > alphaThreshold && !IsNearlyWhiteBackground(pixel);
            if (!isContent)
            {
                continue;
            }

            selected[pixelIndex] = true;
        }

        return selected;
    }

    private float GetCaptureViewWorldSize()
    {
        return CaptureViewWorldSizeFor(patchSize);
    }

    /// <summary>
    /// Full width of the capture view: twice 0.62 times the larger patch side, with a floor of
    /// 0.0001. Example: a patch of (0.2, 0.25) gives 0.31.
    /// </summary>
    private static float CaptureViewWorldSizeFor(Vector2 size)
    {
        return Mathf.Max(0.0001f, Mathf.Max(size.x, size.y) * 0.62f * 2f);
    }

    /// <summary>
    /// Capture-view v of the head bone origin. It is the patch root's offset from the head along
    /// patch up, divided by the view size. Example: 0.05 with size 0.31 gives v ≈ 0.339. Values
    /// outside (-1, 2) are refused.
    /// </summary>
    private bool TryGetHeadOriginNormalizedV(out float v)
    {
        v = 0f;
        if (headBone == null || patchRoot == null || patchSize.y <= 0.0001f)
        {
            return false;
        }

        Vector3 patchUp = patchRoot.up;
        float alongAxis = Vector3.Dot(patchRoot.position - headBone.position, patchUp);
        v = 0.5f - alongAxis / GetCaptureViewWorldSize();
        return v > -1f && v < 2f;
    }

    /// <summary>
    /// Adds the stored offset from head origin to head bottom, in view-size units, to the origin's
    /// v, with the same range check.
    /// </summary>
    private bool TryGetHeadBottomNormalizedV(out float v)
    {
        v = 0f;
        if (_headBottomWorldOffsetFromHeadOrigin.HasValue == false)
        {
            return false;
        }

        if (!TryGetHeadOriginNormalizedV(out float originV))
        {
            return false;
        }

        v = originV + _headBottomWorldOffsetFromHeadOrigin.Value / GetCaptureViewWorldSize();
        return v > -1f && v < 2f;
    }

    /// <summary>
    /// Maps a mesh UV0 into the projection texture with the material's tiling and offset. With a
    /// repeating texture, UVs outside 0..1 fold back in; other wrap modes leave them to the callers'
    /// clamps.
    /// </summary>
    private Vector2 TransformProjectionUv(Vector2 meshUv)
    {
        Vector2 uv = new Vector2(
            meshUv.x * _projectionUvScale.x + _projectionUvOffset.x,
            meshUv.y * _projectionUvScale.y + _projectionUvOffset.y);
        if (_projectionWrapMode == TextureWrapMode.Repeat)
        {
            // Folds with Floor, so 1.25 becomes 0.25 and -0.25 becomes 0.75. Exactly 0 or 1 is
            // left as is.
            if (uv.x < 0f || uv.x > 1f) uv.x -= Mathf.Floor(uv.x);
            if (uv.y < 0f || uv.y > 1f) uv.y -= Mathf.Floor(uv.y);
        }
        return uv;
    }

    /// <summary>
    /// Weights of a, b and c for p. False for a degenerate triangle.
    /// </summary>
    private static bool TryComputeBarycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 barycentric)
    {
        // Twice the signed area of abc. Below 1e-8 the triangle is treated as degenerate.
        float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        if (Mathf.Abs(denominator) < 1e-8f)
        {
            barycentric = Vector3.zero;
            return false;
        }

        float weightA = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / denominator;
        float weightB = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / denominator;
        barycentric = new Vector3(weightA, weightB, 1f - weightA - weightB);
        return true;
    }

    /// <summary>
    /// Writes one expression pixel into the atlas at the texel MarkProjectedTarget picks, widened to
    /// a disc of projectionBrushRadius. The pixel is blended by its alpha unless
    /// projectionUseOpaqueReplace is set, and the atlas keeps its own alpha so cut-out edges stay.
    /// Returns the number of texels written.
    /// </summary>
    private int SplatProjectedPixel(Color32[] basePixels, int width, int height, bool[] targetSelected, Vector2 uv, Color32 pixel)
    {
        // Same center texel rule as MarkProjectedTarget.
        Vector2 transformedUv = TransformProjectionUv(uv);
        int centerX = Mathf.Clamp(Mathf.RoundToInt(transformedUv.x * (width - 1)), 0, width - 1);
        int centerY = Mathf.Clamp(Mathf.RoundToInt(transformedUv.y * (height - 1)), 0, height - 1);
        // Radius 0 writes one texel, and radius 1 writes the center plus its 4 direct neighbours,
        // because only offsets with dx²+dy² ≤ r² are kept.
        int radius = Mathf.Max(0, projectionBrushRadius);
        // Example: target red 100, pixel red 200 and alpha 0.5 give 150.
        float alpha = projectionUseOpaqueReplace ? 1f : pixel.a / 255f;
        int written = 0;
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                int x = centerX + dx;
                int y = centerY + dy;
                if (dx * dx + dy * dy > radius * radius || x < 0 || y < 0 || x >= width || y >= height)
                {
                    continue;
                }

                int index = y * width + x;
                Color32 target = basePixels[index];
                basePixels[index] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Lerp(target.r, pixel.r, alpha)),
                    (byte)Mathf.RoundToInt(Mathf.Lerp(target.g, pixel.g, alpha)),
                    (byte)Mathf.RoundToInt(Mathf.Lerp(target.b, pixel.b, alpha)),
                    target.a);
                if (targetSelected != null)
                {
                    targetSelected[index] = true;
                }
                // Counts each texel write, including texels that an earlier splat already touched.
                written++;
            }
        }
        return written;
    }

    /// <summary>
    /// Texels covered in UV space by triangles the projection rejected, at the same texel
    /// convention as MarkProjectedTarget. The mask is cached; the key folds in the allowed set,
    /// which changes with the pose and the facing filter.
    /// </summary>
    private bool[] GetOrBuildNonAllowedTriangleUvMask(Mesh sharedMesh, int[] triangles, bool[] allowedTriangles, int width, int height)
    {
        Vector2[] uvs = sharedMesh != null ? sharedMesh.uv : null;
        if (uvs == null || triangles == null || allowedTriangles == null || width <= 0 || height <= 0)
        {
            return null;
        }

        // Folds the indices of the allowed triangles into the key, so a different allowed set
        // builds a new mask.
        int allowedHash = 17;
        for (int i = 0; i < allowedTriangles.Length; i++)
        {
            if (allowedTriangles[i]) allowedHash = unchecked(allowedHash * 31 + i);
        }
        // The key also covers the mesh instance, triangle count, texture size and UV transform.
        // Only the most recent mask is kept.
        string cacheKey = $"{sharedMesh.GetInstanceID()}|{triangles.Length}|{width}x{height}|{allowedHash}|{FormatVector2(_projectionUvScale)}|{FormatVector2(_projectionUvOffset)}|{_projectionWrapMode}";
        if (_nonFaceUvMaskCache != null && string.Equals(cacheKey, _nonFaceUvMaskCacheKey, StringComparison.Ordinal))
        {
            return _nonFaceUvMaskCache;
        }

        bool[] mask = new bool[width * height];
        for (int t = 0; t < triangles.Length / 3; t++)
        {
            int i0 = triangles[t * 3];
            int i1 = triangles[t * 3 + 1];
            int i2 = triangles[t * 3 + 2];
            // Skips allowed and invalid triangles. Triangles past the end of the allowed array
            // count as rejected.
            if ((t < allowedTriangles.Length && allowedTriangles[t]) || i0 < 0 || i1 < 0 || i2 < 0 || i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
            {
                continue;
            }

            Vector2 scale = new Vector2(width - 1, height - 1);
            Vector2 a = Vector2.Scale(TransformProjectionUv(uvs[i0]), scale);
            Vector2 b = Vector2.Scale(TransformProjectionUv(uvs[i1]), scale);
            Vector2 c = Vector2.Scale(TransformProjectionUv(uvs[i2]), scale);
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, width - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, width - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, height - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, height - 1);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Samples at integer texel positions, which matches the rounding of projected
                    // UVs to texels.
                    if (TryComputeBarycentric(new Vector2(x, y), a, b, c, out Vector3 weights)
                        && weights.x >= -0.0001f && weights.y >= -0.0001f && weights.z >= -0.0001f)
                    {
                        mask[y * width + x] = true;
                    }
                }
            }
        }

        _nonFaceUvMaskCacheKey = cacheKey;
        _nonFaceUvMaskCache = mask;
        return mask;
    }

    /// <summary>
    /// Grows the written texels outward one ring at a time, up to projectionSeamPaddingRadius, each
    /// new texel taking the mean colour of its already written neighbours. This closes gaps between
    /// splats and keeps bilinear sampling at UV island edges from picking up the old face. Texels the
    /// visible surface maps to but that were left on purpose (candidates), and texels of rejected
    /// triangles, are never filled. Returns the number of padded texels.
    /// </summary>
    private int PadProjectedTextureSeams(Color32[] basePixels, int width, int height, bool[] outputSelected, bool[] targetCandidateSelected, bool[] nonAllowedUvMask)
    {
        // Returns 0 and changes nothing when the padding radius is zero or the arrays don't match
        // the texel count.
        int texelCount = width * height;
        if (projectionSeamPaddingRadius <= 0 || basePixels == null || basePixels.Length != texelCount || outputSelected == null || outputSelected.Length != texelCount)
        {
            return 0;
        }

        // Works on a copy, so the caller's outputSelected still marks only direct writes.
        bool[] filled = (bool[])outputSelected.Clone();
        bool[] queued = new bool[texelCount];
        System.Collections.Generic.List<int> frontier = new System.Collections.Generic.List<int>();
        for (int i = 0; i < texelCount; i++)
        {
            if (filled[i]) frontier.Add(i);
        }

        int padded = 0;
        // Each ring grows by one texel in 8 directions, and it stops early when a ring adds
        // nothing.
        for (int ring = 0; ring < projectionSeamPaddingRadius && frontier.Count > 0; ring++)
        {
            System.Collections.Generic.List<int> next = new System.Collections.Generic.List<int>();
            foreach (int index in frontier)
            {
                int x = index % width;
                int y = index / width;
                for (int ny = Mathf.Max(0, y - 1); ny <= Mathf.Min(height - 1, y + 1); ny++)
                {
                    for (int nx = Mathf.Max(0, x - 1); nx <= Mathf.Min(width - 1, x + 1); nx++)
                    {
                        int neighbour = ny * width + nx;
                        // queued prevents a texel from being added twice in the same ring.
                        if (filled[neighbour] || queued[neighbour]
                            || (targetCandidateSelected != null && targetCandidateSelected[neighbour])
                            || (nonAllowedUvMask != null && nonAllowedUvMask[neighbour]))
                        {
                            continue;
                        }
                        queued[neighbour] = true;
                        next.Add(neighbour);
                    }
                }
            }

            // Colours are taken from earlier rings only, so the order inside a ring does not matter.
            Color32[] ringColors = new Color32[next.Count];
            for (int n = 0; n < next.Count; n++)
            {
                int x = next[n] % width;
                int y = next[n] / width;
                // count is at least 1, because each queued texel is next to a frontier texel that
                // is already filled.
                int r = 0, g = 0, b = 0, count = 0;
                for (int ny = Mathf.Max(0, y - 1); ny <= Mathf.Min(height - 1, y + 1); ny++)
                {
                    for (int nx = Mathf.Max(0, x - 1); nx <= Mathf.Min(width - 1, x + 1); nx++)
                    {
                        int neighbour = ny * width + nx;
                        if (!filled[neighbour]) continue;
                        r += basePixels[neighbour].r;
                        g += basePixels[neighbour].g;
                        b += basePixels[neighbour].b;
                        count++;
                    }
                }
                Color32 own = basePixels[next[n]];
                // The color is the integer mean of filled neighbours. The texel keeps its own
                // alpha.
                ringColors[n] = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), own.a);
            }
            // Results are committed only after the whole ring has been computed.
            for (int n = 0; n < next.Count; n++)
            {
                basePixels[next[n]] = ringColors[n];
                filled[next[n]] = true;
            }
            padded += next.Count;
            frontier = next;
        }
        return padded;
    }

    /// <summary>
    /// Near-white pixels are the flat backdrop of generated images, not face content.
    /// </summary>
    private static bool IsNearlyWhiteBackground(Color32 pixel)
    {
        // All three channels at 245 or above.
        return pixel.r >= 245 && pixel.g >= 245 && pixel.b >= 245;
    }

    /// <summary>
    /// Keeps the head part of a content mask (rows bottom-up, as in the capture). Rows below the
    /// chin are neck and body: with a known head bottom the cut sits just under it, otherwise the
    /// head is the top sourceHeadVerticalFraction of the content. The lowest third of what is left
    /// narrows to sourceHeadBottomWidthFraction of its width, keeping the jaw but not what lies
    /// beside it.
    /// </summary>
    private bool[] RestrictSourceSelectionToHead(bool[] selected, int width, int height)
    {
        // With no content bounds the mask is returned unchanged.
        if (selected == null || !TryGetMaskBounds(selected, width, height, out Rect content))
        {
            return selected;
        }

        // Default cut. Example: content rows 100..400 with a fraction of 0.6 gives 220, and rows
        // from 220 up are kept.
        float bottomRow = content.yMax - content.height * sourceHeadVerticalFraction;
        if (!_bustMode && TryGetHeadBottomNormalizedV(out float headBottomV))
        {
            // A known head bottom sets the cut 0.02 v below it. Example: v 0.3 with height 512
            // gives 143.36, so rows from 143 are kept.
            bottomRow = (headBottomV - 0.02f) * height;
        }

        bool[] restricted = new bool[selected.Length];
        // Rows run bottom-up, so keeping rows at and above the cut keeps the upper part.
        for (int y = Mathf.Max(0, Mathf.CeilToInt(bottomRow - 0.5f)); y < height; y++)
        {
            Array.Copy(selected, y * width, restricted, y * width, width);
        }
        if (!TryGetMaskBounds(restricted, width, height, out Rect head))
        {
            return restricted;
        }

        // The taper covers the lowest third of the kept head.
        float taperTop = head.yMin + head.height / 3f;
        for (int y = (int)head.yMin; y < Mathf.CeilToInt(taperTop); y++)
        {
            // Half-width grows linearly from sourceHeadBottomWidthFraction of the head width at
            // the bottom row to the full width at taperTop.
            float halfWidth = head.width * 0.5f * Mathf.Lerp(sourceHeadBottomWidthFraction, 1f, (y + 0.5f - head.yMin) / (taperTop - head.yMin));
            for (int x = 0; x < width; x++)
            {
                // Columns farther than the half-width from the head's center column are cleared.
                if (Mathf.Abs(x + 0.5f - head.center.x) > halfWidth)
                {
                    restricted[y * width + x] = false;
                }
            }
        }
        return restricted;
    }
}
