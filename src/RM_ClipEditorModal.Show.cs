/*
 * Opens the clip editor as a self-contained overlay. ShowAsync creates a new object with this
 * component, builds the whole UI in code, then waits on a completion source that the close button
 * or cancellation of the caller's token completes. A finally block always tears down: it cancels
 * the modal's linked token, unsubscribes from wallet and preview-player events, stops playback,
 * disposes the thumbnail renderer and destroys owned textures, then destroys the object. The
 * fields below hold the editor state and widget references used across the rest of the class.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
    /// <summary>
    /// Key under which the chosen export folder is stored between sessions.
    /// </summary>
    private const string ExportFolderPrefKey = "RM_ClipEditor_ExportFolder";
    private const string ServerOptionsPath = "/app/server-options";
    /// <summary>
    /// Loaded through Resources.Load in BuildModal, which returns null if no font asset sits at
    /// this path under a Resources folder.
    /// </summary>
    private const string RuntimeUiFontResourcePath = "Fonts & Materials/irohamaru-Medium SDF";

    // ─── 状態 ─────────────────────────────────────────────────────────────────
    CancellationTokenSource _modalCts;
    /// <summary>
    /// Completing this source is what ends the await in ShowAsync.
    /// </summary>
    UniTaskCompletionSource _closeTcs;
    /// <summary>
    /// Config captured when the modal opens; ResolveFreshApiConfig falls back to it when settings
    /// cannot be loaded.
    /// </summary>
    RM_CloudStreamingApiConfig _apiConfig;
    TMP_FontAsset _font;
    RM_ClipPreviewPlayer _previewPlayer;
    RM_ClipVideoMetadata _videoMeta;
    RM_ClipTranscriptCacheData _transcriptCache;
    RM_ClipDirectionPlan _currentPlan;
    InspectorTab _activeTab = InspectorTab.Captions;
    bool _isBusy;
    bool _isThumbnailPreviewMode;
    bool _thumbMobileCheckMode;
    bool _suppressSeekCallback;
    bool _serverOptionsLoaded;
    bool _serverCloudSttEnabled;
    int _presetIndex;
    int _layoutIndex;
    RM_ClipThumbnailRenderer _thumbRenderer;
    Texture2D _thumbFrameTex;
    Texture2D _thumbFrame2Tex;
    Texture2D _avatarCropThumbTex;

    // ─── UI 参照 ───────────────────────────────────────────────────────────────
    RM_ClipTimelineView _timelineView;
    RM_ClipThumbDragOverlay _thumbDragOverlay;
    RawImage _previewRawImage;
    RawImage _avatarCropThumbImage;
    AspectRatioFitter _previewAspectFitter;
    Slider _seekSlider;
    RectTransform _seekPinContainer;
    RectTransform _avatarCropHighlight;
    RectTransform _inspectorListContent;
    RectTransform _clipListContent;
    GameObject _avatarCropOverlay;
    Button _playPauseBtn, _markCutBtn, _avatarCropBtn, _topTitleToggleBtn, _copySnsBtn, _addEventBtn;
    Button _tabCaptionsBtn, _tabSideNotesBtn, _tabEffectsBtn, _tabSfxBtn, _tabCutsBtn, _tabThumbnailBtn;
    Button _analyzeBtn, _exportSelectedBtn, _exportAllBtn;
    TMP_Text _playPauseLabel, _markCutLabel, _topTitleToggleLabel, _addEventLabel;
    TMP_Text _timeLabel, _clipRangeLabel, _snsPreviewText, _previewPlaceholderText, _thumbDragStatusText;
    TMP_Text _analyzeBtnLabel, _headerStatusText, _headerPointText, _videoInfoText;
    TMP_Text _desiredCountLabel, _targetDurationLabel, _presetLabel, _layoutLabel;
    TMP_InputField _clipBadgeInput, _clipTitleInput, _rangeStartInput, _rangeEndInput, _titleHintInput;

    /// <summary>選択中の切り抜き候補。未選択・範囲外なら null。</summary>
    private RM_ClipCandidatePlan SelectedClip =>
        _currentPlan?.clips != null && _selectedClipIndex >= 0 && _selectedClipIndex < _currentPlan.clips.Count
            ? _currentPlan.clips[_selectedClipIndex]
            : null;

    /// <summary>
    /// 切り抜きエディタを全画面モーダルとして開き、閉じられるまで待つ。閉じたら（または ct が取り消されたら）
    /// 再生・購読・テクスチャを片付けて破棄する。
    /// </summary>
    public static async UniTask ShowAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        var go = new GameObject("RM_ClipEditorModal", typeof(RectTransform));
        var modal = go.AddComponent<RM_ClipEditorModal>();
        modal._apiConfig = apiConfig;
        // Linked, so cancelling the caller's token also cancels the modal's. TearDown can cancel
        // the modal's token without touching the caller's.
        modal._modalCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        modal._closeTcs = new UniTaskCompletionSource();
        try
        {
            modal.BuildModal();
            // TrySetResult tolerates a second completion when close and cancellation race.
            // Disposing the registration after the await keeps it off the caller's token once the
            // modal has closed.
            using (ct.Register(() => modal._closeTcs.TrySetResult()))
            {
                await modal._closeTcs.Task;
            }
        }
        finally
        {
            // Runs even when BuildModal throws, so partial UI, subscriptions and textures are
            // still released.
            modal.TearDown();
            Destroy(go);
        }
        // After cleanup, cancellation reaches the caller as OperationCanceledException, while a
        // normal close simply returns.
        ct.ThrowIfCancellationRequested();
    }

    private void BuildModal()
    {
        _font = Resources.Load<TMP_FontAsset>(RuntimeUiFontResourcePath);

        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // 500 keeps the editor below the generation overlay (800) and popups (900), so those still
        // appear above it.
        canvas.sortingOrder = 500;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        // The layout is scaled against 1920x1080, weighting width and height equally at 0.5.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        gameObject.AddComponent<GraphicRaycaster>();

        _previewPlayer = gameObject.AddComponent<RM_ClipPreviewPlayer>();
        // Both handlers are removed again in TearDown before playback stops.
        _previewPlayer.OnTimeUpdated += HandlePreviewTimeUpdated;
        _previewPlayer.OnPlayStateChanged += HandlePreviewPlayStateChanged;

        var root = CreatePanel("ClipEditorRoot", transform, BgWarm);
        Stretch(root.GetComponent<RectTransform>());
        var rootLayout = root.AddComponent<VerticalLayoutGroup>();
        rootLayout.padding = new RectOffset(18, 18, 14, 18);
        rootLayout.spacing = 12f;
        rootLayout.childControlWidth = true;
        rootLayout.childControlHeight = true;
        rootLayout.childForceExpandHeight = false;

        BuildHeader(root.transform);

        var body = CreateHRow("Body", root.transform, 12f, 0f);
        AddLayoutElement(body, flexibleHeight: 1f);
        body.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        BuildLeftPane(body.transform);
        BuildCenterPane(body.transform);
        BuildRightPane(body.transform);
        BuildAvatarCropOverlay(transform);

        RM_PointWallet.BalanceUpdated += HandleBalanceUpdated;
        // -1 is passed when the wallet has no balance yet, and the same handler is used for later
        // updates.
        HandleBalanceUpdated(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);

        RefreshSettingLabels();
        RefreshAnalyzeButtonLabel();
        SwitchTab(InspectorTab.Captions);
        RefreshAllViews();
        SetHeaderStatus(RM_Loc.T("左パネルから配信の録画ファイルを選択してください。"));
    }

    private void BuildHeader(Transform parent)
    {
        var header = CreateCard("Header", parent, CardBg);
        AddLayoutElement(header, preferredHeight: 56f, minHeight: 56f);
        var layout = header.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(18, 12, 8, 8);
        layout.spacing = 14f;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        var title = CreateText("HeaderTitle", header.transform, RM_Loc.T("AI 切り抜きエディタ"), 20f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
        title.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(title.gameObject, preferredWidth: 230f);
        _headerStatusText = CreateText("HeaderStatus", header.transform, string.Empty, 13f, TextMuted,
            FontStyles.Normal, TextAlignmentOptions.MidlineLeft);
        _headerStatusText.textWrappingMode = TextWrappingModes.Normal;
        AddLayoutElement(_headerStatusText.gameObject, flexibleWidth: 1f);
        _headerPointText = CreateText("HeaderPoints", header.transform, string.Empty, 15f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineRight);
        _headerPointText.textWrappingMode = TextWrappingModes.NoWrap;
        AddLayoutElement(_headerPointText.gameObject, preferredWidth: 170f);
        CreateButton("CloseBtn", header.transform, RM_Loc.T("閉じる"), SoftPillBg, TextDark, 104f, 38f, CloseModal);
    }

    private void BuildLeftPane(Transform parent)
    {
        var leftCard = CreateCard("LeftPane", parent, CardBg);
        AddLayoutElement(leftCard, preferredWidth: 372f, minWidth: 340f);
        var layout = leftCard.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(14, 14, 14, 14);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;

        CreateText("Step1Title", leftCard.transform, RM_Loc.T("1. 配信の録画を選ぶ"), 16f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineLeft, 24f);
        CreateButton("PickVideoBtn", leftCard.transform, RM_Loc.T("録画ファイルを選択…"), AccentIndigo, Color.white,
            0f, 38f, () => PickVideoFileAsync().Forget());
        _videoInfoText = CreateText("VideoInfo", leftCard.transform, RM_Loc.T("録画が選択されていません"), 12.5f, TextMuted,
            FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 40f);
        _videoInfoText.textWrappingMode = TextWrappingModes.Normal;

        CreateText("Step2Title", leftCard.transform, RM_Loc.T("2. AIで切り抜き＆演出を作る"), 16f, TextDark,
            FontStyles.Bold, TextAlignmentOptions.MidlineLeft, 24f);
        var rangeRow = CreateHRow("RangeRow", leftCard.transform, 6f, 34f);
        var rangeLbl = CreateText("RangeLbl", rangeRow.transform, RM_Loc.T("範囲:"), 13f, TextDark, FontStyles.Bold,
            TextAlignmentOptions.MidlineLeft);
        AddLayoutElement(rangeLbl.gameObject, preferredWidth: 44f);
        _rangeStartInput = CreateInputField("RangeStartInput", rangeRow.transform, "00:00", 0f, 32f);
        AddLayoutElement(_rangeStartInput.gameObject, flexibleWidth: 1f);
        var tilde = CreateText("RangeTilde", rangeRow.transform, "〜", 13f, TextDark, FontStyles.Normal, TextAlignmentOptions.Center);
        AddLayoutElement(tilde.gameObject, preferredWidth: 20f);
        _rangeEndInput = CreateInputField("RangeEndInput", rangeRow.transform, RM_Loc.T("最後まで"), 0f, 32f);
        AddLayoutElement(_rangeEndInput.gameObject, flexibleWidth: 1f);

        // 設定はボタンを押すたびに次の選択肢へ進み、最後まで行くと先頭へ戻る
        CreateButton("DesiredCountBtn", leftCard.transform, string.Empty, SoftPillBg, TextDark, 0f, 32f, () =>
        {
            // Each press moves to the next choice and wraps; with 3 choices, index 2 goes back to
            // 0.
            _desiredCountIndex = (_desiredCountIndex + 1) % DesiredCountChoices.Length;
            RefreshSettingLabels();
        }, out _desiredCountLabel);
        CreateButton("TargetDurationBtn", leftCard.transform, string.Empty, SoftPillBg, TextDark, 0f, 32f, () =>
        {
            _targetDurationIndex = (_targetDurationIndex + 1) % TargetDurationChoices.Length;
            RefreshSettingLabels();
        }, out _targetDurationLabel);
        CreateButton("PresetBtn", leftCard.transform, string.Empty, SoftPillBg, TextDark, 0f, 32f, () =>
        {
            _presetIndex = (_presetIndex + 1) % RM_ClipPresetCatalog.Presets.Length;
            RefreshSettingLabels();
        }, out _presetLabel);
        CreateButton("LayoutBtn", leftCard.transform, string.Empty, SoftPillBg, TextDark, 0f, 32f, () =>
        {
            _layoutIndex = (_layoutIndex + 1) % LayoutModeIds.Length;
            RefreshSettingLabels();
        }, out _layoutLabel);
        _titleHintInput = CreateInputField("TitleHintInput", leftCard.transform, RM_Loc.T("配信タイトル・見どころのヒント（任意）"), 0f, 34f);

        // The label stays empty here; RefreshAnalyzeButtonLabel fills it at the end of BuildModal
        // and again after server options load.
        _analyzeBtn = CreateButton("AnalyzeBtn", leftCard.transform, string.Empty, AccentTeal, Color.white, 0f, 44f,
            () => RunAutoAnalyzeAndDirectAsync().Forget(), out _analyzeBtnLabel);

        CreateText("ClipListTitle", leftCard.transform, RM_Loc.T("切り抜き候補"), 14f, TextDark, FontStyles.Bold,
            TextAlignmentOptions.MidlineLeft, 22f);
        _clipListContent = CreateScrollList("ClipListScroll", leftCard.transform, out var scrollGo);
        AddLayoutElement(scrollGo, flexibleHeight: 1f, minHeight: 200f);

        // The boolean picks between exporting only the selected clip (false) and every candidate
        // marked for output (true).
        _exportSelectedBtn = CreateButton("ExportSelectedBtn", leftCard.transform, RM_Loc.T("選択中の切り抜きを書き出し (0pt)"),
            AccentIndigo, Color.white, 0f, 38f, () => ExportClipsAsync(false).Forget());
        _exportAllBtn = CreateButton("ExportAllBtn", leftCard.transform, RM_Loc.T("「出力」の候補をまとめて書き出し (0pt)"),
            SoftPillBg, TextDark, 0f, 38f, () => ExportClipsAsync(true).Forget());
    }

    private void TearDown()
    {
        // Cancelling first signals in-flight async work to stop before the player and textures
        // below are released.
        _modalCts?.Cancel();
        RM_PointWallet.BalanceUpdated -= HandleBalanceUpdated;
        if (_previewPlayer != null)
        {
            _previewPlayer.OnTimeUpdated -= HandlePreviewTimeUpdated;
            _previewPlayer.OnPlayStateChanged -= HandlePreviewPlayStateChanged;
            _previewPlayer.Stop();
        }
        // Cleared after disposal, so a second TearDown does not dispose it twice.
        _thumbRenderer?.Dispose();
        _thumbRenderer = null;
        // Textures created at runtime are not freed with the GameObject, so each is destroyed
        // explicitly.
        if (_thumbFrameTex != null) Destroy(_thumbFrameTex);
        if (_thumbFrame2Tex != null) Destroy(_thumbFrame2Tex);
        if (_avatarCropThumbTex != null) Destroy(_avatarCropThumbTex);
    }

    /// <summary>
    /// 接続先とセッションを設定から作り直す（サインインや接続先の変更をモーダル表示中にも反映する）。
    /// 設定を読めないときは開いたときの設定を使う。
    /// </summary>
    private RM_CloudStreamingApiConfig ResolveFreshApiConfig()
    {
        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        // Reading settings on each call picks up sign-in or server changes made while the modal is
        // open.
        return settings != null ? settings.BuildApiConfig() : _apiConfig;
    }

    /// <summary>
    /// サーバー側の切り抜き機能の有無・消費ポイント・クラウド文字起こしの可否を取得する。
    /// 取得できなければ既定値のままにし、次回の生成時に取り直す。
    /// </summary>
    private async UniTask TryFetchServerOptionsAsync(CancellationToken ct)
    {
        try
        {
            var result = await RM_CloudStreamingClient.GetJsonAsync(_apiConfig, ServerOptionsPath, ct);
            // On failure the defaults stay and _serverOptionsLoaded stays false, so a later
            // generation can fetch again.
            if (result == null || !result.ok) return;
            // JsonUtility keeps the field initializers for keys missing from the JSON, so an empty
            // object gives clipEnabled true and cost 50.
            var options = JsonUtility.FromJson<ServerOptions>(result.rawBody);
            if (options == null) return;
            _serverClipEnabled = options.clipEnabled;
            // A negative cost from the server is clamped, so -10 becomes 0.
            _serverClipPointCost = Mathf.Max(0, options.clipPointCost);
            _serverCloudSttEnabled = options.cloudSttEnabled;
            _serverOptionsLoaded = true;
            RefreshAnalyzeButtonLabel();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so closing the modal aborts the caller instead of being
            // logged as a fetch failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, including malformed JSON, is only logged and the current values are
            // kept.
            Debug.LogWarning($"[ClipEditor] サーバー設定の取得に失敗: {ex.Message}");
        }
    }

    [Serializable]
    private sealed class ServerOptions
    {
        /// <summary>
        /// These initializers are the values used for keys the server leaves out.
        /// </summary>
        public bool clipEnabled = true;
        public int clipPointCost = 50;
        public bool cloudSttEnabled;
    }
}
