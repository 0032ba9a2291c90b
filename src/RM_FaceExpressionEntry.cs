using System;

/// <summary>
/// 表情ライブラリ（expression_library.json）の 1 件。JsonUtility で読み書きするため公開フィールドのみ。
/// 日時は DateTime.ToString("o") の文字列で持つ。
/// </summary>
[Serializable]
public sealed class RM_FaceExpressionEntry
{
    public string key;
    public string label;
    public string prompt;
    public bool isBuiltIn;
    public bool disabledInStreaming;
    public string createdAtIso;
    public string updatedAtIso;
}
