/*
 * Waits one player-loop step at the given timing and reports cancellation as a false result
 * instead of an exception.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

/// <summary>
/// キャンセルを例外ではなく戻り値で受け取るための UniTask 補助。
/// </summary>
public static class UniTaskCancelHelpers
{
    /// <summary>
    /// 指定タイミングまで待つ。キャンセルされたら false を返し、例外は投げない。
    /// </summary>
    public static async UniTask<bool> YieldOrCanceled(PlayerLoopTiming timing, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return false;
        }
        try
        {
            await UniTask.Yield(timing, ct);
        }
        catch (System.OperationCanceledException)
        {
            return false;
        }
        // A token cancelled just as the yield completed normally still gives false here.
        return !ct.IsCancellationRequested;
    }
}
