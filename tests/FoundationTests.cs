/*
 * Unit tests for the clip timeline mapper and the preset catalog. They call static methods
 * directly on hand-built plans and check output duration, time mapping, cut merging, automatic cut
 * rebuilding and caption palettes. A small helper turns a start, an end and tuples of cut ranges
 * into a clip plan.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class TimelineMapperTests
{
    /// <summary>
    /// Builds a clip plan with id "c" whose cuts all carry the id "m"; each tuple gives one cut's
    /// start, end and enabled flag.
    /// </summary>
    static RM_ClipCandidatePlan Clip(float start, float end, params (float s, float e, bool enabled)[] cuts)
    {
        var clip = new RM_ClipCandidatePlan { clipId = "c", startSec = start, endSec = end, cutRanges = new List<RM_ClipCutRange>() };
        foreach (var c in cuts) clip.cutRanges.Add(new RM_ClipCutRange { cutId = "m", startSec = c.s, endSec = c.e, enabled = c.enabled });
        return clip;
    }

    [Fact]
    public void Maps_output_and_source_time_across_cuts()
    {
        // A 10–20 s clip with an enabled cut at 12–14 and a disabled cut at 16–17 keeps the pieces
        // 10–12 and 14–20. That is 2 + 6 = 8 s of output, and output 3 s lies 1 s into the second
        // piece, which is source 15 s.
        var mapper = RM_ClipTimelineMapper.Build(Clip(10f, 20f, (12f, 14f, true), (16f, 17f, false)));

        Assert.Equal(8f, mapper.TotalOutputDuration, 3);
        Assert.Equal(2, mapper.Segments.Count);
        Assert.Equal(11f, mapper.OutputToSource(1f), 3);
        Assert.Equal(15f, mapper.OutputToSource(3f), 3);
        Assert.True(mapper.TrySourceToOutput(15f, out var output));
        Assert.Equal(3f, output, 3);
        // A source time inside a cut snaps to the next kept piece and reports false.
        Assert.False(mapper.TrySourceToOutput(13f, out output));
        Assert.Equal(2f, output, 3);
        // A source time past the clip end also reports false, and it clamps to the full output
        // length of 8 s.
        Assert.False(mapper.TrySourceToOutput(25f, out output));
        Assert.Equal(8f, output, 3);
    }

    [Fact]
    public void Keep_segments_from_cuts_merge_close_cuts_and_drop_slivers()
    {
        var cuts = new List<RM_ClipCutRange>
        {
            new RM_ClipCutRange { startSec = 3f, endSec = 4f },
            new RM_ClipCutRange { startSec = 4.05f, endSec = 5f },
            new RM_ClipCutRange { startSec = 5.1f, endSec = 6f },
            new RM_ClipCutRange { startSec = 8f, endSec = 8.1f },
            new RM_ClipCutRange { startSec = 1f, endSec = 2f, enabled = false },
        };
        // The test expects the cuts at 3–4, 4.05–5 and 5.1–6, with gaps of 0.05 s and 0.1 s, to
        // join into one 3–6 cut. The 0.1 s cut at 8 s leaves no split, and the disabled cut is
        // ignored.
        var keeps = RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(0f, 10f, cuts);

        Assert.Equal(new[] { (0f, 3f), (6f, 10f) }, keeps.ConvertAll(k => (k.startSec, k.endSec)));
        // With no cuts, the whole span stays one kept segment.
        Assert.Single(RM_ClipTimelineMapper.BuildKeepSegmentsFromCuts(0f, 10f, new List<RM_ClipCutRange>()));
    }

    [Fact]
    public void Auto_cut_ranges_follow_the_strength_and_keep_manual_cuts()
    {
        var silences = new List<RM_ClipSilenceRange> { new RM_ClipSilenceRange { startSec = 2f, endSec = 2.6f } };
        var clip = Clip(0f, 10f, (7f, 8f, true));
        // An automatic cut that already exists before the rebuild, so the test can check that it
        // is replaced rather than added to.
        clip.cutRanges.Add(new RM_ClipCutRange { cutId = "old", startSec = 4f, endSec = 5f, isAuto = true });

        // The old automatic cut at 4–5 is dropped and the manual 7–8 cut stays, so two cuts
        // remain. The 0.6 s pause at 2–2.6 becomes 2.08–2.52, trimming 0.08 s from each edge.
        RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, silences, new List<RM_ClipTranscriptSegment>(), "fast");
        Assert.Equal(2, clip.cutRanges.Count);
        var auto = clip.cutRanges.Find(c => c.isAuto);
        Assert.Equal(2.08f, auto.startSec, 2);
        Assert.Equal(2.52f, auto.endSec, 2);
        Assert.True(clip.enableJetCut);

        // "soft" needs 0.8 s of silence: the 0.6 s pause no longer cuts.
        RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, silences, null, "soft");
        Assert.DoesNotContain(clip.cutRanges, c => c.isAuto);
        Assert.Contains(clip.cutRanges, c => !c.isAuto && c.startSec == 7f);

        // With "off" only the manual cut remains, and it splits 0–10 into two kept pieces.
        RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, silences, null, "off");
        Assert.Single(clip.cutRanges);
        Assert.Equal(2, clip.keepSegments.Count);
    }
}

public class PresetCatalogTests
{
    [Fact]
    public void Caption_palette_resolves_from_colour_style_and_preset()
    {
        // Preset ids match regardless of case, and an unknown id falls back to pop_chat.
        var hype = RM_ClipPresetCatalog.Get("HYPE_GAME");
        Assert.Equal("hype_game", hype.Id);
        Assert.Equal("pop_chat", RM_ClipPresetCatalog.Get("unknown").Id);

        // White with a shout style turns red on hype_game and yellow elsewhere; an explicit colour stays.
        Assert.Equal("#FFF03A", RM_ClipPresetCatalog.ResolveCaptionPalette(null, "Shout", hype).HighlightHex);
        Assert.Equal("#FF3B30", RM_ClipPresetCatalog.ResolveCaptionPalette("white", "shout", RM_ClipPresetCatalog.Get("simple")).HighlightHex);
        Assert.Equal("#FFE84D", RM_ClipPresetCatalog.ResolveCaptionPalette("Purple", "shout", hype).HighlightHex);

        // The default palette takes its edge colour from the preset.
        var simple = RM_ClipPresetCatalog.ResolveCaptionPalette("typo", "normal", RM_ClipPresetCatalog.Get("simple"));
        Assert.Equal(new Color(0.08f, 0.1f, 0.14f, 1f), simple.OuterStroke);
        Assert.Equal(Color.white, simple.FaceTop);
    }
}
