using System;

/// <summary>
/// Backend の AITuber セットアップジョブ（表情画像・ボイス・切り抜き演出など）の状態。
/// status は "Queued" → "Running" → "Succeeded"/"Failed" と進む。
/// </summary>
[Serializable]
public sealed class RM_CloudAituberSetupJob
{
    public string jobId;
    public string kind;
    public string label;
    public string status;
    public int stageIndex;
    public int totalStages;
    /// <summary>現在段階の進み具合（0〜1）。</summary>
    public float progress;
    /// <summary>サーバーの段階名（RM_Loc.TServerLabel で翻訳して表示する）。</summary>
    public string stageLabel;
    /// <summary>順番待ちの位置（1始まり、0以下は待ちなし）。</summary>
    public int queuePosition;
    public int pointCost;
    /// <summary>失敗時の理由。</summary>
    public string error;
    /// <summary>切り抜き演出ジョブの結果（本文に含まれる場合）。</summary>
    public RM_ClipDirectionPlan resultClipPlan;
    /// <summary>切り抜き演出の結果を別ファイルで返す場合のURL。</summary>
    public Asset resultClipPlanAsset;

    [Serializable]
    public sealed class Asset
    {
        public string url;
    }
}
