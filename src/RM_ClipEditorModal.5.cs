/*
 * Builds the editor modal's uGUI widgets in code and keeps its shared palette, choice tables and
 * selection state. CreateInputField, CreateSlider and CreateScrollList each assemble a GameObject
 * tree, size its children with Stretch, and return the piece the caller wires up: the input field,
 * the slider plus a pin container, or the scroll content that rows go into. Stretch and
 * AddLayoutElement are the layout helpers these builders rely on, and ClearChildren destroys a
 * container's children. The Ids and LabelsJa arrays are parallel, pairing by index. The trailing
 * fields hold the selected clip, chosen option indices and the thumbnail frame cache between
 * calls.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 切り抜き候補の編集モーダル（テロップ・吹き出し・エフェクト・SE・カット・サムネイル）。
/// </summary>
public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
    enum InspectorTab { Captions, SideNotes, Effects, Sfx, Cuts, Thumbnail }

    /// <summary>
    /// Builds a TextMeshPro input field from a sliced background, a clipping TextArea viewport, a
    /// placeholder and a text child. The field's textViewport, textComponent and placeholder are
    /// assigned only after those children exist. A width or height of 0 or less leaves that
    /// dimension to the surrounding layout.
    /// </summary>
    TMP_InputField CreateInputField(string name, Transform parent, string placeholder, float preferredWidth, float preferredHeight)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
        go.transform.SetParent(parent, false);
        var bg = go.GetComponent<Image>();
        bg.sprite = RM_ClipGraphicsFactory.GetUiInputFieldSprite();
        bg.type = Image.Type.Sliced;
        bg.color = Color.white;
        var layout = go.AddComponent<LayoutElement>();
        // The minimum is set equal to the preferred size so a layout group cannot shrink it. For
        // example, a width of 200 pins both preferredWidth and minWidth at 200.
        if (preferredWidth > 0) { layout.preferredWidth = preferredWidth; layout.minWidth = preferredWidth; }
        if (preferredHeight > 0) { layout.preferredHeight = preferredHeight; layout.minHeight = preferredHeight; }

        var viewport = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(go.transform, false);
        // Insets of 12 on the left and right and 6 on the top and bottom keep the text inside the
        // sliced background's border; RectMask2D clips anything beyond that.
        Stretch(viewport.GetComponent<RectTransform>(), 12f, 6f, 12f, 6f);

        var ph = CreateText("Placeholder", viewport.transform, placeholder, 13, TextMuted, FontStyles.Italic, TextAlignmentOptions.Left, 0f);
        // The placeholder stays on one line and ends in an ellipsis rather than wrapping out of
        // the field's fixed height.
        ph.textWrappingMode = TextWrappingModes.NoWrap;
        ph.overflowMode = TextOverflowModes.Ellipsis;
        Stretch(ph.rectTransform, 0f, 0f, 0f, 0f);

        var txt = CreateText("Text", viewport.transform, string.Empty, 14, TextDark, FontStyles.Normal, TextAlignmentOptions.Left, 0f);
        Stretch(txt.rectTransform, 0f, 0f, 0f, 0f);
        txt.textWrappingMode = TextWrappingModes.NoWrap;

        var field = go.GetComponent<TMP_InputField>();
        field.textViewport = viewport.GetComponent<RectTransform>();
        field.textComponent = txt;
        field.placeholder = ph;
        field.fontAsset = _font;
        field.pointSize = 14f;

        go.AddComponent<RM_TmpInputPasteHelper>();

        // GetComponentInParent also checks parent itself. When a ScrollRect exists, an
        // RM_ClipScrollForwarder bound to it is attached; with a null parent or no ScrollRect,
        // none is added.
        var parentScroll = parent != null ? parent.GetComponentInParent<ScrollRect>() : null;
        if (parentScroll != null) go.AddComponent<RM_ClipScrollForwarder>().Bind(parentScroll);
        return field;
    }

    /// <summary>
    /// Children are created in draw order: track, fill, pin container, then handle. Later siblings
    /// render on top, so pins sit above the fill and the handle above the pins. The pin container
    /// comes back through the out parameter for the caller to populate.
    /// </summary>
    Slider CreateSlider(Transform parent, out RectTransform pinContainer)
    {
        var go = new GameObject("SeekSlider", typeof(RectTransform), typeof(Slider));
        go.transform.SetParent(parent, false);
        Stretch(go.GetComponent<RectTransform>(), 6f, 10f, 6f, 10f);
        var bg = CreatePanel("Bg", go.transform, CardBorder);
        var bgImg = bg.GetComponent<Image>();
        bgImg.sprite = RM_ClipGraphicsFactory.GetUiSliderTrackSprite();
        bgImg.type = Image.Type.Sliced;
        // The track and the fill area share the same 6-unit vertical inset, so the fill lines up
        // exactly over the track.
        Stretch(bg.GetComponent<RectTransform>(), 0f, 6f, 0f, 6f);
        var fillArea = new GameObject("FillArea", typeof(RectTransform));
        fillArea.transform.SetParent(go.transform, false);
        Stretch(fillArea.GetComponent<RectTransform>(), 0f, 6f, 0f, 6f);
        var fill = CreatePanel("Fill", fillArea.transform, AccentTeal);
        var fillImg = fill.GetComponent<Image>();
        fillImg.sprite = RM_ClipGraphicsFactory.GetUiSliderTrackSprite();
        fillImg.type = Image.Type.Sliced;
        Stretch(fill.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        var pinGo = new GameObject("PinContainer", typeof(RectTransform));
        pinGo.transform.SetParent(go.transform, false);
        pinContainer = pinGo.GetComponent<RectTransform>();
        // Inset only 2 vertically, so the pin container is taller than the track and pins stand
        // out above and below it.
        Stretch(pinContainer, 0f, 2f, 0f, 2f);
        var handleArea = new GameObject("HandleArea", typeof(RectTransform));
        handleArea.transform.SetParent(go.transform, false);
        Stretch(handleArea.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
        var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(handleArea.transform, false);
        var handleImg = handle.GetComponent<Image>();
        handleImg.sprite = RM_ClipGraphicsFactory.GetCircleDotSprite();
        handleImg.color = AccentCoral;
        // The handle keeps a fixed 18×18 size instead of stretching; the Slider moves it along the
        // handle area.
        handle.GetComponent<RectTransform>().sizeDelta = new Vector2(18f, 18f);

        var slider = go.GetComponent<Slider>();
        slider.fillRect = fill.GetComponent<RectTransform>();
        slider.handleRect = handle.GetComponent<RectTransform>();
        // The slider works in the normalized range 0 to 1, so any seconds value must be mapped
        // into that range before it is set.
        slider.minValue = 0f;
        slider.maxValue = 1f;
        return slider;
    }

    /// <summary>
    /// Returns the Content transform that rows should be parented to, while the root ScrollRect
    /// object comes back through scrollGo for the caller to size. Content is anchored and pivoted
    /// at the top, and ContentSizeFitter grows it downward to the VerticalLayoutGroup's preferred
    /// height.
    /// </summary>
    RectTransform CreateScrollList(string name, Transform parent, out GameObject scrollGo)
    {
        scrollGo = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(ScrollRect));
        scrollGo.transform.SetParent(parent, false);
        // スクロール帯の背景（ベージュ）、ビューポート+スクロールバー
        var scrollImg = scrollGo.GetComponent<Image>();
        scrollImg.color = new Color32(246, 243, 239, 255);
        var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
        viewport.transform.SetParent(scrollGo.transform, false);
        // The 18-unit right inset clears the scrollbar, which is 12 wide and sits 3 in from the
        // edge: 3 + 12 = 15, leaving a 3-unit gap.
        Stretch(viewport.GetComponent<RectTransform>(), 4f, 4f, 18f, 4f);
        var contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        contentGo.transform.SetParent(viewport.transform, false);
        var contentRt = contentGo.GetComponent<RectTransform>();
        contentRt.anchorMin = new Vector2(0f, 1f); contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f); contentRt.sizeDelta = Vector2.zero;
        var vlg = contentGo.GetComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(6, 6, 6, 6);
        // Rows are stretched to the full width but keep their own preferred heights, because
        // forcing height expansion is off.
        vlg.spacing = 8f; vlg.childControlWidth = true; vlg.childControlHeight = true; vlg.childForceExpandHeight = false;
        contentGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // 控えめなスクロールバー（右端）
        var barGo = new GameObject("VerticalScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        barGo.transform.SetParent(scrollGo.transform, false);
        var barRt = barGo.GetComponent<RectTransform>();
        barRt.anchorMin = new Vector2(1f, 0f); barRt.anchorMax = new Vector2(1f, 1f);
        barRt.pivot = new Vector2(1f, 0.5f);
        // The anchors span the full height, so a height delta of -8 with a centered pivot and a y
        // position of 0 leaves 4 units free at the top and at the bottom.
        barRt.sizeDelta = new Vector2(12f, -8f);
        barRt.anchoredPosition = new Vector2(-3f, 0f);
        var barImg = barGo.GetComponent<Image>();
        barImg.sprite = RM_ClipGraphicsFactory.GetUiSliderTrackSprite();
        barImg.type = Image.Type.Sliced;
        barImg.color = new Color32(228, 222, 214, 255); // 薄グレー（ベージュ背景の上で控えめ）
        var slideArea = new GameObject("SlidingArea", typeof(RectTransform));
        slideArea.transform.SetParent(barGo.transform, false);
        Stretch(slideArea.GetComponent<RectTransform>(), 1f, 2f, 1f, 2f);
        var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(slideArea.transform, false);
        var handleImg = handle.GetComponent<Image>();
        handleImg.sprite = RM_ClipGraphicsFactory.GetUiSliderTrackSprite();
        handleImg.type = Image.Type.Sliced;
        handleImg.color = new Color32(158, 150, 140, 255); // 中グレー=掴みやすいが主張しない
        var handleRt = handle.GetComponent<RectTransform>();
        Stretch(handleRt, 0f, 0f, 0f, 0f);
        var bar = barGo.GetComponent<Scrollbar>();
        bar.handleRect = handleRt;
        bar.targetGraphic = handleImg;
        // BottomToTop matches ScrollRect's vertical position, where 1 is the top, so the handle
        // tracks the content the right way round.
        bar.direction = Scrollbar.Direction.BottomToTop;

        var scroll = scrollGo.GetComponent<ScrollRect>();
        scroll.viewport = viewport.GetComponent<RectTransform>();
        scroll.content = contentRt;
        scroll.verticalScrollbar = bar;
        // The bar stays visible even when the content fits. Clamped movement below stops
        // overscroll at the ends, and a sensitivity of 48 sets the distance moved per wheel step.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 48f;
        return contentRt;
    }

    /// <summary>
    /// Reuses an existing LayoutElement or adds one, then writes only the arguments that are 0 or
    /// more. For example, AddLayoutElement(go, preferredHeight: 40) changes nothing but the
    /// preferred height. Because negatives are skipped, this helper cannot reset a field back to
    /// -1.
    /// </summary>
    static void AddLayoutElement(GameObject go, float preferredWidth = -1f, float preferredHeight = -1f, float flexibleWidth = -1f, float flexibleHeight = -1f, float minWidth = -1f, float minHeight = -1f)
    {
        // Compared with ==, not ??, so a destroyed or missing component (Unity's fake null) counts as none.
        var le = go.GetComponent<LayoutElement>();
        if (le == null) le = go.AddComponent<LayoutElement>();
        if (preferredWidth >= 0) le.preferredWidth = preferredWidth;
        if (preferredHeight >= 0) le.preferredHeight = preferredHeight;
        if (flexibleWidth >= 0) le.flexibleWidth = flexibleWidth;
        if (flexibleHeight >= 0) le.flexibleHeight = flexibleHeight;
        if (minWidth >= 0) le.minWidth = minWidth;
        if (minHeight >= 0) le.minHeight = minHeight;
    }

    /// <summary>
    /// Anchors the rect to fill its parent and treats the four values as inward insets. offsetMax
    /// is negated, so Stretch(rt, 12, 6, 12, 6) gives offsetMin (12, 6) and offsetMax (-12, -6).
    /// </summary>
    static void Stretch(RectTransform rt, float l = 0f, float b = 0f, float r = 0f, float t = 0f)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(l, b); rt.offsetMax = new Vector2(-r, -t);
    }

    /// <summary>
    /// A null parent is a no-op. Object.Destroy is deferred until the end of the frame, so the
    /// children still count in childCount until then.
    /// </summary>
    static void ClearChildren(Transform parent)
    {
        if (parent == null) return;
        for (int i = parent.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
    }

    /// <summary>
    /// The shared palette is defined with Color32 byte values and stored as Color for the uGUI
    /// builders above.
    /// </summary>
    static readonly Color BgWarm = new Color32(245, 239, 233, 255);
    static readonly Color CardBg = new Color32(255, 255, 255, 255);
    static readonly Color CardBorder = new Color32(226, 218, 210, 255);
    static readonly Color TextDark = new Color32(42, 46, 56, 255);
    static readonly Color TextMuted = new Color32(108, 114, 126, 255);
    static readonly Color AccentTeal = new Color32(53, 145, 129, 255);
    static readonly Color AccentCoral = new Color32(215, 103, 83, 255);
    static readonly Color AccentIndigo = new Color32(86, 88, 214, 255);
    static readonly Color SoftPillBg = new Color32(242, 240, 248, 255);

    /// <summary>
    /// Index i of LayoutModeIds pairs with index i of LayoutModeLabelsJa; the same holds for each
    /// Ids/LabelsJa pair below, so both arrays must change together.
    /// </summary>
    static readonly string[] LayoutModeIds = { "horizontal_16_9", "vertical_blur", "vertical_split", "vertical_crop" };
    static readonly string[] LayoutModeLabelsJa = { "横長 16:9 (YouTube標準)", "縦型 9:16 (ぼかし背景)", "縦型 9:16 (上ゲーム+下立ち絵)", "縦型 9:16 (中央拡大)" };
    /// <summary>
    /// _targetDurationIndex starts at 1, which selects 45 here. Likewise, _desiredCountIndex starts
    /// at 1, which selects 5 in DesiredCountChoices.
    /// </summary>
    static readonly int[] TargetDurationChoices = { 30, 45, 60, 90 };
    static readonly int[] DesiredCountChoices = { 3, 5, 8 };
    /// <summary>
    /// These are the same five ids as in RM_ClipCaptionEvent.style, in the same order.
    /// </summary>
    static readonly string[] CaptionStyleIds = { "normal", "bubble", "shout", "tsukkomi", "thought" };
    static readonly string[] CaptionStyleLabelsJa = { "通常テロップ", "ポップ吹き出し", "叫び強調", "ツッコミ枠", "心の声" };
    static readonly string[] TailDirIds = { "bottom_right", "bottom_left", "bottom_center", "none" };
    static readonly string[] TailDirLabelsJa = { "しっぽ:右", "しっぽ:左", "しっぽ:中央", "しっぽ:なし" };
    static readonly string[] ColorPresetIds = { "white", "yellow", "red", "cyan", "pink", "purple" };
    static readonly string[] ColorPresetLabelsJa = { "白", "黄", "赤", "水色", "ピンク", "紫" };
    static readonly string[] EffectTypeIds = { "zoom_in", "shake", "speed_lines", "flash", "desaturate_vignette" };
    static readonly string[] EffectTypeLabelsJa = { "ズームイン", "画面揺れ", "集中線", "白フラッシュ", "絶望モノクロ" };

    /// <summary>
    /// -1 means no candidate clip is selected.
    /// </summary>
    int _selectedClipIndex = -1;
    int _desiredCountIndex = 1;
    int _targetDurationIndex = 1;
    int _serverClipPointCost = 50;
    bool _serverClipEnabled = true;
    float _pendingCutStartSec = -1f;
    // サムネ用フレームのキャッシュ（時刻 + クリップID）。
    float _thumbFrameCachedSec = -999f;
    string _thumbFrameCachedClipId = string.Empty;
    /// <summary>
    /// This is a separate cache for the second thumbnail frame, keyed the same way by time and clip
    /// id.
    /// </summary>
    float _thumbFrame2CachedSec = -999f;
    string _thumbFrame2CachedClipId = string.Empty;
}
