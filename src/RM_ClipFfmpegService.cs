using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Finds and runs FFmpeg / ffprobe.
///   - reads video information (ffprobe)
///   - grabs the frame at a given second as a Texture2D
///   - picks a working H.264 encoder (hardware first, else libx264)
///   - runs a process with its arguments passed one by one (paths with Japanese text or spaces
///     pass unchanged)
/// </summary>
public static class RM_ClipFfmpegService
{
    public sealed class ProcessResult
    {
        public int ExitCode;
        public string StdOut = string.Empty;
        public string StdErr = string.Empty;
    }

    /// <summary>Tried in this order; a listed encoder is used only if a one-frame test encode succeeds.</summary>
    private static readonly string[] HardwareH264Encoders = { "h264_nvenc", "h264_qsv", "h264_amf", "h264_videotoolbox", "h264_mf" };
    private static string _cachedH264Encoder;

    public static string ResolveFfmpegPath() => FindOnPath("ffmpeg");

    private static string ResolveFfprobePath() => FindOnPath("ffprobe");

    private static string FindOnPath(string name)
    {
        string fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            string candidate = Path.Combine(dir.Trim().Trim('"'), fileName);
            if (File.Exists(candidate)) return candidate;
        }
        return string.Empty;
    }

    /// <summary>
    /// True when both ffmpeg and ffprobe are on PATH. They come from the system's package (Debian's
    /// ffmpeg); nothing is downloaded here, so onProgress is never called.
    /// </summary>
    public static UniTask<bool> EnsureFfmpegAvailableAsync(Action<string, float> onProgress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        bool ok = !string.IsNullOrEmpty(ResolveFfmpegPath()) && !string.IsNullOrEmpty(ResolveFfprobePath());
        if (!ok)
        {
            Debug.LogWarning("[ClipFfmpeg] ffmpeg / ffprobe が PATH に見つかりません。");
        }
        return UniTask.FromResult(ok);
    }

    /// <summary>Reads video information; throws for a file it cannot read (the caller keeps its old state).</summary>
    public static async UniTask<RM_ClipVideoMetadata> ProbeVideoAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException(RM_Loc.T("動画ファイルが見つかりません: {0}", path), path);
        string ffprobe = ResolveFfprobePath();
        if (string.IsNullOrEmpty(ffprobe))
            throw new InvalidOperationException(RM_Loc.T("動画処理ツール (FFmpeg) が見つかりません。"));

        var result = await RunProcessCaptureAsync(ffprobe, new List<string>
        {
            "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path,
        }, ct);
        if (result.ExitCode != 0)
            throw new InvalidOperationException(RM_Loc.T("動画として読み込めませんでした: {0}", result.StdErr.Trim()));

        JObject root = JObject.Parse(string.IsNullOrWhiteSpace(result.StdOut) ? "{}" : result.StdOut);
        JToken video = null;
        bool hasAudio = false;
        foreach (JToken stream in root["streams"] as JArray ?? new JArray())
        {
            string type = (string)stream["codec_type"];
            // Cover art in audio files is a one-picture "video" stream; it is not a recording.
            bool attachedPic = (int?)stream["disposition"]?["attached_pic"] == 1;
            if (type == "video" && video == null && !attachedPic) video = stream;
            else if (type == "audio") hasAudio = true;
        }
        if (video == null)
            throw new InvalidOperationException(RM_Loc.T("映像トラックが見つかりません: {0}", Path.GetFileName(path)));

        // Container duration first; some formats (e.g. webm) give it only there.
        double duration = ParseDouble(root["format"]?["duration"]);
        if (duration <= 0) duration = ParseDouble(video["duration"]);
        double fps = ParseRate(video["avg_frame_rate"]);
        if (fps <= 0) fps = ParseRate(video["r_frame_rate"]);

        var info = new FileInfo(path);
        return new RM_ClipVideoMetadata
        {
            filePath = info.FullName,
            fileSizeBytes = info.Length,
            lastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
            durationSec = (float)Math.Max(0d, duration),
            width = (int?)video["width"] ?? 0,
            height = (int?)video["height"] ?? 0,
            fps = fps > 0 ? (float)fps : 30f,
            hasAudio = hasAudio,
            videoCodec = (string)video["codec_name"] ?? string.Empty,
        };
    }

    /// <summary>
    /// The frame at timeSec, width pixels wide (made even, height keeps the aspect ratio); null on
    /// failure. The caller destroys it.
    /// </summary>
    public static async UniTask<Texture2D> CaptureFrameTextureAsync(string videoPath, float timeSec, int width, CancellationToken ct)
    {
        string ffmpeg = ResolveFfmpegPath();
        if (string.IsNullOrEmpty(ffmpeg) || string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return null;

        string pngPath = Path.Combine(Application.temporaryCachePath, $"clip_frame_{Guid.NewGuid():N}.png");
        try
        {
            var result = await RunProcessCaptureAsync(ffmpeg, new List<string>
            {
                "-y", "-hide_banner", "-loglevel", "error",
                "-ss", Mathf.Max(0f, timeSec).ToString("0.###", CultureInfo.InvariantCulture),
                "-i", videoPath,
                "-frames:v", "1",
                "-vf", $"scale={Mathf.Max(2, width) & ~1}:-2",
                pngPath,
            }, ct);
            if (result.ExitCode != 0 || !File.Exists(pngPath))
            {
                Debug.LogWarning($"[ClipFfmpeg] フレーム取得失敗 ({timeSec:0.##}s): {result.StdErr.Trim()}");
                return null;
            }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (tex.LoadImage(File.ReadAllBytes(pngPath)))
                return tex;
            UnityEngine.Object.Destroy(tex);
            return null;
        }
        finally
        {
            try { if (File.Exists(pngPath)) File.Delete(pngPath); } catch { }
        }
    }

    /// <summary>Name of a working H.264 encoder (for -c:v); cached for the rest of the process.</summary>
    public static async UniTask<string> DetectBestH264EncoderAsync(CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(_cachedH264Encoder)) return _cachedH264Encoder;

        string best = "libx264";
        string ffmpeg = ResolveFfmpegPath();
        if (!string.IsNullOrEmpty(ffmpeg))
        {
            var list = await RunProcessCaptureAsync(ffmpeg, new List<string> { "-hide_banner", "-encoders" }, ct);
            foreach (string encoder in HardwareH264Encoders)
            {
                if (!Regex.IsMatch(list.StdOut, $@"\s{encoder}\s")) continue;
                // A listed encoder still fails without its GPU or driver, so one frame is test-encoded.
                var trial = await RunProcessCaptureAsync(ffmpeg, new List<string>
                {
                    "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=black:s=256x144:d=0.1",
                    "-frames:v", "1", "-c:v", encoder, "-f", "null", "-",
                }, ct);
                if (trial.ExitCode == 0)
                {
                    best = encoder;
                    break;
                }
            }
        }

        _cachedH264Encoder = best;
        Debug.Log($"[ClipFfmpeg] H.264 エンコーダ: {best}");
        return best;
    }

    /// <summary>
    /// Runs the process and returns its exit code, standard output and standard error; ExitCode is
    /// -1 when it cannot start. On cancellation the process is killed and OperationCanceledException
    /// is thrown.
    /// </summary>
    public static async UniTask<ProcessResult> RunProcessCaptureAsync(string exePath, IEnumerable<string> args, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var psi = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // ffmpeg reads keys from stdin; it gets a closed stdin so it never takes the app's input.
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);

        using var process = new Process { StartInfo = psi };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new ProcessResult { ExitCode = -1, StdErr = ex.Message };
        }
        process.StandardInput.Close();
        Task<string> stdOut = process.StandardOutput.ReadToEndAsync();
        Task<string> stdErr = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return new ProcessResult { ExitCode = process.ExitCode, StdOut = await stdOut, StdErr = await stdErr };
    }

    private static double ParseDouble(JToken token)
    {
        return double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0d;
    }

    /// <summary>A frame rate written as "30000/1001"; 0/0 and the like give 0.</summary>
    private static double ParseRate(JToken token)
    {
        string[] parts = ((string)token ?? string.Empty).Split('/');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double num)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double den)
            && num > 0 && den > 0)
            return num / den;
        return ParseDouble(token);
    }
}
