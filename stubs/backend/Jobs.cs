// Backend stand-in (see Program.cs): setup jobs with their point costs and the ClipDirection plan,
// and the speech-to-text endpoint (voiced spans measured from the WAV samples).

using System.Text;
using System.Text.Json.Nodes;

sealed class SetupJob
{
    public int Seq, Polls, StageIndex, TotalStages, Cost;
    public string JobId, Owner, Kind, Label, AituberId, Status, StageLabel, Error;
    public DateTime Created;
    public double Progress;
    public bool Finished;
    public JsonObject Request;
    public object Result;
}

static class Jobs
{
    /// <summary>Seconds per step: Queued, then each Running stage, then the end state.</summary>
    const double StepSec = 0.3;

    /// <summary>Point cost, Running stage labels, and for kinds the stand-in cannot do, what it would have made.</summary>
    public sealed record Spec(int Cost, string[] Stages, string CannotMake);

    static readonly string[] MakeStage = { "生成中" };
    public static readonly Dictionary<string, Spec> Kinds = new()
    {
        ["ClipDirection"] = new(50, new[] { "文字起こしを解析中", "切り抜き演出を作成中" }, null),
        ["ExpressionImage"] = new(10, MakeStage, "an AI expression image"),
        ["VoiceSample"] = new(5, MakeStage, "an AI voice sample"),
        ["VoiceDesignPreview"] = new(10, MakeStage, "AI voice previews"),
        ["VoiceChangerTrain"] = new(100, MakeStage, "a trained AI voice model"),
        ["VideoRequest"] = new(100, MakeStage, "an AI video"),
        ["BackgroundImage"] = new(10, MakeStage, "an AI background image"),
        ["CharacterInputImage"] = new(10, MakeStage, "an AI character image"),
        ["ModelRetexture"] = new(30, MakeStage, "AI model textures"),
        ["ModelRetextureRevert"] = new(0, MakeStage, "restored model textures (it keeps no originals)"),
    };

    public static async Task<IResult> CreateAsync(HttpContext ctx, bool faceRegion)
    {
        var req = await Api.ReadJsonObjectAsync(ctx);
        if (req == null) return Api.Error(400, "invalid_json", "The body must be a JSON object (RM_CloudAituberSetupJobRequest).");
        string kind = Api.Str(req, "kind");
        if (faceRegion && string.IsNullOrEmpty(kind)) kind = "ExpressionImage";
        if (kind == null || !Kinds.TryGetValue(kind, out var spec)) return Api.Error(400, "unknown_kind", $"Unknown setup job kind '{kind}'.");
        if (faceRegion && kind != "ExpressionImage") return Api.Error(400, "invalid_request", "face-region-v1 takes ExpressionImage jobs only.");
        lock (Store.Gate)
        {
            string sub = Api.Sub(ctx);
            var user = Store.User(sub);
            SettleUser(sub);
            if (user.Balance < spec.Cost)
                return Results.Json(new
                {
                    errorCode = "insufficient_points",
                    message = $"Not enough points: {spec.Cost} pt required, {user.Balance} pt available.",
                    required = spec.Cost,
                    balance = user.Balance,
                }, statusCode: 402);
            user.Balance -= spec.Cost;
            var job = new SetupJob
            {
                Seq = Store.SetupJobs.Count + 1, JobId = Store.NextId("setup"), Owner = sub, Kind = kind,
                Label = Api.Str(req, "label") ?? kind, AituberId = Api.Str(req, "aituberId") ?? "",
                Status = "Queued", StageLabel = "順番待ち", TotalStages = spec.Stages.Length, Cost = spec.Cost,
                Created = DateTime.UtcNow, Request = req,
            };
            Store.SetupJobs.Add(job);
            return Results.Json(new { job = View(job) });
        }
    }

