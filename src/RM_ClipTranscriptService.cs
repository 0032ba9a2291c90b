/*
 * Transcribes a time range of a recorded video and gathers loudness data for it, reusing a JSON
 * cache when the same file, range and language have been processed before.
 * TranscribeVideoRangeAsync drives the whole path. It looks up the cache, extracts a 16 kHz mono
 * WAV with FFmpeg, decodes it to samples and measures peaks and silences over them. It then
 * transcribes on the local server, with an optional fallback to the cloud endpoint. Segment times
 * from either route end up in source-video seconds; each segment gets a peak level from the same
 * samples, and the list is filtered, sorted and saved. The cache file name is a hash of the same
 * fields that TryLoadCache compares again after reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 録画の指定範囲を文字起こしする（切り抜き演出生成の前処理）。
///
/// 1. FFmpeg で範囲の音声を 16kHz モノラル WAV に取り出す
/// 2. サンプルから音量ピークと無音区間を測る（自動テンポカット用）
/// 3. 発話区間と本文は PC 内のローカル whisper サーバーで文字起こしする。
///    ローカルが使えず、サーバーがクラウド文字起こしを許可しているときだけ Backend の speech-to-text を使う。
/// 結果は録画ファイル（パス・サイズ・更新時刻）と範囲・言語ごとにキャッシュし、同じ条件なら再利用する。
/// </summary>
public static class RM_ClipTranscriptService
{
    private const string CloudSpeechToTextPath = "/app/speech-to-text";
    private const int SampleRate = 16000;
    /// <summary>
    /// Silence analysis uses 20 ms windows, which is 320 samples at 16 kHz. A quiet run counts only
    /// once it reaches 0.3 s, that is, 15 windows.
    /// </summary>
    private const float SilenceWindowSec = 0.02f;
    private const float SilenceThresholdDb = -40f;
    private const float MinSilenceSec = 0.3f;
    /// <summary>
    /// Peaks are taken per 0.5 s window, which is 8000 samples at 16 kHz.
    /// </summary>
    private const float PeakWindowSec = 0.5f;

    /// <summary>
    /// Kept under Unity's persistent data path, so cached results outlive the temporary cache used
    /// for extraction.
    /// </summary>
    private static string CacheDirectory => Path.Combine(Application.persistentDataPath, "ClipEditor", "TranscriptCache");

    public static async UniTask<RM_ClipTranscriptCacheData> TranscribeVideoRangeAsync(
        RM_ClipVideoMetadata meta,
        float startSec,
        float endSec,
        string language = "ja",
        bool includeWordTimestamps = false,
        Action<string, float> onProgress = null,
        CancellationToken cancellationToken = default,
        RM_CloudStreamingApiConfig apiConfig = null,
        bool allowNeuralCloudStt = false,
        string titleHint = null)
    {
        // A missing metadata object, an empty path or a missing file all raise
        // FileNotFoundException before any other work starts.
        if (meta == null || string.IsNullOrWhiteSpace(meta.filePath) || !File.Exists(meta.filePath))
            throw new FileNotFoundException(RM_Loc.T("録画ファイルが見つかりません。"), meta?.filePath);
        language = string.IsNullOrWhiteSpace(language) ? "ja" : language;
        startSec = Mathf.Max(0f, startSec);
        // The start is floored at 0; the end is clamped to the video duration only when that
        // duration is known (positive).
        if (meta.durationSec > 0f) endSec = Mathf.Min(endSec, meta.durationSec);

        // The cache is checked before any FFmpeg work, and a hit returns immediately with progress
        // 1.
        string cachePath = Path.Combine(CacheDirectory, CacheKey(meta, startSec, endSec, language) + ".json");
        RM_ClipTranscriptCacheData cached = TryLoadCache(cachePath, meta, startSec, endSec, language);
        if (cached != null)
        {
            onProgress?.Invoke(RM_Loc.T("前回の文字起こし結果を使います"), 1f);
            return cached;
        }

        // The identifying fields are filled in first, so even the early return below carries the
        // file and range.
        var data = new RM_ClipTranscriptCacheData
        {
            sourceFilePath = meta.filePath,
            fileSizeBytes = meta.fileSizeBytes,
            lastWriteUtcTicks = meta.lastWriteUtcTicks,
            videoDurationSec = meta.durationSec,
            rangeStartSec = startSec,
            rangeEndSec = endSec,
            language = language,
            createdAtIso = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
        // 音声トラックが無い録画は発話なし（呼び出し側が「発話が見つかりません」と案内する）
        if (!meta.hasAudio || endSec - startSec <= 0.05f) return data;

        // The early returns above skip SaveCache, and TryLoadCache rejects records without
        // segments, so empty results are recomputed on every call.
        onProgress?.Invoke(RM_Loc.T("録画から音声を取り出しています…"), 0.02f);
        byte[] wav = await ExtractWavAsync(meta.filePath, startSec, endSec, cancellationToken);
        // The WAV is decoded into an AudioClip only to read its float samples; the clip is
        // destroyed once they have been copied.
        if (!RM_WavUtility.TryCreateAudioClip(wav, "clip_transcript", out AudioClip clip, out string wavError) || clip == null)
            throw new InvalidOperationException(RM_Loc.T("音声を読み込めませんでした: {0}", wavError));
        // GetData fills interleaved samples, so the buffer holds samples × channels values.
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        float[] mono = ToMono(samples, clip.channels);
        // All conversions between sample indices and seconds below use the decoded clip's
        // frequency.
        int rate = clip.frequency;
        UnityEngine.Object.Destroy(clip);

        onProgress?.Invoke(RM_Loc.T("音量と無音区間を解析しています…"), 0.25f);
        // Both measurements are offset by startSec, so their times are in source-video seconds.
        data.audioPeaks = MeasurePeaks(mono, rate, startSec);
        data.silenceRanges = MeasureSilences(mono, rate, startSec);

        onProgress?.Invoke(RM_Loc.T("音声を文字起こししています…"), 0.35f);
        List<RM_ClipTranscriptSegment> segments;
        try
        {
            // If the local route throws, the filter below sends control to the cloud only when the
            // error is not a cancellation, cloud use is allowed and a config is supplied.
            // Otherwise the exception propagates to the caller.
            segments = await TranscribeLocalAsync(wav, startSec, language, titleHint, cancellationToken);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) && allowNeuralCloudStt && apiConfig != null)
        {
            Debug.Log($"[ClipTranscript] ローカル文字起こしを使えないためクラウドで処理します: {ex.Message}");
            onProgress?.Invoke(RM_Loc.T("クラウドで文字起こししています…"), 0.4f);
            segments = await TranscribeCloudAsync(apiConfig, wav, startSec, language, titleHint, cancellationToken);
        }

        foreach (RM_ClipTranscriptSegment seg in segments)
        {
            seg.text = (seg.text ?? string.Empty).Trim();
            // Segment times are turned back into sample indices within the extracted range. With
            // startSec 100, a segment at 101.5–102 s at 16 kHz reads samples 24000–32000.
            seg.peakDb = PeakDb(mono, Mathf.FloorToInt((seg.startSec - startSec) * rate), Mathf.CeilToInt((seg.endSec - startSec) * rate));
        }
        // Drops segments that have no length or whose text was empty after trimming.
        data.segments = segments.FindAll(s => s.endSec > s.startSec && s.text.Length > 0);
        data.segments.Sort((a, b) => a.startSec.CompareTo(b.startSec));

        // Saved only after a full transcription, so the cache never holds a half-finished result.
        SaveCache(cachePath, data);
        onProgress?.Invoke(RM_Loc.T("文字起こしが完了しました（{0} 件の発話）", data.segments.Count), 1f);
        return data;
    }

    private static async UniTask<byte[]> ExtractWavAsync(string videoPath, float startSec, float endSec, CancellationToken ct)
    {
        // FFmpeg has to be found first; otherwise the call fails with a message and nothing is
        // written.
        string ffmpeg = RM_ClipFfmpegService.ResolveFfmpegPath();
        if (string.IsNullOrEmpty(ffmpeg))
            throw new InvalidOperationException(RM_Loc.T("動画処理ツール (FFmpeg) が見つかりません。"));
        // A GUID in the name gives each extraction its own temp file.
        string tmp = Path.Combine(Application.temporaryCachePath, $"clip_audio_{Guid.NewGuid():N}.wav");
        try
        {
            // -ss before -i seeks in the input, and -t is the range length. -vn drops the video,
            // and -ac 1 -ar 16000 -c:a pcm_s16le produce 16-bit mono PCM at the rate the constants
            // assume. -y overwrites any existing output.
            var result = await RM_ClipFfmpegService.RunProcessCaptureAsync(ffmpeg, new List<string>
            {
                "-y", "-hide_banner", "-loglevel", "error", "-ss", F(startSec), "-t", F(endSec - startSec), "-i", videoPath,
                "-vn", "-ac", "1", "-ar", SampleRate.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_s16le", tmp,
            }, ct);
            // A non-zero exit code or a missing output file becomes an error that carries FFmpeg's
            // stderr.
            if (result.ExitCode != 0 || !File.Exists(tmp))
                throw new InvalidOperationException(RM_Loc.T("音声の取り出しに失敗しました: {0}", result.StdErr.Trim()));
            return File.ReadAllBytes(tmp);
        }
        finally
        {
            // The temp file is removed even after a failure or cancellation; errors during
            // deletion are ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>ローカル whisper サーバー（whisper.cpp の /inference）で文字起こしする。</summary>
    private static async UniTask<List<RM_ClipTranscriptSegment>> TranscribeLocalAsync(byte[] wav, float offsetSec, string language, string prompt, CancellationToken ct)
    {
        // The local speech-to-text server is started or located first, and its port is used for
        // the request below.
        int port = await RM_LocalAiProcessManager.EnsureServerAsync(RM_LocalAiProcessManager.ServerKind.Stt, ct);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // verbose_json asks the whisper.cpp server for segment-level timestamps, and temperature
        // 0.0 requests deterministic decoding.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(wav), "file", "audio.wav" },
            { new StringContent("verbose_json"), "response_format" },
            { new StringContent(language), "language" },
            { new StringContent("0.0"), "temperature" },
        };
        // The title hint is sent as the prompt only when it is not blank.
        if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new StringContent(prompt), "prompt");
        using HttpResponseMessage response = await http.PostAsync($"http://127.0.0.1:{port}/inference", form, ct);
        // The body is read before the status check, so the server's error text can go into the
        // exception.
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(RM_Loc.T("ローカル文字起こしに失敗しました: {0}", body));
        var parsed = JsonUtility.FromJson<WhisperResponse>(body) ?? new WhisperResponse();
        var list = new List<RM_ClipTranscriptSegment>();
        foreach (WhisperSegment s in parsed.segments ?? new List<WhisperSegment>())
            list.Add(new RM_ClipTranscriptSegment { startSec = offsetSec + s.start, endSec = offsetSec + s.end, text = s.text });
        return list;
    }

    /// <summary>Backend のクラウド文字起こし。音声は WAV の base64 で送り、返る時刻は offsetSec 済み。</summary>
    private static async UniTask<List<RM_ClipTranscriptSegment>> TranscribeCloudAsync(RM_CloudStreamingApiConfig apiConfig, byte[] wav, float offsetSec, string language, string prompt, CancellationToken ct)
    {
        // The offset travels with the request, and the returned segments are used without further
        // shifting.
        var request = new CloudSttRequest
        {
            audioBase64 = Convert.ToBase64String(wav),
            language = language,
            offsetSec = offsetSec,
            prompt = prompt ?? string.Empty,
        };
        var result = await RM_CloudStreamingClient.PostJsonAsync(apiConfig, CloudSpeechToTextPath, JsonUtility.ToJson(request), ct);
        // When the backend gives no error message, the HTTP status code is shown instead.
        if (result == null || !result.ok)
            throw new InvalidOperationException(RM_Loc.T("クラウド文字起こしに失敗しました: {0}",
                string.IsNullOrWhiteSpace(result?.errorMessage) ? result?.statusCode.ToString() : result.errorMessage));
        var parsed = JsonUtility.FromJson<CloudSttResponse>(result.rawBody) ?? new CloudSttResponse();
        // A response without segments yields an empty list rather than null.
        return parsed.segments ?? new List<RM_ClipTranscriptSegment>();
    }

    private static float[] ToMono(float[] samples, int channels)
    {
        // Input that is already mono is returned as the same array, not a copy.
        if (channels <= 1) return samples;
        // Each interleaved frame is averaged, so a stereo frame (0.4, 0.2) becomes 0.3. Integer
        // division drops a trailing partial frame.
        var mono = new float[samples.Length / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
            mono[i] = sum / channels;
        }
        return mono;
    }

    private static List<RM_ClipAudioPeak> MeasurePeaks(float[] x, int rate, float offsetSec)
    {
        var peaks = new List<RM_ClipAudioPeak>();
        int win = Mathf.Max(1, Mathf.RoundToInt(rate * PeakWindowSec));
        for (int a = 0; a < x.Length; a += win)
        {
            // The last window can be shorter than 0.5 s; each entry is stamped with the start time
            // of its window.
            int b = Math.Min(x.Length, a + win);
            peaks.Add(new RM_ClipAudioPeak { atSec = offsetSec + (float)a / rate, peakDb = PeakDb(x, a, b), rmsDb = ToDb(Rms(x, a, b)) });
        }
        return peaks;
    }

    /// <summary>20ms ごとの RMS が -40dBFS 未満の窓が 0.3 秒以上続いた区間（範囲の先頭・末尾を含む）。</summary>
    private static List<RM_ClipSilenceRange> MeasureSilences(float[] x, int rate, float offsetSec)
    {
        var ranges = new List<RM_ClipSilenceRange>();
        int win = Mathf.Max(1, Mathf.RoundToInt(rate * SilenceWindowSec));
        // Holds the sample index where the current quiet run began, or -1 while outside a run.
        int runStart = -1;
        // The loop can land exactly on x.Length, where silent is forced to false so that a run
        // reaching the end is closed there.
        for (int a = 0; a <= x.Length; a += win)
        {
            bool silent = a < x.Length && ToDb(Rms(x, a, Math.Min(x.Length, a + win))) < SilenceThresholdDb;
            if (silent && runStart < 0) runStart = a;
            if (!silent && runStart >= 0)
            {
                int end = Math.Min(a, x.Length);
                // Runs shorter than 0.3 s are discarded.
                if ((float)(end - runStart) / rate >= MinSilenceSec)
                    ranges.Add(new RM_ClipSilenceRange { startSec = offsetSec + (float)runStart / rate, endSec = offsetSec + (float)end / rate });
                runStart = -1;
            }
        }
        return ranges;
    }

    private static float Rms(float[] x, int a, int b)
    {
        // Summed in double to limit rounding over long spans; an empty span returns 0.
        double sum = 0;
        for (int i = a; i < b; i++) sum += x[i] * x[i];
        return b > a ? (float)Math.Sqrt(sum / (b - a)) : 0f;
    }

    private static float PeakDb(float[] x, int a, int b)
    {
        // Indices are clamped to the buffer. A segment that extends past the extracted audio reads
        // only the overlapping part, and one with no overlap gives -120 dB.
        a = Math.Max(0, a);
        b = Math.Min(x.Length, b);
        float p = 0f;
        for (int i = a; i < b; i++) p = Math.Max(p, Math.Abs(x[i]));
        return ToDb(p);
    }

    /// <summary>
    /// Amplitude is floored at 1e-6, so silence maps to 20 × log10(1e-6) = -120 dB. Full scale 1.0
    /// gives 0 dB and 0.1 gives -20 dB.
    /// </summary>
    private static float ToDb(float amplitude) => Mathf.Max(-120f, 20f * Mathf.Log10(Mathf.Max(amplitude, 1e-6f)));

    private static string CacheKey(RM_ClipVideoMetadata meta, float startSec, float endSec, string language)
    {
        // Fields are joined with "|", and times are formatted by F, so the key doesn't depend on
        // the current culture.
        string key = string.Join("|", meta.filePath, meta.fileSizeBytes, meta.lastWriteUtcTicks, F(startSec), F(endSec), language);
        using var sha = SHA256.Create();
        // Only the first 12 bytes of the hash are kept, giving a name of 24 lowercase hex
        // characters.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), 0, 12).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static RM_ClipTranscriptCacheData TryLoadCache(string path, RM_ClipVideoMetadata meta, float startSec, float endSec, string language)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var data = JsonUtility.FromJson<RM_ClipTranscriptCacheData>(File.ReadAllText(path, Encoding.UTF8));
            // Range bounds are matched within 0.01 s. A record with no segments is treated as a
            // miss.
            bool same = data != null && data.segments != null && data.segments.Count > 0
                && data.sourceFilePath == meta.filePath && data.fileSizeBytes == meta.fileSizeBytes
                && data.lastWriteUtcTicks == meta.lastWriteUtcTicks && data.language == language
                && Mathf.Abs(data.rangeStartSec - startSec) < 0.01f && Mathf.Abs(data.rangeEndSec - endSec) < 0.01f;
            return same ? data : null;
        }
        catch (Exception ex)
        {
            // An unreadable or malformed file counts as a cache miss rather than an error.
            Debug.LogWarning($"[ClipTranscript] キャッシュを読めませんでした: {ex.Message}");
            return null;
        }
    }

    private static void SaveCache(string path, RM_ClipTranscriptCacheData data)
    {
        try
        {
            // The directory is created on demand. A failed write is only logged, and the caller
            // still receives the result.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonUtility.ToJson(data), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClipTranscript] キャッシュを保存できませんでした: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the invariant culture with up to three decimals: 3.14159 becomes "3.142" and 12.5
    /// becomes "12.5".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// JsonUtility maps public fields by name, so these field names have to match the keys of the
    /// request and response bodies.
    /// </summary>
    [Serializable]
    private sealed class CloudSttRequest
    {
        public string audioBase64;
        public string language;
        public float offsetSec;
        public string prompt;
    }

    [Serializable]
    private sealed class CloudSttResponse
    {
        public List<RM_ClipTranscriptSegment> segments;
    }

    [Serializable]
    private sealed class WhisperResponse
    {
        public List<WhisperSegment> segments;
    }

    [Serializable]
    private sealed class WhisperSegment
    {
        /// <summary>
        /// Seconds relative to the start of the uploaded WAV; TranscribeLocalAsync adds the range
        /// offset.
        /// </summary>
        public float start;
        public float end;
        public string text;
    }
}
