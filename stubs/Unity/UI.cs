// Engine stand-in: Unity UI (uGUI) and the EventSystem; components keep their values and raise their events, no layout is computed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public class Font : Object
    {
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        // No layout is computed, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public static class RectTransformUtility
    {
        // The ray of a Screen Space Overlay canvas (cam null): straight into the screen, world units = pixels.
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            // The cam argument is ignored here, so every call uses the overlay ray; Unity casts
            // the ray through cam whenever cam is not null.
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, -100f), dir = Vector3.forward, normal = rect.rotation * Vector3.back;
            float vdot = Vector3.Dot(dir, normal);
            if (Mathf.Approximately(vdot, 0f)) return false;
            float enter = Vector3.Dot(rect.position - origin, normal) / vdot;
            if (enter <= 0f) return false;
            worldPoint = origin + dir * enter;
            return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
    }

    // Filled in by whoever raises the event (a test); no input module raycasts here, so no camera pressed.
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
        public Camera pressEventCamera => null;
    }

    public class StandaloneInputModule : UIBehaviour
    {
    }

    // The first enabled event system is the current one; selecting an object deselects the one before.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _enabled = new List<EventSystem>();
        public static EventSystem current => _enabled.Count > 0 ? _enabled[0] : null;
        GameObject _selected;
        public bool alreadySelecting { get; private set; }
        void OnEnable() => _enabled.Add(this);
        void OnDisable() => _enabled.Remove(this);

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting) { Debug.LogError($"[EventSystem] {selected} not selected: another selection is still in progress."); return; }
            alreadySelecting = true;
            if (selected != _selected)
            {
                var data = new BaseEventData();
                ExecuteEvents.Execute(_selected, data, ExecuteEvents.deselectHandler);
                _selected = selected;
                ExecuteEvents.Execute(_selected, data, ExecuteEvents.selectHandler);
            }
            alreadySelecting = false;
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);

        // Handlers on an active object: its components of type T, a Behaviour only while active and enabled.
        static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler =>
            go == null || !go.activeInHierarchy ? new List<T>() : go.GetComponents<Component>().Where(c => c is T && (c is not Behaviour b || b.isActiveAndEnabled)).Cast<T>().ToList();

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }
    }
}

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128)
        };
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        Material _material;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Always null here, so material stays null until one is set; in Unity the default is the
        /// canvas's default UI material.
        /// </summary>
        public virtual Material defaultMaterial => null;
        public virtual Material material { get => _material != null ? _material : defaultMaterial; set => _material = value; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }

        /// <summary>
        /// Only the interactable flag counts here; Unity's IsInteractable is also false when a
        /// parent CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>
    /// This Button declares no pointer-click or submit handler, so raised pointer events never
    /// invoke onClick; Unity's Button invokes onClick on a left click while it is active and
    /// interactable.
    /// </summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>
    /// Only the value setters move this slider: it handles no pointer down or drag events, and
    /// fillRect and handleRect are never moved, whereas Unity's Slider follows the pointer and
    /// updates both rects.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        float _min, _max = 1f, _value;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        // Setting a value clamps it to the range and raises onValueChanged when it changes.
        public float value { get => _value; set => Set(value); }
        void Set(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            if (_value == v) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    // Scrolling and dragging move the content's anchoredPosition (Clamped keeps the content over the view).
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Only stored: moving the content changes neither this scrollbar's value nor its handle,
        /// which Unity's ScrollRect keeps in step with the content position.
        /// </summary>
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        bool _dragging;
        Vector2 _dragStartCursor, _dragStartContent;

        RectTransform viewRect => viewport != null ? viewport : (RectTransform)transform;
        Rect ViewBounds => viewRect.rect;
        Bounds ContentBounds()
        {
            if (content == null) return new Bounds();
            if (content.parent == viewRect)
            {
                // Unity places a child at its anchor reference point plus anchoredPosition (the stand-in's localPosition leaves anchors out).
                var pr = viewRect.rect; var r = content.rect; var s = (Vector2)content.localScale;
                var at = content.anchorMin + Vector2.Scale(content.anchorMax - content.anchorMin, content.pivot);
                var pos = pr.min + Vector2.Scale(at, pr.size) + content.anchoredPosition;
                var bmin = pos + Vector2.Scale(r.min, s); var bmax = pos + Vector2.Scale(r.max, s);
                var cb = new Bounds(); cb.SetMinMax(Vector3.Min(bmin, bmax), Vector3.Max(bmin, bmax)); return cb;
            }
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var b = new Bounds(viewRect.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int i = 1; i < 4; i++) b.Encapsulate(viewRect.InverseTransformPoint(corners[i]));
            return b;
        }
        void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
        }
        // How far the content must move back so it covers the view (Clamped movement).
        Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            var cb = ContentBounds(); var vb = ViewBounds;
            for (int axis = 0; axis < 2; axis++)
            {
                float cmin = cb.min[axis] + delta[axis], cmax = cb.max[axis] + delta[axis];
                if (cb.size[axis] <= vb.size[axis]) { offset[axis] = vb.min[axis] + (vb.size[axis] - cb.size[axis]) * content.pivot[axis] - cmin; continue; }
                if (cmin > vb.min[axis]) offset[axis] = vb.min[axis] - cmin;
                else if (cmax < vb.max[axis]) offset[axis] = vb.max[axis] - cmax;
            }
            return offset;
        }
        void MoveTo(Vector2 position)
        {
            // Only Clamped movement is bounded here; Elastic content moves freely and stays where
            // it is left, while Unity rubber-bands elastic drags, springs the content back and
            // applies inertia in LateUpdate.
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            MoveTo(content.anchoredPosition + delta * scrollSensitivity);
        }
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            // There is no button check here; Unity's ScrollRect starts a drag only for the left
            // mouse button.
            if (!IsActive() || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out _dragStartCursor);
            _dragStartContent = content.anchoredPosition;
            _dragging = true;
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var local)) return;
            MoveTo(_dragStartContent + (local - _dragStartCursor));
        }
        public virtual void OnEndDrag(PointerEventData eventData) => _dragging = false;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { FitInParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
