/*
 * Computes the pixel rectangle of a source image that expression generation rewrites. FromFaceCore
 * keeps projected face points inside the unit square, takes their bounding box and widens it by
 * FaceCoreMargin. FromTopLeftNormalizedRect then clamps and rounds it outward into pixels of an
 * image whose size ReadPngSize can supply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// 表情画像生成で書き換える顔の範囲（元画像のピクセル矩形、左上原点）。
/// version は Backend の /health が返す expressionImageRegionVersion と一致する必要がある。
/// </summary>
[Serializable]
public sealed class RM_ExpressionImageRegion
{
    public const string CurrentVersion = "face-region-v1";
    /// <summary>顔の頂点範囲の外側に足す余白（範囲の幅・高さに対する割合）。</summary>
    private const float FaceCoreMargin = 0.08f;
    private const int MinFaceCorePoints = 3;

    public string version = CurrentVersion;
    public int x;
    public int y;
    public int width;
    public int height;

    /// <summary>PNG のヘッダー(IHDR)から画像サイズを読む。</summary>
    public static Vector2Int ReadPngSize(string path)
    {
        // These 24 bytes are the 8-byte PNG signature plus IHDR length and type, then width at
        // offset 16 and height at offset 20.
        byte[] header = new byte[24];
        using (FileStream stream = File.OpenRead(path))
        {
            // Only the first four signature bytes are checked; a short read or a mismatch throws.
            if (stream.Read(header, 0, header.Length) < header.Length || header[0] != 0x89 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
            {
                throw new InvalidOperationException(RM_Loc.T("PNG画像として読み込めませんでした: {0}", Path.GetFileName(path)));
            }
        }
        return new Vector2Int(ReadBigEndian(header, 16), ReadBigEndian(header, 20));
    }

    /// <summary>
    /// 顔の頂点を撮影画像へ投影した座標（0〜1、左上原点）を囲む矩形に余白を足して、ピクセル矩形にする。
    /// </summary>
    public static RM_ExpressionImageRegion FromFaceCore(List<Vector2> core, int width, int height)
    {
        var inside = new List<Vector2>();
        foreach (Vector2 p in core ?? new List<Vector2>())
        {
            // NaN points and points outside 0 to 1, such as vertices projected off-image, are
            // dropped; fewer than three left throws.
            if (!float.IsNaN(p.x) && !float.IsNaN(p.y) && p.x >= 0f && p.x <= 1f && p.y >= 0f && p.y <= 1f)
            {
                inside.Add(p);
            }
        }
        if (inside.Count < MinFaceCorePoints)
        {
            throw new InvalidOperationException(RM_Loc.T("顔の範囲を特定できませんでした（有効な頂点 {0} 個）。", inside.Count));
        }
        Vector2 min = inside[0];
        Vector2 max = inside[0];
        foreach (Vector2 p in inside)
        {
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        // The margin is 8% of each extent, so a box from 0.4 to 0.6 becomes 0.384 to 0.616. Edges
        // may pass 0 or 1 and are clamped later.
        Vector2 margin = (max - min) * FaceCoreMargin;
        return FromTopLeftNormalizedRect(min.x - margin.x, min.y - margin.y, max.x + margin.x, max.y + margin.y, width, height);
    }

    /// <summary>左上原点の正規化矩形（0〜1）を画像内に収めたピクセル矩形にする。</summary>
    public static RM_ExpressionImageRegion FromTopLeftNormalizedRect(float minX, float minY, float maxX, float maxY, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException(RM_Loc.T("画像サイズが不正です: {0}x{1}", width, height));
        }
        // Corners may come in either order. Edges round outward, and right and bottom stay at
        // least one pixel past left and top. 0.25 to 0.75 by 0.1 to 0.6 on a 200x100 image gives x
        // 50, y 10, width 100, height 50. A zero-width box at 1.0 gives x 199, width 1.
        int left = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(Mathf.Min(minX, maxX)) * width), 0, width - 1);
        int top = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(Mathf.Min(minY, maxY)) * height), 0, height - 1);
        int right = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(Mathf.Max(minX, maxX)) * width), left + 1, width);
        int bottom = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(Mathf.Max(minY, maxY)) * height), top + 1, height);
        return new RM_ExpressionImageRegion { x = left, y = top, width = right - left, height = bottom - top };
    }

    private static int ReadBigEndian(byte[] bytes, int offset)
    {
        // The bytes combine most significant first, so 00 00 02 80 gives 640.
        return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
    }
}
