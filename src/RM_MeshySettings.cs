/*
 * Serialized settings for generating face expression images. Both getters trim their values and
 * treat blank values as missing.
 */
using System;
using UnityEngine;

/// <summary>
/// 表情画像の生成に使う画像編集モデルの設定。
/// </summary>
[Serializable]
public sealed class RM_MeshySettings
{
    [SerializeField] private string faceExpressionImageModelId = "gpt-image-2.6-sunburst";
    [SerializeField] private string faceExpressionImageDisplayName = string.Empty;

    public string GetFaceExpressionImageModelId()
    {
        // A blank or whitespace-only id becomes an empty string, so callers should check for empty
        // rather than null.
        return string.IsNullOrWhiteSpace(faceExpressionImageModelId) ? string.Empty : faceExpressionImageModelId.Trim();
    }

    /// <summary>
    /// 表示名が空ならモデルIDをそのまま表示名にする。
    /// </summary>
    public string GetFaceExpressionImageDisplayName()
    {
        // When both fields are blank, the result is an empty string.
        return string.IsNullOrWhiteSpace(faceExpressionImageDisplayName) ? GetFaceExpressionImageModelId() : faceExpressionImageDisplayName.Trim();
    }
}
