/*
 * Holds a fixed table of four visual presets and turns user-chosen color names into concrete Unity
 * colors. Each preset carries colors for the title bar and four bubble variants, plus an effect
 * scale. Get looks a preset up by id and falls back to the first entry. ResolveCaptionPalette
 * combines a color name, an outline style and a preset into one CaptionPalette. ResolveTextColor
 * and ResolveHighlightColor map the same color names to single colors, depending on whether the
 * background is dark. Every resolver lowercases the color name and treats null or whitespace as
 * "white", so unknown names land in each switch's default branch.
 */
using UnityEngine;

/// <summary>
/// ショートクリップの見た目プリセット。タイトル・吹き出し・エフェクトの見た目をまとめて切り替える。
/// </summary>
public static class RM_ClipPresetCatalog
{
    /// <summary>
    /// Immutable bundle of one preset's colors, each an RGBA Color with components from 0 to 1.
    /// EffectScale ranges from 0.55 ("simple") to 1.2 ("hype_game") in the table below.
    /// </summary>
    public readonly struct PresetVisuals
    {
        public readonly string Id;
        public readonly string DisplayNameJa;
        public readonly Color TitleBarBg;
        public readonly Color TitleBarAccent;
        public readonly Color TitleTextColor;
        public readonly Color BubbleBg;
        public readonly Color BubbleBorder;
        public readonly Color ShoutBg;
        public readonly Color ShoutBorder;
        public readonly Color TsukkomiBg;
        public readonly Color TsukkomiBorder;
        public readonly Color ThoughtBg;
        public readonly Color ThoughtBorder;
        public readonly float EffectScale;

        public PresetVisuals(
            string id,
            string displayNameJa,
            Color titleBarBg,
            Color titleBarAccent,
            Color titleTextColor,
            Color bubbleBg,
            Color bubbleBorder,
            Color shoutBg,
            Color shoutBorder,
            Color tsukkomiBg,
            Color tsukkomiBorder,
            Color thoughtBg,
            Color thoughtBorder,
            float effectScale)
        {
            Id = id;
            DisplayNameJa = displayNameJa;
            TitleBarBg = titleBarBg;
            TitleBarAccent = titleBarAccent;
            TitleTextColor = titleTextColor;
            BubbleBg = bubbleBg;
            BubbleBorder = bubbleBorder;
            ShoutBg = shoutBg;
            ShoutBorder = shoutBorder;
            TsukkomiBg = tsukkomiBg;
            TsukkomiBorder = tsukkomiBorder;
            ThoughtBg = thoughtBg;
            ThoughtBorder = thoughtBorder;
            EffectScale = effectScale;
        }
    }

