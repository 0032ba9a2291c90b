/*
 * Lets a pointer drag over a thumbnail preview rectangle move the parts of the active
 * RM_ClipThumbnailPlan. OnBeginDrag picks a target and records the starting local point. Each
 * OnDrag turns the pointer movement since the last event into a plan change, clamps it, then
 * invokes OnPlanChanged. Status text is sent when a drag starts and cleared when it ends. Awake
 * must run first so that _rect is cached.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public sealed class RM_ClipThumbDragOverlay : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
{
    public System.Func<RM_ClipThumbnailPlan> GetActivePlan;
    public System.Func<bool> IsActiveMode;
    public System.Action OnPlanChanged;
    public System.Action<string> OnDragStatusChanged;
    public DragTarget PreferredTarget = DragTarget.Auto;

    /// <summary>
    /// This keeps its value between drags, so if OnBeginDrag returns early, OnDrag still moves the
    /// previous target.
    /// </summary>
    private DragTarget _activeTarget = DragTarget.Auto;
    /// <summary>
    /// This is updated on every OnDrag, so each delta covers only the movement since the last
    /// event.
    /// </summary>
    private Vector2 _lastLocalPos;
    private RectTransform _rect;

    public enum DragTarget
    {
        Auto,
        Headline,
        MainCatch,
        Tag1,
        Tag2,
        FramePan
    }

    void Awake()
    {
        _rect = GetComponent<RectTransform>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (IsActiveMode == null || !IsActiveMode()) return;
        if (GetActivePlan?.Invoke() == null || _rect == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, eventData.position, eventData.pressEventCamera, out _lastLocalPos)) return;
        // The vertical guess never returns Tag1 or Tag2, so those targets can be reached only
        // through PreferredTarget.
        _activeTarget = PreferredTarget == DragTarget.Auto ? GuessTargetAtLocalPoint(_lastLocalPos, _rect.rect) : PreferredTarget;
        OnDragStatusChanged?.Invoke(GetTargetLabel(_activeTarget));
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (IsActiveMode == null || !IsActiveMode()) return;
        var plan = GetActivePlan?.Invoke();
        if (plan == null || _rect == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, eventData.position, eventData.pressEventCamera, out var localPos)) return;
        var delta = localPos - _lastLocalPos;
        _lastLocalPos = localPos;

        // This maps preview pixels to a 1280x720 plan space. For example, a 640-wide rect gives
        // scaleX 2, so a 10-pixel drag becomes a 20-unit offset. Max(1) prevents division by zero.
        float scaleX = 1280f / Mathf.Max(1f, _rect.rect.width);
        float scaleY = 720f / Mathf.Max(1f, _rect.rect.height);
        float dx = delta.x * scaleX;
        float dy = delta.y * scaleY;

        // When the target is Auto, no case matches and nothing moves, but OnPlanChanged still
        // fires.
        switch (_activeTarget)
        {
            case DragTarget.Headline:
                plan.headlineOffsetX = Mathf.Clamp(plan.headlineOffsetX + dx, -520f, 520f);
                plan.headlineOffsetY = Mathf.Clamp(plan.headlineOffsetY + dy, -540f, 180f);
                break;
            case DragTarget.MainCatch:
                plan.catchOffsetX = Mathf.Clamp(plan.catchOffsetX + dx, -520f, 520f);
                plan.catchOffsetY = Mathf.Clamp(plan.catchOffsetY + dy, -220f, 480f);
                break;
            case DragTarget.Tag1:
                plan.tag1OffsetX = Mathf.Clamp(plan.tag1OffsetX + dx, -520f, 780f);
                plan.tag1OffsetY = Mathf.Clamp(plan.tag1OffsetY + dy, -420f, 240f);
                break;
            case DragTarget.Tag2:
                plan.tag2OffsetX = Mathf.Clamp(plan.tag2OffsetX + dx, -780f, 520f);
                plan.tag2OffsetY = Mathf.Clamp(plan.tag2OffsetY + dy, -420f, 240f);
                break;
            case DragTarget.FramePan:
                // Pan is measured as a fraction of the rect size. For example, a 320-pixel drag on
                // a 640-wide rect adds 0.5, which the clamp limits to 0.45.
                plan.framePanX = Mathf.Clamp(plan.framePanX + (delta.x / Mathf.Max(1f, _rect.rect.width)), -0.45f, 0.45f);
                plan.framePanY = Mathf.Clamp(plan.framePanY + (delta.y / Mathf.Max(1f, _rect.rect.height)), -0.45f, 0.45f);
                break;
        }
        OnPlanChanged?.Invoke();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // This clears the status even when OnBeginDrag returned early.
        OnDragStatusChanged?.Invoke(string.Empty);
    }

    private static DragTarget GuessTargetAtLocalPoint(Vector2 local, Rect rect)
    {
        // Local y grows upward, so the top 22% selects Headline, the bottom 42% selects MainCatch,
        // and the middle selects FramePan. For example, a height of 200, yMin of -100 and y of 70
        // give 0.85, which selects Headline.
        float normalizedY = Mathf.Clamp01((local.y - rect.yMin) / Mathf.Max(1f, rect.height));
        if (normalizedY >= 0.78f) return DragTarget.Headline;
        if (normalizedY <= 0.42f) return DragTarget.MainCatch;
        return DragTarget.FramePan;
    }

    private static string GetTargetLabel(DragTarget target)
    {
        switch (target)
        {
            case DragTarget.Headline: return RM_Loc.T("ドラッグ中: 上部見出し");
            case DragTarget.MainCatch: return RM_Loc.T("ドラッグ中: 極大決め台詞");
            case DragTarget.Tag1: return RM_Loc.T("ドラッグ中: 斜めタグ1");
            case DragTarget.Tag2: return RM_Loc.T("ドラッグ中: 斜めタグ2");
            // This default label covers both FramePan and Auto.
            default: return RM_Loc.T("ドラッグ中: 背景映像の位置");
        }
    }
}
