/*
 * Resolves sound-effect IDs to AudioClips for playback and to WAV file paths for export. GetClip
 * normalizes the ID, checks a shared in-memory cache, then tries a user WAV in the custom folder
 * before falling back to Resources.Load through the catalog path. ResolveExportWavPath looks for a
 * user WAV, a cached path, then a bundled file, and as a last resort writes the loaded clip to the
 * temporary cache through WriteAudioClipToWav. Both static caches are keyed by the trimmed,
 * lowercased ID and persist for the lifetime of the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// SE の取得・再生と書き出し用 WAV パスの解決。
/// 入力: 内蔵SE（Resources.Load）、または CustomSE/se_*.wav（汎用WAV→AudioClip）。
/// </summary>
public static class RM_ClipSfxPlayer
{
    /// <summary>ユーザー差し替え SE の配置先（Resources の外）。</summary>
    public static string CustomSeDirectory =>
        Path.Combine(Application.persistentDataPath, "ClipEditor", "CustomSE");

    /// <summary>書き出し用: 内蔵clipをWAVファイル（temporary cache）に展開するフォルダ。</summary>
    public static string ExportSeCacheDirectory =>
        Path.Combine(Application.temporaryCachePath, "ClipEditorSE");
    public static AudioClip GetClip(string sfxId)
    {
        if (string.IsNullOrWhiteSpace(sfxId)) return null;
        // Trimming and lowercasing makes " Click" and "click" share one cache entry and the same
        // file name, se_click.wav.
        string key = sfxId.Trim().ToLowerInvariant();
        // A clip that Unity has destroyed compares equal to null here, so it is loaded again
        // instead of being returned.
        if (ClipCache.TryGetValue(key, out var cached) && cached != null) return cached;

        // 1) ユーザー差し替え WAV（見つからなければ内蔵へ）
        string customPath = Path.Combine(CustomSeDirectory, $"se_{key}.wav");
        if (File.Exists(customPath))
        {
            try
            {
                // If decoding fails without throwing, err is ignored and control falls through to
                // the built-in clip with no warning.
                if (
                    RM_WavUtility.TryCreateAudioClip(
                        File.ReadAllBytes(customPath),
                        $"custom_se_{key}",
                        out var custom,
                        out var err
                    ) && custom != null
                )
                {
                    ClipCache[key] = custom;
                    return custom;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    $"[ClipSfx] カスタムSEの読込失敗 ({customPath}): {e.Message}"
                );
            }
        }

        // A null result is not cached, so an unknown ID calls Resources.Load again on every
        // request.
        AudioClip c = Resources.Load<AudioClip>(RM_ClipSfxCatalog.GetResourcePath(key));
        if (c != null) ClipCache[key] = c;
        return c;
    }

    public static void PlayOneShot(AudioSource source, string sfxId, float volume = 0.8f)
    {
        if (source == null || string.IsNullOrWhiteSpace(sfxId)) return;
        // The volume is clamped to 0–1, so 1.5 plays at full volume and -0.2 plays silently.
        AudioClip clip = GetClip(sfxId);
        if (clip != null)
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
    }

    /// <summary>
    /// 書き出し処理用: そのSEの実体WAVパスを返す。
    ///  1) 設定差し替え se_&lt;id&gt;.wav（persistentDataPath/ClipEditor/CustomSE）
    ///  2) 同梱 se_&lt;id&gt;.wav（Assets/Resources/ClipEditor/SE、開発時の直置き）
    ///  3) 内蔵SE（Resources.Load で得た AudioClip）を WAV に展開して temporary cache に置いて返す
    /// 見つからなければ空文字。
    /// </summary>
    public static string ResolveExportWavPath(string sfxId)
    {
        if (string.IsNullOrWhiteSpace(sfxId)) return string.Empty;
        string key = sfxId.Trim().ToLowerInvariant();

        string customPath = Path.Combine(CustomSeDirectory, $"se_{key}.wav");
        // The user file is checked before the cache, so a custom WAV added later overrides a path
        // cached earlier.
        if (File.Exists(customPath)) return customPath;

        // The file is checked again because the temporary cache can be cleared, in which case the
        // WAV is regenerated below.
        if (ExportWavPathCache.TryGetValue(key, out var cachedPath) && File.Exists(cachedPath))
            return cachedPath;

        // 同梱WAVの直パスを試す
        string editorPath = Path.Combine(
            Application.dataPath, "Resources", "ClipEditor", "SE", $"se_{key}.wav"
        );
        if (File.Exists(editorPath))
        {
            ExportWavPathCache[key] = editorPath;
            return editorPath;
        }

        AudioClip clip = GetClip(key);
        if (clip == null) return string.Empty;

        try
        {
            Directory.CreateDirectory(ExportSeCacheDirectory);
            string path = Path.Combine(ExportSeCacheDirectory, $"se_{key}.wav");
            // FileMode.Create overwrites any earlier file with the same name.
            WriteAudioClipToWav(clip, path);
            ExportWavPathCache[key] = path;
            return path;
        }
        catch (Exception e)
        {
            Debug.LogWarning(
                $"[ClipSfx] SE の書き出し用WAV展開に失敗 ({key}): {e.Message}"
            );
            // A failure returns the same empty value as an unknown ID and is not cached, so the
            // next call tries again.
            return string.Empty;
        }
    }

    /// <summary>AudioClip を 16bit PCM WAV に書き出す。</summary>
    static void WriteAudioClipToWav(AudioClip clip, string path)
    {
        int samples = clip.samples;
        int channels = Mathf.Max(1, clip.channels);
        int frequency = Mathf.Max(8000, clip.frequency);
        // clip.samples counts frames per channel, so one second of stereo audio at 44100 Hz fills
        // 88200 interleaved floats.
        float[] data = new float[samples * channels];
        clip.GetData(data, 0);

        // Each 16-bit sample takes two bytes, so 88200 floats become 176400 bytes.
        int dataSize = data.Length * 2;
        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (BinaryWriter writer = new BinaryWriter(fs, System.Text.Encoding.ASCII))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size excludes its first 8 bytes: "WAVE" (4), the fmt chunk (24) and the
            // data header (8) make 36, plus the data. BinaryWriter writes the value little-endian.
            writer.Write(36 + dataSize);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(frequency);
            // For 44100 Hz stereo, the byte rate is 44100×2×2 = 176400 and the block align is 4.
            writer.Write(frequency * channels * 2);
            writer.Write((short)(channels * 2));
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            for (int i = 0; i < data.Length; i++)
            {
                // For example, 0.25 becomes 8191.75 and rounds to 8192, while -1 maps to -32767.
                short pcm = (short)Mathf.RoundToInt(Mathf.Clamp(data[i], -1f, 1f) * 32767f);
                writer.Write(pcm);
            }
        }
    }

    /// <summary>
    /// Entries are never removed.
    /// </summary>
    static readonly Dictionary<string, AudioClip> ClipCache =
        new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds bundled or generated paths only; custom paths are returned directly without being
    /// cached.
    /// </summary>
    static readonly Dictionary<string, string> ExportWavPathCache =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
