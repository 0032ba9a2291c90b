/*
 * Builds a single dimmed full-screen overlay on first use and keeps it across scene loads.
 * ShowGlobal creates or reuses that instance, overwrites both texts (null becomes empty) and
 * activates the panel. HideGlobal only deactivates the panel, and does nothing if the overlay was
 * never shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 生成・読み込み中に画面全体へ重ねる案内（タイトルと進み具合）。どの画面からでも ShowGlobal / HideGlobal で使う。
/// 専用の Canvas を初回に作る。
/// </summary>
public sealed class Co_GenerationOverlay : MonoBehaviour
{
    /// <summary>
    /// 800 sits below the popup canvas's 900, so a popup opened during generation is drawn above
    /// this overlay.
    /// </summary>
    private const int SortingOrder = 800;
    private static Co_GenerationOverlay _instance;

    private GameObject _panel;
    private TMP_Text _title;
    private TMP_Text _message;

    /// <summary>表示中なら文言だけ差し替える。</summary>
    public static void ShowGlobal(string title, string message)
    {
        Co_GenerationOverlay overlay = Instance();
        overlay._title.text = title ?? string.Empty;
        overlay._message.text = message ?? string.Empty;
        overlay._panel.SetActive(true);
    }

    public static void HideGlobal()
    {
        // The check keeps HideGlobal from building the canvas just to hide it.
        if (_instance != null)
        {
            _instance._panel.SetActive(false);
        }
    }

    private static Co_GenerationOverlay Instance()
    {
        if (_instance != null)
        {
            return _instance;
        }
        var root = new GameObject("GenerationOverlayCanvas", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = SortingOrder;
        // The canvas object survives scene loads, so later ShowGlobal calls reuse it and never
        // build a second one.
        DontDestroyOnLoad(root);
        _instance = root.AddComponent<Co_GenerationOverlay>();
        _instance._panel = RM_RuntimeUiSupport.CreatePanel("GenerationOverlay", root.transform, new Color(0f, 0f, 0f, 0.7f));
        _instance._title = RM_RuntimeUiSupport.CreateText("OverlayTitle", _instance._panel.transform, string.Empty, 24f);
        _instance._message = RM_RuntimeUiSupport.CreateText("OverlayMessage", _instance._panel.transform, string.Empty, 16f);
        return _instance;
    }
}