    /// <summary>
    /// Order matters: index 0 ("pop_chat") is what Get returns for any unmatched id. Get matches
    /// these Id strings ignoring case, but ResolveCaptionPalette compares them exactly, so a preset
    /// passed there should come from this table.
    /// </summary>
    public static readonly PresetVisuals[] Presets =
    {
        new PresetVisuals(
            "pop_chat",
            "ポップ雑談",
            titleBarBg: new Color(0.11f, 0.13f, 0.22f, 0.92f),
            titleBarAccent: new Color(1f, 0.78f, 0.16f, 1f),
            titleTextColor: Color.white,
            bubbleBg: new Color(1f, 0.99f, 0.95f, 0.97f),
            bubbleBorder: new Color(0.96f, 0.42f, 0.56f, 1f),
            shoutBg: new Color(1f, 0.93f, 0.2f, 0.98f),
            shoutBorder: new Color(0.92f, 0.14f, 0.18f, 1f),
            tsukkomiBg: new Color(0.12f, 0.24f, 0.56f, 0.96f),
            tsukkomiBorder: new Color(0.32f, 0.85f, 1f, 1f),
            thoughtBg: new Color(0.95f, 0.97f, 1f, 0.94f),
            thoughtBorder: new Color(0.56f, 0.68f, 0.9f, 1f),
            effectScale: 1f),
        new PresetVisuals(
            "hype_game",
            "ハイテンション実況",
            titleBarBg: new Color(0.14f, 0.06f, 0.1f, 0.94f),
            titleBarAccent: new Color(1f, 0.26f, 0.22f, 1f),
            titleTextColor: new Color(1f, 0.96f, 0.82f, 1f),
            bubbleBg: new Color(0.12f, 0.13f, 0.18f, 0.95f),
            bubbleBorder: new Color(1f, 0.76f, 0.12f, 1f),
            shoutBg: new Color(0.96f, 0.16f, 0.16f, 0.98f),
            shoutBorder: new Color(1f, 0.92f, 0.18f, 1f),
            tsukkomiBg: new Color(1f, 0.84f, 0.12f, 0.98f),
            tsukkomiBorder: new Color(0.12f, 0.12f, 0.14f, 1f),
            thoughtBg: new Color(0.18f, 0.2f, 0.3f, 0.92f),
            thoughtBorder: new Color(0.52f, 0.74f, 1f, 1f),
            effectScale: 1.2f),
        new PresetVisuals(
            "soft_chill",
            "ゆるふわ",
            titleBarBg: new Color(0.99f, 0.95f, 0.96f, 0.93f),
            titleBarAccent: new Color(0.96f, 0.62f, 0.74f, 1f),
            titleTextColor: new Color(0.26f, 0.18f, 0.24f, 1f),
            bubbleBg: new Color(1f, 0.98f, 0.99f, 0.96f),
            bubbleBorder: new Color(0.95f, 0.6f, 0.75f, 1f),
            shoutBg: new Color(1f, 0.91f, 0.62f, 0.97f),
            shoutBorder: new Color(0.95f, 0.44f, 0.38f, 1f),
            tsukkomiBg: new Color(0.88f, 0.96f, 1f, 0.96f),
            tsukkomiBorder: new Color(0.42f, 0.76f, 0.94f, 1f),
            thoughtBg: new Color(0.96f, 0.94f, 1f, 0.94f),
            thoughtBorder: new Color(0.72f, 0.62f, 0.94f, 1f),
            effectScale: 0.8f),
        new PresetVisuals(
            "simple",
            "シンプル",
            titleBarBg: new Color(0.08f, 0.09f, 0.11f, 0.88f),
            titleBarAccent: new Color(0.32f, 0.82f, 0.72f, 1f),
            titleTextColor: Color.white,
            bubbleBg: new Color(1f, 1f, 1f, 0.94f),
            bubbleBorder: new Color(0.22f, 0.24f, 0.28f, 1f),
            shoutBg: new Color(1f, 0.94f, 0.36f, 0.96f),
            shoutBorder: new Color(0.84f, 0.2f, 0.2f, 1f),
            tsukkomiBg: new Color(0.15f, 0.2f, 0.28f, 0.94f),
            tsukkomiBorder: new Color(0.85f, 0.9f, 0.96f, 1f),
            thoughtBg: new Color(0.95f, 0.96f, 0.98f, 0.9f),
            thoughtBorder: new Color(0.6f, 0.64f, 0.7f, 1f),
            effectScale: 0.55f)
    };

    /// <summary>
    /// Linear scan with an ordinal case-insensitive comparison, so "Hype_Game" finds "hype_game". A
    /// null, empty or unknown id matches nothing and falls through to the default preset, so
    /// callers always receive a usable preset.
    /// </summary>
    public static PresetVisuals Get(string presetStyle)
    {
        for (var i = 0; i < Presets.Length; i++)
        {
            if (string.Equals(Presets[i].Id, presetStyle, System.StringComparison.OrdinalIgnoreCase))
            {
                return Presets[i];
            }
        }

        return Presets[0];
    }

