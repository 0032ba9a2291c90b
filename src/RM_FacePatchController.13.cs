/*
 * Picks the skinned renderer and the head marker that a face patch is projected from, scoring
 * renderers and materials by name tokens, bones and bounds, and builds the runtime patch mesh, its
 * transparent material and the face-shell decal material. RecoverAuxiliaryCaptureCache reads
 * stored signatures to decide whether earlier expression captures came from an auxiliary surface
 * or predate a regeneration cutoff; if so, it quarantines them through _captureRecovery, which
 * IsRejectedExpressionSource and NeedsExpressionRecapture then consult. FindBestFaceRenderer also
 * fills two legacy renderer fields as side results next to its return value. EnsurePatchObjects
 * reparents the patch under headBone on every call, so headBone should be resolved before it runs.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Searches in two passes, and candidate order wins within each pass. With candidates "A","B",
    /// where only B lies under head and A lies elsewhere under root, B is returned because the head
    /// pass finishes before root is searched. Names match case-insensitively and whole, not as
    /// substrings.
    /// </summary>
    private static Transform FindFaceMarker(Transform head, Transform root, params string[] candidateNames)
    {
        // With no candidates, returns null without walking either hierarchy.
        if (candidateNames == null || candidateNames.Length == 0)
        {
            return null;
        }

        if (head != null)
        {
            // Passing true includes inactive children; the result also contains head itself.
            Transform[] headDescendants = head.GetComponentsInChildren<Transform>(true);
            foreach (string candidateName in candidateNames)
            {
                Transform bestMarker = headDescendants.FirstOrDefault(t => string.Equals(t.name, candidateName, StringComparison.OrdinalIgnoreCase));
                if (bestMarker != null)
                {
                    return bestMarker;
                }
            }
        }

        // Reached when head is null or nothing under head matched.
        if (root == null)
        {
            return null;
        }

        // The root pass normally covers head's subtree again, so a head miss is simply searched
        // once more before moving outward.
        Transform[] allDescendants = root.GetComponentsInChildren<Transform>(true);
        foreach (string candidateName in candidateNames)
        {
            Transform bestMarker = allDescendants.FirstOrDefault(t => string.Equals(t.name, candidateName, StringComparison.OrdinalIgnoreCase));
            if (bestMarker != null)
            {
                return bestMarker;
            }
        }

        return null;
    }

    /// <summary>
    /// An ISO timestamp; null or whitespace means no regeneration mark, and
    /// RecoverAuxiliaryCaptureCache reads it when deciding whether to quarantine.
    /// </summary>
    public string ExpressionRegenerationCutoffIso { get; set; }

    public bool IsRejectedExpressionSource(string jobId, string createdAtIso = null)
    {
        // Returns false while _captureRecovery is unset, which is the case before recovery runs or
        // if its constructor threw.
        return _captureRecovery != null && _captureRecovery.IsRejected(jobId, createdAtIso);
    }

    /// <summary>
    /// True only after a recovery actually quarantined data and no cache exists yet for the close
    /// lip-sync expression of the default key.
    /// </summary>
    public bool NeedsExpressionRecapture =>
        _captureRecovery != null && _captureRecovery.WasRecovered && !HasExpressionCache(GetLipSyncCloseExpressionKey(DefaultLipSyncExpressionKey));

    /// <summary>
    /// Returns true both when nothing needs recovering and after a quarantine; it returns false
    /// only when an exception escapes. There are three triggers: the recorded pipeline signature
    /// names a context-fragment projection material, the stored renderer matches an auxiliary-only
    /// renderer carrying a context-fragment or legacy neck material, or a cutoff is set that is not
    /// yet applied.
    /// </summary>
    private bool RecoverAuxiliaryCaptureCache()
    {
        try
        {
            // Created before any check, so IsRejectedExpressionSource works even when this call
            // ends up quarantining nothing.
            _captureRecovery = new RM_FaceCaptureRecovery(_storageDirectory);
            bool recorded = RM_FaceProjectionSurface.IsContextFragment(
                RM_FaceCaptureRecovery.SignatureField(RM_FaceCaptureRecovery.ReadSignature(_storageDirectory, "expression_pipeline_signature.txt"), "projectionMaterial"));
            string storedPoseSignature = NormalizeStoredRendererSignature(RM_FaceCaptureRecovery.ReadSignature(_storageDirectory, "capture_pose_signature.txt"), true);
            string storedRenderer = RM_FaceCaptureRecovery.SignatureField(storedPoseSignature, "renderer");
            bool rendererUsesAuxiliarySurface = false;
            bool rendererUsesOldApproximateNeckTexture = false;
            // Without a stored renderer in the pose signature, the auxiliary-surface test is
            // skipped and stays false.
            if (!string.IsNullOrEmpty(storedRenderer))
            {
                // Any stops at the first true result. The legacy flag is assigned inside the
                // lambda, and it ends up true only when the renderer that ended the search
                // returned through the neck branch.
                rendererUsesAuxiliarySurface = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(renderer =>
                {
                    // A renderer counts only if it is auxiliary-only and its identity equals the
                    // stored renderer by ordinal comparison.
                    if (!RM_FaceProjectionSurface.IsAuxiliaryOnly(renderer) || !string.Equals(GetProjectionRendererIdentity(renderer), storedRenderer, StringComparison.Ordinal))
                    {
                        return false;
                    }
                    if (renderer.sharedMaterials.Any(material => material != null && RM_FaceProjectionSurface.IsContextFragment(material.name)))
                    {
                        return true;
                    }
                    rendererUsesOldApproximateNeckTexture = renderer.sharedMaterials.Any(material => material != null && RM_FaceProjectionSurface.IsLegacyNeckConnection(material.name));
                    return rendererUsesOldApproximateNeckTexture;
                });
            }
            string cutoff = ExpressionRegenerationCutoffIso;
            // The mark counts only when the recovery does not already reject jobs before this
            // cutoff, so an applied cutoff does not quarantine again on each load.
            bool retryRegenerationMarked = !string.IsNullOrWhiteSpace(cutoff) && !_captureRecovery.RejectsJobsBefore(cutoff);
            // Nothing to recover: returns without touching the stored files.
            if (!recorded && !rendererUsesAuxiliarySurface && !retryRegenerationMarked)
            {
                return true;
            }

            // A blank cutoff is passed as null.
            _captureRecovery.Quarantine(string.IsNullOrWhiteSpace(cutoff) ? null : cutoff);
            // Reason precedence is legacy neck, then context fragment (renderer or recorded
            // signature), then regeneration mark. For example, recorded true with a cutoff also
            // set logs "context-fragment".
            string reason = rendererUsesOldApproximateNeckTexture ? "legacy-neck-connection" : (rendererUsesAuxiliarySurface || recorded ? "context-fragment" : "expression-regeneration-mark");
            AppendDebugLog("Auxiliary capture recovered: backed up source images/frame/projections; rejected previous expression jobs. reason=" + reason + " renderer=" + storedRenderer + " cutoff=" + _captureRecovery.RejectedBeforeIso);
            RM_Telemetry.Track("face.auxiliary_capture_recovered", ("reason", reason), ("managesCapture", ManagesProjectionFrame && _validateExistingCache));
            // Which message is shown depends only on whether a cutoff is set, not on the reason;
            // the sink is optional.
            _statusSink?.Invoke(string.IsNullOrWhiteSpace(cutoff)
                ? RM_Loc.T("顔以外を撮影した表情データを退避しました。表情生成でNaturalを作り直してください。")
                : RM_Loc.T("表情生成の失敗が確認されたため、以前の表情を使わないようにしました。"));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure in reading, matching or quarantining ends here, with a log entry and a
            // warning, and returns false.
            AppendDebugLog("Auxiliary capture recovery failed: " + ex.Message);
            Debug.LogWarning("[FacePatch] 顔画像の退避を完了できません。保存先を確認してモデルを開き直してください。");
            return false;
        }
    }

    /// <summary>
    /// Clears both legacy fields, then keeps three running bests. untexturedBestRenderer is the top
    /// scorer among all non-auxiliary renderers. bestModelRenderer is the top scorer that also has
    /// a mesh and, when projecting, a projection source. bestRenderer is the top scorer that also
    /// passes the head-weight test. Strict greater-than means that on a tie the earlier renderer in
    /// hierarchy order is kept.
    /// </summary>
    private SkinnedMeshRenderer FindBestFaceRenderer(Transform root, Transform head)
    {
        _legacyUntexturedFaceRenderer = null;
        _legacyUnweightedFaceRenderer = null;
        if (root == null)
        {
            return null;
        }

        SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SkinnedMeshRenderer bestRenderer = null;
        SkinnedMeshRenderer untexturedBestRenderer = null;
        float bestScore = float.MinValue;
        float bestModelScore = float.MinValue;
        SkinnedMeshRenderer bestModelRenderer = null;
        float bestModelScoreAnyCandidate = float.MinValue;
        foreach (SkinnedMeshRenderer smr in renderers)
        {
            if (RM_FaceProjectionSurface.IsAuxiliaryOnly(smr))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform) + " reason=auxiliary-surface");
                continue;
            }
            float score = ScoreFaceRenderer(smr, head);
            if (score > bestModelScore)
            {
                // Recorded before the mesh and texture check, so renderers without UVs or a base
                // texture still compete here.
                untexturedBestRenderer = smr;
                bestModelScore = score;
            }
            // When texture projection is off, only a non-empty mesh is required.
            if (smr.sharedMesh == null || smr.sharedMesh.vertexCount <= 0 || (UsesTextureProjection && !HasProjectionSource(smr)))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform) + " reason=missing-mesh-uv-or-base-texture");
                continue;
            }
            if (score > bestModelScoreAnyCandidate)
            {
                bestModelScoreAnyCandidate = score;
                bestModelRenderer = smr;
            }
            // In bust mode, or without projection, the head-weight test is skipped entirely.
            if (UsesTextureProjection && !_bustMode && !HasHeadWeightedProjectionTriangles(smr, head))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform) + " reason=no-head-weighted-textured-triangles");
                continue;
            }
            AppendDebugLog(string.Format(
                "Face renderer candidate renderer={0} mesh={1} vertices={2} score={3:F2}",
                GetTransformPath(smr.transform),
                smr.sharedMesh.name,
                smr.sharedMesh.vertexCount,
                score
            ));
            if (score > bestScore)
            {
                bestScore = score;
                bestRenderer = smr;
            }
        }

        // When nothing passed the head-weight test, this falls back to the best textured renderer,
        // but only if its measured head coverage is below HeadWeightCoverageThreshold, meaning the
        // weights are unreliable. If coverage reaches the threshold, or the measurement fails,
        // null is returned.
        if (bestRenderer == null && UsesTextureProjection && !_bustMode && bestModelRenderer != null && TryMeasureHeadWeightCoverage(bestModelRenderer, head, out float fallbackHeadCoverage, out _) && fallbackHeadCoverage < HeadWeightCoverageThreshold)
        {
            AppendDebugLog($"Face renderer fallback renderer={GetTransformPath(bestModelRenderer.transform)} reason=head-weights-unreliable coverage={fallbackHeadCoverage:F3}");
            bestRenderer = bestModelRenderer;
        }

        // Set when the overall top scorer lacks a projection source and differs from the chosen
        // renderer.
        if (UsesTextureProjection && bestRenderer != null && untexturedBestRenderer != null && untexturedBestRenderer != bestRenderer && !HasProjectionSource(untexturedBestRenderer))
        {
            _legacyUntexturedFaceRenderer = untexturedBestRenderer;
        }

        // Set when the best textured renderer was not the chosen one; after the fallback above the
        // two are equal, so the field stays null.
        if (UsesTextureProjection && !_bustMode && bestRenderer != null && bestModelRenderer != bestRenderer)
        {
            _legacyUnweightedFaceRenderer = bestModelRenderer;
        }

        return bestRenderer;
    }

    /// <summary>
    /// With materialIndex -1, scans every submesh up to the smaller of the material and submesh
    /// counts; otherwise it checks only the given index. It returns true at the first triangle
    /// whose mean head weight reaches projectionTriangleHeadWeightThreshold. For example, vertex
    /// head weights of 1, 0.5 and 0 average to 0.5.
    /// </summary>
    private bool HasHeadWeightedProjectionTriangles(SkinnedMeshRenderer renderer, Transform head, int materialIndex = -1)
    {
        Mesh mesh = renderer != null ? renderer.sharedMesh : null;
        // Bone weights and triangles can only be read from a readable mesh at runtime.
        if (mesh == null || !mesh.isReadable || head == null)
        {
            return false;
        }

        // Head must be listed directly in the bones array; weights on a child bone of head do not
        // count.
        int boneIndex = Array.IndexOf(renderer.bones, head);
        if (boneIndex < 0)
        {
            return false;
        }

        BoneWeight[] weights = mesh.boneWeights;
        // Guards per-vertex indexing into the weights, for example when a mesh has no bone
        // weights.
        if (weights.Length != mesh.vertexCount)
        {
            return false;
        }

        Material[] materials = renderer.sharedMaterials;
        int firstIndex = materialIndex >= 0 ? materialIndex : 0;
        int end = materialIndex >= 0 ? materialIndex + 1 : Math.Min(materials.Length, mesh.subMeshCount);
        // The loop bounds also clamp an explicit index past the material or submesh count, which
        // yields false.
        for (int index = firstIndex; index < end && index < materials.Length && index < mesh.subMeshCount; index++)
        {
            if (RM_FaceProjectionSurface.IsAuxiliary(materials[index]))
            {
                continue;
            }
            // Non-triangle topologies are skipped because the loop below steps through indices by
            // three.
            if (GetMaterialMainTexture(materials[index]) == null || mesh.GetTopology(index) != MeshTopology.Triangles)
            {
                continue;
            }

            int[] triangles = mesh.GetTriangles(index);
            // The offset + 2 guard ignores a trailing incomplete triple.
            for (int offset = 0; offset + 2 < triangles.Length; offset += 3)
            {
                float headWeight = (GetWeightForBone(weights[triangles[offset]], boneIndex) + GetWeightForBone(weights[triangles[offset + 1]], boneIndex) + GetWeightForBone(weights[triangles[offset + 2]], boneIndex)) / 3f;
                if (headWeight >= projectionTriangleHeadWeightThreshold)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Requires UV0 plus at least one non-auxiliary submesh that has indices and a main texture.
    /// </summary>
    private static bool HasProjectionSource(SkinnedMeshRenderer renderer)
    {
        Mesh mesh = renderer.sharedMesh;
        if (mesh == null || !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0))
        {
            return false;
        }
        Material[] materials = renderer.sharedMaterials;
        for (int index = 0; index < materials.Length && index < mesh.subMeshCount; index++)
        {
            if (!RM_FaceProjectionSurface.IsAuxiliary(materials[index])
                && mesh.GetIndexCount(index) > 0
                && GetMaterialMainTexture(materials[index]) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An additive heuristic. Example: renderer "Face" with mesh "Face_mesh" (+1400, +900), head
    /// listed as a bone (+1200), 20 bones with 5 at or under head (+600, -200), bounds centre 0.05
    /// from head (-2), bounds containing head (+260), size 0.2×0.25×0.2 (-20, -0.35) and one "Skin"
    /// material (+180) totals 4317.65.
    /// </summary>
    private static float ScoreFaceRenderer(SkinnedMeshRenderer smr, Transform head)
    {
        if (smr == null)
        {
            return float.MinValue;
        }

        float score = 0f;
        string rendererName = smr.name ?? string.Empty;
        // Name tiers are exclusive, so only the first matching tier adds its bonus.
        if (ContainsAnyToken(rendererName, "face", "facial"))
        {
            score += 1400f;
        }
        else if (ContainsAnyToken(rendererName, "head"))
        {
            score += 950f;
        }
        else if (ContainsAnyToken(rendererName, "body", "skin"))
        {
            score += 240f;
        }

        // Applied regardless of the tier above: "EyeFace" nets 1400 - 420.
        if (ContainsAnyToken(rendererName, "eye", "lash", "brow", "teeth", "tongue"))
        {
            score -= 420f;
        }

        if (smr.sharedMesh != null)
        {
            string meshName = smr.sharedMesh.name;
            if (ContainsAnyToken(meshName, "face", "facial"))
            {
                score += 900f;
            }
        }

        if (head != null)
        {
            if (smr.bones != null)
            {
                int headDirectBoneIndex = Array.IndexOf(smr.bones, head);
                if (headDirectBoneIndex >= 0)
                {
                    score += 1200f;
                }

                int headRelatedBones = 0;
                foreach (Transform bone in smr.bones)
                {
                    if (bone == null)
                    {
                        continue;
                    }
                    if (bone == head || bone.IsChildOf(head))
                    {
                        headRelatedBones++;
                    }
                }
                score += headRelatedBones * 120f;
                // A flat per-bone penalty, so large full-body rigs lose ground to small head-only
                // meshes.
                score -= smr.bones.Length * 10f;
            }

            // Uses world-space bounds, so the distance term depends on the current pose.
            float headDistance = Vector3.Distance(smr.bounds.center, head.position);
            score -= headDistance * 40f;
            if (smr.bounds.Contains(head.position))
            {
                score += 260f;
            }
        }

        Vector3 size = smr.bounds.size;
        float maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // The floor keeps a flat, zero-thickness mesh at a tiny nonzero volume.
        float volume = Mathf.Max(0.0001f, size.x * size.y * size.z);
        score -= maxDim * 80f;
        score -= volume * 35f;

        if (smr.sharedMaterials != null)
        {
            foreach (Material mat in smr.sharedMaterials)
            {
                if (mat == null)
                {
                    continue;
                }

                // Auxiliary materials earn no material-name bonus.
                if (RM_FaceProjectionSurface.IsAuxiliary(mat))
                {
                    continue;
                }
                string matName = mat.name;
                if (ContainsAnyToken(matName, "face", "skin", "head"))
                {
                    score += 180f;
                }
            }
        }

        return score;
    }

    /// <summary>
    /// The base of 100 - index makes ties go to the lower submesh. Example: index 0 "Face" on a
    /// renderer named "Body" scores 1300, while index 2 "Skin" on the same renderer scores 798.
    /// </summary>
    private static float ScoreProjectionMaterial(SkinnedMeshRenderer renderer, Material material, int index)
    {
        if (material == null)
        {
            return float.MinValue;
        }

        float score = 100f - index;
        string materialName = material.name;
        if (ContainsAnyToken(materialName, "face", "facial"))
        {
            score += 1200f;
        }
        else if (ContainsAnyToken(materialName, "skin", "head"))
        {
            score += 700f;
        }
        else if (ContainsAnyToken(materialName, "body"))
        {
            score += 120f;
        }

        // Unlike renderer scoring, "hair" is penalised here as well.
        if (ContainsAnyToken(materialName, "eye", "lash", "brow", "teeth", "tongue", "hair"))
        {
            score -= 500f;
        }

        if (renderer != null)
        {
            string rendererName = renderer.name;
            if (ContainsAnyToken(rendererName, "face", "facial"))
            {
                score += 400f;
            }
            else if (ContainsAnyToken(rendererName, "head"))
            {
                score += 180f;
            }
        }

        return score;
    }

    /// <summary>
    /// A case-insensitive substring test, so "Surface" matches "face"; blank values and blank
    /// tokens never match.
    /// </summary>
    private static bool ContainsAnyToken(string value, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(value) || tokens == null || tokens.Length == 0)
        {
            return false;
        }
        foreach (string token in tokens)
        {
            if (!string.IsNullOrWhiteSpace(token) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds a grid of (xSegments+1)×(ySegments+1) vertices spanning -0.5..0.5 in X and Y, with Z
    /// pushed back parabolically toward the edges. The defaults give 255 vertices and 448
    /// triangles. Width scales from 0.82 at the bottom row (v = 0) to 1.02 at the top. The top
    /// corner sits at z ≈ -(0.51²·0.36) - (0.25·0.2) ≈ -0.144, while the centre stays at 0.
    /// </summary>
    private static Mesh BuildCurvedPatchMesh(int xSegments = 16, int ySegments = 14, float horizontalCurveDepth = 0.09f, float verticalCurveDepth = 0.05f, float lowerFaceTaper = 0.18f)
    {
        Mesh mesh = new Mesh();
        mesh.name = "RuntimeFacePatchMesh";

        Vector3[] vertices = new Vector3[(xSegments + 1) * (ySegments + 1)];
        Vector2[] uvs = new Vector2[(xSegments + 1) * (ySegments + 1)];
        Vector3[] normals = new Vector3[(xSegments + 1) * (ySegments + 1)];
        int[] triangles = new int[xSegments * ySegments * 6];

        int vertIndex = 0;
        for (int y = 0; y <= ySegments; y++)
        {
            float v = y / (float)ySegments;
            float ny = v - 0.5f;

            for (int x = 0; x <= xSegments; x++)
            {
                float u = x / (float)xSegments;
                float nx = u - 0.5f;

                // ny runs from -0.5 to 0.5, so lowerWeight is 0 on the bottom row and 1 on the top
                // row.
                float lowerWeight = Mathf.InverseLerp(-0.5f, 0.5f, ny);
                float widthScale = Mathf.Lerp(1f - lowerFaceTaper, 1.02f, lowerWeight);
                float adjustedX = nx * widthScale;
                float z = -(adjustedX * adjustedX * horizontalCurveDepth * 4f) - (ny * ny * verticalCurveDepth * 4f);

                vertices[vertIndex] = new Vector3(adjustedX, ny, z);
                uvs[vertIndex] = new Vector2(u, v);
                normals[vertIndex] = Vector3.forward;
                vertIndex++;
            }
        }

        int tri = 0;
        for (int y = 0; y < ySegments; y++)
        {
            for (int x = 0; x < xSegments; x++)
            {
                // row is the first vertex index of grid row y, and next is the first vertex of the
                // row above it.
                int row = y * (xSegments + 1);
                int next = row + xSegments + 1;

                int a = row + x;
                int b = a + 1;
                int c = next + x;
                int d = c + 1;

                // Each grid cell becomes two triangles sharing the b–c diagonal, both with the
                // same winding.
                triangles[tri++] = a;
                triangles[tri++] = c;
                triangles[tri++] = b;
                triangles[tri++] = b;
                triangles[tri++] = c;
                triangles[tri++] = d;
            }
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        // Tangents are computed from normals and UVs, so normals are recalculated first.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Tries shaders in order: the pipeline-based choice, then the first shader on sourceRenderer's
    /// materials, then the built-in unlit names.
    /// </summary>
    private Material BuildPatchMaterial()
    {
        Shader shader = ResolvePatchShader();
        if (shader == null && sourceRenderer != null)
        {
            shader = sourceRenderer.sharedMaterials
                .Where(mat => mat != null && mat.shader != null)
                .Select(mat => mat.shader)
                .FirstOrDefault();
        }
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Texture");
        }

        Material material = new Material(shader);
        material.name = "RuntimeFacePatchMaterial";
        material.color = Color.white;
        ConfigureMaterialForTransparency(material);
        AppendDebugLog(
            "BuildPatchMaterial shader=" + (shader != null ? shader.name : "<null>") +
            " activeRP=" + ((GraphicsSettings.currentRenderPipeline != null) ? GraphicsSettings.currentRenderPipeline.GetType().Name : "<built-in>")
        );
        return material;
    }

    private Material BuildFaceShellMaterial()
    {
        // The decal shader is preferred; every property set below is guarded by HasProperty, so a
        // fallback shader without those properties simply ignores them.
        Shader shader = Shader.Find("Hidden/RuntimeFaceDecal") ?? ResolvePatchShader();
        Material material = new Material(shader);
        material.name = "RuntimeFaceShellMaterial";
        material.color = Color.white;
        ConfigureMaterialForTransparency(material);
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }
        if (material.HasProperty("_NormalOffset"))
        {
            material.SetFloat("_NormalOffset", faceDecalNormalOffset);
        }
        if (material.HasProperty("_NormalCutoff"))
        {
            material.SetFloat("_NormalCutoff", faceDecalNormalDotCutoff);
        }
        AppendDebugLog("BuildFaceShellMaterial shader=" + (shader != null ? shader.name : "<null>"));
        return material;
    }

    /// <summary>
    /// Queue 3000 is the Transparent queue. The URP-style surface, blend, ZWrite and cull
    /// properties are set only when the shader declares them, while the keywords are toggled
    /// unconditionally.
    /// </summary>
    private static void ConfigureMaterialForTransparency(Material material)
    {
        if (material == null)
        {
            return;
        }

        material.renderQueue = 3000;
        material.SetOverrideTag("RenderType", "Transparent");

        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 1f);
        }
        if (material.HasProperty("_Blend"))
        {
            material.SetFloat("_Blend", 0f);
        }
        if (material.HasProperty("_AlphaClip"))
        {
            material.SetFloat("_AlphaClip", 0f);
        }
        if (material.HasProperty("_ZWrite"))
        {
            material.SetFloat("_ZWrite", 0f);
        }
        if (material.HasProperty("_SrcBlend"))
        {
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        }
        if (material.HasProperty("_DstBlend"))
        {
            material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        }
        if (material.HasProperty("_Cull"))
        {
            // A value of 0 corresponds to CullMode.Off, so both sides of the patch render.
            material.SetFloat("_Cull", 0f);
        }
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", Color.white);
        }
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }

        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // Surface-type keywords are toggled only for shaders that expose _Surface.
        if (material.HasProperty("_Surface"))
        {
            material.DisableKeyword("_SURFACE_TYPE_OPAQUE");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }
    }

    private static Shader ResolvePatchShader()
    {
        // URP is detected by the pipeline asset's type name containing "Universal", ignoring case.
        RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
        if (pipeline != null && pipeline.GetType().Name.IndexOf("Universal", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default") ??
                   Shader.Find("Universal Render Pipeline/Unlit") ??
                   Shader.Find("Sprites/Default");
        }
        return Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Texture");
    }

    /// <summary>
    /// Builds a temporary camera configured like the capture camera, copies its view and projection
    /// into the shell material so the decal projects from the same viewpoint, and then destroys it.
    /// Does nothing until both the shell material and the patch exist.
    /// </summary>
    private void UpdateFaceShellProjectorMaterial(bool emitDebugLog)
    {
        if (_faceShellMaterial == null || patchRoot == null)
        {
            return;
        }

        GameObject cameraObject = new GameObject("RuntimeFaceDecalProjectorCamera");
        Camera projector = cameraObject.AddComponent<Camera>();
        // Disabled so it never renders; it exists only to produce matrices.
        projector.enabled = false;
        ConfigureCaptureCamera(projector);

        // Passing true to GetGPUProjectionMatrix applies the render-texture projection convention
        // for the current graphics API.
        Matrix4x4 decalVP = GL.GetGPUProjectionMatrix(projector.projectionMatrix, true) * projector.worldToCameraMatrix;
        _faceShellMaterial.SetMatrix("_DecalVP", decalVP);
        _faceShellMaterial.SetMatrix("_DecalWorldToView", projector.worldToCameraMatrix);
        // The projection direction comes from the patch root, not from the temporary camera.
        _faceShellMaterial.SetVector("_DecalForward", patchRoot.forward);
        _faceShellMaterial.SetFloat("_DecalNear", projector.nearClipPlane);
        _faceShellMaterial.SetFloat("_DecalFar", projector.farClipPlane);
        _faceShellMaterial.SetFloat("_NormalOffset", faceDecalNormalOffset);
        _faceShellMaterial.SetFloat("_NormalCutoff", faceDecalNormalDotCutoff);
        if (emitDebugLog)
        {
            AppendDebugLog(string.Format(
                "UpdateFaceShellProjectorMaterial pos={0} rot={1} orthoSize={2:F4}",
                FormatVector(projector.transform.position),
                FormatEuler(projector.transform.rotation.eulerAngles),
                projector.orthographicSize
            ));
        }
        // Object.Destroy is deferred to the end of the frame, after every value above has been
        // read.
        UnityEngine.Object.Destroy(cameraObject);
    }

    private void OnDestroy()
    {
        // Cancels cache warming first so that no pending work touches textures while they are
        // being cleared.
        CancelExpressionCacheWarming();
        ClearAllCachedTextures();
        ClearNeutralBakedMeshSnapshot();
        if (_originalProjectionTextureReadable != null)
        {
            UnityEngine.Object.Destroy(_originalProjectionTextureReadable);
            _originalProjectionTextureReadable = null;
        }
    }

    /// <summary>
    /// Creates the curved patch under the head bone once; ApplyPatchPose poses it. A patch lost
    /// with an earlier model is built again.
    /// </summary>
    private void EnsurePatchObjects()
    {
        // Unity's overloaded equality reports a destroyed object as null, so the component
        // references are cleared and rebuilt below.
        if (patchRoot == null)
        {
            patchRoot = new GameObject("RuntimeFacePatch").transform;
            patchFilter = null;
            patchRenderer = null;
        }
        // Runs on every call with worldPositionStays false, so the local pose is kept relative to
        // the current head bone.
        patchRoot.SetParent(headBone, false);

        if (patchFilter == null)
        {
            patchFilter = patchRoot.gameObject.AddComponent<MeshFilter>();
            patchFilter.sharedMesh = BuildCurvedPatchMesh();
        }

        if (patchRenderer == null)
        {
            patchRenderer = patchRoot.gameObject.AddComponent<MeshRenderer>();
            patchRenderer.sharedMaterial = BuildPatchMaterial();
            patchRenderer.shadowCastingMode = ShadowCastingMode.Off;
            patchRenderer.receiveShadows = false;
            // The new material has no texture yet, so texture assignment must run again.
            _patchTextureAssigned = false;
        }
    }
}
