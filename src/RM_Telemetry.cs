/*
 * Writes event records to the Unity log: Track at info level, and TrackWarning and TrackError at
 * warning level, all formatted by Format.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// 利用状況・障害のイベント記録。送信先のテレメトリサーバーは無いため、イベント名と属性をログへ出す。
/// </summary>
public static class RM_Telemetry
{
    public static void Track(string eventName, params (string key, object value)[] properties)
    {
        Debug.Log(Format(eventName, null, null, properties));
    }

    public static void TrackWarning(string eventName, params (string key, object value)[] properties)
    {
        Debug.LogWarning(Format(eventName, null, null, properties));
    }

    public static void TrackError(string eventName, string errorCode, string message, params (string key, object value)[] properties)
    {
        // A null error code and message become empty strings, so Format still prints the errorCode
        // and message fields, which it skips only for a null code.
        Debug.LogWarning(Format(eventName, errorCode ?? string.Empty, message ?? string.Empty, properties));
    }

    private static string Format(string eventName, string errorCode, string message, (string key, object value)[] properties)
    {
        var sb = new StringBuilder("[Telemetry] ").Append(eventName);
        if (errorCode != null)
        {
            sb.Append(" errorCode=").Append(errorCode).Append(" message=").Append(message);
        }
        foreach (var (key, value) in properties ?? System.Array.Empty<(string, object)>())
        {
            // Example: Track("open", ("id", 3)) logs "[Telemetry] open id=3"; a null value prints
            // nothing after '='.
            sb.Append(' ').Append(key).Append('=').Append(value);
        }
        return sb.ToString();
    }
}
