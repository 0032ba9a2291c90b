/*
 * Builds the inspector panels of the clip editor modal and wires their buttons to edit a clip plan
 * in place. The cut panel edits the clip's cut ranges: auto-cut presets go through the timeline
 * mapper, and manual edits go through ApplyCutRangesAndRefresh, which re-sorts the cuts and
 * rebuilds the kept segments. The thumbnail panel edits the clip's thumbnail plan and redraws or
 * re-renders the preview. Labels are built once from the current values, so almost every handler
 * ends by calling RebuildInspectorList to show the new state; the text fields are the exception
 * and only redraw the thumbnail.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
        /// <summary>
        /// Shared refresh after a timing edit: the timeline is refreshed before the seek, so the
        /// seek runs against the updated timeline; the seek pins and the inspector list are then
        /// rebuilt to match.
        /// </summary>
        private void ApplyTimingChangeAndPreview(float seekSourceSec)
    {
        _previewPlayer.RefreshTimelineAndRedraw();
        _previewPlayer.SeekToSource(seekSourceSec);
        RebuildSeekPins();
        RebuildInspectorList();
    }

    /// <summary>
    /// Fills the inspector with an auto-cut preset card, followed by one card per cut range; each
    /// card has jump, on/off and delete controls and ±0.5s start and end nudges.
    /// </summary>
    private void BuildCutInspectorRows(RM_ClipCandidatePlan clip)
    {
        var card = CreateCard("AutoCutCard", _inspectorListContent, new Color32(242, 246, 245, 255));
        var vlg = card.AddComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(10, 10, 8, 8);
        vlg.spacing = 6;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandHeight = false;

        CreateText("AutoCutTitle", card.transform, RM_Loc.T("自動テンポカット（無音・ダレ間を自動中抜き）"), 13f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 22f);

        var row = CreateHRow("AutoCutRow", card.transform, 5f, 32f);
        // A blank strength counts as "normal", and the stored value is lowercased, so "Soft" still
        // highlights the "soft" button.
        var current = string.IsNullOrWhiteSpace(clip.autoCutStrength) ? "normal" : clip.autoCutStrength.ToLowerInvariant();
        var options = new[] { "off", "soft", "normal", "fast" };
        var labels = new[] { RM_Loc.T("なし"), RM_Loc.T("弱"), RM_Loc.T("標準"), RM_Loc.T("テンポ強") };

        for (var k = 0; k < options.Length; k++)
        {
            // Copied into a local inside the loop because a for-loop variable is one shared
            // variable; a lambda that captured k would read its final value, 4, and index past the
            // arrays.
            var strengthId = options[k];
            var isActive = current == strengthId;
            CreateButton($"AutoCut_{strengthId}", row.transform, labels[k],
                isActive ? AccentTeal : SoftPillBg,
                isActive ? Color.white : TextDark, 0f, 30f, () =>
                {
                    // Transcript data is passed as null when no transcript is cached. This path
                    // replaces the ranges through the mapper and does not use
                    // ApplyCutRangesAndRefresh.
                    RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, _transcriptCache?.silenceRanges, _transcriptCache?.segments, strengthId);
                    _previewPlayer.RefreshTimelineAndRedraw();
                    RefreshAllViews();
                }, flex: true);
        }

        // With no cuts, only a hint text is added below the preset card and the method returns
        // before any row is built.
        if (clip.cutRanges == null || clip.cutRanges.Count == 0)
        {
            CreateText("NoCuts", _inspectorListContent, RM_Loc.T("カット区間がありません。中央の「カット開始点」や下のボタンから手動カットを追加できます。"), 13f, TextMuted, FontStyles.Normal, TextAlignmentOptions.Left, 42f);
            return;
        }

        for (var i = 0; i < clip.cutRanges.Count; i++)
        {
            // Each handler below captures this cut object by reference and edits it directly, so
            // changes land in clip.cutRanges without copying.
            var cut = clip.cutRanges[i];
            var rowCard = CreateCard($"CutRow_{i}", _inspectorListContent, new Color32(250, 248, 245, 255));
            var rowLayout = rowCard.AddComponent<VerticalLayoutGroup>();
            rowLayout.padding = new RectOffset(10, 10, 8, 8);
            rowLayout.spacing = 5;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandHeight = false;

            var topLine = CreateHRow("R1", rowCard.transform, 5f, 32f);
            var kindLabel = cut.isAuto ? RM_Loc.T("自動") : RM_Loc.T("手動");
            CreateButton("Kind", topLine.transform, kindLabel,
                cut.isAuto ? new Color32(236, 240, 250, 255) : new Color32(252, 236, 232, 255),
                TextDark, 48f, 30f, () =>
                {
                    // Seeks half a second before the cut so the lead-in can be heard, but never
                    // before the clip start: with clip start 8.0 and cut start 8.2, Max(8.0, 7.7)
                    // gives 8.0.
                    _previewPlayer.SeekToSource(Mathf.Max(clip.startSec, cut.startSec - 0.5f));
                });
            CreateButton("Jump", topLine.transform, $"{FormatClock(cut.startSec)}〜{FormatClock(cut.endSec)} ({cut.endSec - cut.startSec:0.0}s)",
                AccentIndigo, Color.white, 0f, 30f, () =>
                {
                    _previewPlayer.SeekToSource(Mathf.Max(clip.startSec, cut.startSec - 0.5f));
                }, flex: true);
            CreateButton("OnOff", topLine.transform, cut.enabled ? "ON" : "OFF",
                cut.enabled ? AccentTeal : SoftPillBg,
                cut.enabled ? Color.white : TextMuted, 48f, 30f, () =>
                {
                    // Flipping enabled keeps the range in the list, and ApplyCutRangesAndRefresh
                    // rebuilds the kept segments from the new state.
                    cut.enabled = !cut.enabled;
                    ApplyCutRangesAndRefresh(clip);
                });
            CreateButton("Del", topLine.transform, "×", AccentCoral, Color.white, 34f, 30f, () =>
            {
                // Removes this exact instance by reference, then rebuilds segments and views.
                clip.cutRanges.Remove(cut);
                ApplyCutRangesAndRefresh(clip);
            });

            var secondLine = CreateHRow("R2", rowCard.transform, 5f, 28f);
            CreateButton("S-", secondLine.transform, RM_Loc.T("開始-0.5s"), SoftPillBg, TextDark, 0f, 28f, () =>
            {
                // The start stays between the clip start and 0.25s before the cut end. With a cut
                // from 10.0 to 12.0, S+ moves the start to 10.5, 11.0, 11.5, and then stops at
                // 11.75.
                cut.startSec = Mathf.Clamp(cut.startSec - 0.5f, clip.startSec, cut.endSec - 0.25f);
                ApplyCutRangesAndRefresh(clip);
            }, flex: true);
            CreateButton("S+", secondLine.transform, RM_Loc.T("開始+0.5s"), SoftPillBg, TextDark, 0f, 28f, () =>
            {
                cut.startSec = Mathf.Clamp(cut.startSec + 0.5f, clip.startSec, cut.endSec - 0.25f);
                ApplyCutRangesAndRefresh(clip);
            }, flex: true);
            CreateButton("E-", secondLine.transform, RM_Loc.T("終了-0.5s"), SoftPillBg, TextDark, 0f, 28f, () =>
            {
                // The end stays at least 0.25s after the start and no later than the clip end, so
                // a cut never collapses to zero length through these buttons.
                cut.endSec = Mathf.Clamp(cut.endSec - 0.5f, cut.startSec + 0.25f, clip.endSec);
                ApplyCutRangesAndRefresh(clip);
            }, flex: true);
            CreateButton("E+", secondLine.transform, RM_Loc.T("終了+0.5s"), SoftPillBg, TextDark, 0f, 28f, () =>
            {
                cut.endSec = Mathf.Clamp(cut.endSec + 0.5f, cut.startSec + 0.25f, clip.endSec);
                ApplyCutRangesAndRefresh(clip);
            }, flex: true);
        }
    }

    /// <summary>
    /// Builds the thumbnail editing card for the clip. EnsureClipThumbnailPlan supplies the plan
    /// object that every handler below mutates in place.
    /// </summary>
    private void BuildThumbnailInspectorRows(RM_ClipCandidatePlan clip)
    {
        var thumb = EnsureClipThumbnailPlan(clip);

        var editCard = CreateCard("ThumbEditCard", _inspectorListContent, new Color32(250, 248, 245, 255));
        var editLayout = editCard.AddComponent<VerticalLayoutGroup>();
        editLayout.padding = new RectOffset(12, 12, 10, 10);
        editLayout.spacing = 7f;
        editLayout.childControlWidth = true;
        editLayout.childControlHeight = true;
        editLayout.childForceExpandHeight = false;

        CreateText("ThumbNote", editCard.transform, RM_Loc.T("YouTube 切り抜き王道 10 テンプレート (1280×720)\nプレビュー上のドラッグでも文字・映像位置を微調整できます。"), 12f, TextMuted, FontStyles.Normal, TextAlignmentOptions.Left, 34f);

        var checkRow = CreateHRow("CheckRow", editCard.transform, 6f, 30f);
        CreateButton("MobileCheck", checkRow.transform, _thumbMobileCheckMode ? RM_Loc.T("スマホ縮小確認: ON") : RM_Loc.T("スマホ縮小確認: OFF"),
            _thumbMobileCheckMode ? AccentIndigo : SoftPillBg,
            _thumbMobileCheckMode ? Color.white : TextDark, 0f, 28f, () =>
            {
                // Toggles the reduced-size preview mode; the scale is applied before the redraw so
                // the redraw uses the new preview size.
                _thumbMobileCheckMode = !_thumbMobileCheckMode;
                ApplyThumbnailPreviewScale();
                RedrawSelectedThumbnailImmediate();
                RebuildInspectorList();
            }, flex: true);
        CreateButton("ResetLayout", checkRow.transform, RM_Loc.T("微調整リセット"), SoftPillBg, TextDark, 116f, 28f, () =>
        {
            // Resets zoom, pan, text scales, offsets, stroke and brightness. Setting both
            // intensities to -1 makes them fall back to the template defaults. Frame time, font,
            // theme and texts are left untouched.
            thumb.frameZoom = 1f;
            thumb.framePanX = 0f;
            thumb.framePanY = 0f;
            thumb.headlineScale = 1f;
            thumb.headlineOffsetX = 0f;
            thumb.headlineOffsetY = 0f;
            thumb.catchScale = 1f;
            thumb.catchOffsetX = 0f;
            thumb.catchOffsetY = 0f;
            thumb.tag1OffsetX = 0f;
            thumb.tag1OffsetY = 0f;
            thumb.tag2OffsetX = 0f;
            thumb.tag2OffsetY = 0f;
            thumb.strokeWeight = 1f;
            thumb.speedLinesIntensity = -1f;
            thumb.vignetteIntensity = -1f;
            thumb.brightness = 0f;
            RedrawSelectedThumbnailImmediate();
            RebuildInspectorList();
        }, flex: false);

        CreateText("TplLbl", editCard.transform, RM_Loc.T("テンプレート選択（10パターン）"), 13f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 20f);
        var tplCatalog = RM_ClipThumbnailTemplateCatalog.All;
        // Lays the catalog out two buttons per row. The inner bound k + j < Length lets an
        // odd-sized catalog end with a single button; ten entries give five rows.
        for (var k = 0; k < tplCatalog.Length; k += 2)
        {
            var tplRow = CreateHRow($"TplRow_{k}", editCard.transform, 5f, 30f);
            for (var j = 0; j < 2 && k + j < tplCatalog.Length; j++)
            {
                var entry = tplCatalog[k + j];
                // The template match ignores case, so a stored id that differs only in case still
                // highlights its button.
                var active = string.Equals(thumb.templateId, entry.Id, StringComparison.OrdinalIgnoreCase);
                CreateButton($"Tpl_{entry.Id}", tplRow.transform, RM_Loc.T(entry.LabelJa),
                    active ? AccentTeal : SoftPillBg, active ? Color.white : TextDark, 0f, 28f, () =>
                    {
                        // Switching templates adopts the template's default font and color theme,
                        // resets the intensity overrides to -1 and clears the text offsets, but
                        // keeps the scales, zoom and pan.
                        thumb.templateId = entry.Id;
                        thumb.fontId = entry.DefaultFontId;
                        thumb.colorTheme = entry.DefaultColorTheme;
                        thumb.speedLinesIntensity = -1f;
                        thumb.vignetteIntensity = -1f;
                        thumb.headlineOffsetX = 0f;
                        thumb.headlineOffsetY = 0f;
                        thumb.catchOffsetX = 0f;
                        thumb.catchOffsetY = 0f;
                        // Forget() starts the UniTask render without awaiting it, so the inspector
                        // rebuild runs right away rather than after the render.
                        RenderSelectedThumbnailAsync(false).Forget();
                        RebuildInspectorList();
                    }, flex: true);
            }
        }

        // Drag-target buttons appear only when a drag overlay exists; they choose which element a
        // drag on the preview moves.
        if (_thumbDragOverlay != null)
        {
            CreateText("DragTargetLbl", editCard.transform, RM_Loc.T("プレビュー上のドラッグ移動対象"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
            var targetRow = CreateHRow("DragRow", editCard.transform, 4f, 28f);
            var targets = new[]
            {
                (RM_ClipThumbDragOverlay.DragTarget.Auto, RM_Loc.T("自動")),
                (RM_ClipThumbDragOverlay.DragTarget.Headline, RM_Loc.T("見出し")),
                (RM_ClipThumbDragOverlay.DragTarget.MainCatch, RM_Loc.T("台詞")),
                (RM_ClipThumbDragOverlay.DragTarget.Tag1, RM_Loc.T("タグ1")),
                (RM_ClipThumbDragOverlay.DragTarget.FramePan, RM_Loc.T("映像"))
            };
            for (var d = 0; d < targets.Length; d++)
            {
                // Each iteration copies its tuple into pair so that each button's lambda assigns
                // its own target.
                var pair = targets[d];
                var active = _thumbDragOverlay.PreferredTarget == pair.Item1;
                CreateButton($"Drag_{pair.Item1}", targetRow.transform, pair.Item2,
                    active ? AccentIndigo : SoftPillBg, active ? Color.white : TextDark, 0f, 26f, () =>
                    {
                        _thumbDragOverlay.PreferredTarget = pair.Item1;
                        RebuildInspectorList();
                    }, flex: true);
            }
        }

        CreateText("FrameLbl", editCard.transform, RM_Loc.T("サムネ画像フレーム位置: {0}", FormatClock(thumb.frameSec)), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var frameRow = CreateHRow("FrameRow", editCard.transform, 4f, 30f);
        CreateButton("F-1", frameRow.transform, "-1s", SoftPillBg, TextDark, 44f, 28f, () => NudgeThumbnailFrame(clip, -1f));
        CreateButton("F-02", frameRow.transform, "-0.2s", SoftPillBg, TextDark, 52f, 28f, () => NudgeThumbnailFrame(clip, -0.2f));
        CreateButton("F+02", frameRow.transform, "+0.2s", SoftPillBg, TextDark, 52f, 28f, () => NudgeThumbnailFrame(clip, +0.2f));
        CreateButton("F+1", frameRow.transform, "+1s", SoftPillBg, TextDark, 44f, 28f, () => NudgeThumbnailFrame(clip, +1f));
        CreateButton("FNow", frameRow.transform, RM_Loc.T("現在時刻"), AccentIndigo, Color.white, 0f, 28f, () =>
        {
            // The frame time is taken from the player's current source position, clamped into the
            // clip's start and end.
            thumb.frameSec = Mathf.Clamp(_previewPlayer.CurrentSourceSec, clip.startSec, clip.endSec);
            RenderSelectedThumbnailAsync(true).Forget();
            RebuildInspectorList();
        }, flex: true);

        // The second frame row appears only for the split_vs template, matched case-insensitively.
        if (string.Equals(thumb.templateId, "split_vs", StringComparison.OrdinalIgnoreCase))
        {
            CreateText("Frame2Lbl", editCard.transform, RM_Loc.T("右フレーム位置（対比用）: {0}", FormatClock(thumb.frame2Sec)), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
            var frame2Row = CreateHRow("Frame2Row", editCard.transform, 4f, 30f);
            CreateButton("F2-1", frame2Row.transform, "-1s", SoftPillBg, TextDark, 44f, 28f, () => NudgeThumbnailFrame2(clip, -1f));
            CreateButton("F2-02", frame2Row.transform, "-0.2s", SoftPillBg, TextDark, 52f, 28f, () => NudgeThumbnailFrame2(clip, -0.2f));
            CreateButton("F2+02", frame2Row.transform, "+0.2s", SoftPillBg, TextDark, 52f, 28f, () => NudgeThumbnailFrame2(clip, +0.2f));
            CreateButton("F2+1", frame2Row.transform, "+1s", SoftPillBg, TextDark, 44f, 28f, () => NudgeThumbnailFrame2(clip, +1f));
            CreateButton("F2Now", frame2Row.transform, RM_Loc.T("現在時刻"), AccentIndigo, Color.white, 0f, 28f, () =>
            {
                thumb.frame2Sec = Mathf.Clamp(_previewPlayer.CurrentSourceSec, clip.startSec, clip.endSec);
                RenderSelectedThumbnailAsync(true).Forget();
                RebuildInspectorList();
            }, flex: true);
        }

        CreateText("StyleTuneLbl", editCard.transform, RM_Loc.T("デザイン・文字・映像の微調整"), 13f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 20f);
        var fontColorRow = CreateHRow("FontColorRow", editCard.transform, 5f, 30f);
        var fontIds = new[] { "dela", "gothic", "pop", "mincho" };
        var fontLabels = new[] { RM_Loc.T("デラ極太"), RM_Loc.T("ゴシック"), RM_Loc.T("丸文字"), RM_Loc.T("明朝") };
        // IndexOf returns -1 for an unknown or null font id, and Max turns that into 0, so the
        // label shows the first font and a click moves to the second.
        var fIdx = Math.Max(0, Array.IndexOf(fontIds, thumb.fontId));
        CreateButton("ThumbFont", fontColorRow.transform, RM_Loc.T("書体: {0}", fontLabels[fIdx]), SoftPillBg, TextDark, 0f, 28f, () =>
        {
            // Cycles to the next font, wrapping around: from "pop" (index 2) to "mincho" (3), and
            // from "mincho" to (3+1)%4 = 0, "dela". fIdx was captured when the row was built, so
            // the inspector rebuild is needed to advance it.
            thumb.fontId = fontIds[(fIdx + 1) % fontIds.Length];
            RedrawSelectedThumbnailImmediate();
            RebuildInspectorList();
        }, flex: true);
        var themeIds = new[] { "yellow_lime", "red_fire", "white_gold", "cyan_neon", "pink_pop" };
        var themeLabels = new[] { RM_Loc.T("黄緑王道"), RM_Loc.T("赤炎"), RM_Loc.T("白金"), RM_Loc.T("ネオン青"), RM_Loc.T("ピンク") };
        // Same fallback as the font: an unknown theme shows and cycles from "yellow_lime".
        var thIdx = Math.Max(0, Array.IndexOf(themeIds, thumb.colorTheme));
        CreateButton("ThumbColor", fontColorRow.transform, RM_Loc.T("配色: {0}", themeLabels[thIdx]), SoftPillBg, TextDark, 0f, 28f, () =>
        {
            thumb.colorTheme = themeIds[(thIdx + 1) % themeIds.Length];
            RedrawSelectedThumbnailImmediate();
            RebuildInspectorList();
        }, flex: true);

        // A zoom of 0.05 or less, such as an unset 0, is read as 1x. The lower clamp of 1 means
        // zoom never drops below 1x: pressing minus at 1.0 gives 0.9, which clamps back to 1.0.
        // The maximum is 2.4x.
        BuildStepperRow(editCard.transform, RM_Loc.T("映像ズーム: {0:0.0}x", thumb.frameZoom <= 0.05f ? 1f : thumb.frameZoom),
            () => { thumb.frameZoom = Mathf.Clamp((thumb.frameZoom <= 0.05f ? 1f : thumb.frameZoom) - 0.1f, 1f, 2.4f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.frameZoom = Mathf.Clamp((thumb.frameZoom <= 0.05f ? 1f : thumb.frameZoom) + 0.1f, 1f, 2.4f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        // Headline scale moves in 0.1 steps between 0.6 and 1.6; an unset value starts at 100% and
        // reaches 60% after four presses of minus.
        BuildStepperRow(editCard.transform, RM_Loc.T("見出しサイズ: {0}%", Mathf.RoundToInt((thumb.headlineScale <= 0.05f ? 1f : thumb.headlineScale) * 100f)),
            () => { thumb.headlineScale = Mathf.Clamp((thumb.headlineScale <= 0.05f ? 1f : thumb.headlineScale) - 0.1f, 0.6f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.headlineScale = Mathf.Clamp((thumb.headlineScale <= 0.05f ? 1f : thumb.headlineScale) + 0.1f, 0.6f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        // Same rule as the headline scale, applied to the main catch text.
        BuildStepperRow(editCard.transform, RM_Loc.T("台詞サイズ: {0}%", Mathf.RoundToInt((thumb.catchScale <= 0.05f ? 1f : thumb.catchScale) * 100f)),
            () => { thumb.catchScale = Mathf.Clamp((thumb.catchScale <= 0.05f ? 1f : thumb.catchScale) - 0.1f, 0.6f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.catchScale = Mathf.Clamp((thumb.catchScale <= 0.05f ? 1f : thumb.catchScale) + 0.1f, 0.6f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });
        // Stroke weight moves in 0.15 steps from 1.0: up to 1.15, 1.3, 1.45, 1.6, or down to 0.85,
        // 0.7, 0.55.
        BuildStepperRow(editCard.transform, RM_Loc.T("フチ太さ: {0}%", Mathf.RoundToInt((thumb.strokeWeight <= 0.05f ? 1f : thumb.strokeWeight) * 100f)),
            () => { thumb.strokeWeight = Mathf.Clamp((thumb.strokeWeight <= 0.05f ? 1f : thumb.strokeWeight) - 0.15f, 0.55f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.strokeWeight = Mathf.Clamp((thumb.strokeWeight <= 0.05f ? 1f : thumb.strokeWeight) + 0.15f, 0.55f, 1.6f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        // The template definition supplies the defaults used while an intensity is negative,
        // meaning not overridden.
        var tplDef = RM_ClipThumbnailTemplateCatalog.Get(thumb.templateId);
        // A negative stored value shows the template default. The first press writes a concrete
        // value: with a default of 0.4, minus stores 0.2, then 0.0. After that the default is
        // reached again only through the reset button or a template change.
        var curSpeed = thumb.speedLinesIntensity >= 0f ? thumb.speedLinesIntensity : tplDef.DefaultSpeedLines;
        // curSpeed is captured at build time; each press rebuilds the list, so the next press
        // starts from the new value.
        BuildStepperRow(editCard.transform, RM_Loc.T("集中線: {0}%", Mathf.RoundToInt(curSpeed * 100f)),
            () => { thumb.speedLinesIntensity = Mathf.Clamp01(curSpeed - 0.2f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.speedLinesIntensity = Mathf.Clamp01(curSpeed + 0.2f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        // The vignette follows the same override rule as the speed lines, in 0.15 steps clamped to
        // 0..1.
        var curVig = thumb.vignetteIntensity >= 0f ? thumb.vignetteIntensity : tplDef.DefaultVignette;
        BuildStepperRow(editCard.transform, RM_Loc.T("周囲暗転: {0}%", Mathf.RoundToInt(curVig * 100f)),
            () => { thumb.vignetteIntensity = Mathf.Clamp01(curVig - 0.15f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.vignetteIntensity = Mathf.Clamp01(curVig + 0.15f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        // Brightness moves in 0.08 steps within ±0.32, so there are four steps each way. The
        // format string shows a sign, as in +16% or -8%, and plain 0% at zero.
        BuildStepperRow(editCard.transform, RM_Loc.T("映像明るさ: {0:+#0;-#0;0}%", Mathf.RoundToInt(thumb.brightness * 100f)),
            () => { thumb.brightness = Mathf.Clamp(thumb.brightness - 0.08f, -0.32f, 0.32f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); },
            () => { thumb.brightness = Mathf.Clamp(thumb.brightness + 0.08f, -0.32f, 0.32f); RedrawSelectedThumbnailImmediate(); RebuildInspectorList(); });

        CreateText("TopHLbl", editCard.transform, RM_Loc.T("上部黒帯の見出し"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var topIn = CreateInputField("ThumbTop", editCard.transform, RM_Loc.T("例: マッチしたファンをオーバーキル"), 0f, 34f);
        // The field is filled without firing onValueChanged, and the listener is attached only
        // afterward, so building the panel doesn't trigger a redraw.
        topIn.SetTextWithoutNotify(thumb.topHeadline ?? string.Empty);
        // Each keystroke writes the plan and redraws the thumbnail but does not rebuild the
        // inspector list.
        topIn.onValueChanged.AddListener(delegate(string v) { thumb.topHeadline = v; RedrawSelectedThumbnailImmediate(); });

        CreateText("CatchLbl", editCard.transform, RM_Loc.T("極大決め台詞（黄色・黒フチ）"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var catchIn = CreateInputField("ThumbCatch", editCard.transform, RM_Loc.T("例: 彼女できたことある？"), 0f, 34f);
        catchIn.SetTextWithoutNotify(thumb.mainCatch ?? string.Empty);
        catchIn.onValueChanged.AddListener(delegate(string v) { thumb.mainCatch = v; RedrawSelectedThumbnailImmediate(); });

        // Pads the tag list to at least two entries so that the fixed indices 0 and 1 used by both
        // tag fields are always valid.
        if (thumb.accentTags == null) { thumb.accentTags = new List<string>(); }
        while (thumb.accentTags.Count < 2) { thumb.accentTags.Add(string.Empty); }

        CreateText("TagsLbl", editCard.transform, RM_Loc.T("映像上の斜め赤タグ（任意・最大2個）"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var tagRow = CreateHRow("TagRow", editCard.transform, 6f, 34f);
        var tagIn1 = CreateInputField("Tag1", tagRow.transform, RM_Loc.T("タグ1（例: ファン）"), 0f, 32f);
        // A flexible width of 1 on both tag fields makes them share the row equally.
        AddLayoutElement(tagIn1.gameObject, minWidth: -1f, minHeight: -1f, flexibleWidth: 1f);
        tagIn1.SetTextWithoutNotify(thumb.accentTags[0] ?? string.Empty);
        tagIn1.onValueChanged.AddListener(delegate(string v) { thumb.accentTags[0] = v; RedrawSelectedThumbnailImmediate(); });
        var tagIn2 = CreateInputField("Tag2", tagRow.transform, RM_Loc.T("タグ2（任意）"), 0f, 32f);
        AddLayoutElement(tagIn2.gameObject, minWidth: -1f, minHeight: -1f, flexibleWidth: 1f);
        tagIn2.SetTextWithoutNotify(thumb.accentTags[1] ?? string.Empty);
        tagIn2.onValueChanged.AddListener(delegate(string v) { thumb.accentTags[1] = v; RedrawSelectedThumbnailImmediate(); });

        CreateText("Com1Lbl", editCard.transform, RM_Loc.T("下部リスナーコメント1（赤）"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var c1In = CreateInputField("ThumbC1", editCard.transform, RM_Loc.T("例: メンタルヘッショやめて"), 0f, 34f);
        c1In.SetTextWithoutNotify(thumb.comment1 ?? string.Empty);
        c1In.onValueChanged.AddListener(delegate(string v) { thumb.comment1 = v; RedrawSelectedThumbnailImmediate(); });

        CreateText("Com2Lbl", editCard.transform, RM_Loc.T("下部リスナーコメント2（青・任意）"), 12.5f, TextDark, FontStyles.Bold, TextAlignmentOptions.Left, 18f);
        var c2In = CreateInputField("ThumbC2", editCard.transform, RM_Loc.T("例: あっ…"), 0f, 34f);
        c2In.SetTextWithoutNotify(thumb.comment2 ?? string.Empty);
        c2In.onValueChanged.AddListener(delegate(string v) { thumb.comment2 = v; RedrawSelectedThumbnailImmediate(); });

        // The toggle's label and colors come from the flag at build time, so the click rebuilds
        // the list after flipping it.
        CreateButton("SweatToggle", editCard.transform, thumb.showSweatIcon ? RM_Loc.T("焦り汗アイコン: ON") : RM_Loc.T("焦り汗アイコン: OFF"),
            thumb.showSweatIcon ? AccentTeal : SoftPillBg,
            thumb.showSweatIcon ? Color.white : TextDark, 0f, 32f, () =>
            {
                thumb.showSweatIcon = !thumb.showSweatIcon;
                RedrawSelectedThumbnailImmediate();
                RebuildInspectorList();
            }, flex: false);
    }

    /// <summary>
    /// Builds a label with fixed-width minus and plus buttons. The label is static text, so callers
    /// rebuild the inspector after a step to refresh it.
    /// </summary>
    private void BuildStepperRow(Transform parent, string label, Action onMinus, Action onPlus)
    {
        var row = CreateHRow("Stepper", parent, 6f, 26f);
        var lbl = CreateText("Lbl", row.transform, label, 12f, TextDark, FontStyles.Normal, TextAlignmentOptions.Left, 0f);
        // No wrapping, plus a flexible width on the label, keeps the label on one line and leaves
        // a fixed 42 units for each button.
        lbl.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        AddLayoutElement(lbl.gameObject, minWidth: -1f, minHeight: 24f, flexibleWidth: 1f);
        CreateButton("Minus", row.transform, "−", SoftPillBg, TextDark, 42f, 24f, onMinus);
        CreateButton("Plus", row.transform, "＋", SoftPillBg, TextDark, 42f, 24f, onPlus);
    }

    /// <summary>
    /// Common commit path after a manual cut edit: it sorts the cuts by start time, rebuilds the
    /// kept segments for the clip span, sets the jet-cut flag, then redraws the timeline and all
    /// views.
    /// </summary>
    private void ApplyCutRangesAndRefresh(RM_ClipCandidatePlan clip)
    {
        // The null-conditional skips sorting when the list is null; the mapper still receives that
        // null list.
        clip.cutRanges?.Sort(delegate(RM_ClipCutRange a, RM_ClipCutRange b)
        {
            return a.startSec.CompareTo(b.startSec);
        });
        clip.keepSegments = RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(clip.startSec, clip.endSec, clip.cutRanges);
        // The jet-cut flag is set only while CountActiveCuts reports at least one cut, so
        // disabling or deleting the last one turns it off.
        clip.enableJetCut = CountActiveCuts(clip) > 0;
        _previewPlayer.RefreshTimelineAndRedraw();
        RefreshAllViews();
    }
}
