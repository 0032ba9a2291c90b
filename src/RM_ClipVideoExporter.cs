/*
 * Exports one clip candidate to MP4 by running two FFmpeg processes side by side. A decoder
 * streams the clip's source span as vertically flipped RGBA frames on its standard output. An
 * encoder reads composited frames on its standard input, cuts and joins the kept audio, and mixes
 * in the sound effects. ExportClipAsync builds the encoder arguments once through
 * BuildEncoderArgs, then runs a per-frame loop: map output time to source time, read ahead to that
 * source frame, render the stage, read the pixels back and write them to the encoder. On any
 * failure or cancellation, the finally block kills both processes, frees the textures and deletes
 * the partial file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// 切り抜き候補 1 本を MP4 に書き出す。
///
/// プレビューと同じ <see cref="RM_ClipStageRenderer"/> で出力の 1 フレームずつを合成し（カットで残す区間だけを
/// <see cref="RM_ClipTimelineMapper"/> でつなぐ）、残す区間の元音声と効果音 (SE) を重ねて FFmpeg で H.264 + AAC にする。
/// 元動画のフレームは FFmpeg で切り出し区間だけ連番デコードして受け取る。
/// </summary>
public static class RM_ClipVideoExporter
{
    public sealed class ExportOptions
    {
        /// <summary>
        /// 出力の短辺（16:9 の高さ / 9:16 の幅）。録画の高さに合わせ（拡大しすぎない）、この範囲に収める。
        /// </summary>
        public int maxShortSide = 1080;
        public int minShortSide = 360;
        public int fps = 30;
        public int videoBitrateKbps = 8000;
        public int audioBitrateKbps = 192;
        /// <summary>合成に渡す元動画フレームの最大幅（縦は比率維持）。</summary>
        public int sourceDecodeMaxWidth = 1280;
    }

    private const int AudioSampleRate = 48000;

    public static async UniTask ExportClipAsync(
        RM_ClipVideoMetadata meta,
        RM_ClipCandidatePlan clip,
        string outputMp4Path,
        ExportOptions options = null,
        Action<string, float> onProgress = null,
        CancellationToken token = default)
    {
        if (meta == null || string.IsNullOrWhiteSpace(meta.filePath) || !File.Exists(meta.filePath))
            throw new FileNotFoundException(RM_Loc.T("録画ファイルが見つかりません。"), meta?.filePath);
        if (clip == null) throw new ArgumentNullException(nameof(clip));
        string ffmpeg = RM_ClipFfmpegService.ResolveFfmpegPath();
        if (string.IsNullOrEmpty(ffmpeg))
            throw new InvalidOperationException(RM_Loc.T("動画処理ツール (FFmpeg) が見つかりません。"));
        options ??= new ExportOptions();
        int fps = Mathf.Clamp(options.fps, 1, 120);

        RM_ClipTimelineMapper mapper = RM_ClipTimelineMapper.Build(clip);
        float total = mapper.TotalOutputDuration;
        // The small subtraction stops float error from adding a frame. For example, 10 s at 30 fps
        // gives 300, not 301. A zero-length clip still yields 1 frame.
        int frameCount = Mathf.Max(1, Mathf.CeilToInt(total * fps - 0.001f));
        // Every layout except "horizontal_16_9" is vertical, including a null layoutMode.
        bool vertical = !string.Equals(clip.layoutMode, "horizontal_16_9", StringComparison.OrdinalIgnoreCase);
        // Clearing the low bit keeps dimensions even, which yuv420p needs. A height of 721 becomes
        // 720, and an unknown height of 0 falls back to maxShortSide, giving 1080.
        int shortSide = Mathf.Clamp(meta.height > 0 ? meta.height : options.maxShortSide, options.minShortSide, options.maxShortSide) & ~1;
        // A short side of 720 gives 1280, and 1080 gives 1920.
        int longSide = Mathf.RoundToInt(shortSide * 16f / 9f) & ~1;
        int outW = vertical ? shortSide : longSide;
        int outH = vertical ? longSide : shortSide;
        // A 1920-wide source decodes at 1280, and an unknown width also decodes at 1280.
        int srcW = Mathf.Max(2, Mathf.Min(meta.width > 0 ? meta.width : options.sourceDecodeMaxWidth, options.sourceDecodeMaxWidth) & ~1);
        // The aspect ratio is kept. For 1920x1080 decoded at width 1280, the height is 720; an
        // unknown size falls back to 16:9, which is also 720.
        int srcH = Mathf.Max(2, (meta.width > 0 && meta.height > 0 ? Mathf.RoundToInt(srcW * (float)meta.height / meta.width) : srcW * 9 / 16) & ~1);
        float clipStart = mapper.ClipStartSec;
        // The decoder reads this span plus one extra frame period, so the last wanted source frame
        // is still produced.
        float clipSpan = mapper.ClipEndSec - clipStart;

        onProgress?.Invoke(RM_Loc.T("書き出しの準備をしています…"), 0f);
        string encoder = await RM_ClipFfmpegService.DetectBestH264EncoderAsync(token);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputMp4Path)));

        // 元動画: 切り出し区間を出力と同じフレームレートで上下反転（テクスチャは下の行が先）した RGBA で受け取る
        Process decoder = StartFfmpeg(ffmpeg, new List<string>
        {
            "-hide_banner", "-loglevel", "error", "-ss", F(clipStart), "-i", meta.filePath, "-t", F(clipSpan + 1f / fps), "-an",
            "-vf", $"fps={fps},scale={srcW}:{srcH},vflip", "-f", "rawvideo", "-pix_fmt", "rgba", "pipe:1",
        }, false);
        Process encoderProcess = null;
        var srcTex = new Texture2D(srcW, srcH, TextureFormat.RGBA32, false);
        var outTex = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
        RM_ClipStageRenderer stage = null;
        bool succeeded = false;
        try
        {
            // The encoder is started with a writable standard input and no redirected standard
            // output.
            encoderProcess = StartFfmpeg(ffmpeg, BuildEncoderArgs(meta, clip, mapper, outputMp4Path, outW, outH, fps, encoder, options), true);
            // Both error streams are drained in the background so a full pipe cannot stall either
            // process. The encoder's text is kept for error messages.
            Task<string> encoderErrors = encoderProcess.StandardError.ReadToEndAsync();
            _ = decoder.StandardError.ReadToEndAsync();
            stage = new RM_ClipStageRenderer(outW, outH, null);
            Stream srcStream = decoder.StandardOutput.BaseStream;
            Stream dstStream = encoderProcess.StandardInput.BaseStream;
            // This holds exactly one decoded frame, for example 1280*720*4 = 3,686,400 bytes.
            var srcFrame = new byte[srcW * srcH * 4];
            // An index of -1 means no source frame has been read yet, so the renderer gets null
            // until the first frame arrives.
            int decodedIndex = -1;
            bool srcEnded = false;

            for (int n = 0; n < frameCount; n++)
            {
                token.ThrowIfCancellationRequested();
                float outSec = (float)n / fps;
                // Frames from cut sections are read and discarded here. For example, with
                // clipStart 5 s and fps 30, a source time of 7.5 s selects frame 75.
                float srcSec = mapper.OutputToSource(outSec);
                // カットで飛ばす区間のフレームは読み捨て、出力時刻に対応する元フレームまで進める
                int wanted = Mathf.Max(0, Mathf.FloorToInt((srcSec - clipStart) * fps + 0.001f));
                bool advanced = false;
                // If the decoder ends early, srcEnded stops further reads and the last loaded
                // frame is reused for every remaining output frame.
                while (!srcEnded && decodedIndex < wanted)
                {
                    if (await ReadExactlyAsync(srcStream, srcFrame, token)) { decodedIndex++; advanced = true; }
                    else srcEnded = true;
                }
                // The texture is uploaded only when a new frame was read, so an unchanged source
                // frame is not re-uploaded.
                if (advanced)
                {
                    srcTex.LoadRawTextureData(srcFrame);
                    srcTex.Apply();
                }

                stage.RenderFrame(decodedIndex >= 0 ? srcTex : null, clip, outSec, srcSec);
                // ReadPixels reads from the active render texture. The previous one is restored so
                // other rendering is unaffected.
                var previous = RenderTexture.active;
                RenderTexture.active = stage.OutputTexture;
                outTex.ReadPixels(new Rect(0, 0, outW, outH), 0, 0);
                RenderTexture.active = previous;
                // These rows are bottom-up; the encoder graph flips them back with vflip.
                byte[] raw = outTex.GetRawTextureData();
                try
                {
                    await dstStream.WriteAsync(raw, 0, raw.Length, token);
                }
                catch (IOException)
                {
                    // エンコーダーが途中で終了した（引数・コーデックの不備など）。理由は標準エラーにある
                    await encoderProcess.WaitForExitAsync(token);
                    throw new InvalidOperationException(RM_Loc.T("動画のエンコードに失敗しました: {0}", (await encoderErrors).Trim()));
                }

                // Compositing reports progress from 0 to 0.95, once every 10 frames. For example,
                // frame 0 of 300 reports about 0.003.
                if (n % 10 == 0)
                    onProgress?.Invoke(RM_Loc.T("映像を合成しています… {0}/{1} フレーム", n + 1, frameCount), 0.95f * (n + 1) / frameCount);
            }

            // Closing the encoder's input signals end of stream. Without it, FFmpeg would never
            // finish the MP4, and the wait below would hang.
            dstStream.Close();
            onProgress?.Invoke(RM_Loc.T("MP4 を仕上げています…"), 0.97f);
            await encoderProcess.WaitForExitAsync(token);
            if (encoderProcess.ExitCode != 0)
            {
                string err = (await encoderErrors).Trim();
                Debug.LogWarning($"[ClipExport] ffmpeg 失敗 (exit={encoderProcess.ExitCode}): {err}");
                throw new InvalidOperationException(RM_Loc.T("動画のエンコードに失敗しました: {0}", err));
            }
            succeeded = true;
            onProgress?.Invoke(RM_Loc.T("書き出しが完了しました"), 1f);
        }
        finally
        {
            // Kill accepts null and already-exited processes, so this cleanup also runs when
            // startup failed partway.
            Kill(decoder);
            Kill(encoderProcess);
            stage?.Dispose();
            UnityEngine.Object.Destroy(srcTex);
            UnityEngine.Object.Destroy(outTex);
            // A failed or cancelled export leaves no partial MP4 behind, and errors during the
            // delete are ignored.
            if (!succeeded)
            {
                try { if (File.Exists(outputMp4Path)) File.Delete(outputMp4Path); } catch { }
            }
        }
    }

    /// <summary>
    /// 入力 0 = 合成済み映像（標準入力の RGBA）、1 = 元動画の切り出し区間（音声）、2.. = 効果音 WAV。
    /// 音声は残す区間をつないでから、効果音を出力時刻へずらして重ねる。
    /// </summary>
    private static List<string> BuildEncoderArgs(RM_ClipVideoMetadata meta, RM_ClipCandidatePlan clip, RM_ClipTimelineMapper mapper,
        string outputPath, int outW, int outH, int fps, string encoder, ExportOptions options)
    {
        float clipStart = mapper.ClipStartSec;
        float total = mapper.TotalOutputDuration;
        var args = new List<string>
        {
            "-y", "-hide_banner", "-loglevel", "error",
            "-f", "rawvideo", "-pix_fmt", "rgba", "-s", $"{outW}x{outH}", "-r", fps.ToString(CultureInfo.InvariantCulture), "-i", "pipe:0",
        };
        // The video chain undoes the texture's row order and converts to yuv420p for H.264.
        var graph = new StringBuilder("[0:v]vflip,format=yuv420p[vout];");
        int nextInput = 1;
        if (meta.hasAudio)
        {
            // The audio input is seeked to clipStart, so segment times below are relative to it.
            args.AddRange(new[] { "-ss", F(clipStart), "-t", F(mapper.ClipEndSec - clipStart), "-i", meta.filePath });
            int audioInput = nextInput++;
            for (int i = 0; i < mapper.Segments.Count; i++)
            {
                var seg = mapper.Segments[i];
                // Each kept segment is trimmed, its timestamps are reset to zero and it is
                // resampled to one rate, so concat can join them. For example, with clipStart 5
                // and a segment from 6 to 8, the trim runs from 1 to 3.
                graph.Append($"[{audioInput}:a]atrim=start={F(seg.SourceStart - clipStart)}:end={F(seg.SourceEnd - clipStart)},asetpts=PTS-STARTPTS,aresample={AudioSampleRate}[k{i}];");
            }
            for (int i = 0; i < mapper.Segments.Count; i++) graph.Append($"[k{i}]");
            graph.Append($"concat=n={mapper.Segments.Count}:v=0:a=1[base];");
        }
        else
        {
            // Without source audio, a silent stereo track of the full output length stands in, so
            // [base] always exists for the mix.
            graph.Append($"anullsrc=r={AudioSampleRate}:cl=stereo,atrim=duration={F(total)}[base];");
        }

        var mixInputs = new StringBuilder("[base]");
        int sfxCount = 0;
        if (clip.sfx != null)
        {
            foreach (RM_ClipSfxEvent se in clip.sfx)
            {
                if (se == null || !se.enabled) continue;
                // カット内の SE はプレビューと同じく次に残る区間の先頭で鳴らす
                mapper.TrySourceToOutput(se.atSec, out float outSec);
                // Effects that would start at or after the end of the output are dropped.
                if (outSec >= total) continue;
                string wav = RM_ClipSfxPlayer.ResolveExportWavPath(se.sfxId);
                if (string.IsNullOrEmpty(wav) || !File.Exists(wav)) continue;
                args.AddRange(new[] { "-i", wav });
                // The delay is in milliseconds: an output time of 2.345 s gives 2345. A negative
                // value is clamped to 0, and all=1 delays every channel.
                int delayMs = Mathf.Max(0, Mathf.RoundToInt(outSec * 1000f));
                graph.Append($"[{nextInput++}:a]aresample={AudioSampleRate},volume={F(Mathf.Clamp01(se.volume))},adelay={delayMs}:all=1[s{sfxCount}];");
                mixInputs.Append($"[s{sfxCount}]");
                sfxCount++;
            }
        }
        // duration=first keeps the base track's length, and normalize=0 stops amix from lowering
        // levels as inputs are added. With no effects, anull still produces [aout].
        graph.Append(sfxCount > 0
            ? $"{mixInputs}amix=inputs={sfxCount + 1}:duration=first:normalize=0[aout]"
            : "[base]anull[aout]");

        args.AddRange(new[] { "-filter_complex", graph.ToString(), "-map", "[vout]", "-map", "[aout]", "-c:v", encoder, "-b:v", $"{options.videoBitrateKbps}k" });
        // The preset is added only for the software encoder.
        if (encoder == "libx264") args.AddRange(new[] { "-preset", "veryfast" });
        // -t cuts the output to the timeline length, and +faststart moves the index to the front
        // of the file.
        args.AddRange(new[]
        {
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", $"{options.audioBitrateKbps}k", "-ar", AudioSampleRate.ToString(CultureInfo.InvariantCulture),
            "-t", F(total), "-movflags", "+faststart", outputPath,
        });
        return args;
    }

    /// <summary>
    /// ArgumentList passes each argument separately, so paths with spaces need no quoting. Standard
    /// output is redirected only for the decoder.
    /// </summary>
    private static Process StartFfmpeg(string exe, List<string> args, bool writeStdin)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = !writeStdin,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        var process = Process.Start(psi);
        // デコーダーはキー入力を読まないよう標準入力を閉じる
        if (!writeStdin) process.StandardInput.Close();
        return process;
    }

    /// <summary>
    /// A read may return fewer bytes than asked, so this loops until the buffer is full. It returns
    /// false at end of stream, and any partial frame is ignored.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer, read, buffer.Length - read, ct);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Kills the whole process tree, ignores errors from a process that is already exiting, and
    /// always disposes the handle.
    /// </summary>
    private static void Kill(Process process)
    {
        if (process == null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        process.Dispose();
    }

    /// <summary>
    /// Formats with up to three decimals and a "." separator in every locale, for FFmpeg arguments.
    /// For example, 1.23456 becomes "1.235" and 2 becomes "2".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
