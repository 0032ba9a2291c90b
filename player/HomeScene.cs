// The home scene as the Unity editor would have saved it: the canvas with the two mode cards, the header
// (status, point balance, account, shop, options, notices, language, contact), the modal window and the panels,
// the "Share" scene's Co_SceneManager, the controller's serialized fields, and each button's persistent
// onClick listener joined to the controller's public method of the same purpose.
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class HomeScene
{
    /// <summary>Builds the scene (call on the main thread); the controller's Start runs on the next frame.</summary>
    public static RM_VtuberHomeController Build()
    {
        // The Co_SceneManager already exists when the controller is activated further down.
        new GameObject("SceneManager").AddComponent<Co_SceneManager>();
        // The EventSystem created here is what EventSystem.current returns for the drag command's
        // pointer events.
        new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));

        // A canvas with no parent canvas is a root canvas, so Describe walks the whole home UI
        // from here.
        var canvasGo = new GameObject("HomeCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        Transform canvas = canvasGo.transform;

        // The controller's object is created inactive, so that its OnEnable runs after the fields are set, as a scene load does.
        var controllerGo = new GameObject("HomeController", typeof(RectTransform));
        // The object is made inactive before AddComponent, so the controller's Awake, as well as
        // its OnEnable, is held back until SetActive(true).
        controllerGo.SetActive(false);
        controllerGo.transform.SetParent(canvas, false);
        var home = controllerGo.AddComponent<RM_VtuberHomeController>();

        Transform header = Group("Header", canvas);
        Text("AppTitle", header, "AITuber スタジオ", localize: true);
        TMP_Text status = Text("StatusText", header, "");
        TMP_Text balance = Text("PointBalanceText", header, "");
        // Only the account label is kept and given no RM_LocalizedText, and it is handed to the
        // controller as accountButtonLabel.
        Button account = ButtonWithLabel("AccountButton", header, "ログイン", out TMP_Text accountLabel);
        Button shop = ButtonWithLabel("ShopButton", header, "ポイント購入", out _, localize: true);
        Button options = ButtonWithLabel("OptionsButton", header, "オプション", out _, localize: true);
        Button notice = ButtonWithLabel("NoticeButton", header, "お知らせ", out _, localize: true);
        // The badge is added after the button's Label, so the first TMP_Text under the button is
        // still its label when the badge is active, and that first text is the one LabelOf and
        // Describe read.
        GameObject badge = Text("NoticeBadge", notice.transform, "NEW").gameObject;
        badge.SetActive(false);
        Button language = ButtonWithLabel("LanguageButton", header, "言語", out _, localize: true);
        Button contact = ButtonWithLabel("ContactButton", header, "お問い合わせ", out _, localize: true);

        Transform cards = Group("ModeCards", canvas);
        // Both cards' buttons are named PrimaryButton and labelled このモードへ, so clicking by that
        // label or name picks the newest match, the streaming one; a path such as
        // ModelSetupCard/Card/PrimaryButton picks the model setup one.
        Card(cards, "ModelSetupCard", "モデル生成/設定", "画像から3Dキャラを作り、表情・配信設定・動画まで準備します。", "ModelPreviewPanel",
            out Image modelCard, out Button modelButton, out TMP_Text modelLabel);
        Card(cards, "StreamingCard", "配信", "保存済みキャラを選んで配信画面を開きます。", "StreamingPreviewPanel",
            out Image streamingCard, out Button streamingButton, out TMP_Text streamingLabel);

        // Each panel is an empty RectTransform object that carries only its component, placed
        // after the cards in the canvas's child order.
        var modal = Host<RM_AituberModalWindow>("ModalWindow", canvas);
        var optionsPanel = Host<RM_HomeOptionsPanel>("OptionsPanelHost", canvas);
        var noticePanel = Host<RM_HomeNoticePanel>("NoticePanelHost", canvas);
        var languagePanel = Host<RM_LanguagePanel>("LanguagePanelHost", canvas);
        var shopController = Host<RM_SteamShopController>("ShopHost", canvas);

        // A field name not found on the controller makes GetField return null and SetValue throw,
        // and the value's type must fit the field's type.
        Set(home, "modelSetupButton", modelButton);
        Set(home, "streamingButton", streamingButton);
        Set(home, "modelSetupCardBackground", modelCard);
        Set(home, "streamingCardBackground", streamingCard);
        Set(home, "modelSetupButtonLabel", modelLabel);
        Set(home, "streamingButtonLabel", streamingLabel);
        Set(home, "statusText", status);
        Set(home, "modalWindow", modal);
        // Each icon is a fresh 8×8 sprite named after its use.
        Set(home, "newModelIcon", Icon("NewModelIcon"));
        Set(home, "savedModelIcon", Icon("SavedModelIcon"));
        Set(home, "characterIcon", Icon("CharacterIcon"));
        Set(home, "pointBalanceText", balance);
        Set(home, "shopController", shopController);
        Set(home, "accountButton", account);
        Set(home, "accountButtonLabel", accountLabel);
        Set(home, "optionsButton", options);
        Set(home, "optionsPanel", optionsPanel);
        Set(home, "noticeButton", notice);
        Set(home, "noticeBadge", badge);
        Set(home, "noticePanel", noticePanel);
        Set(home, "languageButton", language);
        Set(home, "languagePanel", languagePanel);
        Set(home, "contactButton", contact);

        // nameof ties each listener to a real method name at compile time; the method must take no
        // arguments and return void, or CreateDelegate throws.
        Wire(modelButton, home, nameof(RM_VtuberHomeController.ShowModelSetupEntryWindow));
        Wire(streamingButton, home, nameof(RM_VtuberHomeController.ShowStreamingCharactersWindow));
        Wire(account, home, nameof(RM_VtuberHomeController.ToggleAccountSignIn));
        Wire(shop, home, nameof(RM_VtuberHomeController.OpenShop));
        Wire(options, home, nameof(RM_VtuberHomeController.ShowOptionsPanel));
        Wire(notice, home, nameof(RM_VtuberHomeController.ShowNoticePanel));
        Wire(language, home, nameof(RM_VtuberHomeController.OpenLanguagePanel));
        Wire(contact, home, nameof(RM_VtuberHomeController.OpenContactForm));

        // Activation runs Awake and OnEnable now, after every field and listener is set, and Start
        // follows on the next frame.
        controllerGo.SetActive(true);
        return home;
    }

    /// <summary>
    /// With these flags, GetField finds fields declared on the controller's own type and public
    /// inherited ones, but not private fields of a base class.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    // A persistent listener: the method is found by name on the target, as the scene stores it.
    static void Wire(Button button, MonoBehaviour target, string method) =>
        button.onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), target, method));

    /// <summary>
    /// The RectTransform is created with the object, so the component added after it sits in UI
    /// layout space.
    /// </summary>
    static T Host<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Children of a group are laid out in a row in their order of creation.
    /// </summary>
    static Transform Group(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    /// <summary>
    /// The text is set before RM_LocalizedText is added, so that component is added to a label that
    /// already has its text.
    /// </summary>
    static TMP_Text Text(string name, Transform parent, string text, bool localize = false)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var label = go.GetComponent<TextMeshProUGUI>();
        label.text = text;
        if (localize) go.AddComponent<RM_LocalizedText>();
        return label;
    }

    static Button ButtonWithLabel(string name, Transform parent, string text, out TMP_Text label, bool localize = false)
    {
        // The button's own Image is its target graphic, so it has a graphic for its state
        // transitions.
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
        // The label is the button's first child, so it is the first TMP_Text that
        // GetComponentsInChildren finds under it.
        label = Text("Label", go.transform, text, localize);
        return go.GetComponent<Button>();
    }

    // CardRow/<name>/Card(Image, layout)/{TopAccent, Title, Subtitle, CardArtPanel, preview panel, PrimaryButton/Label}
    static void Card(Transform row, string name, string title, string subtitle, string previewName, out Image background, out Button primary, out TMP_Text primaryLabel)
    {
        var outer = new GameObject(name, typeof(RectTransform));
        outer.transform.SetParent(row, false);
        // The Image here is the card background that the controller receives; the outer object
        // only names the card.
        var card = new GameObject("Card", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        card.transform.SetParent(outer.transform, false);
        background = card.GetComponent<Image>();
        new GameObject("TopAccent", typeof(RectTransform), typeof(Image)).transform.SetParent(card.transform, false);
        Text("Title", card.transform, title, localize: true);
        Text("Subtitle", card.transform, subtitle, localize: true);
        // The art panel and the preview panel are plain Images in the card's vertical layout,
        // between the subtitle and the button.
        foreach (string part in new[] { "CardArtPanel", previewName })
            new GameObject(part, typeof(RectTransform), typeof(Image)).transform.SetParent(card.transform, false);
        primary = ButtonWithLabel("PrimaryButton", card.transform, "このモードへ", out primaryLabel);
    }

    static Sprite Icon(string name)
    {
        // The sprite covers the whole 8×8 texture, with its pivot in the centre and 100 pixels per
        // unit.
        var texture = new Texture2D(8, 8) { name = name };
        var sprite = Sprite.Create(texture, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }
}
