// Engine stand-in: TextMesh Pro (TMPro) text, input field and font assets; text size is estimated from character count and font size.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right, MidlineLeft, MidlineRight }
    public enum FontStyles { Normal, Bold, Italic }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum AtlasPopulationMode { Dynamic }

    [Serializable]
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }

    public abstract class TMP_Asset : UnityEngine.Object
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        /// <summary>
        /// The size, padding, atlas and mode arguments are ignored: the result carries only the
        /// font's name and a new material, with no glyph atlas, unlike TextMesh Pro.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true) =>
            font == null ? null : Named(font.name);
        internal static TMP_FontAsset Named(string name) => new TMP_FontAsset
        {
            name = name,
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" }
        };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;
        /// <summary>
        /// A fixed font name in this stub, unlike TextMesh Pro, which takes the default font from
        /// its settings asset.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => _default ??= TMP_FontAsset.Named("LiberationSans SDF");
    }

    public static class ShaderUtilities
    {
        public static int ID_FaceColor => Shader.PropertyToID("_FaceColor");
        public static int ID_FaceDilate => Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor => Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth => Shader.PropertyToID("_OutlineWidth");
        public static int ID_UnderlayColor => Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX => Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY => Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate => Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness => Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Underlay => "UNDERLAY_ON";
        public static string Keyword_Outline => "OUTLINE_ON";
    }

    // Text keeps its values; its size is estimated: a Latin character is 0.55 em wide, a CJK one 1 em, a line 1.2 em high.
    public abstract class TMP_Text : Graphic
    {
        string _text = "";
        TMP_FontAsset _font;
        Material _sharedMaterial;
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get => _font; set { _font = value; _sharedMaterial = null; } }
        public virtual Material fontSharedMaterial { get => _sharedMaterial != null ? _sharedMaterial : _font?.material; set => _sharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        /// <summary>
        /// Style, alignment, overflow, gradient and outline values are only stored; no mesh is
        /// built, so unlike TextMesh Pro they change neither drawing nor the estimated size.
        /// </summary>
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        bool Wraps => textWrappingMode != TextWrappingModes.NoWrap;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        void Awake() { if (_font == null) _font = TMP_Settings.defaultFontAsset; }

        static bool IsWide(char c) => (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF)
            || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsHighSurrogate(c);
        static readonly Regex Tags = new Regex(@"<(/?[a-zA-Z#][^<>]*|/)>");
        /// <summary>
        /// Tags are removed without being applied, so size, spacing and other tags do not change
        /// the estimate, unlike TextMesh Pro.
        /// </summary>
        string Visible(string s) => richText ? Tags.Replace(s.Replace("<br>", "\n"), "") : s;
        float CharWidth(char c, float size) => char.IsLowSurrogate(c) ? 0f : size * ((IsWide(c) ? 1f : 0.55f) + characterSpacing * 0.01f);

        // The lines the text breaks into at the given width (NoWrap or width <= 0: only at line breaks), with each line's width.
        List<float> LineWidths(string s, float size, float maxWidth)
        {
            var lines = new List<float>();
            bool wrap = Wraps && maxWidth > 0f;
            foreach (var line in Visible(s).Replace("\r\n", "\n").Split('\n'))
            {
                float w = 0f, atSpace = -1f;
                foreach (char c in line)
                {
                    float cw = CharWidth(c, size);
                    if (wrap && w + cw > maxWidth + 0.01f && w > 0f && !char.IsWhiteSpace(c))
                    {
                        if (atSpace > 0f && !IsWide(c)) { lines.Add(atSpace); w -= atSpace; }
                        else { lines.Add(w); w = 0f; }
                        atSpace = -1f;
                    }
                    if (c == ' ') atSpace = w;
                    w += cw;
                }
                lines.Add(w);
            }
            return lines;
        }
        Vector2 Measure(string s, float size, float maxWidth)
        {
            var lines = LineWidths(s ?? "", size, maxWidth);
            float width = lines.Count == 0 ? 0f : lines.Max();
            float height = lines.Count * size * 1.2f + Mathf.Max(0, lines.Count - 1) * lineSpacing * size * 0.01f;
            if (string.IsNullOrEmpty(s)) height = 0f;
            return new Vector2(width, height);
        }
        float MeasureSize => enableAutoSizing ? fontSizeMax : fontSize;

        // Preferred width is the unwrapped width; preferred height wraps at the given (or the rect's) width.
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            new Vector2(Measure(text, MeasureSize, 0f).x, Measure(text, MeasureSize, float.IsInfinity(width) ? 0f : width).y);

        bool Fits(float size)
        {
            var r = rectTransform.rect;
            var m = Measure(_text, size, Wraps ? r.width : 0f);
            return m.y <= r.height + 0.01f && (Wraps || m.x <= r.width + 0.01f);
        }

        // Auto-size picks the largest size between min and max (0.1 steps) at which the text fits its rect.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Apart from auto-sizing nothing happens here, unlike TextMesh Pro, which regenerates
            // the text mesh.
            if (!enableAutoSizing) return;
            float lo = fontSizeMin, hi = fontSizeMax;
            if (Fits(hi)) lo = hi;
            else for (int i = 0; i < 20 && hi - lo > 0.1f; i++) { float mid = (lo + hi) / 2f; if (Fits(mid)) lo = mid; else hi = mid; }
            fontSize = Mathf.Floor(lo * 10f) / 10f;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Typing is setting text: text raises onValueChanged (SetTextWithoutNotify does not); selecting the field focuses it.
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        TMP_Text _textComponent;
        Graphic _placeholder;
        TMP_FontAsset _fontAsset;
        float _pointSize = 14f;
        int _caret, _selectAnchor;
        bool _focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public LineType lineType { get; set; }
        /// <summary>
        /// Stored but applied nowhere in this stub; TextMesh Pro enforces the limit on typed text.
        /// </summary>
        public int characterLimit { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get => _textComponent; set { _textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => _placeholder; set { _placeholder = value; UpdateLabel(); } }
        public TMP_FontAsset fontAsset
        {
            get => _fontAsset;
            set { _fontAsset = value; if (_textComponent != null) _textComponent.font = value; if (_placeholder is TMP_Text p) p.font = value; }
        }
        public float pointSize
        {
            get => _pointSize;
            set { _pointSize = Mathf.Max(0, value); if (_textComponent != null) _textComponent.fontSize = _pointSize; if (_placeholder is TMP_Text p) p.fontSize = _pointSize; }
        }
        public bool isFocused => _focused;

        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        void SetText(string value, bool notify)
        {
            if (_text == value) return;
            _text = (value ?? "").Replace("\0", string.Empty);
            _caret = Mathf.Min(_caret, _text.Length); _selectAnchor = Mathf.Min(_selectAnchor, _text.Length);
            if (notify) onValueChanged.Invoke(_text);
            UpdateLabel();
        }

        public int caretPosition { get => _caret; set { _caret = Mathf.Clamp(value, 0, _text.Length); _selectAnchor = _caret; } }
        public int selectionAnchorPosition => _selectAnchor;
        public int selectionFocusPosition => _caret;

        void UpdateLabel()
        {
            if (_textComponent != null) _textComponent.text = _text;
            if (_placeholder != null) _placeholder.enabled = string.IsNullOrEmpty(_text);
        }

        // Focusing selects the whole text.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            _focused = true;
            _selectAnchor = 0;
            _caret = _text.Length;
        }
        public void DeactivateInputField() => _focused = false;
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        void OnDisable() => DeactivateInputField();
    }
}
