/*
 * Turns on TextMeshPro auto-sizing and wrapping for button labels, either for one button or for
 * every button under a root, inactive ones included.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ボタンのラベルを枠に収める。翻訳で長くなった文字は自動縮小し、1 行に収まらなければ折り返す。
/// </summary>
public static class RM_UiTextAutoSize
{
    private const float MinFontSize = 10f;

    public static void ApplyButtonLabelsRecursively(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
        {
            ApplyButtonLabels(button);
        }
    }

    public static void ApplyButtonLabels(Button button)
    {
        if (button == null)
        {
            return;
        }
        foreach (TMP_Text label in button.GetComponentsInChildren<TMP_Text>(true))
        {
            // 元の大きさを上限にして、それより大きくはしない。
            float size = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
            // Because fontSizeMax is read once auto-sizing is already on, repeated calls keep the
            // same cap.
            label.enableAutoSizing = true;
            label.fontSizeMax = size;
            // The minimum is 10 pt, or the original size if that is smaller; an 8 pt label gets a
            // minimum and maximum of 8.
            label.fontSizeMin = Mathf.Min(MinFontSize, size);
            label.textWrappingMode = TextWrappingModes.Normal;
        }
    }
}
