using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Scroll Rect の Content 配下にあるカード領域でのホイール／ドラッグを
/// 親の ScrollRect へ OnScroll/OnBeginDrag/OnDrag/OnEndDrag として
/// 伝播させるためのコンポーネント。
///
/// 対応する問題:
/// ──────────────
/// Button / TMP_InputField が直下にあると、ドラッグが親 ScrollRect に
/// 届かずスクロールできなくなることがある。
///
/// 役割:
/// ──────
///   IScrollHandler と OnBeginDrag / OnDrag / OnEndDrag を親 ScrollRect へ流す。
///   ただし自身の TMP_InputField がフォーカス中のとき、
///   および水平方向のドラッグが支配的なときは流さない。
///
/// 使い方:
///   1) カードルートなどに AddComponent。
///   2) Bind(parentScroll) で ScrollRect を参照させる
///      （未設定時は親階層から ScrollRect を探す）。
/// </summary>
public sealed class RM_ClipScrollForwarder : MonoBehaviour,
    IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private ScrollRect _parentScroll;
    private TMP_InputField _ownInput;

    // 現在のドラッグを親 ScrollRect へ流しているかどうか。
    private bool _forwardingDrag;

    public void Bind(ScrollRect parentScroll)
    {
        _parentScroll = parentScroll;
        _ownInput = GetComponent<TMP_InputField>();
    }

    private ScrollRect ResolveScroll()
    {
        if (_parentScroll == null)
        {
            _parentScroll = GetComponentInParent<ScrollRect>();
            _ownInput = GetComponent<TMP_InputField>();
        }
        return _parentScroll;
    }

    public void OnScroll(PointerEventData eventData)
    {
        var scroll = ResolveScroll();
        if (scroll != null) scroll.OnScroll(eventData);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        var scroll = ResolveScroll();
        if (scroll == null) return;

        // 自身の TMP_InputField がフォーカス中は親 ScrollRect へ渡さない。
        // 水平ドラッグが支配的な場合も渡さない（カード内の揺れ対策）。
        bool ownInputFocused = _ownInput != null && _ownInput.isFocused;
        // Vertical when |dy| ≥ 0.6·|dx|; e.g. dx=10, dy=6 forwards, dy=5 does not. Only the first
        // drag delta decides.
        bool draggingVertically = Mathf.Abs(eventData.delta.y) >= Mathf.Abs(eventData.delta.x) * 0.6f;

        if (!ownInputFocused && draggingVertically)
        {
            // The choice holds for the whole gesture, so later deltas cannot start a forward
            // midway.
            _forwardingDrag = true;
            scroll.OnBeginDrag(eventData);
        }
        else
        {
            _forwardingDrag = false;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_forwardingDrag)
        {
            ResolveScroll()?.OnDrag(eventData);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (_forwardingDrag)
        {
            // Cleared before forwarding, so an exception thrown in the parent cannot leave it
            // stuck on.
            _forwardingDrag = false;
            ResolveScroll()?.OnEndDrag(eventData);
        }
    }
}
