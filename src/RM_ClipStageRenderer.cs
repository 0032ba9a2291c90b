/*
 * Renders one frame of an edited clip plan into an offscreen RenderTexture by building a private
 * Unity UI stage (camera, canvas, video images, title, side note, caption card and progress bar)
 * once in the constructor, then restyling and re-laying it out on every RenderFrame call.
 * RenderFrame turns the plan and the source time into effect values, picks the caption and side
 * note active at that time, and passes them through the layout and style methods in a fixed order
 * before forcing a canvas update and rendering the camera by hand. Font assets are loaded once
 * into static fields shared by every instance, and text with strokes and shadow is drawn by the
 * nested three-layer text helper, which keeps its own per-font material copies. Resize must leave
 * a valid texture before RenderFrame draws anything, and Dispose destroys the texture, materials
 * and the whole stage hierarchy.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 配信クリップ用の合成描画。
///
/// 編集した <see cref="RM_ClipCandidatePlan"/> をそのまま解釈して
/// Unity UI + Shader + TextMeshPro を使って再描画する。
///
/// - 動画フレームへの UV クロップ・エフェクト合成
/// - 2D TMP_Text でのスマートな改行・ポップ化
/// - プリセットスタイルに連動したテキスト・アニメーション
/// </summary>
public sealed class RM_ClipStageRenderer : System.IDisposable
{
    /// <summary>
    /// The stage camera's culling mask holds only this layer, and the constructor moves every stage
    /// object onto it, so the camera draws nothing else in the scene.
    /// </summary>
    private const int DedicatedLayer = 29;

    /// <summary>
    /// Resource paths under a Resources folder, passed to Resources.Load; the first is the general
    /// fallback font and also heads the fallback list given to the dynamically created fonts.
    /// </summary>
    private const string FallbackPrimaryFontPath = "Fonts & Materials/irohamaru-Medium SDF";
    private const string MinchoFontResourcePath = "Fonts & Materials/ShipporiMincho-OTF-SemiBold SDF";
    private const string NotoScFallbackPath = "Fonts & Materials/NotoSansSC-Medium SDF";

    /// <summary>
    /// Static caches shared by every renderer instance and by the internal static getters; they are
    /// filled by EnsureFontsInitialized, and each slot falls back to another font when its own
    /// asset fails to load.
    /// </summary>
    private static TMP_FontAsset _cachedGothicBlackFont;
    private static TMP_FontAsset _cachedDelaGothicFont;
    private static TMP_FontAsset _cachedMochiyPopFont;
    private static TMP_FontAsset _cachedMinchoFont;
    private static TMP_FontAsset _cachedFallbackFont;
    /// <summary>
    /// Set once initialization has run; it is only trusted while the gothic black font is also
    /// non-null, otherwise initialization runs again.
    /// </summary>
    private static bool _fontsInitialized;

    // ---- internal custom stage ----
    private readonly GameObject _root;
    /// <summary>
    /// Orthographic camera that renders the canvas into the render texture; it stays disabled and
    /// draws only when RenderFrame calls Render.
    /// </summary>
    private readonly Camera _camera;
    private readonly Canvas _canvas;
    private readonly CanvasScaler _scaler;
    private readonly RectTransform _canvasRect;

    // Background & Main Video
    private readonly RawImage _bgBlurImage;
    /// <summary>
    /// Main video, its thin translucent frame, and the avatar image with its divider share the same
    /// source texture; which of them show and where they sit depends on the layout mode chosen in
    /// ApplyVideoLayout.
    /// </summary>
    private readonly RawImage _mainVideoImage;
    private readonly Image _mainVideoFrame;
    private readonly RawImage _avatarSplitImage;
    private readonly Image _splitDivider;

    /// <summary>
    /// One material per video image so each can carry its own crop, blur and effect values; all
    /// three use the same composite shader found in the constructor.
    /// </summary>
    private readonly Material _bgBlurMat;
    private readonly Material _mainVideoMat;
    private readonly Material _avatarSplitMat;

    // Title
    private readonly RectTransform _titleRoot;
    /// <summary>
    /// Title header parts; the ribbon background and left stripe show only in horizontal output,
    /// while the badge is a child of the title root placed outside its top edge.
    /// </summary>
    private readonly Image _titleBgImage;
    private readonly Image _titleLeftStripe;
    private readonly RectTransform _titleBadgeRoot;
    private readonly Image _titleBadgeBg;
    private readonly TMP_Text _titleBadgeText;
    /// <summary>
    /// Three-layer text for the title; the same helper type draws the side note and caption text so
    /// their strokes and shadows match.
    /// </summary>
    private readonly LayeredTmpText _titleLayeredText;

    // Side Note
    private readonly RectTransform _sideNoteRoot;
    private readonly Image _sideNoteBg;
    /// <summary>
    /// Side note box anchored to the top-right corner; it is hidden unless an enabled note with
    /// text is active.
    /// </summary>
    private readonly LayeredTmpText _sideNoteText;

    // Captions
    private readonly RectTransform _captionContainer;
    /// <summary>
    /// Inner card that carries the caption's size, animation scale, offset and tilt, while the
    /// container above it only fixes the vertical anchor position; the decoration images below are
    /// switched on per caption style.
    /// </summary>
    private readonly RectTransform _captionCardRect;
    private readonly Image _captionGlow;
    private readonly Image _captionShadow;
    private readonly Image _captionBg;
    private readonly Image _captionAccentBar;
    private readonly Image _captionTail;
    private readonly RectTransform _thoughtDotsRoot;
    private readonly Image _thoughtDot1;
    private readonly Image _thoughtDot2;
    /// <summary>
    /// Caption text is created last among the card's children, so it draws above the glow, shadow,
    /// bubble, accent bar, tail and dots.
    /// </summary>
    private readonly LayeredTmpText _captionLayeredText;

    // Progress bar
    private readonly Image _progressBg;
    private readonly Image _progressFill;

    /// <summary>
    /// Replaced by Resize whenever the clamped size changes and destroyed by Dispose; a null value
    /// makes RenderFrame do nothing.
    /// </summary>
    private RenderTexture _renderTexture;
    private int _width;
    private int _height;
    /// <summary>
    /// Once true, RenderFrame returns at once and Dispose does nothing more.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Resize replaces this texture, so callers should read it again after changing the size rather
    /// than keep an old reference.
    /// </summary>
    public RenderTexture OutputTexture => _renderTexture;
    public int Width => _width;
    public int Height => _height;

    /// <summary>
    /// Builds the whole UI hierarchy once, assigns it to the dedicated layer, then sizes the render
    /// texture; the width and height go through Resize, so they are clamped there.
    /// </summary>
    public RM_ClipStageRenderer(int width, int height, TMP_FontAsset fallbackFont = null)
    {
        // Fonts must be ready before the text layers below are created, since they take the cached
        // font assets as their initial fonts.
        EnsureFontsInitialized(fallbackFont);

        // ルートオブジェクト
        _root = new GameObject("RM_ClipStageRendererRoot");
        // Camera and canvas are children of this root, so they move with it and are destroyed with
        // it in Dispose.
        _root.transform.position = new Vector3(-240, 0, 0);

        // カメラ (直交投影・オフスクリーン描画)
        var camGo = new GameObject("StageCamera");
        camGo.transform.SetParent(_root.transform, false);
        _camera = camGo.AddComponent<Camera>();
        _camera.orthographic = true;
        // With orthographicSize 5 and the canvas placed 10 units in front, the near plane of -10
        // and far plane of 100 keep the canvas plane inside the view volume.
        _camera.orthographicSize = 5f;
        _camera.nearClipPlane = -10f;
        _camera.farClipPlane = 100f;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.04f, 0.05f, 0.08f, 1f);
        // Restricting the mask to the dedicated layer keeps other scene objects out of the clip
        // output.
        _camera.cullingMask = 1 << DedicatedLayer;
        // Disabled so Unity never renders it on its own; RenderFrame renders it after all UI state
        // for the frame is set.
        _camera.enabled = false;

        // Canvas (ScreenSpace-Camera)
        var canvasGo = new GameObject("StageCanvas");
        canvasGo.transform.SetParent(_root.transform, false);
        _canvas = canvasGo.AddComponent<Canvas>();
        // Screen Space Camera ties the canvas to the stage camera, so UI sizes follow the render
        // texture's pixel size through the scaler.
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;
        _canvas.worldCamera = _camera;
        _canvas.planeDistance = 10f;
        _canvas.pixelPerfect = false;

        _scaler = canvasGo.AddComponent<CanvasScaler>();
        // Scaling against a reference resolution lets all the fixed pixel sizes in this class,
        // such as font sizes and box widths, keep their proportions at any output size; Resize
        // swaps the reference between portrait and landscape.
        _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        // Weight 0.5 blends width and height matching equally, so a mismatch between output and
        // reference aspect spreads across both axes.
        _scaler.matchWidthOrHeight = 0.5f; // 可変解像度対応

        _canvasRect = canvasGo.GetComponent<RectTransform>();

        // ---------------------------------------------------------
        // Materials (専用 Shader: RM_ClipVideoComposite)
        // ---------------------------------------------------------
        Shader vidComposite = Shader.Find("Hidden/AITuber/ClipVideoComposite")
                           ?? Resources.Load<Shader>("ClipEditor/RM_ClipVideoComposite")
                           ?? Shader.Find("UI/Default");

        // Each of these materials is a separate instance, so setting a property on one does not
        // change the others.
        _bgBlurMat = new Material(vidComposite);
        _mainVideoMat = new Material(vidComposite);
        _avatarSplitMat = new Material(vidComposite);

        // ---------------------------------------------------------
        // UI Elements
        // ---------------------------------------------------------

        // 1. 背景ぼかし動画
        _bgBlurImage = CreateRawImage("BgBlurVideo", _canvasRect, _bgBlurMat);
        // Sibling order sets draw order in Unity UI: background blur, frame, main video, avatar,
        // divider, title, side note, caption and progress bar are created in that order, so later
        // ones draw on top.
        StretchFull(_bgBlurImage.rectTransform);

        // 2. メイン動画フレーム枠（横）
        var frameGo = new GameObject("MainVideoFrame", typeof(RectTransform), typeof(Image));
        // The frame is created before the main video so it sits behind it; being 8 units taller in
        // the fallback layout, it shows as a thin band above and below the video.
        frameGo.transform.SetParent(_canvasRect, false);
        _mainVideoFrame = frameGo.GetComponent<Image>();
        _mainVideoFrame.color = new Color(1f, 1f, 1f, 0.16f);
        _mainVideoFrame.gameObject.SetActive(false);

        // 3. メイン動画
        _mainVideoImage = CreateRawImage("MainVideo", _canvasRect, _mainVideoMat);
        StretchFull(_mainVideoImage.rectTransform);

        // 4. 縦分割用アバター動画
        _avatarSplitImage = CreateRawImage("AvatarSplitVideo", _canvasRect, _avatarSplitMat);
        _avatarSplitImage.gameObject.SetActive(false);

        // 5. 縦分割用 白い区切り線
        var dividerGo = new GameObject("SplitDivider", typeof(RectTransform), typeof(Image));
        dividerGo.transform.SetParent(_canvasRect, false);
        _splitDivider = dividerGo.GetComponent<Image>();
        _splitDivider.color = new Color(1f, 1f, 1f, 0.94f);
        _splitDivider.gameObject.SetActive(false);

        // 6. タイトルヘッダー
        var titleGo = new GameObject("TitleRoot", typeof(RectTransform));
        titleGo.transform.SetParent(_canvasRect, false);
        _titleRoot = titleGo.GetComponent<RectTransform>();

        var titleBgGo = new GameObject("TitleBg", typeof(RectTransform), typeof(Image));
        titleBgGo.transform.SetParent(_titleRoot, false);
        _titleBgImage = titleBgGo.GetComponent<Image>();
        // Sliced sprites stretch only their centre, so the ribbon corners keep their shape when
        // the title box is resized each frame.
        _titleBgImage.sprite = RM_ClipGraphicsFactory.GetVarietyRibbonSprite();
        _titleBgImage.type = Image.Type.Sliced;
        StretchFull(_titleBgImage.rectTransform);

        var titleStripeGo = new GameObject("LeftStripe", typeof(RectTransform), typeof(Image));
        titleStripeGo.transform.SetParent(_titleRoot, false);
        _titleLeftStripe = titleStripeGo.GetComponent<Image>();
        var stripeRt = _titleLeftStripe.rectTransform;
        stripeRt.anchorMin = new Vector2(0, 0);
        stripeRt.anchorMax = new Vector2(0, 1);
        stripeRt.pivot = new Vector2(0, 0.5f);
        // Anchored to the full height, a -16 height delta insets the stripe by 8 units at top and
        // bottom; it is 10 wide and 16 in from the left edge.
        stripeRt.sizeDelta = new Vector2(10f, -16f);
        stripeRt.anchoredPosition = new Vector2(16f, 0f);

        // The layered title text fills the title root minus padding; ApplyTitleHeader later resets
        // font, size and padding for each orientation.
        _titleLayeredText = new LayeredTmpText("TitleText", _titleRoot, _cachedDelaGothicFont, 42f, TextAlignmentOptions.MidlineLeft);
        StretchFull(_titleLayeredText.Root, l: 36f, b: 10f, r: 26f, t: 10f);

        // タイトルバッジ
        var badgeGo = new GameObject("TitleBadge", typeof(RectTransform), typeof(Image));
        badgeGo.transform.SetParent(_titleRoot, false);
        _titleBadgeRoot = badgeGo.GetComponent<RectTransform>();
        _titleBadgeBg = badgeGo.GetComponent<Image>();
        _titleBadgeBg.sprite = RM_ClipGraphicsFactory.GetBadgePillSprite();
        _titleBadgeBg.type = Image.Type.Sliced;

        _titleBadgeText = CreateSimpleTmp("BadgeText", _titleBadgeRoot, _cachedDelaGothicFont, 26f, TextAlignmentOptions.Center);
        StretchFull(_titleBadgeText.rectTransform, l: 14f, b: 4f, r: 14f, t: 4f);
        _titleBadgeText.color = Color.white;
        // Hidden until a title with a non-empty badge is shown.
        _titleBadgeRoot.gameObject.SetActive(false);

        // 7. サイドノート
        var noteGo = new GameObject("SideNoteRoot", typeof(RectTransform));
        noteGo.transform.SetParent(_canvasRect, false);
        _sideNoteRoot = noteGo.GetComponent<RectTransform>();
        // Top-right anchor and pivot make anchoredPosition an inset from that corner, so the
        // negative offsets set in ApplySideNote move the box left and down.
        _sideNoteRoot.anchorMin = new Vector2(1f, 1f);
        _sideNoteRoot.anchorMax = new Vector2(1f, 1f);
        _sideNoteRoot.pivot = new Vector2(1f, 1f);

        var noteBgGo = new GameObject("NoteBg", typeof(RectTransform), typeof(Image));
        noteBgGo.transform.SetParent(_sideNoteRoot, false);
        _sideNoteBg = noteBgGo.GetComponent<Image>();
        _sideNoteBg.sprite = RM_ClipGraphicsFactory.GetVarietyRibbonSprite();
        _sideNoteBg.type = Image.Type.Sliced;
        StretchFull(_sideNoteBg.rectTransform);

        _sideNoteText = new LayeredTmpText("NoteText", _sideNoteRoot, _cachedGothicBlackFont, 34f, TextAlignmentOptions.Center);
        StretchFull(_sideNoteText.Root, l: 26f, b: 8f, r: 26f, t: 8f);

        _sideNoteRoot.gameObject.SetActive(false);

        // 8. 強化字幕・台詞
        var captionGo = new GameObject("CaptionContainer", typeof(RectTransform));
        captionGo.transform.SetParent(_canvasRect, false);
        _captionContainer = captionGo.GetComponent<RectTransform>();
        // Anchored at the bottom centre, so ApplyCaption's anchoredPosition is the height above
        // the bottom edge in reference units.
        _captionContainer.anchorMin = new Vector2(0.5f, 0f);
        _captionContainer.anchorMax = new Vector2(0.5f, 0f);
        _captionContainer.pivot = new Vector2(0.5f, 0.5f);

        var captCardGo = new GameObject("CaptionCard", typeof(RectTransform));
        captCardGo.transform.SetParent(_captionContainer, false);
        _captionCardRect = captCardGo.GetComponent<RectTransform>();
        // The card is centred in the container; ApplyCaptionAnimation moves it only by the
        // animation offset, so with no animation it sits exactly on the container point.
        _captionCardRect.anchorMin = new Vector2(0.5f, 0.5f);
        _captionCardRect.anchorMax = new Vector2(0.5f, 0.5f);
        _captionCardRect.pivot = new Vector2(0.5f, 0.5f);

        var glowGo = new GameObject("ShoutGlow", typeof(RectTransform), typeof(Image));
        glowGo.transform.SetParent(_captionCardRect, false);
        _captionGlow = glowGo.GetComponent<Image>();
        _captionGlow.sprite = RM_ClipGraphicsFactory.GetGlowBlobSprite();
        // All decoration images turn off raycast targets; the stage is only rendered, never
        // clicked.
        _captionGlow.raycastTarget = false;
        _captionGlow.gameObject.SetActive(false);

        var comicShadowGo = new GameObject("ComicShadow", typeof(RectTransform), typeof(Image));
        comicShadowGo.transform.SetParent(_captionCardRect, false);
        _captionShadow = comicShadowGo.GetComponent<Image>();
        _captionShadow.sprite = RM_ClipGraphicsFactory.GetComicBubbleSprite();
        _captionShadow.type = Image.Type.Sliced;
        _captionShadow.color = new Color(0.04f, 0.05f, 0.09f, 0.72f);
        _captionShadow.raycastTarget = false;
        _captionShadow.gameObject.SetActive(false);

        var captBgGo = new GameObject("CaptionBg", typeof(RectTransform), typeof(Image));
        captBgGo.transform.SetParent(_captionCardRect, false);
        _captionBg = captBgGo.GetComponent<Image>();
        _captionBg.raycastTarget = false;
        StretchFull(_captionBg.rectTransform);
        _captionBg.gameObject.SetActive(false);

        var accentGo = new GameObject("CaptionAccent", typeof(RectTransform), typeof(Image));
        accentGo.transform.SetParent(_captionCardRect, false);
        _captionAccentBar = accentGo.GetComponent<Image>();
        _captionAccentBar.raycastTarget = false;
        _captionAccentBar.gameObject.SetActive(false);

        var tailGo = new GameObject("BubbleTail", typeof(RectTransform), typeof(Image));
        tailGo.transform.SetParent(_captionCardRect, false);
        _captionTail = tailGo.GetComponent<Image>();
        _captionTail.sprite = RM_ClipGraphicsFactory.GetBubbleTailSprite();
        _captionTail.rectTransform.sizeDelta = new Vector2(40f, 34f);
        _captionTail.raycastTarget = false;
        _captionTail.gameObject.SetActive(false);

        var thoughtGo = new GameObject("ThoughtDots", typeof(RectTransform));
        thoughtGo.transform.SetParent(_captionCardRect, false);
        _thoughtDotsRoot = thoughtGo.GetComponent<RectTransform>();
        _thoughtDotsRoot.anchorMin = new Vector2(0.5f, 0f);
        _thoughtDotsRoot.anchorMax = new Vector2(0.5f, 0f);
        _thoughtDotsRoot.pivot = new Vector2(0.5f, 1f);
        // The dots hang below the card's bottom centre, 140 units to the right, as two shrinking
        // circles under the thought cloud.
        _thoughtDotsRoot.sizeDelta = new Vector2(120f, 54f);
        _thoughtDotsRoot.anchoredPosition = new Vector2(140f, -6f);
        _thoughtDot1 = CreateCircleDot("Dot1", _thoughtDotsRoot, new Vector2(24f, 24f), new Vector2(-12f, -12f));
        _thoughtDot2 = CreateCircleDot("Dot2", _thoughtDotsRoot, new Vector2(15f, 15f), new Vector2(14f, -34f));
        _thoughtDotsRoot.gameObject.SetActive(false);

        // Caption text fills the card; ApplyCaption later sets padding per style.
        _captionLayeredText = new LayeredTmpText("CaptionLayeredText", _captionCardRect, _cachedGothicBlackFont, 62f, TextAlignmentOptions.Center);
        StretchFull(_captionLayeredText.Root);

        // 9. クリップ進捗バー
        var progressBgGo = new GameObject("ProgressBg", typeof(RectTransform), typeof(Image));
        progressBgGo.transform.SetParent(_canvasRect, false);
        _progressBg = progressBgGo.GetComponent<Image>();
        // A 7-unit strip stretched across the bottom edge; the fill is its child and its width
        // comes from the anchorMax set in ApplyProgressBar.
        _progressBg.color = new Color(0f, 0f, 0f, 0.35f);
        var pRt = _progressBg.rectTransform;
        pRt.anchorMin = new Vector2(0f, 0f);
        pRt.anchorMax = new Vector2(1f, 0f);
        pRt.pivot = new Vector2(0.5f, 0f);
        pRt.sizeDelta = new Vector2(0f, 7f);
        pRt.anchoredPosition = Vector2.zero;

        var progressFillGo = new GameObject("ProgressFill", typeof(RectTransform), typeof(Image));
        progressFillGo.transform.SetParent(_progressBg.transform, false);
        _progressFill = progressFillGo.GetComponent<Image>();
        var fRt = _progressFill.rectTransform;
        fRt.anchorMin = new Vector2(0f, 0f);
        fRt.anchorMax = new Vector2(0f, 1f);
        fRt.pivot = new Vector2(0f, 0.5f);
        fRt.offsetMin = Vector2.zero;
        fRt.offsetMax = Vector2.zero;

        // Must run after every stage object exists, since objects left on another layer would be
        // culled by the camera.
        SetLayerRecursively(_root, DedicatedLayer);

        // Creates the first render texture; until this runs the texture is null and RenderFrame
        // would return early.
        Resize(width, height);
    }

    /// <summary>
    /// Both sides are clamped to 160..3840 before anything else, so for example 100x5000 becomes
    /// 160x3840.
    /// </summary>
    public void Resize(int width, int height)
    {
        width = Mathf.Clamp(width, 160, 3840);
        height = Mathf.Clamp(height, 160, 3840);

        // Nothing changes when a texture exists and the clamped size is the same, so calling this
        // every frame does not reallocate.
        if (_renderTexture != null && _width == width && _height == height)
        {
            return;
        }

        _width = width;
        _height = height;

        // The camera lets go of the old texture before it is released and destroyed, so it never
        // points at a destroyed target.
        if (_renderTexture != null)
        {
            _camera.targetTexture = null;
            _renderTexture.Release();
            Object.Destroy(_renderTexture);
        }

        // 24-bit depth, 8 bits per channel ARGB, and no multisampling.
        _renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
        {
            antiAliasing = 1
        };
        _renderTexture.filterMode = FilterMode.Bilinear;
        _renderTexture.wrapMode = TextureWrapMode.Clamp;
        _renderTexture.Create();

        // Rendering goes to the new texture from the next RenderFrame on.
        _camera.targetTexture = _renderTexture;

        // 解像度に合わせてリファレンス解像度も調整して UI サイズを維持
        bool isVertical = height >= width;
        _scaler.referenceResolution = isVertical
            ? new Vector2(1080, 1920)
            : new Vector2(1920, 1080);
    }

    /// <summary>
    /// 指定時刻のクリップ状態を評価し、UIを再描画してレンダー・テクスチャを更新する。
    /// </summary>
    public void RenderFrame(
        Texture sourceVideoFrame,
        RM_ClipCandidatePlan clip,
        float outputTimeSec,
        float sourceTimeSec)
    {
        // After Dispose, or before a texture exists, the call draws nothing and leaves the last
        // output untouched.
        if (_disposed || _renderTexture == null) return;

        // A null clip is allowed throughout: layout falls back to horizontal, and the title,
        // captions, side notes, effects and progress bar are all hidden or neutral.
        var preset = RM_ClipPresetCatalog.Get(clip?.presetStyle);
        string layoutMode = clip?.layoutMode ?? "horizontal_16_9";
        // Every layout mode other than horizontal_16_9, including unknown strings, is treated as
        // vertical for title, side note and caption placement.
        bool isVertical = !string.Equals(layoutMode, "horizontal_16_9", System.StringComparison.OrdinalIgnoreCase);

        // 1. エフェクト評価
        EvaluateVisualEffects(clip, sourceTimeSec, preset.EffectScale,
            out float zoom, out Vector2 shakeOffset, out float flash, out float desaturate, out float vignette,
            out float speedLines, out Color speedLinesColor, out float gloomLines);

        // 2. アクティブな字幕・サイドテロップの検索
        RM_ClipCaptionEvent activeCaption = FindActiveCaption(clip, sourceTimeSec);
        RM_ClipSideNoteEvent activeSideNote = FindActiveSideNote(clip, sourceTimeSec);

        // Only horizontal output with an enabled active caption passes 0.34 to the main video
        // shader's bottom scrim; other cases pass 0.
        float activeTopScrim = (!isVertical && activeCaption != null && activeCaption.enabled) ? 0.34f : 0f;

        // A missing frame is drawn as black, and a texture reporting zero size is treated as 16:9
        // for crop maths.
        Texture srcTex = sourceVideoFrame != null ? sourceVideoFrame : Texture2D.blackTexture;
        float srcAspect = (srcTex.width > 0 && srcTex.height > 0) ? (float)srcTex.width / srcTex.height : (16f / 9f);

        // 3. マルチ動画レイアウトの再計算
        ApplyVideoLayout(srcTex, srcAspect, layoutMode, clip?.avatarCropRect ?? new Rect(0.6f, 0f, 0.4f, 0.58f),
            zoom, shakeOffset, flash, desaturate, vignette, speedLines, speedLinesColor, gloomLines, activeTopScrim, outputTimeSec);

        // 4. タイトルヘッダー再描画
        ApplyTitleHeader(clip, preset, isVertical);

        // 5. サイドテロップ再描画
        ApplySideNote(activeSideNote, preset, isVertical, sourceTimeSec);

        // 6. 感情テロップ／台詞再描画
        ApplyCaption(activeCaption, preset, isVertical, sourceTimeSec);

        // 7. 進捗バー
        ApplyProgressBar(clip, preset, outputTimeSec);

        // 8. カメラ描画
        Canvas.ForceUpdateCanvases();
        // Canvas.ForceUpdateCanvases runs first so the layout, text meshes and sizes changed above
        // are rebuilt before the camera draws them into the render texture.
        _camera.Render();
    }

    /// <summary>
    /// Chooses which video images show and sets their rect placement and shader values for the
    /// layout mode; effect values arrive already evaluated, and animTime drives the speed-line
    /// phase.
    /// </summary>
    private void ApplyVideoLayout(
        Texture srcTex,
        float srcAspect,
        string layoutMode,
        Rect avatarCropRect,
        float zoom,
        Vector2 shake,
        float flash,
        float desaturate,
        float vignette,
        float speedLines,
        Color speedLinesColor,
        float gloomLines,
        float bottomScrim,
        float animTime)
    {
        // Writes every composite shader property on one material; flash, desaturate, vignette,
        // line colour, gloom lines and phase come from the outer call, while the per-image values
        // are passed in.
        void ApplyCommonFx(Material mat, float blur, float bgDim, float scrim, Rect crop, float fxZoom, Vector2 fxShake, float fxSpeedLines)
        {
            mat.SetFloat("_Zoom", fxZoom);
            mat.SetVector("_ShakeOffset", new Vector4(fxShake.x, fxShake.y, 0f, 0f));
            mat.SetFloat("_Flash", flash);
            mat.SetFloat("_Desaturate", desaturate);
            mat.SetFloat("_Vignette", vignette);
            mat.SetFloat("_SpeedLines", fxSpeedLines);
            mat.SetFloat("_SpeedLinesPhase", animTime);
            mat.SetColor("_SpeedLinesColor", speedLinesColor);
            mat.SetFloat("_GloomLines", gloomLines);

            mat.SetFloat("_BlurAmount", blur);
            mat.SetFloat("_BgDim", bgDim);
            mat.SetFloat("_BottomScrim", scrim);
            mat.SetVector("_CropRect", new Vector4(crop.x, crop.y, crop.width, crop.height));
        }

        // All three images sample the same frame texture; they differ only through their
        // materials' crop rects and effect values.
        _bgBlurImage.texture = srcTex;
        _mainVideoImage.texture = srcTex;
        _avatarSplitImage.texture = srcTex;

        // Mode names are compared without case, so HORIZONTAL_16_9 picks this branch too.
        if (string.Equals(layoutMode, "horizontal_16_9", System.StringComparison.OrdinalIgnoreCase))
        {
            // 16:9 横動画
            _bgBlurImage.gameObject.SetActive(false);
            _mainVideoFrame.gameObject.SetActive(false);
            _avatarSplitImage.gameObject.SetActive(false);
            _splitDivider.gameObject.SetActive(false);

            _mainVideoImage.gameObject.SetActive(true);
            // Reset to full stretch because the other branches change the main video's anchors and
            // size.
            StretchFull(_mainVideoImage.rectTransform);

            // The full 0..1 rectangle crops nothing; the frame is shown as it is, only zoomed and
            // shaken by the shader.
            Rect crop = new Rect(0f, 0f, 1f, 1f);
            ApplyCommonFx(_mainVideoMat, blur: 0f, bgDim: 0f, scrim: bottomScrim, crop: crop, fxZoom: zoom, fxShake: shake, fxSpeedLines: speedLines);
        }
        else if (string.Equals(layoutMode, "vertical_split", System.StringComparison.OrdinalIgnoreCase))
        {
            // 縦分割型
            _bgBlurImage.gameObject.SetActive(false);
            _mainVideoFrame.gameObject.SetActive(false);
            _mainVideoImage.gameObject.SetActive(true);
            _avatarSplitImage.gameObject.SetActive(true);
            _splitDivider.gameObject.SetActive(true);

            // 上部: 本体ゲーム
            var mainRt = _mainVideoImage.rectTransform;
            // The game view takes the band from 44% to 84% of the height; the avatar fills below
            // it and the divider marks the 44% line.
            mainRt.anchorMin = new Vector2(0f, 0.44f);
            mainRt.anchorMax = new Vector2(1f, 0.84f);
            mainRt.offsetMin = Vector2.zero;
            mainRt.offsetMax = Vector2.zero;

            // 背景は全面にブラー
            _bgBlurImage.gameObject.SetActive(true);
            // The blurred background is turned on right after being turned off above; it fills the
            // whole canvas behind the game and avatar.
            StretchFull(_bgBlurImage.rectTransform);

            // 背景ブラーのクロップ：9:16 にセンタークロップ
            Rect bgCrop = ComputeCenterAspectCrop(srcAspect, 0.5625f);
            ApplyCommonFx(_bgBlurMat, blur: 4.0f, bgDim: 0.56f, scrim: 0f,
                          crop: bgCrop, fxZoom: 1.08f, fxShake: shake * 0.25f, fxSpeedLines: speedLines * 0.5f);

            // 下部: アバター動画
            var avatarRt = _avatarSplitImage.rectTransform;
            avatarRt.anchorMin = new Vector2(0f, 0f);
            avatarRt.anchorMax = new Vector2(1f, 0.44f);
            avatarRt.offsetMin = Vector2.zero;
            avatarRt.offsetMax = Vector2.zero;

            // 区切り線
            var dividerRt = _splitDivider.rectTransform;
            dividerRt.anchorMin = new Vector2(0f, 0.44f);
            dividerRt.anchorMax = new Vector2(1f, 0.44f);
            dividerRt.pivot = new Vector2(0.5f, 0.5f);
            dividerRt.sizeDelta = new Vector2(0f, 6f);
            dividerRt.anchoredPosition = Vector2.zero;

            // 上部ゲームのクロップ
            float gameDestAspect = 1.40625f;
            Rect gameCrop = ComputeCenterAspectCrop(srcAspect, gameDestAspect);

            // アバターのクロップ（指定範囲を正規化）
            Rect avatarCrop = SanitizeCropRect(avatarCropRect);

            // Speed lines on the game image are scaled to 70% of the evaluated value, and no scrim
            // is applied here.
            ApplyCommonFx(_mainVideoMat, blur: 0f, bgDim: 0f, scrim: 0f,
                          crop: gameCrop, fxZoom: zoom, fxShake: shake, fxSpeedLines: speedLines * 0.7f);
                          
            // The avatar's zoom excess above 1 is amplified by 1.15, so an evaluated zoom of 1.2
            // becomes 1.23; its bottom scrim is fixed at 0.28.
            ApplyCommonFx(_avatarSplitMat, blur: 0f, bgDim: 0f, scrim: 0.28f,
                          crop: avatarCrop, fxZoom: 1.0f + (zoom - 1f) * 1.15f, fxShake: shake, fxSpeedLines: speedLines);
        }
        else if (string.Equals(layoutMode, "vertical_crop", System.StringComparison.OrdinalIgnoreCase))
        {
            // 縦ショート（横動画のセンタークロップ）
            _bgBlurImage.gameObject.SetActive(false);
            _mainVideoFrame.gameObject.SetActive(false);
            _avatarSplitImage.gameObject.SetActive(false);
            _splitDivider.gameObject.SetActive(false);

            _mainVideoImage.gameObject.SetActive(true);
            StretchFull(_mainVideoImage.rectTransform);

            // Same 0.5625 centre crop as the split background, drawn full-screen with a fixed 0.3
            // bottom scrim.
            Rect crop = ComputeCenterAspectCrop(srcAspect, 0.5625f);
            ApplyCommonFx(_mainVideoMat, blur: 0f, bgDim: 0f, scrim: 0.3f, crop: crop, fxZoom: zoom, fxShake: shake, fxSpeedLines: speedLines);
        }
        else
        {
            // 横明示（従来の縦プレビュー用互換）
            _bgBlurImage.gameObject.SetActive(true);
            _mainVideoImage.gameObject.SetActive(true);
            _mainVideoFrame.gameObject.SetActive(true);
            _avatarSplitImage.gameObject.SetActive(false);
            _splitDivider.gameObject.SetActive(false);

            StretchFull(_bgBlurImage.rectTransform);

            // Layouts that match none of the three names fall here: a blurred full-screen
            // background with a framed video in the middle.
            Rect bgCrop = ComputeCenterAspectCrop(srcAspect, 9f / 16f);
            ApplyCommonFx(_bgBlurMat, blur: 4.2f, bgDim: 0.54f, scrim: 0.2f,
                          crop: bgCrop, fxZoom: 1.08f + (zoom - 1f) * 0.25f, fxShake: shake * 0.35f, fxSpeedLines: speedLines);

            // Inner height follows the source aspect: 1080/1.7778 = 607.5 for a 16:9 source,
            // clamped to 460..1080, and the aspect is floored at 0.5 before dividing.
            float innerW = 1080f;
            float innerH = Mathf.Clamp(innerW / Mathf.Max(0.5f, srcAspect), 460f, 1080f);

            var mainRt = _mainVideoImage.rectTransform;
            mainRt.anchorMin = new Vector2(0.5f, 0.51f);
            mainRt.anchorMax = new Vector2(0.5f, 0.51f);
            mainRt.pivot = new Vector2(0.5f, 0.5f);
            mainRt.sizeDelta = new Vector2(innerW, innerH);
            mainRt.anchoredPosition = Vector2.zero;

            var frameRt = _mainVideoFrame.rectTransform;
            frameRt.anchorMin = mainRt.anchorMin;
            frameRt.anchorMax = mainRt.anchorMax;
            frameRt.pivot = mainRt.pivot;
            // The frame shares the video's anchors and pivot and is 8 units taller, so it shows 4
            // units above and below the video.
            frameRt.sizeDelta = new Vector2(innerW, innerH + 8f);
            frameRt.anchoredPosition = Vector2.zero;

            // The video is uncropped here since its rect already has the source aspect.
            Rect rect169 = new Rect(0f, 0f, 1f, 1f);
            ApplyCommonFx(_mainVideoMat, blur: 0f, bgDim: 0f, scrim: 0f, crop: rect169,
                          fxZoom: zoom, fxShake: shake, fxSpeedLines: speedLines * 0.85f);
        }
    }

    /// <summary>
    /// Shows the title only when the plan asks for the top bar and the title has non-whitespace
    /// text, then lays it out as a top-left ribbon for horizontal output or a centred stroked
    /// heading for vertical output.
    /// </summary>
    private void ApplyTitleHeader(RM_ClipCandidatePlan clip, RM_ClipPresetCatalog.PresetVisuals preset, bool isVertical)
    {
        // Hiding the title root hides the text and badge with it, so nothing else needs to change
        // when there is no title.
        bool hasTitle = clip != null && clip.showTopTitleBar && !string.IsNullOrWhiteSpace(clip.title);
        _titleRoot.gameObject.SetActive(hasTitle);
        if (!hasTitle) return;

        // Title and badge are trimmed; a null badge becomes empty, and a badge that trims to empty
        // hides the badge.
        string title = clip.title.Trim();
        string badge = (clip.titleBadge ?? string.Empty).Trim();
        bool hasBadge = !string.IsNullOrEmpty(badge);

        if (!isVertical)
        {
            // 横向き・縦プレビュー：左上リボン
            _titleBgImage.gameObject.SetActive(true);
            _titleLeftStripe.gameObject.SetActive(true);
            _titleBgImage.color = new Color(0.06f, 0.08f, 0.14f, 0.88f);
            _titleLeftStripe.color = preset.TitleBarAccent;

            _titleRoot.anchorMin = new Vector2(0f, 1f);
            _titleRoot.anchorMax = new Vector2(0f, 1f);
            _titleRoot.pivot = new Vector2(0f, 1f);
            // The root sits 26 units below the top, or 44 when there is a badge, since the badge
            // is drawn 10 units above the root's top-left corner.
            _titleRoot.anchoredPosition = new Vector2(28f, hasBadge ? -44f : -26f);

            // Titles over 18 characters get one line break near the middle.
            string smartTitle = InsertSmartLineBreak(title, 18);
            _titleLayeredText.SetTextAndStyle(
                _cachedDelaGothicFont, 48f, TextAlignmentOptions.MidlineLeft,
                strokeMarkupText: smartTitle, faceMarkupText: smartTitle,
                faceTop: Color.white, faceBottom: new Color(1f, 0.97f, 0.82f, 1f),
                innerStrokeColor: new Color(0.05f, 0.06f, 0.1f, 1f),
                outerStrokeColor: new Color(0.02f, 0.03f, 0.06f, 0.96f),
                shadowColor: new Color(0f, 0f, 0f, 0.72f),
                outerDilate: 0.30f, innerDilate: 0.14f, lineSpacing: 6f, characterSpacing: 0.8f
            );

            // Box size follows the measured text: text measured at 600x60 gives a 716x102 box,
            // within the 340..1120 and 84..188 limits.
            Vector2 titleSize = _titleLayeredText.MeasureRenderedSize(maxWidth: 960f);
            float boxW = Mathf.Clamp(titleSize.x + 116f, 340f, 1120f);
            float boxH = Mathf.Clamp(titleSize.y + 42f, 84f, 188f);
            _titleRoot.sizeDelta = new Vector2(boxW, boxH);

            // Padding is reapplied here because the vertical branch sets different padding on the
            // same text root.
            StretchFull(_titleLayeredText.Root, l: 44f, b: 14f, r: 40f, t: 14f);

            _titleBadgeRoot.gameObject.SetActive(hasBadge);
            if (hasBadge)
            {
                // The hype_game preset gets a fixed red badge with white text; other presets use
                // the title accent colour with near-black text.
                _titleBadgeBg.color = preset.Id == "hype_game"
                    ? new Color(0.92f, 0.14f, 0.18f, 1f)
                    : preset.TitleBarAccent;
                _titleBadgeText.text = badge;
                _titleBadgeText.fontSize = 28f;
                _titleBadgeText.color = preset.Id == "hype_game" ? Color.white : new Color(0.1f, 0.08f, 0.06f, 1f);

                _titleBadgeRoot.anchorMin = new Vector2(0f, 1f);
                _titleBadgeRoot.anchorMax = new Vector2(0f, 1f);
                _titleBadgeRoot.pivot = new Vector2(0f, 0.5f);
                // The width grows 32 units per character plus 44 and is clamped to 112..220, so a
                // three-character badge is 140 wide.
                float badgeW = Mathf.Clamp(badge.Length * 32f + 44f, 112f, 220f);
                _titleBadgeRoot.sizeDelta = new Vector2(badgeW, 44f);
                // The pivot is at the badge's left middle, so its centre line sits 10 units above
                // the root's top edge, tilted -2.5 degrees.
                _titleBadgeRoot.anchoredPosition = new Vector2(14f, 10f);
                _titleBadgeRoot.localRotation = Quaternion.Euler(0f, 0f, -2.5f);
            }
        }
        else
        {
            // 縦型：上部中央
            _titleBgImage.gameObject.SetActive(false);
            _titleLeftStripe.gameObject.SetActive(false);

            // Vertical titles use a fixed 980x260 box 86 units below the top centre instead of a
            // measured size.
            _titleRoot.anchorMin = new Vector2(0.5f, 1f);
            _titleRoot.anchorMax = new Vector2(0.5f, 1f);
            _titleRoot.pivot = new Vector2(0.5f, 1f);
            _titleRoot.sizeDelta = new Vector2(980f, 260f);
            _titleRoot.anchoredPosition = new Vector2(0f, -86f);

            // The break threshold is 12 characters here, so vertical titles break sooner.
            string smartTitle = InsertSmartLineBreak(title, 12);
            Color titleFaceTop = preset.Id == "hype_game" ? new Color(1f, 0.98f, 0.48f, 1f) : Color.white;
            Color titleFaceBottom = preset.Id == "hype_game" ? new Color(1f, 0.68f, 0.04f, 1f) : new Color(1f, 0.94f, 0.72f, 1f);

            _titleLayeredText.SetTextAndStyle(
                _cachedDelaGothicFont, 66f, TextAlignmentOptions.Center,
                strokeMarkupText: smartTitle, faceMarkupText: smartTitle,
                faceTop: titleFaceTop, faceBottom: titleFaceBottom,
                innerStrokeColor: new Color(0.06f, 0.07f, 0.12f, 1f),
                outerStrokeColor: preset.TitleBarAccent,
                shadowColor: new Color(0f, 0f, 0f, 0.85f),
                outerDilate: 0.44f, innerDilate: 0.22f, lineSpacing: 10f, characterSpacing: 1.5f
            );
            // The top padding grows from 16 to 64 with a badge, pushing the title text down below
            // the badge.
            StretchFull(_titleLayeredText.Root, l: 20f, b: 10f, r: 20f, t: hasBadge ? 64f : 16f);

            _titleBadgeRoot.gameObject.SetActive(hasBadge);
            if (hasBadge)
            {
                _titleBadgeBg.color = new Color(0.94f, 0.14f, 0.2f, 1f);
                // The badge text is wrapped in brackets, which is why its width below counts two
                // extra characters.
                _titleBadgeText.text = $"【{badge}】";
                _titleBadgeText.fontSize = 30f;
                _titleBadgeText.color = Color.white;

                _titleBadgeRoot.anchorMin = new Vector2(0.5f, 1f);
                _titleBadgeRoot.anchorMax = new Vector2(0.5f, 1f);
                _titleBadgeRoot.pivot = new Vector2(0.5f, 1f);
                // Example: a four-character badge gives (4+2)*32+46 = 238, inside the 180..340
                // limit.
                float badgeW = Mathf.Clamp((badge.Length + 2) * 32f + 46f, 180f, 340f);
                _titleBadgeRoot.sizeDelta = new Vector2(badgeW, 52f);
                _titleBadgeRoot.anchoredPosition = new Vector2(0f, 4f);
                _titleBadgeRoot.localRotation = Quaternion.Euler(0f, 0f, -2f);
            }
        }
    }

    /// <summary>
    /// Shows one side note box whose size follows its text and which pops in over its first 0.16
    /// seconds; a null, disabled or blank note hides it.
    /// </summary>
    private void ApplySideNote(RM_ClipSideNoteEvent note, RM_ClipPresetCatalog.PresetVisuals preset, bool isVertical, float sourceTimeSec)
    {
        if (note == null || !note.enabled || string.IsNullOrWhiteSpace(note.text))
        {
            _sideNoteRoot.gameObject.SetActive(false);
            return;
        }

        _sideNoteRoot.gameObject.SetActive(true);
        // The palette is resolved with tsukkomi as the style, so side note text colours follow
        // that style's palette for the note's colour preset.
        var palette = RM_ClipPresetCatalog.ResolveCaptionPalette(note.colorPreset, "tsukkomi", preset);
        _sideNoteBg.color = new Color(0.09f, 0.11f, 0.18f, 0.90f);

        // Side note text gets no automatic line break; only the note's own line breaks and the
        // measured width decide wrapping.
        float fSize = isVertical ? 38f : 32f;
        string smartNote = note.text.Trim();
        _sideNoteText.SetTextAndStyle(
            _cachedGothicBlackFont, fSize, TextAlignmentOptions.Center,
            strokeMarkupText: smartNote, faceMarkupText: smartNote,
            faceTop: palette.FaceTop, faceBottom: palette.FaceBottom,
            innerStrokeColor: new Color(0.06f, 0.07f, 0.12f, 1f),
            outerStrokeColor: new Color(0.03f, 0.04f, 0.08f, 0.95f),
            shadowColor: new Color(0f, 0f, 0f, 0.7f),
            outerDilate: 0.28f, innerDilate: 0.12f, lineSpacing: 6f, characterSpacing: 1.5f
        );

        // Box size is the measured text plus padding: text measured at 300x40 gives a 368x68 box,
        // clamped to 200..580 and 58..108.
        Vector2 size = _sideNoteText.MeasureRenderedSize(maxWidth: isVertical ? 540f : 520f);
        _sideNoteRoot.sizeDelta = new Vector2(Mathf.Clamp(size.x + 68f, 200f, 580f), Mathf.Clamp(size.y + 28f, 58f, 108f));
        // In vertical output the box moves 356 units down from the top-right corner, below the
        // vertical title area.
        _sideNoteRoot.anchoredPosition = isVertical ? new Vector2(-28f, -356f) : new Vector2(-32f, -32f);

        // popT goes from 0 at startSec to 1 at 0.16 seconds later; a source time before startSec
        // counts as 0.
        float popT = Mathf.Clamp01(Mathf.Max(0f, sourceTimeSec - note.startSec) / 0.16f);
        float popScale = EaseOutBack(popT);
        // Mathf.Lerp clamps its factor, so the EaseOutBack result only ever gives scales between
        // 0.55 and 1.
        _sideNoteRoot.localScale = Vector3.one * Mathf.Lerp(0.55f, 1f, popScale);
        _sideNoteRoot.localRotation = Quaternion.Euler(0f, 0f, -2.6f);
    }

    /// <summary>
    /// Lays out the active caption card for its style, sizes its decoration from the measured text,
    /// then applies the entrance animation based on time since the caption started.
    /// </summary>
    private void ApplyCaption(RM_ClipCaptionEvent caption, RM_ClipPresetCatalog.PresetVisuals preset, bool isVertical, float sourceTimeSec)
    {
        // Null, disabled or blank captions hide the container with all its decorations.
        if (caption == null || !caption.enabled || string.IsNullOrWhiteSpace(caption.text))
        {
            _captionContainer.gameObject.SetActive(false);
            return;
        }

        _captionContainer.gameObject.SetActive(true);

        // Style is matched in lower case; null and every unrecognised style act as normal.
        string rawStyle = (caption.style ?? "normal").ToLowerInvariant();
        bool isShout = rawStyle == "shout";
        bool isBubble = rawStyle == "bubble";
        bool isTsukkomi = rawStyle == "tsukkomi";
        bool isThought = rawStyle == "thought";
        // Normal captions force the white palette and no animation further down, whatever the
        // caption says.
        bool isNormal = !isShout && !isBubble && !isTsukkomi && !isThought;

        if (isVertical)
        {
            // Shout captions sit higher above the bottom edge: 415 instead of 360 in vertical
            // output, 152 instead of 118 in horizontal.
            _captionContainer.anchoredPosition = isShout ? new Vector2(0f, 415f) : new Vector2(0f, 360f);
        }
        else
        {
            _captionContainer.anchoredPosition = isShout ? new Vector2(0f, 152f) : new Vector2(0f, 118f);
        }

        // The soft_chill preset switches non-shout, non-thought captions to its own font; shout
        // always uses the title font and thought the mincho-style font.
        var previewFont = preset.Id == "soft_chill" ? _cachedMochiyPopFont : _cachedGothicBlackFont;
        var assignedFont = isShout ? _cachedDelaGothicFont : (isThought ? _cachedMinchoFont : previewFont);
        // Font sizes by style, vertical then horizontal: shout 76/80, bubble 60/64, tsukkomi
        // 58/60, thought 52/54, others 58/62.
        float baseFontSize = isShout
            ? (isVertical ? 76f : 80f)
            : (isBubble ? (isVertical ? 60f : 64f) : (isTsukkomi ? (isVertical ? 58f : 60f) : (isThought ? (isVertical ? 52f : 54f) : (isVertical ? 58f : 62f))));

        // The lowered style string is also passed as the palette style, so an unrecognised style
        // string reaches the catalog as it stands.
        var palette = RM_ClipPresetCatalog.ResolveCaptionPalette(isNormal ? "white" : caption.colorPreset, rawStyle, preset);

        // A bubble has a tail unless tailDirection is none in any case; a null direction still
        // counts as having a tail.
        bool hasBubbleTail = isBubble && !string.Equals(caption.tailDirection, "none", System.StringComparison.OrdinalIgnoreCase);

        // The stroke layers get the same size markup as the face layer, so the stroke glyphs line
        // up with the enlarged highlight word.
        BuildMarkupPair(caption.text, caption.highlightWord, palette.HighlightHex, out string strokeMarkup, out string faceMarkup);

        // Outer and inner dilation by style: shout 0.50/0.25, tailed bubble 0.24/0.12, everything
        // else 0.44/0.22.
        float outerDilate = isShout ? 0.50f : (hasBubbleTail ? 0.24f : 0.44f);
        float innerDilate = isShout ? 0.25f : (hasBubbleTail ? 0.12f : 0.22f);
        Color faceTopCol = palette.FaceTop;
        Color faceBotCol = palette.FaceBottom;
        Color innerStrokeCol = palette.InnerStroke;
        Color outerStrokeCol = palette.OuterStroke;
        Color shadowCol = palette.ShadowColor;

        // Tailed bubbles draw on a light bubble: the white preset gets dark text with a white
        // inner stroke and an invisible outer stroke, others keep their face colours with a white
        // inner stroke and dark outer stroke.
        if (hasBubbleTail)
        {
            if (string.Equals(caption.colorPreset, "white", System.StringComparison.OrdinalIgnoreCase))
            {
                faceTopCol = new Color(0.14f, 0.16f, 0.24f, 1f);
                faceBotCol = new Color(0.08f, 0.10f, 0.16f, 1f);
                innerStrokeCol = Color.white;
                outerStrokeCol = new Color(1f, 1f, 1f, 0f);
                shadowCol = new Color(0f, 0f, 0f, 0.18f);
            }
            else
            {
                innerStrokeCol = Color.white;
                outerStrokeCol = new Color(0.08f, 0.09f, 0.14f, 1f);
                shadowCol = new Color(0f, 0f, 0f, 0.25f);
            }
        }
        else if (isThought)
        {
            // Thought captions use fixed blue text with a white inner stroke and pale outer
            // stroke, ignoring the palette's colours.
            faceTopCol = new Color(0.24f, 0.30f, 0.56f, 1f);
            faceBotCol = new Color(0.14f, 0.18f, 0.40f, 1f);
            innerStrokeCol = Color.white;
            outerStrokeCol = new Color(0.84f, 0.90f, 1f, 0.95f);
            shadowCol = new Color(0f, 0f, 0f, 0.2f);
        }

        // Shout text gets tighter line spacing and wider character spacing than the other styles.
        _captionLayeredText.SetTextAndStyle(
            assignedFont, baseFontSize, TextAlignmentOptions.Center,
            strokeMarkupText: strokeMarkup, faceMarkupText: faceMarkup,
            faceTop: faceTopCol, faceBottom: faceBotCol,
            innerStrokeColor: innerStrokeCol, outerStrokeColor: outerStrokeCol,
            shadowColor: shadowCol, outerDilate: outerDilate, innerDilate: innerDilate,
            lineSpacing: isShout ? 8f : 10f, characterSpacing: isShout ? 2.5f : 1.5f
        );

        // The text is measured at its wrap width before the card is sized, so long captions wrap
        // at 900 or 1480 units.
        float maxLineWidth = isVertical ? 900f : 1480f;
        Vector2 textSize = _captionLayeredText.MeasureRenderedSize(maxWidth: maxLineWidth);

        // Every decoration is switched off first, and each style branch turns on only the pieces
        // it uses, so nothing left over from a previous frame's style stays visible.
        _captionGlow.gameObject.SetActive(false);
        _captionShadow.gameObject.SetActive(false);
        _captionBg.gameObject.SetActive(false);
        _captionAccentBar.gameObject.SetActive(false);
        _captionTail.gameObject.SetActive(false);
        _thoughtDotsRoot.gameObject.SetActive(false);

        // Normal captions and tailless bubbles get only a padded card with no background image, so
        // the stroked text stands alone.
        if (isNormal || (isBubble && !hasBubbleTail))
        {
            // Example: text measured at 600x80 gives a 664x124 card; the width is clamped to
            // 220..980 vertical or 220..1620 horizontal.
            float boxW = Mathf.Clamp(textSize.x + 64f, 220f, isVertical ? 980f : 1620f);
            float boxH = Mathf.Clamp(textSize.y + 44f, 90f, 360f);
            _captionCardRect.sizeDelta = new Vector2(boxW, boxH);
            StretchFull(_captionLayeredText.Root, l: 20f, b: 12f, r: 20f, t: 12f);
        }
        else if (isShout)
        {
            // Shout cards add 120 and 72 units around the text and are larger at minimum, 300x130.
            float boxW = Mathf.Clamp(textSize.x + 120f, 300f, isVertical ? 1020f : 1720f);
            float boxH = Mathf.Clamp(textSize.y + 72f, 130f, 440f);
            _captionCardRect.sizeDelta = new Vector2(boxW, boxH);
            StretchFull(_captionLayeredText.Root, l: 24f, b: 16f, r: 24f, t: 16f);

            _captionGlow.gameObject.SetActive(true);
            // The glow is reddish for the red colour preset and yellow for any other preset.
            _captionGlow.color = string.Equals(caption.colorPreset, "red", System.StringComparison.OrdinalIgnoreCase)
                ? new Color(1f, 0.22f, 0.14f, 0.44f)
                : new Color(1f, 0.82f, 0.12f, 0.42f);
            var glowRt = _captionGlow.rectTransform;
            glowRt.anchorMin = new Vector2(0.5f, 0.5f);
            glowRt.anchorMax = new Vector2(0.5f, 0.5f);
            glowRt.pivot = new Vector2(0.5f, 0.5f);
            // The glow is larger than the card, 1.25 times as wide and 1.95 times as tall, centred
            // on it.
            glowRt.sizeDelta = new Vector2(boxW * 1.25f, boxH * 1.95f);
            glowRt.anchoredPosition = Vector2.zero;
        }
        else if (isBubble)
        {
            // Bubble padding is 76 horizontally and 52 vertically per side; the text inset is 10
            // and 8 units less than that.
            float padX = 76f;
            float padY = 52f;
            float boxW = Mathf.Clamp(textSize.x + padX * 2f, 300f, isVertical ? 960f : 1540f);
            float boxH = Mathf.Clamp(textSize.y + padY * 2f, 132f, 420f);
            _captionCardRect.sizeDelta = new Vector2(boxW, boxH);
            StretchFull(_captionLayeredText.Root, l: padX - 10f, b: padY - 8f, r: padX - 10f, t: padY - 8f);

            _captionShadow.gameObject.SetActive(true);
            var shRt = _captionShadow.rectTransform;
            shRt.anchorMin = new Vector2(0f, 0f);
            shRt.anchorMax = new Vector2(1f, 1f);
            // Equal min and max offsets keep the shadow the card's size and shift it 10 right and
            // 10 down.
            shRt.offsetMin = new Vector2(10f, -10f);
            shRt.offsetMax = new Vector2(10f, -10f);

            _captionBg.gameObject.SetActive(true);
            _captionBg.sprite = RM_ClipGraphicsFactory.GetComicBubbleSprite();
            _captionBg.type = Image.Type.Sliced;
            _captionBg.color = new Color(1f, 0.99f, 0.97f, 0.97f);

            // The tail takes the bubble colour, and its horizontal offset scales with the final
            // card width.
            ApplyBubbleTail(caption.tailDirection, _captionBg.color, boxW);
        }
        else if (isTsukkomi)
        {
            // Tsukkomi cards use a dark blue ribbon background with the preset's accent bar on the
            // left.
            float padX = 74f;
            float padY = 36f;
            float boxW = Mathf.Clamp(textSize.x + padX * 2f, 300f, isVertical ? 960f : 1560f);
            float boxH = Mathf.Clamp(textSize.y + padY * 2f, 114f, 380f);
            _captionCardRect.sizeDelta = new Vector2(boxW, boxH);
            StretchFull(_captionLayeredText.Root, l: padX - 10f, b: padY - 8f, r: padX - 10f, t: padY - 8f);

            _captionBg.gameObject.SetActive(true);
            _captionBg.sprite = RM_ClipGraphicsFactory.GetVarietyRibbonSprite();
            _captionBg.type = Image.Type.Sliced;
            _captionBg.color = new Color(0.08f, 0.14f, 0.30f, 0.92f);

            _captionAccentBar.gameObject.SetActive(true);
            _captionAccentBar.color = preset.TitleBarAccent;
            var accRt = _captionAccentBar.rectTransform;
            accRt.anchorMin = new Vector2(0f, 0f);
            accRt.anchorMax = new Vector2(0f, 1f);
            accRt.pivot = new Vector2(0f, 0.5f);
            accRt.sizeDelta = new Vector2(12f, -20f);
            // The bar spans the card height minus 10 units at each end and sits 26 units from the
            // left edge.
            accRt.anchoredPosition = new Vector2(26f, 0f);
        }
        else if (isThought)
        {
            // Thought cards get the largest padding, 88 by 60, with the text inset 12 units inside
            // it.
            float padX = 88f;
            float padY = 60f;
            float boxW = Mathf.Clamp(textSize.x + padX * 2f, 320f, isVertical ? 940f : 1460f);
            float boxH = Mathf.Clamp(textSize.y + padY * 2f, 146f, 400f);
            _captionCardRect.sizeDelta = new Vector2(boxW, boxH);
            StretchFull(_captionLayeredText.Root, l: padX - 12f, b: padY - 12f, r: padX - 12f, t: padY - 12f);

            _captionBg.gameObject.SetActive(true);
            _captionBg.sprite = RM_ClipGraphicsFactory.GetThoughtCloudSprite();
            // Simple rather than sliced, so the cloud sprite is stretched whole to the card size.
            _captionBg.type = Image.Type.Simple;
            _captionBg.color = new Color(0.95f, 0.97f, 1f, 0.92f);

            _thoughtDotsRoot.gameObject.SetActive(true);
            // The two dots copy the cloud colour so they read as part of it.
            _thoughtDot1.color = _captionBg.color;
            _thoughtDot2.color = _captionBg.color;
        }

        // Elapsed time is measured in source time and floored at 0, so a caption seen before its
        // start shows its first animation frame.
        float timeSinceStart = Mathf.Max(0f, sourceTimeSec - caption.startSec);
        float baseTiltDeg = isShout ? -2.2f : 0f;
        // A null animation on a non-normal caption becomes pop inside ApplyCaptionAnimation, while
        // normal captions always get none.
        string effectiveAnim = isNormal ? "none" : caption.animation;

        ApplyCaptionAnimation(effectiveAnim, timeSinceStart, baseTiltDeg, isShout);
    }

    /// <summary>
    /// Fills the bar in proportion to output time over the plan's total output length; without a
    /// plan the bar is hidden.
    /// </summary>
    private void ApplyProgressBar(RM_ClipCandidatePlan clip, RM_ClipPresetCatalog.PresetVisuals preset, float outputTimeSec)
    {
        if (clip == null)
        {
            _progressBg.gameObject.SetActive(false);
            return;
        }

        // The timeline mapper is rebuilt from the plan on every frame, so edits to the plan show
        // up without any cache to clear.
        var mapper = RM_ClipTimelineMapper.Build(clip);
        float total = Mathf.Max(0.1f, mapper.TotalOutputDuration);
        // The total is floored at 0.1 seconds to avoid dividing by zero; 15 seconds into a
        // 60-second output gives a ratio of 0.25.
        float ratio = Mathf.Clamp01(outputTimeSec / total);

        _progressBg.gameObject.SetActive(true);
        _progressFill.color = preset.TitleBarAccent;
        var mRt = _progressFill.rectTransform;
        mRt.anchorMin = new Vector2(0f, 0f);
        // Only anchorMax.x changes, so the fill covers that fraction of the background's width
        // with zero offsets.
        mRt.anchorMax = new Vector2(ratio, 1f);
        mRt.offsetMin = Vector2.zero;
        mRt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Places the tail under the bubble's bottom edge; none hides it, and a null direction counts
    /// as bottom_right.
    /// </summary>
    private void ApplyBubbleTail(string tailDirection, Color bubbleColor, float cardW)
    {
        string dir = (tailDirection ?? "bottom_right").ToLowerInvariant();
        if (dir == "none")
        {
            _captionTail.gameObject.SetActive(false);
            return;
        }

        _captionTail.gameObject.SetActive(true);
        _captionTail.color = bubbleColor;
        var tRt = _captionTail.rectTransform;
        // With the pivot at the tail's top and anchored to the card's bottom centre, a y of 8
        // overlaps the tail 8 units into the bubble.
        tRt.anchorMin = new Vector2(0.5f, 0f);
        tRt.anchorMax = new Vector2(0.5f, 0f);
        tRt.pivot = new Vector2(0.5f, 1f);

        // Left and right tails move 24% of the card width from centre, so an 800-wide card puts
        // them at -192 or 192; any other direction name centres the tail.
        float offsetX = dir == "bottom_left" ? -cardW * 0.24f : (dir == "bottom_right" ? cardW * 0.24f : 0f);
        tRt.anchoredPosition = new Vector2(offsetX, 8f);
    }

    /// <summary>
    /// Sets the card's scale, offset and tilt from the animation name and seconds elapsed; an
    /// unknown name, including none, leaves scale 1, no offset and the base tilt.
    /// </summary>
    private void ApplyCaptionAnimation(string animation, float elapsed, float baseTiltDeg, bool isShout)
    {
        // A null name becomes pop; the name is matched in lower case.
        string anim = (animation ?? "pop").ToLowerInvariant();
        Vector3 scale = Vector3.one;
        Vector2 positionOffset = Vector2.zero;
        float tiltDeg = baseTiltDeg;

        switch (anim)
        {
            case "pop":
                {
                    // Pop finishes in 0.13 seconds; Mathf.Lerp clamps the eased value, so the
                    // scale rises from 0.62 to 1 without going past it.
                    float t = Mathf.Clamp01(elapsed / 0.13f);
                    float s = EaseOutBack(t);
                    scale = Vector3.one * Mathf.Lerp(0.62f, 1f, s);
                    break;
                }
            case "bounce":
                {
                    // Bounce runs for 0.24 seconds and holds scale 1 after that.
                    float t = Mathf.Clamp01(elapsed / 0.24f);
                    float s;
                    if (t < 0.22f)
                    {
                        // In the first 22% of the bounce the scale grows from 0.48 to 1.18, past
                        // its resting size.
                        s = Mathf.Lerp(0.48f, 1.18f, t / 0.22f);
                    }
                    else
                    {
                        // The rest of the bounce swings around 1 with an amplitude that shrinks
                        // with 1 - t, reaching exactly 1 at t = 1 since the factor is then 0.
                        s = 1f + Mathf.Sin((t - 0.22f) * Mathf.PI * 3f) * (1f - t) * 0.2f;
                    }
                    scale = Vector3.one * s;
                    break;
                }
            case "shake":
                {
                    // The shake fades as e^(-3t), down to about 5% after one second; shout
                    // captions shake 18 units instead of 12.
                    float decay = Mathf.Exp(-elapsed * 3.0f);
                    float amp = isShout ? 18f : 12f;
                    positionOffset = new Vector2(
                        Mathf.Sin(elapsed * 74f) * amp * decay,
                        Mathf.Cos(elapsed * 60f) * (amp * 0.65f) * decay
                    );
                    tiltDeg = baseTiltDeg + Mathf.Sin(elapsed * 48f) * 3.8f * decay;
                    // The shake also starts at scale 1.22 and settles to 1 within 0.08 seconds.
                    float sg = Mathf.Clamp01(elapsed / 0.08f);
                    scale = Vector3.one * Mathf.Lerp(1.22f, 1f, EaseOutCubic(sg));
                    break;
                }
            case "slide_up":
                {
                    float t = Mathf.Clamp01(elapsed / 0.16f);
                    // Quadratic ease-out: the card rises 44 units into place and grows from 0.92
                    // to 1 over 0.16 seconds.
                    float ease = 1f - (1f - t) * (1f - t);
                    positionOffset = new Vector2(0f, Mathf.Lerp(-44f, 0f, ease));
                    scale = Vector3.one * Mathf.Lerp(0.92f, 1f, ease);
                    break;
                }
        }

        // These values are written every frame, so the card never keeps scale or offset from an
        // earlier animation.
        _captionCardRect.localScale = scale;
        _captionCardRect.anchoredPosition = positionOffset;
        _captionCardRect.localRotation = Quaternion.Euler(0f, 0f, tiltDeg);
    }

    // ========================================================
    // Static Helpers
    // ========================================================

    private static void EvaluateVisualEffects(
        RM_ClipCandidatePlan clip,
        float sourceTimeSec,
        float presetScale,
        out float zoom,
        out Vector2 shakeOffset,
        out float flash,
        out float desaturate,
        out float vignette,
        out float speedLines,
        out Color speedLinesColor,
        out float gloomLines)
    {
        // Neutral values are set first, so a null plan or no active effects leaves zoom 1 and
        // every other effect off.
        zoom = 1.0f;
        shakeOffset = Vector2.zero;
        flash = 0f;
        desaturate = 0f;
        vignette = 0f;
        speedLines = 0f;
        speedLinesColor = new Color(1f, 0.99f, 0.94f, 1f);
        gloomLines = 0f;

        // Effects with a null list, null entries or disabled flags contribute nothing.
        if (clip?.effects == null) return;

        // Overlapping effects combine: zoom, speed lines, flash, desaturation, vignette and gloom
        // take the largest value, while shake offsets add up.
        for (int i = 0; i < clip.effects.Count; i++)
        {
            var ev = clip.effects[i];
            if (ev == null || !ev.enabled) continue;
            // Start and end times are inclusive, so an effect is live at exactly its endSec.
            if (sourceTimeSec < ev.startSec || sourceTimeSec > ev.endSec) continue;

            // Length is floored at 0.08 seconds, so a zero-length effect still gives a finite
            // norm.
            float len = Mathf.Max(0.08f, ev.endSec - ev.startSec);
            float localT = sourceTimeSec - ev.startSec;
            float norm = Mathf.Clamp01(localT / len);
            // The preset scale multiplies each effect's intensity, and the product is clamped to
            // 0..1.
            float scaledIntensity = Mathf.Clamp01(ev.intensity * presetScale);

            string type = (ev.effectType ?? string.Empty).ToLowerInvariant();
            switch (type)
            {
                case "zoom_in":
                    {
                        // Zoom-in springs up over the first 16% of the effect, eases down from
                        // 1.12 to 0.92 until 80%, then falls to 0 by the end.
                        float zVal;
                        if (norm < 0.16f)
                        {
                            zVal = EaseOutBack(norm / 0.16f) * 1.12f;
                        }
                        else if (norm <= 0.80f)
                        {
                            zVal = Mathf.Lerp(1.12f, 0.92f, (norm - 0.16f) / 0.64f);
                        }
                        else
                        {
                            zVal = Mathf.Lerp(0.92f, 0f, (norm - 0.80f) / 0.20f);
                        }
                        // Example with intensity 1 at norm 0.5: zVal = 1.12 - 0.2 * 0.53125 =
                        // 1.01375, giving zoom 1 + 0.18 * 1.01375 = 1.1825.
                        zoom = Mathf.Max(zoom, 1.0f + 0.18f * scaledIntensity * Mathf.Clamp(zVal, 0f, 1.25f));
                        break;
                    }
                case "shake":
                    {
                        // The shake fades as e^(-2.4 * norm) over the effect and adds a small zoom
                        // of up to 4.5% at the start.
                        float decay = Mathf.Exp(-norm * 2.4f);
                        float amp = 0.022f * scaledIntensity * decay;
                        shakeOffset += new Vector2(
                            Mathf.Sin(localT * 82f) * amp,
                            Mathf.Cos(localT * 68f) * amp * 0.82f
                        );
                        zoom = Mathf.Max(zoom, 1.0f + 0.045f * scaledIntensity * decay);
                        break;
                    }
                case "speed_lines":
                    {
                        // Speed lines follow a sine bell over the effect, with the factor 1.6
                        // clamped so the strength stays at full through most of the middle.
                        float bell = Mathf.Sin(norm * Mathf.PI);
                        speedLines = Mathf.Max(speedLines, scaledIntensity * Mathf.Clamp01(bell * 1.6f));
                        // Each live speed_lines effect overwrites the colour, so the last one in
                        // the list decides it: warm above 0.85 scaled intensity, white otherwise.
                        speedLinesColor = scaledIntensity > 0.85f ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(1f, 1f, 1f, 1f);
                        zoom = Mathf.Max(zoom, 1.0f + 0.07f * scaledIntensity * bell);
                        break;
                    }
                case "flash":
                    {
                        // The flash starts at 0.88 times the intensity and fades quadratically to
                        // 0 at the end.
                        float fVal = Mathf.Pow(1f - norm, 2f);
                        flash = Mathf.Max(flash, fVal * 0.88f * scaledIntensity);
                        break;
                    }
                case "desaturate_vignette":
                    {
                        // Desaturation, vignette and gloom lines fade in over the first 14% and
                        // out over the last 16%, holding full strength in between.
                        float fadeIn = Mathf.Clamp01(norm / 0.14f);
                        float fadeOut = (norm > 0.84f) ? Mathf.Clamp01((1f - norm) / 0.16f) : 1f;
                        float intensityNorm = fadeIn * fadeOut;
                        desaturate = Mathf.Max(desaturate, 0.92f * scaledIntensity * intensityNorm);
                        vignette = Mathf.Max(vignette, 0.88f * scaledIntensity * intensityNorm);
                        gloomLines = Mathf.Max(gloomLines, 0.85f * scaledIntensity * intensityNorm);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Returns the last enabled caption in list order whose start-to-end range contains the time;
    /// earlier overlapping captions are passed over.
    /// </summary>
    private static RM_ClipCaptionEvent FindActiveCaption(RM_ClipCandidatePlan clip, float sourceTimeSec)
    {
        if (clip?.captions == null) return null;
        RM_ClipCaptionEvent result = null;
        for (int i = 0; i < clip.captions.Count; i++)
        {
            var cap = clip.captions[i];
            // Disabled or null entries are skipped before the time check, so they never hide a
            // later match.
            if (cap == null || !cap.enabled) continue;
            if (sourceTimeSec < cap.startSec || sourceTimeSec > cap.endSec) continue;
            result = cap;
        }
        return result;
    }

    /// <summary>
    /// Same rule as FindActiveCaption: the last enabled side note in list order whose inclusive
    /// range contains the time.
    /// </summary>
    private static RM_ClipSideNoteEvent FindActiveSideNote(RM_ClipCandidatePlan clip, float sourceTimeSec)
    {
        if (clip?.sideNotes == null) return null;
        RM_ClipSideNoteEvent result = null;
        for (int i = 0; i < clip.sideNotes.Count; i++)
        {
            var note = clip.sideNotes[i];
            if (note == null || !note.enabled) continue;
            if (sourceTimeSec < note.startSec || sourceTimeSec > note.endSec) continue;
            result = note;
        }
        return result;
    }

    /// <summary>
    /// Builds matching rich-text strings for the stroke and face layers, enlarging the first
    /// occurrence of the highlight word to 122% and colouring it only on the face layer.
    /// </summary>
    private static void BuildMarkupPair(string text, string highlightWord, string highlightHex, out string strokeMarkup, out string faceMarkup)
    {
        // Angle brackets in the caption become full-width brackets so the text cannot open
        // rich-text tags of its own.
        string safe = (text ?? string.Empty).Replace("<", "＜").Replace(">", "＞");
        if (string.IsNullOrWhiteSpace(highlightWord))
        {
            strokeMarkup = safe;
            faceMarkup = safe;
            return;
        }

        string hw = highlightWord.Trim();
        // Only the first exact, case-sensitive match is highlighted; a word that is absent returns
        // the plain text on both layers.
        int index = safe.IndexOf(hw, System.StringComparison.Ordinal);
        if (index < 0)
        {
            strokeMarkup = safe;
            faceMarkup = safe;
            return;
        }

        string pre = safe.Substring(0, index);
        string post = safe.Substring(index + hw.Length);

        // Example: text "ABCDE" with highlight "CD" gives "AB<size=122%>CD</size>E" for the stroke
        // layers, and the face layer adds the colour tag around it.
        strokeMarkup = $"{pre}<size=122%>{hw}</size>{post}";
        faceMarkup = $"{pre}<color={highlightHex}><size=122%>{hw}</size></color>{post}";
    }

    /// <summary>
    /// Splits text longer than maxPerLine into two lines at the listed break character closest to
    /// the middle; text that already contains a line break is returned as it stands.
    /// </summary>
    private static string InsertSmartLineBreak(string text, int maxPerLine)
    {
        // Null or blank text returns empty or as given, and text within the limit is left on one
        // line.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\n') || text.Length <= maxPerLine)
        {
            return text ?? string.Empty;
        }

        int half = text.Length / 2;
        int bestIdx = half;
        int minDist = int.MaxValue;

        // The scan skips the first three characters and last two, so no line is left with just one
        // or two characters.
        for (int i = 3; i < text.Length - 2; i++)
        {
            char c = text[i];
            // The break falls after a comma, exclamation or question mark, a space, or one of the
            // listed particles; with none found it falls at the exact middle.
            if (c == '、' || c == '！' || c == '？' || c == ' ' || c == '　' || c == 'で' || c == 'が' || c == 'を' || c == 'に' || c == 'は' || c == 'の')
            {
                int breakIndex = i + 1;
                int dist = Mathf.Abs(breakIndex - half);
                if (dist < minDist)
                {
                    minDist = dist;
                    bestIdx = breakIndex;
                }
            }
        }

        // Example: a 20-character title with maxPerLine 12 and a single space at index 8 has half
        // = 10, so it breaks at 9; both halves are trimmed.
        return text.Substring(0, bestIdx).Trim() + "\n" + text.Substring(bestIdx).Trim();
    }

    /// <summary>
    /// Internal getters let other code share these cached fonts; each makes sure initialization ran
    /// and falls back to another cached font when its own is null.
    /// </summary>
    internal static TMP_FontAsset GetDelaGothicFont()
    {
        EnsureFontsInitialized(null);
        return _cachedDelaGothicFont ?? _cachedFallbackFont;
    }

    internal static TMP_FontAsset GetGothicBlackFont()
    {
        EnsureFontsInitialized(null);
        return _cachedGothicBlackFont ?? _cachedFallbackFont;
    }

    internal static TMP_FontAsset GetMochiyPopFont()
    {
        EnsureFontsInitialized(null);
        // Falls back first to the gothic black font, then the general fallback.
        return _cachedMochiyPopFont ?? _cachedGothicBlackFont ?? _cachedFallbackFont;
    }

    internal static TMP_FontAsset GetMinchoFont()
    {
        EnsureFontsInitialized(null);
        return _cachedMinchoFont ?? _cachedGothicBlackFont ?? _cachedFallbackFont;
    }

    /// <summary>
    /// Loads all font assets into the static caches; the fallback font argument is only used when
    /// the resource fallback font fails to load.
    /// </summary>
    private static void EnsureFontsInitialized(TMP_FontAsset fallbackFont)
    {
        // Skipped only when initialization finished with the gothic black font present; otherwise
        // every load runs again, replacing the cached assets.
        if (_fontsInitialized && _cachedGothicBlackFont != null) return;

        // The general fallback tries the resource, then the argument, then the TextMeshPro
        // default, and may end up null if all three are missing.
        _cachedFallbackFont = Resources.Load<TMP_FontAsset>(FallbackPrimaryFontPath) ?? fallbackFont ?? TMP_Settings.defaultFontAsset;
        _cachedMinchoFont = Resources.Load<TMP_FontAsset>(MinchoFontResourcePath) ?? _cachedFallbackFont;

        // Fallback list given to the dynamically created fonts: the general fallback, the
        // Chinese-coverage font when present, then the default asset if not already in the list.
        TMP_FontAsset notoSc = Resources.Load<TMP_FontAsset>(NotoScFallbackPath);
        List<TMP_FontAsset> asianFallbacks = new List<TMP_FontAsset>();
        if (_cachedFallbackFont != null) asianFallbacks.Add(_cachedFallbackFont);
        if (notoSc != null) asianFallbacks.Add(notoSc);
        if (TMP_Settings.defaultFontAsset != null && !asianFallbacks.Contains(TMP_Settings.defaultFontAsset))
        {
            asianFallbacks.Add(TMP_Settings.defaultFontAsset);
        }

        // Each dynamic font is built from a raw Font resource; missing ones fall back in a chain,
        // so title and pop fonts become gothic black, and gothic black becomes the general
        // fallback.
        _cachedGothicBlackFont = LoadDynamicFontAsset("ClipEditor/Fonts/MPLUS1p-Black", asianFallbacks) ?? _cachedFallbackFont;
        _cachedDelaGothicFont = LoadDynamicFontAsset("ClipEditor/Fonts/DelaGothicOne-Regular", asianFallbacks) ?? _cachedGothicBlackFont;
        _cachedMochiyPopFont = LoadDynamicFontAsset("ClipEditor/Fonts/MochiyPopOne-Regular", asianFallbacks) ?? _cachedGothicBlackFont;

        _fontsInitialized = true;
    }

    /// <summary>
    /// Creates a dynamic TextMeshPro font asset from a Font in Resources, or returns null with a
    /// warning when the font is missing or creation throws.
    /// </summary>
    private static TMP_FontAsset LoadDynamicFontAsset(string resourcePath, List<TMP_FontAsset> fallbacks)
    {
        try
        {
            Font f = Resources.Load<Font>(resourcePath);
            if (f == null)
            {
                Debug.LogWarning($"[ClipStage] フォントが見つかりません: Resources/{resourcePath}");
                return null;
            }

            // Sampling size 88, padding 14, SDF anti-aliased rendering, a 1024x1024 atlas, dynamic
            // glyph population and multi-atlas support, so glyphs are added as text uses them.
            TMP_FontAsset fa = TMP_FontAsset.CreateFontAsset(
                f,
                88,
                14,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                1024,
                1024,
                AtlasPopulationMode.Dynamic,
                true
            );

            if (fa != null)
            {
                // Each asset gets its own copy of the list, so later changes to one fallback table
                // do not affect the others.
                fa.fallbackFontAssetTable = new List<TMP_FontAsset>(fallbacks);
            }
            return fa;
        }
        catch (System.Exception ex)
        {
            // Failures are logged and turned into null, so the caller's fallback chain picks
            // another font.
            Debug.LogWarning($"[ClipStage] 動的フォント生成に失敗しました ({resourcePath}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns a normalised, centred crop of a source with srcAspect that has the aspect dstAspect;
    /// aspects at or below 0.01 return the full frame.
    /// </summary>
    private static Rect ComputeCenterAspectCrop(float srcAspect, float dstAspect)
    {
        if (srcAspect <= 0.01f || dstAspect <= 0.01f) return new Rect(0f, 0f, 1f, 1f);
        // A wider source is cropped on the sides, a taller or equal one on top and bottom: a 9:16
        // source cropped to 16:9 keeps height 0.3164 starting at y = 0.3418.
        if (srcAspect > dstAspect)
        {
            float width = Mathf.Clamp01(dstAspect / srcAspect);
            return new Rect((1f - width) * 0.5f, 0f, width, 1f);
        }
        else
        {
            float height = Mathf.Clamp01(srcAspect / dstAspect);
            return new Rect(0f, (1f - height) * 0.5f, 1f, height);
        }
    }

    /// <summary>
    /// Keeps a crop inside the 0..1 frame with each side at least 0.15: (0.9, 0, 0.4, 0.58) keeps
    /// width 0.4 and moves x to 0.6.
    /// </summary>
    private static Rect SanitizeCropRect(Rect r)
    {
        float w = Mathf.Clamp(r.width, 0.15f, 1.0f);
        float h = Mathf.Clamp(r.height, 0.15f, 1.0f);
        float x = Mathf.Clamp(r.x, 0f, 1.0f - w);
        float y = Mathf.Clamp(r.y, 0f, 1.0f - h);
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Back ease-out: 0 at t = 0, 1 at t = 1, and a peak of about 1.10 near t = 0.58; t is not
    /// clamped here.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        float c1 = 1.70158f;
        float c3 = c1 + 1f;
        float u = t - 1f;
        return 1f + (c3 * u * u * u) + (c1 * u * u);
    }

    /// <summary>
    /// Cubic ease-out with t clamped to 0..1, so it never leaves 0..1.
    /// </summary>
    private static float EaseOutCubic(float t)
    {
        float u = 1f - Mathf.Clamp01(t);
        return 1f - (u * u * u);
    }

    /// <summary>
    /// Raw image with the given material and white tint, so the shader's output is not recoloured.
    /// </summary>
    private static RawImage CreateRawImage(string name, Transform parent, Material mat)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(parent, false);
        var ri = go.GetComponent<RawImage>();
        ri.material = mat;
        ri.color = Color.white;
        ri.raycastTarget = false;
        return ri;
    }

    /// <summary>
    /// Plain single-layer text; a null font leaves the component's default font in place.
    /// </summary>
    private static TextMeshProUGUI CreateSimpleTmp(string name, Transform parent, TMP_FontAsset font, float size, TextAlignmentOptions align)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        if (font != null) text.font = font;
        text.fontSize = size;
        text.alignment = align;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Circle image of the given size placed at pos relative to its anchors.
    /// </summary>
    private static Image CreateCircleDot(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var img = go.GetComponent<Image>();
        img.sprite = RM_ClipGraphicsFactory.GetCircleDotSprite();
        img.raycastTarget = false;
        var rt = img.rectTransform;
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return img;
    }

    /// <summary>
    /// Stretches the rect over its parent with insets: l and b move the lower-left corner in, r and
    /// t move the upper-right corner in.
    /// </summary>
    private static void StretchFull(RectTransform rt, float l = 0f, float b = 0f, float r = 0f, float t = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(l, b);
        rt.offsetMax = new Vector2(-r, -t);
    }

    /// <summary>
    /// Walks the whole hierarchy depth first so every descendant gets the layer, not just the
    /// direct children.
    /// </summary>
    private static void SetLayerRecursively(GameObject go, int layer)
    {
        if (go == null) return;
        go.layer = layer;
        for (int i = 0; i < go.transform.childCount; i++)
        {
            SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
        }
    }

    // ========================================================
    // Layered TMP Sub-class (高品質フチ・影合成クラス)
    // ========================================================

    private sealed class LayeredTmpText : System.IDisposable
    {
        /// <summary>
        /// Root that callers pad and stretch; the three layers always fill it, drawn outer stroke
        /// first and face last.
        /// </summary>
        public readonly RectTransform Root;
        public readonly TextMeshProUGUI OuterLayer;
        public readonly TextMeshProUGUI InnerLayer;
        public readonly TextMeshProUGUI FaceLayer;

        /// <summary>
        /// One material per font per layer, created on first use and reused, so switching fonts
        /// does not create a new material each frame.
        /// </summary>
        private readonly Dictionary<TMP_FontAsset, Material> _outerMats = new Dictionary<TMP_FontAsset, Material>();
        private readonly Dictionary<TMP_FontAsset, Material> _innerMats = new Dictionary<TMP_FontAsset, Material>();
        private readonly Dictionary<TMP_FontAsset, Material> _faceMats = new Dictionary<TMP_FontAsset, Material>();

        public LayeredTmpText(string name, Transform parent, TMP_FontAsset initialFont, float fontSize, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Root = go.GetComponent<RectTransform>();

            // Creation order fixes draw order: the thick outer stroke with its shadow at the back,
            // the thinner inner stroke over it, the gradient face on top.
            OuterLayer = CreateLayer("OuterStroke", Root, initialFont, fontSize, align);
            InnerLayer = CreateLayer("InnerStroke", Root, initialFont, fontSize, align);
            FaceLayer = CreateLayer("FaceFill", Root, initialFont, fontSize, align);
        }

        /// <summary>
        /// Every layer fills the root and uses the same wrapping and overflow settings, so the
        /// three meshes wrap to the same lines.
        /// </summary>
        private static TextMeshProUGUI CreateLayer(string name, RectTransform parent, TMP_FontAsset font, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            // Overflow mode lets text extend past the rect instead of being cut, since the boxes
            // are sized from the measured text.
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Applies the same font, size, spacing and alignment to all three layers, then colours
        /// them through their own materials; the stroke layers share the stroke markup and the face
        /// layer gets the face markup.
        /// </summary>
        public void SetTextAndStyle(
            TMP_FontAsset font,
            float fontSize,
            TextAlignmentOptions align,
            string strokeMarkupText,
            string faceMarkupText,
            Color faceTop,
            Color faceBottom,
            Color innerStrokeColor,
            Color outerStrokeColor,
            Color shadowColor,
            float outerDilate = 0.42f,
            float innerDilate = 0.20f,
            float lineSpacing = 6f,
            float characterSpacing = 1.5f)
        {
            // A null font becomes the TextMeshPro default, since the material caches need a
            // non-null key.
            if (font == null) font = TMP_Settings.defaultFontAsset;

            // Materials come from this instance's caches, so changing them does not touch the font
            // asset's own material.
            Material mOuter = GetOrCreateMat(_outerMats, font);
            Material mInner = GetOrCreateMat(_innerMats, font);
            Material mFace = GetOrCreateMat(_faceMats, font);

            // The outer layer widens its glyphs by dilation plus a 0.22 outline in the same
            // colour, and carries the drop shadow as an underlay offset right and down.
            mOuter.SetFloat(ShaderUtilities.ID_FaceDilate, outerDilate);
            mOuter.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.22f);
            mOuter.SetColor(ShaderUtilities.ID_FaceColor, outerStrokeColor);
            mOuter.SetColor(ShaderUtilities.ID_OutlineColor, outerStrokeColor);
            mOuter.EnableKeyword(ShaderUtilities.Keyword_Outline);
            mOuter.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            mOuter.SetColor(ShaderUtilities.ID_UnderlayColor, shadowColor);
            mOuter.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.45f);
            mOuter.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.55f);
            mOuter.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.45f);
            mOuter.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.24f);

            // The inner layer uses smaller dilation and a 0.10 outline with no underlay, giving a
            // second stroke ring inside the outer one.
            mInner.SetFloat(ShaderUtilities.ID_FaceDilate, innerDilate);
            mInner.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.10f);
            mInner.SetColor(ShaderUtilities.ID_FaceColor, innerStrokeColor);
            mInner.SetColor(ShaderUtilities.ID_OutlineColor, innerStrokeColor);
            mInner.EnableKeyword(ShaderUtilities.Keyword_Outline);
            mInner.DisableKeyword(ShaderUtilities.Keyword_Underlay);

            // The face material is white with no dilation or outline, so the vertex gradient set
            // below alone decides the glyph colour.
            mFace.SetFloat(ShaderUtilities.ID_FaceDilate, 0f);
            mFace.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
            mFace.SetColor(ShaderUtilities.ID_FaceColor, Color.white);
            mFace.DisableKeyword(ShaderUtilities.Keyword_Outline);
            mFace.DisableKeyword(ShaderUtilities.Keyword_Underlay);

            // The layer colours repeat the stroke colours on top of the materials' face colours.
            ApplyCommon(OuterLayer, font, mOuter, fontSize, align, strokeMarkupText, lineSpacing, characterSpacing);
            OuterLayer.enableVertexGradient = false;
            OuterLayer.color = outerStrokeColor;

            ApplyCommon(InnerLayer, font, mInner, fontSize, align, strokeMarkupText, lineSpacing, characterSpacing);
            InnerLayer.enableVertexGradient = false;
            InnerLayer.color = innerStrokeColor;

            ApplyCommon(FaceLayer, font, mFace, fontSize, align, faceMarkupText, lineSpacing, characterSpacing);
            FaceLayer.color = Color.white;
            FaceLayer.enableVertexGradient = true;
            // The gradient runs from faceTop at the upper corners to faceBottom at the lower
            // corners of each glyph.
            FaceLayer.colorGradient = new VertexGradient(faceTop, faceTop, faceBottom, faceBottom);
        }

        public Vector2 MeasureRenderedSize(float maxWidth)
        {
            // The face rect is set to maxWidth and the mesh is rebuilt before measuring, so
            // wrapping and preferred size use that width even while the object is inactive. Its
            // size is put back afterwards, so it fills the root as the stroke layers do.
            Vector2 faceSizeDelta = FaceLayer.rectTransform.sizeDelta;
            FaceLayer.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxWidth);
            FaceLayer.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);
            // Preferred values are taken at maxWidth with a height limit of 900, so wrapping
            // follows the given width.
            Vector2 pref = FaceLayer.GetPreferredValues(FaceLayer.text, maxWidth, 900f);
            // Width is kept between 40 and maxWidth, and height is at least 40, so empty or tiny
            // text still gives a usable box.
            float width = Mathf.Min(maxWidth, Mathf.Max(40f, pref.x));
            float height = Mathf.Max(40f, pref.y);
            FaceLayer.rectTransform.sizeDelta = faceSizeDelta;
            return new Vector2(width, height);
        }

        /// <summary>
        /// Font and material are assigned only when they differ, since assigning them makes
        /// TextMeshPro rebuild the text.
        /// </summary>
        private static void ApplyCommon(TextMeshProUGUI tmp, TMP_FontAsset font, Material mat, float size, TextAlignmentOptions align, string text, float lineSpacing, float charSpacing)
        {
            if (tmp.font != font) tmp.font = font;
            if (tmp.fontSharedMaterial != mat) tmp.fontSharedMaterial = mat;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.lineSpacing = lineSpacing;
            tmp.characterSpacing = charSpacing;
            tmp.text = text ?? string.Empty;
        }

        /// <summary>
        /// A cached entry whose material was destroyed is replaced with a new copy of the font's
        /// material.
        /// </summary>
        private static Material GetOrCreateMat(Dictionary<TMP_FontAsset, Material> cache, TMP_FontAsset font)
        {
            if (cache.TryGetValue(font, out Material m) && m != null) return m;
            Material newMat = new Material(font.material);
            cache[font] = newMat;
            return newMat;
        }

        /// <summary>
        /// Destroys only the material copies this helper created; the text objects go with the
        /// stage root when the renderer is disposed.
        /// </summary>
        public void Dispose()
        {
            DestroyAll(_outerMats);
            DestroyAll(_innerMats);
            DestroyAll(_faceMats);
        }

        /// <summary>
        /// Materials are destroyed and the map is cleared, so a later SetTextAndStyle would create
        /// new ones.
        /// </summary>
        private static void DestroyAll(Dictionary<TMP_FontAsset, Material> map)
        {
            foreach (var kvp in map)
            {
                if (kvp.Value != null) Object.Destroy(kvp.Value);
            }
            map.Clear();
        }
    }

    /// <summary>
    /// Frees the text materials, the render texture, the three video materials and the stage root
    /// once; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        // The flag is set before anything is freed, so RenderFrame stops drawing right away.
        if (_disposed) return;
        _disposed = true;

        _titleLayeredText?.Dispose();
        _sideNoteText?.Dispose();
        _captionLayeredText?.Dispose();

        // The camera lets go of the texture before it is released and destroyed.
        if (_camera != null) _camera.targetTexture = null;
        if (_renderTexture != null)
        {
            _renderTexture.Release();
            Object.Destroy(_renderTexture);
            _renderTexture = null;
        }

        if (_bgBlurMat != null) Object.Destroy(_bgBlurMat);
        if (_mainVideoMat != null) Object.Destroy(_mainVideoMat);
        if (_avatarSplitMat != null) Object.Destroy(_avatarSplitMat);

        // Destroying the root also destroys the camera, canvas and every UI object under it.
        if (_root != null) Object.Destroy(_root);
    }
}
