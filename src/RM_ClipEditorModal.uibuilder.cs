/*
 * Builds the clip editor modal's timeline decorations and its per-tab inspector, reading from and
 * writing back to the selected clip plan. RebuildSeekPins places coloured markers for captions,
 * effects and SFX at their output-time positions, then hands the clip to the timeline view.
 * SwitchTab records the active tab, restyles the tab buttons, relabels the add button and toggles
 * thumbnail preview mode before rebuilding the inspector list. Each inspector row edits one
 * caption, side note, effect or SFX entry in place. Most edits then call the preview player's
 * refresh and rebuild the pins and the list, so all three views stay in step with the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_ClipEditorModal
{
    /// <summary>
    /// Clears the pin container and rebuilds every marker from scratch, so calling it repeatedly
    /// never piles up old pins. Markers come only from enabled captions whose style is not
    /// "normal", enabled effects and enabled SFX. Side notes get no pin.
    /// </summary>
    private void RebuildSeekPins()
    {
        // Without a container there is nowhere to draw, so this returns before the timeline tracks
        // are touched.
        if (_seekPinContainer == null) return;
        ClearChildren(_seekPinContainer);
        var clip = SelectedClip;
        if (clip == null)
        {
            // With no clip selected, the timeline view is bound to null after the old pins have
            // already been cleared.
            RebuildTimelineTracks(null, null);
            return;
        }

        // The mapper converts source-video seconds into positions on the edited output timeline,
        // so cuts in the clip shift where each pin lands.
        var mapper = RM_ClipTimelineMapper.Build(clip);
        // AddPin is declared here but first called after the duration guard below, so the division
        // by TotalOutputDuration only runs when that duration is above 0.1 seconds.
        void AddPin(float sourceSec, Color col, float heightRatio)
        {
            mapper.TrySourceToOutput(sourceSec, out float outSec);
            // The output time becomes a 0–1 anchor across the container width, clamped into range.
            // For example, 6 s of a 12 s output gives an anchor of 0.5, the horizontal middle.
            float anchorX = Mathf.Clamp01(outSec / mapper.TotalOutputDuration);
            var go = new GameObject("Pin", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_seekPinContainer, false);
            var img = go.GetComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(anchorX, 0f);
            // Both anchors share the same x, while the y anchors run from 0 to heightRatio. The
            // pin therefore stretches from the bottom edge to that fraction of the container's
            // height.
            rt.anchorMax = new Vector2(anchorX, heightRatio);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // A width of 3.5 units with zero height delta makes the pin a thin bar whose height is
            // set entirely by the anchor span.
            rt.sizeDelta = new Vector2(3.5f, 0f);
            rt.anchoredPosition = Vector2.zero;
        }

        // Clips whose output lasts 0.1 s or less get no pins, though their timeline tracks are
        // still bound.
        if (mapper.TotalOutputDuration <= 0.1f)
        {
            RebuildTimelineTracks(clip, mapper);
            return;
        }
        // Pin heights differ by kind: captions reach 0.55, effects 0.85 and SFX the full height.
        // Markers at the same time therefore stay distinguishable.
        if (clip.captions != null)
            foreach (var cap in clip.captions)
                if (cap != null && cap.enabled && !string.Equals(cap.style, "normal", StringComparison.OrdinalIgnoreCase))
                    AddPin(cap.startSec, new Color32(60, 145, 240, 220), 0.55f); // Blue
        if (clip.effects != null)
            foreach (var fx in clip.effects) if (fx != null && fx.enabled) AddPin(fx.startSec, new Color32(235, 76, 66, 240), 0.85f); // Red
        if (clip.sfx != null)
            foreach (var se in clip.sfx) if (se != null && se.enabled) AddPin(se.atSec, new Color32(246, 184, 30, 250), 1.0f); // Amber

        // The timeline tracks follow the clip, or are emptied without one. Only when the pin
        // container is missing are they left as they were.
        RebuildTimelineTracks(clip, mapper);
    }

    /// <summary>
    /// The timeline view receives the clip together with a playhead time. A null clip is passed
    /// straight through.
    /// </summary>
    private void RebuildTimelineTracks(RM_ClipCandidatePlan clip, RM_ClipTimelineMapper mapper)
    {
        if (_timelineView == null) return;
        // The playhead comes from the preview player when one exists. Otherwise it falls back to
        // the clip's start, or to 0 when the clip is null too.
        float playhead = _previewPlayer != null ? _previewPlayer.CurrentSourceSec : clip?.startSec ?? 0f;
        _timelineView.BindClip(clip, playhead);
    }
    /// <summary>
    /// Only the button matching the new tab gets the active look, and the shared add-event label is
    /// rewritten for that tab.
    /// </summary>
    private void SwitchTab(InspectorTab tab)
    {
        _activeTab = tab;
        SetTabVisual(_tabCaptionsBtn, tab == InspectorTab.Captions);
        SetTabVisual(_tabSideNotesBtn, tab == InspectorTab.SideNotes);
        SetTabVisual(_tabEffectsBtn, tab == InspectorTab.Effects);
        SetTabVisual(_tabSfxBtn, tab == InspectorTab.Sfx);
        SetTabVisual(_tabCutsBtn, tab == InspectorTab.Cuts);
        SetTabVisual(_tabThumbnailBtn, tab == InspectorTab.Thumbnail);
        // Any tab without its own case, which includes Captions, gets the caption label. Every
        // text goes through RM_Loc.T for localisation.
        _addEventLabel.text = tab switch
        {
            InspectorTab.SideNotes => RM_Loc.T("＋ ツッコミ・補足を現在時刻へ追加"),
            InspectorTab.Effects => RM_Loc.T("＋ 画面演出を現在時刻へ追加"),
            InspectorTab.Sfx => RM_Loc.T("＋ 効果音 (SE) を現在時刻へ追加"),
            InspectorTab.Cuts => RM_Loc.T("＋ 現在時刻の1.5秒間をカット追加"),
            InspectorTab.Thumbnail => RM_Loc.T("このサムネをPNG保存 (0pt)"),
            _ => RM_Loc.T("＋ 発話テロップを現在時刻へ追加"),
        };
        // Thumbnail mode is switched before the list is rebuilt, so the inspector rows are built
        // with the preview already in the matching state.
        SetThumbnailPreviewMode(tab == InspectorTab.Thumbnail);
        RebuildInspectorList();
    }

    /// <summary>
    /// The flag is stored first because ApplyThumbnailPreviewScale reads it to decide between
    /// mobile and full scale.
    /// </summary>
    private void SetThumbnailPreviewMode(bool enabled)
    {
        _isThumbnailPreviewMode = enabled;

        // ステータスラベルの有効/無効
        if (_thumbDragStatusText != null && _thumbDragStatusText.transform.parent != null)
            _thumbDragStatusText.transform.parent.gameObject.SetActive(enabled && SelectedClip != null);

        // Entering thumbnail mode pauses playback and applies the preview scale. It then starts an
        // async thumbnail render with Forget, so this method does not wait for it.
        if (enabled)
        {
            _previewPlayer?.Pause();
            ApplyThumbnailPreviewScale();
            RenderSelectedThumbnailAsync(false).Forget();
        }
        else
        {
            // Leaving thumbnail mode restores the live player output at normal scale, but only
            // when the image, a clip and the player all exist.
            if (_previewRawImage != null && SelectedClip != null && _previewPlayer != null)
            {
                // ズームを解除（等倍に戻す）
                _previewRawImage.rectTransform.localScale = Vector3.one;
                _previewRawImage.texture = _previewPlayer.OutputTexture;
                // Any layoutMode other than "horizontal_16_9" (compared case-insensitively),
                // including null, is treated as a vertical 9:16 frame.
                bool vertical = !string.Equals(SelectedClip.layoutMode, "horizontal_16_9", StringComparison.OrdinalIgnoreCase);
                _previewAspectFitter.aspectRatio = vertical ? (9f / 16f) : (16f / 9f);
            }
        }
    }

    /// <summary>
    /// The preview is drawn at 0.44 scale only when thumbnail mode and the mobile check option are
    /// both on. Otherwise it is drawn at 1.
    /// </summary>
    private void ApplyThumbnailPreviewScale()
    {
        if (_previewRawImage == null) return;

        bool mobile = _isThumbnailPreviewMode && _thumbMobileCheckMode;
        float scale = mobile ? 0.44f : 1f;
        _previewRawImage.rectTransform.localScale = new Vector3(scale, scale, 1f);
    }

    /// <summary>
    /// An active tab shows the filled sprite in the teal accent with white text. An inactive tab
    /// shows the outline sprite on the soft pill colour with dark text.
    /// </summary>
    private void SetTabVisual(Button btn, bool active)
    {
        if (btn == null) return;
        var img = btn.GetComponent<Image>();
        img.sprite = active ? RM_ClipGraphicsFactory.GetUiButtonFillSprite() : RM_ClipGraphicsFactory.GetUiButtonOutlineSprite();
        img.color = active ? AccentTeal : SoftPillBg;
        var txt = btn.GetComponentInChildren<TMP_Text>();
        if (txt != null) txt.color = active ? Color.white : TextDark;
    }

    /// <summary>
    /// Clears the list and dispatches on the active tab. Without a selected clip, only a hint text
    /// is shown.
    /// </summary>
    private void RebuildInspectorList()
    {
        ClearChildren(_inspectorListContent);

        var clip = SelectedClip;
        if (clip == null)
        {
            CreateText("NoClipSel", _inspectorListContent, RM_Loc.T("切り抜き候補を選ぶと、吹き出し・画面演出・効果音を個別に調整できます。"), 14f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 48f);
            return;
        }

        if (_activeTab == InspectorTab.Captions)
        {
            BuildCaptionInspectorRows(clip);
            return;
        }
        if (_activeTab == InspectorTab.SideNotes)
        {
            BuildSideNoteInspectorRows(clip);
            return;
        }
        if (_activeTab == InspectorTab.Effects)
        {
            BuildEffectInspectorRows(clip);
            return;
        }
        if (_activeTab == InspectorTab.Sfx)
        {
            BuildSfxInspectorRows(clip);
            return;
        }
        if (_activeTab == InspectorTab.Cuts)
        {
            BuildCutInspectorRows(clip);
            return;
        }
        // Thumbnail is the fallback, so any tab value not matched above builds the thumbnail rows.
        BuildThumbnailInspectorRows(clip);
    }

    /// <summary>
    /// One card per caption: a control row, a text field, a highlight/tail row and a timing nudge
    /// row. Every handler closes over that iteration's item and edits it in place.
    /// </summary>
    private void BuildCaptionInspectorRows(RM_ClipCandidatePlan clip)
    {
        if (clip.captions == null || clip.captions.Count == 0)
        {
            CreateText("NoCap", _inspectorListContent, RM_Loc.T("テロップがありません。下のボタンから追加できます。"), 14f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 34f);
            return;
        }

        // Cards are named with the list index, so after a delete the names shift along with the
        // rebuilt list.
        for (int i = 0; i < clip.captions.Count; i++)
        {
            var item = clip.captions[i];
            var card = CreateCard($"CapRow_{i}", _inspectorListContent, new Color32(250, 248, 245, 255));
            var layout = card.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            var r1 = CreateHRow("R1", card.transform, 6f, 34f);
            // Seeking 0.05 s past the start puts the playhead just inside the caption's span
            // rather than on its first frame.
            CreateButton("Jump", r1.transform, $"{FormatClock(item.startSec)}〜{FormatClock(item.endSec)}", AccentIndigo, Color.white, 124f, 32f, () => { _previewPlayer.SeekToSource(item.startSec + 0.05f); });
            // The on/off toggle also rebuilds the pins because disabled captions are left off the
            // timeline.
            CreateButton("OnOff", r1.transform, item.enabled ? "ON" : "OFF", item.enabled ? AccentTeal : SoftPillBg, item.enabled ? Color.white : TextMuted, 52f, 32f, () =>
            {
                item.enabled = !item.enabled;
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });
            // An unknown or missing style gives IndexOf -1, which becomes index 0. The button then
            // shows the first style's label, and one click moves to the second style.
            int stIdx = Math.Max(0, Array.IndexOf(CaptionStyleIds, item.style));
            Color stBg, stTx;
            // Each known style gets its own button background. "normal" and any unmatched id use
            // the soft pill colour.
            switch (CaptionStyleIds[stIdx])
            {
                case "shout": stBg = new Color32(252, 234, 232, 255); stTx = TextDark; break;
                case "bubble": stBg = new Color32(254, 245, 226, 255); stTx = TextDark; break;
                case "tsukkomi": stBg = new Color32(236, 238, 254, 255); stTx = TextDark; break;
                case "thought": stBg = new Color32(243, 238, 254, 255); stTx = TextDark; break;
                case "normal": default: stBg = SoftPillBg; stTx = TextDark; break;
            }
            // Clicking advances to the next style and wraps after the last one. The pins are
            // rebuilt because "normal" captions get no pin.
            CreateButton("Style", r1.transform, RM_Loc.T(CaptionStyleLabelsJa[stIdx]), stBg, stTx, 96f, 32f, () =>
            {
                item.style = CaptionStyleIds[(stIdx + 1) % CaptionStyleIds.Length];
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            }, autoTextContrast: true);
            int colIdx = Math.Max(0, Array.IndexOf(ColorPresetIds, item.colorPreset));
            // Colour cycles the same way as style, but it skips the pin rebuild since colour has
            // no effect on pins.
            CreateButton("Color", r1.transform, RM_Loc.T(ColorPresetLabelsJa[colIdx]), SoftPillBg, TextDark, 60f, 32f, () =>
            {
                item.colorPreset = ColorPresetIds[(colIdx + 1) % ColorPresetIds.Length];
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildInspectorList();
            });
            // Removes this exact caption object from the list, then refreshes the preview, the
            // pins and the inspector.
            CreateButton("Del", r1.transform, "×", AccentCoral, Color.white, 36f, 32f, () =>
            {
                clip.captions.Remove(item);
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });

            var input = CreateInputField("CapText", card.transform, RM_Loc.T("テロップ本文"), 0f, 40f);
            // The text is set without notification so filling the field does not fire the change
            // listener and redraw the preview.
            input.SetTextWithoutNotify(item.text ?? string.Empty);
            // Typing updates the caption and redraws the preview on every keystroke. The inspector
            // list is not rebuilt here.
            input.onValueChanged.AddListener(v => { item.text = v; _previewPlayer.RefreshTimelineAndRedraw(); });

            var r3 = CreateHRow("R3", card.transform, 6f, 32f);
            var hiInput = CreateInputField("HiWord", r3.transform, RM_Loc.T("強調ワード(任意)"), 0f, 30f);
            // The highlight field takes the row's spare width, and the tail button keeps its fixed
            // 104-unit width.
            AddLayoutElement(hiInput.gameObject, flexibleWidth: 1f);
            hiInput.SetTextWithoutNotify(item.highlightWord ?? string.Empty);
            hiInput.onValueChanged.AddListener(v => { item.highlightWord = v; _previewPlayer.RefreshTimelineAndRedraw(); });
            // Tail direction cycles like style, with unknown ids counted as index 0.
            int tailIdx = Math.Max(0, Array.IndexOf(TailDirIds, item.tailDirection));
            CreateButton("Tail", r3.transform, RM_Loc.T(TailDirLabelsJa[tailIdx]), SoftPillBg, TextDark, 104f, 30f, () =>
            {
                item.tailDirection = TailDirIds[(tailIdx + 1) % TailDirIds.Length];
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildInspectorList();
            });

            // Start stays between the clip start and 0.15 s before the caption's end. End stays
            // between 0.15 s after start and the clip end. With start 10.0 and end 10.3, start+0.1
            // gives Clamp(10.1, clipStart, 10.15) = 10.1. A second press gives 10.15.
            BuildTimingNudgeRow(card.transform,
                () => { item.startSec = Mathf.Clamp(item.startSec - 0.1f, clip.startSec, item.endSec - 0.15f); ApplyTimingChangeAndPreview(item.startSec); },
                () => { item.startSec = Mathf.Clamp(item.startSec + 0.1f, clip.startSec, item.endSec - 0.15f); ApplyTimingChangeAndPreview(item.startSec); },
                () => { item.endSec = Mathf.Clamp(item.endSec - 0.1f, item.startSec + 0.15f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(item.startSec, item.endSec - 0.05f)); },
                () => { item.endSec = Mathf.Clamp(item.endSec + 0.1f, item.startSec + 0.15f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(item.startSec, item.endSec - 0.05f)); }
            );
        }
    }

    /// <summary>
    /// Side notes reuse the caption card layout without style, highlight or tail controls. Their
    /// edits still rebuild pins even though notes get no pin.
    /// </summary>
    private void BuildSideNoteInspectorRows(RM_ClipCandidatePlan clip)
    {
        if (clip.sideNotes == null || clip.sideNotes.Count == 0)
        {
            CreateText("NoNotes", _inspectorListContent, RM_Loc.T("編集者ツッコミ・補足がありません。下のボタンから現在時刻へ追加できます。"), 13f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 42f);
            return;
        }

        // Each iteration captures its own note, so every card's handlers edit only that note.
        for (int i = 0; i < clip.sideNotes.Count; i++)
        {
            var note = clip.sideNotes[i];
            var card = CreateCard($"NoteRow_{i}", _inspectorListContent, new Color32(250, 248, 245, 255));
            var layout = card.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            var r1 = CreateHRow("R1", card.transform, 6f, 34f);
            CreateButton("Jump", r1.transform, $"{FormatClock(note.startSec)}〜{FormatClock(note.endSec)}", AccentIndigo, Color.white, 124f, 32f, () => { _previewPlayer.SeekToSource(note.startSec + 0.05f); });
            CreateButton("OnOff", r1.transform, note.enabled ? "ON" : "OFF", note.enabled ? AccentTeal : SoftPillBg, note.enabled ? Color.white : TextMuted, 52f, 32f, () =>
            {
                note.enabled = !note.enabled;
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });
            int clrIdx = Math.Max(0, Array.IndexOf(ColorPresetIds, note.colorPreset));
            CreateButton("Color", r1.transform, RM_Loc.T(ColorPresetLabelsJa[clrIdx]), SoftPillBg, TextDark, 68f, 32f, () =>
            {
                note.colorPreset = ColorPresetIds[(clrIdx + 1) % ColorPresetIds.Length];
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildInspectorList();
            }, autoTextContrast: true);
            CreateButton("Del", r1.transform, "×", AccentCoral, Color.white, 36f, 32f, () =>
            {
                clip.sideNotes.Remove(note);
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });

            var input = CreateInputField("NoteText", card.transform, RM_Loc.T("右上ツッコミ文（例: ※現在0キル）"), 0f, 36f);
            input.SetTextWithoutNotify(note.text ?? string.Empty);
            input.onValueChanged.AddListener(v => { note.text = v; _previewPlayer.RefreshTimelineAndRedraw(); });

            // Side-note timing uses the same 0.15 s minimum length and clip-range limits as
            // captions.
            BuildTimingNudgeRow(card.transform,
                () => { note.startSec = Mathf.Clamp(note.startSec - 0.1f, clip.startSec, note.endSec - 0.15f); ApplyTimingChangeAndPreview(note.startSec); },
                () => { note.startSec = Mathf.Clamp(note.startSec + 0.1f, clip.startSec, note.endSec - 0.15f); ApplyTimingChangeAndPreview(note.startSec); },
                () => { note.endSec = Mathf.Clamp(note.endSec - 0.1f, note.startSec + 0.15f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(note.startSec, note.endSec - 0.05f)); },
                () => { note.endSec = Mathf.Clamp(note.endSec + 0.1f, note.startSec + 0.15f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(note.startSec, note.endSec - 0.05f)); }
            );
        }
    }

    /// <summary>
    /// Effect cards add a type cycler and an intensity stepper to the shared jump, toggle and
    /// delete controls.
    /// </summary>
    private void BuildEffectInspectorRows(RM_ClipCandidatePlan clip)
    {
        if (clip.effects == null || clip.effects.Count == 0)
        {
            CreateText("NoFx", _inspectorListContent, RM_Loc.T("画面演出がありません。下のボタンから追加できます。"), 14f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 34f);
            return;
        }

        for (int i = 0; i < clip.effects.Count; i++)
        {
            var fx = clip.effects[i];
            var card = CreateCard($"FxRow_{i}", _inspectorListContent, new Color32(250, 248, 245, 255));
            var layout = card.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            var r1 = CreateHRow("R1", card.transform, 6f, 34f);
            CreateButton("Jump", r1.transform, $"{FormatClock(fx.startSec)}〜{FormatClock(fx.endSec)}", AccentIndigo, Color.white, 124f, 32f, () => { _previewPlayer.SeekToSource(fx.startSec + 0.05f); });
            CreateButton("OnOff", r1.transform, fx.enabled ? "ON" : "OFF", fx.enabled ? AccentTeal : SoftPillBg, fx.enabled ? Color.white : TextMuted, 52f, 32f, () =>
            {
                fx.enabled = !fx.enabled;
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });
            // Effect types cycle through EffectTypeIds and wrap at the end. An unknown type counts
            // as index 0.
            int ftIdx = Math.Max(0, Array.IndexOf(EffectTypeIds, fx.effectType));
            CreateButton("FxType", r1.transform, RM_Loc.T(EffectTypeLabelsJa[ftIdx]), SoftPillBg, TextDark, 104f, 32f, () =>
            {
                fx.effectType = EffectTypeIds[(ftIdx + 1) % EffectTypeIds.Length];
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildInspectorList();
            }, autoTextContrast: true);
            CreateButton("Intensity", r1.transform, RM_Loc.T("強さ {0}%", Mathf.RoundToInt(fx.intensity * 100f)), SoftPillBg, TextDark, 84f, 32f, () =>
            {
                // Intensity steps by 0.25 up to 1, then wraps to 0.45 once it reaches 0.95.
                // Starting at 0.45 the sequence is 0.70, 0.95, then back to 0.45. Starting at 0.5
                // it goes 0.75, 1.0, 0.45.
                fx.intensity = fx.intensity >= 0.95f ? 0.45f : Mathf.Min(1f, fx.intensity + 0.25f);
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildInspectorList();
            });
            CreateButton("Del", r1.transform, "×", AccentCoral, Color.white, 36f, 32f, () =>
            {
                clip.effects.Remove(fx);
                _previewPlayer.RefreshTimelineAndRedraw();
                RebuildSeekPins();
                RebuildInspectorList();
            });

            // Effects allow a shorter minimum length than captions, 0.12 s between start and end.
            BuildTimingNudgeRow(card.transform,
                () => { fx.startSec = Mathf.Clamp(fx.startSec - 0.1f, clip.startSec, fx.endSec - 0.12f); ApplyTimingChangeAndPreview(fx.startSec); },
                () => { fx.startSec = Mathf.Clamp(fx.startSec + 0.1f, clip.startSec, fx.endSec - 0.12f); ApplyTimingChangeAndPreview(fx.startSec); },
                () => { fx.endSec = Mathf.Clamp(fx.endSec - 0.1f, fx.startSec + 0.12f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(fx.startSec, fx.endSec - 0.05f)); },
                () => { fx.endSec = Mathf.Clamp(fx.endSec + 0.1f, fx.startSec + 0.12f, clip.endSec); ApplyTimingChangeAndPreview(Mathf.Max(fx.startSec, fx.endSec - 0.05f)); }
            );
        }
    }

    /// <summary>
    /// SFX are single time points, so each card has a jump, toggle, type, audition, volume and
    /// delete row plus a four-step nudge row instead of start/end nudges.
    /// </summary>
    private void BuildSfxInspectorRows(RM_ClipCandidatePlan clip)
    {
        if (clip.sfx == null || clip.sfx.Count == 0)
        {
            CreateText("NoSfx", _inspectorListContent, RM_Loc.T("効果音 (SE) がありません。下のボタンから追加できます。"), 14f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 34f);
            return;
        }

        for (int i = 0; i < clip.sfx.Count; i++)
        {
            var se = clip.sfx[i];
            var card = CreateCard($"SfxRow_{i}", _inspectorListContent, new Color32(250, 248, 245, 255));
            var layout = card.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;

            var r1 = CreateHRow("R1", card.transform, 6f, 32f);
            // The seek goes to the exact trigger time, with no 0.05 s offset.
            CreateButton("Jump", r1.transform, FormatClock(se.atSec), AccentIndigo, Color.white, 72f, 30f, () =>
            {
                _previewPlayer.SeekToSource(se.atSec);
            });
            // Toggling or deleting an SFX rebuilds only the pins and the list.
            CreateButton("OnOff", r1.transform, se.enabled ? "ON" : "OFF", se.enabled ? AccentTeal : SoftPillBg, se.enabled ? Color.white : TextMuted, 50f, 30f, () =>
            {
                se.enabled = !se.enabled;
                RebuildSeekPins();
                RebuildInspectorList();
            });
            // The catalog index is read once while the row is built. The list is rebuilt after
            // each type change, so the captured index stays current.
            int seIdx = RM_ClipSfxCatalog.IndexOf(se.sfxId);
            AddLayoutElement(CreateButton("SeType", r1.transform, RM_ClipSfxCatalog.GetDisplayLabel(se.sfxId), SoftPillBg, TextDark, 0f, 30f, () =>
            {
                // If the current id is not in the catalog, the index is -1, and (−1 + 1) % length
                // picks the first catalog entry.
                int nextIndex = (seIdx + 1) % RM_ClipSfxCatalog.All.Length;
                se.sfxId = RM_ClipSfxCatalog.All[nextIndex].Id;
                // The newly chosen sound is auditioned at the entry's volume straight away.
                _previewPlayer.AuditionSfx(se.sfxId, se.volume);
                RebuildInspectorList();
            }).gameObject, flexibleWidth: 1f);
            CreateButton("PlaySe", r1.transform, "♪", AccentTeal, Color.white, 36f, 30f, () =>
            {
                _previewPlayer.AuditionSfx(se.sfxId, se.volume);
            });
            CreateButton("Vol", r1.transform, $"{Mathf.RoundToInt(se.volume * 100f)}%", SoftPillBg, TextDark, 56f, 30f, () =>
            {
                // Volume uses the same 0.25-step cycle as effect intensity, wrapping to 0.45 at
                // 0.95 or above, and the result is auditioned.
                se.volume = se.volume >= 0.95f ? 0.45f : Mathf.Min(1f, se.volume + 0.25f);
                _previewPlayer.AuditionSfx(se.sfxId, se.volume);
                RebuildInspectorList();
            });
            CreateButton("Del", r1.transform, "×", AccentCoral, Color.white, 38f, 30f, () =>
            {
                clip.sfx.Remove(se);
                RebuildSeekPins();
                RebuildInspectorList();
            });

            // Row 2: 細密タイミング調整ボタン (-0.5s, -0.1s, +0.1s, +0.5s)
            var r2 = CreateHRow("TimeNudge", card.transform, 4f, 26f);
            // Each nudge keeps the trigger time within the clip's start and end. For example, at
            // clipStart + 0.3, the -0.5s button clamps to clipStart.
            CreateButton("M05", r2.transform, "-0.5s", SoftPillBg, TextDark, 0f, 24f, () =>
            {
                se.atSec = Mathf.Clamp(se.atSec - 0.5f, clip.startSec, clip.endSec);
                ApplyTimingChangeAndPreview(se.atSec);
            }, autoTextContrast: true);
            CreateButton("M01", r2.transform, "-0.1s", SoftPillBg, TextDark, 0f, 24f, () =>
            {
                se.atSec = Mathf.Clamp(se.atSec - 0.1f, clip.startSec, clip.endSec);
                ApplyTimingChangeAndPreview(se.atSec);
            }, autoTextContrast: true);
            CreateButton("P01", r2.transform, "+0.1s", SoftPillBg, TextDark, 0f, 24f, () =>
            {
                se.atSec = Mathf.Clamp(se.atSec + 0.1f, clip.startSec, clip.endSec);
                ApplyTimingChangeAndPreview(se.atSec);
            }, autoTextContrast: true);
            CreateButton("P05", r2.transform, "+0.5s", SoftPillBg, TextDark, 0f, 24f, () =>
            {
                se.atSec = Mathf.Clamp(se.atSec + 0.5f, clip.startSec, clip.endSec);
                ApplyTimingChangeAndPreview(se.atSec);
            }, autoTextContrast: true);
        }
    }

    /// <summary>
    /// Builds four buttons in a fixed order: start earlier, start later, end earlier, end later.
    /// Callers supply the clamping and preview logic for each.
    /// </summary>
    private void BuildTimingNudgeRow(Transform parent, Action onStartMinus, Action onStartPlus, Action onEndMinus, Action onEndPlus)
    {
        var row = CreateHRow("TimingRow", parent, 4f, 26f);
        CreateButton("S-", row.transform, RM_Loc.T("開始-0.1s"), SoftPillBg, TextDark, 0f, 24f, onStartMinus, autoTextContrast: true);
        CreateButton("S+", row.transform, RM_Loc.T("開始+0.1s"), SoftPillBg, TextDark, 0f, 24f, onStartPlus, autoTextContrast: true);
        CreateButton("E-", row.transform, RM_Loc.T("終了-0.1s"), SoftPillBg, TextDark, 0f, 24f, onEndMinus, autoTextContrast: true);
        CreateButton("E+", row.transform, RM_Loc.T("終了+0.1s"), SoftPillBg, TextDark, 0f, 24f, onEndPlus, autoTextContrast: true);
    }
}
