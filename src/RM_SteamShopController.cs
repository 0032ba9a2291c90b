/*
 * Builds the point shop UI the first time Open is called and refreshes its text on every Open: the
 * balance line from RM_PointWallet, one buy button per configured pack, and a cleared status line.
 * Each buy button calls Purchase with its pack size, and Purchase writes to the status line when
 * Steam is not running.
 */
using Steamworks;
using TMPro;
using UnityEngine;

/// <summary>
/// ポイントの購入画面。購入は Steam のウォレット決済で行うため、Steam クライアントが起動していなければ購入できない。
/// 残高は決済が完了したときだけ Backend から取り直す。
/// </summary>
public sealed class RM_SteamShopController : MonoBehaviour
{
    /// <summary>
    /// Each entry becomes one buy button, and the array's length also sizes _buyLabels.
    /// </summary>
    [SerializeField] private int[] pointPacks = { 500, 1500, 5000 };

    private GameObject _panel;
    private TMP_Text _balanceText;
    private TMP_Text _statusText;
    private TMP_Text[] _buyLabels;

    public void Open()
    {
        if (_panel == null)
        {
            _panel = RM_RuntimeUiSupport.CreatePanel("ShopPanel", transform, new Color32(247, 250, 249, 250));
            RM_RuntimeUiSupport.CreateText("ShopTitle", _panel.transform, "ポイントの購入", 22f, localize: true);
            _balanceText = RM_RuntimeUiSupport.CreateText("ShopBalance", _panel.transform, string.Empty, 16f);
            _buyLabels = new TMP_Text[pointPacks.Length];
            for (int i = 0; i < pointPacks.Length; i++)
            {
                // Copying the pack size into a local gives each button's lambda its own value
                // instead of the shared loop variable.
                int captured = pointPacks[i];
                _buyLabels[i] = RM_RuntimeUiSupport.CreateButton("Buy" + captured, _panel.transform, string.Empty, () => Purchase(captured)).GetComponentInChildren<TMP_Text>();
            }
            _statusText = RM_RuntimeUiSupport.CreateText("ShopStatus", _panel.transform, string.Empty, 14f);
            RM_RuntimeUiSupport.CreateButton("ShopClose", _panel.transform, "閉じる", () => _panel.SetActive(false), localize: true);
        }
        // Without a known balance, a dash is shown instead of 0.
        _balanceText.text = RM_PointWallet.HasBalance ? RM_Loc.T("ポイント: {0:N0} pt", RM_PointWallet.Balance) : RM_Loc.T("ポイント: —");
        for (int i = 0; i < pointPacks.Length; i++)
        {
            _buyLabels[i].text = RM_Loc.T("{0:N0} pt を購入", pointPacks[i]);
        }
        _statusText.text = string.Empty;
        _panel.SetActive(true);
        // Moving the panel to the last sibling draws it above the other children of this object.
        _panel.transform.SetAsLastSibling();
    }

    private void Purchase(int points)
    {
        if (!SteamAPI.IsSteamRunning())
        {
            Debug.Log($"[Shop] Steam が起動していないため購入できません: {points} pt");
            _statusText.text = RM_Loc.T("Steam が起動していないため購入できません。Steam からアプリを起動してください。");
            return;
        }
    }
}
