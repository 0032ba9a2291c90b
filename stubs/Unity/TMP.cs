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
    public enum GlyphRenderMode { SDFAA = 4165 }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513, Center = 514, Right = 516,
        MidlineLeft = 4097, MidlineRight = 4100
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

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
        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight,
            AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true) =>
            font == null ? null : Named(font.name, atlasPopulationMode, font);
        internal static TMP_FontAsset Named(string name, AtlasPopulationMode mode = AtlasPopulationMode.Static, Font source = null) => new TMP_FontAsset
        {
            name = name, atlasPopulationMode = mode, sourceFontFile = source,
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" }
        };
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;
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

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spaceCount, wordCount, lineCount, pageCount;
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    // Text keeps its values; its size is estimated: a Latin character is 0.55 em wide, a CJK one 1 em, a line 1.2 em high.
    public abstract class TMP_Text : Graphic
    {
        protected string m_text = "";
        protected float m_fontSize = 36f;
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;
        TMP_TextInfo m_textInfo;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; m_sharedMaterial = null; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset?.material; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public bool havePropertiesChanged { get; set; }
        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo(this);

        protected override void Awake() { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; }

        static bool IsWide(char c) => (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF)
            || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsHighSurrogate(c);
        static readonly Regex Tags = new Regex(@"<(/?[a-zA-Z#][^<>]*|/)>");
        string Visible(string s) => richText ? Tags.Replace(s.Replace("<br>", "\n"), "") : s;
        float CharWidth(char c, float size) => char.IsLowSurrogate(c) ? 0f : size * ((IsWide(c) ? 1f : 0.55f) + characterSpacing * 0.01f);

        // The lines the text breaks into at the given width (NoWrap or width <= 0: only at line breaks), with each line's width.
        List<float> LineWidths(string s, float size, float maxWidth)
        {
            var lines = new List<float>();
            bool wrap = enableWordWrapping && maxWidth > 0f;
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
            var lines = LineWidths(s ?? "", size, maxWidth - margin.x - margin.z);
            float width = lines.Count == 0 ? 0f : lines.Max();
            float height = lines.Count * size * 1.2f + Mathf.Max(0, lines.Count - 1) * lineSpacing * size * 0.01f;
            if (string.IsNullOrEmpty(s)) height = 0f;
            return new Vector2(width + margin.x + margin.z, height + margin.y + margin.w);
        }
        float MeasureSize => enableAutoSizing ? fontSizeMax : m_fontSize;
        float RectWidth => rectTransform.rect.width;

        // Preferred width is the unwrapped width; preferred height wraps at the given (or the rect's) width.
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            new Vector2(Measure(text, MeasureSize, 0f).x, Measure(text, MeasureSize, float.IsInfinity(width) ? 0f : width).y);

        bool Fits(float size)
        {
            var r = rectTransform.rect;
            var m = Measure(m_text, size, enableWordWrapping ? r.width : 0f);
            return m.y <= r.height + 0.01f && (enableWordWrapping || m.x <= r.width + 0.01f);
        }

        // Auto-size picks the largest size between min and max (0.1 steps) at which the text fits its rect.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (enableAutoSizing)
            {
                float lo = fontSizeMin, hi = fontSizeMax;
                if (Fits(hi)) lo = hi;
                else for (int i = 0; i < 20 && hi - lo > 0.1f; i++) { float mid = (lo + hi) / 2f; if (Fits(mid)) lo = mid; else hi = mid; }
                m_fontSize = Mathf.Floor(lo * 10f) / 10f;
            }
            var lines = LineWidths(m_text, m_fontSize, enableWordWrapping ? RectWidth - margin.x - margin.z : 0f);
            var visible = Visible(m_text);
            var info = textInfo;
            info.characterCount = visible.Count(c => c != '\n' && !char.IsLowSurrogate(c));
            info.spaceCount = visible.Count(c => c == ' ');
            info.wordCount = visible.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            info.lineCount = m_text.Length == 0 ? 0 : lines.Count;
            info.pageCount = 1;
            havePropertiesChanged = false;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Typing is setting text: text raises onValueChanged (SetTextWithoutNotify does not); focus, submit and end-edit raise their events.
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Password = 7, Pin }
        public enum InputType { Password = 2 }
        public enum LineType { SingleLine }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        protected string m_Text = "";
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        TMP_FontAsset m_GlobalFontAsset;
        float m_GlobalPointSize = 14f;
        int m_Caret, m_SelectAnchor;
        bool m_AllowInput;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public bool onFocusSelectAll { get; set; } = true;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public TMP_FontAsset fontAsset
        {
            get => m_GlobalFontAsset;
            set { m_GlobalFontAsset = value; if (m_TextComponent != null) m_TextComponent.font = value; if (m_Placeholder is TMP_Text p) p.font = value; }
        }
        public float pointSize
        {
            get => m_GlobalPointSize;
            set { m_GlobalPointSize = Mathf.Max(0, value); if (m_TextComponent != null) m_TextComponent.fontSize = m_GlobalPointSize; if (m_Placeholder is TMP_Text p) p.fontSize = m_GlobalPointSize; }
        }
        public bool isFocused => m_AllowInput;

        public string text { get => m_Text; set => SetText(value, true); }
        public virtual void SetTextWithoutNotify(string input) => SetText(input, false);
        protected virtual void SetText(string value, bool sendCallback = true)
        {
            if (m_Text == value) return;
            m_Text = (value ?? "").Replace("\0", string.Empty);
            m_Caret = Mathf.Min(m_Caret, m_Text.Length); m_SelectAnchor = Mathf.Min(m_SelectAnchor, m_Text.Length);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        public int caretPosition { get => m_Caret; set { m_Caret = Mathf.Clamp(value, 0, m_Text.Length); m_SelectAnchor = m_Caret; } }
        public int selectionAnchorPosition { get => m_SelectAnchor; set => m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }
        public void MoveTextEnd(bool shift) { m_Caret = m_Text.Length; if (!shift) m_SelectAnchor = m_Caret; }
        public void SelectAll() { m_SelectAnchor = 0; m_Caret = m_Text.Length; }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin || inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_AllowInput = true;
            if (onFocusSelectAll) SelectAll(); else MoveTextEnd(false);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (clearSelection) m_SelectAnchor = m_Caret;
            onEndEdit.Invoke(m_Text);
        }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(m_Text); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); onDeselect.Invoke(m_Text); }
        protected override void OnDisable() => DeactivateInputField();
    }
}