    /// <summary>Moves a job on by elapsed time (or by one step per poll, whichever is further). Caller holds Store.Gate.</summary>
    public static void Advance(SetupJob j, bool polled)
    {
        if (j.Finished) return;
        if (polled) j.Polls++;
        var spec = Kinds[j.Kind];
        int step = Math.Max((int)((DateTime.UtcNow - j.Created).TotalSeconds / StepSec), j.Polls);
        if (step == 0) return;
        if (step <= spec.Stages.Length)
        {
            j.Status = "Running";
            j.StageIndex = step;
            j.Progress = (double)(step - 1) / spec.Stages.Length;
            j.StageLabel = spec.Stages[step - 1];
            return;
        }
        j.Finished = true;
        j.StageIndex = spec.Stages.Length;
        string error = spec.CannotMake != null
            ? $"The backend stand-in cannot make {spec.CannotMake}; it has no AI model."
            : null;
        if (error == null) j.Result = BuildClipPlan(j, out error);
        if (error == null)
        {
            j.Status = "Succeeded";
            j.Progress = 1;
            j.StageLabel = "完了";
        }
        else
        {
            // The app tells the user that a failed job's points are returned in full.
            j.Status = "Failed";
            j.StageLabel = "失敗";
            j.Error = j.Cost > 0 ? $"{error} The {j.Cost} pt were returned." : error;
            Store.User(j.Owner).Balance += j.Cost;
        }
        j.Request = null;
    }

    /// <summary>Brings every job of one user up to date, so refunds show in the balance. Caller holds Store.Gate.</summary>
    public static void SettleUser(string sub)
    {
        foreach (var j in Store.SetupJobs.Where(j => j.Owner == sub)) Advance(j, polled: false);
    }

    public static object View(SetupJob j) => new
    {
        jobId = j.JobId, kind = j.Kind, label = j.Label, status = j.Status,
        stageIndex = j.StageIndex, totalStages = j.TotalStages, progress = Math.Round(j.Progress, 3), stageLabel = j.StageLabel,
        queuePosition = j.Status == "Queued" ? 1 + Store.SetupJobs.Count(o => o.Status == "Queued" && o.Seq < j.Seq) : 0,
        pointCost = j.Cost, error = j.Error,
        resultClipPlan = j.Result,
    };

    sealed record Seg(double Start, double End, string Text, double PeakDb);

    /// <summary>
    /// Candidate clips from the request's transcript segments: consecutive segments are grouped while the
    /// group stays within clipTargetDurationSec; the clipDesiredCount groups with the most speech and the
    /// loudest peaks are kept, in time order. Each segment becomes a caption (source times).
    /// </summary>
    static object BuildClipPlan(SetupJob j, out string error)
    {
        var req = j.Request;
        var segs = (req["clipTranscriptSegments"] as JsonArray ?? new JsonArray())
            .Select(s => new Seg(Api.Num(s, "startSec", 0), Api.Num(s, "endSec", 0), (Api.Str(s, "text") ?? "").Trim(), Api.Num(s, "peakDb", -60)))
            .Where(s => s.End > s.Start).OrderBy(s => s.Start).ToList();
        if (segs.Count == 0)
        {
            error = "No transcript segments were sent, so there is nothing to clip.";
            return null;
        }
        error = null;
        int count = Math.Clamp((int)Api.Num(req, "clipDesiredCount", 5), 1, 10);
        double target = Math.Clamp(Api.Num(req, "clipTargetDurationSec", 45), 15, 180);
        double rangeStart = Api.Num(req, "clipRangeStartSec", 0), rangeEnd = Api.Num(req, "clipRangeEndSec", 0);
        if (rangeEnd <= rangeStart) { rangeStart = Math.Min(rangeStart, segs[0].Start); rangeEnd = segs.Max(s => s.End); }
        string layout = NonBlank(Api.Str(req, "clipLayoutMode"), "vertical_blur");
        string preset = NonBlank(Api.Str(req, "clipPresetStyle"), "pop_chat");
        string hint = (Api.Str(req, "clipTitleHint") ?? "").Trim();

