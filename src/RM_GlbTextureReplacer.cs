/*
 * Strips runtime suffixes from material names so they match the names stored in the GLB; null or
 * blank input gives empty.
 */
using System;

/// <summary>
/// GLB のテクスチャ差し替えで使うマテリアル名の扱い。
/// </summary>
public static class RM_GlbTextureReplacer
{
    /// <summary>
    /// 実行時に付く " (Instance)" と "(Clone)" を末尾から取り除き、GLB に記録された名前に揃える。
    /// </summary>
    public static string NormalizeRuntimeMaterialName(string materialName)
    {
        if (string.IsNullOrWhiteSpace(materialName))
        {
            return string.Empty;
        }

        string name = materialName.Trim();
        bool stripped = true;
        // Stripping repeats until nothing is removed and is case-sensitive, so "Skin(Clone)
        // (Instance)" becomes "Skin" and stacked suffixes all go.
        while (stripped)
        {
            stripped = false;
            foreach (string suffix in new[] { "(Instance)", "(Clone)" })
            {
                if (name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - suffix.Length).TrimEnd();
                    stripped = true;
                }
            }
        }
        return name;
    }
}
