using System;

/// <summary>
/// サーバーに保存された AITuber 生成ジョブ（生成途中から再開の一覧の 1 件）。
/// </summary>
[Serializable]
public sealed class RM_CloudAituberGenerationJob
{
    public string jobId;
    public string label;
    /// <summary>Queued / Running / AwaitingSupport / AwaitingAdjustment / AwaitingConnection / AwaitingReview / Succeeded / Failed など。</summary>
    public string status;
    /// <summary>段階名（日本語）。表示は RM_Loc.TServerLabel を通す。</summary>
    public string stageLabel;
    public string createdAtIso;
    /// <summary>問い合わせ待ちでも利用者が再開できるか。</summary>
    public bool supportCanResume;
}
