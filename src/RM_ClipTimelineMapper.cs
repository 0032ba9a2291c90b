/*
 * Maps a clip's source time range onto a compressed output timeline made of kept segments laid end
 * to end. Build reads an RM_ClipCandidatePlan. It prefers the plan's cut ranges, converted through
 * BuildKeepSegmentsFromCuts. Failing that it uses the plan's keep segments when jet cut is
 * enabled, and otherwise it maps the whole clip one to one. OutputToSource and TrySourceToOutput
 * then convert times in both directions over Segments. RebuildAutoCutRanges rewrites the plan's
 * cut list from silence and transcript data while preserving manual cuts, and regenerates
 * keepSegments and enableJetCut for the next Build. RebuildKeepSegments derives keep segments
 * straight from silence ranges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// クリップ内の実映像区間と出力タイムラインの対応表。ジェットカット（無音・間の圧縮）の土台。
/// </summary>
public sealed class RM_ClipTimelineMapper
{
    /// <summary>
    /// One kept source interval and its place on the output timeline. A reversed source interval
    /// gets zero length. Example: source 10 to 12.5 placed at output 3 occupies output 3 to 5.5.
    /// </summary>
    public readonly struct MappedSegment
    {
        public readonly float SourceStart;
        public readonly float SourceEnd;
        public readonly float OutputStart;
        public readonly float OutputEnd;

        public float Duration => Mathf.Max(0f, SourceEnd - SourceStart);

        public MappedSegment(float sourceStart, float sourceEnd, float outputStart)
        {
            SourceStart = sourceStart;
            SourceEnd = sourceEnd;
            OutputStart = outputStart;
            OutputEnd = outputStart + Mathf.Max(0f, sourceEnd - sourceStart);
        }
    }

    /// <summary>
    /// After Build, segments are sorted by source start, do not overlap in source time, and sit
    /// back to back in output time starting at 0. TotalOutputDuration is the sum of their
    /// durations.
    /// </summary>
    public List<MappedSegment> Segments { get; } = new();
    public float TotalOutputDuration { get; private set; }
    public float ClipStartSec { get; private set; }
    public float ClipEndSec { get; private set; }
    public bool JetCutActive { get; private set; }

    /// <summary>
    /// A null clip yields an empty mapper whose times are all 0.
    /// </summary>
    public static RM_ClipTimelineMapper Build(RM_ClipCandidatePlan clip)
    {
        var mapper = new RM_ClipTimelineMapper();
        if (clip == null)
        {
            return mapper;
        }

        var clipStart = Mathf.Max(0f, clip.startSec);
        // Forces a clip length of at least 0.5s. For example, start 5 and end 4 become 5 to 5.5.
        var clipEnd = Mathf.Max(clipStart + 0.5f, clip.endSec);
        mapper.ClipStartSec = clipStart;
        mapper.ClipEndSec = clipEnd;

        var keepSegments = new List<RM_ClipKeepSegment>();
        // Cut ranges win over keepSegments whenever the list is non-empty, even if enableJetCut is
        // false. BuildKeepSegmentsFromCuts never returns an empty list, so the keepSegments branch
        // is skipped entirely in that case.
        if (clip.cutRanges != null && clip.cutRanges.Count > 0)
        {
            keepSegments = BuildKeepSegmentsFromCuts(clipStart, clipEnd, clip.cutRanges);
        }
        else if (clip.enableJetCut && clip.keepSegments != null && clip.keepSegments.Count > 0)
        {
            for (var i = 0; i < clip.keepSegments.Count; i++)
            {
                var seg = clip.keepSegments[i];
                if (seg == null)
                {
                    continue;
                }

                // Keep segments are clamped into the clip. Anything shorter than 0.12s after
                // clamping is dropped.
                var s = Mathf.Clamp(seg.startSec, clipStart, clipEnd);
                var e = Mathf.Clamp(seg.endSec, clipStart, clipEnd);
                if (e - s < 0.12f)
                {
                    continue;
                }

                keepSegments.Add(new RM_ClipKeepSegment { startSec = s, endSec = e });
            }
        }

        // With nothing usable to keep, the whole clip is mapped one to one and jet cut is reported
        // off.
        if (keepSegments.Count == 0)
        {
            mapper.JetCutActive = false;
            mapper.Segments.Add(new MappedSegment(clipStart, clipEnd, 0f));
            mapper.TotalOutputDuration = clipEnd - clipStart;
            return mapper;
        }

        // Sorting by source start makes output order follow source order. The overlap trim below
        // also relies on this order.
        keepSegments.Sort((a, b) => a.startSec.CompareTo(b.startSec));
        var outputCursor = 0f;
        for (var i = 0; i < keepSegments.Count; i++)
        {
            var start = keepSegments[i].startSec;
            var end = keepSegments[i].endSec;
            if (mapper.Segments.Count > 0)
            {
                var prev = mapper.Segments[mapper.Segments.Count - 1];
                // Overlap is trimmed so no source time plays twice. For example, keeps 0 to 5 and
                // 4 to 8 become output 0 to 5 and 5 to 8, with source 5 to 8 for the second. A
                // segment lying entirely inside the previous one ends up with end before start and
                // is dropped by the length check below.
                if (start < prev.SourceEnd)
                {
                    start = prev.SourceEnd;
                }
            }

            if (end - start < 0.08f)
            {
                continue;
            }

            var segment = new MappedSegment(start, end, outputCursor);
            mapper.Segments.Add(segment);
            outputCursor = segment.OutputEnd;
        }

        // Every candidate was too short after trimming, so the mapper falls back to the full clip.
        if (mapper.Segments.Count == 0)
        {
            mapper.JetCutActive = false;
            mapper.Segments.Add(new MappedSegment(clipStart, clipEnd, 0f));
            mapper.TotalOutputDuration = clipEnd - clipStart;
            return mapper;
        }

        // Jet cut counts as active only when the plan enables it and at least two segments remain.
        // A single trimmed segment does not count.
        mapper.JetCutActive = clip.enableJetCut && mapper.Segments.Count > 1;
        mapper.TotalOutputDuration = outputCursor;
        return mapper;
    }

    /// <summary>出力秒（0開始）から実映像の秒に変換する。</summary>
    public float OutputToSource(float outputSec)
    {
        // Only the null-clip mapper has no segments.
        if (Segments.Count == 0)
        {
            return ClipStartSec;
        }

        var o = Mathf.Clamp(outputSec, 0f, TotalOutputDuration);
        for (var i = 0; i < Segments.Count; i++)
        {
            var seg = Segments[i];
            // Picks the first segment whose output end is at or beyond o, and the last segment
            // catches anything left over. Example: source 0 to 5 at output 0 to 5, and source 8 to
            // 10 at output 5 to 7. Output 6 maps to source 9, while output 5 exactly maps to
            // source 5, the end of the first segment.
            if (o <= seg.OutputEnd || i == Segments.Count - 1)
            {
                var local = Mathf.Clamp(o - seg.OutputStart, 0f, seg.Duration);
                return seg.SourceStart + local;
            }
        }

        return Segments[Segments.Count - 1].SourceEnd;
    }

    /// <summary>実映像の演出（絵文字など）に使う秒を、出力タイムラインへ逆変換する。クリップ外はfalse。</summary>
    public bool TrySourceToOutput(float sourceSec, out float outputSec)
    {
        for (var i = 0; i < Segments.Count; i++)
        {
            var seg = Segments[i];
            // A 1ms tolerance on both ends lets times sitting exactly on a segment boundary still
            // count as inside.
            if (sourceSec >= seg.SourceStart - 0.001f && sourceSec <= seg.SourceEnd + 0.001f)
            {
                outputSec = seg.OutputStart + Mathf.Clamp(sourceSec - seg.SourceStart, 0f, seg.Duration);
                return true;
            }
        }

        // Source times in a cut gap, or before the first segment, snap to the next segment's
        // output start and report false. With the segments above, source 6 gives output 5 and
        // false. Times after every segment, or with no segments at all, give TotalOutputDuration.
        for (var i = 0; i < Segments.Count; i++)
        {
            if (sourceSec < Segments[i].SourceStart)
            {
                outputSec = Segments[i].OutputStart;
                return false;
            }
        }

        outputSec = TotalOutputDuration;
        return false;
    }

    /// <summary>
    /// 無音区間から前後に余白を残したカット範囲を作り、重なりを結合して残す区間の一覧を組み立てる。
    /// </summary>
    public static List<RM_ClipKeepSegment> RebuildKeepSegments(
        float clipStartSec,
        float clipEndSec,
        IReadOnlyList<RM_ClipSilenceRange> silenceRanges,
        float minSilenceSec = 0.75f,
        float paddingSec = 0.14f)
    {
        // Same 0.5s minimum clip length as Build.
        var s = Mathf.Max(0f, clipStartSec);
        var e = Mathf.Max(s + 0.5f, clipEndSec);
        if (silenceRanges == null || silenceRanges.Count == 0)
        {
            return new List<RM_ClipKeepSegment> { new() { startSec = s, endSec = e } };
        }

        var cuts = new List<(float a, float b)>();
        for (var i = 0; i < silenceRanges.Count; i++)
        {
            var range = silenceRanges[i];
            if (range == null)
            {
                continue;
            }

            // Silence is clipped to the clip first and must last at least minSilenceSec.
            // paddingSec is then kept on each side, and the remaining cut must last at least
            // 0.35s. With the defaults, silence 10 to 11 becomes cut 10.14 to 10.86, while silence
            // 10 to 10.7 is ignored.
            var a = Mathf.Max(s, range.startSec);
            var b = Mathf.Min(e, range.endSec);
            if (b - a < minSilenceSec)
            {
                continue;
            }

            var cutA = a + paddingSec;
            var cutB = b - paddingSec;
            if (cutB - cutA >= 0.35f)
            {
                cuts.Add((cutA, cutB));
            }
        }

        if (cuts.Count == 0)
        {
            return new List<RM_ClipKeepSegment> { new() { startSec = s, endSec = e } };
        }

        cuts.Sort((x, y) => x.a.CompareTo(y.a));
        var merged = new List<(float a, float b)>();
        foreach (var cut in cuts)
        {
            // Cuts starting within 0.08s of the previous cut's end are merged, so two cuts never
            // leave a sliver of kept footage between them.
            if (merged.Count > 0 && cut.a <= merged[merged.Count - 1].b + 0.08f)
            {
                var last = merged[merged.Count - 1];
                merged[merged.Count - 1] = (last.a, Mathf.Max(last.b, cut.b));
            }
            else
            {
                merged.Add(cut);
            }
        }

        var keeps = new List<RM_ClipKeepSegment>();
        var cursor = s;
        foreach (var cut in merged)
        {
            // The keeps are the gaps between merged cuts. A gap of 0.15s or less is not kept,
            // which folds it into the surrounding cuts.
            if (cut.a > cursor + 0.15f)
            {
                keeps.Add(new RM_ClipKeepSegment { startSec = cursor, endSec = cut.a });
            }

            cursor = Mathf.Max(cursor, cut.b);
        }

        if (e > cursor + 0.15f)
        {
            keeps.Add(new RM_ClipKeepSegment { startSec = cursor, endSec = e });
        }

        // Cuts covering the whole clip would leave nothing, so the full clip is kept instead.
        if (keeps.Count == 0)
        {
            keeps.Add(new RM_ClipKeepSegment { startSec = s, endSec = e });
        }

        return keeps;
    }

    /// <summary>
    /// Works like RebuildKeepSegments, but uses explicit cut ranges: disabled or null ranges are
    /// skipped, no padding is applied, cuts need 0.15s, and keeps need more than 0.12s. Example:
    /// clip 0 to 10 with cuts 2 to 3 and 3.05 to 4 merges to 2 to 4 and yields keeps 0 to 2 and 4
    /// to 10.
    /// </summary>
    public static List<RM_ClipKeepSegment> BuildKeepSegmentsFromCuts(
        float clipStartSec,
        float clipEndSec,
        IReadOnlyList<RM_ClipCutRange> cutRanges)
    {
        var s = Mathf.Max(0f, clipStartSec);
        var e = Mathf.Max(s + 0.5f, clipEndSec);
        if (cutRanges == null || cutRanges.Count == 0)
        {
            return new List<RM_ClipKeepSegment> { new() { startSec = s, endSec = e } };
        }

        var cuts = new List<(float a, float b)>();
        for (var i = 0; i < cutRanges.Count; i++)
        {
            var range = cutRanges[i];
            if (range == null || !range.enabled)
            {
                continue;
            }

            var a = Mathf.Clamp(range.startSec, s, e);
            var b = Mathf.Clamp(range.endSec, s, e);
            if (b - a < 0.15f)
            {
                continue;
            }

            cuts.Add((a, b));
        }

        if (cuts.Count == 0)
        {
            return new List<RM_ClipKeepSegment> { new() { startSec = s, endSec = e } };
        }

        cuts.Sort((x, y) => x.a.CompareTo(y.a));
        var merged = new List<(float a, float b)>();
        foreach (var cut in cuts)
        {
            if (merged.Count > 0 && cut.a <= merged[merged.Count - 1].b + 0.08f)
            {
                var last = merged[merged.Count - 1];
                merged[merged.Count - 1] = (last.a, Mathf.Max(last.b, cut.b));
            }
            else
            {
                merged.Add(cut);
            }
        }

        var keeps = new List<RM_ClipKeepSegment>();
        var cursor = s;
        foreach (var cut in merged)
        {
            if (cut.a > cursor + 0.12f)
            {
                keeps.Add(new RM_ClipKeepSegment { startSec = cursor, endSec = cut.a });
            }

            cursor = Mathf.Max(cursor, cut.b);
        }

        if (e > cursor + 0.12f)
        {
            keeps.Add(new RM_ClipKeepSegment { startSec = cursor, endSec = e });
        }

        // The result always has at least one segment, which is why Build's cut-range branch is
        // never left empty.
        return keeps.Count > 0 ? keeps : new List<RM_ClipKeepSegment> { new() { startSec = s, endSec = e } };
    }

    /// <summary>
    /// Mutates the plan in place. Call it before Build so the mapper sees the new cut ranges.
    /// </summary>
    public static void RebuildAutoCutRanges(
        RM_ClipCandidatePlan clip,
        IReadOnlyList<RM_ClipSilenceRange> silenceRanges,
        IReadOnlyList<RM_ClipTranscriptSegment> transcriptSegments,
        string strength)
    {
        if (clip == null)
        {
            return;
        }

        // Strength is trimmed and lowercased, and null or blank becomes "normal".
        clip.autoCutStrength = string.IsNullOrWhiteSpace(strength) ? "normal" : strength.Trim().ToLowerInvariant();
        clip.cutRanges ??= new List<RM_ClipCutRange>();
        // Only non-null cuts with isAuto false survive. Previous automatic cuts are discarded and
        // recomputed from scratch.
        var manualCuts = new List<RM_ClipCutRange>();
        for (var i = 0; i < clip.cutRanges.Count; i++)
        {
            var cut = clip.cutRanges[i];
            if (cut != null && !cut.isAuto)
            {
                manualCuts.Add(cut);
            }
        }

        clip.cutRanges.Clear();
        clip.cutRanges.AddRange(manualCuts);
        // With "off", only manual cuts remain. Jet cut is then enabled exactly when any cut range
        // stays in the list.
        if (clip.autoCutStrength == "off")
        {
            clip.keepSegments = BuildKeepSegmentsFromCuts(clip.startSec, clip.endSec, clip.cutRanges);
            clip.enableJetCut = clip.cutRanges.Count > 0;
            return;
        }

        // The three settings below are per strength. "fast" uses 0.35/0.08/1.4, "soft" uses
        // 0.8/0.15/3.4, and any other value, including "normal", uses 0.5/0.11/2.2, for minimum
        // silence, padding and transcript gap respectively.
        var minSilence = clip.autoCutStrength == "fast" ? 0.35f : clip.autoCutStrength == "soft" ? 0.8f : 0.5f;
        var paddingSec = clip.autoCutStrength == "fast" ? 0.08f : clip.autoCutStrength == "soft" ? 0.15f : 0.11f;
        var gapSec = clip.autoCutStrength == "fast" ? 1.4f : clip.autoCutStrength == "soft" ? 3.4f : 2.2f;
        var candidates = new List<(float start, float end, string reason)>();

        if (silenceRanges != null)
        {
            for (var i = 0; i < silenceRanges.Count; i++)
            {
                var range = silenceRanges[i];
                if (range == null)
                {
                    continue;
                }

                var start = Mathf.Max(clip.startSec, range.startSec);
                var end = Mathf.Min(clip.endSec, range.endSec);
                if (end - start < minSilence)
                {
                    continue;
                }

                // With "normal", silence 20 to 21 becomes candidate 20.11 to 20.89, which passes
                // the 0.25s minimum.
                var cutStart = start + paddingSec;
                var cutEnd = end - paddingSec;
                if (cutEnd - cutStart >= 0.25f)
                {
                    candidates.Add((cutStart, cutEnd, "無音カット"));
                }
            }
        }

        if (transcriptSegments != null)
        {
            var clipSegments = new List<(float start, float end)>();
            for (var i = 0; i < transcriptSegments.Count; i++)
            {
                var segment = transcriptSegments[i];
                if (segment == null || segment.endSec < clip.startSec || segment.startSec > clip.endSec)
                {
                    continue;
                }

                // Transcript segments touching the clip are clipped to it. Pauses are then
                // measured between consecutive segments in start order.
                clipSegments.Add((Mathf.Max(clip.startSec, segment.startSec), Mathf.Min(clip.endSec, segment.endSec)));
            }

            clipSegments.Sort((a, b) => a.start.CompareTo(b.start));
            for (var i = 0; i < clipSegments.Count - 1; i++)
            {
                var gapA = clipSegments[i].end;
                var gapB = clipSegments[i + 1].start;
                // Overlapping or short pauses are skipped. With "normal", speech ending at 30 and
                // resuming at 33 gives a 3s gap, and the resulting candidate is 30.32 to 32.72,
                // trimmed asymmetrically by 0.32s and 0.28s.
                if (gapB - gapA < gapSec)
                {
                    continue;
                }

                var cutStart = gapA + 0.32f;
                var cutEnd = gapB - 0.28f;
                if (cutEnd - cutStart >= 0.55f)
                {
                    candidates.Add((cutStart, cutEnd, "間詰めカット"));
                }
            }
        }

        candidates.Sort((a, b) => a.start.CompareTo(b.start));
        // Total automatic cutting is capped at 60% of the clip, with the clip length treated as at
        // least 1s, so a 20s clip allows 12s. A candidate that would exceed the cap is skipped,
        // but smaller later ones can still fit.
        var maxTotalCut = Mathf.Max(1f, clip.endSec - clip.startSec) * 0.6f;
        var cutSoFar = 0f;
        var autoCutIndex = 0;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (cutSoFar + (candidate.end - candidate.start) > maxTotalCut)
            {
                continue;
            }

            var overlapsExisting = false;
            for (var j = 0; j < clip.cutRanges.Count; j++)
            {
                var existing = clip.cutRanges[j];
                // Candidates within 0.1s of an existing cut are not added as new cuts. An
                // automatic cut is widened to cover the candidate, so silence and gap candidates
                // coalesce, while a manual cut is left untouched and the candidate is dropped.
                if (candidate.start <= existing.endSec + 0.1f && candidate.end >= existing.startSec - 0.1f)
                {
                    if (existing.isAuto)
                    {
                        existing.startSec = Mathf.Min(existing.startSec, candidate.start);
                        existing.endSec = Mathf.Max(existing.endSec, candidate.end);
                    }

                    overlapsExisting = true;
                    break;
                }
            }

            if (overlapsExisting)
            {
                continue;
            }

            cutSoFar += candidate.end - candidate.start;
            autoCutIndex++;
            clip.cutRanges.Add(new RM_ClipCutRange
            {
                cutId = $"auto_cut_{autoCutIndex:00}_{Guid.NewGuid():N}".Substring(0, 16),
                startSec = Mathf.Round(candidate.start * 100f) / 100f,
                endSec = Mathf.Round(candidate.end * 100f) / 100f,
                isAuto = true,
                enabled = true,
                reason = candidate.reason
            });
        }

        // Sorting by start and regenerating keepSegments and enableJetCut keeps the plan
        // consistent with its new cut list.
        clip.cutRanges.Sort((a, b) => a.startSec.CompareTo(b.startSec));
        clip.keepSegments = BuildKeepSegmentsFromCuts(clip.startSec, clip.endSec, clip.cutRanges);
        clip.enableJetCut = clip.cutRanges.Count > 0;
    }
}
