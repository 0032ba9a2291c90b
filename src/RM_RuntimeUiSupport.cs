/*
 * Wraps the StandaloneFileBrowser dialogs so callers get empty results instead of nulls, opens a
 * path in the OS file browser, and builds simple uGUI hierarchies in code. CreatePanel makes a
 * stretched vertical layout container. CreateText and CreateButton add children whose row heights
 * come from their LayoutElement preferred heights. CreateButton reuses CreateText for its label
 * and then passes the button to RM_UiTextAutoSize.
 */
using System;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 実行時 UI から使う OS 標準のダイアログと、コードで組む画面（パネル・文字・ボタン）の部品。
/// </summary>
public static class RM_RuntimeUiSupport
{
    /// <summary>フォルダ選択ダイアログ。キャンセルなら空文字。</summary>
    public static string OpenFolderPanel(string title, string initialDirectory)
    {
        string[] paths = StandaloneFileBrowser.OpenFolderPanel(title, initialDirectory ?? string.Empty, false);
        // Multiselect is false, so only the first entry is used; a null entry becomes an empty
        // string.
        return paths != null && paths.Length > 0 ? paths[0] ?? string.Empty : string.Empty;
    }

    /// <summary>ファイル選択ダイアログ。キャンセルなら空の配列。</summary>
    public static string[] OpenFilePanel(string title, string initialDirectory, ExtensionFilter[] filters, bool multiselect)
    {
        return StandaloneFileBrowser.OpenFilePanel(title, initialDirectory ?? string.Empty, filters, multiselect) ?? Array.Empty<string>();
    }

    /// <summary>フォルダ（ファイルならそのフォルダ）を OS のファイルブラウザで開く。</summary>
    public static void RevealInFileBrowser(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // A path that is not an existing directory is treated as a file, and its parent folder is
        // opened.
        string folder = System.IO.Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder)) return;
        // Converting the full path to a file URI lets Application.OpenURL pass it to the
        // platform's file browser.
        Application.OpenURL(new Uri(System.IO.Path.GetFullPath(folder)).AbsoluteUri);
    }

    /// <summary>親いっぱいに広がる縦並びのパネル（背景つき）。</summary>
    public static GameObject CreatePanel(string name, Transform parent, Color background)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        // Anchors at 0 and 1 with zero offsets make the panel fill its parent exactly.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        go.GetComponent<Image>().color = background;
        VerticalLayoutGroup layout = go.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(24, 24, 20, 20);
        layout.spacing = 10f;
        // The layout controls child sizes, so each child's LayoutElement preferred height sets its
        // row height, and rows are not stretched to fill spare space.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        return go;
    }

    /// <summary>文字ラベル。localize なら text を日本語の原文として RM_LocalizedText で表示言語に合わせる。</summary>
    public static TMP_Text CreateText(string name, Transform parent, string text, float fontSize, bool localize = false)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TMP_Text label = go.GetComponent<TextMeshProUGUI>();
        label.text = text ?? string.Empty;
        label.fontSize = fontSize;
        label.color = new Color32(33, 36, 41, 255);
        label.textWrappingMode = TextWrappingModes.Normal;
        // Row height is 1.6 times the font size; for example, 16 pt text gets a 25.6-unit row.
        go.GetComponent<LayoutElement>().preferredHeight = fontSize * 1.6f;
        if (localize)
        {
            // The text set above is the Japanese source string that the localizing component works
            // from.
            go.AddComponent<RM_LocalizedText>();
        }
        return label;
    }

    public static Button CreateButton(string name, Transform parent, string label, Action onClick, bool localize = false)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 44f;
        Image background = go.GetComponent<Image>();
        background.color = new Color32(37, 113, 101, 255);
        TMP_Text text = CreateText("Label", go.transform, label, 16f, localize);
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        // Turning off raycasts on the label lets clicks reach the button's background image.
        text.raycastTarget = false;
        Button button = go.GetComponent<Button>();
        button.targetGraphic = background;
        // Wrapping the callback in a lambda allows a null onClick without failing on click.
        button.onClick.AddListener(() => onClick?.Invoke());
        // Runs after the label exists, so its 16 pt size becomes the auto-size maximum.
        RM_UiTextAutoSize.ApplyButtonLabels(button);
        return button;
    }
}
