/*
 * Wraps the single job returned by setup-job create or fetch calls.
 */
using System;

/// <summary>セットアップジョブの作成・取得の応答 {"job":{...}}。</summary>
[Serializable]
public sealed class RM_CloudAituberSetupJobResponse
{
    public RM_CloudAituberSetupJob job;
}
