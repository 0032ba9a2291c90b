using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// クリップエディタとステージ描画で使う UI スプライトを手続き生成してキャッシュする。
/// どれも白（＋一部は濃い縁）で描き、Image.color で着色して使う。
/// Sliced 用のものは角が 9 スライスの枠に収まるよう border を設定する。
/// </summary>
public static class RM_ClipGraphicsFactory
{
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

    public static Sprite GetUiButtonFillSprite() => Get("ui_button_fill", 32, 32, 12f, (x, y) => RoundRect(x, y, 32, 32, 9f) ? Color.white : Clear);

    public static Sprite GetUiButtonOutlineSprite() => Get("ui_button_outline", 32, 32, 12f,
        (x, y) => RoundRect(x, y, 32, 32, 9f) && !RoundRect(x - 2f, y - 2f, 28, 28, 7f) ? Color.white : Clear);

    public static Sprite GetUiCardSprite() => Get("ui_card", 48, 48, 18f, (x, y) => RoundRect(x, y, 48, 48, 14f) ? Color.white : Clear);

    public static Sprite GetUiInputFieldSprite() => Get("ui_input", 32, 32, 10f, (x, y) => RoundRect(x, y, 32, 32, 7f) ? Color.white : Clear);

    public static Sprite GetUiSliderTrackSprite() => Get("ui_slider_track", 32, 16, 8f, (x, y) => RoundRect(x, y, 32, 16, 8f) ? Color.white : Clear);

    public static Sprite GetCircleDotSprite() => Get("circle_dot", 32, 32, 0f, (x, y) => Circle(x, y, 16f, 16f, 15.5f) ? Color.white : Clear);

    public static Sprite GetBadgePillSprite() => Get("badge_pill", 64, 32, 16f, (x, y) => RoundRect(x, y, 64, 32, 16f) ? Color.white : Clear);

    /// <summary>バラエティ番組風の帯: 角を斜めに落とした板。</summary>
    public static Sprite GetVarietyRibbonSprite() => Get("variety_ribbon", 64, 64, 20f, (x, y) =>
    {
        const float cut = 14f;
        bool inside = x + y >= cut && (64f - x) + (64f - y) >= cut && x + (64f - y) >= cut * 0.5f && (64f - x) + y >= cut * 0.5f;
        return inside ? Color.white : Clear;
    });

    /// <summary>柔らかい円形の光（中心ほど濃い）。</summary>
    public static Sprite GetGlowBlobSprite() => Get("glow_blob", 64, 64, 0f, (x, y) =>
    {
        float d = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f)) / 32f;
        float a = Mathf.Clamp01(1f - d);
        return new Color(1f, 1f, 1f, a * a);
    });

    /// <summary>漫画の吹き出し本体: 白い角丸に濃い縁取り。</summary>
    public static Sprite GetComicBubbleSprite() => Get("comic_bubble", 96, 96, 36f, (x, y) =>
    {
        if (!RoundRect(x, y, 96, 96, 30f)) return Clear;
        return RoundRect(x - 4f, y - 4f, 88, 88, 26f) ? Color.white : new Color(0.08f, 0.08f, 0.1f, 1f);
    });

    /// <summary>吹き出しのしっぽ: 上辺が広く下へ尖る三角形（40x34）。</summary>
    public static Sprite GetBubbleTailSprite() => Get("bubble_tail", 40, 34, 0f,
        (x, y) => Mathf.Abs(x - 20f) / 20f <= y / 34f ? Color.white : Clear);

    /// <summary>もこもこした雲形（Simple で伸縮して使う）。</summary>
    public static Sprite GetThoughtCloudSprite() => Get("thought_cloud", 128, 96, 0f, (x, y) =>
    {
        bool inside = RoundRect(x - 14f, y - 18f, 100, 52, 26f)
            || Circle(x, y, 36f, 56f, 24f) || Circle(x, y, 66f, 66f, 28f) || Circle(x, y, 96f, 56f, 22f)
            || Circle(x, y, 24f, 36f, 18f) || Circle(x, y, 104f, 36f, 18f) || Circle(x, y, 62f, 26f, 24f);
        return inside ? Color.white : Clear;
    });

    private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);

    /// <summary>Draws with 4x4 supersampling so edges are smooth; the colour is the mean of the covered samples.</summary>
    private static Sprite Get(string key, int width, int height, float border, Func<float, float, Color> shape)
    {
        if (Cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;

        var pixels = new Color32[width * height];
        for (int py = 0; py < height; py++)
        {
            for (int px = 0; px < width; px++)
            {
                float r = 0f, g = 0f, b = 0f, covered = 0f;
                for (int sy = 0; sy < 4; sy++)
                {
                    for (int sx = 0; sx < 4; sx++)
                    {
                        Color c = shape(px + (sx + 0.5f) / 4f, py + (sy + 0.5f) / 4f);
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; covered += c.a;
                    }
                }
                pixels[py * width + px] = covered > 0f
                    ? (Color32)new Color(r / covered, g / covered, b / covered, covered / 16f)
                    : new Color32(255, 255, 255, 0);
            }
        }

        var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "RM_Clip_" + key };
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(pixels);
        tex.Apply(false, false);

        Sprite sprite = Sprite.Create(tex, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        sprite.name = key;
        Cache[key] = sprite;
        return sprite;
    }

    private static bool RoundRect(float x, float y, int w, int h, float radius)
    {
        if (x < 0f || y < 0f || x > w || y > h) return false;
        float cx = Mathf.Clamp(x, radius, w - radius);
        float cy = Mathf.Clamp(y, radius, h - radius);
        return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius;
    }

    private static bool Circle(float x, float y, float cx, float cy, float radius)
    {
        return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius;
    }
}
