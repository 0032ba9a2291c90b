/*
 * End-to-end tests of the clip editor modal. Each test opens it through ShowAsync and drives it
 * with clicks and typed text on objects found by their name path, and reads its private fields by
 * reflection. All UI work runs on the engine's main thread through EngineLoop. File paths reach
 * the pick, save and export buttons by being placed on Console input just before the click. The
 * constructor resets the shared backend, points the app at it and clears the app's in-memory
 * session, while Dispose closes the modal and awaits its task. A 50 s recording is built once with
 * ffmpeg, and the outputs are checked with ffmpeg and ffprobe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The clip editor (RM_ClipEditorModal) opened with ShowAsync as the home would, driven through its own
/// buttons and fields, against the backend stand-in and a short recording made with ffmpeg.
/// </summary>
public class ClipEditorTests : IDisposable
{
    /// <summary>
    /// One server process serves the whole run, so the constructor resets it to keep users,
    /// balances and jobs from passing from one test to the next.
    /// </summary>
    readonly BackendServer _server = BackendServer.Shared;
    readonly string _dir;
    /// <summary>
    /// Set only by Open; Dispose uses a non-null value to tell that a modal was opened and must be
    /// closed and awaited.
    /// </summary>
    CancellationTokenSource _cts;
    UniTask _show;

    // 50 s at 160x90: speech-like tone bursts at 1-1.8 s and 2.8-3.6 s (one candidate with a pause to cut) and at
    // 48-48.8 s (a second candidate, more than 45 s after the first), silence elsewhere.
    static readonly Lazy<string> Recording = new Lazy<string>(() =>
    {
        // The path is fixed and ffmpeg runs with -y, and Lazy builds the file only once per run,
        // so every test shares the same recording.
        string path = Path.Combine(Path.GetTempPath(), "rm-tests", "clip-recording.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // In aevalsrc each between(t,a,b) is 1 inside its window and 0 outside, so the 440 Hz tone
        // of amplitude 0.6 sounds only in the three bursts. The commas inside it are escaped
        // because a bare comma would split the filter.
        Ffmpeg("-y", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=15:duration=50", "-f", "lavfi", "-i",
            "aevalsrc=0.6*sin(2*PI*440*t)*(between(t\\,1\\,1.8)+between(t\\,2.8\\,3.6)+between(t\\,48\\,48.8)):s=16000:d=50",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path);
        return path;
    });

    /// <summary>
    /// The order matters: a fresh data folder, then an empty server, then the app's settings aimed
    /// at it, and last the app's in-memory sign-in and wallet cleared, so a session from an earlier
    /// test cannot carry over.
    /// </summary>
    public ClipEditorTests()
    {
        _dir = TestEnv.FreshDataPath();
        _server.Reset();
        _server.UseForApp();
        BackendServer.RestartApp();
    }

    public void Dispose()
    {
        if (_cts != null)
        {
            // The close button may already be gone if the test closed the editor itself.
            if (Find<Button>("Header/CloseBtn") != null) Click("Header/CloseBtn");
            _cts.Cancel();
            // Cancelling makes the ShowAsync task end in an OperationCanceledException, which is
            // the expected outcome here; the wait is capped at 30 s.
            try { EngineLoop.Run(() => _show, 30); } catch (OperationCanceledException) { }
        }
        // Any popup still open is dismissed through its primary button, so it cannot block the
        // next test.
        OnMain(() => { foreach (var b in All<Button>().Where(b => b.name == "PrimaryButton" && b.transform.parent.name == "Window")) b.onClick.Invoke(); });
        // Empties the fake picker input so a path left unread cannot be taken by a later test.
        Console.SetIn(new StringReader(string.Empty));
    }

    // ---- jobs ----

    [Fact]
    public void PickRecording_LoadsTheVideoAndResetsTheRange()
    {
        Open();
        PickRecording(Recording.Value);

        Assert.Contains("clip-recording.mp4", Text("LeftPane/VideoInfo"));
        Assert.Contains("160x90", Text("LeftPane/VideoInfo"));
        // Loading a recording resets the range to the whole 50 s and clears any earlier plan.
        Assert.Equal("00:00", Input("RangeRow/RangeStartInput").text);
        Assert.Equal("00:50", Input("RangeRow/RangeEndInput").text);
        Assert.Contains("録画を読み込みました", Text("Header/HeaderStatus"));
        Assert.Null(Field<RM_ClipDirectionPlan>("_currentPlan"));
    }

    [Fact]
    public void PickRecording_CancelledOrNotAVideo_KeepsTheLoadedRecording()
    {
        Open();
        PickRecording(Recording.Value);

        // An empty line acts as a cancelled pick: no popup appears and nothing changes.
        Console.SetIn(new StringReader("\n"));
        Click("LeftPane/PickVideoBtn");
        Assert.Empty(PopupTitles());

        // A file named .mp4 that holds plain text fails to load. The earlier recording stays
        // loaded and the busy flag is released.
        string notVideo = Path.Combine(_dir, "notes.mp4");
        File.WriteAllText(notVideo, "this is not a video");
        Console.SetIn(new StringReader(notVideo + "\n"));
        Click("LeftPane/PickVideoBtn");
        WaitFor(() => PopupTitles().Contains("録画を読み込めませんでした"));
        Assert.Contains("clip-recording.mp4", Text("LeftPane/VideoInfo"));
        Assert.False(Field<bool>("_isBusy"));
    }

    [Fact]
    public void AutoClip_TranscribesRunsTheJobAndShowsThePlan()
    {
        BackendServer.SignIn();
        // The balance is set on the server, and the wallet is refreshed before Open so the header
        // already shows 120.
        _server.SetBalance(120);
        var config = BackendServer.AppApiConfig();
        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, CancellationToken.None));
        Open();
        Assert.Equal("残高: 120 pt", Text("Header/HeaderPoints"));
        PickRecording(Recording.Value);
        Type("LeftPane/TitleHintInput", "雑談");

        Analyze();

        var plan = Field<RM_ClipDirectionPlan>("_currentPlan");
        // One candidate for the bursts at 1 to 3.6 s and one for the burst at 48 s, which is more
        // than 45 s later.
        Assert.Equal(2, plan.clips.Count);
        Assert.StartsWith("雑談", plan.clips[0].title);
        Assert.All(plan.clips, c => Assert.True(c.selectedForExport && c.showTopTitleBar));
        // The pause between the first two bursts became an automatic cut.
        Assert.Contains(plan.clips[0].cutRanges, c => c.isAuto && c.startSec > 1.8f && c.endSec < 2.8f);
        var transcript = Field<RM_ClipTranscriptCacheData>("_transcriptCache");
        // One transcript segment per tone burst.
        Assert.Equal(3, transcript.segments.Count);
        // The long quiet stretch from 3.6 s to 48 s is reported as a single silence range.
        Assert.Contains(transcript.silenceRanges, s => s.startSec < 6f && s.endSec > 47f);
        Assert.NotNull(Find<Button>("ClipCard_1/Top/SelectBtn"));
        // The balance fell from 120 to 70, so the run cost 50 points on this server.
        Assert.Equal("残高: 70 pt", Text("Header/HeaderPoints"));
        Assert.Contains("2本の切り抜き演出台本を作成しました", Text("Header/HeaderStatus"));
    }

    [Fact]
    public void AutoClip_SignedOutOrWithoutPoints_IsRefused()
    {
        Open();
        PickRecording(Recording.Value);
        // Signed out, the analyze button is refused at once, without a confirmation step.
        Click("LeftPane/AnalyzeBtn");
        Assert.Contains("ログインが必要です", PopupTitles());
        ClosePopups();

        // After Reset the server's default balance is 0, so the user created at sign-in has no
        // points. The refusal comes only after the confirmation is accepted and the server is
        // asked.
        BackendServer.SignIn();
        Click("LeftPane/AnalyzeBtn");
        WaitFor(() => Find<Button>("Popup/Window/SecondaryButton") != null);
        Click("Popup/Window/PrimaryButton");
        WaitFor(() => PopupTitles().Contains("ポイントが足りません"), 60);
        Assert.Null(Field<RM_ClipDirectionPlan>("_currentPlan"));
        Assert.False(Field<bool>("_isBusy"));
    }

    [Fact]
    public void SelectedClip_PreviewSeekTimelineTrimHeadlineAndSnsText()
    {
        OpenWithPlan();
        var player = OnMain(() => UnityEngine.Object.FindFirstObjectByType<RM_ClipPreviewPlayer>());

        // Select the second candidate: it is bound to the preview and starts playing.
        Click("ClipCard_1/Top/SelectBtn");
        // Selecting a clip binds it to the preview asynchronously, so the test waits for both the
        // index change and the prepared player.
        WaitFor(() => Field<int>("_selectedClipIndex") == 1 && player.IsPrepared);
        var clip = Selected();
        Assert.Equal(player.OutputTexture, OnMain(() => Find<RawImage>("PreviewStageBox/PreviewRawImage").texture));

        // Pause, then seek through the slider (a fraction of the output time).
        WaitFor(() => player.IsPlaying);
        Click("PlaybackRow/PlayPauseBtn");
        Assert.False(player.IsPlaying);
        Assert.Equal("再生", Text("PlayPauseBtn/Label"));
        // The seek slider holds a fraction of the output duration: 0.5 lands at half of
        // TotalOutputDuration, checked to one decimal place.
        OnMain(() => Find<Slider>("SeekWrap/SeekSlider").value = 0.5f);
        Assert.Equal(0.5f * player.TotalOutputDuration, player.CurrentOutputSec, 1);

        // Drag the caption on the timeline to the right by a quarter of the lane.
        var caption = clip.captions[0];
        float s0 = caption.startSec, e0 = caption.endSec, span = clip.endSec - clip.startSec;
        float laneWidth = OnMain(() => Find<RectTransform>("ClipTimeline/Lanes").rect.width);
        // A delta of minus a quarter of the lane width moves the caption earlier by a quarter of
        // the clip's span, for example 1 s on a 4 s clip. The start is clamped at the clip start
        // and the caption keeps its length.
        Drag("Lane_Caption/Caption_0", laneWidth * -0.25f);
        Assert.Equal(Mathf.Max(clip.startSec, s0 - span * 0.25f), caption.startSec, 1);
        Assert.Equal(caption.startSec + (e0 - s0), caption.endSec, 1);
        // Dragging the end edge ten lane widths away clamps the caption's end to the clip's end.
        Drag("Lane_Caption/Caption_0/EdgeEnd", laneWidth * 10f);
        Assert.Equal(clip.endSec, caption.endSec, 2);

        // Trim: the end moves 1 s later (up to the end of the recording); a clip is kept at least 3 s long;
        // then the start moves 1 s earlier.
        float end = clip.endSec;
        Click("TrimRow/EndPlus");
        // EndPlus adds 1 s but never goes past 50 s, the length of the recording.
        Assert.Equal(Mathf.Min(50f, end + 1f), clip.endSec, 1);
        Assert.True(clip.endSec - clip.startSec >= 2.999f);
        float start = clip.startSec;
        Click("TrimRow/StartMinus");
        Assert.Equal(start - 1f, clip.startSec, 2);
        // The range label shows both ends through the same mm:ss rounding as FormatClock.
        Assert.Contains(FormatClock(clip.startSec) + " 〜 " + FormatClock(clip.endSec), Text("TrimRow/ClipRangeLabel"));

        // Headline, badge and title bar.
        Type("TitleEditRow/ClipTitleInput", "神回の瞬間");
        Type("TitleEditRow/ClipBadgeInput", "衝撃");
        // The title bar was on after the analysis (checked in the AutoClip test), so one click
        // turns it off.
        Click("TitleEditRow/TopTitleBtn");
        Assert.Equal("神回の瞬間", clip.title);
        Assert.Equal("衝撃", clip.titleBadge);
        Assert.False(clip.showTopTitleBar);
        Assert.Equal("見出し: OFF", Text("TopTitleBtn/Label"));

        Click("SnsRow/CopySnsBtn");
        // The copied text is title, SNS caption and hashtag on separate lines. Carriage returns
        // are stripped so CRLF line endings also pass.
        Assert.Equal("神回の瞬間\n" + clip.snsCaption + "\n#切り抜き", GUIUtility.systemCopyBuffer.Replace("\r", ""));
    }

    [Fact]
    public void Events_AreAddedEditedAndDeletedOnEveryTab()
    {
        OpenWithPlan();
        var clip = Selected();

        Click("TabRow/TabCaptions");
        int captions = clip.captions.Count;
        Click("RightPane/AddEventBtn");
        Assert.Equal(captions + 1, clip.captions.Count);
        // The new caption is found by its default text, not by position, because it need not be
        // the last in the list.
        var added = clip.captions.Single(c => c.text == "新しい吹き出し");
        int row = clip.captions.IndexOf(added);
        Click($"CapRow_{row}/R1/Style");
        Assert.Equal("shout", added.style);
        Type($"CapRow_{row}/CapText", "えぇっ！？");
        Assert.Equal("えぇっ！？", added.text);
        float before = added.startSec;
        // Each S+ click moves the start by 0.1 s.
        Click($"CapRow_{row}/TimingRow/S+");
        Assert.Equal(before + 0.1f, added.startSec, 3);
        Click($"CapRow_{row}/R1/Del");
        Assert.Equal(captions, clip.captions.Count);

        Click("TabRow/TabSideNotes");
        Click("RightPane/AddEventBtn");
        // The plan has no side notes, so the added one is the only one and sits at row 0.
        Assert.Single(clip.sideNotes);
        Type("NoteRow_0/NoteText", "※現在0キル");
        Click("NoteRow_0/R1/Color");
        Assert.Equal(("※現在0キル", "red"), (clip.sideNotes[0].text, clip.sideNotes[0].colorPreset));
        Click("NoteRow_0/R1/Del");
        Assert.Empty(clip.sideNotes);

        Click("TabRow/TabEffects");
        Click("RightPane/AddEventBtn");
        // One click on the type and one on the intensity give shake at intensity 1.
        Click("FxRow_0/R1/FxType");
        Click("FxRow_0/R1/Intensity");
        Assert.Equal(("shake", 1f), (clip.effects[0].effectType, clip.effects[0].intensity));
        Click("FxRow_0/R1/Del");
        Assert.Empty(clip.effects);

        Click("TabRow/TabSfx");
        Click("RightPane/AddEventBtn");
        Click("SfxRow_0/R1/SeType");
        Click("SfxRow_0/TimeNudge/P05");
        Assert.Equal("dododon", clip.sfx[0].sfxId);
        Click("SfxRow_0/R1/Del");
        Assert.Empty(clip.sfx);

        // Cuts: one from the Cuts tab, one marked in the centre pane; the keep segments follow.
        Click("TabRow/TabCuts");
        // Pausing keeps the playhead still, so the marked cut positions stay where the test puts
        // them.
        OnMain(() => UnityEngine.Object.FindFirstObjectByType<RM_ClipPreviewPlayer>().Pause());
        int cuts = clip.cutRanges.Count;
        Click("RightPane/AddEventBtn");
        Assert.Equal(cuts + 1, clip.cutRanges.Count);
        // Adding a cut turns jet cut on.
        Assert.True(clip.enableJetCut);
        Click("AutoCutCard/AutoCutRow/AutoCut_off");
        Assert.Equal("off", clip.autoCutStrength);
        // Setting the automatic cut strength to off removes every automatic cut and keeps the
        // manual one.
        Assert.DoesNotContain(clip.cutRanges, c => c.isAuto);
        var player = OnMain(() => UnityEngine.Object.FindFirstObjectByType<RM_ClipPreviewPlayer>());
        OnMain(() => { player.Pause(); player.SeekToSource(clip.startSec + 0.2f); });
        // The first click marks the cut's start and relabels the button. The second, 0.1 s later,
        // closes the cut.
        Click("TrimRow/MarkCutBtn");
        Assert.StartsWith("ここまでカット", Text("MarkCutBtn/Label"));
        OnMain(() => player.SeekToSource(clip.startSec + 0.3f));
        Click("TrimRow/MarkCutBtn");
        Assert.Equal(2, clip.cutRanges.Count);
        // No keep segment may overlap any cut, within 0.01 s.
        Assert.All(clip.cutRanges, cut => Assert.All(clip.keepSegments, k => Assert.True(k.endSec <= cut.startSec + 0.01f || k.startSec >= cut.endSec - 0.01f)));
        // Deleting row 0 twice removes both cuts, because the second row moves up. With no cuts
        // left, jet cut is off again.
        Click("CutRow_0/R1/Del");
        Click("CutRow_0/R1/Del");
        Assert.Empty(clip.cutRanges);
        Assert.False(clip.enableJetCut);
    }

    [Fact]
    public void AvatarCrop_PresetsAndZoomSetTheWipeRect()
    {
        // Two layout clicks before the analysis give the plan's clips the vertical_split layout.
        OpenWithPlan(layoutClicks: 2);
        var clip = Selected();
        Assert.Equal("vertical_split", clip.layoutMode);

        Click("TrimRow/AvatarCropBtn");
        WaitFor(() => Find<RawImage>("CropPreviewWrap/CropThumb")?.texture != null);
        Click("CropPresetRow/CropBL");
        Assert.Equal(new Rect(0f, 0f, 0.42f, 0.62f), clip.avatarCropRect);
        // The tight zoom scales the rect by 0.85 around its centre: width 0.42 becomes 0.357, and
        // the centre x stays at 0.21, half of 0.42.
        Click("CropPresetRow/CropZoomTight");
        // The rect shrinks around its centre.
        Assert.Equal(0.42f * 0.85f, clip.avatarCropRect.width, 3);
        Assert.Equal(0.21f, clip.avatarCropRect.center.x, 3);
        var highlight = Find<RectTransform>("CropThumb/CropHighlight");
        // The highlight's upper anchor follows the rect's upper corner.
        Assert.Equal(new Vector2(clip.avatarCropRect.xMax, clip.avatarCropRect.yMax), highlight.anchorMax);
        Click("CropFootRow/CropCloseBtn");
        Assert.Null(Find<RectTransform>("AvatarCropOverlay"));
    }

    [Fact]
    public void Thumbnail_TemplateAndTextEditsAndThePngIsSaved()
    {
        OpenWithPlan();
        var clip = Selected();

        Click("TabRow/TabThumb");
        WaitFor(() => Field<Texture2D>("_thumbFrameTex") != null);
        var output = OnMain(() => Find<RawImage>("PreviewStageBox/PreviewRawImage").texture);
        // Once the frame texture exists, the preview shows the 1280x720 thumbnail.
        Assert.Equal((1280, 720), (output.width, output.height));
        Click("TplRow_4/Tpl_center_mega");
        Type("ThumbEditCard/ThumbCatch", "まさかの展開");
        Type("TagRow/Tag1", "ファン");
        Click("CheckRow/MobileCheck");
        Assert.Equal(("center_mega", "まさかの展開", "ファン"), (clip.thumbnail.templateId, clip.thumbnail.mainCatch, clip.thumbnail.accentTags[0]));
        // With the mobile check on, the preview is drawn at width 640, while the saved PNG below
        // is still 1280x720.
        Assert.Equal(640, Find<RawImage>("PreviewStageBox/PreviewRawImage").texture.width);

        string folder = Path.Combine(_dir, "thumbs");
        Directory.CreateDirectory(folder);
        Console.SetIn(new StringReader(folder + "\n"));
        // On the thumbnail tab the add button saves the PNG into the folder read from input.
        // WaitForFile also searches subfolders.
        Click("RightPane/AddEventBtn");
        string png = WaitForFile(folder, "*_サムネ.png");
        var tex = new Texture2D(2, 2);
        Assert.True(tex.LoadImage(File.ReadAllBytes(png)));
        Assert.Equal((1280, 720), (tex.width, tex.height));
        // The PNG shows the recording: the colours of its test picture are found in it.
        Assert.Superset(Colours(Recording.Value, clip.thumbnail.frameSec), Colours(png, 0f));
    }

    [Fact]
    public void Export_SelectedAndAllTickedClips_WritesMp4PngAndText()
    {
        OpenWithPlan();
        var plan = Field<RM_ClipDirectionPlan>("_currentPlan");
        string folder = Path.Combine(_dir, "export");
        Directory.CreateDirectory(folder);

        Console.SetIn(new StringReader(folder + "\n"));
        Click("LeftPane/ExportSelectedBtn");
        // Export can take a while, so the wait is up to 120 s for the completion popup.
        WaitFor(() => PopupTitles().Contains("切り抜き動画の書き出しが完了しました"), 120);
        ClosePopups();
        string first = Directory.GetDirectories(folder).Single();
        // Exporting the selection writes one clip into a new subfolder, named with the 01_ prefix.
        Assert.Equal(new[] { "01_" }, Directory.GetFiles(first, "*.mp4").Select(f => Path.GetFileName(f).Substring(0, 3)));
        string mp4 = Directory.GetFiles(first, "*.mp4")[0];
        // The file must last as long as the timeline mapper's output, with the cuts removed, to
        // one decimal place.
        Assert.Equal(RM_ClipTimelineMapper.Build(plan.clips[0]).TotalOutputDuration, ProbeDuration(mp4), 1);
        Assert.Contains("audio", Ffprobe("-show_entries", "stream=codec_type", "-of", "csv=p=0", mp4));
        // The frames show the recording: the colours of its test picture are found in the frame at 0.5 s.
        Assert.Superset(Colours(Recording.Value, RM_ClipTimelineMapper.Build(plan.clips[0]).OutputToSource(0.5f)), Colours(mp4, 0.5f));
        string sns = File.ReadAllText(Directory.GetFiles(first, "*_SNS投稿文.txt").Single());
        // A byte order mark, if the writer put one, is stripped before the title is compared.
        Assert.StartsWith(plan.clips[0].title, sns.TrimStart('\uFEFF'));
        Assert.Single(Directory.GetFiles(first, "*_サムネ.png"));

        // All ticked clips: both candidates. (The new folder is named by the second, so wait for the next one.)
        Thread.Sleep(1100);
        Console.SetIn(new StringReader(folder + "\n"));
        Click("LeftPane/ExportAllBtn");
        WaitFor(() => PopupTitles().Contains("切り抜き動画の書き出しが完了しました"), 120);
        ClosePopups();
        string all = Directory.GetDirectories(folder).Single(d => d != first);
        Assert.Equal(2, Directory.GetFiles(all, "*.mp4").Length);
        Assert.Equal(2, Directory.GetFiles(all, "*_サムネ.png").Length);
        Assert.Equal(2, Directory.GetFiles(all, "*_SNS投稿文.txt").Length);
        // The chosen folder is remembered in PlayerPrefs for the next export.
        Assert.Equal(folder, PlayerPrefs.GetString("RM_ClipEditor_ExportFolder"));

        // Untick both: export all is refused before any folder is asked for.
        Click("ClipCard_0/Top/Chk");
        Click("ClipCard_1/Top/Chk");
        Click("LeftPane/ExportAllBtn");
        Assert.Contains("書き出し対象がありません", PopupTitles());
        // Still only the two earlier folders: nothing was written.
        Assert.Equal(2, Directory.GetDirectories(folder).Length);
    }

    [Fact]
    public void Export_AudioKeepsOnlyTheKeptSegmentsWithTheSoundEffectAtItsOutputTime()
    {
        // A custom sound effect: 0.2 s of a loud 1 kHz tone.
        Directory.CreateDirectory(RM_ClipSfxPlayer.CustomSeDirectory);
        // The effect is saved as se_don.wav in the custom folder, which the event's sfxId of don
        // is expected to pick up.
        Ffmpeg("-y", "-f", "lavfi", "-i", "sine=f=1000:d=0.2:sample_rate=16000", "-af", "volume=4", "-c:a", "pcm_s16le",
            Path.Combine(RM_ClipSfxPlayer.CustomSeDirectory, "se_don.wav"));
        // Source 0.5-4.5 s with 1.5-3 s cut: output 0-1 s = source 0.5-1.5 (tone from 1 s), 1-2.5 s = source 3-4.5 (tone to 3.6 s).
        var clip = new RM_ClipCandidatePlan
        {
            clipId = "a", title = "audio", startSec = 0.5f, endSec = 4.5f,
            cutRanges = new List<RM_ClipCutRange> { new RM_ClipCutRange { cutId = "c", startSec = 1.5f, endSec = 3f } },
            sfx = new List<RM_ClipSfxEvent> { new RM_ClipSfxEvent { eventId = "s", atSec = 4f, sfxId = "don", volume = 1f } },
        };
        string mp4 = Path.Combine(_dir, "audio.mp4");
        EngineLoop.Run(async () =>
        {
            var meta = await RM_ClipFfmpegService.ProbeVideoAsync(Recording.Value, CancellationToken.None);
            await RM_ClipVideoExporter.ExportClipAsync(meta, clip, mp4);
        });

        // Source 0.5 to 4.5 s minus the 1.5 s cut gives 4 - 1.5 = 2.5 s of output.
        Assert.Equal(2.5f, ProbeDuration(mp4), 1);
        string raw = Path.Combine(_dir, "audio.f32");
        // The export is decoded to mono 32-bit float at 8000 Hz, so sample i sits at byte offset
        // i*4 and at time i/8000 s.
        Ffmpeg("-y", "-i", mp4, "-ac", "1", "-ar", "8000", "-f", "f32le", raw);
        byte[] bytes = File.ReadAllBytes(raw);
        float Rms(float from, float to)
        {
            double sum = 0; int n = 0;
            // Root mean square over the samples from `from` to `to`. For example, 0.6 to 0.9 s
            // reads samples 4800 to 7199.
            for (int i = (int)(from * 8000); i < (int)(to * 8000); i++, n++) { float v = BitConverter.ToSingle(bytes, i * 4); sum += v * v; }
            return (float)Math.Sqrt(sum / n);
        }
        Assert.True(Rms(0.1f, 0.4f) < 0.01f, "source 0.6-0.9 s is silent");
        Assert.True(Rms(0.6f, 0.9f) > 0.2f, "source 1.1-1.4 s is tone");
        Assert.True(Rms(1.25f, 1.5f) > 0.2f, "source 3.25-3.5 s (after the cut) is tone");
        Assert.True(Rms(1.7f, 1.95f) < 0.01f, "source 3.7-3.95 s is silent");
        // The effect is at source 4 s, which maps to output 1 + (4 - 3) = 2 s. Source 4.03 to 4.17
        // s is otherwise silent, so this energy comes only from the effect.
        Assert.True(Rms(2.03f, 2.17f) > 0.2f, "the sound effect plays at output 2 s");
    }

    // ---- helpers ----

    void Open()
    {
        // Each Open gets a new token source, which Dispose cancels.
        _cts = new CancellationTokenSource();
        var config = BackendServer.AppApiConfig();
        // ShowAsync must start on the main thread. Preserve lets Dispose await the same UniTask
        // later, since a plain UniTask may be awaited only once.
        OnMain(() => { _show = RM_ClipEditorModal.ShowAsync(config, _cts.Token).Preserve(); });
        // Fails unless the modal has built its UI by the time the call returns.
        Assert.NotNull(Find<Button>("LeftPane/PickVideoBtn"));
    }

    void OpenWithPlan(int layoutClicks = 0)
    {
        // Signs in and gives 500 points so the analysis can be paid for.
        BackendServer.SignIn();
        _server.SetBalance(500);
        Open();
        for (int i = 0; i < layoutClicks; i++) Click("LeftPane/LayoutBtn");
        PickRecording(Recording.Value);
        Analyze();
    }

    void PickRecording(string path)
    {
        Console.SetIn(new StringReader(path + "\n"));
        Click("LeftPane/PickVideoBtn");
        // Loading is asynchronous: done when the info names the file and the editor is no longer
        // busy.
        WaitFor(() => Text("LeftPane/VideoInfo").Contains(Path.GetFileName(path)) && !Field<bool>("_isBusy"));
    }

    void Analyze()
    {
        Click("LeftPane/AnalyzeBtn");
        // The confirmation popup is recognised by its second button, and the primary button
        // accepts it. The plan then gets up to 60 s.
        WaitFor(() => Find<Button>("Popup/Window/SecondaryButton") != null);
        Click("Popup/Window/PrimaryButton");
        WaitFor(() => Field<RM_ClipDirectionPlan>("_currentPlan") != null && !Field<bool>("_isBusy"), 60);
    }

    RM_ClipCandidatePlan Selected()
    {
        var plan = Field<RM_ClipDirectionPlan>("_currentPlan");
        return plan.clips[Field<int>("_selectedClipIndex")];
    }

    /// <summary>
    /// Reads a private instance field of the first modal found. Without a modal, GetValue on an
    /// instance field with a null target throws.
    /// </summary>
    static T Field<T>(string name) => OnMain(() =>
        (T)typeof(RM_ClipEditorModal).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(UnityEngine.Object.FindFirstObjectByType<RM_ClipEditorModal>()));

    // Runs on the main thread (directly when already there, as inside a WaitFor condition).
    static T OnMain<T>(Func<T> f) => EngineLoop.IsMainThread ? f() : EngineLoop.Invoke(f);
    /// <summary>
    /// Wraps an action so it can go through the function overload, which returns a value.
    /// </summary>
    static void OnMain(Action a) => OnMain(() => { a(); return true; });

    /// <summary>
    /// Only components active in the hierarchy are kept. The null check drops components whose
    /// objects were destroyed.
    /// </summary>
    static IEnumerable<T> All<T>() where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).Where(c => c != null && c.gameObject.activeInHierarchy);

    /// <summary>The newest active component whose object and parents end with the given names.</summary>
    static T Find<T>(string path) where T : Component => OnMain(() =>
    {
        string[] parts = path.Split('/');
        // Matches names from the component's object upward against the path parts from the end.
        // For example, ClipCard_1/Top/SelectBtn needs SelectBtn, under Top, under ClipCard_1, with
        // any ancestors above. Of several matches, the last in InstanceID order is taken.
        return All<T>().LastOrDefault(c =>
        {
            Transform t = c.transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != parts[i]) return false;
            return true;
        });
    });

    static void Click(string path)
    {
        var button = Find<Button>(path);
        // A missing or disabled button fails the test here, rather than the click being silently
        // skipped.
        Assert.True(button != null, "no active button " + path);
        Assert.True(button.interactable, path + " is not interactable");
        // The click goes straight to onClick, with no pointer events. The two frames after it let
        // the editor rebuild its UI.
        OnMain(() => button.onClick.Invoke());
        EngineLoop.WaitFrames(2);
    }

    static TMP_InputField Input(string path) => Find<TMP_InputField>(path) ?? throw new InvalidOperationException("no input " + path);

    static void Type(string path, string text)
    {
        var field = Input(path);
        // Sets the text on the main thread, then waits two frames so the editor's change handlers
        // have run before the test reads its fields.
        OnMain(() => field.text = text);
        EngineLoop.WaitFrames(2);
    }

    /// <summary>
    /// Null when no matching text is active.
    /// </summary>
    static string Text(string path) => OnMain(() => Find<TMP_Text>(path)?.text);

    static void Drag(string path, float dx)
    {
        var target = Find<RectTransform>(path);
        Assert.True(target != null, "no timeline item " + path);
        OnMain(() =>
        {
            // Uses the first drag handler on the object and sends one OnDrag with the whole delta,
            // then OnEndDrag, with no begin-drag event. The cast fails if that handler has no
            // end-drag method.
            var handler = target.GetComponents<MonoBehaviour>().OfType<IDragHandler>().First();
            handler.OnDrag(new PointerEventData(null) { delta = new Vector2(dx, 0f) });
            ((IEndDragHandler)handler).OnEndDrag(new PointerEventData(null) { delta = Vector2.zero });
        });
        EngineLoop.WaitFrames(2);
    }

    /// <summary>
    /// Popup titles are text objects named Title directly under an object named Window.
    /// </summary>
    static List<string> PopupTitles() => OnMain(() =>
        All<TMP_Text>().Where(t => t.name == "Title" && t.transform.parent.name == "Window").Select(t => t.text).ToList());

    static void ClosePopups() =>
        OnMain(() => { foreach (var b in All<Button>().Where(b => b.name == "PrimaryButton" && b.transform.parent.name == "Window")) b.onClick.Invoke(); });

    static void WaitFor(Func<bool> condition, double seconds = 20)
    {
        var sw = Stopwatch.StartNew();
        // The condition is polled on the main thread every 50 ms. A timeout fails with the open
        // popup titles, to show what blocked.
        while (!OnMain(condition))
        {
            Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out; popups: " + string.Join(" | ", PopupTitles()));
            Thread.Sleep(50);
        }
        EngineLoop.WaitFrames(2);
    }

    static string WaitForFile(string folder, string pattern)
    {
        WaitFor(() => Directory.GetFiles(folder, pattern, SearchOption.AllDirectories).Length > 0);
        // Returns the first match, in whatever order the search gives.
        return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)[0];
    }

    static string FormatClock(float seconds)
    {
        // Rounds to whole seconds, clamps negatives to 0 and prints mm:ss. For example, 61.6 s
        // becomes 62 and then 01:02.
        int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
        return $"{total / 60:00}:{total % 60:00}";
    }

    /// <summary>The colours (each channel high or low) that cover at least 1% of the picture at the given time, at 64x36.</summary>
    HashSet<int> Colours(string file, float atSec)
    {
        string raw = Path.Combine(_dir, "frame.rgb");
        // -ss before -i seeks the input. One frame is scaled to 64x36 and written as raw RGB.
        Ffmpeg("-y", "-ss", atSec.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", file, "-frames:v", "1", "-s", "64x36", "-f", "rawvideo", "-pix_fmt", "rgb24", raw);
        byte[] rgb = File.ReadAllBytes(raw);
        var counts = new int[8];
        // The top bit of each channel picks one of 8 colours as r*4 + g*2 + b. For example, (200,
        // 30, 130) gives 4 + 0 + 1 = 5.
        for (int i = 0; i + 2 < rgb.Length; i += 3) counts[(rgb[i] >> 7) * 4 + (rgb[i + 1] >> 7) * 2 + (rgb[i + 2] >> 7)]++;
        // A colour stays if count*100 >= 2304 pixels, so it needs at least 24 of the 2304 pixels.
        return Enumerable.Range(0, 8).Where(c => counts[c] * 100 >= rgb.Length / 3).ToHashSet();
    }

    /// <summary>
    /// ffprobe prints the container duration in seconds, parsed culture-independently.
    /// </summary>
    static float ProbeDuration(string path) =>
        float.Parse(Ffprobe("-show_entries", "format=duration", "-of", "csv=p=0", path), System.Globalization.CultureInfo.InvariantCulture);

    static string Ffprobe(params string[] args) => Run("ffprobe", args);

    /// <summary>
    /// The banner is hidden and the log level set to error, so stderr holds only real errors for
    /// the failure message.
    /// </summary>
    static void Ffmpeg(params string[] args) => Run("ffmpeg", new[] { "-hide_banner", "-loglevel", "error" }.Concat(args).ToArray());

    static string Run(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd();
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit fails the test with the tool's stderr. The result is the trimmed stdout.
        Assert.True(p.ExitCode == 0, $"{exe} failed: {error}");
        return output.Trim();
    }
}
