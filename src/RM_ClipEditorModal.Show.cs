using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
    /// <summary>
    /// 切り抜き編集ウィンドウを開き、閉じられるまで待つ。
    /// ウィンドウを組み立てる部分がまだ無いため、いまは開かずに終わる。
    /// </summary>
    public static UniTask ShowAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Debug.LogWarning("[ClipEditor] 切り抜き編集ウィンドウはまだ開けません。");
        return UniTask.CompletedTask;
    }
}
