using System;
using UnityEngine;

/// <summary>
/// Backend がポイント不足でジョブを断ったことを表す（HTTP 402 / errorCode "insufficient_points"）。
/// </summary>
public sealed class RM_InsufficientPointsException : Exception
{
    public const string ErrorCode = "insufficient_points";

    [Serializable]
    private sealed class Body
    {
        public int required;
        public int balance;
    }

    public int Required { get; }
    public int Balance { get; }

    public RM_InsufficientPointsException(int required, int balance)
        : base(RM_Loc.T("ポイントが不足しています（必要: {0} pt / 残高: {1} pt）", required, balance))
    {
        Required = required;
        Balance = balance;
    }

    /// <summary>失敗した応答がポイント不足なら、その必要量と残高を持つ例外を作る。</summary>
    public static bool TryCreate(RM_CloudStreamingClient.Result result, out RM_InsufficientPointsException exception)
    {
        exception = null;
        if (result == null || result.ok)
        {
            return false;
        }
        if (result.statusCode != 402 && !string.Equals(RM_ApiError.ExtractErrorCode(result.rawBody), ErrorCode, StringComparison.Ordinal))
        {
            return false;
        }
        Body body = null;
        try
        {
            body = JsonUtility.FromJson<Body>(result.rawBody);
        }
        catch (Exception)
        {
            // 数値が読めなくてもポイント不足として扱う。
        }
        exception = new RM_InsufficientPointsException(body?.required ?? 0, body?.balance ?? 0);
        return true;
    }
}
