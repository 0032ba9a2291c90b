/// <summary>
/// 組み込みの表情プリセット。key は保存名、label は表示名、prompt は表情の説明。
/// </summary>
public sealed class RM_FaceExpressionPreset
{
    public readonly string key;
    public readonly string label;
    public readonly string prompt;

    /// <summary>
    /// Stores the three values as given; the fields are readonly, so a preset cannot change after
    /// construction.
    /// </summary>
    public RM_FaceExpressionPreset(string key, string label, string prompt)
    {
        this.key = key;
        this.label = label;
        this.prompt = prompt;
    }
}
