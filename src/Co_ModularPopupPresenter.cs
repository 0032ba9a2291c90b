/*
 * Shows popups on one persistent overlay canvas that is created on first use, with a scaler and a
 * GraphicRaycaster so its buttons receive clicks. Each ShowGlobal or ShowChoiceGlobal call builds
 * a fresh popup hierarchy under that canvas and removes none of the earlier ones. Several popups
 * can therefore stack, and the newest is drawn on top. A button handler deactivates and destroys
 * its own popup before it runs the caller's callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 画面最前面に出す汎用ポップアップ（タイトル・本文・ボタン）。どの画面からでも ShowGlobal / ShowChoiceGlobal で呼べる。
/// 専用の Canvas を初回に作り、ポップアップはその子として重ねて表示する。ボタンを押すと閉じてから処理を呼ぶ。
/// </summary>
public sealed class Co_ModularPopupPresenter : MonoBehaviour
{
    /// <summary>
    /// 900 places popups above the generation overlay (800) and the clip editor canvas (500).
    /// </summary>
    private const int SortingOrder = 900;
    private static Co_ModularPopupPresenter _instance;

    /// <summary>お知らせ・エラーなどを閉じるボタンだけのポップアップで表示する。context は画面名などの補足（省略可）。</summary>
    public static void ShowGlobal(string title, string message, string context = null)
    {
        // Passing no secondary label and a null callback yields a single centered button that only
        // closes the popup.
        Instance().Build(title, message, context, RM_Loc.T("閉じる"), null, null, null);
    }

    /// <summary>2択のポップアップ。どちらのボタンでも閉じてから、そのボタンの処理（null なら何もしない）を呼ぶ。</summary>
    public static void ShowChoiceGlobal(string title, string message, string context,
        string primaryLabel, Action onPrimary, string secondaryLabel, Action onSecondary)
    {
        Instance().Build(title, message, context, primaryLabel, onPrimary, secondaryLabel, onSecondary);
    }

    private static Co_ModularPopupPresenter Instance()
    {
        if (_instance != null)
        {
            return _instance;
        }
        var root = new GameObject("ModularPopupCanvas", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        root.AddComponent<CanvasScaler>();
        root.AddComponent<GraphicRaycaster>();
        DontDestroyOnLoad(root);
        _instance = root.AddComponent<Co_ModularPopupPresenter>();
        return _instance;
    }

    private void Build(string title, string message, string context,
        string primaryLabel, Action onPrimary, string secondaryLabel, Action onSecondary)
    {
        // 背面の操作を止める全面の暗幕と、中央のウィンドウ。
        RectTransform popup = CreateRect("Popup", transform, Vector2.zero, Vector2.one, Vector2.zero);
        // This full-screen image is a raycast target, so it swallows clicks meant for the UI
        // underneath while the popup is open.
        popup.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
        RectTransform window = CreateRect("Window", popup, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(640f, 360f));
        window.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.13f, 0.16f, 1f);

        if (!string.IsNullOrWhiteSpace(context))
        {
            CreateText("Context", window, context, 18f, new Vector2(0f, 150f));
        }
        CreateText("Title", window, title, 28f, new Vector2(0f, 110f));
        CreateText("Body", window, message, 20f, new Vector2(0f, 10f));

        // Only the secondary label decides the layout, so ShowChoiceGlobal with an empty
        // secondaryLabel behaves like a one-button popup.
        bool hasSecondary = !string.IsNullOrEmpty(secondaryLabel);
        // With two buttons the primary sits right at x=+130 and the secondary left at x=-130. A
        // lone primary button is centered at x=0, all at y=-130 in the 640x360 window.
        CreateButton("PrimaryButton", window, primaryLabel, new Vector2(hasSecondary ? 130f : 0f, -130f), popup.gameObject, onPrimary);
        if (hasSecondary)
        {
            CreateButton("SecondaryButton", window, secondaryLabel, new Vector2(-130f, -130f), popup.gameObject, onSecondary);
        }
    }

    private static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
        return rect;
    }

    private static TextMeshProUGUI CreateText(string name, Transform parent, string text, float fontSize, Vector2 position)
    {
        // Box height is twice the font size, for example 28pt gives a 56-unit box and 20pt gives
        // 40. The 580 width leaves 30 units of margin each side in the 640 window.
        RectTransform rect = CreateRect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(580f, fontSize * 2f));
        rect.anchoredPosition = position;
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text ?? string.Empty;
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        label.color = Color.white;
        return label;
    }

    private static void CreateButton(string name, Transform parent, string labelText, Vector2 position, GameObject popup, Action onClick)
    {
        RectTransform rect = CreateRect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(220f, 56f));
        rect.anchoredPosition = position;
        Image background = rect.gameObject.AddComponent<Image>();
        background.color = new Color(0.25f, 0.45f, 0.9f, 1f);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        // The label does not take raycasts, so clicks on the text reach the button's background
        // image.
        CreateText("Label", rect, labelText, 20f, Vector2.zero).raycastTarget = false;
        button.onClick.AddListener(() =>
        {
            // SetActive(false) takes effect at once while Destroy waits for the end of the frame.
            // This check therefore rejects a second click in the same frame, including a click on
            // the other button of the same popup.
            if (popup == null || !popup.activeSelf)
            {
                return;
            }
            popup.SetActive(false);
            Destroy(popup);
            // The callback runs after the popup is removed, so a callback that opens another popup
            // shows it without the old one behind it.
            onClick?.Invoke();
        });
    }
}
