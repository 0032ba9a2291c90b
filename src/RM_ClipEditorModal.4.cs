/*
 * Edits the selected clip from the editor modal and builds the modal's UI controls. Cuts are
 * marked in two clicks: the first click stores a start time in _pendingCutStartSec, and the second
 * click adds a manual cut range. Thumbnail paths all go through EnsureClipThumbnailPlan before
 * they capture frames through RM_ClipFfmpegService; the preview keeps frame textures cached by
 * clip id and second and replaces them as they change. Other handlers adjust clip bounds, add
 * events at the playhead according to the active inspector tab, copy SNS text, and edit the
 * normalized avatar crop rectangle. Awaited captures use _modalCts.Token and check it after
 * resuming, so a closed modal drops and destroys late textures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
    private void HandleMarkCutRangeClicked()
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null) return;
        // The playhead is clamped into the clip, so a mark made before startSec or after endSec
        // lands on that bound.
        float currentSec = Mathf.Clamp(_previewPlayer.CurrentSourceSec, clip.startSec, clip.endSec);
        // A negative _pendingCutStartSec means no start has been recorded yet, so this click only
        // stores the start and returns.
        if (_pendingCutStartSec < 0f)
        {
            _pendingCutStartSec = currentSec;
            RefreshMarkCutButton();
            SetHeaderStatus(RM_Loc.T("カット開始点 ({0}) を記録しました。終了位置へ移動して「ここまでカット」を押してください。", FormatClock(currentSec)));
            return;
        }
        // The two marks can come in either order: a start at 12.0 and an end at 8.0 give s = 8.0
        // and e = 12.0.
        float s = Mathf.Min(_pendingCutStartSec, currentSec);
        float e = Mathf.Max(_pendingCutStartSec, currentSec);
        // The pending mark is cleared before the range is added, so the next click begins a new
        // range.
        _pendingCutStartSec = -1f;
        // A span under 0.2 s, such as two clicks on the same paused frame, becomes a 1.5 s cut
        // capped at the clip end: s = 10.0 gives e = 11.5, or 11.0 if the clip ends at 11.0.
        if (e - s < 0.2f)
        {
            e = Mathf.Min(clip.endSec, s + 1.5f);
        }
        clip.cutRanges ??= new List<RM_ClipCutRange>();
        // The id is the 11-character prefix plus the first 5 hex digits of the GUID (16
        // characters). The times are rounded to hundredths, so 8.237 is stored as 8.24.
        clip.cutRanges.Add(new RM_ClipCutRange
        {
            cutId = $"manual_cut_{Guid.NewGuid():N}".Substring(0, 16),
            startSec = Mathf.Round(s * 100f) / 100f,
            endSec = Mathf.Round(e * 100f) / 100f,
            isAuto = false,
            enabled = true,
            reason = RM_Loc.T("手動カット")
        });
        // Only the stored range exists until this call, which applies the cut list to the clip and
        // refreshes the views.
        ApplyCutRangesAndRefresh(clip);
        SetHeaderStatus(RM_Loc.T("{0} 〜 {1} をカット区間へ追加しました（右の「カット」タブからいつでも戻せます）。", FormatClock(s), FormatClock(e)));
    }

    /// <summary>
    /// Fills in any unset thumbnail fields on clip.thumbnail in place and returns that same
    /// instance. Every thumbnail nudge, render and save calls it first, so callers never see a null
    /// plan, template id, frame time or scale.
    /// </summary>
    private static RM_ClipThumbnailPlan EnsureClipThumbnailPlan(RM_ClipCandidatePlan clip)
    {
        if (clip.thumbnail == null) clip.thumbnail = new RM_ClipThumbnailPlan();
        RM_ClipThumbnailPlan t = clip.thumbnail;
        if (string.IsNullOrWhiteSpace(t.templateId)) t.templateId = "listener_band";
        // The catalog entry is looked up only after templateId has a value, so the font and color
        // defaults match the template actually in use.
        RM_ClipThumbnailTemplateCatalog.Entry templateEntry = RM_ClipThumbnailTemplateCatalog.Get(t.templateId);
        if (string.IsNullOrWhiteSpace(t.fontId)) t.fontId = templateEntry.DefaultFontId;
        if (string.IsNullOrWhiteSpace(t.colorTheme)) t.colorTheme = templateEntry.DefaultColorTheme;
        // A scale at or below 0.05, including 0, counts as unset and becomes 1.
        if (t.frameZoom <= 0.05f) t.frameZoom = 1f;
        if (t.headlineScale <= 0.05f) t.headlineScale = 1f;
        if (t.catchScale <= 0.05f) t.catchScale = 1f;
        if (t.strokeWeight <= 0.05f) t.strokeWeight = 1f;
        // A frame time outside the clip moves to the middle of the clip: bounds 10..30 give 20.
        if (t.frameSec < clip.startSec || t.frameSec > clip.endSec)
        {
            t.frameSec = (clip.startSec + clip.endSec) * 0.5f;
        }
        if (t.frame2Sec < clip.startSec || t.frame2Sec > clip.endSec)
        {
            // The second frame is placed 3.5 s before the first when the first frame is more than
            // 4 s past the clip start, otherwise 3.5 s after it, then clamped. With clip 10..30, a
            // frame at 20 gives 16.5 and a frame at 12 gives 15.5.
            t.frame2Sec = Mathf.Clamp(t.frameSec - clip.startSec > 4f ? t.frameSec - 3.5f : t.frameSec + 3.5f, clip.startSec, clip.endSec);
        }
        if (string.IsNullOrWhiteSpace(t.topHeadline)) t.topHeadline = clip.title ?? string.Empty;
        if (string.IsNullOrWhiteSpace(t.mainCatch))
        {
            // The first caption's text is used with line breaks removed, falling back to the
            // title, and then to empty when neither exists.
            t.mainCatch = clip.captions != null && clip.captions.Count > 0 ? (clip.captions[0].text ?? clip.title ?? string.Empty).Replace("\n", string.Empty) : (clip.title ?? string.Empty);
            // The text is cut to its first 14 UTF-16 characters.
            if (t.mainCatch.Length > 14) t.mainCatch = t.mainCatch.Substring(0, 14);
        }
        if (string.IsNullOrWhiteSpace(t.comment1)) t.comment1 = "草すぎるｗｗｗ";
        t.accentTags ??= new List<string>();
        return t;
    }

    /// <summary>
    /// Moves the primary thumbnail frame within the clip bounds and forces a new capture, since the
    /// cached frame no longer matches the time.
    /// </summary>
    private void NudgeThumbnailFrame(RM_ClipCandidatePlan clip, float deltaSec)
    {
        RM_ClipThumbnailPlan t = EnsureClipThumbnailPlan(clip);
        t.frameSec = Mathf.Clamp(t.frameSec + deltaSec, clip.startSec, clip.endSec);
        RenderSelectedThumbnailAsync(forceReloadFrame: true).Forget();
        RebuildInspectorList();
    }

    /// <summary>
    /// Moves the second frame the same way, within the clip bounds and with a forced capture.
    /// </summary>
    private void NudgeThumbnailFrame2(RM_ClipCandidatePlan clip, float deltaSec)
    {
        RM_ClipThumbnailPlan t = EnsureClipThumbnailPlan(clip);
        t.frame2Sec = Mathf.Clamp(t.frame2Sec + deltaSec, clip.startSec, clip.endSec);
        RenderSelectedThumbnailAsync(forceReloadFrame: true).Forget();
        RebuildInspectorList();
    }

    /// <summary>
    /// Renders from the frame textures already cached, with no capture, so it returns at once; the
    /// preview image shows the result only in thumbnail preview mode.
    /// </summary>
    private void RedrawSelectedThumbnailImmediate()
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null) return;
        _thumbRenderer ??= new RM_ClipThumbnailRenderer();
        _thumbRenderer.RenderThumbnail(_thumbFrameTex, _thumbFrame2Tex, EnsureClipThumbnailPlan(clip), _thumbMobileCheckMode);
        if (_isThumbnailPreviewMode && _previewRawImage != null)
        {
            _previewRawImage.texture = _thumbRenderer.OutputTexture;
            _previewAspectFitter.aspectRatio = 16f / 9f;
            ApplyThumbnailPreviewScale();
        }
    }

    /// <summary>
    /// Captures a new primary frame only when forced, when nothing is cached, when the cache holds
    /// another clip, or when the cached time is more than 0.08 s from the plan. Otherwise it
    /// redraws with the cached texture.
    /// </summary>
    private async UniTaskVoid RenderSelectedThumbnailAsync(bool forceReloadFrame)
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null || _videoMeta == null) return;
        RM_ClipThumbnailPlan thumb = EnsureClipThumbnailPlan(clip);
        _thumbRenderer ??= new RM_ClipThumbnailRenderer();

        if (forceReloadFrame || _thumbFrameTex == null || !string.Equals(_thumbFrameCachedClipId, clip.clipId, StringComparison.Ordinal) || Mathf.Abs(_thumbFrameCachedSec - thumb.frameSec) > 0.08f)
        {
            // The time is kept from before the await, so the cache key names the frame captured
            // even when a later nudge changed the plan meanwhile.
            float frameSec = thumb.frameSec;
            Texture2D frame = await RM_ClipFfmpegService.CaptureFrameTextureAsync(_videoMeta.filePath, frameSec, 1280, _modalCts.Token);
            // Unity's overloaded == makes this null once the component is destroyed. The new
            // texture is destroyed here, since nothing else will own it.
            if (this == null || _modalCts.IsCancellationRequested)
            {
                if (frame != null) Destroy(frame);
                return;
            }
            // When a capture returns null, the old cached texture and its key stay in place and
            // the redraw below uses them.
            if (frame != null)
            {
                if (_thumbFrameTex != null) Destroy(_thumbFrameTex);
                _thumbFrameTex = frame;
                _thumbFrameCachedSec = frameSec;
                _thumbFrameCachedClipId = clip.clipId ?? string.Empty;
            }
        }

        // Only the split_vs template, matched ignoring case, needs a second frame; other templates
        // leave _thumbFrame2Tex untouched.
        if (string.Equals(thumb.templateId, "split_vs", StringComparison.OrdinalIgnoreCase))
        {
            if (forceReloadFrame || _thumbFrame2Tex == null || !string.Equals(_thumbFrame2CachedClipId, clip.clipId, StringComparison.Ordinal) || Mathf.Abs(_thumbFrame2CachedSec - thumb.frame2Sec) > 0.08f)
            {
                float frame2Sec = thumb.frame2Sec;
                Texture2D frame2 = await RM_ClipFfmpegService.CaptureFrameTextureAsync(_videoMeta.filePath, frame2Sec, 1280, _modalCts.Token);
                if (this == null || _modalCts.IsCancellationRequested)
                {
                    if (frame2 != null) Destroy(frame2);
                    return;
                }
                if (frame2 != null)
                {
                    if (_thumbFrame2Tex != null) Destroy(_thumbFrame2Tex);
                    _thumbFrame2Tex = frame2;
                    _thumbFrame2CachedSec = frame2Sec;
                    _thumbFrame2CachedClipId = clip.clipId ?? string.Empty;
                }
            }
        }

        RedrawSelectedThumbnailImmediate();
    }

    /// <summary>
    /// Captures fresh frames for the export, separate from the preview cache, and renders them with
    /// mobile check mode off. The finally block destroys these temporary textures even when
    /// rendering or saving throws.
    /// </summary>
    private async UniTask RenderAndSaveClipThumbnailAsync(RM_ClipCandidatePlan clip, string pngPath, CancellationToken ct)
    {
        if (clip == null || _videoMeta == null) return;
        RM_ClipThumbnailPlan thumb = EnsureClipThumbnailPlan(clip);
        Texture2D frame1 = await RM_ClipFfmpegService.CaptureFrameTextureAsync(_videoMeta.filePath, thumb.frameSec, 1280, ct);
        Texture2D frame2 = null;
        try
        {
            if (string.Equals(thumb.templateId, "split_vs", StringComparison.OrdinalIgnoreCase))
            {
                frame2 = await RM_ClipFfmpegService.CaptureFrameTextureAsync(_videoMeta.filePath, thumb.frame2Sec, 1280, ct);
            }
            _thumbRenderer ??= new RM_ClipThumbnailRenderer();
            _thumbRenderer.RenderThumbnail(frame1, frame2, thumb, false);
            _thumbRenderer.SavePng(pngPath);
        }
        finally
        {
            if (frame1 != null) Destroy(frame1);
            if (frame2 != null) Destroy(frame2);
        }
    }

    /// <summary>
    /// The folder panel opens at the ExportFolderPrefKey folder, or at the Desktop when that key is
    /// unset. Cancelling the panel returns nothing, and then no file is written.
    /// </summary>
    private async UniTaskVoid ExportSelectedThumbnailPngAsync()
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null || _videoMeta == null) return;
        string baseFolder = PlayerPrefs.GetString(ExportFolderPrefKey, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        string folder = RM_RuntimeUiSupport.OpenFolderPanel(RM_Loc.T("サムネイルPNGの保存先フォルダを選択"), baseFolder);
        if (string.IsNullOrWhiteSpace(folder)) return;
        // An empty or unusable title falls back to the clip id, or to "clip" when the id is null.
        string safeTitle = SanitizeFileName(clip.title, clip.clipId ?? "clip");
        string pngPath = Path.Combine(folder, safeTitle + "_サムネ.png");
        await RenderAndSaveClipThumbnailAsync(clip, pngPath, _modalCts.Token);
        RM_RuntimeUiSupport.RevealInFileBrowser(pngPath);
        SetHeaderStatus(RM_Loc.T("サムネイル画像を保存しました: {0}", Path.GetFileName(pngPath)));
    }

    private void ToggleSelectedTopTitle()
    {
        if (SelectedClip == null) return;
        SelectedClip.showTopTitleBar = !SelectedClip.showTopTitleBar;
        _previewPlayer.RefreshTimelineAndRedraw();
        RefreshSelectedClipHeader();
    }

    /// <summary>
    /// Keeps the clip at least 3 s long. The start is clamped against the old end, then the end
    /// against the new start. Start 5, end 9 and deltaStart +3 give start 6 and end 9.
    /// </summary>
    private void NudgeClipBounds(float deltaStart, float deltaEnd)
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null || _videoMeta == null) return;
        clip.startSec = Mathf.Clamp(clip.startSec + deltaStart, 0f, Mathf.Max(0f, clip.endSec - 3f));
        clip.endSec = Mathf.Clamp(clip.endSec + deltaEnd, clip.startSec + 3f, _videoMeta.durationSec);
        // The auto cut ranges depend on the bounds, so they are rebuilt from the transcript's
        // silence ranges and segments, which are null when no transcript is cached.
        RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, _transcriptCache?.silenceRanges, _transcriptCache?.segments, clip.autoCutStrength ?? "normal");
        // Runs without being awaited, so the views refresh right away while the preview catches up
        // with the new bounds.
        _previewPlayer.EnsureBoundsCoveredAsync(_modalCts.Token).Forget();
        RefreshAllViews();
    }

    /// <summary>
    /// One add button whose action depends on the inspector tab. On the Thumbnail tab it exports
    /// the PNG instead of adding an event.
    /// </summary>
    private void AddEventAtCurrentTime()
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        if (clip == null) return;
        if (_activeTab == InspectorTab.Thumbnail)
        {
            ExportSelectedThumbnailPngAsync().Forget();
            return;
        }
        // The new event starts at least 0.5 s before the clip end: clip 10..20 with the playhead
        // at 19.8 gives 19.5. Max keeps the range valid for clips shorter than 0.5 s.
        float at = Mathf.Clamp(_previewPlayer.CurrentSourceSec, clip.startSec, Mathf.Max(clip.startSec, clip.endSec - 0.5f));
        if (_activeTab == InspectorTab.Cuts)
        {
            // Adds the same 1.5 s manual cut as the two-click mark, then returns early because
            // ApplyCutRangesAndRefresh does its own refresh.
            clip.cutRanges ??= new List<RM_ClipCutRange>();
            clip.cutRanges.Add(new RM_ClipCutRange
            {
                cutId = $"manual_cut_{Guid.NewGuid():N}".Substring(0, 16),
                startSec = Mathf.Round(at * 100f) / 100f,
                endSec = Mathf.Round(Mathf.Min(clip.endSec, at + 1.5f) * 100f) / 100f,
                isAuto = false,
                enabled = true,
                reason = RM_Loc.T("手動カット")
            });
            ApplyCutRangesAndRefresh(clip);
            return;
        }
        if (_activeTab == InspectorTab.Captions)
        {
            clip.captions ??= new List<RM_ClipCaptionEvent>();
            clip.captions.Add(new RM_ClipCaptionEvent
            {
                eventId = $"manual_cap_{Guid.NewGuid():N}".Substring(0, 16),
                startSec = at,
                endSec = Mathf.Min(clip.endSec, at + 2.2f),
                text = RM_Loc.T("新しい吹き出し"),
                highlightWord = string.Empty,
                style = "bubble",
                tailDirection = "bottom_right",
                animation = "pop",
                colorPreset = "yellow",
                enabled = true
            });
            // Each event list is kept sorted by start time after an insert, so a new event lands
            // among the events around it.
            clip.captions.Sort((a, b) => a.startSec.CompareTo(b.startSec));
        }
        else if (_activeTab == InspectorTab.SideNotes)
        {
            clip.sideNotes ??= new List<RM_ClipSideNoteEvent>();
            clip.sideNotes.Add(new RM_ClipSideNoteEvent
            {
                eventId = $"manual_note_{Guid.NewGuid():N}".Substring(0, 16),
                startSec = at,
                endSec = Mathf.Min(clip.endSec, at + 2.4f),
                text = RM_Loc.T("※ツッコミ補足"),
                colorPreset = "yellow",
                enabled = true
            });
            clip.sideNotes.Sort((a, b) => a.startSec.CompareTo(b.startSec));
        }
        else if (_activeTab == InspectorTab.Effects)
        {
            clip.effects ??= new List<RM_ClipVisualEffectEvent>();
            clip.effects.Add(new RM_ClipVisualEffectEvent
            {
                eventId = $"manual_fx_{Guid.NewGuid():N}".Substring(0, 16),
                startSec = at,
                endSec = Mathf.Min(clip.endSec, at + 1.2f),
                effectType = "zoom_in",
                intensity = 0.8f,
                enabled = true
            });
            clip.effects.Sort((a, b) => a.startSec.CompareTo(b.startSec));
        }
        else
        {
            // Any tab not matched above adds a sound effect, and the effect is played once so the
            // user hears what was placed.
            clip.sfx ??= new List<RM_ClipSfxEvent>();
            clip.sfx.Add(new RM_ClipSfxEvent
            {
                eventId = $"manual_se_{Guid.NewGuid():N}".Substring(0, 16),
                atSec = at,
                sfxId = "don",
                volume = 0.8f,
                enabled = true
            });
            clip.sfx.Sort((a, b) => a.atSec.CompareTo(b.atSec));
            _previewPlayer.AuditionSfx("don", 0.8f);
        }
        // The timeline, seek pins and inspector list are rebuilt after every event tab except
        // Cuts, which returned earlier.
        _previewPlayer.RefreshTimelineAndRedraw();
        RebuildSeekPins();
        RebuildInspectorList();
    }

    /// <summary>
    /// Puts the title on the first line, the SNS caption on the next if present, and then the
    /// hashtags joined by spaces.
    /// </summary>
    private void CopySelectedSnsText()
    {
        if (SelectedClip == null) return;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(SelectedClip.title ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(SelectedClip.snsCaption))
        {
            sb.AppendLine(SelectedClip.snsCaption);
        }
        if (SelectedClip.hashtags != null && SelectedClip.hashtags.Count > 0)
        {
            for (int i = 0; i < SelectedClip.hashtags.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                // Leading '#' characters are stripped before one is added, so "#tag" and "tag"
                // both become "#tag".
                sb.Append('#').Append(SelectedClip.hashtags[i].TrimStart('#'));
            }
        }
        // Trim drops the trailing line break left by AppendLine when there are no hashtags.
        GUIUtility.systemCopyBuffer = sb.ToString().Trim();
        SetHeaderStatus(RM_Loc.T("SNS投稿文とハッシュタグをクリップボードへコピーしました。"));
    }

    /// <summary>
    /// Shows the crop overlay at once, then captures one 960-wide frame 1 s after the clip start.
    /// The frame is kept in _avatarCropThumbTex and reused on later openings, which skip the
    /// capture.
    /// </summary>
    private async UniTaskVoid OpenAvatarCropPopupAsync()
    {
        if (_videoMeta == null || SelectedClip == null) return;
        _avatarCropOverlay.SetActive(true);
        UpdateAvatarCropHighlight();
        if (_avatarCropThumbTex == null)
        {
            Texture2D thumb = await RM_ClipFfmpegService.CaptureFrameTextureAsync(_videoMeta.filePath, SelectedClip.startSec + 1f, 960, _modalCts.Token);
            // Closed meanwhile, or an earlier opening's capture already set the frame: this one is not kept.
            if (this == null || _modalCts.IsCancellationRequested || _avatarCropThumbTex != null)
            {
                if (thumb != null) Destroy(thumb);
                return;
            }
            _avatarCropThumbTex = thumb;
            if (_avatarCropThumbTex != null && _avatarCropThumbImage != null)
            {
                _avatarCropThumbImage.texture = _avatarCropThumbTex;
            }
        }
    }

    private void SetAvatarCropPreset(Rect cropRect)
    {
        if (SelectedClip == null) return;
        SelectedClip.avatarCropRect = cropRect;
        UpdateAvatarCropHighlight();
        _previewPlayer.RefreshTimelineAndRedraw();
    }

    /// <summary>
    /// Scales the crop about its center, with width held to 0.18..0.9 and height to 0.2..0.95 in
    /// normalized units. The position is then clamped so the rect stays inside 0..1. With x 0.5,
    /// width 0.4 and factor 0.8, the width becomes 0.32 and x becomes 0.54.
    /// </summary>
    private void ShrinkAvatarCrop(float scaleFactor)
    {
        if (SelectedClip == null) return;
        Rect c = SelectedClip.avatarCropRect;
        float newWidth = Mathf.Clamp(c.width * scaleFactor, 0.18f, 0.9f);
        float newHeight = Mathf.Clamp(c.height * scaleFactor, 0.2f, 0.95f);
        float centerX = c.x + c.width * 0.5f;
        float centerY = c.y + c.height * 0.5f;
        SelectedClip.avatarCropRect = new Rect(
            Mathf.Clamp(centerX - newWidth * 0.5f, 0f, 1f - newWidth),
            Mathf.Clamp(centerY - newHeight * 0.5f, 0f, 1f - newHeight),
            newWidth,
            newHeight);
        UpdateAvatarCropHighlight();
        _previewPlayer.RefreshTimelineAndRedraw();
    }

    /// <summary>
    /// Uses the normalized crop rect as the highlight's anchors and zeroes the offsets, so the
    /// highlight covers exactly that fraction of its parent.
    /// </summary>
    private void UpdateAvatarCropHighlight()
    {
        if (_avatarCropHighlight == null || SelectedClip == null) return;
        Rect c = SelectedClip.avatarCropRect;
        _avatarCropHighlight.anchorMin = new Vector2(c.x, c.y);
        _avatarCropHighlight.anchorMax = new Vector2(c.x + c.width, c.y + c.height);
        _avatarCropHighlight.offsetMin = Vector2.zero;
        _avatarCropHighlight.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The label and slider use output time after cuts. The timeline playhead uses source time from
    /// the player.
    /// </summary>
    private void HandlePreviewTimeUpdated(float currentOutSec, float totalOutSec)
    {
        if (_timeLabel != null) _timeLabel.text = FormatClock(currentOutSec) + " / " + FormatClock(totalOutSec);
        if (_seekSlider != null && totalOutSec > 0.05f)
        {
            float ratio = Mathf.Clamp01(currentOutSec / totalOutSec);
            // The flag is raised while the value is set, because assigning Slider.value invokes
            // its change callback.
            _suppressSeekCallback = true;
            _seekSlider.value = ratio;
            _suppressSeekCallback = false;
        }
        if (_timelineView != null && _previewPlayer != null)
        {
            _timelineView.UpdatePlayhead(_previewPlayer.CurrentSourceSec);
        }
    }

    private void HandlePreviewPlayStateChanged(bool playing)
    {
        if (_playPauseLabel != null) _playPauseLabel.text = playing ? RM_Loc.T("一時停止") : RM_Loc.T("再生");
    }

    private GameObject CreatePanel(string name, Transform parent, Color bg)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = bg;
        return go;
    }

    /// <summary>
    /// Like CreatePanel, but uses the shared card sprite in sliced mode so the corners keep their
    /// shape at any size.
    /// </summary>
    private GameObject CreateCard(string name, Transform parent, Color bg)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        img.sprite = RM_ClipGraphicsFactory.GetUiCardSprite();
        img.type = Image.Type.Sliced;
        img.color = bg;
        return go;
    }

    /// <summary>
    /// The row sizes its children without stretching them, so each child's layout element sets its
    /// size. A fixed height is added only when preferredHeight is positive.
    /// </summary>
    private GameObject CreateHRow(string name, Transform parent, float spacing = 0f, float preferredHeight = 0f)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(parent, false);
        var layout = go.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        if (preferredHeight > 0f) AddLayoutElement(go, -1f, preferredHeight);
        return go;
    }

    private TextMeshProUGUI CreateText(string name, Transform parent, string content, float fontSize, Color color, FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.Left, float preferredHeight = 0f)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var txt = go.AddComponent<TextMeshProUGUI>();
        if (_font != null) txt.font = _font;
        txt.fontSize = fontSize;
        txt.color = color;
        txt.fontStyle = style;
        txt.alignment = align;
        txt.text = content ?? string.Empty;
        // Labels don't take raycasts, so clicks pass through to the button or control under them.
        txt.raycastTarget = false;
        if (preferredHeight > 0f) AddLayoutElement(go, -1f, preferredHeight);
        return txt;
    }

    private Button CreateButton(string name, Transform parent, string label, Color bg, Color textColor, float width, float height, Action onClick, bool flex = false, bool autoTextContrast = false)
    {
        // Picks the label color from the background's luma with 0.299/0.587/0.114 weights. White
        // gives 1.0, which is above 0.6, so the label uses TextDark; pure blue gives 0.114, so the
        // label is white.
        if (autoTextContrast) textColor = bg.r * 0.299f + bg.g * 0.587f + bg.b * 0.114f > 0.6f ? TextDark : Color.white;
        TMP_Text txt;
        return CreateButton(name, parent, label, bg, textColor, width, height, onClick, out txt, flex);
    }

    private Button CreateButton(string name, Transform parent, string label, Color bg, Color textColor, float width, float height, Action onClick, out TMP_Text labelRef, bool flex = false)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        // An opaque, near-white background (RGB sum above 2.2, such as 0.95+0.96+0.98) gets the
        // outline sprite; other backgrounds get the filled sprite.
        bool isOutline = bg.a > 0.5f && (bg.r + bg.g + bg.b) > 2.2f;
        img.sprite = isOutline ? RM_ClipGraphicsFactory.GetUiButtonOutlineSprite() : RM_ClipGraphicsFactory.GetUiButtonFillSprite();
        img.type = Image.Type.Sliced;
        img.color = bg;
        var btn = go.GetComponent<Button>();
        btn.targetGraphic = img;
        var colors = btn.colors;
        // The tint multiplies the image color, so white in the normal state keeps bg unchanged and
        // the other states darken or fade it.
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.95f, 0.96f, 0.98f, 1f);
        colors.pressedColor = new Color(0.88f, 0.9f, 0.93f, 1f);
        colors.disabledColor = new Color(0.85f, 0.85f, 0.85f, 0.55f);
        btn.colors = colors;
        btn.onClick.AddListener(() => onClick?.Invoke());
        var le = go.AddComponent<LayoutElement>();
        // A positive size sets both the minimum and preferred values, so layout groups don't
        // shrink the button below it. A size of 0 leaves that axis to the layout.
        if (width > 0f)
        {
            le.preferredWidth = width;
            le.minWidth = width;
        }
        if (height > 0f)
        {
            le.preferredHeight = height;
            le.minHeight = height;
        }
        if (flex) le.flexibleWidth = 1f;
        labelRef = CreateText("Label", go.transform, label, 14f, textColor, FontStyles.Bold, TextAlignmentOptions.Center);
        // Label padding follows the button size. Width 50 gives 4 px, 80 gives 8, and 0 or 120
        // gives 12. A height of 32 or less gives 3 px instead of 6 and a smaller font range.
        bool tinyWidth = width > 0f && width <= 58f;
        bool narrow = width > 58f && width <= 96f;
        bool tinyHeight = height > 0f && height <= 32f;
        float sx = tinyWidth ? 4f : (narrow ? 8f : 12f);
        float sy = tinyHeight ? 3f : 6f;
        Stretch(labelRef.rectTransform, sx, sy, sx, sy);
        labelRef.textWrappingMode = TextWrappingModes.NoWrap;
        labelRef.overflowMode = TextOverflowModes.Ellipsis;
        labelRef.enableAutoSizing = true;
        labelRef.fontSizeMin = tinyHeight ? 9.5f : 11f;
        labelRef.fontSizeMax = tinyHeight ? 13.5f : 15f;
        // GetComponentInParent checks the parent itself first, so a button placed straight in a
        // ScrollRect is also bound to that ScrollRect.
        var scroll = parent != null ? parent.GetComponentInParent<ScrollRect>() : null;
        if (scroll != null)
        {
            go.AddComponent<RM_ClipScrollForwarder>().Bind(scroll);
        }
        return btn;
    }
}
