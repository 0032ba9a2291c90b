/// <summary>
/// リップシンク用の口形。key は表情キーの接尾辞（"natural__a" の "a"）、label は表示名。
/// </summary>
public sealed class RM_FaceLipSyncMouthShape
{
    public readonly string key;
    public readonly string label;

    public RM_FaceLipSyncMouthShape(string key, string label)
    {
        this.key = key;
        this.label = label;
    }
}