        var groups = new List<List<Seg>>();
        foreach (var s in segs)
        {
            if (groups.Count > 0 && s.End - groups[^1][0].Start <= target) groups[^1].Add(s);
            else groups.Add(new List<Seg> { s });
        }
        var picked = groups
            .Select((g, i) => (g, i, score: Score(g)))
            .OrderByDescending(x => x.score).ThenBy(x => x.i).Take(count).OrderBy(x => x.i).ToList();

        var clips = new List<object>();
        foreach (var (g, _, score) in picked)
        {
            int n = clips.Count + 1;
            string first = g.Select(s => s.Text).FirstOrDefault(t => t.Length > 0) ?? "";
            string title = $"{(hint.Length > 0 ? hint : first.Length > 0 ? Cut(first, 18) : "見どころ")} #{n}";
            var loudest = g.OrderByDescending(s => s.PeakDb).First();
            clips.Add(new
            {
                clipId = $"{j.JobId}_clip{n}",
                title,
                excitementScore = score,
                startSec = R(Math.Max(rangeStart, g[0].Start - 0.25)),
                endSec = R(Math.Min(Math.Max(rangeEnd, g[^1].End), g[^1].End + 0.25)),
                snsCaption = $"{title} #切り抜き",
                hookReason = $"{g.Count} speech segment(s), {g.Sum(s => s.End - s.Start):F1} s of talk, peak {g.Max(s => s.PeakDb):F0} dB (backend stand-in)",
                titleBadge = "",
                hashtags = new[] { "切り抜き" },
                layoutMode = layout,
                presetStyle = preset,
                enableJetCut = true,
                autoCutStrength = "normal",
                showTopTitleBar = true,
                selectedForExport = true,
                thumbnail = new
                {
                    frameSec = R((loudest.Start + loudest.End) / 2), templateId = "listener_band", frame2Sec = -1,
                    topHeadline = title, mainCatch = Cut(first, 14), accentTags = Array.Empty<string>(),
                },
                keepSegments = Array.Empty<object>(),
                cutRanges = Array.Empty<object>(),
                captions = g.Select((s, k) => new
                {
                    eventId = $"cap{n}_{k + 1}", startSec = R(s.Start), endSec = R(s.End), text = s.Text, highlightWord = "",
                    style = "normal", tailDirection = "bottom_right", animation = "pop", colorPreset = "white", enabled = true,
                }).ToList(),
                sideNotes = Array.Empty<object>(),
                effects = Array.Empty<object>(),
                sfx = Array.Empty<object>(),
            });
        }
        return new
        {
            schemaVersion = "clip-direction:v1",
            videoDurationSec = R(Api.Num(req, "clipVideoDurationSec", rangeEnd)),
            rangeStartSec = R(rangeStart),
            rangeEndSec = R(rangeEnd),
            presetStyle = preset,
            clips,
        };
    }

    /// <summary>0-100: half from how much of the group's span is speech, half from its loudest peak.</summary>
    static int Score(List<Seg> g)
    {
        double span = Math.Max(1, g[^1].End - g[0].Start), speech = g.Sum(s => s.End - s.Start);
        double loud = Math.Clamp((g.Max(s => s.PeakDb) + 60) / 60, 0, 1);
        return (int)Math.Round(Math.Clamp(50 * Math.Min(1, speech / span) + 50 * loud, 0, 100));
    }

    static string NonBlank(string s, string fallback) => string.IsNullOrWhiteSpace(s) ? fallback : s;
    static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
    public static double R(double v) => Math.Round(v, 3);
}

static class Speech
{
    const string Text = "(speech recognised by the backend stand-in)";
    const double WindowSec = 0.02, MinSpeechSec = 0.1, ThresholdDb = -40, MinSilenceSec = 0.35;

