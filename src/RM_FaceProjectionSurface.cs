/*
 * Decides which mesh faces count as capturable face surface by looking for import-added tokens
 * anywhere in material names, ignoring case. IsAuxiliary is the base test. IsAuxiliaryOnly and
 * BuildCaptureVertexMask apply it per renderer and per submesh. TryGetSplitNeckFloor uses them to
 * find neck-only pieces and report their top edge in head-mesh space.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// モデルのどの面を「撮影・投影してよい顔」とみなすかの判定。
/// モデル取り込みが付ける補助マテリアル（元画像の切れ端 ContextFragment、首のつなぎ NeckConnection / NeckSeam）は顔として扱わない。
/// </summary>
public static class RM_FaceProjectionSurface
{
    private const string ContextFragmentToken = "ContextFragment";
    // 旧版の取り込みが付けた、首の色を近似したつなぎ
    private const string LegacyNeckConnectionToken = "NeckConnection";
    // 頭と体を分けた継ぎ目を埋めるつなぎ
    private const string SeamNeckConnectionToken = "NeckSeam";

    public static bool IsContextFragment(string name)
    {
        return ContainsToken(name, ContextFragmentToken);
    }

    public static bool IsLegacyNeckConnection(string materialName)
    {
        return ContainsToken(materialName, LegacyNeckConnectionToken);
    }

    public static bool IsAuxiliary(Material material)
    {
        return material != null && (IsContextFragment(material.name) || IsNeckConnection(material.name));
    }

    /// <summary>
    /// 補助マテリアルしか持たないレンダラー（首のつなぎだけの部品など）。
    /// </summary>
    public static bool IsAuxiliaryOnly(SkinnedMeshRenderer renderer)
    {
        Material[] materials = renderer != null ? renderer.sharedMaterials : null;
        // This needs at least one auxiliary material and no non-null face material; an empty array
        // or one with only null slots gives false.
        return materials != null && materials.Any(IsAuxiliary) && materials.All(m => m == null || IsAuxiliary(m));
    }

    /// <summary>
    /// 頂点ごとに、顔の面として撮影してよいかを返す。補助マテリアルが無ければ null（全頂点を使う）。
    /// </summary>
    public static bool[] BuildCaptureVertexMask(SkinnedMeshRenderer renderer)
    {
        Mesh mesh = renderer != null ? renderer.sharedMesh : null;
        Material[] materials = renderer != null ? renderer.sharedMaterials : null;
        // GetTriangles needs a readable mesh, and a null result tells callers to use every vertex.
        if (mesh == null || !mesh.isReadable || materials == null || !materials.Any(IsAuxiliary))
        {
            return null;
        }

        bool[] mask = new bool[mesh.vertexCount];
        // Submeshes past the material array are skipped, so their vertices stay false; a null
        // material slot counts as face.
        for (int subMesh = 0; subMesh < mesh.subMeshCount && subMesh < materials.Length; subMesh++)
        {
            if (IsAuxiliary(materials[subMesh]))
            {
                continue;
            }
            foreach (int index in mesh.GetTriangles(subMesh))
            {
                // A vertex shared by an auxiliary submesh and a face submesh ends up true.
                mask[index] = true;
            }
        }
        return mask;
    }

    public static bool HasSeamNeckConnection(Transform modelRoot)
    {
        // Inactive children and every renderer type are included, but only the seam token is
        // checked, not the legacy one.
        return modelRoot != null && modelRoot.GetComponentsInChildren<Renderer>(true)
            .Any(r => r.sharedMaterials.Any(m => m != null && ContainsToken(m.name, SeamNeckConnectionToken)));
    }

    /// <summary>
    /// 首が別部品に分かれたモデルで、首のつなぎ部品の上端（＝頭の切れ目）を頭メッシュ空間の Y で返す。
    /// </summary>
    public static bool TryGetSplitNeckFloor(Transform modelRoot, Transform headBone, Matrix4x4 meshToHeadLocal, out float splitNeckFloor)
    {
        splitNeckFloor = float.NegativeInfinity;
        if (modelRoot == null || headBone == null)
        {
            return false;
        }

        Matrix4x4 worldToMesh = (headBone.localToWorldMatrix * meshToHeadLocal).inverse;
        bool found = false;
        foreach (SkinnedMeshRenderer renderer in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Only renderers made purely of auxiliary materials that include a neck connection
            // count; a piece with only context fragments is skipped.
            if (!IsAuxiliaryOnly(renderer) || !renderer.sharedMaterials.Any(m => m != null && IsNeckConnection(m.name)))
            {
                continue;
            }
            Bounds bounds = renderer.bounds;
            // The top-centre point of the world bounds is moved into head-mesh space. With several
            // neck pieces the highest wins, so tops of 0.1 and 0.3 give 0.3.
            float top = worldToMesh.MultiplyPoint3x4(bounds.center + Vector3.up * bounds.extents.y).y;
            splitNeckFloor = found ? Mathf.Max(splitNeckFloor, top) : top;
            found = true;
        }
        return found;
    }

    private static bool IsNeckConnection(string name)
    {
        return IsLegacyNeckConnection(name) || ContainsToken(name, SeamNeckConnectionToken);
    }

    private static bool ContainsToken(string value, string token)
    {
        return !string.IsNullOrEmpty(value) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
