using UnityEngine;

/// <summary>
/// 表示言語の選択パネル。選んだ言語を RM_Locale へ設定して閉じる（各画面は RM_Locale.Changed で表示を差し替える）。
/// </summary>
public sealed class RM_LanguagePanel : MonoBehaviour
{
    private GameObject _panel;

    public void Open()
    {
        if (_panel == null)
        {
            _panel = RM_RuntimeUiSupport.CreatePanel("LanguagePanel", transform, new Color32(247, 250, 249, 250));
            RM_RuntimeUiSupport.CreateText("LanguageTitle", _panel.transform, "表示言語", 22f, localize: true);
            // 言語名はどの言語で表示中でも読めるよう、それぞれの言語で書く。
            AddChoice(RM_Language.Japanese, "日本語");
            AddChoice(RM_Language.English, "English");
            AddChoice(RM_Language.ChineseSimplified, "简体中文");
            RM_RuntimeUiSupport.CreateButton("LanguageClose", _panel.transform, "閉じる", Close, localize: true);
        }
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
    }

    private void AddChoice(RM_Language language, string label)
    {
        RM_RuntimeUiSupport.CreateButton(language.ToString(), _panel.transform, label, () =>
        {
            RM_Locale.Set(language);
            Close();
        });
    }

    private void Close()
    {
        _panel.SetActive(false);
    }
}
