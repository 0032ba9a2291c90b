/*
 * Derives the face patch pose that later code reads from the controller's patch fields: center,
 * forward and up axes, front and back depth, and 2D size. It offers several sources: head-weighted
 * bind-pose vertices of the source mesh, the face markers with posed head bounds, posed head
 * bounds in the model root's basis, and the renderer's bounds. The vertex-based paths reduce
 * candidate vertices to percentile or min/max extents along an orthonormal right/up/forward basis,
 * then turn those extents into a center, a size and depth margins. ResolveLegacyHeadFrame compares
 * an existing frame with the geometry frame and either keeps it or quarantines earlier captures
 * and applies the new frame. LateUpdate reapplies the pose every frame in play mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Estimates how far below the split neck floor the chin reaches, as an up coordinate relative
    /// to the head origin. A first pass finds the depth of the front surface just above the floor.
    /// A second pass collects up values of head-weighted vertices below the floor that lie near
    /// that front depth. The chin is then found by walking down from the highest collected value
    /// while consecutive gaps stay small. The result is never above the fallback percentile.
    /// </summary>
    private static float MeasureSeamNeckChinUp(Vector3[] vertices, Vector3[] normals, BoneWeight[] weights,
        bool[] captureVertices, int headIndex, Vector3 headOriginMesh, Vector3 rightMesh, Vector3 upMesh, Vector3 forwardMesh,
        float floorY, List<float> sortedUp, float centerRight, float widthRight, float loUp, float hiUp)
    {
        // The 2nd percentile of head up coordinates is the low end of the head samples. It is
        // returned whenever the measurement cannot proceed, and it also caps the final result.
        var fallback = SortedPercentile(sortedUp, 0.02f);
        // Converts the mesh-space floor height into an offset from the head origin by subtracting
        // the origin's y, so mesh Y is treated as the up axis here.
        var floorYContained = floorY - headOriginMesh.y;
        var dropRange = hiUp - floorYContained;
        // A non-positive drop range or width would turn every tolerance below into zero or a
        // negative value.
        if (dropRange <= 0f || widthRight <= 0f) return fallback;
        var hasNormals = normals != null && normals.Length == vertices.Length;
        // Filter shared by both passes: the vertex must be in the capture mask, have at least 0.18
        // weight on the head bone, and face forward when normals match the vertex count.
        bool IsCandidate(int v)
        {
            if (captureVertices != null && !captureVertices[v]) return false;
            if (GetWeightForBone(weights[v], headIndex) < 0.18f) return false;
            return !hasNormals || Vector3.Dot(normals[v], forwardMesh) >= HeadBoundsFaceNormalDot;
        }

        var frontYs = new List<float>();
        // Only the lower half of the head's up range above the floor is used to locate the front
        // surface near the jaw.
        var upSplit = (loUp + hiUp) * 0.5f;
        for (var i = 0; i < vertices.Length; i++)
        {
            if (vertices[i].y < floorY || !IsCandidate(i)) continue;
            var offset = vertices[i] - headOriginMesh;
            // Keeps a narrow central strip, within 10% of the head width either side of the center
            // line.
            if (Mathf.Abs(Vector3.Dot(offset, rightMesh) - centerRight) > widthRight * 0.1f) continue;
            if (Vector3.Dot(offset, upMesh) >= upSplit) continue;
            frontYs.Add(Vector3.Dot(offset, forwardMesh));
        }

        // Fewer than 8 front samples are too few for a stable percentile, so the fallback is used.
        if (frontYs.Count < 8) return fallback;
        frontYs.Sort();
        // The 90th percentile of forward depth serves as the front surface reference, so a few
        // protruding vertices cannot set it.
        var frontYBand = SortedPercentile(frontYs, 0.9f);
        var rearUps = new List<float>();
        for (var i = 0; i < vertices.Length; i++)
        {
            if (vertices[i].y >= floorY || !IsCandidate(i)) continue;
            var offset = vertices[i] - headOriginMesh;
            var up = Vector3.Dot(offset, upMesh);
            // Vertices below the floor are kept only within 40% of the drop range under it. For
            // example, with the floor offset at 0 and hiUp at 0.2, the limit is -0.08.
            if (up < floorYContained - dropRange * 0.4f) continue;
            if (Mathf.Abs(Vector3.Dot(offset, rightMesh) - centerRight) > widthRight * 0.1f) continue;
            // Keeps only vertices no more than a quarter of the drop range behind the front band,
            // so the back of the neck is excluded.
            if (Vector3.Dot(offset, forwardMesh) < frontYBand - dropRange * 0.25f) continue;
            rearUps.Add(up);
        }

        rearUps.Sort();
        var chinContained = floorYContained;
        // Walks from the highest value downward and stops at the first gap larger than 4.5% of the
        // drop range. With a drop range of 0.2 (tolerance 0.009) and values -0.005, -0.012, -0.03,
        // the chin settles at -0.012 because the next gap is 0.018.
        for (var i = rearUps.Count - 1; i >= 0; i--)
        {
            if (chinContained - rearUps[i] > dropRange * 0.045f) break;
            chinContained = Mathf.Min(chinContained, rearUps[i]);
        }

        // If nothing lies below the floor, rearUps is empty and the chin stays at the floor, so
        // the fallback is returned.
        if (chinContained >= floorYContained) return fallback;
        return Mathf.Min(fallback, chinContained);
    }

    /// <summary>
    /// Builds an orthonormal head basis in mesh space from a mesh-to-head matrix. The origin is the
    /// head origin mapped back into the mesh. Forward starts as mesh +Z and is flipped when the
    /// face-front marker, carried through head local space into the mesh, lies behind the origin.
    /// Up is world up made perpendicular to forward. Right is up crossed with forward. Up is then
    /// recomputed from forward and right so the three axes are exactly orthogonal.
    /// </summary>
    private void GetBindPoseHeadBasis(Matrix4x4 meshToHead, Transform head,
        out Vector3 headOriginMesh, out Vector3 forwardMesh, out Vector3 upMesh, out Vector3 rightMesh)
    {
        var headToMesh = meshToHead.inverse;
        headOriginMesh = headToMesh.MultiplyPoint3x4(Vector3.zero);
        forwardMesh = Vector3.forward;
        if (faceFrontMarker != null && head != null &&
            Vector3.Dot(headToMesh.MultiplyPoint3x4(head.InverseTransformPoint(faceFrontMarker.position)) - headOriginMesh, forwardMesh) < 0f)
            forwardMesh = -forwardMesh;
        upMesh = Vector3.ProjectOnPlane(Vector3.up, forwardMesh).normalized;
        if (upMesh.sqrMagnitude < 0.0001f) upMesh = Vector3.up;
        rightMesh = Vector3.Cross(upMesh, forwardMesh).normalized;
        upMesh = Vector3.Cross(forwardMesh, rightMesh).normalized;
    }

    /// <summary>
    /// Measures the share of upper, forward-facing capture vertices that carry at least 0.18 weight
    /// on the head bone. For example, 300 weighted vertices out of 400 samples gives 0.75. It
    /// returns false, leaving coverage at -1, when the mesh cannot be read, the head is not among
    /// the renderer's bones, the array lengths disagree, or there are too few samples.
    /// </summary>
    private bool TryMeasureHeadWeightCoverage(SkinnedMeshRenderer renderer, Transform head, out float coverage, out int samples)
    {
        coverage = -1f;
        samples = 0;
        var mesh = renderer != null ? renderer.sharedMesh : null;
        if (mesh == null || !mesh.isReadable || head == null) return false;
        var headIndex = Array.IndexOf(renderer.bones, head);
        var bindposes = mesh.bindposes;
        if (headIndex < 0 || bindposes == null || headIndex >= bindposes.Length) return false;
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var weights = mesh.boneWeights;
        // Unlike the other scans, this one requires normals, because the forward-facing test is
        // always applied.
        if (vertices.Length == 0 || normals.Length != vertices.Length || weights.Length != vertices.Length) return false;
        // The head's bindpose is the mesh-to-head matrix, so the basis is built in the mesh's
        // bind-pose space.
        GetBindPoseHeadBasis(bindposes[headIndex], head, out var headOriginMesh, out var forwardMesh, out var upMesh, out _);
        var captureVertices = RM_FaceProjectionSurface.BuildCaptureVertexMask(renderer);
        var positive = 0;
        for (var i = 0; i < vertices.Length; i++)
        {
            if (captureVertices != null && !captureVertices[i]) continue;
            // Only vertices at or above the head origin along up are counted, which keeps the neck
            // and body out of the ratio.
            if (Vector3.Dot(vertices[i] - headOriginMesh, upMesh) < 0f) continue;
            if (Vector3.Dot(normals[i], forwardMesh) < HeadBoundsFaceNormalDot) continue;
            samples++;
            if (GetWeightForBone(weights[i], headIndex) >= 0.18f) positive++;
        }
        if (samples < MinimumHeadBoundsVertexCount) return false;
        coverage = (float)positive / samples;
        return true;
    }

    /// <summary>
    /// Runs only when head weights are flagged unreliable, the geometry frame is not yet active,
    /// and a computed geometry frame exists. The frame currently in use is compared with that
    /// computed frame. The current frame is kept when it already covers the head, or when the
    /// controller cannot manage recapture. Otherwise earlier captures are quarantined and the
    /// geometry frame is applied.
    /// </summary>
    private void ResolveLegacyHeadFrame()
    {
        if (!_headWeightsUnreliable || _geometryHeadFrameActive || _computedProjectionFrame == null) return;
        var covering = IsHeadFrameCovering(BuildProjectionFrameData(), _computedProjectionFrame,
            out var offsetRatio, out var sizeRatio);
        var managesProjection = ManagesProjectionFrame && _validateExistingCache && _captureRecovery != null;
        AppendDebugLog($"ResolveLegacyHeadFrame covers={covering} offsetRatio={offsetRatio:F3} sizeRatio={sizeRatio:F3} manages={managesProjection}");
        // Both keep cases set _keepLegacyHeadFrame; the decision string records which reason
        // applied.
        if (covering || !managesProjection)
        {
            _keepLegacyHeadFrame = true;
            _headFrameDecision = covering ? "legacy-kept" : "legacy-deferred";
            return;
        }

        // The new frame is applied only after Quarantine returns, so a failure leaves the old
        // frame and its captures paired.
        try
        {
            _captureRecovery.Quarantine(null);
        }
        catch (Exception e)
        {
            AppendDebugLog("ResolveLegacyHeadFrame quarantine failed: " + e.Message);
            Debug.LogWarning("[FacePatch] 顔画像の退避を完了できません。保存先を確認してモデルを開き直してください。");
            _keepLegacyHeadFrame = true;
            _headFrameDecision = "legacy-quarantine-failed";
            return;
        }

        // Switching frames happens only on a successful quarantine, and the status message asks
        // the user to regenerate the expression.
        ApplyProjectionFrameData(_computedProjectionFrame);
        _headFrameDecision = "recaptured";
        AppendDebugLog("ResolveLegacyHeadFrame quarantined misframed capture; reverted to geometry frame.");
        _statusSink?.Invoke(RM_Loc.T("顔の撮影位置を直しました。以前の表情は退避したので、表情生成でNaturalを作り直してください。"));
    }

    /// <summary>
    /// Measures the legacy center's offset from the geometry center in the geometry frame's
    /// right/up plane only, ignoring depth. That offset is divided by the capture view size.
    /// sizeRatio compares the larger patch side of each frame; for example, a legacy 0.18×0.3
    /// against a geometry 0.2×0.25 gives 1.2. If either pose fails, the outputs stay at infinity
    /// and 0 and the result is false.
    /// </summary>
    private bool IsHeadFrameCovering(ProjectionFrameData legacy, ProjectionFrameData geometry,
        out float offsetRatio, out float sizeRatio)
    {
        offsetRatio = float.PositiveInfinity;
        sizeRatio = 0f;
        if (!TryGetFrameWorldPose(legacy, out var legacyCenter, out _, out _) ||
            !TryGetFrameWorldPose(geometry, out var geometryCenter, out var geometryRight, out var geometryUp)) return false;
        var delta = legacyCenter - geometryCenter;
        var offset = new Vector2(Vector3.Dot(delta, geometryRight), Vector3.Dot(delta, geometryUp)).magnitude;
        offsetRatio = offset / CaptureViewWorldSizeFor(geometry.patchSize);
        sizeRatio = Mathf.Max(legacy.patchSize.x, legacy.patchSize.y) /
                    Mathf.Max(0.0001f, Mathf.Max(geometry.patchSize.x, geometry.patchSize.y));
        return offsetRatio <= LegacyHeadFrameMaxOffsetRatio &&
               sizeRatio >= LegacyHeadFrameMinSizeRatio && sizeRatio <= LegacyHeadFrameMaxSizeRatio;
    }

    /// <summary>
    /// Resolves a stored frame into world space. Bind-pose frames go through the head bone's
    /// current world matrix times the cached mesh-to-head matrix, so they follow the animated head.
    /// Other frames go through modelRoot. Right is recomputed from up and forward, and a zero cross
    /// product from parallel axes gives a zero vector and a false result.
    /// </summary>
    private bool TryGetFrameWorldPose(ProjectionFrameData data, out Vector3 center, out Vector3 right, out Vector3 up)
    {
        center = right = up = Vector3.zero;
        if (data == null || modelRoot == null) return false;
        Vector3 forward;
        if (data.bindPoseFrame)
        {
            if (headBone == null || !TryPrepareBindPoseFrameBasis()) return false;
            var meshToHead = headBone.localToWorldMatrix * _meshToHeadLocal;
            center = meshToHead.MultiplyPoint3x4(data.patchCenterLocal);
            forward = meshToHead.MultiplyVector(data.patchForwardLocal).normalized;
            up = meshToHead.MultiplyVector(data.patchUpLocal).normalized;
        }
        else
        {
            center = modelRoot.TransformPoint(data.patchCenterLocal);
            forward = modelRoot.TransformDirection(data.patchForwardLocal).normalized;
            up = modelRoot.TransformDirection(data.patchUpLocal).normalized;
        }
        right = Vector3.Cross(up, forward).normalized;
        return right.sqrMagnitude > 0.5f;
    }

    private bool TryComputePatchPoseFromBindPose()
    {
        // Cleared before any early return so a failed run leaves no chin offset from an earlier
        // run.
        _headBottomWorldOffsetFromHeadOrigin = null;
        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null || modelRoot == null)
        {
            AppendDebugLog("TryComputePatchPoseFromBindPose skipped: missing sourceRenderer/sharedMesh/headBone/modelRoot");
            return false;
        }
        var mesh = sourceRenderer.sharedMesh;
        if (!mesh.isReadable)
        {
            AppendDebugLog("TryComputePatchPoseFromBindPose skipped: mesh is not readable.");
            return false;
        }
        // Only after this succeeds is _meshToHeadLocal used below as the mesh-to-head matrix.
        if (!TryPrepareBindPoseFrameBasis())
        {
            AppendDebugLog("TryComputePatchPoseFromBindPose skipped: bindpose basis unavailable.");
            return false;
        }

        var headIndex = Array.IndexOf(sourceRenderer.bones, headBone);
        var vertices = mesh.vertices;
        var normals = mesh.normals;
        var weights = mesh.boneWeights;
        // Normals are optional here; hasNormals decides whether the normal filter can run.
        if (headIndex < 0 || vertices == null || vertices.Length == 0 || weights == null || weights.Length != vertices.Length)
        {
            AppendDebugLog($"TryComputePatchPoseFromBindPose invalid data headIndex={headIndex} vertexCount={(vertices != null ? vertices.Length : 0)} weightCount={(weights != null ? weights.Length : 0)}");
            return false;
        }

        var meshToHead = _meshToHeadLocal;
        GetBindPoseHeadBasis(meshToHead, headBone,
            out var headOriginMesh, out var forwardMesh, out var upMesh, out var rightMesh);
        var hasNormals = normals != null && normals.Length == vertices.Length;

        var rightCoords = new List<float>(2048);
        var upCoords = new List<float>(2048);
        var forwardCoords = new List<float>(2048);
        var captureVertices = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);

        var splitNeckFloor = float.NegativeInfinity;
        // The split neck floor is only used outside bust mode, where the region is meant to extend
        // below the head.
        var hasSplitNeckFloor = !_bustMode &&
            RM_FaceProjectionSurface.TryGetSplitNeckFloor(modelRoot, headBone, meshToHead, out splitNeckFloor);

        // Refills the three coordinate lists on each call. It reads splitNeckFloor when called, so
        // the clamp applied just before the first call takes effect.
        void Scan(bool useNormalFilter)
        {
            rightCoords.Clear();
            upCoords.Clear();
            forwardCoords.Clear();
            for (var i = 0; i < vertices.Length; i++)
            {
                if (captureVertices != null && !captureVertices[i]) continue;
                if (hasSplitNeckFloor && vertices[i].y < splitNeckFloor) continue;
                var offset = vertices[i] - headOriginMesh;
                // head weight が壊れている場合でも、頭の原点より上の頂点だけは
                // 前面候補として残す。
                if (_headWeightsUnreliable ? Vector3.Dot(offset, upMesh) < 0f :
                    GetWeightForBone(weights[i], headIndex) < 0.18f) continue;
                // Normal filter; it is skipped on the rescan.
                if (useNormalFilter && Vector3.Dot(normals[i], forwardMesh) < HeadBoundsFaceNormalDot) continue;
                rightCoords.Add(Vector3.Dot(offset, rightMesh));
                upCoords.Add(Vector3.Dot(offset, upMesh));
                forwardCoords.Add(Vector3.Dot(offset, forwardMesh));
            }
        }

        // Keeps the floor at or below the head origin's mesh Y, so a split floor never cuts
        // vertices above the origin. For example, a floor of 1.5 with the origin at 1.45 becomes
        // 1.45.
        if (hasSplitNeckFloor) splitNeckFloor = Mathf.Min(splitNeckFloor, headOriginMesh.y);
        Scan(hasNormals);
        // Too few forward-facing samples triggers a rescan that accepts any facing; fewer than 8
        // after that aborts.
        if (rightCoords.Count < MinimumHeadBoundsVertexCount)
        {
            AppendDebugLog($"TryComputePatchPoseFromBindPose normal-filtered count={rightCoords.Count}; rescanning without normal filter.");
            Scan(false);
        }
        if (rightCoords.Count < 8)
        {
            AppendDebugLog($"TryComputePatchPoseFromBindPose skipped: too few head-weighted vertices count={rightCoords.Count}");
            return false;
        }

        // Each axis is sorted on its own, so each extent is a percentile of that axis and need not
        // come from the same vertex.
        rightCoords.Sort();
        upCoords.Sort();
        forwardCoords.Sort();

        // Lower and upper percentiles trim stray vertices. Right and up use 0.92 at the top, and
        // forward uses a 2–98 percentile range.
        var rightMin = SortedPercentile(rightCoords, BlankPatchArtifactRatio);
        var rightMax = SortedPercentile(rightCoords, 0.92f);
        var upMin = SortedPercentile(upCoords, BlankPatchArtifactRatio);
        var upMax = SortedPercentile(upCoords, 0.92f);
        var forwardMin = SortedPercentile(forwardCoords, 0.02f);
        var forwardMax = SortedPercentile(forwardCoords, 0.98f);

        // With unreliable weights the scan kept only vertices with up at or above 0, so the box
        // bottom is pinned to the head origin.
        if (_headWeightsUnreliable) upMin = 0f;
        var seamNeckChinUp = float.NaN;
        // When a seam-connected neck exists, the bottom may drop to the measured chin.
        if (hasSplitNeckFloor && !_headWeightsUnreliable &&
            RM_FaceProjectionSurface.HasSeamNeckConnection(modelRoot))
        {
            seamNeckChinUp = MeasureSeamNeckChinUp(vertices, normals, weights, captureVertices, headIndex,
                headOriginMesh, rightMesh, upMesh, forwardMesh, splitNeckFloor, upCoords,
                (rightMin + rightMax) * 0.5f, rightMax - rightMin, upMin, upMax);
            AppendDebugLog($"TryComputePatchPoseFromBindPose seam neck: loUp={upMin:F4} chin={seamNeckChinUp:F4}");
            upMin = Mathf.Min(upMin, seamNeckChinUp);
        }

        var centerMix = 0.5f;
        if (_bustMode)
        {
            // Bust mode lowers the bottom by 30% of the current height below the chin. For
            // example, upMin -0.05, upMax 0.15 and chin -0.06 give extend 0.06 and upMin -0.12.
            var chin = _headWeightsUnreliable ? 0f : SortedPercentile(upCoords, 0.02f);
            var extend = (upMax - upMin) * 0.3f;
            upMin = Mathf.Min(upMin, chin) - extend;
            AppendDebugLog($"TryComputePatchPoseFromBindPose bust mode: chin={chin:F4} extend={extend:F4} loUp={upMin:F4}");
        }

        var centerMesh = headOriginMesh
            + rightMesh * ((rightMin + rightMax) * 0.5f)
            + upMesh * Mathf.Lerp(upMin, upMax, centerMix)
            + forwardMesh * ((forwardMin + forwardMax) * 0.5f);

        var meshToWorld = headBone.localToWorldMatrix * meshToHead;
        // Averages the world lengths of the three mesh axes to get one mesh-to-world scale factor
        // for converting extents.
        var meshToWorldScale = (meshToWorld.MultiplyVector(rightMesh).magnitude +
                                meshToWorld.MultiplyVector(upMesh).magnitude +
                                meshToWorld.MultiplyVector(forwardMesh).magnitude) / 3f;
        if (meshToWorldScale <= 0.0001f)
        {
            AppendDebugLog($"TryComputePatchPoseFromBindPose skipped: invalid meshToWorldScale={meshToWorldScale:F6}");
            return false;
        }
        // World distance from the head origin to the head bottom. It is zero with unreliable
        // weights, the seam chin when one was measured, and otherwise the 2nd up percentile.
        _headBottomWorldOffsetFromHeadOrigin = (_headWeightsUnreliable ? 0f :
            float.IsNaN(seamNeckChinUp) ? SortedPercentile(upCoords, 0.02f) : seamNeckChinUp) *
                                               meshToWorldScale;

        patchForwardLocal = forwardMesh;
        patchUpLocal = upMesh;
        patchCenterLocal = centerMesh;
        facingFlipped = false;
        var forwardMin2 = forwardMin;
        var forwardMax2 = forwardMax;
        var forwardSpan = Mathf.Max(0.0001f, forwardMax2 - forwardMin2);
        // The margin is at least 0.008 world units, or 6% of the forward span. Depths are measured
        // from the forward midpoint, so front and back are equal. For example, a span of 0.2 at
        // scale 1 gives 0.1 + 0.012 = 0.112 each.
        var frontMargin = Mathf.Max(0.008f, forwardSpan * meshToWorldScale * 0.06f);
        patchFrontZ = ((forwardMax2 - (forwardMin2 + forwardMax2) * 0.5f) * meshToWorldScale) + frontMargin;
        patchBackZ = (((forwardMin2 + forwardMax2) * 0.5f - forwardMin2) * meshToWorldScale) + frontMargin;
        // Floors of 0.09 by 0.11 keep the box from collapsing on small or sparse heads.
        patchSize = new Vector2(
            Mathf.Max(0.09f, (rightMax - rightMin) * meshToWorldScale),
            Mathf.Max(0.11f, (upMax - upMin) * meshToWorldScale));
        _bindPoseFrameActive = true;
        // Unreliable weights switch the pose from mesh space to model-root space. This matches the
        // non-bind-pose branch of TryGetFrameWorldPose and marks the geometry frame as active.
        if (_headWeightsUnreliable)
        {
            patchCenterLocal = modelRoot.InverseTransformPoint(meshToWorld.MultiplyPoint3x4(centerMesh));
            patchForwardLocal = modelRoot.InverseTransformDirection(meshToWorld.MultiplyVector(forwardMesh)).normalized;
            patchUpLocal = modelRoot.InverseTransformDirection(meshToWorld.MultiplyVector(upMesh)).normalized;
            _bindPoseFrameActive = false;
            _geometryHeadFrameActive = true;
        }
        AppendDebugLog($"TryComputePatchPoseFromBindPose accepted={rightCoords.Count} geometry={_headWeightsUnreliable} headOriginMesh={FormatVector(headOriginMesh)} forwardMesh={FormatVector(forwardMesh)} upMesh={FormatVector(upMesh)}");
        AppendDebugLog($"TryComputePatchPoseFromBindPose bounds right=({rightMin:F4},{rightMax:F4}) up=({upMin:F4},{upMax:F4}) forward=({forwardMin2:F4},{forwardMax2:F4}) meshToWorldScale={meshToWorldScale:F4}");
        AppendDebugLog($"TryComputePatchPoseFromBindPose pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
        return true;
    }

    /// <summary>
    /// Linear interpolation between neighbours in an ascending list, with t clamped to 0–1. For
    /// [1,2,3,4,10] and t=0.92, the index is 3.68 and the result is 4 + 0.68·6 = 8.08. An empty or
    /// null list gives 0.
    /// </summary>
    private static float SortedPercentile(List<float> sorted, float t)
    {
        if (sorted == null || sorted.Count == 0) return 0f;
        if (sorted.Count == 1) return sorted[0];
        var index = Mathf.Clamp01(t) * (sorted.Count - 1);
        var a = Mathf.FloorToInt(index);
        var frac = index - a;
        return a >= sorted.Count - 1 ? sorted[sorted.Count - 1] : Mathf.Lerp(sorted[a], sorted[a + 1], frac);
    }

    /// <summary>
    /// Builds the basis from the head bone toward the front marker, with up taken from the top
    /// marker or the head bone's up. Each degenerate axis falls back to modelRoot's axes, then
    /// world up. When weights are usable and posed head bounds exist, the box comes from those
    /// bounds. Otherwise it is sized from the marker distances alone.
    /// </summary>
    private bool TryComputePatchPoseFromMarkers()
    {
        if (headBone == null || modelRoot == null || faceFrontMarker == null)
        {
            AppendDebugLog("TryComputePatchPoseFromMarkers skipped: missing headBone/modelRoot/faceFrontMarker");
            return false;
        }

        var headPos = headBone.position;
        var forward = (faceFrontMarker.position - headPos).normalized;
        if (forward.sqrMagnitude < 0.0001f) forward = modelRoot.forward;
        var up = Vector3.ProjectOnPlane(faceTopMarker != null ? faceTopMarker.position - headPos : headBone.up, forward).normalized;
        if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(modelRoot.up, forward).normalized;
        if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
        var right = Vector3.Cross(up, forward).normalized;
        if (right.sqrMagnitude < 0.0001f) right = modelRoot.right;
        // Recomputing up from forward and right keeps the basis orthonormal after the fallbacks.
        up = Vector3.Cross(forward, right).normalized;

        if (!_headWeightsUnreliable && TryGetHeadBoundsInBasis(headBone.position, right, up, forward,
                out var minRight, out var maxRight, out var minUp, out var maxUp, out var minForward, out var maxForward))
        {
            var centerRight = (minRight + maxRight) * 0.5f;
            // The center sits at 56% of the up range, slightly above the middle; the size shrinks
            // width to 86% and height to 90% of the extents.
            var centerUp = Mathf.Lerp(minUp, maxUp, 0.56f);
            var centerForward = (minForward + maxForward) * 0.5f;
            var centerWorld = headBone.position + right * centerRight + up * centerUp + forward * centerForward;
            patchForwardLocal = modelRoot.InverseTransformDirection(forward).normalized;
            patchUpLocal = modelRoot.InverseTransformDirection(up).normalized;
            patchCenterLocal = modelRoot.InverseTransformPoint(centerWorld);
            var patchMargin = Mathf.Max(0.008f, (maxForward - minForward) * 0.06f);
            patchFrontZ = maxForward - centerForward + patchMargin;
            patchBackZ = centerForward - minForward + patchMargin;
            patchSize = new Vector2(
                Mathf.Max(0.09f, (maxRight - minRight) * 0.86f),
                Mathf.Max(0.11f, (maxUp - minUp) * 0.9f));
            AppendDebugLog("TryComputePatchPoseFromMarkers basis head=" + FormatVector(headPos) + " forward=" + FormatVector(forward) + " up=" + FormatVector(up) + " right=" + FormatVector(right));
            AppendDebugLog($"TryComputePatchPoseFromMarkers bounds right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
            AppendDebugLog($"TryComputePatchPoseFromMarkers pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
            return true;
        }

        // Fallback from distances only: the front distance has a floor of 0.02. Without a top
        // marker, the top distance is derived from the front distance.
        var frontDistance = Mathf.Max(0.02f, Vector3.Distance(headPos, faceFrontMarker.position));
        var topDistance = faceTopMarker != null ? Mathf.Max(0.04f, Vector3.Distance(headPos, faceTopMarker.position)) : frontDistance * RM_FacePatchController.LegacyHeadFrameMaxSizeRatio;
        patchForwardLocal = modelRoot.InverseTransformDirection(forward).normalized;
        patchUpLocal = modelRoot.InverseTransformDirection(up).normalized;
        patchCenterLocal = modelRoot.InverseTransformPoint(headPos + up * (topDistance * RM_FacePatchController.BlankPatchArtifactRatio) + forward * (frontDistance * 0.42f));
        patchFrontZ = frontDistance * 0.18f;
        patchBackZ = frontDistance * 0.1f;
        patchSize = new Vector2(Mathf.Max(0.09f, topDistance * 1.15f), Mathf.Max(0.11f, topDistance * 1.28f));
        AppendDebugLog($"TryComputePatchPoseFromMarkers fallback distances front={frontDistance:F4} top={topDistance:F4}");
        AppendDebugLog($"TryComputePatchPoseFromMarkers fallback pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
        return true;
    }

    /// <summary>
    /// Bakes the posed mesh and reads its vertices in world-basis offsets, while the bone weights
    /// come from the shared mesh; the length check keeps the two in vertex order. Extents start at
    /// MaxValue/MinValue so the first accepted vertex sets them.
    /// </summary>
    private bool TryGetHeadBoundsInBasis(Vector3 originWorld, Vector3 rightWorld, Vector3 upWorld, Vector3 forwardWorld,
        out float minRight, out float maxRight, out float minUp, out float maxUp, out float minForward, out float maxForward)
    {
        minRight = minUp = minForward = float.MaxValue;
        maxRight = maxUp = maxForward = float.MinValue;

        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null)
        {
            AppendDebugLog("TryGetHeadBoundsInBasis skipped: missing sourceRenderer/sharedMesh/headBone");
            return false;
        }

        var bones = sourceRenderer.bones;
        // The baked mesh lives only until the method returns, because the using declaration
        // disposes the scope at the end of the method.
        using var bakedMesh = new RM_TempBakedMeshScope(sourceRenderer);
        var bakedSharedMesh = bakedMesh.Mesh;
        var vertices = bakedSharedMesh != null ? bakedSharedMesh.vertices : null;
        var weights = sourceRenderer.sharedMesh.boneWeights;
        var headIndex = Array.IndexOf(bones, headBone);
        if (headIndex < 0 || vertices == null || vertices.Length == 0 || weights == null || weights.Length != vertices.Length)
        {
            AppendDebugLog($"TryGetHeadBoundsInBasis invalid data headIndex={headIndex} vertexCount={(vertices != null ? vertices.Length : 0)} weightCount={(weights != null ? weights.Length : 0)}");
            return false;
        }

        var normals = bakedSharedMesh != null ? bakedSharedMesh.normals : null;
        var hasNormals = normals != null && normals.Length == vertices.Length;

        // Prefer head-influenced, face-facing vertices, but rescan without the
        // normal filter when troublesome head weighting yields too few samples.
        var any = ScanHeadBounds(vertices, normals, weights, headIndex, hasNormals, originWorld, rightWorld, upWorld, forwardWorld,
            ref minRight, ref maxRight, ref minUp, ref maxUp, ref minForward, ref maxForward, out var acceptedVertexCount);
        AppendDebugLog($"TryGetHeadBoundsInBasis normalFiltered any={any} accepted={acceptedVertexCount} hasNormals={hasNormals} " +
                       $"right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
        if (!any || acceptedVertexCount < MinimumHeadBoundsVertexCount)
        {
            // Extents are reset before the rescan so bounds from the normal-filtered pass cannot
            // widen the unfiltered result.
            minRight = minUp = minForward = float.MaxValue;
            maxRight = maxUp = maxForward = float.MinValue;
            any = ScanHeadBounds(vertices, normals, weights, headIndex, false, originWorld, rightWorld, upWorld, forwardWorld,
                ref minRight, ref maxRight, ref minUp, ref maxUp, ref minForward, ref maxForward, out acceptedVertexCount);
            AppendDebugLog($"TryGetHeadBoundsInBasis fallback(全頂点) any={any} accepted={acceptedVertexCount} right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
        }

        AppendDebugLog($"TryGetHeadBoundsInBasis any={any} bakedMeshApplied={bakedMesh.UsedBakedMesh} renderer={DescribeRenderer(sourceRenderer)}");
        return any;
    }

    private void ComputeFallbackPatchPose()
    {
        // Without a renderer, a 0.25 cube around the head bone stands in; axes are fixed to the
        // root's forward and up.
        var sourceBounds = sourceRenderer != null ? sourceRenderer.bounds : new Bounds(headBone.position, Vector3.one * 0.25f);
        patchForwardLocal = Vector3.forward;
        patchUpLocal = Vector3.up;
        // Height is the head plus 6% of the bounds height along root up, while depth is taken from
        // the bounds center. These bounds are world-axis aligned, so their z extents stand in for
        // depth.
        var localCenter = modelRoot.InverseTransformPoint(headBone.position + modelRoot.up * (sourceBounds.size.y * 0.06f));
        var boundsCenterLocal = modelRoot.InverseTransformPoint(sourceBounds.center);
        localCenter.z = boundsCenterLocal.z;
        patchCenterLocal = localCenter;
        patchFrontZ = Mathf.Max(0.06f, sourceBounds.extents.z * 0.72f);
        patchBackZ = Mathf.Max(0.04f, sourceBounds.extents.z * 0.32f);
        patchSize = new Vector2(
            Mathf.Max(0.09f, sourceBounds.size.x * 0.42f),
            Mathf.Max(0.11f, sourceBounds.size.y * 0.48f));
        AppendDebugLog("ComputeFallbackPatchPose boundsCenter=" + FormatVector(sourceBounds.center) + " boundsSize=" + FormatVector(sourceBounds.size));
        AppendDebugLog($"ComputeFallbackPatchPose pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
    }

    /// <summary>
    /// Runs after animation each frame in play mode, except while a neutral capture is in progress.
    /// It reapplies the pose and refreshes the projector material when the face shell is visible.
    /// </summary>
    private void LateUpdate()
    {
        if (!Application.isPlaying) return;
        if (_isCapturingNeutral) return;
        if (patchRoot == null || headBone == null || modelRoot == null) return;
        ApplyPatchPose(false);
        if (UsesTextureProjection && faceShellRenderer != null && faceShellRenderer.enabled)
        {
            UpdateFaceShellProjectorMaterial(false);
        }
    }

    /// <summary>
    /// Same pose application as LateUpdate, but with the flag set to true.
    /// </summary>
    private void RefreshPatchPose()
    {
        ApplyPatchPose(true);
    }

    /// <summary>
    /// Last geometric source before the fallback: the model faces its root's forward, and the box
    /// is the posed head-weighted vertices in that basis, sized like the marker path.
    /// </summary>
    private bool TryComputePatchPoseFromSkinning()
    {
        // Bounds here come from head-weighted vertices, so unreliable weights rule this path out.
        if (headBone == null || modelRoot == null || _headWeightsUnreliable)
        {
            AppendDebugLog("TryComputePatchPoseFromSkinning skipped: missing headBone/modelRoot or unreliable weights");
            return false;
        }

        var forward = modelRoot.forward;
        var up = Vector3.ProjectOnPlane(modelRoot.up, forward).normalized;
        if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
        var right = Vector3.Cross(up, forward).normalized;
        if (!TryGetHeadBoundsInBasis(headBone.position, right, up, forward,
                out var minRight, out var maxRight, out var minUp, out var maxUp, out var minForward, out var maxForward))
        {
            return false;
        }

        // Uses the same center and size rules as the marker bounds path: 56% up, 86% width, 90%
        // height, and a 6% depth margin.
        var centerForward = (minForward + maxForward) * 0.5f;
        var centerWorld = headBone.position + right * ((minRight + maxRight) * 0.5f) + up * Mathf.Lerp(minUp, maxUp, 0.56f) + forward * centerForward;
        var patchMargin = Mathf.Max(0.008f, (maxForward - minForward) * 0.06f);
        patchForwardLocal = modelRoot.InverseTransformDirection(forward).normalized;
        patchUpLocal = modelRoot.InverseTransformDirection(up).normalized;
        patchCenterLocal = modelRoot.InverseTransformPoint(centerWorld);
        patchFrontZ = maxForward - centerForward + patchMargin;
        patchBackZ = centerForward - minForward + patchMargin;
        patchSize = new Vector2(
            Mathf.Max(0.09f, (maxRight - minRight) * 0.86f),
            Mathf.Max(0.11f, (maxUp - minUp) * 0.9f));
        AppendDebugLog($"TryComputePatchPoseFromSkinning pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
        return true;
    }
}
