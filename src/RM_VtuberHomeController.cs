/*
 * Drives the home screen: the two mode cards, account sign-in and point balance, the notice badge,
 * and the modal flows that list saved characters, prepare one and load the model-create or
 * streaming scene. Start runs synchronous setup, then starts the preset seeding, update gate,
 * notice refresh and wallet refresh as independent background tasks. A list opening is tagged with
 * a request version and the modal's content generation, so results from an older opening are
 * dropped; thumbnails then load one per frame into a cache keyed by full path and checked against
 * file length and write time. A selection flows through OpenSelectedCharacterAsync,
 * EnsureCharacterLocalFilesAsync, _pendingCharacter, PreparePendingCharacter and a
 * Load...WithPreparedCharacter call into TryLoadScene. The rename and VRM author popups are built
 * from code on first use and then reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

/// <summary>
/// ホーム画面の制御を担当する。
/// 最初はボタン選択だけでもよいので、遷移処理はここに集約し、見た目だけ後から差し替えられるようにしている。
/// </summary>
public sealed class RM_VtuberHomeController : MonoBehaviour
{
    /// <summary>
    /// Scene names are parsed into Co_SceneManager.SceneName by TryResolveSceneName, so each
    /// constant must spell an enum member exactly; TryLoadScene also compares these strings to pick
    /// the loading overlay text.
    /// </summary>
    private const string NewModelCreateSceneName = "VTuberModelCreate";
    private const string StreamingSceneName = "VTuberStreamingRuntime";
    /// <summary>
    /// Resources path tried by ResolveRuntimeFont only when none of the serialized labels has a
    /// font assigned.
    /// </summary>
    private const string RuntimeUiFontResourcePath = "Fonts & Materials/irohamaru-Medium SDF";

    [Header("Buttons")]
    [SerializeField] private Button modelSetupButton;
    [SerializeField] private Button streamingButton;

    [Header("Visuals")]
    [SerializeField] private Image modelSetupCardBackground;
    [SerializeField] private Image streamingCardBackground;
    [SerializeField] private TMP_Text modelSetupButtonLabel;
    [SerializeField] private TMP_Text streamingButtonLabel;
    [Header("Card Colors")]
    [SerializeField] private Color idleCardColor = new Color32(255, 255, 255, 242);
    /// <summary>
    /// Shared by SetStatus and SetMode; any SetMode call, including the one made on a language
    /// change, replaces whatever status message was showing.
    /// </summary>
    [SerializeField] private TMP_Text statusText;

    [Header("Modal")]
    [SerializeField] private RM_AituberModalWindow modalWindow;
    [SerializeField] private Sprite newModelIcon;
    [SerializeField] private Sprite savedModelIcon;
    [SerializeField] private Sprite characterIcon;

    [Header("Shop")]
    [SerializeField] private TMP_Text pointBalanceText;
    [SerializeField] private RM_SteamShopController shopController;

    [Header("Account")]
    [SerializeField] private Button accountButton;
    [SerializeField] private TMP_Text accountButtonLabel;

    [Header("オプション")]
    [SerializeField] private Button optionsButton;
    [SerializeField] private RM_HomeOptionsPanel optionsPanel;

    [Header("お知らせ")]
    [SerializeField] private Button noticeButton;
    [SerializeField] private GameObject noticeBadge;
    [SerializeField] private RM_HomeNoticePanel noticePanel;

    [Header("言語")]
    [SerializeField] private Button languageButton;
    [SerializeField] private RM_LanguagePanel languagePanel;

    [Header("お問い合わせ")]
    [SerializeField] private Button contactButton;

    /// <summary>
    /// Batch size handed to ShowListIncrementallyAsync when the character list is filled in.
    /// </summary>
    private const int ListItemsPerFrame = 4;
    /// <summary>
    /// Keyed by FileInfo.FullName with case-insensitive comparison; each entry owns its texture and
    /// sprite, which are destroyed when the entry is replaced, evicted or released in OnDestroy.
    /// </summary>
    private readonly Dictionary<string, ThumbnailCacheEntry> _thumbnailCache = new Dictionary<string, ThumbnailCacheEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Linked to the destroy token and replaced on each list opening; CancelThumbnailLoading
    /// cancels and disposes it before any new list or the entry modal is shown.
    /// </summary>
    private CancellationTokenSource _thumbnailLoadCts;
    /// <summary>
    /// The list shown by the last opening; BuildCharacterTitle uses its order to number unnamed
    /// characters, and it is cleared when loading the list throws.
    /// </summary>
    private List<RM_MeshySave.CreatedCharacter> _characterSnapshot;
    /// <summary>
    /// Set by ShowCharacterSelectionWindow and read later by the async load and
    /// BuildCharacterListItems, so they describe the most recent request.
    /// </summary>
    private bool _characterListManageMode;
    private bool _characterListAllowDelete;
    /// <summary>
    /// Replays the last ShowCharacterSelectionWindow call with the same arguments; used after
    /// rename, delete and preset seeding to refresh the open list. Null until a list has been
    /// requested.
    /// </summary>
    private Action _characterListReopen;
    /// <summary>
    /// Rename popup objects are created once by BuildRenamePopupIfNeeded; _renameTarget holds the
    /// character being edited and is cleared on close.
    /// </summary>
    private GameObject _renamePopup;
    private RM_MeshySave.CreatedCharacter _renameTarget;
    private TMP_InputField _renameInput;
    /// <summary>
    /// Filled by ResolveRuntimeFont on first use and reused for every runtime-built text.
    /// </summary>
    private TMP_FontAsset _cachedRuntimeFont;

    /// <summary>
    /// File length plus last write time form the signature; a mismatch evicts the entry. An entry
    /// with decodeFailed and no sprite still counts as a hit, so a file that failed to decode is
    /// not read again until it changes.
    /// </summary>
    private sealed class ThumbnailCacheEntry
    {
        public long fileLength;
        public long lastWriteTimeUtcTicks;
        public Texture2D texture;
        public Sprite sprite;
        public bool decodeFailed;
    }

    private enum HomeMode
    {
        None,
        ModelSetup,
        Streaming,
    }

    /// <summary>
    /// Starts at None, but InitializeHome switches to ModelSetup; HandleLanguageChanged replays
    /// this value to rewrite the status text.
    /// </summary>
    private HomeMode _currentMode = HomeMode.None;
    /// <summary>
    /// Set by OpenSelectedCharacterAsync and taken (then nulled) by PreparePendingCharacter.
    /// </summary>
    private RM_MeshySave.CreatedCharacter _pendingCharacter;
    /// <summary>
    /// One-shot flag: PreparePendingCharacter sets it on success and the
    /// Load...WithPreparedCharacter methods clear it before loading.
    /// </summary>
    private bool _preparedCharacterReady;
    /// <summary>
    /// Blocks a second list opening while one is loading; only the request whose version is still
    /// current clears it.
    /// </summary>
    private bool _isCharacterListOpening;
    /// <summary>
    /// Incremented per list opening; async steps compare their captured value with this to detect
    /// that they are stale.
    /// </summary>
    private int _characterListRequestVersion;

    /// <summary>
    /// While false, EnsureClipEditorHomeCard only hides a prebuilt ClipEditorCard and
    /// OpenClipEditorWindow returns immediately.
    /// </summary>
    private static readonly bool ClipEditorFeatureEnabled = false;
    private Button _clipEditorButton;
    private TMP_Text _clipEditorTitleLabel;
    private TMP_Text _clipEditorDescLabel;
    private TMP_Text _clipEditorButtonLabel;
    private bool _isClipEditorOpen;

    /// <summary>
    /// PlayerPrefs keys: the last chosen export folder and the last VRM author name, both reused as
    /// defaults next time.
    /// </summary>
    private const string LastExportDirectoryPrefsKey = "RM_LastExportDirectory";
    private const string VrmAuthorPrefsKey = "RM_VrmPublicAuthor";
    /// <summary>
    /// Set while an export runs so a second export request is ignored; cleared in the export's
    /// finally block.
    /// </summary>
    private bool _exportBusy;
    private GameObject _vrmAuthorPopup;
    private TMP_InputField _vrmAuthorInput;
    private TMP_Text _vrmAuthorError;
    /// <summary>
    /// Character awaiting an author name in the VRM popup; the Export button takes it and clears
    /// it, Cancel clears it.
    /// </summary>
    private RM_MeshySave.CreatedCharacter _vrmExportTarget;

    private void OnEnable()
    {
        // Removing first keeps a single subscription when the object is enabled more than once.
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    /// <summary>
    /// RM_Loc.T returns the text for the language current at call time, so every label written from
    /// code is rewritten here; SetMode also replaces any status message.
    /// </summary>
    private void HandleLanguageChanged(RM_Language _)
    {
        SetMode(_currentMode);
        UpdateAccountButton();
        // -1 means no known balance, which UpdatePointBalanceText turns into a placeholder.
        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
        RefreshClipEditorCardLabels();
    }

    public void OpenLanguagePanel()
    {
        if (languagePanel == null)
        {
            SetStatus(RM_Loc.T("言語設定のウィンドウが未接続です。"));
            return;
        }
        languagePanel.Open();
    }

    /// <summary>
    /// InitializeHome runs synchronously first, so the user data folder exists and the local list
    /// is repaired before the seeding task begins; the two async tasks then run side by side
    /// without being awaited.
    /// </summary>
    private void Start()
    {
        InitializeHome();
        InitializePointBalanceDisplay();
        InitializeNotices();
        SeedBundledPresetCharacterAsync().Forget();
        RunStartupGateAndChecksAsync().Forget();
    }

    /// <summary>
    /// 起動時に素材DLより先に更新ゲートを行い、素材DLを更新処理と競合させない。
    /// 更新確認で Steam 再起動へ切り替わった場合はゲート側でキャンセルされ、以降の処理は走らない。
    /// </summary>
    private async UniTaskVoid RunStartupGateAndChecksAsync()
    {
        try
        {
            // Cancellation here covers both scene destruction and the gate cancelling itself;
            // returning skips the native runtime check.
            await RM_AppUpdateService.RunStartupUpdateGateAsync(this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Reached only when the gate completed without cancellation.
        RM_NativeRuntimeCheck.NotifyIfMissing(false);
    }

    private async UniTaskVoid SeedBundledPresetCharacterAsync()
    {
        try
        {
            // Seeding may finish after the user has already opened a list; on Seeded the last list
            // is reopened so the preset appears, and nothing happens if no list was opened yet.
            var result = await RM_PresetCharacterSeeder.EnsureSeededAsync(this.GetCancellationTokenOnDestroy());
            if (result == RM_PresetCharacterSeeder.SeedResult.Seeded)
            {
                _characterListReopen?.Invoke();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Any other failure is logged only; the home screen keeps working without the preset.
            Debug.LogWarning("[VTuberHome] お試しキャラの展開に失敗しました: " + e.Message);
        }
    }

    /// <summary>
    /// The static events outlive this component, so they are unsubscribed here; the thumbnail
    /// loader is cancelled before the cache destroys its textures and sprites.
    /// </summary>
    private void OnDestroy()
    {
        RM_PointWallet.BalanceUpdated -= HandlePointBalanceUpdated;
        RM_CognitoAuthSession.OnAuthStateChanged -= UpdateAccountButton;
        RM_NoticeService.Updated -= UpdateNoticeBadge;
        CancelThumbnailLoading();
        ReleaseThumbnailCache();
    }

    /// <summary>
    /// ホーム画面表示時に必要な初期化。
    /// </summary>
    public void InitializeHome()
    {
        // Order matters: data folder first, then the optional clip card, then button styling over
        // the whole canvas so a cloned card is styled too, then the list repair, and finally the
        // starting mode, which sets the status text.
        EnsureUserDataReady();
        EnsureClipEditorHomeCard();
        ApplyButtonTextStyleToCanvas();

        // 最初に途中で失敗したローカル登録を閉じておく。サーバー側のキャラは消さない。
        RM_MeshySave.RepairLocalCreatedCharacterList();

        SetModelSetupMode();
    }

    private void EnsureClipEditorHomeCard()
    {
        if (!ClipEditorFeatureEnabled)
        {
            // The row is found as the grandparent of the streaming background (background inside
            // the card, card inside the row).
            var hiddenRoot = streamingCardBackground != null && streamingCardBackground.transform.parent != null
                ? streamingCardBackground.transform.parent.parent
                : null;
            var hiddenClip = hiddenRoot != null ? hiddenRoot.Find("ClipEditorCard") : null;
            if (hiddenClip != null)
            {
                hiddenClip.gameObject.SetActive(false);
            }
            return;
        }
        // Returns once the card has been built or when there is no streaming card to copy.
        if (_clipEditorButton != null || streamingCardBackground == null)
        {
            return;
        }

        Transform streamingCard = streamingCardBackground.transform.parent;
        if (streamingCard == null || streamingCard.parent == null)
        {
            return;
        }

        Transform cardRow = streamingCard.parent;
        // Also stops if the row already has a child with that name, so calling this twice never
        // adds a second card.
        if (cardRow.Find("ClipEditorCard") != null)
        {
            return;
        }

        Color accent = new Color32(0x56, 0x58, 0xD6, 0xFF);
        Color softBg = new Color32(0xEC, 0xEE, 0xFC, 0xFF);

        // Cloning the streaming card copies its layout and sprites; worldPositionStays false keeps
        // local sizes, and SetAsLastSibling places the new card after the others in the row.
        GameObject clone = UnityEngine.Object.Instantiate(streamingCard.gameObject, cardRow, false);
        clone.name = "ClipEditorCard";
        clone.transform.SetAsLastSibling();

        // Localized text components are removed so they do not write the streaming texts back on a
        // language change; RefreshClipEditorCardLabels supplies the texts instead.
        foreach (RM_LocalizedText localized in clone.GetComponentsInChildren<RM_LocalizedText>(true))
        {
            UnityEngine.Object.Destroy(localized);
        }

        // Images are recolored by name substring: accent for TopAccent and PrimaryButton, the soft
        // background for StreamingPreviewPanel; all others keep the cloned color.
        foreach (Image img in clone.GetComponentsInChildren<Image>(true))
        {
            string imgName = img.gameObject.name;
            if (imgName.Contains("TopAccent") || imgName.Contains("PrimaryButton"))
            {
                img.color = accent;
            }
            else if (imgName.Contains("StreamingPreviewPanel"))
            {
                img.color = softBg;
            }
        }

        Transform artPanel = FindDescendantByName(clone.transform, "CardArtPanel");
        if (artPanel != null)
        {
            RebuildClipCardPreviewArt(artPanel, accent, softBg);
        }

        // The first Title and the first Subtitle or Description text become the label fields that
        // RefreshClipEditorCardLabels writes.
        foreach (TMP_Text text in clone.GetComponentsInChildren<TMP_Text>(true))
        {
            string tNameText = text.gameObject.name;
            if (tNameText == "Title" && _clipEditorTitleLabel == null)
            {
                _clipEditorTitleLabel = text;
            }
            else if ((tNameText == "Subtitle" || tNameText.Contains("Description")) && _clipEditorDescLabel == null)
            {
                _clipEditorDescLabel = text;
            }
        }

        Button primary = null;
        foreach (Button b in clone.GetComponentsInChildren<Button>(true))
        {
            if (b.gameObject.name.Contains("PrimaryButton"))
            {
                primary = b;
                break;
            }
        }

        if (primary != null)
        {
            // A new event object drops the listeners copied with the clone, so the button only
            // opens the clip editor.
            primary.onClick = new Button.ButtonClickedEvent();
            primary.onClick.AddListener(OpenClipEditorWindow);

            ColorBlock colors = primary.colors;
            // Hover is the accent blended 12% toward white and press 10% toward black; selected
            // reuses the hover color.
            colors.highlightedColor = Color.Lerp(accent, Color.white, 0.12f);
            colors.pressedColor = Color.Lerp(accent, Color.black, 0.10f);
            colors.selectedColor = colors.highlightedColor;
            primary.colors = colors;

            _clipEditorButton = primary;
            _clipEditorButtonLabel = primary.GetComponentInChildren<TMP_Text>(true);
        }

        // All three cards get the same three-column sizing so they line up in the row.
        if (modelSetupCardBackground != null)
        {
            FixHomeModeCardForThreeColumns(modelSetupCardBackground.transform);
        }

        FixHomeModeCardForThreeColumns(streamingCardBackground.transform);

        Transform clipCardInner = clone.transform.Find("Card");
        if (clipCardInner != null)
        {
            FixHomeModeCardForThreeColumns(clipCardInner);
        }

        RefreshClipEditorCardLabels();
    }

    /// <summary>
    /// Sizes a card for a row of three. The primary button is anchored to the bottom with offsets
    /// 16 to 98, giving an 82-high button whose top sits 98 above the card bottom; bottom padding
    /// 114 keeps laid-out children 16 above it. Missing children are skipped.
    /// </summary>
    private static void FixHomeModeCardForThreeColumns(Transform cardInner)
    {
        if (cardInner == null)
        {
            return;
        }

        var vlg = cardInner.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            vlg.padding = new RectOffset(18, 18, 16, 114);
            vlg.spacing = 10f;
        }

        Transform sub = cardInner.Find("Subtitle");
        if (sub != null)
        {
            TMP_Text tmp = sub.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.fontSize = 15f;
                tmp.textWrappingMode = TextWrappingModes.Normal;
            }

            LayoutElement le = sub.GetComponent<LayoutElement>();
            // A LayoutElement is added when missing so the fixed 44 height takes effect.
            if (le == null) le = sub.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 44f;
            le.preferredHeight = 44f;
        }

        foreach (string previewName in new[] { "ModelPreviewPanel", "StreamingPreviewPanel" })
        {
            Transform previewT = cardInner.Find(previewName);
            if (previewT == null)
            {
                continue;
            }

            LayoutElement le = previewT.GetComponent<LayoutElement>();
            if (le == null) le = previewT.gameObject.AddComponent<LayoutElement>();
            // preferredHeight -1 turns the preferred override off, so the preview keeps at least
            // 320 and flexibleHeight 1 lets it take the remaining space.
            le.preferredHeight = -1f;
            le.minHeight = 320f;
            le.flexibleHeight = 1f;
        }

        Transform primary = cardInner.Find("PrimaryButton");
        if (primary != null)
        {
            RectTransform rt = primary.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.offsetMin = new Vector2(18f, 16f);
                rt.offsetMax = new Vector2(-18f, 98f);
            }
            TMP_Text tmp = primary.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.fontSize = 24f;
            }
        }
    }

    /// <summary>
    /// Replaces the preview contents with a mock made from code: a dark card holding a title bar, a
    /// middle band and a speech bubble, followed by two rows of feature chips. Children are removed
    /// from the last index down.
    /// </summary>
    private void RebuildClipCardPreviewArt(Transform artPanel, Color accent, Color softBg)
    {
        for (int i = artPanel.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(artPanel.GetChild(i).gameObject);
        }

        // Resolved once and passed to every mock text.
        TMP_FontAsset font = ResolveRuntimeFont();

        var vlg = artPanel.GetComponent<VerticalLayoutGroup>();
        if (vlg != null)
        {
            vlg.padding = new RectOffset(22, 22, 24, 24);
            vlg.spacing = 14f;
            vlg.childAlignment = TextAnchor.MiddleCenter;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
        }

        GameObject mockCard = new GameObject("ShortPreviewMock", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        mockCard.transform.SetParent(artPanel, false);
        Image mockFrame = mockCard.GetComponent<Image>();
        // Sliced sprites from RM_ClipGraphicsFactory let the frames stretch without distorting
        // their corners.
        mockFrame.sprite = RM_ClipGraphicsFactory.GetUiCardSprite();
        mockFrame.type = Image.Type.Sliced;
        mockFrame.color = new Color32(0x1C, 0x20, 0x2E, 0xFF);
        LayoutElement le = mockCard.GetComponent<LayoutElement>();
        le.preferredHeight = 320f;
        le.flexibleHeight = 1f;

        VerticalLayoutGroup mockVlg = mockCard.AddComponent<VerticalLayoutGroup>();
        mockVlg.padding = new RectOffset(18, 18, 18, 18);
        mockVlg.spacing = 12f;
        mockVlg.childAlignment = TextAnchor.MiddleCenter;
        mockVlg.childControlWidth = true;
        mockVlg.childControlHeight = true;
        mockVlg.childForceExpandWidth = true;
        mockVlg.childForceExpandHeight = false;

        GameObject titleBar = new GameObject("MockTitleBar", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        titleBar.transform.SetParent(mockCard.transform, false);
        Image titleImg = titleBar.GetComponent<Image>();
        titleImg.sprite = RM_ClipGraphicsFactory.GetUiButtonFillSprite();
        titleImg.type = Image.Type.Sliced;
        titleImg.color = accent;
        LayoutElement titleLe = titleBar.GetComponent<LayoutElement>();
        titleLe.preferredHeight = 42f;
        // Texts go through RM_Loc.T here, but the mock is not rebuilt on a language change.
        TMP_Text titleText = CreateHomeCardMockText("Text", titleBar.transform, font, RM_Loc.T("AI自動見出し・縦型ショート"), 16f, Color.white, FontStyles.Bold);
        StretchHomeCardMockRect(titleText.rectTransform, 10f, 4f, 10f, 4f);

        GameObject mid = new GameObject("MockMid", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        mid.transform.SetParent(mockCard.transform, false);
        Image midImg = mid.GetComponent<Image>();
        midImg.sprite = RM_ClipGraphicsFactory.GetUiButtonFillSprite();
        midImg.type = Image.Type.Sliced;
        midImg.color = new Color32(0x2C, 0x32, 0x48, 0xFF);
        LayoutElement midLe = mid.GetComponent<LayoutElement>();
        midLe.preferredHeight = 110f;
        midLe.flexibleHeight = 1f;
        // The aspect text is a literal and is not localized.
        TMP_Text playText = CreateHomeCardMockText("PlayLabel", mid.transform, font, "9:16  /  16:9", 24f, new Color32(0xEB, 0xF0, 0xFF, 0xFF), FontStyles.Bold);
        StretchHomeCardMockRect(playText.rectTransform, 12f, 8f, 12f, 8f);

        GameObject bubble = new GameObject("MockBubble", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        bubble.transform.SetParent(mockCard.transform, false);
        Image bubbleImg = bubble.GetComponent<Image>();
        bubbleImg.sprite = RM_ClipGraphicsFactory.GetUiButtonFillSprite();
        bubbleImg.type = Image.Type.Sliced;
        bubbleImg.color = new Color32(0xFF, 0xEC, 0x4E, 0xFF);
        LayoutElement bubbleLe = bubble.GetComponent<LayoutElement>();
        bubbleLe.preferredHeight = 52f;

        TMP_Text bubbleText = CreateHomeCardMockText("BubbleText", bubble.transform, font, RM_Loc.T("吹き出し・SE・画面演出つき！"), 17f, new Color32(0x20, 0x1C, 0x18, 0xFF), FontStyles.Bold);
        StretchHomeCardMockRect(bubbleText.rectTransform, 12f, 6f, 12f, 6f);

        GameObject chips1 = CreateHomeCardChipRow(artPanel, font, softBg, accent, RM_Loc.T("AI見どころ抽出"), RM_Loc.T("吹き出し・テロップ"));
        GameObject chips2 = CreateHomeCardChipRow(artPanel, font, softBg, accent, RM_Loc.T("効果音・画面演出"), RM_Loc.T("縦型ショート対応"));
        chips1.name = "ClipFeatureRow1";
        chips2.name = "ClipFeatureRow2";
    }

    /// <summary>
    /// Builds a row of two chips; force-expanded width gives both chips equal width inside a
    /// 36-high row.
    /// </summary>
    private static GameObject CreateHomeCardChipRow(Transform parent, TMP_FontAsset font, Color bg, Color fg, string leftLabel, string rightLabel)
    {
        GameObject row = new GameObject("ChipRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
        row.transform.SetParent(parent, false);
        LayoutElement rowLe = row.GetComponent<LayoutElement>();
        rowLe.preferredHeight = 36f;

        HorizontalLayoutGroup hlg = row.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 10f;
        hlg.childControlWidth = true;
        hlg.childControlHeight = true;
        hlg.childForceExpandWidth = true;
        hlg.childForceExpandHeight = true;

        CreateChip(leftLabel);
        CreateChip(rightLabel);

        // Local function that captures row, font and colors, so each chip only needs its label.
        void CreateChip(string label)
        {
            GameObject chip = new GameObject("Chip", typeof(RectTransform), typeof(Image));
            chip.transform.SetParent(row.transform, false);
            Image cg = chip.GetComponent<Image>();
            cg.sprite = RM_ClipGraphicsFactory.GetUiButtonFillSprite();
            cg.type = Image.Type.Sliced;
            cg.color = bg;

            TMP_Text t = CreateHomeCardMockText("Label", chip.transform, font, label, 14f, fg, FontStyles.Bold);
            StretchHomeCardMockRect(t.rectTransform, 8f, 4f, 8f, 4f);
        }

        return row;
    }

    /// <summary>
    /// Builds a centered, bold-capable label that auto-sizes between 11 and the requested size;
    /// raycastTarget is off so clicks reach the elements underneath. With a null font TMP keeps its
    /// default.
    /// </summary>
    private static TMP_Text CreateHomeCardMockText(
        string name,
        Transform parent,
        TMP_FontAsset font,
        string text,
        float size,
        Color color,
        FontStyles style)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            tmp.font = font;
        }

        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.fontStyle = style;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMin = 11f;
        tmp.fontSizeMax = size;
        tmp.raycastTarget = false;
        return tmp;
    }

    /// <summary>
    /// Stretches to the parent with insets; offsetMax is negated so positive values move inward.
    /// With l=10, b=4, r=10, t=4 the text sits 10 from each side and 4 from top and bottom.
    /// </summary>
    private static void StretchHomeCardMockRect(RectTransform rt, float l, float b, float r, float t)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(l, b);
        rt.offsetMax = new Vector2(-r, -t);
    }

    /// <summary>
    /// Depth-first search that tests each child before descending into it and returns the first
    /// match; the root itself is never compared.
    /// </summary>
    private static Transform FindDescendantByName(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform c = root.GetChild(i);
            if (c.name == name)
            {
                return c;
            }

            Transform found = FindDescendantByName(c, name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the clip card labels in the current language; each label is skipped when it was not
    /// found in the clone.
    /// </summary>
    private void RefreshClipEditorCardLabels()
    {
        if (_clipEditorTitleLabel != null)
        {
            _clipEditorTitleLabel.text = RM_Loc.T("切り抜き作成");
        }

        if (_clipEditorDescLabel != null)
        {
            _clipEditorDescLabel.text = RM_Loc.T("配信録画からAIが見どころを選び、吹き出し・効果音・画面演出つきで自動編集");
        }

        if (_clipEditorButtonLabel != null)
        {
            _clipEditorButtonLabel.text = RM_Loc.T("このモードへ");
        }
    }

    /// <summary>
    /// Returns while the feature flag is off or while a clip editor modal is already open.
    /// </summary>
    public void OpenClipEditorWindow()
    {
        if (!ClipEditorFeatureEnabled)
        {
            return;
        }
        if (_isClipEditorOpen)
        {
            return;
        }
        OpenClipEditorWindowAsync().Forget();
    }

    private async UniTaskVoid OpenClipEditorWindowAsync()
    {
        // The flag is set before the await and cleared in finally, so the next open is allowed
        // once this modal returns, whether it closed normally or was cancelled.
        _isClipEditorOpen = true;
        try
        {
            await RM_ClipEditorModal.ShowAsync(BuildPointWalletApiConfig(), this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException) { }
        finally
        {
            _isClipEditorOpen = false;
        }
    }

    /// <summary>
    /// UserData 直下に CreatedAituber が無い場合は作成する。
    /// </summary>
    public void EnsureUserDataReady()
    {
        RM_MeshySave.EnsureUserDataReady();
    }

    public void SetModelSetupMode()
    {
        SetMode(HomeMode.ModelSetup);
    }

    public void SetStreamingMode()
    {
        SetMode(HomeMode.Streaming);
    }

    /// <summary>
    /// Also used as the back action of other flows, returning to the mode and the entry choice in
    /// one call.
    /// </summary>
    public void ShowModelSetupEntryWindow()
    {
        SetModelSetupMode();
        OpenModelSetupEntryModal();
    }

    public void OpenModelSetupEntryModal()
    {
        // Any running thumbnail load targets the list being replaced, so it is stopped first.
        CancelThumbnailLoading();
        if (modalWindow == null)
        {
            SetStatus(RM_Loc.T("モデル生成/設定 の入口ウィンドウが未接続です。"));
            return;
        }

        modalWindow.ShowChoice(
            RM_Loc.T("モデル生成/設定"),
            RM_Loc.T("新しくキャラを作るか、保存済みキャラから再開するかを選んでください。"),
            new[]
            {
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("新規作成"),
                    detail = RM_Loc.T("画像選択から3D生成、表情生成、配信設定、動画生成へ進みます。"),
                    icon = newModelIcon,
                    onClick = () => LoadNewModelCreateScene(),
                },
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("生成途中から再開"),
                    detail = RM_Loc.T("サーバーに保存した生成・頭の調整・確認待ちを続けます。"),
                    icon = savedModelIcon,
                    onClick = () => OpenPendingGenerationJobsAsync().Forget(),
                },
                new RM_AituberModalWindow.ModalAction
                {
                    title = RM_Loc.T("保存済み選択"),
                    detail = RM_Loc.T("過去に作成したキャラを画像付き一覧から選びます。"),
                    icon = savedModelIcon,
                    onClick = OpenSavedCharacterList,
                },
            });
    }

    /// <summary>
    /// Shows generation jobs that can still be resumed; it returns early when sign-in is not
    /// confirmed, and the overlay is hidden in finally on every path after it is shown.
    /// </summary>
    private async UniTask OpenPendingGenerationJobsAsync()
    {
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("生成途中から再開")))
        {
            return;
        }

        RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("保存済みの生成状態を取得しています…"));
        try
        {
            var list = await RM_CloudAituberGenerationService.ListGenerationJobsAsync(
                apiConfig,
                this.GetCancellationTokenOnDestroy());
            // Jobs in any other status are left out of the list.
            var resumableStatuses = new HashSet<string>(StringComparer.Ordinal)
            {
                "Queued", "Running", "AwaitingSupport", "AwaitingAdjustment", "AwaitingConnection", "AwaitingReview"
            };
            // Null jobs and jobs without an ID are dropped. Ordinal descending order on the ISO
            // text gives newest first as long as all timestamps share one format and offset. The
            // date prefix is added only when it parses; AwaitingSupport jobs show a support note
            // instead of the server stage, and get the waiting badge only when support has not
            // allowed resuming.
            System.Collections.Generic.List<RM_AituberModalWindow.ListItem> items = (list.jobs ?? new List<RM_CloudAituberGenerationJob>())
                .Where(j => j != null && !string.IsNullOrWhiteSpace(j.jobId) && resumableStatuses.Contains(j.status))
                .OrderByDescending(j => j.createdAtIso, StringComparer.Ordinal)
                .Select(j => new RM_AituberModalWindow.ListItem
                {
                    title = string.IsNullOrWhiteSpace(j.label) ? RM_Loc.T("生成途中のキャラ") : j.label,
                    detail = (DateTime.TryParse(
                        j.createdAtIso,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out DateTime created)
                        ? created.ToLocalTime().ToString("yyyy/MM/dd HH:mm") + " · "
                        : string.Empty) + (j.status == "AwaitingSupport"
                        ? RM_Loc.T("一時保存済み・問い合わせ待ち")
                        : RM_Loc.TServerLabel(j.stageLabel)),
                    badgeText = j.status == "AwaitingSupport" && !j.supportCanResume
                        ? RM_Loc.T("対応待ち")
                        : RM_Loc.T("再開可能"),
                    thumbnail = savedModelIcon,
                    thumbnailIsPlaceholder = true,
                    onSelect = () => ResumeSavedGeneration(j),
                })
                .ToList();
            // The back action returns to the entry choice; the empty message is shown when no job
            // qualified.
            modalWindow.ShowList(
                RM_Loc.T("生成途中から再開"),
                RM_Loc.T("新しい順に表示しています。保存したモデルと配置から続けます。"),
                items,
                RM_Loc.T("再開待ちの生成はありません。"),
                OpenModelSetupEntryModal);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any non-cancellation failure shows a retry message that also says nothing was
            // deleted on the server.
            modalWindow.ShowMessage(
                RM_Loc.T("生成状態を取得できません"),
                RM_Loc.T("通信を確認して、もう一度開いてください。"),
                RM_Loc.T("サーバーのモデルと配置は削除していません。"),
                OpenModelSetupEntryModal);
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }
    }

    /// <summary>
    /// Writes a checkpoint for the job and opens the model-create scene. An existing checkpoint is
    /// reused only when it already belongs to this job ID, keeping its other fields; otherwise a
    /// fresh one is started.
    /// </summary>
    private void ResumeSavedGeneration(RM_CloudAituberGenerationJob job)
    {
        RM_MeshySave.OneClickCheckpoint previous = RM_MeshySave.GetOneClickCheckpoint();
        RM_MeshySave.OneClickCheckpoint checkpoint = previous?.generationTaskId == job.jobId ? previous : new RM_MeshySave.OneClickCheckpoint();
        checkpoint.stage = "CLOUD_GENERATION_QUEUED";
        checkpoint.generationTaskType = "backend-aituber-generation";
        checkpoint.generationTaskId = job.jobId;
        checkpoint.createdAtIso = job.createdAtIso;
        RM_MeshySave.SaveOneClickCheckpoint(checkpoint);
        // Clears any pending character so it is not handed over together with this checkpoint.
        RM_MeshySave.ClearPendingCreatedCharacter();
        TryLoadScene(NewModelCreateSceneName, RM_Loc.T("生成途中から再開"), RM_Loc.T("再開画面を開けませんでした。途中データは保存されています。"), OpenModelSetupEntryModal);
    }

    public void ShowStreamingCharactersWindow()
    {
        SetStreamingMode();
        OpenStreamingCharacterList();
    }

    /// <summary>
    /// Streaming list: manage mode with rename and ID copy, no delete or export, and no back
    /// action.
    /// </summary>
    public void OpenStreamingCharacterList()
    {
        if (modalWindow == null)
        {
            SetStatus(RM_Loc.T("配信モード の入口ウィンドウが未接続です。"));
            return;
        }

        ShowCharacterSelectionWindow(
            RM_Loc.T("配信するキャラを選択"),
            RM_Loc.T("配信画面へ持ち込む保存済みキャラを選んでください。名前の変更もここで行えます。"),
            RM_Loc.T("配信に使える保存済みキャラがありません。先にモデル生成/設定でキャラを作成してください。"),
            null,
            SelectStreamingCharacter,
            manageMode: true);
    }

    public void ShowSavedCharactersWindow()
    {
        OpenSavedCharacterList();
    }

    /// <summary>
    /// Unlike the streaming list, this returns without a status message when the modal is missing.
    /// </summary>
    public void OpenSavedCharacterList()
    {
        if (modalWindow == null)
        {
            return;
        }

        // Saved list: manage mode with delete and export allowed; back returns to the entry
        // choice.
        ShowCharacterSelectionWindow(
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("再開したいキャラを選んでください。名前の変更・削除もここで行えます。"),
            RM_Loc.T("保存済みキャラがありません。新規作成からキャラを生成してください。"),
            OpenModelSetupEntryModal,
            SelectSavedCharacter,
            manageMode: true,
            allowDelete: true);
    }

    /// <summary>
    /// Clears the pending character, the one-click checkpoint and the generated input so the create
    /// scene gets none of them; returns TryLoadScene's result.
    /// </summary>
    public bool LoadNewModelCreateScene()
    {
        RM_MeshySave.ClearPendingCreatedCharacter();
        RM_MeshySave.ClearOneClickCheckpoint();
        RM_MeshySave.ClearGeneratedCharacterInput();
        return TryLoadScene(NewModelCreateSceneName, RM_Loc.T("新規作成"), RM_Loc.T("新規作成画面への遷移に失敗しました。Build Settings を確認してください。"), ShowModelSetupEntryWindow);
    }

    public void OpenShop()
    {
        if (shopController == null)
        {
            SetStatus(RM_Loc.T("ショップのウィンドウが未接続です。"));
            return;
        }
        // The shop opens only when the sign-in gate reports a signed-in user.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("ポイントの購入")))
        {
            return;
        }
        shopController.Open();
    }

    public void ShowOptionsPanel()
    {
        if (optionsPanel == null)
        {
            SetStatus(RM_Loc.T("オプションのウィンドウが未接続です。"));
            return;
        }

        optionsPanel.Open();
    }

    public void ShowNoticePanel()
    {
        if (noticePanel == null)
        {
            SetStatus(RM_Loc.T("お知らせのウィンドウが未接続です。"));
            return;
        }

        noticePanel.Open();
    }

    public void OpenContactForm()
    {
        RM_ContactLink.Open("home");
    }

    /// <summary>
    /// Subscribes to updates, shows the current unread state at once, then refreshes in the
    /// background; later changes reach the badge through the subscription.
    /// </summary>
    private void InitializeNotices()
    {
        RM_NoticeService.Updated -= UpdateNoticeBadge;
        RM_NoticeService.Updated += UpdateNoticeBadge;

        UpdateNoticeBadge();
        RM_NoticeService.RefreshAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    private void UpdateNoticeBadge()
    {
        if (noticeBadge == null)
        {
            return;
        }

        noticeBadge.SetActive(RM_NoticeService.HasUnread);
    }

    /// <summary>
    /// ログインUIボタンから呼ぶ。
    /// </summary>
    public void ToggleAccountSignIn()
    {
        ToggleAccountSignInAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>
    /// Signs out immediately when signed in; otherwise runs the browser sign-in, links the account
    /// when possible, and refreshes the wallet and support ID. The finally block re-enables the
    /// button and updates its label on every exit from the try, including the early returns.
    /// </summary>
    private async UniTaskVoid ToggleAccountSignInAsync(CancellationToken ct)
    {
        if (!RM_CognitoAuthSession.IsConfigured)
        {
            SetStatus(RM_Loc.T("ログイン設定がありません。CloudStreamingSettings の Cognito 設定を確認してください。"));
            return;
        }

        try
        {
            if (RM_CognitoAuthSession.IsSignedIn)
            {
                RM_CognitoAuthSession.SignOut(true);
                RM_SignInGate.HandleSignedOut();
                SetStatus(RM_Loc.T("ログアウトしました。"));
                // -1 clears the shown balance right away.
                UpdatePointBalanceText(-1);
                UpdateAccountButton();
                return;
            }

            // Disabled for the whole sign-in so a second press cannot start another one.
            SetAccountButtonInteractable(false);
            SetStatus(RM_Loc.T("ブラウザでログインしてください…"));
            RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
            if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
            {
                SetStatus(RM_Loc.T("Backend の接続設定がありません。CloudStreamingSettings の apiBaseUrl を確認してください。"));
                return;
            }
            bool ok = await RM_CognitoAuthSession.SignInAsync(apiConfig, ct);
            if (!ok)
            {
                SetStatus(RM_Loc.T("ログインを完了できませんでした。もう一度お試しください。"));
                return;
            }
            SetStatus(RM_Loc.T("ログインしました。"));
            // Linking, wallet refresh and support ID run in this order only after a successful
            // sign-in; a failure in any of them lands in the general catch.
            if (RM_SteamAuthSession.CanLink)
            {
                await RM_SteamAuthSession.TryLinkAsync(apiConfig, ct);
            }
            await RM_PointWallet.RefreshAsync(apiConfig, ct);
            await RM_SupportId.EnsureAsync(apiConfig, ct);
        }
        catch (OperationCanceledException)
        {
            // シーン破棄などによるキャンセル
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] ログイン処理に失敗しました: {e.Message}");
            SetStatus(RM_Loc.T("ログイン処理でエラーが発生しました。"));
        }
        finally
        {
            SetAccountButtonInteractable(true);
            UpdateAccountButton();
        }
    }

    /// <summary>
    /// Label follows the sign-in state, and the button is hidden entirely when auth is not
    /// configured; the balance text is refreshed too because its placeholder depends on sign-in.
    /// </summary>
    private void UpdateAccountButton()
    {
        if (accountButtonLabel != null)
        {
            accountButtonLabel.text = RM_CognitoAuthSession.IsSignedIn ? RM_Loc.T("ログアウト") : RM_Loc.T("ログイン");
        }

        if (accountButton != null)
        {
            accountButton.gameObject.SetActive(RM_CognitoAuthSession.IsConfigured);
        }

        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
    }

    private void SetAccountButtonInteractable(bool interactable)
    {
        if (accountButton != null)
        {
            accountButton.interactable = interactable;
        }
    }

    /// <summary>
    /// Prepare then load; when preparing fails the ready flag stays false and the load call returns
    /// false without changing scene.
    /// </summary>
    public void SelectPendingSavedCharacter()
    {
        PrepareSelectedCharacterForModelCreate();
        LoadModelCreateSceneWithPreparedCharacter();
    }

    public void SelectPendingStreamingCharacter()
    {
        PrepareSelectedCharacterForStreaming();
        LoadStreamingSceneWithPreparedCharacter();
    }

    public void PrepareSelectedCharacterForModelCreate()
    {
        TryPrepareSelectedCharacterForModelCreate(out _);
    }

    /// <summary>
    /// Returns the display title through out for callers that need it; the plain Prepare methods
    /// discard it.
    /// </summary>
    public bool TryPrepareSelectedCharacterForModelCreate(out string title)
    {
        return PreparePendingCharacter(
            RM_Loc.T("保存済みキャラを開けません"),
            ShowSavedCharactersWindow,
            out title);
    }

    public void PrepareSelectedCharacterForStreaming()
    {
        TryPrepareSelectedCharacterForStreaming(out _);
    }

    public bool TryPrepareSelectedCharacterForStreaming(out string title)
    {
        return PreparePendingCharacter(
            RM_Loc.T("配信キャラを開けません"),
            ShowStreamingCharactersWindow,
            out title);
    }

    /// <summary>
    /// The ready flag is consumed before loading, so a second call without a new prepare returns
    /// false. On failure the persisted pending character is cleared.
    /// </summary>
    public bool LoadModelCreateSceneWithPreparedCharacter()
    {
        if (!_preparedCharacterReady)
        {
            return false;
        }

        _preparedCharacterReady = false;
        return TryLoadScene(
            NewModelCreateSceneName,
            RM_Loc.T("保存済みキャラを開けません"),
            RM_Loc.T("保存済みキャラ画面への遷移に失敗しました。Build Settings を確認してください。"),
            ShowSavedCharactersWindow,
            clearPendingOnFailure: true);
    }

    public bool LoadStreamingSceneWithPreparedCharacter()
    {
        if (!_preparedCharacterReady)
        {
            return false;
        }

        _preparedCharacterReady = false;
        return TryLoadScene(
            StreamingSceneName,
            RM_Loc.T("配信画面を開けません"),
            RM_Loc.T("配信画面への遷移に失敗しました。Build Settings を確認してください。"),
            ShowStreamingCharactersWindow,
            clearPendingOnFailure: true);
    }

    private void SelectSavedCharacter(RM_MeshySave.CreatedCharacter character)
    {
        OpenSelectedCharacterAsync(character, forStreaming: false).Forget();
    }

    private void SelectStreamingCharacter(RM_MeshySave.CreatedCharacter character)
    {
        OpenSelectedCharacterAsync(character, forStreaming: true).Forget();
    }

    /// <summary>
    /// A null result from EnsureCharacterLocalFilesAsync means an error was already shown or the
    /// work was cancelled, so nothing more happens.
    /// </summary>
    private async UniTaskVoid OpenSelectedCharacterAsync(RM_MeshySave.CreatedCharacter character, bool forStreaming)
    {
        if (character == null)
        {
            return;
        }

        RM_MeshySave.CreatedCharacter openCharacter = await EnsureCharacterLocalFilesAsync(character, forStreaming);
        if (openCharacter == null)
        {
            return;
        }

        _pendingCharacter = openCharacter;
        if (forStreaming)
        {
            SelectPendingStreamingCharacter();
            return;
        }

        SelectPendingSavedCharacter();
    }

    /// <summary>
    /// Returns the character unchanged when its resolved model path is empty or already a local
    /// file; an empty path then fails later in PreparePendingCharacter. Otherwise the model is
    /// fetched from the cloud, checked on disk and saved back to the local list.
    /// </summary>
    private async UniTask<RM_MeshySave.CreatedCharacter> EnsureCharacterLocalFilesAsync(RM_MeshySave.CreatedCharacter character, bool forStreaming)
    {
        string resolved = ResolveCharacterPath(character);
        if (string.IsNullOrWhiteSpace(resolved) || File.Exists(resolved))
        {
            return character;
        }

        string title = BuildCharacterTitle(character);
        string errorTitle = forStreaming ? RM_Loc.T("配信キャラを開けません") : RM_Loc.T("保存済みキャラを開けません");
        Action onBack = forStreaming ? ShowStreamingCharactersWindow : ShowSavedCharactersWindow;
        // Without a usable app API there is no way to fetch the model, so a sign-in message is
        // shown instead.
        if (!RM_CloudAituberCharacterService.CanUseAppApi(BuildPointWalletApiConfig()))
        {
            ShowCharacterOpenError(errorTitle, title, RM_Loc.T("このキャラの実体はクラウドにあります。ログインしてから、もう一度選んでください。"), onBack, RM_Loc.T("クラウドのキャラを開くにはログインが必要です。"));
            return null;
        }

        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("読み込み中"), RM_Loc.T("保存済みキャラをクラウドから取得しています…"));
        // Times the download for the log line written when it finishes.
        var downloadWatch = System.Diagnostics.Stopwatch.StartNew();
        UnityEngine.Debug.Log("[VTuberHome] クラウド実体の取得を開始します。" +
            $"aituberId={(string.IsNullOrWhiteSpace(character.aituberId) ? "-" : character.aituberId)} path={resolved}");
        try
        {
            RM_MeshySave.CreatedCharacter refreshed = await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(character, this.GetCancellationTokenOnDestroy());
            UnityEngine.Debug.Log("[VTuberHome] クラウド実体の取得が終わりました。" +
                $"elapsedMs={downloadWatch.ElapsedMilliseconds} rigged={refreshed?.rigged} gen={refreshed?.gen}");
            string refreshedResolved = ResolveCharacterPath(refreshed);
            // Success requires a refreshed character whose resolved model path now exists on disk.
            if (refreshed == null || string.IsNullOrWhiteSpace(refreshedResolved) || !File.Exists(refreshedResolved))
            {
                ShowCharacterOpenError(errorTitle, title, RM_Loc.T("クラウドからモデルを取得できませんでした。通信環境を確認して、もう一度お試しください。"), onBack, RM_Loc.T("クラウドからキャラを取得できませんでした。"));
                return null;
            }

            // Saving the refreshed entry lets later lists and selections use the local paths
            // without downloading again.
            RM_MeshySave.UpsertCreatedCharacter(refreshed);
            return refreshed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null without a message; finally still hides the overlay.
            return null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] クラウドからのキャラ取得に失敗しました: {e.Message}");
            ShowCharacterOpenError(errorTitle, title, RM_Loc.T("クラウドからモデルを取得できませんでした。通信環境を確認して、もう一度お試しください。"), onBack, RM_Loc.T("クラウドからキャラを取得できませんでした。"));
            return null;
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }
    }

    /// <summary>
    /// Shows the message in the modal with a back action when the modal exists, and always writes
    /// the shorter home status.
    /// </summary>
    private void ShowCharacterOpenError(string errorTitle, string body, string status, Action onBack, string homeStatus)
    {
        if (modalWindow != null)
        {
            modalWindow.ShowMessage(errorTitle, body, status, onBack);
        }

        SetStatus(homeStatus);
    }


    /// <summary>
    /// Stores the list mode and a reopen closure capturing every argument, then starts the async
    /// load. Delete is allowed only together with manage mode: manageMode false with allowDelete
    /// true stores false.
    /// </summary>
    private void ShowCharacterSelectionWindow(
        string title,
        string body,
        string emptyMessage,
        Action onBack,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected,
        bool manageMode = false,
        bool allowDelete = false)
    {
        _characterListManageMode = manageMode;
        _characterListAllowDelete = manageMode && allowDelete;
        _characterListReopen = () => ShowCharacterSelectionWindow(title, body, emptyMessage, onBack, onCharacterSelected, manageMode, allowDelete);
        ShowCharacterSelectionWindowAsync(title, body, emptyMessage, onBack, onCharacterSelected, this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>
    /// Opens the list in steps: loading view, local characters, optional cloud merge, item
    /// building, incremental display, then background thumbnails. After each await it checks the
    /// request version and the modal content generation and stops quietly when either has moved on.
    /// </summary>
    private async UniTaskVoid ShowCharacterSelectionWindowAsync(
        string title,
        string body,
        string emptyMessage,
        Action onBack,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected,
        CancellationToken destroyToken)
    {
        // Reentry guard: while one opening is in progress, further requests are ignored.
        if (modalWindow == null || _isCharacterListOpening)
        {
            return;
        }

        _isCharacterListOpening = true;
        // Capturing the new version lets every later step tell whether a newer opening has
        // replaced this one.
        int requestVersion = ++_characterListRequestVersion;
        CancelThumbnailLoading();
        // The mode buttons stay disabled until the current request finishes, in finally.
        SetHomeButtonsInteractable(false);

        try
        {
            int loadingGeneration = modalWindow.ShowLoading(
                title,
                body,
                RM_Loc.T("保存済みキャラを読み込んでいます..."));
            // Yielding a frame gives the loading view a chance to draw before the saves are read.
            await UniTask.NextFrame(PlayerLoopTiming.Update, destroyToken);
            if (requestVersion != _characterListRequestVersion || !modalWindow.IsContentGenerationCurrent(loadingGeneration))
            {
                return;
            }

            List<RM_MeshySave.CreatedCharacter> characters = await RM_MeshySave.GetCreatedCharactersAsync(destroyToken);
            // The cloud list is merged only in manage mode.
            if (_characterListManageMode)
            {
                characters = await MergeCloudCharactersForListAsync(characters, destroyToken);
            }
            if (requestVersion != _characterListRequestVersion || !modalWindow.IsContentGenerationCurrent(loadingGeneration))
            {
                return;
            }

            // Stored before the items are built because BuildCharacterTitle numbers unnamed
            // characters by their position in this snapshot.
            _characterSnapshot = characters ?? new List<RM_MeshySave.CreatedCharacter>();
            List<RM_AituberModalWindow.ListItem> items = BuildCharacterListItems(_characterSnapshot, onCharacterSelected);
            await UniTask.NextFrame(PlayerLoopTiming.Update, destroyToken);
            if (requestVersion != _characterListRequestVersion)
            {
                return;
            }

            int shownGeneration = await modalWindow.ShowListIncrementallyAsync(
                title,
                body,
                items,
                emptyMessage,
                onBack,
                ListItemsPerFrame,
                destroyToken);

            // A negative generation means the list was not shown; thumbnails are loaded only for a
            // list that is still current.
            if (shownGeneration < 0 || requestVersion != _characterListRequestVersion)
            {
                return;
            }

            // A new token source linked to the destroy token, so leaving the scene or opening
            // another list stops the thumbnail loop.
            _thumbnailLoadCts = CancellationTokenSource.CreateLinkedTokenSource(destroyToken);
            LoadCharacterThumbnailsAsync(_characterSnapshot, items, shownGeneration, requestVersion, _thumbnailLoadCts.Token).Forget();
        }
        catch (OperationCanceledException)
        {
            // シーン破棄または再読み込みによるキャンセル
        }
        catch (Exception exception)
        {
            // Makes sure the Unity calls below run on the main thread before the error is shown.
            await UniTask.SwitchToMainThread();
            UnityEngine.Debug.LogException(exception, this);
            _characterSnapshot = null;
            // The error replaces the modal content only when this request is still the current
            // one.
            if (modalWindow != null && requestVersion == _characterListRequestVersion)
            {
                modalWindow.ShowMessage(
                    RM_Loc.T("キャラクター一覧を開けません"),
                    RM_Loc.T("保存済みキャラの読み込み中にエラーが発生しました。"),
                    RM_Loc.T("保存データを確認して、もう一度お試しください。"),
                    onBack);
            }

            SetStatus(RM_Loc.T("保存済みキャラの読み込みに失敗しました。"));
        }
        finally
        {
            await UniTask.SwitchToMainThread();
            // Only the current request releases the reentry guard and re-enables the mode buttons.
            if (requestVersion == _characterListRequestVersion)
            {
                _isCharacterListOpening = false;
                SetHomeButtonsInteractable(true);
            }
        }
    }

    /// <summary>
    /// Builds one list item per character in order, so items[i] matches characters[i] for the
    /// thumbnail loader. A cached thumbnail is used when present, otherwise the character icon as a
    /// placeholder. A null list gives an empty result.
    /// </summary>
    private List<RM_AituberModalWindow.ListItem> BuildCharacterListItems(
        IReadOnlyList<RM_MeshySave.CreatedCharacter> characters,
        Action<RM_MeshySave.CreatedCharacter> onCharacterSelected)
    {
        var items = new List<RM_AituberModalWindow.ListItem>();
        if (characters == null)
        {
            return items;
        }

        foreach (RM_MeshySave.CreatedCharacter character in characters)
        {
            // Each lambda below closes over its own character.
            RM_MeshySave.CreatedCharacter captured = character;
            // A cache hit for a file that failed to decode returns a null sprite, which also ends
            // in the placeholder.
            Sprite thumb = TryGetCachedThumbnail(captured, out Sprite cached) ? cached : null;
            bool available = IsCharacterAvailable(captured);
            var item = new RM_AituberModalWindow.ListItem
            {
                title = BuildCharacterTitle(captured),
                detail = BuildCharacterDetail(captured),
                thumbnail = thumb != null ? thumb : characterIcon,
                thumbnailIsPlaceholder = thumb == null,
                isAvailable = available,
                unavailableLabel = BuildCharacterUnavailableLabel(false, captured),
                onClick = () => onCharacterSelected?.Invoke(captured),
            };

            if (_characterListManageMode)
            {
                item.idText = BuildCharacterModelId(captured);
                // Badge: the bundled preset is marked as a trial, a character with no local model
                // file as cloud, and others get none.
                item.badgeText = captured != null && captured.isBundledPreset
                    ? RM_Loc.T("お試し")
                    : (IsCloudOnlyCharacter(captured) ? RM_Loc.T("クラウド") : null);
                item.onSelect = () => onCharacterSelected?.Invoke(captured);
                item.onRename = () => OpenRenameCharacterPopup(captured);
                item.onCopyId = () => CopyCharacterModelId(captured);
                if (_characterListAllowDelete)
                {
                    // Export is offered wherever delete is allowed, including the bundled preset;
                    // delete is not offered for the preset.
                    item.onExport = () => ExportCharacter(captured);
                }
                if (_characterListAllowDelete && !(captured != null && captured.isBundledPreset))
                {
                    item.onDelete = () => ConfirmDeleteCharacter(captured);
                }
                // In manage mode only onSelect opens the character, so the plain click handler is
                // removed.
                item.onClick = null;
            }

            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Fills in thumbnails one character per frame after the list is visible. Before each item it
    /// checks cancellation, the request version and the modal generation; cache misses first
    /// download a cloud thumbnail, then read and decode the file. Errors other than cancellation
    /// end the loop with a warning.
    /// </summary>
    private async UniTaskVoid LoadCharacterThumbnailsAsync(
        IReadOnlyList<RM_MeshySave.CreatedCharacter> characters,
        IReadOnlyList<RM_AituberModalWindow.ListItem> items,
        int modalGeneration,
        int requestVersion,
        CancellationToken ct)
    {
        try
        {
            // Uses the shorter of the two lists so indexes stay valid even if they differ.
            int count = Mathf.Min(characters?.Count ?? 0, items?.Count ?? 0);
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (requestVersion != _characterListRequestVersion || modalWindow == null || !modalWindow.IsContentGenerationCurrent(modalGeneration))
                {
                    return;
                }

                if (!TryGetCachedThumbnail(characters[i], out Sprite thumbnail))
                {
                    // The download rewrites the character's thumbnailPath to a local file, which
                    // LoadCharacterThumbnailAsync then reads.
                    await EnsureCloudThumbnailCachedAsync(characters[i], ct);
                    thumbnail = await LoadCharacterThumbnailAsync(characters[i], ct);
                }
                ct.ThrowIfCancellationRequested();
                if (thumbnail != null && requestVersion == _characterListRequestVersion && modalWindow != null)
                {
                    // The modal generation is passed so the thumbnail is refused if the list has
                    // been replaced meanwhile.
                    modalWindow.TrySetListItemThumbnail(items[i], thumbnail, modalGeneration);
                }

                // One thumbnail per frame keeps decoding from stalling a single frame.
                await UniTask.NextFrame(PlayerLoopTiming.Update, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // シーン破棄または表示世代変更によるキャンセル
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[VTuberHome] Thumbnail loading stopped: {exception.Message}");
        }
    }

    /// <summary>
    /// True when a one-click checkpoint has a generation task ID but no generated GLB path yet.
    /// </summary>
    private static bool HasLocalGenerationCheckpoint()
    {
        RM_MeshySave.OneClickCheckpoint checkpoint = RM_MeshySave.GetOneClickCheckpoint();
        return checkpoint != null
            && !string.IsNullOrWhiteSpace(checkpoint.generationTaskId)
            && string.IsNullOrWhiteSpace(checkpoint.genGlbPath);
    }

    /// <summary>
    /// Takes and clears _pendingCharacter, so each selection is prepared at most once. An
    /// unavailable character shows its title and resolved path and returns false. On success the
    /// one-click checkpoint is cleared, the character is saved as the pending handoff, and the
    /// ready flag is set.
    /// </summary>
    private bool PreparePendingCharacter(string errorTitle, Action onBack, out string title)
    {
        _preparedCharacterReady = false;

        RM_MeshySave.CreatedCharacter character = _pendingCharacter;
        _pendingCharacter = null;
        title = BuildCharacterTitle(character);

        string resolved = ResolveCharacterPath(character);
        // Available means a non-empty resolved path that is a local file or an http(s) URL; a null
        // pending character fails here with the unnamed title.
        if (!IsCharacterAvailable(character))
        {
            if (modalWindow != null)
            {
                modalWindow.ShowMessage(
                    errorTitle,
                    $"{title}\n\n{resolved}",
                    RM_Loc.T("保存されたモデルファイルが見つかりません。生成物の保存先を確認してください。"),
                    onBack);
            }

            SetStatus(RM_Loc.T("キャラ「{0}」のモデルファイルが見つかりません。", title));
            return false;
        }

        RM_MeshySave.ClearOneClickCheckpoint();
        RM_MeshySave.SetPendingCreatedCharacter(character);
        _preparedCharacterReady = true;
        return true;
    }

    /// <summary>
    /// Changes scene through Co_SceneManager and returns true once ChangeScene returns without
    /// throwing. An unregistered name or missing manager, and any exception, show a message with
    /// the back action, write the failure status and return false; clearPendingOnFailure also
    /// clears the persisted pending character.
    /// </summary>
    private bool TryLoadScene(string sceneName, string title, string failureStatus, Action onBack, bool clearPendingOnFailure = false)
    {
        bool showedLoadingOverlay = false;
        try
        {
            if (TryResolveSceneName(sceneName, out Co_SceneManager.SceneName coSceneName) &&
                OdinSingletonMonoBehaviour<Co_SceneManager>.Instance != null)
            {
                // Only the two known scenes get a loading overlay, and the flag records it so the
                // catch hides only an overlay that was shown.
                if (string.Equals(sceneName, StreamingSceneName, StringComparison.Ordinal))
                {
                    Co_GenerationOverlay.ShowGlobal(
                        RM_Loc.T("読み込み中"),
                        RM_Loc.T("配信画面を読み込んでいます…"));
                    showedLoadingOverlay = true;
                }
                else if (string.Equals(sceneName, NewModelCreateSceneName, StringComparison.Ordinal))
                {
                    Co_GenerationOverlay.ShowGlobal(
                        RM_Loc.T("読み込み中"),
                        RM_Loc.T("モデル編集画面を読み込んでいます…"));
                    showedLoadingOverlay = true;
                }
                OdinSingletonMonoBehaviour<Co_SceneManager>.Instance.ChangeScene(coSceneName);
            }
            else
            {
                Debug.LogWarning($"[VTuberHome] Co_SceneManager is missing or scene is not registered: {sceneName}");
                if (clearPendingOnFailure)
                {
                    RM_MeshySave.ClearPendingCreatedCharacter();
                }

                if (modalWindow != null)
                {
                    modalWindow.ShowMessage(
                        title,
                        RM_Loc.T("シーン「{0}」へ遷移できません。", sceneName),
                        RM_Loc.T("Co_SceneManager の SceneName 登録と Share シーンの SceneManager を確認してください。"),
                        onBack);
                }

                SetStatus(failureStatus);
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"[VTuberHome] Failed to load scene '{sceneName}': {exception.Message}");
            if (showedLoadingOverlay)
            {
                Co_GenerationOverlay.HideGlobal();
            }

            if (clearPendingOnFailure)
            {
                RM_MeshySave.ClearPendingCreatedCharacter();
            }

            if (modalWindow != null)
            {
                modalWindow.ShowMessage(
                    title,
                    RM_Loc.T("シーン「{0}」へ遷移できません。", sceneName),
                    RM_Loc.T("Build Settings に対象シーンが含まれているか確認してください。"),
                    onBack);
            }

            SetStatus(failureStatus);
            return false;
        }
    }

    private static bool TryResolveSceneName(string sceneName, out Co_SceneManager.SceneName coSceneName)
    {
        // Enum.TryParse is case-sensitive here and also accepts numeric strings, so a value like
        // "1" would parse to the enum member with that number.
        return Enum.TryParse(sceneName, out coSceneName);
    }

    /// <summary>
    /// Both cards and both button labels are reset the same way for every mode; only the status
    /// text depends on the mode, with any value other than the two named modes showing the
    /// selection prompt.
    /// </summary>
    private void SetMode(HomeMode mode)
    {
        _currentMode = mode;

        // 両カードを通常色に戻す
        if (modelSetupCardBackground != null)
        {
            modelSetupCardBackground.color = idleCardColor;
        }

        if (streamingCardBackground != null)
        {
            streamingCardBackground.color = idleCardColor;
        }

        if (modelSetupButtonLabel != null)
        {
            modelSetupButtonLabel.text = RM_Loc.T("このモードへ");
        }

        if (streamingButtonLabel != null)
        {
            streamingButtonLabel.text = RM_Loc.T("このモードへ");
        }

        if (statusText != null)
        {
            statusText.text = mode switch
            {
                HomeMode.ModelSetup => RM_Loc.T("モデル生成/設定 モードです。3D生成、表情生成、配信設定、動画生成の導線をここから開始します。"),
                HomeMode.Streaming => RM_Loc.T("配信 モードです。保存済みキャラを選ぶと配信画面が開き、マイクで話して動かせます。"),
                _ => RM_Loc.T("モードを選択してください。"),
            };
        }

        UnityEngine.Debug.Log($"[VTuberHome] mode={_currentMode}");
    }

    private void ApplyButtonTextStyleToCanvas()
    {
        // Includes inactive parents; when none is found, falls back to the first Canvas in the
        // scene.
        Canvas canvas = GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            canvas = FindFirstObjectByType<Canvas>();
        }

        if (canvas != null)
        {
            RM_UiTextAutoSize.ApplyButtonLabelsRecursively(canvas.gameObject);
        }
    }

    private void SetStatus(string message)
    {
        if (statusText != null)
        {
            statusText.text = message;
        }
    }

    /// <summary>
    /// Shows the cached balance and account state at once, then refreshes both in the background.
    /// </summary>
    private void InitializePointBalanceDisplay()
    {
        RM_PointWallet.BalanceUpdated += HandlePointBalanceUpdated;
        RM_CognitoAuthSession.OnAuthStateChanged -= UpdateAccountButton;
        RM_CognitoAuthSession.OnAuthStateChanged += UpdateAccountButton;
        UpdatePointBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
        UpdateAccountButton();
        RefreshPointWalletAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>
    /// Restores the session before updating the account button so the label reflects a saved login,
    /// then refreshes the wallet and support ID; returns quietly when no base URL is configured.
    /// </summary>
    private async UniTaskVoid RefreshPointWalletAsync(CancellationToken ct)
    {
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
            if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
            {
                return;
            }

            await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            UpdateAccountButton();
            await RM_PointWallet.RefreshAsync(apiConfig, ct);
            await RM_SupportId.EnsureAsync(apiConfig, ct);
        }
        catch (OperationCanceledException)
        {
            // シーン破棄等によるキャンセル
        }
    }

    /// <summary>
    /// Loads the settings on every call and returns null when none exist; despite the name, all
    /// cloud calls in this class use this config.
    /// </summary>
    private static RM_CloudStreamingApiConfig BuildPointWalletApiConfig()
    {
        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        return settings != null ? settings.BuildApiConfig() : null;
    }

    private void HandlePointBalanceUpdated(int balance)
    {
        UpdatePointBalanceText(balance);
    }

    /// <summary>
    /// A balance of zero or more is shown as a number with group separators, e.g. 12345 as 12,345
    /// in cultures using commas; a negative value shows a dash when signed in and the login prompt
    /// otherwise.
    /// </summary>
    private void UpdatePointBalanceText(int balance)
    {
        if (pointBalanceText != null)
        {
            pointBalanceText.text = balance >= 0
                ? RM_Loc.T("ポイント: {0:N0} pt", balance)
                : (RM_SignInGate.IsSignedIn ? RM_Loc.T("ポイント: —") : RM_Loc.T("ログインが必要"));
        }
    }

    /// <summary>
    /// Uses the user's label when there is one, else the 1-based position in the current snapshot,
    /// else the unnamed text. The third unnamed character in the snapshot becomes "キャラ 3".
    /// </summary>
    private string BuildCharacterTitle(RM_MeshySave.CreatedCharacter character)
    {
        string assigned = GetUserAssignedLabel(character);
        if (!string.IsNullOrEmpty(assigned))
        {
            return assigned;
        }
        int snapshotIndex = IndexInCharacterSnapshot(character);
        return snapshotIndex >= 0 ? RM_Loc.T("キャラ {0}", (snapshotIndex + 1).ToString(CultureInfo.InvariantCulture)) : RM_Loc.T("名前未設定");
    }

    /// <summary>
    /// 利用者が付けた表示名。機械生成のIDや保存ファイル名と同値なら未設定として扱う。
    /// </summary>
    private static string GetUserAssignedLabel(RM_MeshySave.CreatedCharacter character)
    {
        // The label is trimmed; empty, equal to the aituberId, equal to any asset file stem, or
        // machine-looking labels all count as unset and return empty.
        string label = character?.label?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return string.Empty;
        }

        if (string.Equals(label, character.aituberId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        foreach (string path in EnumerateCharacterAssetPaths(character))
        {
            if (string.Equals(label, ExtractFileStem(path), StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        return LooksLikeMachineGeneratedLabel(label) ? string.Empty : label;
    }

    /// <summary>
    /// Compared with case-insensitive StartsWith. "source" and "thumbnail" have no underscore, so
    /// any label that begins with those words also counts as machine-made.
    /// </summary>
    private static readonly string[] MachineLabelPrefixes =
    {
        "aituber_", "avatar_", "gen_", "ig_", "meshy_", "rigged_",
        "walking_", "idle_",
        "generated_", "source", "thumbnail", "character_", "task_",
    };

    /// <summary>
    /// Three rules: a known prefix, 12 or more characters that are all hex digits (e.g.
    /// "0123456789ab", and so also any 12-digit number), or eight ASCII digits followed by an
    /// underscore.
    /// </summary>
    private static bool LooksLikeMachineGeneratedLabel(string label)
    {
        foreach (string prefix in MachineLabelPrefixes)
        {
            if (label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (label.Length >= 12 && IsHexOnly(label))
        {
            return true;
        }

        // yyyyMMdd_HHmmssfff 形式のタイムスタンプ
        if (label.Length >= 9 && IsAsciiDigits(label, 0, 8) && label[8] == '_')
        {
            return true;
        }

        return false;
    }

    private static bool IsHexOnly(string value)
    {
        foreach (char c in value)
        {
            // Accepts 0-9, a-f and A-F.
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsAsciiDigits(string value, int start, int length)
    {
        for (int i = start; i < start + length; i++)
        {
            if (value[i] < '0' || value[i] > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Yields every path field, including null or empty ones; ExtractFileStem turns those into an
    /// empty stem, which never equals a non-empty trimmed label.
    /// </summary>
    private static IEnumerable<string> EnumerateCharacterAssetPaths(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            yield break;
        }

        yield return character.gen;
        yield return character.rigged;
        yield return character.merged;
        yield return character.sourceImagePath;
        yield return character.thumbnailPath;
        yield return character.rigFbxPath;
        yield return character.walkingFbxPath;
        yield return character.idleFbxPath;
    }

    /// <summary>
    /// Drops a query string, unescapes percent codes and returns the file name without extension;
    /// "dir/my%20name.glb?v=2" gives "my name". Empty input gives an empty stem.
    /// </summary>
    private static string ExtractFileStem(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return string.Empty;
        }

        string path = pathOrUrl;
        int queryStart = path.IndexOf('?');
        if (queryStart >= 0)
        {
            path = path.Substring(0, queryStart);
        }

        try
        {
            path = Uri.UnescapeDataString(path);
            return Path.GetFileNameWithoutExtension(path);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Matches by reference first, then by case-insensitive aituberId, so a refreshed copy of a
    /// listed character still gets its number; the first match wins and -1 means not found.
    /// </summary>
    private int IndexInCharacterSnapshot(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null || _characterSnapshot == null)
        {
            return -1;
        }

        for (int i = 0; i < _characterSnapshot.Count; i++)
        {
            RM_MeshySave.CreatedCharacter c = _characterSnapshot[i];
            if (ReferenceEquals(c, character))
            {
                return i;
            }

            if (c != null
                && !string.IsNullOrWhiteSpace(character.aituberId)
                && string.Equals(c.aituberId, character.aituberId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// First line is the model file name (or a no-file note), second line the formatted creation
    /// time when one exists.
    /// </summary>
    private static string BuildCharacterDetail(RM_MeshySave.CreatedCharacter character)
    {
        string resolved = ResolveCharacterPath(character);
        string fileName = string.IsNullOrWhiteSpace(resolved)
            ? RM_Loc.T("保存ファイルなし")
            : Path.GetFileName(resolved);
        string createdAt = FormatCreatedAt(character?.createdAtIso);
        return string.IsNullOrWhiteSpace(createdAt) ? fileName : fileName + "\n" + createdAt;
    }

    private static string BuildCharacterUnavailableLabel(bool hasBlockingGeneration, RM_MeshySave.CreatedCharacter character)
    {
        if (hasBlockingGeneration)
        {
            return RM_Loc.T("生成中あり");
        }

        return IsCharacterAvailable(character) ? string.Empty : RM_Loc.T("モデルファイルなし");
    }

    /// <summary>
    /// Model path priority: merged, then rigged, then gen; a null character or no paths gives an
    /// empty string.
    /// </summary>
    private static string ResolveCharacterPath(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.merged))
        {
            return character.merged;
        }

        if (!string.IsNullOrWhiteSpace(character?.rigged))
        {
            return character.rigged;
        }

        return character?.gen ?? string.Empty;
    }

    private static bool IsCharacterAvailable(RM_MeshySave.CreatedCharacter character)
    {
        string resolved = ResolveCharacterPath(character);
        // An http(s) URL counts as available because EnsureCharacterLocalFilesAsync downloads it
        // when the character is opened.
        return !string.IsNullOrWhiteSpace(resolved) && (File.Exists(resolved) || IsHttpUrl(resolved));
    }

    private static string FormatCreatedAt(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return string.Empty;
        }

        // Parsed with the current culture; text that does not parse is shown as it is.
        if (DateTimeOffset.TryParse(iso, out DateTimeOffset dt))
        {
            return dt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
        }

        return iso;
    }

    /// <summary>
    /// Looks up the thumbnail by its file signature. A changed file evicts and destroys the old
    /// entry and reports a miss; a hit returns true even for a failed decode, with a null sprite,
    /// so the caller does not retry.
    /// </summary>
    private bool TryGetCachedThumbnail(RM_MeshySave.CreatedCharacter character, out Sprite sprite)
    {
        sprite = null;
        if (!TryGetThumbnailFileSignature(character, out string path, out long fileLength, out long lastWriteTimeUtcTicks))
        {
            return false;
        }

        if (!_thumbnailCache.TryGetValue(path, out ThumbnailCacheEntry entry))
        {
            return false;
        }

        if (entry.fileLength != fileLength || entry.lastWriteTimeUtcTicks != lastWriteTimeUtcTicks)
        {
            RemoveThumbnailCacheEntry(path, entry);
            return false;
        }

        sprite = entry.sprite;
        return entry.decodeFailed || sprite != null;
    }

    /// <summary>
    /// Reads and decodes the thumbnail file into a cached sprite. Empty or missing bytes return
    /// null without caching, so they are tried again next time; a decode failure is cached as
    /// failed.
    /// </summary>
    private async UniTask<Sprite> LoadCharacterThumbnailAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (!TryGetThumbnailFileSignature(character, out string path, out long fileLength, out long lastWriteTimeUtcTicks))
        {
            return null;
        }

        if (TryGetCachedThumbnail(character, out Sprite cached))
        {
            return cached;
        }

        byte[] bytes = await RM_RuntimeImageIO.ReadFileBytesAsync(path, ct);
        ct.ThrowIfCancellationRequested();
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        Texture2D texture = RM_RuntimeImageIO.LoadTextureFromBytes(bytes);
        if (texture == null)
        {
            StoreThumbnailCacheEntry(path, fileLength, lastWriteTimeUtcTicks, null, null, decodeFailed: true);
            return null;
        }

        // The sprite covers the whole texture with a centered pivot at 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        StoreThumbnailCacheEntry(path, fileLength, lastWriteTimeUtcTicks, texture, sprite, decodeFailed: false);
        return sprite;
    }

    /// <summary>
    /// Prefers thumbnailPath and falls back to sourceImagePath. The path is normalized to FullName
    /// so different spellings of one file share a cache key; a missing file or any FileInfo
    /// exception reports no thumbnail.
    /// </summary>
    private static bool TryGetThumbnailFileSignature(RM_MeshySave.CreatedCharacter character, out string path, out long fileLength, out long lastWriteTimeUtcTicks)
    {
        path = !string.IsNullOrWhiteSpace(character?.thumbnailPath)
            ? character.thumbnailPath
            : character?.sourceImagePath;
        fileLength = 0;
        lastWriteTimeUtcTicks = 0;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                return false;
            }

            path = info.FullName;
            fileLength = info.Length;
            lastWriteTimeUtcTicks = info.LastWriteTimeUtc.Ticks;
            return true;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning($"[VTuberHome] Thumbnail metadata failed: path={path} error={e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Destroys the objects of any entry already stored under the path before replacing it, so
    /// textures are not left behind.
    /// </summary>
    private void StoreThumbnailCacheEntry(string path, long fileLength, long lastWriteTimeUtcTicks, Texture2D texture, Sprite sprite, bool decodeFailed)
    {
        if (_thumbnailCache.TryGetValue(path, out ThumbnailCacheEntry oldEntry))
        {
            DestroyThumbnailCacheEntry(oldEntry);
        }

        _thumbnailCache[path] = new ThumbnailCacheEntry
        {
            fileLength = fileLength,
            lastWriteTimeUtcTicks = lastWriteTimeUtcTicks,
            texture = texture,
            sprite = sprite,
            decodeFailed = decodeFailed,
        };
    }

    private void RemoveThumbnailCacheEntry(string path, ThumbnailCacheEntry entry)
    {
        _thumbnailCache.Remove(path);
        DestroyThumbnailCacheEntry(entry);
    }

    private void ReleaseThumbnailCache()
    {
        foreach (ThumbnailCacheEntry entry in _thumbnailCache.Values)
        {
            DestroyThumbnailCacheEntry(entry);
        }

        _thumbnailCache.Clear();
    }

    /// <summary>
    /// Destroys the sprite before the texture it was made from; null fields are skipped.
    /// </summary>
    private void DestroyThumbnailCacheEntry(ThumbnailCacheEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        if (entry.sprite != null)
        {
            UnityEngine.Object.Destroy(entry.sprite);
        }

        if (entry.texture != null)
        {
            UnityEngine.Object.Destroy(entry.texture);
        }
    }

    /// <summary>
    /// Cancels, disposes and forgets the source; later calls return at once until a new list
    /// creates another one.
    /// </summary>
    private void CancelThumbnailLoading()
    {
        if (_thumbnailLoadCts == null)
        {
            return;
        }

        _thumbnailLoadCts.Cancel();
        _thumbnailLoadCts.Dispose();
        _thumbnailLoadCts = null;
    }

    /// <summary>
    /// Only the two mode buttons are toggled; account, shop and other buttons stay as they are.
    /// </summary>
    private void SetHomeButtonsInteractable(bool interactable)
    {
        if (modelSetupButton != null)
        {
            modelSetupButton.interactable = interactable;
        }

        if (streamingButton != null)
        {
            streamingButton.interactable = interactable;
        }
    }

    private static bool IsHttpUrl(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts from the local list; when the app API is usable and the cloud returns characters, the
    /// service's merge result replaces it. Failures other than cancellation keep the local list.
    /// The result drops nulls and is sorted newest first, with unparseable dates last.
    /// </summary>
    private async UniTask<List<RM_MeshySave.CreatedCharacter>> MergeCloudCharactersForListAsync(List<RM_MeshySave.CreatedCharacter> localCharacters, CancellationToken ct)
    {
        List<RM_MeshySave.CreatedCharacter> merged = localCharacters ?? new List<RM_MeshySave.CreatedCharacter>();
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
            if (apiConfig != null)
            {
                // Restores the session before CanUseAppApi is checked.
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }
            if (RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
            {
                List<RM_MeshySave.CreatedCharacter> cloud = await RM_CloudAituberCharacterService.ListCreatedCharactersAsync(apiConfig, ct);
                if (cloud != null && cloud.Count > 0)
                {
                    merged = RM_CloudAituberCharacterService.MergeWithLocalCreatedCharacters(cloud);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] クラウドの保存済みキャラ取得に失敗しました: {e.Message}");
        }

        return merged.Where(x => x != null)
            .OrderByDescending(x => ParseCreatedAtForSort(x.createdAtIso))
            .ToList();
    }

    /// <summary>
    /// Parses round-trip and converts to UTC so values with different offsets compare correctly;
    /// 09:00 at +09:00 sorts equal to 00:00 Z on the same day. Empty or unparseable values give
    /// DateTime.MinValue.
    /// </summary>
    private static DateTime ParseCreatedAtForSort(string createdAtIso)
    {
        if (!string.IsNullOrWhiteSpace(createdAtIso)
            && DateTime.TryParse(createdAtIso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
        {
            return dt.ToUniversalTime();
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// Only http(s) thumbnails are downloaded, into meshy/thumbnails with the stem cloud_ plus a
    /// cleaned ID. On success thumbnailPath is rewritten to the local file; on failure it stays a
    /// URL, the signature lookup fails and the placeholder remains.
    /// </summary>
    private async UniTask EnsureCloudThumbnailCachedAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        string thumb = character?.thumbnailPath;
        if (string.IsNullOrWhiteSpace(thumb) || !IsHttpUrl(thumb))
        {
            return;
        }
        try
        {
            string dir = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "thumbnails"));
            string stem = $"cloud_{BuildCloudThumbnailStem(character)}";
            string saved = await RM_RuntimeImageIO.DownloadImageFileAsync(thumb, dir, stem, ct);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                character.thumbnailPath = saved;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] クラウドのサムネイル取得に失敗しました: {e.Message}");
        }
    }

    /// <summary>
    /// Uses the aituberId or else the local key, and replaces every character that is not a letter
    /// or digit with an underscore: "ab-cd/1" becomes "ab_cd_1"; with no token the stem is
    /// "unknown".
    /// </summary>
    private static string BuildCloudThumbnailStem(RM_MeshySave.CreatedCharacter character)
    {
        string token = !string.IsNullOrWhiteSpace(character?.aituberId)
            ? character.aituberId
            : RM_MeshySave.BuildCreatedCharacterKey(character);
        if (string.IsNullOrWhiteSpace(token))
        {
            return "unknown";
        }
        return new string(token.Trim().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
    }
    /// <summary>
    /// True when there is no local model file behind the resolved path: it is empty, a URL or a
    /// missing file.
    /// </summary>
    private static bool IsCloudOnlyCharacter(RM_MeshySave.CreatedCharacter character)
    {
        string resolved = ResolveCharacterPath(character);
        return string.IsNullOrWhiteSpace(resolved) || IsHttpUrl(resolved) || !File.Exists(resolved);
    }


    /// <summary>
    /// サポート問い合わせで疎通確認に使うモデルID。
    /// clientId ではなく aituberId（サーバー側のキャラ識別子）をコピーする。
    /// </summary>
    private static string BuildCharacterModelId(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(character.aituberId))
        {
            return character.aituberId.Trim();
        }

        // A bundled preset without its own aituberId gets this fixed ID.
        if (character.isBundledPreset)
        {
            return "aituber_gen_20260805043514813_ox64o19v";
        }

        // Otherwise the local list key is used, so the copy button still has something to copy.
        return RM_MeshySave.BuildCreatedCharacterKey(character);
    }

    private void CopyCharacterModelId(RM_MeshySave.CreatedCharacter character)
    {
        string modelId = BuildCharacterModelId(character);
        if (string.IsNullOrWhiteSpace(modelId))
        {
            SetStatus(RM_Loc.T("コピーできるモデルIDがありません。"));
            return;
        }

        // Writes to the system clipboard.
        GUIUtility.systemCopyBuffer = modelId;
        SetStatus(RM_Loc.T("モデルIDをコピーしました: {0}", modelId));
    }

    /// <summary>
    /// 保存済みキャラを OS 標準のフォルダ選択ダイアログで選んだ先へ書き出す。
    /// 前回選んだフォルダは記憶して初期位置にする。
    /// </summary>
    private void ExportCharacter(RM_MeshySave.CreatedCharacter character)
    {
        // Ignored while an export is already running.
        if (_exportBusy)
        {
            return;
        }

        // Characters the VRM exporter supports first ask for an author name; others export
        // directly with a null author, which means no VRM file is produced.
        if (RM_VrmExporter.Supports(character))
        {
            ShowVrmAuthorPopup(character);
            return;
        }

        ExportCharacterWithAuthorAsync(character, null).Forget();
    }

    /// <summary>
    /// The popup is built once under the parent canvas and reused; each show resets the target and
    /// the error text and prefills the last saved author name.
    /// </summary>
    private void ShowVrmAuthorPopup(RM_MeshySave.CreatedCharacter character)
    {
        if (_vrmAuthorPopup == null)
        {
            Canvas canvas = GetComponentInParent<Canvas>(true);
            if (canvas == null)
            {
                SetStatus(RM_Loc.T("入力画面を開けませんでした。"));
                return;
            }

            _vrmAuthorPopup = new GameObject("VrmAuthorPopup", typeof(RectTransform), typeof(Image));
            _vrmAuthorPopup.transform.SetParent(canvas.transform, false);
            RectTransform overlayRt = (RectTransform)_vrmAuthorPopup.transform;
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;
            // The full-screen translucent image sits over the UI behind it, so clicks do not reach
            // it while the popup is open.
            _vrmAuthorPopup.GetComponent<Image>().color = new Color32(8, 11, 12, 168);

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(overlayRt, false);
            RectTransform panelRt = (RectTransform)panel.transform;
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = new Vector2(600f, 410f);
            panel.GetComponent<Image>().color = new Color32(247, 250, 249, 255);

            VerticalLayoutGroup vlg = panel.GetComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(24, 24, 20, 20);
            vlg.spacing = 12f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;

            TMP_Text title = CreateRenamePopupText("Title", panel.transform, RM_Loc.T("VRM 1.0の公開用作者名"), 20f, Color.black, FontStyles.Bold, 30f);
            CreateRenamePopupText("Note", panel.transform, RM_Loc.T("model.vrm は VRM 1.0形式で出力されます（VRM 0.x 専用ソフトで使う場合は Blender や UniVRM 等での変換が必要です）。\nファイルに記録される公開活動名を入力してください。商用利用・改変・再配布可、クレジット不要として出力します。"), 13.5f, Color.gray, FontStyles.Normal, 102f);
            _vrmAuthorInput = CreateRenamePopupInput(panel.transform);
            // Raised from the input's 40-character default to 80; rich text is turned off so typed
            // tags show as plain text.
            _vrmAuthorInput.characterLimit = 80;
            _vrmAuthorInput.textComponent.richText = false;
            RM_TmpInputPasteHelper.AttachHeaderPasteButton(_vrmAuthorInput, title.rectTransform);
            _vrmAuthorError = CreateRenamePopupText("Validation", panel.transform, string.Empty, 13f, new Color32(160, 40, 40, 255), FontStyles.Normal, 20f);

            // A blank author shows a validation message and keeps the popup open. Otherwise the
            // target is captured before it is cleared, the author is saved as the next default,
            // and the export starts.
            CreateRenamePopupButton("Export", RM_Loc.T("出力する"), panel.transform, new Color32(37, 113, 101, 255), Color.white, () =>
            {
                string author = _vrmAuthorInput.text.Trim();
                if (string.IsNullOrWhiteSpace(author))
                {
                    _vrmAuthorError.text = RM_Loc.T("公開用の作者名を入力してください。");
                    return;
                }

                RM_MeshySave.CreatedCharacter target = _vrmExportTarget;
                _vrmAuthorPopup.SetActive(false);
                _vrmExportTarget = null;
                PlayerPrefs.SetString(VrmAuthorPrefsKey, author);
                PlayerPrefs.Save();
                ExportCharacterWithAuthorAsync(target, author).Forget();
            });
            CreateRenamePopupButton("Cancel", RM_Loc.T("キャンセル"), panel.transform, new Color32(238, 243, 241, 255), Color.black, () =>
            {
                _vrmAuthorPopup.SetActive(false);
                _vrmExportTarget = null;
            });
        }

        // Set on every show, after the popup exists, so the Export button uses the character from
        // the latest request.
        _vrmExportTarget = character;
        _vrmAuthorError.text = string.Empty;
        _vrmAuthorInput.SetTextWithoutNotify(PlayerPrefs.GetString(VrmAuthorPrefsKey, string.Empty));
        _vrmAuthorPopup.SetActive(true);
        _vrmAuthorPopup.transform.SetAsLastSibling();
        _vrmAuthorInput.Select();
    }

    /// <summary>
    /// Checks that the character can be exported, asks for a folder (starting at the last one or
    /// the desktop), and writes the files, adding VRM bytes when an author is given. A cancelled
    /// dialog returns quietly; success or failure is reported in the status and a popup.
    /// </summary>
    private async UniTask ExportCharacterWithAuthorAsync(RM_MeshySave.CreatedCharacter character, string author)
    {
        if (character == null)
        {
            return;
        }

        RM_CharacterExporter.Result check = RM_CharacterExporter.CheckExportable(character);
        if (!check.Success)
        {
            SetStatus(check.Message);
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("書き出せませんでした"),
                check.Message,
                RM_Loc.T("保存済みキャラ"));
            return;
        }

        string initial = PlayerPrefs.GetString(LastExportDirectoryPrefsKey, string.Empty);
        if (string.IsNullOrWhiteSpace(initial) || !Directory.Exists(initial))
        {
            // A missing or deleted remembered folder falls back to the desktop.
            initial = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        string destination = RM_RuntimeUiSupport.OpenFolderPanel(
            RM_Loc.T("書き出し先のフォルダを選んでください"),
            initial);
        if (string.IsNullOrWhiteSpace(destination))
        {
            return;
        }

        // The folder is remembered as soon as it is chosen, even if the export then fails.
        PlayerPrefs.SetString(LastExportDirectoryPrefsKey, destination);
        PlayerPrefs.Save();

        if (_exportBusy)
        {
            return;
        }
        // The busy flag is set only after a folder is chosen and cleared in finally.
        _exportBusy = true;

        // A GUID in N format gives a unique temp file name, so parallel runs would not share a
        // file; it is deleted in finally whether or not the export worked.
        string temporaryVrm = Path.Combine(Path.GetTempPath(), "vocm_" + Guid.NewGuid().ToString("N") + ".vrm");
        RM_CharacterExporter.Result result;
        try
        {
            byte[] vrmBytes = null;
            if (author != null)
            {
                // Progress messages from the exporter go straight to the status text.
                await RM_VrmExporter.ExportAsync(character, temporaryVrm, author, message => SetStatus(message), this.GetCancellationTokenOnDestroy());
                vrmBytes = File.ReadAllBytes(temporaryVrm);
            }

            result = RM_CharacterExporter.Export(character, destination, vrmBytes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns without any message; finally still clears the busy flag and
            // deletes the temp file.
            return;
        }
        catch (Exception e)
        {
            // Any other exception becomes a failed result so the user sees the error in the same
            // popup as other failures.
            result = new RM_CharacterExporter.Result(false, null, 0, RM_Loc.T("VRM出力に失敗しました: {0}", e.Message));
            Debug.LogError("[VrmExport] " + e.Message);
        }
        finally
        {
            _exportBusy = false;
            if (File.Exists(temporaryVrm))
            {
                File.Delete(temporaryVrm);
            }
        }

        SetStatus(result.Message);
        if (result.Success)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("書き出しました"),
                RM_Loc.T("{0} 個のファイルを書き出しました。\n\n保存先:\n{1}", result.FileCount, result.Directory),
                RM_Loc.T("保存済みキャラ"));
        }
        else
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("書き出しに失敗しました"),
                result.Message,
                RM_Loc.T("保存済みキャラ"));
        }
    }

    /// <summary>
    /// Prefills only a real user label, so characters with machine-made labels start with an empty
    /// box; returns when the popup could not be built.
    /// </summary>
    private void OpenRenameCharacterPopup(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return;
        }

        BuildRenamePopupIfNeeded();
        if (_renamePopup == null || _renameInput == null)
        {
            return;
        }

        _renameTarget = character;
        _renameInput.SetTextWithoutNotify(GetUserAssignedLabel(character));
        _renamePopup.SetActive(true);
        _renamePopup.transform.SetAsLastSibling();
        _renameInput.Select();
        _renameInput.ActivateInputField();
    }

    private void CloseRenameCharacterPopup()
    {
        if (_renamePopup != null)
        {
            _renamePopup.SetActive(false);
        }

        _renameTarget = null;
    }

    /// <summary>
    /// Needs a target and non-blank text. Saves the trimmed name locally, sets it on the object
    /// already in the list, closes the popup, syncs to the cloud in the background, and reopens the
    /// list to show the new name.
    /// </summary>
    private void CommitRenameCharacter()
    {
        RM_MeshySave.CreatedCharacter character = _renameTarget;
        string value = _renameInput != null ? _renameInput.text : string.Empty;
        if (character == null || string.IsNullOrWhiteSpace(value))
        {
            SetStatus(RM_Loc.T("名前を入力してください。"));
            return;
        }

        string trimmed = value.Trim();
        RM_MeshySave.UpdateCreatedCharacterLabel(character, trimmed);
        character.label = trimmed;
        CloseRenameCharacterPopup();
        SetStatus(RM_Loc.T("名前を「{0}」に変更しました。", trimmed));

        RenameCharacterOnCloudAsync(character, trimmed).Forget();

        _characterListReopen?.Invoke();
    }

    /// <summary>
    /// Skipped when the app API is unusable; a cloud failure only changes the status, because the
    /// local rename has already been saved.
    /// </summary>
    private async UniTaskVoid RenameCharacterOnCloudAsync(RM_MeshySave.CreatedCharacter character, string label)
    {
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
            if (!RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
            {
                return;
            }
            await RM_CloudAituberCharacterService.RenameAituberAsync(apiConfig, character, label, this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            // 画面遷移によるキャンセル。ローカル側の名前変更は済んでいる。
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] 名前のクラウド同期に失敗しました: {e.Message}");
            SetStatus(RM_Loc.T("名前は変更しましたが、クラウドへの反映に失敗しました。"));
        }
    }

    /// <summary>
    /// First of two confirmations; cancelling passes a null action, so nothing happens.
    /// </summary>
    private void ConfirmDeleteCharacter(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return;
        }

        string title = BuildCharacterTitle(character);
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("「{0}」を削除しますか？", title),
            RM_Loc.T("保存済みキャラの一覧から消えます。"),
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("削除する"),
            () => ConfirmDeleteCharacterFinal(character),
            RM_Loc.T("キャンセル"),
            null);
    }

    /// <summary>
    /// Second confirmation, showing the title and model ID (a dash when empty) before the delete
    /// runs.
    /// </summary>
    private void ConfirmDeleteCharacterFinal(RM_MeshySave.CreatedCharacter character)
    {
        string title = BuildCharacterTitle(character);
        string modelId = BuildCharacterModelId(character);
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("本当に削除しますか？"),
            RM_Loc.T("モデル名: {0}\nモデルID: {1}\n\nこのキャラで作った表情・背景・生成動画も、アプリ上から使えなくなります。\n生成に使ったポイントは戻りません。",
                title, string.IsNullOrWhiteSpace(modelId) ? "-" : modelId),
            RM_Loc.T("保存済みキャラ"),
            RM_Loc.T("完全に削除する"),
            () => DeleteCharacterAsync(character).Forget(),
            RM_Loc.T("やめる"),
            null);
    }

    /// <summary>
    /// The title is taken before the delete so the message still names the character. The local
    /// entry is removed first, then the cloud character is marked hidden; the status reflects which
    /// of the two worked, and the list is reopened in every case.
    /// </summary>
    private async UniTaskVoid DeleteCharacterAsync(RM_MeshySave.CreatedCharacter character)
    {
        string title = BuildCharacterTitle(character);
        bool removedLocally = RM_MeshySave.DeleteCreatedCharacter(character);
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildPointWalletApiConfig();
            if (RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
            {
                await RM_CloudAituberCharacterService.SetAituberHiddenAsync(apiConfig, character, true, this.GetCancellationTokenOnDestroy());
            }
            SetStatus(RM_Loc.T("「{0}」を削除しました。", title));
        }
        catch (OperationCanceledException)
        {
            // 画面遷移によるキャンセル。ローカル側の削除は済んでいる。
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[VTuberHome] キャラ削除のクラウド反映に失敗しました: {e.Message}");
            SetStatus(removedLocally
                ? RM_Loc.T("「{0}」をこのPCから削除しました。クラウドへの反映には失敗しました。", title)
                : RM_Loc.T("「{0}」を削除できませんでした。", title));
        }

        _characterListReopen?.Invoke();
    }

    /// <summary>
    /// Builds the rename popup once under the parent canvas. The overlay is a Button that closes
    /// the popup when clicked outside the panel; without a canvas it logs and returns, leaving the
    /// popup null.
    /// </summary>
    private void BuildRenamePopupIfNeeded()
    {
        if (_renamePopup != null)
        {
            return;
        }

        Canvas canvas = GetComponentInParent<Canvas>(true);
        if (canvas == null)
        {
            Debug.LogWarning("[VTuberHome] Canvas が見つからないため、名前変更ポップアップを作れません。");
            return;
        }

        GameObject overlay = new GameObject("RenameCharacterPopup", typeof(RectTransform), typeof(Image), typeof(Button));
        overlay.transform.SetParent(canvas.transform, false);
        RectTransform overlayRt = (RectTransform)overlay.transform;
        overlayRt.anchorMin = Vector2.zero;
        overlayRt.anchorMax = Vector2.one;
        overlayRt.offsetMin = Vector2.zero;
        overlayRt.offsetMax = Vector2.zero;
        overlay.GetComponent<Image>().color = new Color32(8, 11, 12, 168);
        overlay.GetComponent<Button>().onClick.AddListener(CloseRenameCharacterPopup);

        GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        panel.transform.SetParent(overlay.transform, false);
        RectTransform panelRt = (RectTransform)panel.transform;
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = new Vector2(560f, 260f);
        panelRt.anchoredPosition = Vector2.zero;
        panel.GetComponent<Image>().color = new Color32(247, 250, 249, 255);

        // A Button with no transition or navigation handles clicks on the panel, so they do not
        // pass up to the overlay and close the popup.
        Button panelBlocker = panel.AddComponent<Button>();
        panelBlocker.transition = Selectable.Transition.None;
        panelBlocker.navigation = new Navigation { mode = Navigation.Mode.None };

        VerticalLayoutGroup vlg = panel.GetComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(24, 24, 20, 20);
        vlg.spacing = 12f;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;

        TMP_Text title = CreateRenamePopupText("Title", panel.transform, RM_Loc.T("名前をつける"), 20f, new Color32(33, 36, 41, 255), FontStyles.Bold, 30f);
        CreateRenamePopupText("Note", panel.transform, RM_Loc.T("一覧に表示される名前です。クラウドにも保存されます。"), 13f, new Color32(110, 118, 126, 255), FontStyles.Normal, 22f);
        _renameInput = CreateRenamePopupInput(panel.transform);
        RM_TmpInputPasteHelper.AttachHeaderPasteButton(_renameInput, title.rectTransform);

        GameObject buttons = new GameObject("Buttons", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        buttons.transform.SetParent(panel.transform, false);
        buttons.GetComponent<LayoutElement>().preferredHeight = 44f;
        HorizontalLayoutGroup buttonsHlg = buttons.GetComponent<HorizontalLayoutGroup>();
        buttonsHlg.spacing = 10f;
        buttonsHlg.childControlWidth = true;
        buttonsHlg.childControlHeight = true;
        buttonsHlg.childForceExpandWidth = true;
        buttonsHlg.childForceExpandHeight = false;

        CreateRenamePopupButton("SaveButton", RM_Loc.T("保存"), buttons.transform, new Color32(37, 113, 101, 255), Color.white, CommitRenameCharacter);
        CreateRenamePopupButton("CancelButton", RM_Loc.T("キャンセル"), buttons.transform, new Color32(238, 243, 241, 255), new Color32(37, 113, 101, 255), CloseRenameCharacterPopup);

        // Starts hidden; OpenRenameCharacterPopup shows it and brings it to the front.
        overlay.SetActive(false);
        _renamePopup = overlay;
    }

    /// <summary>
    /// Returns the cached font, else the first font found on the serialized labels, else the
    /// Resources asset, else the TMP default; the result is cached even when it is the fallback.
    /// </summary>
    private TMP_FontAsset ResolveRuntimeFont()
    {
        if (_cachedRuntimeFont != null)
        {
            return _cachedRuntimeFont;
        }

        TMP_Text[] candidates =
        {
            statusText,
            modelSetupButtonLabel,
            streamingButtonLabel,
            accountButtonLabel,
            pointBalanceText,
        };
        foreach (TMP_Text candidate in candidates)
        {
            if (candidate != null && candidate.font != null)
            {
                _cachedRuntimeFont = candidate.font;
                return _cachedRuntimeFont;
            }
        }

        _cachedRuntimeFont = Resources.Load<TMP_FontAsset>(RuntimeUiFontResourcePath);
        if (_cachedRuntimeFont == null)
        {
            UnityEngine.Debug.LogWarning("[VTuberHome] 日本語フォントを解決できませんでした。TMP 既定フォントへ落とします: " + RuntimeUiFontResourcePath);
            _cachedRuntimeFont = TMP_Settings.defaultFontAsset;
        }
        return _cachedRuntimeFont;
    }

    private TMP_Text CreateRenamePopupText(string name, Transform parent, string value, float size, Color color, FontStyles style, float preferredHeight)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TMP_Text text = go.GetComponent<TextMeshProUGUI>();
        // 日本語はTMP標準フォントでは豆腐（口）になるため、アプリ標準のアセットを明示する。
        TMP_FontAsset font = ResolveRuntimeFont();
        if (font != null)
        {
            text.font = font;
        }
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.textWrappingMode = TextWrappingModes.Normal;
        go.GetComponent<LayoutElement>().preferredHeight = preferredHeight;
        return text;
    }

    /// <summary>
    /// Builds a single-line input with a clipping viewport (RectMask2D), a placeholder and a
    /// 40-character limit. The paste helper reports an empty clipboard or a cut paste through the
    /// status text.
    /// </summary>
    private TMP_InputField CreateRenamePopupInput(Transform parent)
    {
        GameObject go = new GameObject("RenameInput", typeof(RectTransform), typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 48f;
        go.GetComponent<Image>().color = new Color32(248, 250, 250, 255);

        GameObject textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
        textArea.transform.SetParent(go.transform, false);
        RectTransform areaRt = textArea.GetComponent<RectTransform>();
        areaRt.anchorMin = Vector2.zero;
        areaRt.anchorMax = Vector2.one;
        areaRt.offsetMin = new Vector2(12f, 6f);
        areaRt.offsetMax = new Vector2(-12f, -6f);

        TMP_Text placeholder = CreateRenamePopupText("Placeholder", textArea.transform, RM_Loc.T("例: エリィ"), 15f, new Color32(150, 158, 165, 255), FontStyles.Normal, 30f);
        StretchRenamePopupText(placeholder);
        TMP_Text input = CreateRenamePopupText("Text", textArea.transform, string.Empty, 15f, new Color32(33, 36, 41, 255), FontStyles.Normal, 30f);
        StretchRenamePopupText(input);

        TMP_InputField field = go.GetComponent<TMP_InputField>();
        field.textViewport = areaRt;
        field.textComponent = input;
        field.placeholder = placeholder;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.characterLimit = 40;
        RM_TmpInputPasteHelper.Attach(field, outcome =>
        {
            if (outcome.Status == RM_TmpInputPasteHelper.PasteStatus.EmptyClipboard)
            {
                SetStatus(RM_Loc.T("クリップボードにテキストがありません。"));
            }
            else if (outcome.Status == RM_TmpInputPasteHelper.PasteStatus.Truncated)
            {
                SetStatus(RM_Loc.T("文字数上限（{0}文字）のため末尾を省略して貼り付けました。", outcome.CharacterLimit));
            }
        });
        return field;
    }

    /// <summary>
    /// Fills the parent and sets ignoreLayout so the parent's layout group does not resize the
    /// text.
    /// </summary>
    private static void StretchRenamePopupText(TMP_Text text)
    {
        RectTransform rt = text.rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        LayoutElement extra = text.GetComponent<LayoutElement>();
        if (extra != null)
        {
            extra.ignoreLayout = true;
        }
    }

    /// <summary>
    /// Builds a 44-high button with a centered label; the label ignores raycasts so the Image
    /// receives clicks, and a null onClick does nothing.
    /// </summary>
    private void CreateRenamePopupButton(string name, string label, Transform parent, Color background, Color textColor, Action onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 44f;
        Image bg = go.GetComponent<Image>();
        bg.color = background;
        TMP_Text text = CreateRenamePopupText("Label", go.transform, label, 15f, textColor, FontStyles.Bold, 44f);
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        StretchRenamePopupText(text);

        Button button = go.GetComponent<Button>();
        button.targetGraphic = bg;
        button.onClick.AddListener(() => onClick?.Invoke());
        RM_UiTextAutoSize.ApplyButtonLabels(button);
    }
}
