/*
 * Carries the body sent to create a setup job. aituberId, label and kind apply to every job, and
 * the remaining fields are grouped by the kind that reads them, so a kind fills only its own
 * group. Strings, arrays and lists all start empty, numbers start at zero and bools start false,
 * so unused groups hold neutral values instead of null. expressionImageRegion is the only member
 * without an initializer.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// セットアップジョブ作成の本文。kind ごとに使う項目だけを埋め、残りは既定値のまま送る。
/// </summary>
[Serializable]
public sealed class RM_CloudAituberSetupJobRequest
{
    public string aituberId = string.Empty;
    public string label = string.Empty;
    /// <summary>
    /// kind decides which group below matters, and this class does not check that the filled fields
    /// match it.
    /// </summary>
    public string kind = string.Empty;

    // ExpressionImage
    public string expressionKey = string.Empty;
    public string expressionLabel = string.Empty;
    public string expressionPrompt = string.Empty;
    public string expressionChainBaseKey = string.Empty;
    public string expressionMouthShapeKey = string.Empty;
    public string[] expressionChainMouthShapes = Array.Empty<string>();
    public RM_ExpressionImageRegion expressionImageRegion;
    public string sourceImageDataUri = string.Empty;
    public string sourceFileName = string.Empty;
    public string sourceContentType = string.Empty;

    // VoiceSample / VoiceDesignPreview / VoiceChangerTrain
    public string voiceReferenceId = string.Empty;
    public string voiceText = string.Empty;
    /// <summary>
    /// Speed and volume start at 0, and nothing in this class substitutes another value, so a kind
    /// that uses them must set them.
    /// </summary>
    public float voiceSpeed;
    public float voiceVolume;
    public string voiceDesignCaption = string.Empty;
    public string voicePreviewText = string.Empty;
    public int voicePreviewCandidateCount;
    public string voiceReferenceSetupJobId = string.Empty;
    public int voiceReferenceCandidateIndex;
    public string voiceModelDisplayName = string.Empty;

    // ClipDirection
    public float clipVideoDurationSec;
    public float clipRangeStartSec;
    public float clipRangeEndSec;
    public int clipDesiredCount;
    public int clipTargetDurationSec;
    public string clipPresetStyle = string.Empty;
    public string clipLayoutMode = string.Empty;
    public string clipLanguage = string.Empty;
    public string clipTitleHint = string.Empty;
    /// <summary>
    /// The lists start empty, so callers can add segments, peaks or silences without creating the
    /// lists first.
    /// </summary>
    public List<RM_ClipTranscriptSegment> clipTranscriptSegments = new List<RM_ClipTranscriptSegment>();
    public List<RM_ClipAudioPeak> clipAudioPeaks = new List<RM_ClipAudioPeak>();
    public List<RM_ClipSilenceRange> clipSilenceRanges = new List<RM_ClipSilenceRange>();

    // VideoRequest
    public string clientVideoId = string.Empty;
    public string videoPrompt = string.Empty;
    public string videoUsageId = string.Empty;
    public string videoUsageLabel = string.Empty;
    public string videoUsageCustomText = string.Empty;
    public string videoDialogueText = string.Empty;
    public bool videoLipSync;
    public string videoVoiceReferenceId = string.Empty;
    public float videoVoiceSpeed;
    public float videoVoiceVolume;
    public int videoDurationSec;
    public string videoFirstFrameDataUri = string.Empty;
    public string videoLastFrameDataUri = string.Empty;
    public string streamingPresetId = string.Empty;
    public string streamingPresetLabel = string.Empty;
    public bool videoTransparentBackground;

    // BackgroundImage / CharacterInputImage
    public string backgroundPrompt = string.Empty;
    public string backgroundReferenceImageDataUri = string.Empty;
    public string backgroundReferenceMaskDataUri = string.Empty;
    public string characterFeaturePrompt = string.Empty;
}
