/*
 * Tests for the clip editor's parts, all run against real files and a real ffmpeg: the preview
 * player maps output time through a clip's cut ranges, and falls back to ffmpeg segment proxies
 * for files it cannot open. Also covered are scheduled and auditioned sound effects, custom WAV
 * loading and export, the stage renderer for each layout, ffmpeg probing and frame capture, the
 * scroll forwarder and the thumbnail drag overlay. `Videos` builds the shared recordings lazily on
 * first use. `WithPlayer` gives each player test a fresh data path, probes the file and passes the
 * metadata to the player before the body runs. The player is destroyed afterwards. `Clip` and
 * `Until` give the tests a one-cut plan and a frame-by-frame wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;
using Debug = UnityEngine.Debug;

/// <summary>Clip editor parts: preview player with cuts and proxies, sound effects, stage renderer, ffmpeg service.</summary>
public class ClipPartsTests
{
    // One 20 s test recording (320x240, 30 fps, 440 Hz tone), made once with ffmpeg: H.264 in mp4 and MPEG-4 in mkv.
    static readonly Lazy<(string mp4, string mkv)> Videos = new Lazy<(string, string)>(() =>
    {
        // The folder sits under the system temp path and is not cleared, so recordings left by an
        // earlier run are reused and ffmpeg runs only for files that are missing.
        string dir = Path.Combine(Path.GetTempPath(), "rm-tests", "clip-media");
        Directory.CreateDirectory(dir);
        string mp4 = Path.Combine(dir, "rec.mp4"), mkv = Path.Combine(dir, "rec.mkv");
        // Written under a temporary name first, so an interrupted run leaves no half file to reuse.
        void Make(string path, params string[] args) { if (!File.Exists(path)) { Ffmpeg(args.Append(path + ".part" + Path.GetExtension(path)).ToArray()); File.Move(path + ".part" + Path.GetExtension(path), path, true); } }
        // The mp4 must exist before the mkv line runs, because the mkv is made from it. `-t 20`
        // limits both lavfi sources, so video and audio both last 20 s.
        Make(mp4, "-f", "lavfi", "-i", "testsrc=size=320x240:rate=30", "-f", "lavfi", "-i", "sine=frequency=440", "-t", "20",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac");
        // Only the video is re-encoded, to MPEG-4 Part 2; the AAC audio is copied. The second test
        // expects the player to refuse this file for direct play and use a proxy.
        Make(mkv, "-i", mp4, "-c:v", "mpeg4", "-q:v", "8", "-c:a", "copy");
        return (mp4, mkv);
    });

    /// <summary>
    /// ffmpeg always gets `-y` so that reruns overwrite its output, plus a quiet log level so that
    /// standard error holds only real errors. A non-zero exit fails the test with that text as the
    /// message. Standard input is redirected so the child gets its own pipe instead of the test's
    /// console.
    /// </summary>
    static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in new[] { "-y", "-hide_banner", "-loglevel", "error" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Standard error is read to the end before waiting. Otherwise a child that fills the pipe
        // would block and never exit.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
    }

    /// <summary>
    /// Builds a plan with one cut, with `keepSegments` derived from start, end and cut. For
    /// example, `Clip(1, 5, 2, 3)` keeps source 1–2 and 3–5, which is 3 s of output. Callers that
    /// later move `startSec` must rebuild `keepSegments` themselves, as the proxy test does.
    /// </summary>
    static RM_ClipCandidatePlan Clip(float start, float end, float cutStart, float cutEnd)
    {
        var clip = new RM_ClipCandidatePlan { clipId = "c1", title = "テスト", startSec = start, endSec = end };
        clip.cutRanges.Add(new RM_ClipCutRange { cutId = "cut1", startSec = cutStart, endSec = cutEnd });
        clip.keepSegments = RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(start, end, clip.cutRanges);
        return clip;
    }

    /// <summary>
    /// The condition is checked before the first yield, so a condition that already holds returns
    /// at once. After that it is checked once per Update frame until the time limit (10 s by
    /// default) throws `TimeoutException`.
    /// </summary>
    static async UniTask Until(Func<bool> condition, double seconds = 10)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met");
            await UniTask.Yield(PlayerLoopTiming.Update, CancellationToken.None);
        }
    }

    // Creates a preview player for the recording, runs the body, then destroys it (its proxies are deleted).
    static void WithPlayer(string video, Func<RM_ClipPreviewPlayer, RM_ClipVideoMetadata, UniTask> body)
    {
        // Starting from a fresh data path keeps custom sound files written by other tests out of
        // this player's reach.
        TestEnv.FreshDataPath();
        EngineLoop.Run(async () =>
        {
            var go = new GameObject("ClipPreview");
            try
            {
                var player = go.AddComponent<RM_ClipPreviewPlayer>();
                var meta = await RM_ClipFfmpegService.ProbeVideoAsync(video, CancellationToken.None);
                player.SetVideoMetadata(meta);
                await body(player, meta);
            }
            finally
            {
                // `Destroy` only takes effect at the end of the frame. Waiting one more frame lets
                // the player's teardown finish before `EngineLoop.Run` returns and the next test
                // counts proxy files.
                UnityEngine.Object.Destroy(go);
                await UniTask.NextFrame(PlayerLoopTiming.Update, CancellationToken.None);
            }
        });
    }

    /// <summary>
    /// Proxy files are counted by name pattern in the temp cache, so the counts below rely on
    /// earlier players having removed theirs.
    /// </summary>
    static string[] Proxies() => Directory.GetFiles(Application.temporaryCachePath, "clip_segproxy_*.mp4");

    [Fact]
    public void Plays_pauses_and_seeks_a_clip_across_its_cut()
    {
        WithPlayer(Videos.Value.mp4, async (player, meta) =>
        {
            Assert.Equal(("h264", 320, 240, true), (meta.videoCodec, meta.width, meta.height, meta.hasAudio));
            Assert.Equal(20f, meta.durationSec, 1);
            Assert.Equal(30f, meta.fps, 1);
            // An H.264 mp4 is expected to play directly, so no proxy is chosen at metadata time.
            Assert.False(player.UsesSegmentProxy);

            // Source 1–5 s with 2–3 s cut: output 0–1 is source 1–2, output 1–3 is source 3–5.
            var clip = Clip(1f, 5f, 2f, 3f);
            // A bind the caller cancels ends cancelled and keeps direct play.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.BindClipAsync(clip, null, true, new CancellationToken(true)).AsTask());
            Assert.False(player.UsesSegmentProxy);
            // A successful bind returns true, and with `autoPlay` it is already prepared and
            // playing.
            bool ready = await player.BindClipAsync(clip, autoPlay: true, onPrepareProgress: null, token: CancellationToken.None);
            Assert.True(ready);
            Assert.True(player.IsPrepared && player.IsPlaying);
            // The total output is (2 − 1) + (5 − 3) = 3 s.
            Assert.Equal(3f, player.TotalOutputDuration, 3);
            var video = player.GetComponent<VideoPlayer>();
            await Until(() => player.CurrentOutputSec > 0.1f);

            player.Pause();
            float pausedAt = player.CurrentOutputSec;
            await UniTask.DelayFrame(5);
            Assert.False(player.IsPlaying || video.isPlaying);
            // While paused, the reported time stays exactly the same across frames.
            Assert.Equal(pausedAt, player.CurrentOutputSec);

            // Output 1.5 s falls 0.5 s into the second kept piece, which starts at source 3, so
            // the source time is 3.5. The VideoPlayer's own time follows on the same call, without
            // waiting a frame.
            player.SeekToOutput(1.5f);
            Assert.Equal(3.5f, player.CurrentSourceSec, 3);
            Assert.Equal(3.5, video.time, 3);
            // A source time inside the cut lands on the next kept piece.
            player.SeekToSource(2.5f);
            // Source 2.5 lies inside the 2–3 cut, so the playhead goes to source 3, which is
            // output 1 s.
            Assert.Equal(1f, player.CurrentOutputSec);

            // Playing across the cut jumps over it: no frame reports a source time inside 2–3 s.
            var seen = new List<float>();
            // The handler stays subscribed for the rest of the body. It records the player's
            // source time on each update, ignoring the arguments passed.
            player.OnTimeUpdated += (o, total) => seen.Add(player.CurrentSourceSec);
            // Output 0.85 s is source 1.85 s, 0.15 s before the cut, so playback must cross it
            // within a few frames.
            player.SeekToOutput(0.85f);
            player.Play();
            await Until(() => player.CurrentSourceSec >= 3.1f);
            // The 0.05 s margins let frames right at the cut's edges through; anything deeper in
            // the cut fails.
            Assert.DoesNotContain(seen, s => s > 2.05f && s < 2.95f);
            Assert.Contains(seen, s => s >= 3f);

            // Near the end playback pins to the end and pauses; Play then starts again from zero.
            player.SeekToOutput(2.8f);
            player.Play();
            await Until(() => !player.IsPlaying);
            // At the end, the playhead is pinned exactly to output 3 and source 5 rather than
            // overshooting.
            Assert.Equal((3f, 5f), (player.CurrentOutputSec, player.CurrentSourceSec));
            player.Play();
            // Play from the pinned end restarts at output 0 in the same call.
            Assert.True(player.CurrentOutputSec < 0.1f && player.IsPlaying);
            player.Stop();
        });
    }

    [Fact]
    public void A_recording_the_player_cannot_open_plays_from_an_ffmpeg_segment_proxy()
    {
        WithPlayer(Videos.Value.mkv, async (player, meta) =>
        {
            Assert.Equal("mpeg4", meta.videoCodec);
            Assert.True(player.UsesSegmentProxy);

            // Clip 14–16 s: the proxy covers 12 s either side, clamped to the recording (2–20 s).
            var status = new List<string>();
            // The 15–15.2 cut leaves two kept pieces, 14–15 and 15.2–16.
            var clip = Clip(14f, 16f, 15f, 15.2f);
            Assert.True(await player.BindClipAsync(clip, resetTime: true, onStatus: status.Add));
            Assert.Single(status);
            // One status message is reported while the proxy is built, and it mentions the proxy's
            // 18 s length (20 − 2).
            Assert.Contains("18", status[0]);
            string proxy = Assert.Single(Proxies());
            var proxyMeta = await RM_ClipFfmpegService.ProbeVideoAsync(proxy, CancellationToken.None);
            // The proxy is H.264 at the source width and 18 s long, which the player can open
            // directly.
            Assert.Equal(("h264", 320, 18f), (proxyMeta.videoCodec, proxyMeta.width, (float)Math.Round(proxyMeta.durationSec)));

            // The proxy starts at source 2 s, so source 14.5 s is 12.5 s into it.
            var video = player.GetComponent<VideoPlayer>();
            Assert.EndsWith(Path.GetFileName(proxy), video.url);
            player.SeekToSource(14.5f);
            // The VideoPlayer time is in proxy time: 14.5 − 2 (the proxy's start) = 12.5.
            Assert.Equal(12.5, video.time, 3);

            // Trims inside the proxy keep it; a start before it builds a new one and keeps the playhead.
            player.SeekToOutput(1f);
            string bound = video.url;
            // With the clip unchanged its bounds stay inside 2–20 s, so no new proxy is built.
            await player.EnsureBoundsCoveredAsync();
            Assert.Single(Proxies());
            float outBefore = player.CurrentOutputSec;
            // A start of 1 s falls before the proxy's 2 s start, so the next call must cover it
            // with a new file.
            clip.startSec = 1f;
            clip.keepSegments = RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(1f, 16f, clip.cutRanges);
            await player.EnsureBoundsCoveredAsync();
            // The earlier proxy is still on disk at this point, so the count is two, and the
            // player now points at the new one.
            Assert.Equal(2, Proxies().Length);
            Assert.NotEqual(bound, video.url);
            Assert.Equal(outBefore, player.CurrentOutputSec, 3);
            // The muted warm-up play after a bind moves the file a few frames on; Play seeks back.
            Assert.True(video.time >= player.CurrentSourceSec);
            player.Play();
            // `Play` reseeks the VideoPlayer to the player's own source time before playing.
            Assert.Equal(player.CurrentSourceSec, video.time, 3);
        });
    }

    // A 16-bit mono WAV of the given samples.
    static byte[] Wav16(short[] samples, int rate = 22050, int channels = 1) => Wav(1, 16, rate, channels, samples.SelectMany(BitConverter.GetBytes).ToArray());

    /// <summary>
    /// Writes a RIFF/WAVE file: a fmt chunk (16 bytes, or 40 when extensible), a LIST chunk holding
    /// only its "INFO" type, then the data chunk. The RIFF size counts "WAVE" and each chunk with
    /// its 8-byte header. For four 16-bit mono samples that is 4 + 24 + 12 + 16 = 56, in a 64-byte
    /// file.
    /// </summary>
    static byte[] Wav(int format, int bits, int rate, int channels, byte[] data, bool extensible = false)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int fmtSize = extensible ? 40 : 16;
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + 8 + fmtSize + 12 + 8 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(fmtSize);
        // The format tag is 0xFFFE when extensible. The byte rate is rate × channels × bits / 8,
        // for example 22050 × 1 × 16 / 8 = 44100. Block align is the bytes per frame.
        w.Write((short)(extensible ? 0xFFFE : format)); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        // The extension holds cbSize 22, the valid bits, a zero channel mask, then a sub-format
        // field. That field carries the real format code in its first two bytes, followed by 14
        // zero bytes.
        if (extensible) { w.Write((short)22); w.Write((short)bits); w.Write(0); w.Write((short)format); w.Write(new byte[14]); }
        // The LIST chunk sits between fmt and data, so a reader that assumes data follows fmt
        // directly would fail on these files.
        w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(4); w.Write(Encoding.ASCII.GetBytes("INFO"));
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// Files are named `se_&lt;id&gt;.wav` in the custom folder. Writing again overwrites, which
    /// the broken-file test uses to fix a file in place.
    /// </summary>
    static void WriteCustomSe(string id, byte[] wav)
    {
        Directory.CreateDirectory(RM_ClipSfxPlayer.CustomSeDirectory);
        File.WriteAllBytes(Path.Combine(RM_ClipSfxPlayer.CustomSeDirectory, $"se_{id}.wav"), wav);
    }

    [Fact]
    public void Sound_effects_fire_once_at_their_times_and_audition_plays_at_once()
    {
        // The stand-in's AudioSource logs each one-shot (to standard error); each is noted with the player's time.
        var shots = new List<(string msg, float src)>();
        // Assigned inside the body before any cue can fire. The stderr hook reads it to note the
        // player's time at each shot.
        RM_ClipPreviewPlayer current = null;
        var stderr = Console.Error;
        // Only lines starting with the one-shot prefix are kept. Any other standard-error output
        // is dropped while the hook is in place.
        Console.SetError(new LineWriter(line => { if (line.StartsWith("[AudioSource] PlayOneShot")) shots.Add((line, current.CurrentSourceSec)); }));
        try
        {
            WithPlayer(Videos.Value.mp4, async (player, meta) =>
            {
                current = player;
                WriteCustomSe("piko", Wav16(new short[] { 0, 1000, -1000, 0 }));
                WriteCustomSe("chiin", Wav16(new short[] { 0, 2000, -2000, 0 }));
                var clip = Clip(1f, 5f, 2f, 3f);
                // Cue a is at source 1.4 s, before the cut. Cue b at 3.3 s is after it. Cue c is
                // disabled and must never sound.
                clip.sfx.Add(new RM_ClipSfxEvent { eventId = "a", atSec = 1.4f, sfxId = "piko", volume = 0.5f });
                clip.sfx.Add(new RM_ClipSfxEvent { eventId = "b", atSec = 3.3f, sfxId = "chiin", volume = 1.5f });
                clip.sfx.Add(new RM_ClipSfxEvent { eventId = "c", atSec = 1.5f, sfxId = "piko", enabled = false });
                Assert.True(await player.BindClipAsync(clip, autoPlay: true, onPrepareProgress: null, token: CancellationToken.None));
                await Until(() => player.CurrentSourceSec >= 1.6f);
                // Pausing and resuming does not play a cue a second time.
                player.Pause();
                player.Play();
                await Until(() => player.CurrentSourceSec >= 3.5f);
                player.Pause();

                // Exactly two shots: the disabled cue stayed silent, and the pause and resume at
                // about 1.6 s did not repeat cue a.
                Assert.Equal(2, shots.Count);
                Assert.Contains("custom_se_piko volume=0.5", shots[0].msg);
                // The shot may be noted slightly before the cue time or up to the next polled
                // frame after it.
                Assert.InRange(shots[0].src, 1.33f, 1.6f);
                Assert.Contains("custom_se_chiin volume=1", shots[1].msg);
                Assert.InRange(shots[1].src, 3.23f, 3.5f);

                shots.Clear();
                // Audition plays during the call, and the id matches the lower-case file name
                // regardless of case. "don" has no file, so it makes no shot and `Single` holds.
                player.AuditionSfx("CHIIN", 0.3f);
                player.AuditionSfx("don");
                Assert.Contains("custom_se_chiin volume=0.3", Assert.Single(shots).msg);
            });
        }
        finally { Console.SetError(stderr); }
    }

    /// <summary>
    /// Only `WriteLine(string)` is overridden, and it passes each whole line to the callback
    /// without buffering. Text written through other overloads does not reach the callback.
    /// </summary>
    sealed class LineWriter : TextWriter
    {
        readonly Action<string> _onLine;
        public LineWriter(Action<string> onLine) { _onLine = onLine; }
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string value) => _onLine(value);
    }

    [Fact]
    public void Renders_a_stage_frame_for_each_layout_with_caption_side_note_and_effects()
    {
        WithPlayer(Videos.Value.mp4, async (player, meta) =>
        {
            // The cut 2.5–3 keeps 1–2.5 and 3–5, 3.5 s of output.
            var clip = Clip(1f, 5f, 2.5f, 3f);
            clip.title = "配信で起きたまさかの大逆転劇をご覧ください";
            clip.titleBadge = "神回";
            // The caption's ASCII angle brackets come out as full-width ones (asserted below), so
            // they do not act as TMP rich-text tags.
            clip.captions.Add(new RM_ClipCaptionEvent { eventId = "cap", startSec = 1.2f, endSec = 2f, text = "これは<やばい>展開", highlightWord = "展開", colorPreset = "yellow" });
            clip.sideNotes.Add(new RM_ClipSideNoteEvent { eventId = "n", startSec = 1f, endSec = 2f, text = "※個人の感想です" });
            clip.effects.Add(new RM_ClipVisualEffectEvent { eventId = "z", startSec = 1f, endSec = 2f, effectType = "zoom_in", intensity = 1f });
            clip.effects.Add(new RM_ClipVisualEffectEvent { eventId = "f", startSec = 1.4f, endSec = 2f, effectType = "flash", intensity = 1f });
            Assert.True(await player.BindClipAsync(clip, resetTime: true));
            // Source 1.5 s falls inside the caption (1.2–2), the side note (1–2), the zoom (1–2)
            // and the flash (1.4–2).
            player.SeekToSource(1.5f);

            // Parts are found by object name under the renderer root, so these paths must match
            // the renderer's hierarchy.
            Transform stage = GameObject.Find("RM_ClipStageRendererRoot").transform.Find("StageCanvas");
            T Part<T>(string path) => stage.Find(path).GetComponent<T>();
            bool Active(string path) => stage.Find(path).gameObject.activeSelf;
            string Face(string path) => Part<TMP_Text>(path + "/FaceFill").text;

            // Each entry gives a layout, the caption style to try with it, and the caption
            // container's expected y position.
            var layouts = new[] { ("horizontal_16_9", "bubble", 118f), ("vertical_split", "shout", 415f), ("vertical_crop", "tsukkomi", 360f), ("vertical_blur", "thought", 360f) };
            foreach (var (layout, style, captionY) in layouts)
            {
                clip.layoutMode = layout;
                clip.captions[0].style = style;
                // Layout and style are plain fields on the plan. The stage only shows them after
                // this redraw.
                player.RefreshTimelineAndRedraw();
                bool vertical = layout != "horizontal_16_9";
                // The output texture is 960×540 for the horizontal layout and 540×960 for every
                // vertical one.
                Assert.Equal(vertical ? (540, 960) : (960, 540), (player.OutputTexture.width, player.OutputTexture.height));

                // Video layout: which pictures show.
                Assert.True(Active("MainVideo"));
                Assert.Equal(layout == "vertical_split", Active("AvatarSplitVideo"));
                Assert.Equal(layout == "vertical_split" || layout == "vertical_blur", Active("BgBlurVideo"));
                Assert.Equal(layout == "vertical_blur", Active("MainVideoFrame"));
                // In the blur layout the main picture keeps the source's 4:3 shape: 1080 / 810 =
                // 320 / 240.
                if (layout == "vertical_blur") Assert.Equal(new Vector2(1080f, 810f), Part<RectTransform>("MainVideo").sizeDelta);

                // Effects at 1.5 s: zoom in and a flash.
                var mat = Part<RawImage>("MainVideo").material;
                Assert.True(mat.GetFloat("_Zoom") > 1.05f && mat.GetFloat("_Flash") > 0.1f);

                // Title with badge, broken into two lines; side note; caption with its highlight and style parts.
                Assert.True(Active("TitleRoot") && Active("TitleRoot/TitleBadge"));
                Assert.Contains("\n", Face("TitleRoot/TitleText"));
                Assert.Equal("※個人の感想です", Face("SideNoteRoot/NoteText"));
                Assert.True(Active("CaptionContainer"));
                string caption = Face("CaptionContainer/CaptionCard/CaptionLayeredText");
                Assert.StartsWith("これは＜やばい＞", caption);
                // The highlight word is scaled to 122 %, and its colour tag closes right after it.
                Assert.Contains("<size=122%>展開</size></color>", caption);
                // Each caption style enables its own decoration under the card; the part name is
                // passed as the failure message.
                string part = style switch { "bubble" => "BubbleTail", "shout" => "ShoutGlow", "tsukkomi" => "CaptionAccent", _ => "ThoughtDots" };
                Assert.True(Active("CaptionContainer/CaptionCard/" + part), part);
                Assert.Equal(captionY, Part<RectTransform>("CaptionContainer").anchoredPosition.y);
                // The face fill wraps at the width of its stroke layers.
                Assert.Equal(Part<RectTransform>("TitleRoot/TitleText/OuterStroke").rect.width, Part<RectTransform>("TitleRoot/TitleText/FaceFill").rect.width);
            }

            // After the caption's end only the title and progress bar stay.
            player.SeekToSource(4f);
            Assert.False(Active("CaptionContainer") || Active("SideNoteRoot"));
            Assert.True(Part<RectTransform>("ProgressBg/ProgressFill").anchorMax.x > 0.5f);
        });
    }

    [Fact]
    public void Export_wav_of_a_sound_effect_is_the_custom_file_or_its_clip_written_as_16_bit_pcm()
    {
        TestEnv.FreshDataPath();
        // 400 samples of a sine at 0.2 rad per sample, peaking near 30000, far enough from full
        // scale to avoid clipping.
        var samples = Enumerable.Range(0, 400).Select(i => (short)(Math.Sin(i * 0.2) * 30000)).ToArray();
        WriteCustomSe("kirakira", Wav16(samples, 22050));
        string custom = Path.Combine(RM_ClipSfxPlayer.CustomSeDirectory, "se_kirakira.wav");
        EngineLoop.Invoke(() =>
        {
            // The id is trimmed and matched without regard to case, and an existing custom file is
            // returned as-is.
            Assert.Equal(custom, RM_ClipSfxPlayer.ResolveExportWavPath(" KiraKira "));
            // Once loaded, the clip outlives its file: export then writes the loaded clip out.
            Assert.NotNull(RM_ClipSfxPlayer.GetClip("kirakira"));
            File.Delete(custom);
            // Once the file is gone, the loaded clip is written as a new WAV in the export cache
            // and that path is returned.
            string path = RM_ClipSfxPlayer.ResolveExportWavPath("kirakira");
            Assert.Equal(Path.Combine(RM_ClipSfxPlayer.ExportSeCacheDirectory, "se_kirakira.wav"), path);

            byte[] wav = File.ReadAllBytes(path);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // The offsets assume a 16-byte fmt chunk followed directly by data: format tag at 20,
            // channels at 22, rate at 24, bits at 34, data length at 40 and samples from 44.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal((1, 1, 22050, 16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 34)));
            Assert.Equal(samples.Length * 2, BitConverter.ToInt32(wav, 40));
            for (int i = 0; i < samples.Length; i++)
                Assert.InRange(BitConverter.ToInt16(wav, 44 + i * 2) - samples[i], -1, 1);
            // An id with no file and no loaded clip gives an empty path.
            Assert.Equal("", RM_ClipSfxPlayer.ResolveExportWavPath("no_such_se"));
        });
    }

    [Fact]
    public void Custom_sound_effects_load_from_any_pcm_or_float_wav_and_a_broken_file_is_read_again()
    {
        TestEnv.FreshDataPath();
        var pcm24 = new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0xC0 }; // stereo frame: +0.5, -0.5
        var f32 = BitConverter.GetBytes(0.25f).Concat(BitConverter.GetBytes(-1f)).ToArray();
        // 8-bit PCM is unsigned: 128 → 0, 192 → (192 − 128) / 128 = 0.5, 0 → −1.
        var pcm8 = new byte[] { 128, 192, 0 };
        WriteCustomSe("gacha", Wav(1, 24, 48000, 2, pcm24));
        WriteCustomSe("shock", Wav(3, 32, 44100, 1, f32, extensible: true));
        WriteCustomSe("boing", Wav(1, 8, 8000, 1, pcm8));
        // Bytes that are not a RIFF file at all.
        WriteCustomSe("zuko", Encoding.ASCII.GetBytes("not a wav file"));
        EngineLoop.Invoke(() =>
        {
            // Reads every sample, interleaved across channels.
            float[] Data(AudioClip c) { var d = new float[c.samples * c.channels]; c.GetData(d, 0); return d; }
            var gacha = RM_ClipSfxPlayer.GetClip("gacha");
            // Six bytes of 24-bit stereo make a single frame of two channels.
            Assert.Equal((1, 2, 48000), (gacha.samples, gacha.channels, gacha.frequency));
            Assert.Equal(new[] { 0.5f, -0.5f }, Data(gacha));
            Assert.Equal(new[] { 0.25f, -1f }, Data(RM_ClipSfxPlayer.GetClip("shock")));
            Assert.Equal(new[] { 0f, 0.5f, -1f }, Data(RM_ClipSfxPlayer.GetClip("boing")));

            // A broken file gives no clip (no built-in sound ships) and is not cached, so a fixed file loads.
            Assert.Null(RM_ClipSfxPlayer.GetClip("zuko"));
            // A single 16-bit sample of 16384 is 16384 / 32768 = 0.5.
            WriteCustomSe("zuko", Wav16(new short[] { 16384 }));
            Assert.Equal(new[] { 0.5f }, Data(RM_ClipSfxPlayer.GetClip("zuko")));
        });
    }

    [Fact]
    public void A_file_that_fails_direct_play_falls_back_to_a_proxy_and_reports_the_ffmpeg_error()
    {
        // Text under a video name: the probe is skipped, and the metadata below claims H.264, so
        // the player first tries direct play.
        string bogus = Path.Combine(TestEnv.FreshDataPath(), "broken.mp4");
        File.WriteAllText(bogus, "not a video");
        EngineLoop.Run(async () =>
        {
            var go = new GameObject("ClipPreview");
            var player = go.AddComponent<RM_ClipPreviewPlayer>();
            player.SetVideoMetadata(new RM_ClipVideoMetadata { filePath = bogus, durationSec = 30f, width = 1280, height = 720, videoCodec = "h264" });
            Assert.False(player.UsesSegmentProxy);
            // Direct play fails and the player switches to a proxy. ffmpeg also fails on the file,
            // so the bind returns false and nothing plays.
            Assert.False(await player.BindClipAsync(Clip(1f, 5f, 2f, 3f), autoPlay: true, onPrepareProgress: null, token: CancellationToken.None));
            Assert.True(player.UsesSegmentProxy);
            Assert.False(player.IsPrepared || player.IsPlaying);
            // The ffmpeg error kept for display names the input file.
            Assert.Contains("broken.mp4", player.LastPrepareError);
            // The timeline still follows the new clip; a missing file fails before any work.
            Assert.Equal(3f, player.TotalOutputDuration, 3);
            player.SetVideoMetadata(new RM_ClipVideoMetadata { filePath = bogus + ".gone", videoCodec = "h264" });
            Assert.False(await player.BindClipAsync(Clip(0f, 2f, 0.5f, 1f), resetTime: true));
            // The new clip 0–2 with the cut 0.5–1 gives 0.5 + 1 = 1.5 s, even though binding
            // failed.
            Assert.Equal(1.5f, player.TotalOutputDuration, 3);
            UnityEngine.Object.Destroy(go);
        });
    }

    [Fact]
    public void Probing_refuses_what_is_not_a_video_and_frame_capture_gives_a_texture_or_null()
    {
        string dir = TestEnv.FreshDataPath();
        string text = Path.Combine(dir, "notes.txt"), audio = Path.Combine(dir, "tone.wav");
        File.WriteAllText(text, "hello");
        File.WriteAllBytes(audio, Wav16(new short[2205]));
        string video = Videos.Value.mp4;
        EngineLoop.Run(async () =>
        {
            // A missing path and a text file throw different exceptions. An audio-only WAV is
            // refused with a message naming the file.
            await Assert.ThrowsAsync<FileNotFoundException>(() => RM_ClipFfmpegService.ProbeVideoAsync(Path.Combine(dir, "none.mp4"), default).AsTask());
            await Assert.ThrowsAsync<InvalidOperationException>(() => RM_ClipFfmpegService.ProbeVideoAsync(text, default).AsTask());
            var noVideo = await Assert.ThrowsAsync<InvalidOperationException>(() => RM_ClipFfmpegService.ProbeVideoAsync(audio, default).AsTask());
            Assert.Contains("tone.wav", noVideo.Message);
            // Passing null as the first argument, the check still reports ffmpeg as available.
            Assert.True(await RM_ClipFfmpegService.EnsureFfmpegAvailableAsync(null, default));

            // A requested width of 161 comes back as 160×120, keeping the recording's 4:3 shape.
            Texture2D frame = await RM_ClipFfmpegService.CaptureFrameTextureAsync(video, 1f, 161, default);
            Assert.Equal((160, 120), (frame.width, frame.height));
            // testsrc draws colour bars: the frame is not blank.
            Assert.True(frame.GetPixels32().Select(p => p.r).Distinct().Count() > 4);
            // A time past the 20 s recording gives null rather than throwing.
            Assert.Null(await RM_ClipFfmpegService.CaptureFrameTextureAsync(video, 60f, 160, default));
            // Temporary frame files are removed whether or not capture succeeded.
            Assert.Empty(Directory.GetFiles(Application.temporaryCachePath, "clip_frame_*"));
        });
    }

    /// <summary>
    /// Records which ScrollRect handlers the forwarder reached, without scrolling anything.
    /// </summary>
    class RecordingScroll : ScrollRect
    {
        public readonly List<string> Calls = new List<string>();
        public override void OnScroll(PointerEventData d) => Calls.Add("scroll");
        public override void OnBeginDrag(PointerEventData d) => Calls.Add("begin");
        public override void OnDrag(PointerEventData d) => Calls.Add("drag");
        public override void OnEndDrag(PointerEventData d) => Calls.Add("end");
    }

    [Fact]
    public void Scroll_forwarder_passes_wheel_and_vertical_drags_but_not_sideways_drags_or_focused_input()
    {
        EngineLoop.Invoke(() =>
        {
            var root = new GameObject("Scroll", typeof(RectTransform));
            var scroll = root.AddComponent<RecordingScroll>();
            var card = new GameObject("Card", typeof(RectTransform));
            card.transform.SetParent(root.transform, false);
            var input = card.AddComponent<TMP_InputField>();
            var fwd = card.AddComponent<RM_ClipScrollForwarder>();
            // Even with `Bind(null)`, the forwarder reaches the ScrollRect on the card's parent,
            // as the recorded calls show.
            fwd.Bind(null);

            void Gesture(float dx, float dy)
            {
                var e = new PointerEventData(null) { delta = new Vector2(dx, dy) };
                fwd.OnBeginDrag(e); fwd.OnDrag(e); fwd.OnEndDrag(e);
            }
            fwd.OnScroll(new PointerEventData(null));
            Gesture(10f, 6f);
            Assert.Equal(new[] { "scroll", "begin", "drag", "end" }, scroll.Calls);
            scroll.Calls.Clear();
            Gesture(10f, 5f);
            // With the input field focused, even a straight vertical drag stays with the field.
            input.ActivateInputField();
            Gesture(0f, 20f);
            Assert.Empty(scroll.Calls);
            UnityEngine.Object.Destroy(root);
        });
    }

    [Fact]
    public void Thumbnail_drag_moves_the_element_under_the_press_in_thumbnail_units_within_its_limits()
    {
        EngineLoop.Invoke(() =>
        {
            var go = new GameObject("Preview", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(640f, 360f);
            var overlay = go.AddComponent<RM_ClipThumbDragOverlay>();
            var plan = new RM_ClipThumbnailPlan();
            var status = new List<string>();
            int changes = 0;
            bool active = true;
            // The overlay reads the plan and the mode through these callbacks on each drag, so
            // changing `active` later takes effect at once.
            overlay.GetActivePlan = () => plan;
            overlay.IsActiveMode = () => active;
            overlay.OnPlanChanged = () => changes++;
            overlay.OnDragStatusChanged = status.Add;

            void Drag(Vector2 from, Vector2 to)
            {
                overlay.OnBeginDrag(new PointerEventData(null) { position = from });
                overlay.OnDrag(new PointerEventData(null) { position = to });
                overlay.OnEndDrag(new PointerEventData(null) { position = to });
            }
            // Top 22 % of the 640x360 rect is the headline; 10 px is 20 thumbnail units.
            Drag(new Vector2(0f, 170f), new Vector2(10f, 160f));
            // +10 px across gives +20 units. −10 px up the screen gives −20, because the
            // thumbnail's y runs the other way.
            Assert.Equal((20f, -20f), (plan.headlineOffsetX, plan.headlineOffsetY));
            // Bottom 42 % is the catch line, clamped to ±520 across.
            Drag(new Vector2(0f, -150f), new Vector2(400f, -150f));
            // 400 px would be 800 units, but the catch line stops at 520.
            Assert.Equal(520f, plan.catchOffsetX);
            // The middle pans the frame by a fraction of the rect.
            Drag(new Vector2(0f, 0f), new Vector2(64f, 0f));
            // A frame pan is a fraction of the rect: 64 / 640 = 0.1.
            Assert.Equal(0.1f, plan.framePanX, 4);
            // With the preferred target set, a press in the middle moves the second tag instead of
            // panning the frame.
            overlay.PreferredTarget = RM_ClipThumbDragOverlay.DragTarget.Tag2;
            Drag(new Vector2(0f, 0f), new Vector2(-500f, 0f));
            // −500 px would be −1000 units; the offset stops at −780.
            Assert.Equal(-780f, plan.tag2OffsetX);
            // Four drags, four change notifications.
            Assert.Equal(4, changes);
            Assert.Equal(RM_Loc.T("ドラッグ中: 上部見出し"), status[0]);
            // The first status names the dragged element, and the end of that drag clears it with
            // an empty string.
            Assert.Equal("", status[1]);

            active = false;
            // With the mode inactive the drag is ignored and the plan is not reported as changed.
            Drag(new Vector2(0f, 170f), new Vector2(100f, 170f));
            Assert.Equal(4, changes);
            UnityEngine.Object.Destroy(go);
        });
    }
}
