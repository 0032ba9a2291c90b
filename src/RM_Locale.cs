/*
 * Keeps the display language in a lazily loaded cache backed by PlayerPrefs. Set updates the
 * cache, persists the value, then raises Changed so listeners can redraw.
 */
using System;
using UnityEngine;

/// <summary>現在の表示言語。PlayerPrefs に保存し、変更時に Changed を通知する。</summary>
public static class RM_Locale
{
    private const string PrefKey = "RM_Locale.Language";
    private static RM_Language? _current;

    public static event Action<RM_Language> Changed;

    public static RM_Language Current
    {
        get
        {
            if (!_current.HasValue)
            {
                // A missing or unparsable saved value falls back to Japanese, and the result is
                // cached, so PlayerPrefs is read at most once.
                _current = Enum.TryParse(PlayerPrefs.GetString(PrefKey, ""), out RM_Language saved) ? saved : RM_Language.Japanese;
            }
            return _current.Value;
        }
    }

    public static void Set(RM_Language language)
    {
        // This compares with the raw cache rather than Current, so a call made before any read
        // always saves and notifies.
        if (_current == language)
        {
            return;
        }
        _current = language;
        PlayerPrefs.SetString(PrefKey, language.ToString());
        PlayerPrefs.Save();
        Changed?.Invoke(language);
    }
}
