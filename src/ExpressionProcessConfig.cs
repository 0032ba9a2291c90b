/// <summary>
/// 表情画像の後処理（黒背景の除去・位置合わせ・色合わせ）の設定。
/// ワーカースレッドへ渡す前にメインスレッドで値を写し取る。
/// </summary>
public sealed class ExpressionProcessConfig
{
    /// <summary>
    /// No field has an initializer, so a new instance has every flag off and every number at zero
    /// until the caller sets them.
    /// </summary>
    public bool KeyBlackWithNeutralAlpha;
    public bool AlignExpressionToNeutral;
    public bool MatchExpressionColorToNeutral;
    public bool CaptureAlignedDiagnostic;
    // 0..255 のアルファ閾値
    public float AlphaThreshold;
    public int AlignmentPreviewSize;
    public float AlignmentScaleSearchRange;
    public int AlignmentTranslationSearchPx;
}
