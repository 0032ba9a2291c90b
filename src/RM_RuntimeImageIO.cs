/*
 * Helpers for image files on disk: creating folders under the persistent data path, making
 * file-name stems usable on any OS, reading bytes, decoding PNG/JPG into textures and downloading
 * an image to a file. DownloadImageFileAsync combines the sanitizer with GuessExtension, which
 * picks the extension from the response Content-Type first and from the URL path second.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 実行時の画像ファイル入出力。保存先は persistentDataPath 以下。
/// </summary>
public static class RM_RuntimeImageIO
{
    private static readonly char[] UnsafeFileNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>persistentDataPath からの相対パスのフォルダを作り、その絶対パスを返す。</summary>
    public static string EnsureDirectory(string relativePath)
    {
        // A null relative path resolves to the persistent data path itself; CreateDirectory does
        // nothing when the folder already exists.
        string path = Path.Combine(Application.persistentDataPath, relativePath ?? string.Empty);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>どの OS でもファイル名に使えるよう、使えない文字と制御文字を '_' に置き換える。</summary>
    public static string SanitizeFileStem(string value)
    {
        // Example: " a/b?. " trims to "a/b?.", maps to "a_b_.", and trimming trailing dots and
        // spaces gives "a_b_".
        string stem = new string((value ?? string.Empty).Trim()
            .Select(c => char.IsControl(c) || Array.IndexOf(UnsafeFileNameChars, c) >= 0 ? '_' : c)
            .ToArray()).TrimEnd('.', ' ');
        // Input made only of spaces, dots or nothing ends up empty, so a fixed fallback name is
        // used.
        return string.IsNullOrEmpty(stem) ? "unnamed" : stem;
    }

    public static async UniTask<byte[]> ReadFileBytesAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }
        return await File.ReadAllBytesAsync(path, ct);
    }

    /// <summary>PNG/JPG のバイト列からテクスチャを作る。読めなければ null。</summary>
    public static Texture2D LoadTextureFromBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }
        // The 2x2 size is only a starting size; LoadImage resizes the texture to the decoded
        // image.
        var texture = new Texture2D(2, 2);
        if (texture.LoadImage(bytes))
        {
            return texture;
        }
        // A failed decode destroys the texture object so it is not left behind.
        UnityEngine.Object.Destroy(texture);
        return null;
    }

    /// <summary>画像をダウンロードして directory/fileStem.拡張子 に保存し、そのパスを返す。失敗したら空文字。</summary>
    public static async UniTask<string> DownloadImageFileAsync(string url, string directory, string fileStem, CancellationToken ct)
    {
        using UnityWebRequest request = UnityWebRequest.Get(url);
        request.timeout = 30;
        try
        {
            // ToUniTask throws UnityWebRequestException on network or HTTP errors, and that is
            // turned into an empty-string result; cancellation is not caught and propagates to the
            // caller.
            await request.SendWebRequest().ToUniTask(cancellationToken: ct);
        }
        catch (UnityWebRequestException e)
        {
            Debug.LogWarning($"[RuntimeImageIO] 画像を取得できませんでした: {url} ({e.Error})");
            return string.Empty;
        }
        byte[] bytes = request.downloadHandler.data;
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }
        string path = Path.Combine(directory, SanitizeFileStem(fileStem) + GuessExtension(request.GetResponseHeader("Content-Type"), url));
        await File.WriteAllBytesAsync(path, bytes, ct);
        return path;
    }

    private static string GuessExtension(string contentType, string url)
    {
        // Drops parameters such as charset: "image/JPEG; charset=x" becomes "image/jpeg", which
        // gives ".jpg".
        string type = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        switch (type)
        {
            case "image/png": return ".png";
            case "image/jpeg": return ".jpg";
            case "image/webp": return ".webp";
        }
        string ext = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
        // A URL ending in .jpeg keeps .jpeg; any other or missing extension defaults to .png.
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" ? ext : ".png";
    }
}
