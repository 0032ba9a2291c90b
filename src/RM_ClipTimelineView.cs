/*
 * Draws one clip's source-time range as five horizontal tracks and turns pointer input into time
 * edits. Create makes the background and calls Build once for the lanes, labels and playhead.
 * BindClip then stores the clip, rebuilds one bar per list entry and places the playhead, and
 * UpdatePlayhead can be called after that as playback moves. Presses and drags on empty lane area
 * go through Scrub and report a source second. Each bar carries an Item that forwards drags to
 * ApplyDrag, which writes the new times straight into the bound clip and raises OnTimelineEdited.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 切り抜きエディタ中央のタイムライン。選択中クリップの元区間（元動画の秒）を横軸に、
/// 発話・ツッコミ・演出・SE・カットの 5 トラックを並べる。
/// 空き部分のクリック/ドラッグで再生位置を移動し、各アイテムのドラッグ（本体=移動、両端=伸縮）で
/// クリップのイベントの時刻を直接書き換えてから OnTimelineEdited で知らせる。
/// </summary>
public sealed class RM_ClipTimelineView : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    /// <summary>
    /// The enum values double as indices into _lanes, TrackLabelsJa and TrackColors, so the order
    /// of these members and of those arrays must stay the same.
    /// </summary>
    public enum TrackKind { Caption, SideNote, Effect, Sfx, Cut }

    /// <summary>空き部分を押した/なぞった位置（元動画の秒）。</summary>
    public event Action<float> OnScrubSourceSec;
    /// <summary>アイテムをクリックした（トラック種別, リスト内の番号）。</summary>
    public event Action<TrackKind, int> OnItemSelected;
    /// <summary>ドラッグで時刻を書き換えた（種別, 番号, 指を離した確定時なら true）。</summary>
    public event Action<TrackKind, int, bool> OnTimelineEdited;

    /// <summary>
    /// Width reserved on the left for the track labels; the lane area starts this many pixels in,
    /// so clicks and bars are measured only across the remaining width.
    /// </summary>
    private const float LabelWidth = 62f;
    private const float RowHeight = 22f;
    private const float RowGap = 3f;
    /// <summary>
    /// Pixel width of the resize grips that sit inside both ends of a ranged bar.
    /// </summary>
    private const float EdgeHandleWidth = 7f;

    private static readonly string[] TrackLabelsJa = { "発話", "ツッコミ", "演出", "SE", "カット" };
    // シークバーのピンと同じ色分け（発話=青, 演出=赤, SE=琥珀）
    private static readonly Color[] TrackColors =
    {
        new Color32(60, 145, 240, 230),
        new Color32(236, 190, 40, 230),
        new Color32(235, 76, 66, 230),
        new Color32(246, 184, 30, 250),
        new Color32(120, 120, 132, 220),
    };

    /// <summary>
    /// Lane rectangles indexed by (int)TrackKind; each bar is parented to its lane and is destroyed
    /// when BindClip runs again.
    /// </summary>
    private readonly RectTransform[] _lanes = new RectTransform[5];
    private RectTransform _laneArea;
    private RectTransform _playhead;
    /// <summary>
    /// Clip currently shown; null means nothing is bound, which stops scrubbing and dragging and
    /// hides the playhead.
    /// </summary>
    private RM_ClipCandidatePlan _clip;

    public static RM_ClipTimelineView Create(Transform parent, TMP_FontAsset font)
    {
        var go = new GameObject("ClipTimeline", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = new Color32(246, 243, 239, 255);
        var le = go.GetComponent<LayoutElement>();
        // The height fits five rows plus 10 px of padding: 5 × (22 + 3) + 10 = 135 px. Setting
        // minHeight to the same value keeps the layout from squeezing the rows.
        le.preferredHeight = TrackLabelsJa.Length * (RowHeight + RowGap) + 10f;
        le.minHeight = le.preferredHeight;
        var view = go.AddComponent<RM_ClipTimelineView>();
        view.Build(font);
        return view;
    }

    private void Build(TMP_FontAsset font)
    {
        var areaGo = new GameObject("Lanes", typeof(RectTransform));
        areaGo.transform.SetParent(transform, false);
        _laneArea = areaGo.GetComponent<RectTransform>();
        _laneArea.anchorMin = Vector2.zero;
        _laneArea.anchorMax = Vector2.one;
        // Lanes are inset by the label column on the left, by 5 px at top and bottom and by 8 px
        // on the right; Scrub and ApplyDrag both measure against this rect.
        _laneArea.offsetMin = new Vector2(LabelWidth, 5f);
        _laneArea.offsetMax = new Vector2(-8f, -5f);

        int n = TrackLabelsJa.Length;
        for (int i = 0; i < n; i++)
        {
            // 行 i は上から i 番目（アンカーは下が 0 なので上下を反転）
            float yMin = 1f - (i + 1f) / n, yMax = 1f - (float)i / n;

            var labelGo = new GameObject("Label_" + (TrackKind)i, typeof(RectTransform));
            labelGo.transform.SetParent(transform, false);
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = RM_Loc.T(TrackLabelsJa[i]);
            label.fontSize = 11f;
            label.color = new Color32(42, 46, 56, 255);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            // Labels are not raycast targets, so they never receive pointer events themselves.
            label.raycastTarget = false;
            var lrt = label.rectTransform;
            lrt.anchorMin = new Vector2(0f, yMin);
            lrt.anchorMax = new Vector2(0f, yMax);
            lrt.pivot = new Vector2(0f, 0.5f);
            lrt.sizeDelta = new Vector2(LabelWidth - 8f, 0f);
            lrt.anchoredPosition = new Vector2(8f, 0f);

            var laneGo = new GameObject("Lane_" + (TrackKind)i, typeof(RectTransform), typeof(Image));
            laneGo.transform.SetParent(_laneArea, false);
            var laneImg = laneGo.GetComponent<Image>();
            laneImg.color = new Color32(232, 227, 220, 255);
            // 空きレーンのクリックは親のこのビューへ伝わり、再生位置の移動になる
            var rt = laneGo.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, yMin);
            rt.anchorMax = new Vector2(1f, yMax);
            // Half the row gap is trimmed from each side, so neighbouring lanes end up 3 px apart.
            rt.offsetMin = new Vector2(0f, RowGap * 0.5f);
            rt.offsetMax = new Vector2(0f, -RowGap * 0.5f);
            _lanes[i] = rt;
        }

        var headGo = new GameObject("Playhead", typeof(RectTransform), typeof(Image));
        headGo.transform.SetParent(_laneArea, false);
        var headImg = headGo.GetComponent<Image>();
        headImg.color = new Color32(215, 103, 83, 255);
        // The playhead is created after the lanes, so it draws over the bars, but it ignores
        // raycasts and never blocks clicks or drags on what lies beneath it.
        headImg.raycastTarget = false;
        _playhead = headGo.GetComponent<RectTransform>();
        _playhead.anchorMin = new Vector2(0f, 0f);
        _playhead.anchorMax = new Vector2(0f, 1f);
        // Only the 2 px width and the full height are fixed here; the horizontal anchors are set
        // in UpdatePlayhead.
        _playhead.sizeDelta = new Vector2(2f, 0f);
    }

    /// <summary>クリップの全イベントでトラックを作り直す。clip が null なら空にする。</summary>
    public void BindClip(RM_ClipCandidatePlan clip, float playheadSourceSec)
    {
        _clip = clip;
        foreach (var lane in _lanes)
        {
            // Children are removed from the back. Unity's Destroy takes effect at the end of the
            // frame, so the old bars can briefly coexist with the new ones, but they are never
            // reused.
            for (int c = lane.childCount - 1; c >= 0; c--) Destroy(lane.GetChild(c).gameObject);
        }
        if (clip != null)
        {
            // Disabled entries are still drawn, only faded, so their list index stays valid for
            // edits.
            AddItems(TrackKind.Caption, clip.captions, x => x.enabled);
            AddItems(TrackKind.SideNote, clip.sideNotes, x => x.enabled);
            AddItems(TrackKind.Effect, clip.effects, x => x.enabled);
            AddItems(TrackKind.Sfx, clip.sfx, x => x.enabled);
            AddItems(TrackKind.Cut, clip.cutRanges, x => x.enabled);
        }
        // This also runs for a null clip, so the playhead gets hidden.
        UpdatePlayhead(playheadSourceSec);
    }

    public void UpdatePlayhead(float sourceSec)
    {
        if (_playhead == null) return;
        _playhead.gameObject.SetActive(_clip != null);
        // ToNorm clamps its result, so a time before the clip pins the playhead to the left edge
        // and a time after it pins it to the right. For example, a clip of 10–40 s with 55 s gives
        // x = 1.
        float x = ToNorm(sourceSec);
        _playhead.anchorMin = new Vector2(x, 0f);
        _playhead.anchorMax = new Vector2(x, 1f);
        // A zero offset centres the 2 px bar on the anchor line.
        _playhead.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Only presses and drags that reach the view itself scrub. A drag that starts on a bar is
    /// taken by that bar's Item, which also handles IDragHandler.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData) => Scrub(eventData);

    public void OnDrag(PointerEventData eventData) => Scrub(eventData);

    private void Scrub(PointerEventData eventData)
    {
        if (_clip == null) return;
        // Converts the screen point into lane-area local coordinates with the press camera; if the
        // conversion fails, the event is dropped.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_laneArea, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
        Rect r = _laneArea.rect;
        // For example, take a clip of 10–40 s (span 30) on a 600 px lane with the pointer 150 px
        // from the left edge. That gives norm 0.25 and reports 10 + 0.25 × 30 = 17.5 s. Points
        // beyond the lane clamp to the clip's start or end.
        float norm = r.width > 0f ? Mathf.Clamp01((local.x - r.xMin) / r.width) : 0f;
        OnScrubSourceSec?.Invoke(_clip.startSec + norm * ClipSpan);
    }

    /// <summary>
    /// The span is floored at 0.01 s so that an empty or reversed clip range doesn't divide by zero
    /// in ToNorm and ApplyDrag. With no clip bound it is 1.
    /// </summary>
    private float ClipSpan => _clip == null ? 1f : Mathf.Max(0.01f, _clip.endSec - _clip.startSec);

    private float ToNorm(float sourceSec) => _clip == null ? 0f : Mathf.Clamp01((sourceSec - _clip.startSec) / ClipSpan);

    private void AddItems<T>(TrackKind kind, List<T> list, Func<T, bool> isEnabled)
    {
        // A null list simply produces no bars on that track.
        if (list == null) return;
        for (int i = 0; i < list.Count; i++)
        {
            // Null entries are skipped without renumbering, so i stays the position in the clip's
            // list that TryGetTimes and SetTimes index.
            if (list[i] == null) continue;
            var go = new GameObject($"{kind}_{i}", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_lanes[(int)kind], false);
            Color col = TrackColors[(int)kind];
            // Disabled entries keep the track hue at 35% of its alpha; for example, 230 becomes
            // about 80 of 255.
            if (!isEnabled(list[i])) col.a *= 0.35f;
            go.GetComponent<Image>().color = col;
            var body = go.GetComponent<RectTransform>();
            // The bar itself gets an Item with edge 0, which moves the bar. AddEdge adds child
            // grips with edge -1 or 1 that share the same body, so dragging a grip resizes this
            // bar.
            go.AddComponent<Item>().Init(this, kind, i, 0, body);
            // 区間を持つものは両端に伸縮用のつまみを付ける（SE は時刻1点なので移動のみ）
            if (kind != TrackKind.Sfx)
            {
                AddEdge(body, kind, i, -1);
                AddEdge(body, kind, i, 1);
            }
            // The grips are anchored to the bar's own ends, so they follow it whenever PlaceItem
            // moves or stretches it.
            PlaceItem(body, kind, i);
        }
    }

    private void AddEdge(RectTransform body, TrackKind kind, int index, int edge)
    {
        var go = new GameObject(edge < 0 ? "EdgeStart" : "EdgeEnd", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(body, false);
        go.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.55f);
        var rt = go.GetComponent<RectTransform>();
        // x = 0 pins the grip to the bar's left end and x = 1 to its right end. The pivot matches,
        // so the 7 px grip extends inward and stays within the bar.
        float x = edge < 0 ? 0f : 1f;
        rt.anchorMin = new Vector2(x, 0f);
        rt.anchorMax = new Vector2(x, 1f);
        rt.pivot = new Vector2(x, 0.5f);
        rt.sizeDelta = new Vector2(EdgeHandleWidth, 0f);
        rt.anchoredPosition = Vector2.zero;
        go.AddComponent<Item>().Init(this, kind, index, edge, body);
    }

    private void PlaceItem(RectTransform rt, TrackKind kind, int index)
    {
        // An entry that fails the lookup is left where it was created.
        if (!TryGetTimes(kind, index, out float s, out float e)) return;
        // A sound effect has a single time, so it becomes a fixed 8 px marker centred on that
        // point instead of a stretched bar.
        if (kind == TrackKind.Sfx)
        {
            float x = ToNorm(s);
            rt.anchorMin = new Vector2(x, 0f);
            rt.anchorMax = new Vector2(x, 1f);
            rt.sizeDelta = new Vector2(8f, -4f);
        }
        else
        {
            rt.anchorMin = new Vector2(ToNorm(s), 0f);
            rt.anchorMax = new Vector2(ToNorm(e), 1f);
            // A ranged bar stretches between its normalized start and end anchors; -4 on the
            // height leaves 2 px free above and below inside the lane.
            rt.sizeDelta = new Vector2(0f, -4f);
        }
        rt.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Reads the current times of one entry and requires a bound clip. It returns false when the
    /// list is missing, the index is out of range or the entry is null, leaving both outputs at 0.
    /// For a sound effect, start and end are both atSec.
    /// </summary>
    private bool TryGetTimes(TrackKind kind, int index, out float start, out float end)
    {
        start = end = 0f;
        switch (kind)
        {
            case TrackKind.Caption when InRange(_clip.captions, index):
                start = _clip.captions[index].startSec;
                end = _clip.captions[index].endSec;
                return true;
            case TrackKind.SideNote when InRange(_clip.sideNotes, index):
                start = _clip.sideNotes[index].startSec;
                end = _clip.sideNotes[index].endSec;
                return true;
            case TrackKind.Effect when InRange(_clip.effects, index):
                start = _clip.effects[index].startSec;
                end = _clip.effects[index].endSec;
                return true;
            case TrackKind.Sfx when InRange(_clip.sfx, index):
                start = end = _clip.sfx[index].atSec;
                return true;
            case TrackKind.Cut when InRange(_clip.cutRanges, index):
                start = _clip.cutRanges[index].startSec;
                end = _clip.cutRanges[index].endSec;
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes back without any bounds check; ApplyDrag calls it only after TryGetTimes has
    /// confirmed that the entry exists. For a sound effect only start is stored.
    /// </summary>
    private void SetTimes(TrackKind kind, int index, float start, float end)
    {
        switch (kind)
        {
            case TrackKind.Caption:
                _clip.captions[index].startSec = start;
                _clip.captions[index].endSec = end;
                break;
            case TrackKind.SideNote:
                _clip.sideNotes[index].startSec = start;
                _clip.sideNotes[index].endSec = end;
                break;
            case TrackKind.Effect:
                _clip.effects[index].startSec = start;
                _clip.effects[index].endSec = end;
                break;
            case TrackKind.Sfx:
                _clip.sfx[index].atSec = start;
                break;
            case TrackKind.Cut:
                _clip.cutRanges[index].startSec = start;
                _clip.cutRanges[index].endSec = end;
                break;
        }
    }

    private static bool InRange<T>(List<T> list, int index) => list != null && index >= 0 && index < list.Count && list[index] != null;

    /// <summary>
    /// ドラッグ量（px）を秒に直して時刻を書き換える。クリップ区間の外へは出さず、
    /// 伸縮では最短長（発話・ツッコミ 0.15 秒、演出 0.12 秒、カット 0.25 秒）を保つ。
    /// </summary>
    private void ApplyDrag(TrackKind kind, int index, int edge, RectTransform body, float deltaPx, bool isFinal)
    {
        if (_clip == null || !TryGetTimes(kind, index, out float s, out float e)) return;
        float width = _laneArea.rect.width;
        // Converts pixels to seconds at the current scale: on a 600 px lane showing 30 s, a 20 px
        // drag is 1 s.
        float d = width > 0f ? deltaPx / width * ClipSpan : 0f;
        // Sound effects are points and have no minimum length; this value is used only by the
        // resize branches.
        float minLen = kind == TrackKind.Effect ? 0.12f : kind == TrackKind.Cut ? 0.25f : 0.15f;
        if (kind == TrackKind.Sfx)
        {
            // A marker moves freely but stays between the clip's start and end.
            s = e = Mathf.Clamp(s + d, _clip.startSec, _clip.endSec);
        }
        else if (edge < 0)
        {
            // The start grip cannot pass the clip start or come closer than minLen to the current
            // end. For a caption ending at 15 s, the start can go no later than 14.85 s.
            s = Mathf.Clamp(s + d, _clip.startSec, e - minLen);
        }
        else if (edge > 0)
        {
            // The end grip mirrors this: it stays at least minLen after the start and no later
            // than the clip end.
            e = Mathf.Clamp(e + d, s + minLen, _clip.endSec);
        }
        else
        {
            // A whole-bar move clamps the shift rather than each end, so the length is kept. With
            // a clip of 10–40 s and an item at 12–15 s, a drag of -5 s becomes -2 s and the item
            // lands at 10–13 s.
            d = Mathf.Clamp(d, _clip.startSec - s, _clip.endSec - e);
            s += d;
            e += d;
        }
        if (isFinal)
        {
            // 確定時は 0.01 秒単位にそろえる（手動カットの追加と同じ丸め）
            s = Mathf.Round(s * 100f) / 100f;
            // For example, 12.3456 becomes 12.35. Intermediate drag steps are written unrounded.
            e = Mathf.Round(e * 100f) / 100f;
        }
        SetTimes(kind, index, s, e);
        // The bar is placed again from the times just written, so it reflects the clamped clip
        // data rather than the raw pointer position.
        PlaceItem(body, kind, index);
        // This fires with isFinal false on each drag step and with true when the drag ends, so
        // listeners can preview during the drag and commit once.
        OnTimelineEdited?.Invoke(kind, index, isFinal);
    }

    /// <summary>トラック上のアイテム（edge 0 = 本体, -1 = 開始端, 1 = 終了端）。</summary>
    private sealed class Item : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RM_ClipTimelineView _view;
        private TrackKind _kind;
        private int _index;
        private int _edge;
        /// <summary>
        /// For the bar and for both of its grips this is the bar's rect, so a grip drag repositions
        /// its parent bar.
        /// </summary>
        private RectTransform _body;

        public void Init(RM_ClipTimelineView view, TrackKind kind, int index, int edge, RectTransform body)
        {
            _view = view;
            _kind = kind;
            _index = index;
            _edge = edge;
            _body = body;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A release that ends a drag is not reported as a selection, so moving a bar doesn't
            // also select it.
            if (!eventData.dragging) _view.OnItemSelected?.Invoke(_kind, _index);
        }

        public void OnBeginDrag(PointerEventData eventData) { }

        /// <summary>
        /// Only the horizontal movement since the previous event is used, and each call applies it
        /// to the times already written by the previous step.
        /// </summary>
        public void OnDrag(PointerEventData eventData) => _view.ApplyDrag(_kind, _index, _edge, _body, eventData.delta.x, false);

        public void OnEndDrag(PointerEventData eventData) => _view.ApplyDrag(_kind, _index, _edge, _body, eventData.delta.x, true);
    }
}
