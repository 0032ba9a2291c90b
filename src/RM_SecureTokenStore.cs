/*
 * Stores named string values as text files in a "secure" folder under the persistent data path,
 * one file per name; Save, Load and Delete all locate the file through PathFor.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// リフレッシュトークン等の秘密値を名前ごとに保存する。persistentDataPath/secure/{name}.token に置き、
/// Unix 系では所有者だけが読み書きできる権限にする。
/// </summary>
public static class RM_SecureTokenStore
{
    public static void Save(string name, string value)
    {
        string path = PathFor(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, value ?? string.Empty);
        // On systems other than Windows, the file mode is narrowed to owner read and write after
        // the file is written.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    /// <summary>保存済みの値。無ければ空文字。</summary>
    public static string Load(string name)
    {
        string path = PathFor(name);
        try
        {
            // Trimming removes whitespace and newlines around the stored value; a read error is
            // logged and returns an empty string, the same as a missing file.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[SecureTokenStore] {name} を読み込めませんでした: {ex.Message}");
            return string.Empty;
        }
    }

    public static void Delete(string name)
    {
        string path = PathFor(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string PathFor(string name)
    {
        // The name is used exactly as given, with a .token extension added.
        return Path.Combine(Application.persistentDataPath, "secure", name + ".token");
    }
}
