using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// 日本語の原文をキーにした翻訳。StreamingAssets/Localization/strings.json の表を現在の言語で引き、
/// 見つからなければキーをそのまま使い、string.Format で引数を埋める。
/// </summary>
public static class RM_Loc
{
    [Serializable]
    private sealed class Entry
    {
        public string ja;
        public string en;
        public string zh;
    }

    [Serializable]
    private sealed class Table
    {
        public List<Entry> entries = new List<Entry>();
    }

    private static Dictionary<string, Entry> _entries;

    public static string T(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key))
        {
            return key ?? string.Empty;
        }
        string text = Lookup(key);
        if (args == null || args.Length == 0)
        {
            return text;
        }
        try
        {
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException)
        {
            return string.Format(CultureInfo.InvariantCulture, key, args);
        }
    }

    /// <summary>サーバーから届く段階名（日本語）を表示言語に合わせる。</summary>
    public static string TServerLabel(string label)
    {
        return string.IsNullOrWhiteSpace(label) ? string.Empty : Lookup(label.Trim());
    }

    private static string Lookup(string key)
    {
        if (RM_Locale.Current == RM_Language.Japanese || !Entries().TryGetValue(key, out Entry entry))
        {
            return key;
        }
        string text = RM_Locale.Current == RM_Language.English ? entry.en : entry.zh;
        return string.IsNullOrEmpty(text) ? key : text;
    }

    private static Dictionary<string, Entry> Entries()
    {
        if (_entries != null)
        {
            return _entries;
        }
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        string path = Path.Combine(Application.streamingAssetsPath, "Localization", "strings.json");
        if (File.Exists(path))
        {
            Table table = JsonUtility.FromJson<Table>(File.ReadAllText(path));
            foreach (Entry entry in table?.entries ?? new List<Entry>())
            {
                if (!string.IsNullOrEmpty(entry?.ja))
                {
                    map[entry.ja] = entry;
                }
            }
        }
        _entries = map;
        return map;
    }
}