    public static async Task<IResult> HandleAsync(HttpContext ctx)
    {
        var body = await Api.ReadJsonObjectAsync(ctx);
        byte[] wav;
        try { wav = Convert.FromBase64String(Api.Str(body, "audioBase64") ?? ""); }
        catch (FormatException) { return Api.Error(400, "no_audio", "audioBase64 is not base64."); }
        if (!TryReadWav(wav, out float[] mono, out int rate, out string error))
            return Api.Error(415, "unsupported_audio", error);
        return Results.Json(Analyse(mono, rate, Api.Num(body, "offsetSec", 0)));
    }

    /// <summary>Voiced spans: 20 ms windows whose RMS reaches ThresholdDb (dBFS), joined across gaps shorter than MinSilenceSec.</summary>
    static object Analyse(float[] x, int rate, double offset)
    {
        int win = Math.Max(1, (int)(rate * WindowSec)), windows = (x.Length + win - 1) / win;
        var spans = new List<(int start, int end)>();   // sample indices, end exclusive
        for (int w = 0; w < windows; w++)
        {
            int a = w * win, b = Math.Min(x.Length, a + win);
            if (Db(Rms(x, a, b)) < ThresholdDb) continue;
            if (spans.Count > 0 && (double)(a - spans[^1].end) / rate < MinSilenceSec) spans[^1] = (spans[^1].start, b);
            else spans.Add((a, b));
        }
        spans.RemoveAll(s => (double)(s.end - s.start) / rate < MinSpeechSec);

        var segments = spans.Select(s => new
        {
            startSec = Jobs.R(offset + (double)s.start / rate), endSec = Jobs.R(offset + (double)s.end / rate), text = Text,
            peakDb = Jobs.R(Db(Peak(x, s.start, s.end))),
        }).ToList();
        return new { segments };
    }

    static double Rms(float[] x, int a, int b)
    {
        double sum = 0;
        for (int i = a; i < b; i++) sum += x[i] * x[i];
        return b > a ? Math.Sqrt(sum / (b - a)) : 0;
    }

    static double Peak(float[] x, int a, int b)
    {
        double p = 0;
        for (int i = a; i < b; i++) p = Math.Max(p, Math.Abs(x[i]));
        return p;
    }

    static double Db(double amplitude) => Math.Max(-120, 20 * Math.Log10(Math.Max(amplitude, 1e-6)));

    /// <summary>Reads a RIFF/WAVE file of 16-bit PCM or 32-bit float samples, mixed down to mono.</summary>
    static bool TryReadWav(byte[] b, out float[] mono, out int rate, out string error)
    {
        mono = null; rate = 0; error = null;
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        {
            error = "The body is not a RIFF/WAVE file.";
            return false;
        }
        int format = 0, channels = 0, bits = 0, dataAt = -1, dataLen = 0;
        for (int pos = 12; pos + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            long size = BitConverter.ToUInt32(b, pos + 4);
            int body = pos + 8;
            if (id == "fmt " && body + 16 <= b.Length)
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length) format = BitConverter.ToUInt16(b, body + 24);
            }
            else if (id == "data")
            {
                dataAt = body;
                dataLen = (int)Math.Min(size, b.Length - body);   // streamed WAVs may carry a placeholder size
                if (channels > 0) break;
            }
            pos = (int)Math.Min(b.Length, body + size + (size & 1));
        }
        bool pcm16 = format == 1 && bits == 16, float32 = format == 3 && bits == 32;
        if (dataAt < 0 || channels <= 0 || rate <= 0 || !(pcm16 || float32))
        {
            error = $"Only 16-bit PCM or 32-bit float WAV is accepted (format={format}, bits={bits}, channels={channels}).";
            return false;
        }
        int bytes = bits / 8, frames = dataLen / (bytes * channels);
        mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int at = dataAt + (f * channels + c) * bytes;
                sum += pcm16 ? BitConverter.ToInt16(b, at) / 32768f : BitConverter.ToSingle(b, at);
            }
            mono[f] = sum / channels;
        }
        return true;
    }
}
