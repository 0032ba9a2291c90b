using System;

/// <summary>JWT のペイロードのうちアプリが読むクレーム。</summary>
[Serializable]
public sealed class RM_CognitoTokenClaims
{
    public string sub;
    public string email;
    /// <summary>有効期限（Unix 秒）。0 なら不明。</summary>
    public long exp;
}
