/*
 * Reads an error body with JsonUtility only after checking that it starts with '{' once leading
 * whitespace is skipped. Non-JSON input, a failed parse or a missing field all come back as an
 * empty string, never null, so callers can compare results directly.
 */
using System;
using UnityEngine;

/// <summary>
/// Backend のエラー応答 {"errorCode":"...","message":"..."} を読む。
/// </summary>
public static class RM_ApiError
{
    [Serializable]
    private sealed class Body
    {
        public string errorCode;
        public string error;
        public string message;
    }

    /// <summary>機械可読のエラーコード（errorCode、無ければ error）。JSON でなければ空文字。</summary>
    public static string ExtractErrorCode(string rawBody)
    {
        Body body = Parse(rawBody);
        if (body == null)
        {
            return string.Empty;
        }
        // errorCode wins when it is non-blank; otherwise error is used. For example {"error":"
        // quota "} gives "quota", and a body with neither key gives "".
        return !string.IsNullOrWhiteSpace(body.errorCode) ? body.errorCode.Trim() : (body.error ?? string.Empty).Trim();
    }

    /// <summary>利用者に見せるエラーメッセージ。JSON でない/無い場合は空文字。</summary>
    public static string ExtractMessage(string rawBody)
    {
        return (Parse(rawBody)?.message ?? string.Empty).Trim();
    }

    private static Body Parse(string rawBody)
    {
        if (string.IsNullOrWhiteSpace(rawBody) || !rawBody.TrimStart().StartsWith("{", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            return JsonUtility.FromJson<Body>(rawBody);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
