// Engine stand-in: TextMesh Pro (TMPro) text, input field, dropdown and font assets; text size is estimated from character count and font size.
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
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, COLOR_HINTED = 4153, COLOR = 4149, RASTER_HINTED = 4105, RASTER = 4101, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }
    public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400, Baseline = 0x800, Geometry = 0x1000, Capline = 0x2000 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224, Converted = 65535
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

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
        public static TMP_FontAsset CreateFontAsset(Font font) => CreateFontAsset(font, 90, 9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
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
        public static float defaultFontSize => 36f;
        public static bool enableWordWrapping => true;
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex => Shader.PropertyToID("_MainTex");
        public static int ID_FaceColor => Shader.PropertyToID("_FaceColor");
        public static int ID_FaceDilate => Shader.PropertyToID("_FaceDilate");
        public static int ID_OutlineColor => Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth => Shader.PropertyToID("_OutlineWidth");
        public static int ID_OutlineSoftness => Shader.PropertyToID("_OutlineSoftness");
        public static int ID_UnderlayColor => Shader.PropertyToID("_UnderlayColor");
        public static int ID_UnderlayOffsetX => Shader.PropertyToID("_UnderlayOffsetX");
        public static int ID_UnderlayOffsetY => Shader.PropertyToID("_UnderlayOffsetY");
        public static int ID_UnderlayDilate => Shader.PropertyToID("_UnderlayDilate");
        public static int ID_UnderlaySoftness => Shader.PropertyToID("_UnderlaySoftness");
        public static string Keyword_Bevel => "BEVEL_ON";
        public static string Keyword_Glow => "GLOW_ON";
        public static string Keyword_Underlay => "UNDERLAY_ON";
        public static string Keyword_Outline => "OUTLINE_ON";
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spaceCount, wordCount, lineCount, pageCount;
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    // Text keeps its values; its size is estimated: a Latin character is 0.55 em wide, a CJK one 1 em, a line 1.2 em high.
    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        protected float m_fontSize = 36f;
        protected TMP_FontAsset m_fontAsset;
        protected Material m_sharedMaterial;
        TMP_TextInfo m_textInfo;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; m_sharedMaterial = null; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset?.material; set => m_sharedMaterial = value; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)((int)verticalAlignment | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)((int)horizontalAlignment | (int)value); }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool autoSizeTextContainer { get; set; }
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
        public float preferredWidth => Measure(m_text, MeasureSize, 0f).x;
        public float preferredHeight => Measure(m_text, MeasureSize, RectWidth).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, RectWidth, Mathf.Infinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, Mathf.Infinity);
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            new Vector2(Measure(text, MeasureSize, 0f).x, Measure(text, MeasureSize, float.IsInfinity(width) ? 0f : width).y);
        public float renderedWidth => Mathf.Min(Measure(m_text, m_fontSize, RectWidth).x, RectWidth > 0f ? RectWidth : float.MaxValue);
        public float renderedHeight => Measure(m_text, m_fontSize, RectWidth).y;

        bool Fits(float size)
        {
            var r = rectTransform.rect;
            var m = Measure(m_text, size, enableWordWrapping ? r.width : 0f);
            return m.y <= r.height + 0.01f && (enableWordWrapping || m.x <= r.width + 0.01f);
        }
        public bool isTextOverflowing => !string.IsNullOrEmpty(m_text) && !Fits(m_fontSize);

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
        public void UpdateMeshPadding() { }
        public override string ToString() => $"{name} ({GetType().Name}): {m_text}";
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public override Material materialForRendering => fontSharedMaterial;
    }

    // Typing is setting text: text raises onValueChanged (SetTextWithoutNotify does not); focus, submit and end-edit raise their events.
    public class TMP_InputField : Selectable, IUpdateSelectedHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ICancelHandler, IScrollHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }

        protected string m_Text = "";
        TMP_Text m_TextComponent;
        Graphic m_Placeholder;
        TMP_FontAsset m_GlobalFontAsset;
        float m_GlobalPointSize = 14f;
        int m_Caret, m_SelectAnchor;
        bool m_AllowInput;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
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
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public int selectionAnchorPosition { get => m_SelectAnchor; set => m_SelectAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }
        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }
        public void MoveTextStart(bool shift) { m_Caret = 0; if (!shift) m_SelectAnchor = 0; }
        public void MoveTextEnd(bool shift) { m_Caret = m_Text.Length; if (!shift) m_SelectAnchor = m_Caret; }
        public void SelectAll() { m_SelectAnchor = 0; m_Caret = m_Text.Length; }

        public void ForceLabelUpdate() => UpdateLabel();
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
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) { ActivateInputField(); return; }
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
        public virtual void OnCancel(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        public virtual void OnUpdateSelected(BaseEventData eventData) { }
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
        protected override void OnDisable() => DeactivateInputField();
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        [Serializable]
        public class OptionData
        {
            public string text { get; set; }
            public Sprite image { get; set; }
            public Color color { get; set; } = Color.white;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public OptionData(string text, Sprite image, Color color) { this.text = text; this.image = image; this.color = color; }
        }
        [Serializable] public class OptionDataList { public List<OptionData> options { get; set; } = new List<OptionData>(); }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        int m_Value;
        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_Text itemText { get; set; }
        public Image itemImage { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public float alphaFadeSpeed { get; set; } = 0.15f;
        public bool IsExpanded { get; private set; }
        public int value { get => m_Value; set => SetValue(value, true); }
        public void SetValueWithoutNotify(int input) => SetValue(input, false);
        void SetValue(int v, bool sendCallback)
        {
            if (v == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(v, placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) onValueChanged.Invoke(m_Value);
        }
        public void RefreshShownValue()
        {
            var data = options.Count > 0 && m_Value >= 0 ? options[Mathf.Clamp(m_Value, 0, options.Count - 1)] : new OptionData();
            if (captionText != null) captionText.text = data.text ?? "";
            if (captionImage != null) { captionImage.sprite = data.image; captionImage.color = data.color; captionImage.enabled = data.image != null; }
            if (placeholder != null) placeholder.enabled = options.Count == 0 || m_Value == -1;
        }
        public void AddOptions(List<OptionData> options) { this.options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { this.options.AddRange(options.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void AddOptions(List<Sprite> options) { this.options.AddRange(options.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void ClearOptions() { options.Clear(); m_Value = placeholder != null ? -1 : 0; RefreshShownValue(); }
        public void Show() { if (IsActive() && IsInteractable()) IsExpanded = true; }
        public void Hide() => IsExpanded = false;
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
        public virtual void OnCancel(BaseEventData eventData) => Hide();
    }
}
