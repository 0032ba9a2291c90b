/*
 * Holds the jobs array of a setup-job list reply, starting empty rather than null.
 */
using System;
using System.Collections.Generic;

/// <summary>セットアップジョブ一覧の応答 {"jobs":[...]}（新しい順）。</summary>
[Serializable]
public sealed class RM_CloudAituberSetupJobListResponse
{
    public List<RM_CloudAituberSetupJob> jobs = new List<RM_CloudAituberSetupJob>();
}
