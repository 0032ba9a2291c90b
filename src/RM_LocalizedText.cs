/*
 * Keeps a TextMeshPro label in the current language. Awake fixes the key once, then the text is
 * rewritten through RM_Loc.T on enable and on each RM_Locale.Changed while the component is
 * enabled.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 固定文言のラベルに付け、表示言語に合わせて文字を差し替える。
/// key は日本語の原文（空ならシーンに置いた時点の文字を原文とみなす）。
/// </summary>
public sealed class RM_LocalizedText : MonoBehaviour
{
    [SerializeField] private string key;
    private TMP_Text _text;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        if (string.IsNullOrEmpty(key) && _text != null)
        {
            key = _text.text;
        }
    }

    private void OnEnable()
    {
        // Removing the handler first leaves at most one subscription per component, however often
        // OnEnable runs.
        RM_Locale.Changed -= Apply;
        RM_Locale.Changed += Apply;
        Apply(RM_Locale.Current);
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= Apply;
    }

    private void OnDestroy()
    {
        RM_Locale.Changed -= Apply;
    }

    private void Apply(RM_Language _)
    {
        if (_text != null && !string.IsNullOrEmpty(key))
        {
            _text.text = RM_Loc.T(key);
        }
    }
}
