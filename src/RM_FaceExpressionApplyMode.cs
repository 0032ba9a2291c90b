/// <summary>
/// 表情の反映方法。
/// </summary>
public enum RM_FaceExpressionApplyMode
{
    // 顔の前に置いた曲面パッチへ表情画像を貼る
    PatchOverlay,
    // 表情画像を顔メッシュの UV へ投影し、顔マテリアルのテクスチャを差し替える
    ProjectToTexture,
}
