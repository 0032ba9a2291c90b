/*
 * Fetches the user's stored AITuber generation jobs with a single GET to the backend. A failed
 * request becomes an InvalidOperationException with a localized message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// サーバーに保存された AITuber 生成ジョブを扱う。
/// </summary>
public static class RM_CloudAituberGenerationService
{
    private const string GenerationJobsPath = "/app/aituber-generation-jobs";

    [Serializable]
    public sealed class JobListResponse
    {
        public List<RM_CloudAituberGenerationJob> jobs = new List<RM_CloudAituberGenerationJob>();
    }

    /// <summary>自分の生成ジョブの一覧。通信・HTTPエラーは例外にする。</summary>
    public static async UniTask<JobListResponse> ListGenerationJobsAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, GenerationJobsPath, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("生成状態を取得できませんでした: {0}", result.errorMessage));
        }
        // A null parse result becomes an empty job list, so callers never receive null.
        return JsonUtility.FromJson<JobListResponse>(result.rawBody) ?? new JobListResponse();
    }
}
