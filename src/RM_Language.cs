/// <summary>UI の表示言語。</summary>
public enum RM_Language
{
    Japanese,
    English,
    ChineseSimplified,
}
