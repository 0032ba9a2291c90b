/*
 * Adds clipboard pasting to a TextMeshPro input field as a component on the field's object. Attach
 * and AttachHeaderPasteButton both reuse an existing helper or add a new one. Only Attach stores
 * the field and callback that Paste needs, so a header button is live only after Attach has run
 * for that field. Paste replaces the selection, respects the field's character limit and reports
 * the outcome.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// TMP の入力欄へクリップボードの文字を貼り付ける。文字数上限を超える分は切り捨て、結果を通知する。
/// 入力欄の見出しには「貼り付け」ボタンを付けられる。
/// </summary>
public sealed class RM_TmpInputPasteHelper : MonoBehaviour
{
    public enum PasteStatus
    {
        Pasted,
        EmptyClipboard,
        Truncated,
    }

    public readonly struct PasteOutcome
    {
        public PasteOutcome(PasteStatus status, int characterLimit)
        {
            Status = status;
            CharacterLimit = characterLimit;
        }

        public PasteStatus Status { get; }
        /// <summary>
        /// The field's limit, where 0 or less means no limit, so callers can mention it in their
        /// message.
        /// </summary>
        public int CharacterLimit { get; }
    }

    private TMP_InputField _field;
    private Action<PasteOutcome> _onPaste;

    /// <summary>入力欄に貼り付けの仕組みを付け、貼り付けの結果を onPaste へ知らせる。</summary>
    public static void Attach(TMP_InputField field, Action<PasteOutcome> onPaste)
    {
        if (field == null)
        {
            return;
        }
        RM_TmpInputPasteHelper helper = field.GetComponent<RM_TmpInputPasteHelper>();
        if (helper == null) helper = field.gameObject.AddComponent<RM_TmpInputPasteHelper>();
        helper._field = field;
        helper._onPaste = onPaste;
    }

    /// <summary>見出しの右端に「貼り付け」ボタンを置く。</summary>
    public static void AttachHeaderPasteButton(TMP_InputField field, RectTransform header)
    {
        if (field == null || header == null)
        {
            return;
        }
        RM_TmpInputPasteHelper helper = field.GetComponent<RM_TmpInputPasteHelper>();
        if (helper == null) helper = field.gameObject.AddComponent<RM_TmpInputPasteHelper>();
        Button button = RM_RuntimeUiSupport.CreateButton("PasteButton", header, "貼り付け", () => helper.Paste(), localize: true);
        // Ignoring the header's layout lets the anchors below place the button by hand.
        button.GetComponent<LayoutElement>().ignoreLayout = true;
        var rect = (RectTransform)button.transform;
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 0.5f);
        // Anchors on the right edge spanning the full height, with zero height delta, give a
        // 96-unit-wide button as tall as the header.
        rect.sizeDelta = new Vector2(96f, 0f);
    }

    /// <summary>選択中の文字をクリップボードの文字で置き換える（選択が無ければ末尾へ足す）。</summary>
    public void Paste()
    {
        if (_field == null)
        {
            return;
        }
        // Carriage returns are removed so Windows line endings become single newlines.
        string clip = (GUIUtility.systemCopyBuffer ?? string.Empty).Replace("\r", string.Empty);
        if (_field.lineType == TMP_InputField.LineType.SingleLine)
        {
            // In single-line fields, newlines become spaces so pasted text stays on one line.
            clip = clip.Replace('\n', ' ');
        }
        if (clip.Length == 0)
        {
            _onPaste?.Invoke(new PasteOutcome(PasteStatus.EmptyClipboard, _field.characterLimit));
            return;
        }
        string current = _field.text ?? string.Empty;
        // Anchor and focus come in either order depending on selection direction; min/max plus
        // clamping give a valid range inside the current text.
        int start = Mathf.Clamp(Mathf.Min(_field.selectionAnchorPosition, _field.selectionFocusPosition), 0, current.Length);
        int end = Mathf.Clamp(Mathf.Max(_field.selectionAnchorPosition, _field.selectionFocusPosition), 0, current.Length);
        string before = current.Substring(0, start);
        string after = current.Substring(end);
        int limit = _field.characterLimit;
        bool truncated = false;
        if (limit > 0 && before.Length + clip.Length + after.Length > limit)
        {
            // Example: with limit 10, 4 characters before, 3 after and an 8-character clipboard,
            // 15 exceeds 10, so only the first 3 clipboard characters are kept; Max(0, …) stops a
            // negative length when the existing text already exceeds the limit.
            clip = clip.Substring(0, Mathf.Max(0, limit - before.Length - after.Length));
            truncated = true;
        }
        _field.text = before + clip + after;
        // The caret is placed right after the inserted text.
        _field.caretPosition = before.Length + clip.Length;
        _onPaste?.Invoke(new PasteOutcome(truncated ? PasteStatus.Truncated : PasteStatus.Pasted, limit));
    }
}
