/*
 * Serializable data model for clip editing. A transcript cache holds speech segments with peak
 * levels, audio peaks and silence ranges for a source file. A direction plan holds candidate
 * clips, and each clip carries its own timed captions, side notes, effects, sound effects, cut and
 * keep ranges and a thumbnail plan. Fields are public and most have initializers, so any field a
 * deserializer leaves unset keeps its default and the lists start empty instead of null. Two
 * static catalogs map string ids to display data with case-insensitive linear scans, and both fall
 * back instead of throwing on an unknown id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class RM_ClipTranscriptSegment
{
    public float startSec;
    public float endSec;
    public string text;
    /// <summary>
    /// Any segment whose level is never assigned reads as -60 dB.
    /// </summary>
    public float peakDb = -60f;           // 区間内の最大音量(dB)
}

[Serializable]
public sealed class RM_ClipAudioPeak
{
    public float atSec;
    public float peakDb;
    public float rmsDb;
}

[Serializable]
public sealed class RM_ClipSilenceRange
{
    public float startSec;
    public float endSec;
}

[Serializable]
public sealed class RM_ClipKeepSegment
{
    public float startSec;
    public float endSec;
}

[Serializable]
public sealed class RM_ClipCaptionEvent
{
    public string eventId;
    public float startSec;
    public float endSec;
    public string text;
    public string highlightWord;
    /// <summary>
    /// Stored as a plain string id. The editor's CaptionStyleIds array holds the same five ids in
    /// the same order, so a new style must be added in both places.
    /// </summary>
    public string style = "normal";                 // normal / bubble / shout / tsukkomi / thought
    /// <summary>
    /// Must be one of the editor's TailDirIds for its picker to find it; "bottom_right" is index 0
    /// there.
    /// </summary>
    public string tailDirection = "bottom_right";
    public string animation = "pop";
    /// <summary>
    /// Matches the editor's ColorPresetIds, where "white" is index 0.
    /// </summary>
    public string colorPreset = "white";
    public bool enabled = true;
}

[Serializable]
public sealed class RM_ClipVisualEffectEvent
{
    public string eventId;
    public float startSec;
    public float endSec;
    /// <summary>
    /// Matches the editor's EffectTypeIds, where "zoom_in" is index 0.
    /// </summary>
    public string effectType = "zoom_in";
    public float intensity = 0.75f;
    public bool enabled = true;
}

[Serializable]
public sealed class RM_ClipSfxEvent
{
    public string eventId;
    public float atSec;
    /// <summary>
    /// "don" is RM_ClipSfxCatalog.All[0], which is also what IndexOf returns for an unknown id.
    /// </summary>
    public string sfxId = "don";
    public float volume = 0.75f;
    public bool enabled = true;
}

[Serializable]
public sealed class RM_ClipSideNoteEvent
{
    public string eventId;
    public float startSec;
    public float endSec;
    public string text;
    public string colorPreset = "yellow";
    public bool enabled = true;
}

[Serializable]
public sealed class RM_ClipCutRange
{
    public string cutId;
    public float startSec;
    public float endSec;
    public bool isAuto;
    public bool enabled = true;
    /// <summary>
    /// Starts as an empty string rather than null, so the text is usable even when no reason was
    /// set.
    /// </summary>
    public string reason = string.Empty;
}

[Serializable]
public sealed class RM_ClipThumbnailPlan
{
    public float frameSec;
    public bool showSweatIcon;
    public float framePanX;
    public float framePanY;
    public float headlineOffsetX;
    public float headlineOffsetY;
    public float catchOffsetX;
    public float catchOffsetY;
    public float tag1OffsetX;
    public float tag1OffsetY;
    public float tag2OffsetX;
    public float tag2OffsetY;
    public float brightness;
    /// <summary>
    /// "listener_band" is the catalog's first entry, which is also what
    /// RM_ClipThumbnailTemplateCatalog.Get returns for an unknown id.
    /// </summary>
    public string templateId = "listener_band";
    public float frame2Sec = -1f;         // -1=未設定
    public string topHeadline = string.Empty;
    public string mainCatch = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so tags can be added without a null check.
    /// </summary>
    public List<string> accentTags = new List<string>();
    public string comment1 = string.Empty;
    public string comment2 = string.Empty;

    public string fontId = "dela";
    public string colorTheme = "yellow_lime";
    public float frameZoom = 1f;
    public float headlineScale = 1f;
    public float catchScale = 1f;
    public float strokeWeight = 1f;
    /// <summary>
    /// A negative value leaves the template's DefaultSpeedLines in force. For example, left_impact
    /// has a default of 0.55, while a value of 0.9 here replaces it.
    /// </summary>
    public float speedLinesIntensity = -1f;               // >=0 で集中線強度を上書き(0〜1)
    public float vignetteIntensity = -1f;                 // >=0 でビネット強度を上書き(0〜1)
}

/// <summary>サムネイル候補テンプレート（①〜⑩）。</summary>
public static class RM_ClipThumbnailTemplateCatalog
{
    /// <summary>
    /// The array index follows the circled numbers in the labels, and entry 0 is the fallback for
    /// unknown ids.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry("listener_band",   "①リスナーコメ帯",        "yellow_lime", "dela",   0f,    0.12f),
        new Entry("left_impact",     "②左デカ文字＋集中線",     "yellow_lime", "dela",   0.55f, 0.25f),
        new Entry("breaking_news",   "③ニュース速報・号外",     "white_gold",  "gothic", 0f,    0.22f),
        new Entry("warning_hazard",  "④赤黒警告・放送事故",     "red_fire",    "dela",   0.4f,  0.52f),
        new Entry("pop_cute",        "⑤ポップ雑談・丸文字",     "pink_pop",    "pop",    0f,    0.08f),
        new Entry("center_mega",     "⑥ど真ん中1ワード極大",     "yellow_lime", "dela",   0.35f, 0.35f),
        new Entry("manga_bubble",    "⑦漫画コマ・吹き出し",     "red_fire",    "dela",   0.25f, 0.10f),
        new Entry("cinema_despair",  "⑧シネマ黒帯・絶望/名言", "cyan_neon",   "mincho", 0f,    0.45f),
        new Entry("split_vs",        "⑨2フレーム対比(前後/VS)", "yellow_lime", "dela",   0.20f, 0.18f),
        new Entry("mystery_blur",    "⑩伏せ字ミステリー煽り",   "red_fire",    "gothic", 0.25f, 0.35f),
    };

    public readonly struct Entry
    {
        public readonly string Id;
        public readonly string LabelJa;
        public readonly string DefaultColorTheme;
        public readonly string DefaultFontId;
        public readonly float DefaultSpeedLines;                            // 既定集中線強度(0〜1)
        public readonly float DefaultVignette;                              // 既定ビネット強度(0〜1)

        public Entry(string id, string labelJa, string defaultColorTheme, string defaultFontId, float defaultSpeedLines, float defaultVignette)
        {
            Id = id; LabelJa = labelJa; DefaultColorTheme = defaultColorTheme; DefaultFontId = defaultFontId;
            DefaultSpeedLines = defaultSpeedLines; DefaultVignette = defaultVignette;
        }
    }

    /// <summary>
    /// Scans entries in order, comparing ids case-insensitively, so "SPLIT_VS" finds split_vs. A
    /// null or unmatched id matches nothing and returns All[0] (listener_band), so callers always
    /// get an entry.
    /// </summary>
    public static Entry Get(string templateId)
    {
        for (int i = 0; i < All.Length; i++) if (string.Equals(All[i].Id, templateId, StringComparison.OrdinalIgnoreCase)) return All[i];
        return All[0];
    }
}

[Serializable]
public sealed class RM_ClipDirectionPlan
{
    public string schemaVersion = "clip-direction:v1";
    public float videoDurationSec;
    public float rangeStartSec;
    public float rangeEndSec;
    // 演出テンプレートID（省略可）。
    public string presetStyle = "pop_chat";
    /// <summary>
    /// Starts empty; each element is one candidate clip with its own time range and event lists.
    /// </summary>
    public List<RM_ClipCandidatePlan> clips = new List<RM_ClipCandidatePlan>();
}

[Serializable]
public sealed class RM_ClipCandidatePlan
{
    public string clipId;
    public string title;
    public int excitementScore;
    public float startSec;
    public float endSec;
    public string snsCaption;
    public string hookReason;
    /// <summary>
    /// Has no initializer, unlike the lists below, so it stays null until it is assigned or
    /// deserialized.
    /// </summary>
    public RM_ClipThumbnailPlan thumbnail;

    public string titleBadge = string.Empty;
    public List<string> hashtags = new List<string>();
    /// <summary>
    /// The value must be one of the editor's LayoutModeIds; the default is index 0.
    /// </summary>
    public string layoutMode = "horizontal_16_9";           // horizontal_16_9/vertical_blur/vertical_split/vertical_crop
    public string presetStyle = "pop_chat";                 // プリセットID
    public bool enableJetCut = true;
    public string autoCutStrength = "normal";
    /// <summary>
    /// Rect arguments are x, y, width and height, so the default's right edge is 0.6 + 0.4 = 1.0.
    /// </summary>
    public Rect avatarCropRect = new Rect(0.6f, 0f, 0.4f, 0.58f);
    public bool showTopTitleBar = true;
    public bool selectedForExport = true;

    /// <summary>
    /// Every event list starts empty rather than null.
    /// </summary>
    public List<RM_ClipKeepSegment> keepSegments = new List<RM_ClipKeepSegment>();
    public List<RM_ClipCutRange> cutRanges = new List<RM_ClipCutRange>();
    public List<RM_ClipCaptionEvent> captions = new List<RM_ClipCaptionEvent>();
    public List<RM_ClipSideNoteEvent> sideNotes = new List<RM_ClipSideNoteEvent>();
    public List<RM_ClipVisualEffectEvent> effects = new List<RM_ClipVisualEffectEvent>();
    public List<RM_ClipSfxEvent> sfx = new List<RM_ClipSfxEvent>();
}

[Serializable]
public sealed class RM_ClipVideoMetadata
{
    public string filePath;
    public long fileSizeBytes;
    /// <summary>
    /// The size and write-time pair also appears in RM_ClipTranscriptCacheData, so the two records
    /// can be compared field by field.
    /// </summary>
    public long lastWriteUtcTicks;
    public float durationSec;
    public int width;
    public int height;
    /// <summary>
    /// Defaults to 30 frames per second when no value is stored.
    /// </summary>
    public float fps = 30f;
    public bool hasAudio = true;
    public string videoCodec = string.Empty;
}

[Serializable]
public sealed class RM_ClipTranscriptCacheData
{
    public string schemaVersion = "clip-transcript-cache:v1";
    public string sourceFilePath;
    public long fileSizeBytes;
    public long lastWriteUtcTicks;
    public float videoDurationSec;
    public float rangeStartSec;
    public float rangeEndSec;
    public string language = "ja";
    public string createdAtIso;
    /// <summary>
    /// Transcript segments, peaks and silence ranges each start as empty lists.
    /// </summary>
    public List<RM_ClipTranscriptSegment> segments = new List<RM_ClipTranscriptSegment>();
    public List<RM_ClipAudioPeak> audioPeaks = new List<RM_ClipAudioPeak>();
    public List<RM_ClipSilenceRange> silenceRanges = new List<RM_ClipSilenceRange>();
}

/// <summary>
/// SE一覧。id は ClipEditor/SE/se_{id} に対応。
/// </summary>
public static class RM_ClipSfxCatalog
{
    public readonly struct Entry
    {
        public readonly string Id;
        public readonly string DisplayNameJa;
        public readonly string UsageJa;

        public Entry(string id, string displayNameJa, string usageJa)
        {
            Id = id; DisplayNameJa = displayNameJa; UsageJa = usageJa;
        }
    }

    /// <summary>
    /// The order is the index order used by IndexOf; a new entry's id must match a se_{id} resource
    /// for GetResourcePath to resolve.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry("don",        "ドン！",      "強い衝撃・オチ・強調"),
        new Entry("dododon",    "ドドドン！",  "重大発表・劇的展開"),
        new Entry("bishi",      "ビシッ！",    "鋭いツッコミ・指摘"),
        new Entry("piko",       "ピコン！",    "ひらめき・気づき"),
        new Entry("pop",        "ポッ！",      "かわいい吹き出し登場"),
        new Entry("chiin",      "チーン…",    "絶望・失敗・オチ"),
        new Entry("zuko",       "ズコー！",    "ボケ・ずっこけ"),
        new Entry("kirakira",   "キラキラ！",  "嬉しい・神引き・かわいい"),
        new Entry("whoosh",     "シュッ！",    "場面転換・ズーム"),
        new Entry("warning",    "警告！",      "ピンチ・ハプニング"),
        new Entry("gacha",      "ジャジャーン！","発表・サプライズ"),
        new Entry("shock",      "ガーン！",    "ショック・絶句"),
        new Entry("question",   "ポヨン？",    "疑問・ツッコミ待ち"),
        new Entry("climax",     "シャキーン！","キメ台詞・覚醒"),
        new Entry("drumroll",   "ドラムロール","発表直前の溜め"),
        new Entry("fanfare",    "ファンファーレ！","勝利・クリア・祝福"),
        new Entry("boing",      "ビヨヨーン",  "コミカルなミス"),
        new Entry("heartbeat",  "ドクン！",    "緊張・ホラー"),
    };

    /// <summary>
    /// A null or whitespace id returns the localized "none" label. A known id returns its localized
    /// display name. An unknown id is returned unchanged, so it still shows as text.
    /// </summary>
    public static string GetDisplayLabel(string sfxId)
    {
        if (string.IsNullOrWhiteSpace(sfxId)) return RM_Loc.T("なし");
        for (int i = 0; i < All.Length; i++)
            if (string.Equals(All[i].Id, sfxId, StringComparison.OrdinalIgnoreCase)) return RM_Loc.T(All[i].DisplayNameJa);
        return sfxId;
    }

    /// <summary>
    /// Returns 0 both for "don" and for any null or unmatched id, so a result of 0 does not by
    /// itself prove the id was found.
    /// </summary>
    public static int IndexOf(string sfxId)
    {
        for (int i = 0; i < All.Length; i++)
            if (string.Equals(All[i].Id, sfxId, StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }
    /// <summary>
    /// The id is not checked. For example, "shock" gives ClipEditor/SE/se_shock, and a null id
    /// gives a path ending in se_.
    /// </summary>
    public static string GetResourcePath(string sfxId) => $"ClipEditor/SE/se_{sfxId}";
}
