using TMPro;
using UnityEngine;

/// <summary>
/// ホーム画面のオプション。アプリの版・保存先・問い合わせ用のサポートIDを表示する。
/// </summary>
public sealed class RM_HomeOptionsPanel : MonoBehaviour
{
    private GameObject _panel;
    private TMP_Text _info;

    public void Open()
    {
        if (_panel == null)
        {
            _panel = RM_RuntimeUiSupport.CreatePanel("OptionsPanel", transform, new Color32(247, 250, 249, 250));
            RM_RuntimeUiSupport.CreateText("OptionsTitle", _panel.transform, "オプション", 22f, localize: true);
            _info = RM_RuntimeUiSupport.CreateText("OptionsInfo", _panel.transform, string.Empty, 14f);
            RM_RuntimeUiSupport.CreateButton("OptionsClose", _panel.transform, "閉じる", () => _panel.SetActive(false), localize: true);
        }
        // 開くたびに作り直し、表示言語とログイン状態の変化を反映する。
        string supportId = string.IsNullOrEmpty(RM_SupportId.Current) ? RM_Loc.T("ログインすると表示されます") : RM_SupportId.Current;
        _info.text = RM_Loc.T("バージョン: {0}", Application.version) + "\n"
            + RM_Loc.T("保存先: {0}", Application.persistentDataPath) + "\n"
            + RM_Loc.T("サポートID: {0}", supportId);
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
    }
}
