/*
 * Builds the editor's center and right panes and the avatar crop overlay, and loads a recording
 * picked by the user. The builders create Unity UI objects, keep references to the controls in
 * fields, and wire their callbacks to shared state: SelectedClip, the preview player, the active
 * inspector tab and the thumbnail preview mode flag. Every playback, seek and scrub callback first
 * turns thumbnail preview mode off, and then drives the preview player. Timeline edits update the
 * selected clip live, and sorting and list rebuilds wait for the final edit event. Loading a file
 * runs behind an _isBusy guard and a global overlay, and the finally block always clears both.
 */
using System;
using Cysharp.Threading.Tasks;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_ClipEditorModal
{
    /// <summary>
    /// Stacks the preview, playback row, timeline, trim row, title row and SNS row vertically in
    /// one card.
    /// </summary>
    private void BuildCenterPane(Transform parent)
    {
        var centerCard = CreateCard("CenterPane", parent, CardBg);
        // Flexible width 1 lets the center card take whatever horizontal space is left, but never
        // less than 680 px.
        AddLayoutElement(centerCard, flexibleWidth: 1f, minWidth: 680f);
        var centerLayout = centerCard.AddComponent<VerticalLayoutGroup>();
        centerLayout.padding = new RectOffset(16, 16, 14, 14);
        centerLayout.spacing = 9f;
        centerLayout.childControlWidth = true;
        // With height control on and force-expand off, each row keeps its own preferred height,
        // and only children with a flexible height grow.
        centerLayout.childControlHeight = true;
        centerLayout.childForceExpandHeight = false;

        // 動画プレビュー領域（AspectRatioFitterで縦横比を保って収める）
        var previewBox = CreatePanel("PreviewStageBox", centerCard.transform, new Color32(20, 23, 32, 255));
        // The preview box is the only row with flexible height, so it absorbs the spare vertical
        // space, with a floor of 380 px.
        AddLayoutElement(previewBox, flexibleHeight: 1f, minHeight: 380f);

        var rawImgGo = new GameObject("PreviewRawImage",
            typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
        rawImgGo.transform.SetParent(previewBox.transform, false);
        // The image is inset 8 px on each side, then fitted at 16:9. For example, an 800x400 box
        // leaves 784x384, and the fitter gives about 682.7x384, limited by height.
        Stretch(rawImgGo.GetComponent<RectTransform>(), 8f, 8f, 8f, 8f);
        _previewRawImage = rawImgGo.GetComponent<RawImage>();
        _previewRawImage.color = Color.white;
        _previewAspectFitter = rawImgGo.GetComponent<AspectRatioFitter>();
        _previewAspectFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        _previewAspectFitter.aspectRatio = 16f / 9f;

        // The drag overlay lives on the preview image object. It asks the callbacks below, at each
        // use, whether it is active and which plan to edit.
        _thumbDragOverlay = rawImgGo.AddComponent<RM_ClipThumbDragOverlay>();
        _thumbDragOverlay.IsActiveMode = () => _isThumbnailPreviewMode && SelectedClip != null;
        // The plan is fetched through EnsureClipThumbnailPlan each time, so the overlay sees the
        // plan of whichever clip is selected now.
        _thumbDragOverlay.GetActivePlan = () => SelectedClip == null ? null : EnsureClipThumbnailPlan(SelectedClip);
        _thumbDragOverlay.OnPlanChanged = RedrawSelectedThumbnailImmediate;
        _thumbDragOverlay.OnDragStatusChanged = (status) =>
        {
            // The status text is created further down, after this delegate is assigned, so the
            // delegate checks for null before writing.
            if (_thumbDragStatusText != null)
            {
                // A null or empty status restores the default drag hint.
                _thumbDragStatusText.text = string.IsNullOrEmpty(status)
                    ? RM_Loc.T("プレビュー上をドラッグで見出し・決め台詞・背景映像の位置を直接動かせます")
                    : status;
            }
        };

        // The status bar is added after the image, so as a later sibling it draws on top of the
        // preview.
        var dragStatusBox = CreatePanel("ThumbDragStatusBar", previewBox.transform, new Color(0.06f, 0.08f, 0.14f, 0.78f));
        var dragStatusRt = dragStatusBox.GetComponent<RectTransform>();
        dragStatusRt.anchorMin = new Vector2(0.5f, 1f);
        dragStatusRt.anchorMax = new Vector2(0.5f, 1f);
        dragStatusRt.pivot = new Vector2(0.5f, 1f);
        // The bar is 560x26 px, centered horizontally and hanging 6 px below the top edge of the
        // preview box.
        dragStatusRt.sizeDelta = new Vector2(560f, 26f);
        dragStatusRt.anchoredPosition = new Vector2(0f, -6f);
        _thumbDragStatusText = CreateText("ThumbDragStatusTxt", dragStatusBox.transform,
            RM_Loc.T("プレビュー上をドラッグで見出し・決め台詞・背景映像の位置を直接動かせます"),
            12f, Color.white, FontStyles.Bold, TextAlignmentOptions.Center);
        Stretch(_thumbDragStatusText.rectTransform, 8f, 2f, 8f, 2f);
        _thumbDragStatusText.raycastTarget = false;
        // The status bar starts hidden.
        dragStatusBox.SetActive(false);

        // The placeholder is the last child of the preview box, so its text draws over the image
        // area.
        _previewPlaceholderText = CreateText("PreviewPlaceholder", previewBox.transform,
            RM_Loc.T("左パネルから録画を選択して「AIで自動切り抜き＆演出を生成」を押すと、\n"
            + "ここに極太テロップ・効果音・画面演出つきプレビューが表示されます。"),
            18f, new Color(0.84f, 0.87f, 0.94f, 0.92f), FontStyles.Normal, TextAlignmentOptions.Center);
        Stretch(_previewPlaceholderText.rectTransform, 28f, 28f, 28f, 28f);
        _previewPlaceholderText.textWrappingMode = TextWrappingModes.Normal;

        // 再生/シーク行
        var playerRow = CreateHRow("PlaybackRow", centerCard.transform, preferredHeight: 38f);
        _playPauseBtn = CreateButton("PlayPauseBtn", playerRow.transform, RM_Loc.T("再生"), AccentTeal, Color.white,
            104f, 36f, () =>
            {
                // Thumbnail preview mode is switched off before toggling playback, so play never
                // starts while thumbnail mode is on.
                if (_isThumbnailPreviewMode) SetThumbnailPreviewMode(false);
                _previewPlayer.TogglePlay();
            }, out _playPauseLabel);
        CreateButton("RestartBtn", playerRow.transform, RM_Loc.T("先頭へ"), SoftPillBg, TextDark, 84f, 36f, () =>
        {
            if (_isThumbnailPreviewMode) SetThumbnailPreviewMode(false);
            _previewPlayer.SeekToOutput(0f);
        });
        var sliderWrap = new GameObject("SeekWrap", typeof(RectTransform));
        sliderWrap.transform.SetParent(playerRow.transform, false);
        AddLayoutElement(sliderWrap, flexibleWidth: 1f, preferredHeight: 36f);
        // CreateSlider also returns the container that the seek pins are placed in.
        _seekSlider = CreateSlider(sliderWrap.transform, out _seekPinContainer);
        _seekSlider.onValueChanged.AddListener(val =>
        {
            // _suppressSeekCallback lets code move the slider without triggering a seek. The
            // player null check covers value changes that come before a player exists.
            if (_suppressSeekCallback || _previewPlayer == null) return;
            if (_isThumbnailPreviewMode) SetThumbnailPreviewMode(false);
            // The slider value is treated as a fraction of the output duration. For example, 0.25
            // on a 120 s output seeks to 30 s.
            _previewPlayer.SeekToOutput(val * _previewPlayer.TotalOutputDuration);
        });
        _timeLabel = CreateText("TimeLabel", playerRow.transform, "00:00 / 00:00", 15f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.Right);
        _timeLabel.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(_timeLabel.gameObject, preferredWidth: 118f);

        // タイムライン
        _timelineView = RM_ClipTimelineView.Create(centerCard.transform, _font);
        // Timeline scrubs report source-video seconds, unlike the seek slider, so they use
        // SeekToSource rather than SeekToOutput.
        _timelineView.OnScrubSourceSec += srcSec =>
        {
            if (_isThumbnailPreviewMode) SetThumbnailPreviewMode(false);
            // The null-conditional makes a scrub with no preview player a no-op.
            _previewPlayer?.SeekToSource(srcSec);
        };
        _timelineView.OnItemSelected += (kind, idx) =>
        {
            // Caption items and any kind not listed fall through to the Captions tab.
            var tab = kind switch
            {
                RM_ClipTimelineView.TrackKind.SideNote => InspectorTab.SideNotes,
                RM_ClipTimelineView.TrackKind.Effect => InspectorTab.Effects,
                RM_ClipTimelineView.TrackKind.Sfx => InspectorTab.Sfx,
                RM_ClipTimelineView.TrackKind.Cut => InspectorTab.Cuts,
                _ => InspectorTab.Captions
            };
            // SwitchTab runs only when the selected item's tab differs from the active one.
            if (_activeTab != tab) SwitchTab(tab);
        };
        // ドラッグ編集中はライブ再描画だけ行い、並べ替えやリスト再構築は指を離したときにまとめて行う
        _timelineView.OnTimelineEdited += (kind, idx, isFinal) =>
        {
            var clip = SelectedClip;
            if (clip == null) return;
            // For a cut edit, the keep segments are rebuilt from the cut ranges inside
            // startSec..endSec. Jet cut stays enabled only while at least one active cut remains.
            if (kind == RM_ClipTimelineView.TrackKind.Cut)
            {
                clip.keepSegments = RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(
                    clip.startSec, clip.endSec, clip.cutRanges);
                clip.enableJetCut = CountActiveCuts(clip) > 0;
            }
            // This runs on every drag step, so the preview follows intermediate edits.
            _previewPlayer.RefreshTimelineAndRedraw();

            // Intermediate drag updates stop here. Sorting and rebuilding wait for the final
            // event.
            if (!isFinal) return;

            // 最終確定時のみ、編集したトラックを開始時刻順に並べ直して表示を作り直す
            if (kind == RM_ClipTimelineView.TrackKind.Caption)
                clip.captions?.Sort((a, b) => a.startSec.CompareTo(b.startSec));
            else if (kind == RM_ClipTimelineView.TrackKind.SideNote)
                clip.sideNotes?.Sort((a, b) => a.startSec.CompareTo(b.startSec));
            else if (kind == RM_ClipTimelineView.TrackKind.Effect)
                clip.effects?.Sort((a, b) => a.startSec.CompareTo(b.startSec));
            else if (kind == RM_ClipTimelineView.TrackKind.Sfx)
                clip.sfx?.Sort((a, b) => a.atSec.CompareTo(b.atSec));
            else if (kind == RM_ClipTimelineView.TrackKind.Cut)
                clip.cutRanges?.Sort((a, b) => a.startSec.CompareTo(b.startSec));

            // Once the edited track is in its new order, the header, seek pins and inspector list
            // are rebuilt from it.
            RefreshSelectedClipHeader();
            RebuildSeekPins();
            RebuildInspectorList();
        };

        // 切り抜き区間調整行
        var trimRow = CreateHRow("TrimRow", centerCard.transform, spacing: 6f, preferredHeight: 34f);
        _clipRangeLabel = CreateText("ClipRangeLabel", trimRow.transform, RM_Loc.T("区間: —"), 13f, TextDark,
            FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
        _clipRangeLabel.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(_clipRangeLabel.gameObject, flexibleWidth: 1f);
        // The label reference is kept so the mark-cut button's text can change later.
        _markCutBtn = CreateButton("MarkCutBtn", trimRow.transform, RM_Loc.T("カット開始点"), AccentCoral, Color.white,
            126f, 32f, HandleMarkCutRangeClicked, out _markCutLabel);
        _avatarCropBtn = CreateButton("AvatarCropBtn", trimRow.transform, RM_Loc.T("立ち絵枠調整"), SoftPillBg, TextDark,
            114f, 32f, () => OpenAvatarCropPopupAsync().Forget());
        // The avatar crop button is built hidden.
        _avatarCropBtn.gameObject.SetActive(false);
        // Each trim button calls NudgeClipBounds with a start delta and an end delta. Only one of
        // the two is nonzero, by ±1 s.
        CreateButton("StartMinus", trimRow.transform, RM_Loc.T("開始 -1s"), SoftPillBg, TextDark, 84f, 32f,
            () => NudgeClipBounds(-1f, 0f));
        CreateButton("StartPlus", trimRow.transform, RM_Loc.T("開始 +1s"), SoftPillBg, TextDark, 84f, 32f,
            () => NudgeClipBounds(1f, 0f));
        CreateButton("EndMinus", trimRow.transform, RM_Loc.T("終了 -1s"), SoftPillBg, TextDark, 84f, 32f,
            () => NudgeClipBounds(0f, -1f));
        CreateButton("EndPlus", trimRow.transform, RM_Loc.T("終了 +1s"), SoftPillBg, TextDark, 84f, 32f,
            () => NudgeClipBounds(0f, 1f));

        // バッジ・見出しの編集行
        var titleRow = CreateHRow("TitleEditRow", centerCard.transform, spacing: 8f, preferredHeight: 36f);
        var badgeLbl = CreateText("BadgeLbl", titleRow.transform, RM_Loc.T("バッジ:"), 13f, TextDark, FontStyles.Bold,
            TextAlignmentOptions.MidlineLeft);
        badgeLbl.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(badgeLbl.gameObject, preferredWidth: 54f);
        _clipBadgeInput = CreateInputField("ClipBadgeInput", titleRow.transform, RM_Loc.T("衝撃"), preferredWidth: 98f, preferredHeight: 34f);
        // Each keystroke writes the badge text into the selected clip and redraws the preview.
        // With no clip selected, it does nothing.
        _clipBadgeInput.onValueChanged.AddListener(val =>
        {
            var clip = SelectedClip;
            if (clip == null) return;
            clip.titleBadge = val;
            _previewPlayer.RefreshTimelineAndRedraw();
        });
        var ttBannerLbl = CreateText("ClipTitleLbl", titleRow.transform, RM_Loc.T("見出し:"), 13f, TextDark, FontStyles.Bold,
            TextAlignmentOptions.MidlineLeft);
        ttBannerLbl.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(ttBannerLbl.gameObject, preferredWidth: 54f);
        // The field is given width 0 and then flexible width 1, so it stretches to fill the row
        // between the labels and the toggle button.
        _clipTitleInput = CreateInputField("ClipTitleInput", titleRow.transform, RM_Loc.T("見出しタイトル（16:9は左上・9:16は上帯に表示）"), preferredWidth: 0f, preferredHeight: 34f);
        AddLayoutElement(_clipTitleInput.gameObject, flexibleWidth: 1f, preferredHeight: 34f);
        // Like the badge field, the title is written into the clip on every change, followed by a
        // redraw.
        _clipTitleInput.onValueChanged.AddListener(val =>
        {
            var clip = SelectedClip;
            if (clip == null) return;
            clip.title = val;
            _previewPlayer.RefreshTimelineAndRedraw();
        });
        _topTitleToggleBtn = CreateButton("TopTitleBtn", titleRow.transform, RM_Loc.T("見出し: ON"), AccentTeal, Color.white,
            108f, 34f, ToggleSelectedTopTitle, out _topTitleToggleLabel);

        // 投稿文・ハッシュタグのコピー行
        var snsRow = CreateHRow("SnsRow", centerCard.transform, spacing: 8f, preferredHeight: 38f);
        _snsPreviewText = CreateText("SnsPreview", snsRow.transform,
            RM_Loc.T("SNS投稿文・ハッシュタグは解析後に表示されます"), 12.5f, TextMuted, FontStyles.Normal,
            TextAlignmentOptions.MidlineLeft);
        // Wrapping is allowed here, unlike the other labels in these rows, so long post text folds
        // within the row's flexible width.
        _snsPreviewText.textWrappingMode = TextWrappingModes.Normal;
        AddLayoutElement(_snsPreviewText.gameObject, flexibleWidth: 1f);
        _copySnsBtn = CreateButton("CopySnsBtn", snsRow.transform, RM_Loc.T("投稿文コピー"), SoftPillBg, TextDark,
            132f, 34f, CopySelectedSnsText);
    }

    /// <summary>
    /// Builds a column with a preferred width of 448 px and a minimum of 412 px: a header, six tab
    /// buttons, a scrolling inspector list and an add button.
    /// </summary>
    private void BuildRightPane(Transform parent)
    {
        var rightCard = CreateCard("RightPane", parent, CardBg);
        AddLayoutElement(rightCard, preferredWidth: 448f, minWidth: 412f);
        var rightLayout = rightCard.AddComponent<VerticalLayoutGroup>();
        rightLayout.padding = new RectOffset(14, 14, 14, 14);
        rightLayout.spacing = 10f;
        rightLayout.childControlWidth = true;
        rightLayout.childControlHeight = true;
        rightLayout.childForceExpandHeight = false;

        CreateText("Step3Title", rightCard.transform, RM_Loc.T("3. 台本・演出・カット・サムネの微調整"), 16f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineLeft, preferredHeight: 24f);

        var tabRow = CreateHRow("TabRow", rightCard.transform, spacing: 4f, preferredHeight: 34f);
        // Every tab button routes through SwitchTab. Only the Captions tab is built with the
        // accent colors.
        _tabCaptionsBtn = CreateButton("TabCaptions", tabRow.transform, RM_Loc.T("発話"), AccentTeal, Color.white,
            0f, 34f, () => SwitchTab(InspectorTab.Captions), true);
        _tabSideNotesBtn = CreateButton("TabSideNotes", tabRow.transform, RM_Loc.T("ツッコミ"), SoftPillBg, TextDark,
            0f, 34f, () => SwitchTab(InspectorTab.SideNotes), true);
        _tabEffectsBtn = CreateButton("TabEffects", tabRow.transform, RM_Loc.T("演出"), SoftPillBg, TextDark,
            0f, 34f, () => SwitchTab(InspectorTab.Effects), true);
        _tabSfxBtn = CreateButton("TabSfx", tabRow.transform, RM_Loc.T("SE"), SoftPillBg, TextDark,
            0f, 34f, () => SwitchTab(InspectorTab.Sfx), true);
        _tabCutsBtn = CreateButton("TabCuts", tabRow.transform, RM_Loc.T("カット"), SoftPillBg, TextDark,
            0f, 34f, () => SwitchTab(InspectorTab.Cuts), true);
        _tabThumbnailBtn = CreateButton("TabThumb", tabRow.transform, RM_Loc.T("サムネ"), SoftPillBg, TextDark,
            0f, 34f, () => SwitchTab(InspectorTab.Thumbnail), true);

        // The scroll list's content transform is kept in _inspectorListContent, and the list takes
        // the remaining height, at least 300 px.
        _inspectorListContent = CreateScrollList("InspectorScroll", rightCard.transform, out var scrollViewGo);
        AddLayoutElement(scrollViewGo, flexibleHeight: 1f, minHeight: 300f);

        // The add button's label reference is kept so its text can be changed later.
        _addEventBtn = CreateButton("AddEventBtn", rightCard.transform, RM_Loc.T("＋ 発話テロップを現在時刻へ追加"),
            SoftPillBg, TextDark, 0f, 40f, AddEventAtCurrentTime, out _addEventLabel);
    }

    /// <summary>
    /// Builds a full-screen dim overlay that starts hidden, with a centered 880x640 card inside it.
    /// </summary>
    private void BuildAvatarCropOverlay(Transform parent)
    {
        _avatarCropOverlay = CreatePanel("AvatarCropOverlay", parent, new Color(0.08f, 0.10f, 0.15f, 0.78f));
        // Zero insets on every side make the dim panel cover the whole parent.
        Stretch(_avatarCropOverlay.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        _avatarCropOverlay.SetActive(false);

        var card = CreateCard("AvatarCropCard", _avatarCropOverlay.transform, CardBg);
        var cardRt = card.GetComponent<RectTransform>();
        cardRt.anchorMin = new Vector2(0.5f, 0.5f);
        cardRt.anchorMax = new Vector2(0.5f, 0.5f);
        cardRt.pivot = new Vector2(0.5f, 0.5f);
        cardRt.sizeDelta = new Vector2(880f, 640f);

        var layout = card.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(20, 20, 18, 18);
        layout.spacing = 12f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;

        CreateText("CropTitle", card.transform, RM_Loc.T("立ち絵ワイプ枠の調整（上下2分割レイアウトの下半分）"), 20f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineLeft, preferredHeight: 30f);
        CreateText("CropHint", card.transform,
            RM_Loc.T("配信画面でVTuberの立ち絵が映っている位置を選んでください。"),
            14f, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, preferredHeight: 22f);

        var previewWrap = CreatePanel("CropPreviewWrap", card.transform, new Color32(20, 22, 28, 255));
        AddLayoutElement(previewWrap, flexibleHeight: 1f, minHeight: 380f);

        // The crop thumbnail uses the same 16:9 FitInParent setup as the main preview, with a 10
        // px inset.
        var thumbGo = new GameObject("CropThumb",
            typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
        thumbGo.transform.SetParent(previewWrap.transform, false);
        Stretch(thumbGo.GetComponent<RectTransform>(), 10f, 10f, 10f, 10f);
        _avatarCropThumbImage = thumbGo.GetComponent<RawImage>();
        var fitter = thumbGo.GetComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        fitter.aspectRatio = 16f / 9f;

        var highlightGo = new GameObject("CropHighlight", typeof(RectTransform), typeof(Image));
        // The highlight is a child of the thumbnail, so it is laid out within the thumbnail's own
        // rect.
        highlightGo.transform.SetParent(thumbGo.transform, false);
        var hi = highlightGo.GetComponent<Image>();
        hi.color = new Color(1f, 0.35f, 0.30f, 0.32f);
        _avatarCropHighlight = highlightGo.GetComponent<RectTransform>();

        var presetRow = CreateHRow("CropPresetRow", card.transform, spacing: 8f, preferredHeight: 40f);
        // The presets are rects of x, y, width and height in 0..1. Bottom-right spans x 0.58 to
        // 1.00 and y 0.00 to 0.62. Top-right spans y 0.36 to 1.00.
        CreateButton("CropBR", presetRow.transform, RM_Loc.T("右下立ち絵"), SoftPillBg, TextDark, 0f, 38f,
            () => SetAvatarCropPreset(new Rect(0.58f, 0.00f, 0.42f, 0.62f)), true);
        CreateButton("CropBL", presetRow.transform, RM_Loc.T("左下立ち絵"), SoftPillBg, TextDark, 0f, 38f,
            () => SetAvatarCropPreset(new Rect(0.00f, 0.00f, 0.42f, 0.62f)), true);
        // The center preset is horizontally symmetric: 0.28 + 0.44 = 0.72, which leaves 0.28 on
        // each side.
        CreateButton("CropCenter", presetRow.transform, RM_Loc.T("中央アップ"), SoftPillBg, TextDark, 0f, 38f,
            () => SetAvatarCropPreset(new Rect(0.28f, 0.08f, 0.44f, 0.72f)), true);
        CreateButton("CropTR", presetRow.transform, RM_Loc.T("右上立ち絵"), SoftPillBg, TextDark, 0f, 38f,
            () => SetAvatarCropPreset(new Rect(0.58f, 0.36f, 0.42f, 0.64f)), true);
        // A factor of 0.85 shrinks the crop and 1.18 enlarges it. One of each multiplies to about
        // 1.003, so pressing both nearly restores the original size.
        CreateButton("CropZoomTight", presetRow.transform, RM_Loc.T("顔寄り拡大"), SoftPillBg, TextDark, 0f, 38f,
            () => ShrinkAvatarCrop(0.85f), true);
        CreateButton("CropZoomWide", presetRow.transform, RM_Loc.T("広めに戻す"), SoftPillBg, TextDark, 0f, 38f,
            () => ShrinkAvatarCrop(1.18f), true);

        var footRow = CreateHRow("CropFootRow", card.transform, spacing: 8f, preferredHeight: 42f);
        // The flexible spacer pushes the close button to the right end of the footer.
        var spacer = new GameObject("Spacer", typeof(RectTransform));
        spacer.transform.SetParent(footRow.transform, false);
        AddLayoutElement(spacer, flexibleWidth: 1f);
        // Closing only hides the overlay. These buttons apply the presets and zoom steps directly,
        // and none of them is undone on close.
        CreateButton("CropCloseBtn", footRow.transform, RM_Loc.T("閉じる"), AccentTeal, Color.white, 140f, 40f,
            () => _avatarCropOverlay.SetActive(false));
    }

    /// <summary>
    /// Picks a video, makes sure FFmpeg is available, probes the file, resets the per-video state
    /// and refreshes the views. Cancellation is ignored, and other failures show a popup.
    /// </summary>
    private async UniTaskVoid PickVideoFileAsync()
    {
        // A second request while busy returns without opening the dialog.
        if (_isBusy) return;

        var filters = new[]
        {
            new ExtensionFilter("Video Files", "mp4", "mkv", "mov", "webm", "avi", "m4v")
        };
        var selectedPaths = RM_RuntimeUiSupport.OpenFilePanel(
            RM_Loc.T("配信の録画ファイルを選択"), string.Empty, filters, false);
        // A cancelled dialog or a blank path returns before _isBusy is set, so nothing needs
        // cleanup.
        if (selectedPaths == null || selectedPaths.Length == 0 || string.IsNullOrWhiteSpace(selectedPaths[0]))
            return;

        string path = selectedPaths[0];
        _isBusy = true;
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("録画を読み込み中"), RM_Loc.T("動画の情報を解析しています…"));
        try
        {
            // The progress callback shows only the message, and the progress value p is not used.
            bool ffmpegReady = await RM_ClipFfmpegService.EnsureFfmpegAvailableAsync(
                (msg, p) => Co_GenerationOverlay.ShowGlobal(RM_Loc.T("動画処理ツールを準備中"), msg), _modalCts.Token);
            // The return below still runs the finally block, so the busy flag and the overlay are
            // cleared.
            if (!ffmpegReady)
            {
                Co_ModularPopupPresenter.ShowGlobal(
                    title: RM_Loc.T("FFmpeg が見つかりません"),
                    message: RM_Loc.T("動画処理ツール (FFmpeg) の取得に失敗しました。通信状況を確認してもう一度お試しください。"));
                return;
            }

            // If probing throws, the fields below are not reached, and the earlier video,
            // transcript and plan stay in place.
            _videoMeta = await RM_ClipFfmpegService.ProbeVideoAsync(path, _modalCts.Token);
            // The transcript, plan and selection belong to the previous video, so they are cleared
            // once the new metadata is in.
            _transcriptCache = null;
            _currentPlan = null;
            _selectedClipIndex = -1;

            // The codec suffix is empty when no codec is known. Otherwise it is " / " plus the
            // codec in upper case, for example h264 becoming " / H264".
            _videoInfoText.text = RM_Loc.T("{0}\n長さ: {1} / {2}x{3} ({4:0.#}fps{5})", new object[]
            {
                System.IO.Path.GetFileName(path),
                FormatClock(_videoMeta.durationSec),
                _videoMeta.width,
                _videoMeta.height,
                _videoMeta.fps,
                string.IsNullOrWhiteSpace(_videoMeta.videoCodec) ? string.Empty : " / " + _videoMeta.videoCodec.ToUpperInvariant()
            });
            ResetRangeToFull();
            _previewPlayer.SetVideoMetadata(_videoMeta);
            // UsesSegmentProxy is read only after the new metadata has been handed to the player,
            // and it picks which status message to show.
            SetHeaderStatus(_previewPlayer.UsesSegmentProxy
                ? RM_Loc.T("録画を読み込みました（AV1/MKV等は切り抜き区間のみ自動変換してプレビュー再生します）。AI解析を実行してください。")
                : RM_Loc.T("録画を読み込みました。設定を確認して「AIで自動切り抜き＆演出を生成」を押してください。"));
            RefreshAllViews();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The full exception goes to the log, and the user sees only its message.
            Debug.LogWarning($"[ClipEditor] 録画読込失敗: {ex}");
            Co_ModularPopupPresenter.ShowGlobal(
                title: RM_Loc.T("録画を読み込めませんでした"),
                message: ex.Message);
        }
        finally
        {
            // This runs on success, on the early FFmpeg return, on cancellation and on failure, so
            // the busy flag and the global overlay never stay stuck.
            _isBusy = false;
            Co_GenerationOverlay.HideGlobal();
        }
    }
}
