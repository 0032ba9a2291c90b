/*
 * Builds typed setup-job requests, submits them to the cloud backend, reads them back and formats
 * their progress for display. Each Create*Async method fills one RM_CloudAituberSetupJobRequest,
 * replaces null or blank inputs with defaults, and inlines local files as base64 data URIs. It
 * then hands the request to CreateSetupJobAsync, which checks the API session, posts the JSON,
 * turns failures into telemetry plus exceptions, and reports the accepted job's point cost to
 * RM_PointWallet. ListSetupJobsAsync and GetSetupJobAsync are used to poll job state afterwards.
 * ResolveClipDirectionPlanAsync pulls a finished clip plan either from the job itself or from its
 * asset URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Raised when the backend's advertised expression-region version does not match the region the
/// client is sending; its message is a fixed localized "service is updating, try again later" text.
/// </summary>
public sealed class RM_ExpressionServiceOutdatedException : InvalidOperationException
{
    public RM_ExpressionServiceOutdatedException()
        : base(RM_Loc.T("表情生成サービスを更新中です。時間をおいてもう一度お試しください。"))
    {
    }
}

public static class RM_CloudAituberSetupJobService
{
    /// <summary>
    /// Upper bound on a normalized id; longer ids are cut to this length after trimming.
    /// </summary>
    private const int MaxAituberIdLength = 96;

    /// <summary>
    /// Keeps ASCII letters, digits, '_' and '-'; every other character becomes '_', runs of '_'
    /// collapse to one, and edge underscores are trimmed. Example: "  My Char!! " trims to "My
    /// Char!!", maps to "My_Char_" (the second '!' is dropped as a repeated '_'), then trims to
    /// "My_Char". Input with no ASCII-safe characters, such as an all-Japanese name, returns an
    /// empty string.
    /// </summary>
    public static string NormalizeAituberId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(value.Length);
        var normalized = value.Trim();
        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];
            var safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
            var output = safe ? c : '_';
            // The test is on the output character, so underscores already present in the input
            // collapse the same way as replaced characters.
            if (output == '_' && sb.Length > 0 && sb[sb.Length - 1] == '_')
            {
                continue;
            }
            sb.Append(output);
        }
        // Trimming happens before the length cut, so the 96-character limit is measured on the
        // trimmed id.
        var safeId = sb.ToString().Trim('_');
        return safeId.Length <= MaxAituberIdLength
            ? safeId
            : safeId.Substring(0, MaxAituberIdLength);
    }

    /// <summary>
    /// Runs ApplyEditorAdminUserApiIfNeeded before CanUseAppApi so that the check sees whatever
    /// that call applies to the config.
    /// </summary>
    public static bool CanUseSetupJobApi(RM_CloudStreamingApiConfig apiConfig)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        return RM_CloudAituberCharacterService.CanUseAppApi(apiConfig);
    }

    /// <summary>
    /// Adds a compatibility step before building the request: the backend's /health body must
    /// report the same expressionImageRegionVersion as the supplied region. The region is required.
    /// Expression keys and mouth-shape data are passed through with nulls turned into empty values.
    /// </summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateExpressionImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string expressionKey,
        string expressionLabel,
        string expressionPrompt,
        string sourceImagePath,
        RM_ExpressionImageRegion expressionImageRegion,
        CancellationToken ct,
        string expressionChainBaseKey = "",
        string expressionMouthShapeKey = "",
        string[] expressionChainMouthShapes = null)
    {
        if (expressionImageRegion == null)
        {
            throw new ArgumentNullException(nameof(expressionImageRegion));
        }
        // The health check runs before the source file is read and before anything is posted, so a
        // version mismatch never creates a job.
        var health = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, "/health", ct);
        if (!health.ok)
        {
            throw new InvalidOperationException($"Backend /health の取得に失敗しました: {health.errorMessage}");
        }
        // A missing field deserializes to null, which matches only a region whose version is also
        // null; the comparison is ordinal and case-sensitive.
        var capabilities = JsonUtility.FromJson<ExpressionCapabilities>(health.rawBody);
        if (!string.Equals(
                capabilities?.expressionImageRegionVersion,
                expressionImageRegion.version,
                StringComparison.Ordinal))
        {
            throw new RM_ExpressionServiceOutdatedException();
        }
        // The job label falls back to a localized default when expressionLabel is blank, while the
        // expressionLabel field keeps the caller's value. BuildDataUriFromFile throws
        // FileNotFoundException here if the source image path is blank or missing.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(expressionLabel) ? RM_Loc.T("表情画像生成") : expressionLabel,
            kind = "ExpressionImage",
            expressionKey = expressionKey ?? string.Empty,
            expressionLabel = expressionLabel ?? string.Empty,
            expressionPrompt = expressionPrompt ?? string.Empty,
            expressionChainBaseKey = expressionChainBaseKey ?? string.Empty,
            expressionMouthShapeKey = expressionMouthShapeKey ?? string.Empty,
            expressionChainMouthShapes = expressionChainMouthShapes ?? Array.Empty<string>(),
            expressionImageRegion = expressionImageRegion,
            sourceImageDataUri = BuildDataUriFromFile(sourceImagePath),
            sourceFileName = Path.GetFileName(sourceImagePath),
            sourceContentType = GuessMime(Path.GetExtension(sourceImagePath))
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceSampleJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string label,
        string referenceId,
        string text,
        float speed,
        float volume,
        CancellationToken ct)
    {
        // Speed and volume are forwarded exactly as given; only the strings are null-guarded.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("サンプルボイス生成") : label,
            kind = "VoiceSample",
            voiceReferenceId = referenceId ?? string.Empty,
            voiceText = text ?? string.Empty,
            voiceSpeed = speed,
            voiceVolume = volume
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceDesignPreviewJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string voiceDesignCaption,
        string previewText,
        int candidateCount,
        CancellationToken ct)
    {
        // The candidate count becomes 3 when zero or negative, otherwise it is clamped to 1..3.
        // For example, 5 becomes 3, 2 stays 2 and -1 becomes 3.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("試聴ボイス生成"),
            kind = "VoiceDesignPreview",
            voiceDesignCaption = voiceDesignCaption ?? string.Empty,
            voicePreviewText = previewText ?? string.Empty,
            voicePreviewCandidateCount = Mathf.Clamp(candidateCount <= 0 ? 3 : candidateCount, 1, 3)
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceChangerTrainJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string referenceSetupJobId,
        int referenceCandidateIndex,
        string voiceDesignCaption,
        string modelDisplayName,
        CancellationToken ct)
    {
        // A negative candidate index is raised to 0; the reference job id and caption pass through
        // with nulls turned into empty strings.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("ボイスモデル学習"),
            kind = "VoiceChangerTrain",
            voiceReferenceSetupJobId = referenceSetupJobId ?? string.Empty,
            voiceReferenceCandidateIndex = Mathf.Max(0, referenceCandidateIndex),
            voiceDesignCaption = voiceDesignCaption ?? string.Empty,
            voiceModelDisplayName = modelDisplayName ?? string.Empty
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateClipDirectionJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_ClipTranscriptCacheData transcript,
        int desiredCount,
        int targetDurationSec,
        string presetStyle,
        string layoutMode,
        string titleHint,
        CancellationToken ct)
    {
        // The transcript is required because its duration, range, language and analysis lists feed
        // the request directly.
        if (transcript == null)
        {
            throw new ArgumentNullException(nameof(transcript));
        }
        // Uses the fixed aituberId "clip_editor". Count is clamped to 1..10 and target length to
        // 15..180 seconds, so 0 becomes 1 and 300 becomes 180. Blank style, layout or transcript
        // language fall back to "pop_chat", "vertical_blur" and "ja". Null transcript lists become
        // empty lists, so the JSON always carries arrays.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = "clip_editor",
            label = RM_Loc.T("切り抜き演出生成"),
            kind = "ClipDirection",
            clipVideoDurationSec = transcript.videoDurationSec,
            clipRangeStartSec = transcript.rangeStartSec,
            clipRangeEndSec = transcript.rangeEndSec,
            clipDesiredCount = Mathf.Clamp(desiredCount, 1, 10),
            clipTargetDurationSec = Mathf.Clamp(targetDurationSec, 15, 180),
            clipPresetStyle = string.IsNullOrWhiteSpace(presetStyle) ? "pop_chat" : presetStyle,
            clipLayoutMode = string.IsNullOrWhiteSpace(layoutMode) ? "vertical_blur" : layoutMode,
            clipLanguage = string.IsNullOrWhiteSpace(transcript.language) ? "ja" : transcript.language,
            clipTitleHint = titleHint ?? string.Empty,
            clipTranscriptSegments = transcript.segments ?? new List<RM_ClipTranscriptSegment>(),
            clipAudioPeaks = transcript.audioPeaks ?? new List<RM_ClipAudioPeak>(),
            clipSilenceRanges = transcript.silenceRanges ?? new List<RM_ClipSilenceRange>()
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>
    /// Lookup order: an inline plan with at least one clip wins; otherwise the plan is downloaded
    /// from resultClipPlanAsset.url. A null job returns null.
    /// </summary>
    public static async UniTask<RM_ClipDirectionPlan> ResolveClipDirectionPlanAsync(
        RM_CloudAituberSetupJob job,
        CancellationToken ct)
    {
        if (job == null)
        {
            return null;
        }
        if (job.resultClipPlan != null && job.resultClipPlan.clips != null && job.resultClipPlan.clips.Count > 0)
        {
            return job.resultClipPlan;
        }
        var url = job.resultClipPlanAsset?.url;
        if (string.IsNullOrWhiteSpace(url))
        {
            // With no asset URL, the inline plan is returned as-is, even if it is null or has no
            // clips.
            return job.resultClipPlan;
        }
        using (var req = UnityWebRequest.Get(url))
        {
            // Sets UnityWebRequest's timeout of 60 seconds; ct cancels the await, and any
            // non-Success result throws with the request's error text.
            req.timeout = 60;
            await req.SendWebRequest().ToUniTask(cancellationToken: ct);
            if (req.result != UnityWebRequest.Result.Success)
            {
                throw new InvalidOperationException(RM_Loc.T("切り抜き台本の取得に失敗しました: {0}", req.error));
            }
            return JsonUtility.FromJson<RM_ClipDirectionPlan>(req.downloadHandler.text);
        }
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateVideoRequestJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string label,
        string clientVideoId,
        string videoPrompt,
        string usageId,
        string usageLabel,
        string usageCustomText,
        string dialogueText,
        bool lipSync,
        string voiceReferenceId,
        float voiceSpeed,
        float voiceVolume,
        int durationSec,
        string firstFramePath,
        string lastFramePath,
        string presetId,
        string presetLabel,
        CancellationToken ct,
        bool transparentBackground = false)
    {
        // A blank last-frame path reuses the first frame, so a single image serves as both ends of
        // the clip.
        var resolvedLastFramePath = string.IsNullOrWhiteSpace(lastFramePath) ? firstFramePath : lastFramePath;
        // Both frame URIs are read eagerly from disk, so a missing first frame throws
        // FileNotFoundException before any network call. The transparency flag defaults to false
        // when omitted.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("動画生成") : label,
            kind = "VideoRequest",
            clientVideoId = clientVideoId ?? string.Empty,
            videoPrompt = videoPrompt ?? string.Empty,
            videoUsageId = usageId ?? string.Empty,
            videoUsageLabel = usageLabel ?? string.Empty,
            videoUsageCustomText = usageCustomText ?? string.Empty,
            videoDialogueText = dialogueText ?? string.Empty,
            videoLipSync = lipSync,
            videoVoiceReferenceId = voiceReferenceId ?? string.Empty,
            videoVoiceSpeed = voiceSpeed,
            videoVoiceVolume = voiceVolume,
            videoDurationSec = durationSec,
            videoFirstFrameDataUri = BuildDataUriFromFile(firstFramePath),
            videoLastFrameDataUri = string.Equals(firstFramePath, resolvedLastFramePath, StringComparison.Ordinal)
                ? BuildDataUriFromFile(firstFramePath)
                : BuildDataUriFromFile(resolvedLastFramePath),
            streamingPresetId = presetId ?? string.Empty,
            streamingPresetLabel = presetLabel ?? string.Empty,
            videoTransparentBackground = transparentBackground
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateBackgroundImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string backgroundPrompt,
        CancellationToken ct,
        string referenceImagePath = null,
        string referenceMaskPath = null)
    {
        // Reference image and mask are optional: a blank path sends an empty string instead of
        // throwing, but a non-blank path to a missing file still throws.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("背景画像生成"),
            kind = "BackgroundImage",
            backgroundPrompt = backgroundPrompt ?? string.Empty,
            backgroundReferenceImageDataUri = string.IsNullOrWhiteSpace(referenceImagePath) ? string.Empty : BuildDataUriFromFile(referenceImagePath),
            backgroundReferenceMaskDataUri = string.IsNullOrWhiteSpace(referenceMaskPath) ? string.Empty : BuildDataUriFromFile(referenceMaskPath)
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateCharacterInputImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string characterFeaturePrompt,
        CancellationToken ct)
    {
        // Sends only the feature prompt; the backend produces the character's input image from it.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("入力画像生成"),
            kind = "CharacterInputImage",
            characterFeaturePrompt = characterFeaturePrompt ?? string.Empty
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateModelRetextureJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        // Carries no parameters beyond the character id and kind.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("テクスチャ書き直し"),
            kind = "ModelRetexture"
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    public static async UniTask<RM_CloudAituberSetupJob> CreateModelRetextureRevertJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        // Same shape as the retexture request but with the revert kind.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("テクスチャを元に戻す"),
            kind = "ModelRetextureRevert"
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>
    /// The shared submit step for every Create*Async method. It checks the session, chooses the
    /// endpoint, posts the JSON, classifies failures, and on success emits "job.created" telemetry
    /// and reports the point cost.
    /// </summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateSetupJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudAituberSetupJobRequest request,
        CancellationToken ct)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        if (!CanUseSetupJobApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("AITuber setup job API session がありません。"));
        }
        var path = apiConfig.appAituberSetupJobsPath;
        // An ExpressionImage request that carries a region goes to a "/face-region-v1" sub-path.
        // TrimEnd avoids a double slash, so "/app/jobs/" becomes "/app/jobs/face-region-v1".
        if (request?.kind == "ExpressionImage" && request.expressionImageRegion != null)
        {
            path = path.TrimEnd('/') + "/face-region-v1";
        }
        // A null request is serialized as an empty request object rather than failing on
        // serialization.
        var result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig,
            path,
            JsonUtility.ToJson(request ?? new RM_CloudAituberSetupJobRequest()),
            ct);
        if (!result.ok)
        {
            // A point shortage is reported as a warning with required and balance values and
            // rethrown as its own exception type, so callers can tell it apart from other
            // failures.
            if (RM_InsufficientPointsException.TryCreate(result, out var shortage))
            {
                RM_Telemetry.TrackWarning("job.rejected_insufficient_points", ("kind", request?.kind ?? string.Empty), ("required", shortage.Required), ("balance", shortage.Balance));
                throw shortage;
            }
            // Any other failure logs an error with the backend's extracted error code, the job
            // kind and the HTTP status.
            RM_Telemetry.TrackError("job.create_failed", RM_ApiError.ExtractErrorCode(result.rawBody),
                result.errorMessage ?? string.Empty, ("kind", request?.kind ?? string.Empty),
                ("status", (int)result.statusCode));
            // Only a 401 gets the extra hint about backend auth modes and token settings; it is
            // appended to whichever message is thrown.
            var authHint = result.statusCode == 401
                ? RM_Loc.T(" /app/* API の認証に失敗しました。Backend が guest モードで起動しているか確認してください。bearerToken を設定している場合は有効なトークンへ更新し、dev-token モードでは ORIGIN_CLOUD_APP_USER_ID も Backend 側と揃えてください。")
                : string.Empty;
            // The backend's own error message is preferred; the generic "code=..." text is used
            // only when that message is blank.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.errorMessage)
                ? RM_Loc.T("セットアップジョブ作成に失敗しました: code={0}{1}", result.statusCode, authHint)
                : result.errorMessage + authHint);
        }
        // A null parse is replaced by an empty response, so the jobId check below also covers
        // unparsable bodies.
        var parsed = JsonUtility.FromJson<RM_CloudAituberSetupJobResponse>(result.rawBody) ?? new RM_CloudAituberSetupJobResponse();
        if (parsed.job == null || string.IsNullOrWhiteSpace(parsed.job.jobId))
        {
            throw new InvalidOperationException(RM_Loc.T("セットアップジョブ作成レスポンスに jobId がありません。"));
        }
        RM_Telemetry.Track("job.created", ("kind", parsed.job.kind ?? string.Empty),
            ("jobId", parsed.job.jobId));
        // The wallet is told about the cost only after a jobId is confirmed, so a rejected or
        // malformed response never reports a charge.
        RM_PointWallet.ApplyJobAccepted(parsed.job.pointCost);
        return parsed.job;
    }

    /// <summary>
    /// Lists jobs, optionally filtered by a trimmed, URL-escaped aituberId query. A blank id
    /// requests the unfiltered list.
    /// </summary>
    public static async UniTask<RM_CloudAituberSetupJobListResponse> ListSetupJobsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        var path = apiConfig.appAituberSetupJobsPath;
        if (!string.IsNullOrWhiteSpace(aituberId))
        {
            path += "?aituberId=" + UnityWebRequest.EscapeURL(aituberId.Trim());
        }
        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.errorMessage)
                ? RM_Loc.T("セットアップジョブ一覧の取得に失敗しました: code={0}", result.statusCode)
                : result.errorMessage);
        }
        // A null parse yields an empty list response instead of null.
        return JsonUtility.FromJson<RM_CloudAituberSetupJobListResponse>(result.rawBody) ?? new RM_CloudAituberSetupJobListResponse();
    }

    /// <summary>
    /// Fetches one job by substituting the escaped, trimmed id into the {jobId} placeholder. A null
    /// config yields an empty path template. The returned job can be null when the body has no job.
    /// </summary>
    public static async UniTask<RM_CloudAituberSetupJob> GetSetupJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException(RM_Loc.T("jobId が空です。"), nameof(jobId));
        }
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        var path = (apiConfig?.appAituberSetupJobPathTemplate ?? string.Empty)
            .Replace("{jobId}", UnityWebRequest.EscapeURL(jobId.Trim()));
        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.errorMessage)
                ? RM_Loc.T("セットアップジョブ取得に失敗しました: code={0}", result.statusCode)
                : result.errorMessage);
        }
        var parsed = JsonUtility.FromJson<RM_CloudAituberSetupJobResponse>(result.rawBody) ?? new RM_CloudAituberSetupJobResponse();
        return parsed.job;
    }

    /// <summary>
    /// Queue status takes precedence over stage progress. Otherwise the label is "label: stage i/n
    /// p%". For example, status "running", a blank stageLabel, stageIndex 2, totalStages 4 and
    /// progress 0.456 give "label: running 2/4 46%".
    /// </summary>
    public static string FormatProgressLabel(RM_CloudAituberSetupJob job)
    {
        if (job == null)
        {
            return RM_Loc.T("セットアップジョブ確認中");
        }
        var queueLabel = FormatQueueWaitingLabel(job);
        if (!string.IsNullOrEmpty(queueLabel))
        {
            return job.label + ": " + queueLabel;
        }
        // Clamping keeps the display sane: a negative index shows 0, a total of 0 shows 1, and
        // progress outside 0..1 is clamped before rounding.
        var stageIndex = Math.Max(0, job.stageIndex);
        var stageTotal = Math.Max(1, job.totalStages);
        var percent = Mathf.RoundToInt(Mathf.Clamp01(job.progress) * 100f);
        var stageLabel = string.IsNullOrWhiteSpace(job.stageLabel) ? job.status : RM_Loc.TServerLabel(job.stageLabel);
        return string.Format("{0}: {1} {2}/{3} {4}%", job.label, stageLabel, stageIndex, stageTotal, percent);
    }

    /// <summary>
    /// queuePosition counts the job itself. A position of 0 or less returns empty (not queued), 1
    /// means "starting soon", and 4 reports 3 waiting ahead.
    /// </summary>
    public static string FormatQueueWaitingLabel(RM_CloudAituberSetupJob job)
    {
        if (job == null || job.queuePosition <= 0)
        {
            return string.Empty;
        }
        var ahead = job.queuePosition - 1;
        if (ahead <= 0)
        {
            return RM_Loc.T("順番待ち中: まもなく開始します");
        }
        return RM_Loc.T("順番待ち中: 実行まで{0}人待ちです", ahead);
    }

    /// <summary>
    /// Reads the whole file into memory and returns "data:&lt;mime&gt;;base64,&lt;payload&gt;". A
    /// blank or nonexistent path throws FileNotFoundException carrying that path.
    /// </summary>
    private static string BuildDataUriFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException(RM_Loc.T("入力ファイルが見つかりません。"), path);
        }
        var bytes = File.ReadAllBytes(path);
        return $"data:{GuessMime(Path.GetExtension(path))};base64,{Convert.ToBase64String(bytes)}";
    }

    /// <summary>
    /// Matching ignores case and a leading dot, so ".JPG" gives image/jpeg. A missing or
    /// unrecognized extension falls back to image/png.
    /// </summary>
    private static string GuessMime(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext))
        {
            return "image/png";
        }

        switch (ext.TrimStart('.').ToLowerInvariant())
        {
            case "jpg":
            case "jpeg":
                return "image/jpeg";
            case "webp":
                return "image/webp";
            case "wav":
                return "audio/wav";
            default:
                return "image/png";
        }
    }

    /// <summary>
    /// Minimal DTO for the /health body; only this one field is read. It needs [Serializable] and a
    /// public field so JsonUtility can fill it.
    /// </summary>
    [Serializable]
    private sealed class ExpressionCapabilities
    {
        public string expressionImageRegionVersion;
    }
}