    /// <summary>
    /// Result of ResolveCaptionPalette: two face colors, an inner and an outer stroke, a shadow,
    /// and the highlight as a hex string rather than a Color.
    /// </summary>
    public readonly struct CaptionPalette
    {
        public readonly Color FaceTop;
        public readonly Color FaceBottom;
        public readonly Color InnerStroke;
        public readonly Color OuterStroke;
        public readonly Color ShadowColor;
        public readonly string HighlightHex;

        public CaptionPalette(Color faceTop, Color faceBottom, Color innerStroke, Color outerStroke, Color shadowColor, string highlightHex)
        {
            FaceTop = faceTop;
            FaceBottom = faceBottom;
            InnerStroke = innerStroke;
            OuterStroke = outerStroke;
            ShadowColor = shadowColor;
            HighlightHex = highlightHex;
        }
    }

    /// <summary>
    /// 「カラー＋縁取り＋吹き出し」の選択を吹き出し用のパレットへ変換する。
    /// color=white（既定）は縁取りスタイルから自動で見た目を決め、色を指定した場合はスタイルによらず配色に従う。
    /// </summary>
    public static CaptionPalette ResolveCaptionPalette(string colorPreset, string style, PresetVisuals preset)
    {
        // Color and style are lowercased but not trimmed, so " red" with a leading space is not
        // "red" and falls to the default palette.
        var c = string.IsNullOrWhiteSpace(colorPreset) ? "white" : colorPreset.ToLowerInvariant();
        var s = string.IsNullOrWhiteSpace(style) ? "normal" : style.ToLowerInvariant();
        // Shared by every branch: all palettes use the same 72% alpha black shadow, and innerDark
        // serves as either the inner or the outer stroke.
        var shadow = new Color(0f, 0f, 0f, 0.72f);
        var innerDark = new Color(0.06f, 0.07f, 0.11f, 1f);

        // 色未指定（white）のときは縁取りスタイルから配色を決める。
        if (c == "white" && s == "shout")
        {
            // The style changes the result only here, when no color was chosen and the style is
            // "shout". For example, ("", "SHOUT", pop_chat) becomes c = "yellow", and the same
            // call with hype_game becomes "red". Any other style leaves c unchanged.
            c = preset.Id == "hype_game" ? "red" : "yellow";
        }

        switch (c)
        {
            case "yellow":
                // Yellow puts the dark stroke inside and a near-white stroke outside, with a red
                // highlight. The other named colors reverse this, with a white inner stroke and a
                // dark outer stroke.
                return new CaptionPalette(
                    faceTop: new Color(1f, 0.99f, 0.56f, 1f),
                    faceBottom: new Color(1f, 0.68f, 0.02f, 1f),
                    innerStroke: innerDark,
                    outerStroke: new Color(1f, 1f, 1f, 0.96f),
                    shadowColor: shadow,
                    highlightHex: "#FF3B30");
            case "red":
                return new CaptionPalette(
                    faceTop: new Color(1f, 0.42f, 0.36f, 1f),
                    faceBottom: new Color(0.86f, 0.05f, 0.12f, 1f),
                    innerStroke: Color.white,
                    outerStroke: innerDark,
                    shadowColor: shadow,
                    highlightHex: "#FFF03A");
            case "cyan":
                return new CaptionPalette(
                    faceTop: new Color(0.58f, 0.98f, 1f, 1f),
                    faceBottom: new Color(0.04f, 0.62f, 0.98f, 1f),
                    innerStroke: Color.white,
                    outerStroke: new Color(0.04f, 0.12f, 0.28f, 1f),
                    shadowColor: shadow,
                    highlightHex: "#FFF03A");
            case "pink":
                return new CaptionPalette(
                    faceTop: new Color(1f, 0.68f, 0.88f, 1f),
                    faceBottom: new Color(0.96f, 0.18f, 0.52f, 1f),
                    innerStroke: Color.white,
                    outerStroke: new Color(0.24f, 0.04f, 0.14f, 1f),
                    shadowColor: shadow,
                    highlightHex: "#FFF03A");
            case "purple":
                return new CaptionPalette(
                    faceTop: new Color(0.86f, 0.7f, 1f, 1f),
                    faceBottom: new Color(0.5f, 0.22f, 0.92f, 1f),
                    innerStroke: Color.white,
                    outerStroke: new Color(0.11f, 0.04f, 0.24f, 1f),
                    shadowColor: shadow,
                    highlightHex: "#FFE84D");
            default:
                // 既定の見た目（ポップ雑談は青フチ、ハイテンションは赤フチ、ゆるふわはピンクフチ、シンプルは黒フチ）。
                Color edge;
                // Only the outer stroke depends on the preset. Every id other than the three
                // listed, including "pop_chat", gets the blue edge.
                switch (preset.Id)
                {
                    case "hype_game":
                        edge = new Color(0.82f, 0.12f, 0.18f, 1f);
                        break;
                    case "soft_chill":
                        edge = new Color(0.86f, 0.36f, 0.56f, 1f);
                        break;
                    case "simple":
                        edge = new Color(0.08f, 0.1f, 0.14f, 1f);
                        break;
                    default:
                        edge = new Color(0.14f, 0.28f, 0.68f, 1f);
                        break;
                }

                // "white" and any unrecognized color name end up here with a white face fading to
                // a pale blue-white, whatever the preset.
                return new CaptionPalette(
                    faceTop: Color.white,
                    faceBottom: new Color(0.93f, 0.96f, 1f, 1f),
                    innerStroke: innerDark,
                    outerStroke: edge,
                    shadowColor: shadow,
                    highlightHex: "#FFE838");
        }
    }

    /// <summary>
    /// カラー選択を具体的な文字色へ解決する。背景が暗いときは明るめ、明るいときは濃いめの色を返す。
    /// </summary>
    public static Color ResolveTextColor(string colorPreset, bool darkBackground)
    {
        // Unlike ResolveCaptionPalette, this ignores style and preset. Each named color has a
        // brighter variant for dark backgrounds and a deeper one for light backgrounds.
        var c = string.IsNullOrWhiteSpace(colorPreset) ? "white" : colorPreset.ToLowerInvariant();
        switch (c)
        {
            case "yellow":
                return darkBackground ? new Color(1f, 0.92f, 0.22f, 1f) : new Color(0.76f, 0.44f, 0f, 1f);
            case "red":
                return darkBackground ? new Color(1f, 0.34f, 0.34f, 1f) : new Color(0.84f, 0.12f, 0.16f, 1f);
            case "cyan":
                return darkBackground ? new Color(0.36f, 0.94f, 1f, 1f) : new Color(0.06f, 0.46f, 0.66f, 1f);
            case "pink":
                return darkBackground ? new Color(1f, 0.58f, 0.8f, 1f) : new Color(0.82f, 0.18f, 0.48f, 1f);
            case "purple":
                return darkBackground ? new Color(0.82f, 0.62f, 1f, 1f) : new Color(0.46f, 0.2f, 0.74f, 1f);
            default:
                // "white" and unknown names: pure white on dark backgrounds, near-black on light
                // ones.
                return darkBackground ? Color.white : new Color(0.14f, 0.14f, 0.18f, 1f);
        }
    }

    /// <summary>
    /// 強調に使うアクセント色（黄・赤は対比色、それ以外は背景の明暗で切り替える）。
    /// </summary>
    public static Color ResolveHighlightColor(string colorPreset, bool darkBackground)
    {
        var c = string.IsNullOrWhiteSpace(colorPreset) ? "white" : colorPreset.ToLowerInvariant();
        // Yellow and red get a fixed contrasting accent regardless of background: yellow text is
        // highlighted in red-orange and red text in yellow.
        switch (c)
        {
            case "yellow": return new Color(1f, 0.32f, 0.24f, 1f);
            case "red": return new Color(1f, 0.92f, 0.18f, 1f);
        }

        // Every other name, including "white", picks its accent from the background alone. For
        // example, ("cyan", true) yields the yellow accent, and ("cyan", false) yields the
        // red-pink one.
        return darkBackground ? new Color(1f, 0.88f, 0.16f, 1f) : new Color(0.9f, 0.18f, 0.28f, 1f);
    }
}
