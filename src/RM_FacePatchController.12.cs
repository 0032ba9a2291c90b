/*
 * Aligns an expression image to a stored neutral reference, then prepares patch textures and
 * controls how the patch is shown on the face. AlignExpressionPixelsToNeutral masks the
 * expression's content and resamples it into a small luminance preview. TryMeasureAlignmentCore
 * then searches for the scale and shift that best match the reference's valid samples, costing
 * each candidate with ScoreAlignmentFast. When that match stays poor,
 * TryMeasureWideExpressionAlignmentCore searches a much wider scale range on a coarser grid. An
 * accepted result is applied by WarpPixels, which uses the same centre-relative mapping as the
 * scorer, so the measured transform carries over unchanged. Further helpers cap alpha against the
 * neutral mask, clear colour from fully transparent pixels, judge whether a texture shows enough
 * content, fade and shift the patch by camera angle, apply texture flips and visibility, keep a
 * baked neutral mesh snapshot and write verbose diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Searches in preview-grid units for the scale and shift that minimise ScoreAlignmentFast,
    /// starting from a guess that makes the target's content bounds match the reference's. The
    /// coarse stage tries nine scales 0.01 apart around that guess, each with every whole-cell
    /// shift in the translation range; refine adds three finer passes. Returns false on missing
    /// inputs or when no candidate scores finitely. On success the shift is returned in full target
    /// pixels, and identityScore holds the unwarped score for comparison.
    /// </summary>
    private static bool TryMeasureAlignmentCore(
        NeutralReferenceSnapshot referenceSnapshot,
        int targetWidth,
        int targetHeight,
        Rect targetBounds,
        float[] targetPreview,
        bool[] targetPreviewMask,
        float scaleSearchRange,
        int translationSearchPx,
        bool refine,
        out float bestScale,
        out float bestDxFull,
        out float bestDyFull,
        out float bestScore,
        out float identityScore)
    {
        // Outputs are set before any early return, so on failure callers see identity values and
        // infinite scores.
        bestScale = 1f;
        bestDxFull = 0f;
        bestDyFull = 0f;
        bestScore = float.PositiveInfinity;
        identityScore = float.PositiveInfinity;

        if (referenceSnapshot == null || !referenceSnapshot.HasContentBounds || referenceSnapshot.ValidPreviewLum == null || referenceSnapshot.ValidPreviewLum.Length == 0 || targetPreview == null || targetPreviewMask == null)
        {
            return false;
        }

        int previewSize = referenceSnapshot.PreviewSize;
        // Both bounds are rescaled per axis onto the square preview grid, because the previews
        // stretch the whole image to previewSize on each side regardless of aspect ratio.
        Rect neutralPreviewBounds = ScaleRect(
            referenceSnapshot.ContentBounds,
            previewSize / Mathf.Max(1f, referenceSnapshot.Width),
            previewSize / Mathf.Max(1f, referenceSnapshot.Height));
        Rect targetPreviewBounds = ScaleRect(
            targetBounds,
            previewSize / Mathf.Max(1f, targetWidth),
            previewSize / Mathf.Max(1f, targetHeight));

        // Ratio of reference width to target content width. A target 50 cells wide against a
        // reference 40 wide gives 0.8, meaning the target must shrink. The 0.001 guard falls back
        // to 1 for degenerate bounds.
        float boundsScaleX = targetPreviewBounds.width > 0.001f
            ? neutralPreviewBounds.width / targetPreviewBounds.width
            : 1f;
        float boundsScaleY = targetPreviewBounds.height > 0.001f
            ? neutralPreviewBounds.height / targetPreviewBounds.height
            : 1f;
        // Averaging the two axes gives one uniform scale, clamped into the search window. Ratios
        // 0.8 and 0.9 average 0.85, which a scaleSearchRange of 0.1 clamps to 0.9.
        float boundsScale = Mathf.Clamp((boundsScaleX + boundsScaleY) * 0.5f, 1f - scaleSearchRange, 1f + scaleSearchRange);
        Vector2 previewCenter = new Vector2((previewSize - 1) * 0.5f, (previewSize - 1) * 0.5f);
        // Scaling happens about the grid centre, as in ScoreAlignmentFast, so the target centre
        // moves as well. The guessed shift is the one that carries this scaled centre onto the
        // reference centre.
        Vector2 scaledTargetCenter = previewCenter + (targetPreviewBounds.center - previewCenter) * boundsScale;
        float boundsTranslationX = neutralPreviewBounds.center.x - scaledTargetCenter.x;
        float boundsTranslationY = neutralPreviewBounds.center.y - scaledTargetCenter.y;
        // The shift range in cells is the pixel range scaled by the width ratio alone, and never
        // below 2. For example, 24 px with a 64-cell preview of a 512-wide image gives 3: that is
        // 7 by 7 shifts per scale, 441 scores in all.
        int coarseTranslationRange = Mathf.Max(2, Mathf.RoundToInt(translationSearchPx * (previewSize / Mathf.Max(1f, targetWidth))));

        // Score at scale 1 with no shift, computed without early exit so it is a real value
        // whenever the scorer has valid inputs. The caller uses it to decide whether warping
        // actually helps.
        identityScore = ScoreAlignmentFast(
            referenceSnapshot.ValidPreviewX,
            referenceSnapshot.ValidPreviewY,
            referenceSnapshot.ValidPreviewLum,
            targetPreview,
            targetPreviewMask,
            previewSize,
            1f,
            0f,
            0f,
            float.PositiveInfinity);

        float bestPreviewDx = 0f;
        float bestPreviewDy = 0f;
        for (int scaleStep = -4; scaleStep <= 4; scaleStep++)
        {
            // Clamping can map several steps onto the same edge scale, so near the window limit
            // some candidates repeat.
            float candidateScale = Mathf.Clamp(boundsScale + scaleStep * 0.01f, 1f - scaleSearchRange, 1f + scaleSearchRange);
            for (int dy = -coarseTranslationRange; dy <= coarseTranslationRange; dy++)
            {
                for (int dx = -coarseTranslationRange; dx <= coarseTranslationRange; dx++)
                {
                    // The current best is passed as the early-exit bound. A candidate that is
                    // already worse stops partway and returns infinity, which the strict
                    // comparison below rejects.
                    float score = ScoreAlignmentFast(
                        referenceSnapshot.ValidPreviewX,
                        referenceSnapshot.ValidPreviewY,
                        referenceSnapshot.ValidPreviewLum,
                        targetPreview,
                        targetPreviewMask,
                        previewSize,
                        candidateScale,
                        boundsTranslationX + dx,
                        boundsTranslationY + dy,
                        bestScore);
                    // Strict less-than keeps the first of equal scores, in loop order of scale,
                    // then row, then column.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestScale = candidateScale;
                        bestPreviewDx = boundsTranslationX + dx;
                        bestPreviewDy = boundsTranslationY + dy;
                    }
                }
            }
        }

        // Infinite here means the scorer rejected every candidate, for example when the reference
        // coordinate arrays are missing, so there is no measurement.
        if (!float.IsFinite(bestScore))
        {
            return false;
        }

        if (refine)
        {
            // Each pass tries a 5 by 5 by 5 grid of steps around the current best, with steps
            // shrinking per pass. The three passes can move the shift at most
            // 2×(0.5+0.2+0.08)=1.56 cells and the scale at most 0.0124 from the coarse result.
            float[] fineDxDy = { 0.5f, 0.20f, 0.08f };
            float[] fineScaleSteps = { 0.004f, 0.0016f, 0.0006f };
            for (int pass = 0; pass < fineDxDy.Length; pass++)
            {
                float dxStep = fineDxDy[pass];
                float scaleStep = fineScaleSteps[pass];
                for (int scaleStep0 = -2; scaleStep0 <= 2; scaleStep0++)
                {
                    // Candidates are offsets from the best found so far, and that best can move
                    // within a pass when a better score appears.
                    float candidateScale = Mathf.Clamp(bestScale + scaleStep0 * scaleStep, 1f - scaleSearchRange, 1f + scaleSearchRange);
                    for (int dyStep = -2; dyStep <= 2; dyStep++)
                    {
                        for (int dxStep0 = -2; dxStep0 <= 2; dxStep0++)
                        {
                            float candidateDx = bestPreviewDx + dxStep0 * dxStep;
                            float candidateDy = bestPreviewDy + dyStep * dxStep;
                            float score = ScoreAlignmentFast(
                                referenceSnapshot.ValidPreviewX,
                                referenceSnapshot.ValidPreviewY,
                                referenceSnapshot.ValidPreviewLum,
                                targetPreview,
                                targetPreviewMask,
                                previewSize,
                                candidateScale,
                                candidateDx,
                                candidateDy,
                                bestScore);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                bestScale = candidateScale;
                                bestPreviewDx = candidateDx;
                                bestPreviewDy = candidateDy;
                            }
                        }
                    }
                }
            }
        }

        // Preview cells map to full pixels by the ratio of the (size − 1) spans, matching the
        // sampling convention. With 512 px and 64 cells the factor is 511/63 ≈ 8.11, so a 2-cell
        // shift becomes about 16.2 px.
        bestDxFull = bestPreviewDx * ((targetWidth - 1f) / Mathf.Max(1f, previewSize - 1f));
        bestDyFull = bestPreviewDy * ((targetHeight - 1f) / Mathf.Max(1f, previewSize - 1f));
        return true;
    }

    /// <summary>
    /// Measures how the expression's content is scaled and shifted relative to the neutral
    /// reference. Only when a warp is both large enough to matter and better than leaving the image
    /// alone does it replace pixels with the warped copy and return true. The quick measurement
    /// runs without refinement; a poor result triggers the wide search, whose result is used only
    /// when clearly better. Every skip path leaves pixels untouched and returns false.
    /// </summary>
    private static bool AlignExpressionPixelsToNeutral(
        string expressionKey,
        ref Color32[] pixels,
        int width,
        int height,
        NeutralReferenceSnapshot neutralSnapshot,
        ExpressionProcessConfig config,
        List<string> debugLogs,
        CancellationToken ct)
    {
        if (pixels == null || neutralSnapshot == null || !neutralSnapshot.HasContentBounds)
        {
            debugLogs?.Add($"AlignExpressionToNeutral skipped key={expressionKey}: alignment measurement unavailable.");
            return false;
        }

        // The content mask's tight bounds give the target box for the initial scale and shift
        // guess. An empty mask yields no bounds, so alignment is skipped.
        bool[] sourceMask = BuildSourceContentMaskStatic(pixels, width, height, config.AlphaThreshold);
        if (!TryGetMaskBounds(sourceMask, width, height, out Rect targetBounds))
        {
            debugLogs?.Add($"AlignExpressionToNeutral skipped key={expressionKey}: alignment measurement unavailable.");
            return false;
        }

        // The target preview is built at the reference's own preview size so both are scored on
        // the same grid.
        BuildAlignmentPreviewFromPixels(
            pixels,
            width,
            height,
            sourceMask,
            neutralSnapshot.PreviewSize,
            out float[] targetPreview,
            out bool[] targetPreviewMask);

        if (!TryMeasureAlignmentCore(
                neutralSnapshot,
                width,
                height,
                targetBounds,
                targetPreview,
                targetPreviewMask,
                config.AlignmentScaleSearchRange,
                config.AlignmentTranslationSearchPx,
                false,
                out float scale,
                out float dx,
                out float dy,
                out float bestScore,
                out float identityScore))
        {
            debugLogs?.Add($"AlignExpressionToNeutral skipped key={expressionKey}: alignment measurement unavailable.");
            return false;
        }

        ct.ThrowIfCancellationRequested();

        // Scores are mean absolute luminance differences, and the wide search runs only when the
        // quick score is above 0.12. Its result replaces the quick one only if it scores under
        // 0.15 and under 80% of the quick score. Against a quick 0.14, a wide 0.10 is taken
        // because 0.10 < 0.112, but a wide 0.12 is not.
        if (bestScore > 0.12f &&
            TryMeasureWideExpressionAlignmentCore(
                neutralSnapshot,
                pixels,
                width,
                height,
                sourceMask,
                targetBounds,
                targetPreview,
                targetPreviewMask,
                ct,
                out float wideScale,
                out float wideDx,
                out float wideDy,
                out float wideBestScore) &&
            wideBestScore < 0.15f &&
            wideBestScore < bestScore * 0.80f)
        {
            debugLogs?.Add($"AlignExpressionToNeutral wide key={expressionKey} score={bestScore:F4}->{wideBestScore:F4} scale={wideScale:F4} dx={wideDx:F2} dy={wideDy:F2}");
            scale = wideScale;
            dx = wideDx;
            dy = wideDy;
            bestScore = wideBestScore;
        }

        // These thresholds are in full-resolution pixels, because the measurement has already
        // converted dx and dy. A shift of one pixel or less with scale within 0.003 of 1 needs no
        // warp.
        bool needsWarp = Mathf.Abs(scale - 1f) > 0.003f || Mathf.Abs(dx) > 1f || Mathf.Abs(dy) > 1f;
        // The best score must beat the unwarped score by more than 0.003, so an identity score of
        // 0.050 needs a best below 0.047.
        bool improved = bestScore + 0.003f < identityScore;

        debugLogs?.Add($"AlignExpressionToNeutral key={expressionKey} identityScore={identityScore:F4} bestScore={bestScore:F4} scale={scale:F4} dx={dx:F2} dy={dy:F2} improved={improved} needsWarp={needsWarp}");

        if (!needsWarp || !improved)
        {
            return false;
        }

        ct.ThrowIfCancellationRequested();
        // WarpPixels allocates a new array, and the caller's reference is swapped only after it
        // succeeds.
        Color32[] warped = WarpPixels(pixels, width, height, scale, dx, dy);
        if (warped == null)
        {
            return false;
        }

        pixels = warped;
        return true;
    }

    /// <summary>
    /// Brute-force search over scales 0.65 to 1.65 in 0.05 steps and shifts of up to 8 cells each
    /// way on the coarse grid, using the reference's coarse samples. The best shift is then
    /// rescaled onto the preview grid, rescored there and refined in four shrinking passes against
    /// the preview samples. Outputs are in full target pixels, as in TryMeasureAlignmentCore. The
    /// score is on the preview grid, so it is comparable with the quick search's score.
    /// </summary>
    private static bool TryMeasureWideExpressionAlignmentCore(
        NeutralReferenceSnapshot referenceSnapshot,
        Color32[] targetPixels,
        int targetWidth,
        int targetHeight,
        bool[] targetMask,
        Rect targetBounds,
        float[] targetPreview,
        bool[] targetPreviewMask,
        CancellationToken ct,
        out float scale,
        out float dx,
        out float dy,
        out float score)
    {
        scale = 1f;
        dx = 0f;
        dy = 0f;
        score = float.PositiveInfinity;

        if (referenceSnapshot == null || !referenceSnapshot.HasContentBounds ||
            referenceSnapshot.ValidCoarseLum == null || referenceSnapshot.ValidCoarseLum.Length == 0 ||
            referenceSnapshot.ValidPreviewLum == null || referenceSnapshot.ValidPreviewLum.Length == 0)
        {
            return false;
        }

        float[] wideTargetPreview;
        bool[] wideTargetPreviewMask;
        // When the preview already has the coarse size it is reused instead of resampling the
        // image again.
        if (referenceSnapshot.PreviewSize == WideAlignmentCoarseSize)
        {
            wideTargetPreview = targetPreview;
            wideTargetPreviewMask = targetPreviewMask;
        }
        else
        {
            BuildAlignmentPreviewFromPixels(
                targetPixels,
                targetWidth,
                targetHeight,
                targetMask,
                WideAlignmentCoarseSize,
                out wideTargetPreview,
                out wideTargetPreviewMask);
        }

        // Both centres are mapped onto the 32 grid, each axis by its own size.
        Vector2 neutralCenter = ScaleRect(referenceSnapshot.ContentBounds, WideAlignmentCoarseSize / (float)referenceSnapshot.Width, WideAlignmentCoarseSize / (float)referenceSnapshot.Height).center;
        Vector2 targetCenter = ScaleRect(targetBounds, WideAlignmentCoarseSize / (float)targetWidth, WideAlignmentCoarseSize / (float)targetHeight).center;
        Vector2 wideCenter = Vector2.one * ((WideAlignmentCoarseSize - 1) * 0.5f);

        // 21 scales × 17 × 17 shifts gives 6069 coarse scores, and cancellation is checked once
        // per scale.
        for (int scaleIndex = 0; scaleIndex <= 20; scaleIndex++)
        {
            ct.ThrowIfCancellationRequested();

            float candidateScale = 0.65f + scaleIndex * 0.05f;
            // As in the quick search, scaling is about the grid centre. coarseOffset is the shift
            // that brings the scaled target centre onto the neutral centre, and the ±8 loops
            // explore around it.
            Vector2 currentCenter = wideCenter + (targetCenter - wideCenter) * candidateScale;
            Vector2 coarseOffset = neutralCenter - currentCenter;
            for (int coarseDy = -8; coarseDy <= 8; coarseDy++)
            {
                for (int coarseDx = -8; coarseDx <= 8; coarseDx++)
                {
                    float coarseScore = ScoreAlignmentFast(
                        referenceSnapshot.ValidCoarseX,
                        referenceSnapshot.ValidCoarseY,
                        referenceSnapshot.ValidCoarseLum,
                        wideTargetPreview,
                        wideTargetPreviewMask,
                        WideAlignmentCoarseSize,
                        candidateScale,
                        coarseOffset.x + coarseDx,
                        coarseOffset.y + coarseDy,
                        score);
                    if (coarseScore < score)
                    {
                        score = coarseScore;
                        scale = candidateScale;
                        dx = coarseOffset.x + coarseDx;
                        dy = coarseOffset.y + coarseDy;
                    }
                }
            }
        }

        if (!float.IsFinite(score))
        {
            return false;
        }

        int previewSize = referenceSnapshot.PreviewSize;
        // The shift is carried from the coarse grid to the preview grid by the ratio of (size − 1)
        // spans. Scale needs no conversion because it is taken about the centre on both grids.
        dx *= (previewSize - 1f) / (WideAlignmentCoarseSize - 1f);
        dy *= (previewSize - 1f) / (WideAlignmentCoarseSize - 1f);

        // The coarse score comes from a different grid and different samples, so it is discarded.
        // The candidate is rescored on the preview grid without early exit, giving a fresh bound
        // for refinement.
        score = ScoreAlignmentFast(
            referenceSnapshot.ValidPreviewX,
            referenceSnapshot.ValidPreviewY,
            referenceSnapshot.ValidPreviewLum,
            targetPreview,
            targetPreviewMask,
            previewSize,
            scale,
            dx,
            dy,
            float.PositiveInfinity);

        // Four passes of 5×5×5 candidates. Combined, they can move the shift up to
        // 2×(1+0.4+0.15+0.05)=3.2 cells and the scale up to 0.044. Scale is not clamped in these
        // passes.
        float[] fullDxDySteps = { 1.0f, 0.4f, 0.15f, 0.05f };
        float[] fullScaleSteps = { 0.015f, 0.005f, 0.0015f, 0.0005f };
        for (int pass = 0; pass < fullDxDySteps.Length; pass++)
        {
            ct.ThrowIfCancellationRequested();

            float dxStep = fullDxDySteps[pass];
            float dyStep = fullDxDySteps[pass];
            float scaleStep = fullScaleSteps[pass];

            // Each pass is centred on the best at its start; improvements during the pass update
            // the result but not the grid centre.
            float bestScale = scale;
            float bestDx = dx;
            float bestDy = dy;

            for (int scaleStep0 = -2; scaleStep0 <= 2; scaleStep0++)
            {
                for (int dyStep0 = -2; dyStep0 <= 2; dyStep0++)
                {
                    for (int dxStep0 = -2; dxStep0 <= 2; dxStep0++)
                    {
                        float candidateScale = bestScale + scaleStep0 * scaleStep;
                        float candidateDx = bestDx + dxStep0 * dxStep;
                        float candidateDy = bestDy + dyStep0 * dyStep;
                        float candidateScore = ScoreAlignmentFast(
                            referenceSnapshot.ValidPreviewX,
                            referenceSnapshot.ValidPreviewY,
                            referenceSnapshot.ValidPreviewLum,
                            targetPreview,
                            targetPreviewMask,
                            previewSize,
                            candidateScale,
                            candidateDx,
                            candidateDy,
                            score);
                        if (candidateScore < score)
                        {
                            score = candidateScore;
                            scale = candidateScale;
                            dx = candidateDx;
                            dy = candidateDy;
                        }
                    }
                }
            }
        }

        // Converts preview cells to full pixels by the same (size − 1) ratio used at the end of
        // TryMeasureAlignmentCore.
        dx *= (targetWidth - 1f) / (previewSize - 1f);
        dy *= (targetHeight - 1f) / (previewSize - 1f);

        return float.IsFinite(score);
    }

    /// <summary>
    /// Resamples the whole image into a square previewSize grid of Rec. 601 luminance plus a
    /// nearest-sampled content mask, stretching each axis independently. On invalid sizes or a
    /// length mismatch both outputs stay null, which TryMeasureAlignmentCore treats as a failed
    /// measurement.
    /// </summary>
    private static void BuildAlignmentPreviewFromPixels(
        Color32[] pixels,
        int width,
        int height,
        bool[] sourceMask,
        int previewSize,
        out float[] luminance,
        out bool[] mask)
    {
        luminance = null;
        mask = null;

        if (pixels == null || previewSize <= 0 || width <= 0 || height <= 0 || pixels.Length != width * height)
        {
            return;
        }

        luminance = new float[previewSize * previewSize];
        mask = new bool[previewSize * previewSize];

        for (int row = 0; row < previewSize; row++)
        {
            // Samples cell centres. With 64 cells, row 0 samples v = 0.0078, which on a 512-row
            // image lands at row 3.99 by the (height − 1) mapping.
            float v = (row + 0.5f) / Mathf.Max(1f, (float)previewSize);
            int rowOffset = row * previewSize;
            for (int col = 0; col < previewSize; col++)
            {
                float u = (col + 0.5f) / Mathf.Max(1f, (float)previewSize);
                int index = rowOffset + col;
                Color sampled = SamplePixelsBilinear(pixels, width, height, u, v);
                // Color32 values are converted to Color for sampling, so luminance lies in 0..1.
                // The scorer's 0.95 off-mask penalty is on that same scale.
                luminance[index] = sampled.r * 0.299f + sampled.g * 0.587f + sampled.b * 0.114f;
                mask[index] = SampleMaskNearest(sourceMask, width, height, u, v);
            }
        }
    }

    /// <summary>
    /// Finds the tight box around true cells, with exclusive max edges: a mask set in columns 10 to
    /// 19 gives x 10 and width 10. An all-false mask, a size mismatch or a non-positive size
    /// returns false with a default rect.
    /// </summary>
    private static bool TryGetMaskBounds(bool[] mask, int width, int height, out Rect bounds)
    {
        bounds = default;
        if (mask == null || mask.Length != width * height || width <= 0 || height <= 0)
        {
            return false;
        }

        // Min starts past the end and max before the start, so they only form a valid range once a
        // set cell is seen.
        int minX = width;
        int minY = height;
        int maxX = -1;
        int maxY = -1;
        for (int y = 0; y < height; y++)
        {
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                if (!mask[rowOffset + x])
                {
                    continue;
                }

                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
            }
        }

        if (maxX < minX || maxY < minY)
        {
            return false;
        }

        bounds = Rect.MinMaxRect(minX, minY, maxX + 1, maxY + 1);
        return true;
    }

    /// <summary>
    /// Position and size are scaled per axis. Passing grid size over image size for sx and sy
    /// converts a pixel rect into that grid's units.
    /// </summary>
    private static Rect ScaleRect(Rect rect, float sx, float sy)
    {
        return new Rect(rect.x * sx, rect.y * sy, rect.width * sx, rect.height * sy);
    }

    /// <summary>
    /// Mean absolute luminance difference between each valid reference sample and the expression
    /// preview at the position the transform maps it to. A reference cell at x maps to centre + (x
    /// − centre − dx) / scale, the inverse mapping WarpPixels also uses, so a low score predicts a
    /// close match after warping. Samples landing outside the expression mask cost a flat 0.95.
    /// Missing arrays or zero samples give infinity.
    /// </summary>
    private static float ScoreAlignmentFast(
        int[] validX,
        int[] validY,
        float[] validLum,
        float[] expressionPreview,
        bool[] expressionMask,
        int size,
        float scale,
        float dx,
        float dy,
        float bestScore)
    {
        if (validX == null || validY == null || validLum == null || expressionPreview == null || expressionMask == null)
        {
            return float.PositiveInfinity;
        }

        int validCount = validLum.Length;
        if (validCount <= 0)
        {
            return float.PositiveInfinity;
        }

        float maxCoordinate = size - 1f;
        float sizeCenter = maxCoordinate * 0.5f;
        // Scale is floored at 0.0001 so the inverse stays finite.
        float invCenterScale = 1f / (scale > 0.0001f ? scale : 0.0001f);
        // Folds the centre and shift into one offset per axis. With centre 31.5, scale 1 and dx 2,
        // centerDelta is −2, so reference cell 10 reads cell 8.
        float centerDelta = sizeCenter - (sizeCenter + dx) * invCenterScale;
        float rowDelta = sizeCenter - (sizeCenter + dy) * invCenterScale;
        // The bound applies to the running sum, not the mean. With 1000 samples and a best of
        // 0.05, the loop exits once the sum reaches about 50.00001. The epsilon means a candidate
        // exactly equal to the best is not cut off early.
        float sumThreshold = float.IsFinite(bestScore) ? (bestScore * validCount + 1e-5f) : float.PositiveInfinity;
        float sumAbs = 0f;

        for (int i = 0; i < validCount; i++)
        {
            float sampleU = validX[i] * invCenterScale + centerDelta;
            float sampleV = validY[i] * invCenterScale + rowDelta;
            // Clamping keeps every sample inside the grid, so transforms that push samples off the
            // edge read edge cells instead.
            if (sampleU < 0f) sampleU = 0f;
            else if (sampleU > maxCoordinate) sampleU = maxCoordinate;
            if (sampleV < 0f) sampleV = 0f;
            else if (sampleV > maxCoordinate) sampleV = maxCoordinate;

            // Coordinates are non-negative after clamping, so truncating after adding 0.5 rounds
            // to the nearest cell.
            int nearestX = (int)(sampleU + 0.5f);
            int nearestY = (int)(sampleV + 0.5f);
            if (!expressionMask[nearestY * size + nearestX])
            {
                // The fixed 0.95 is close to the largest possible luminance difference of 1, so
                // landing outside content costs almost as much as the worst mismatch.
                sumAbs += 0.95f;
                if (sumAbs >= sumThreshold)
                {
                    return float.PositiveInfinity;
                }
                continue;
            }

            // Bilinear LUM sample inlined for hot path.
            int x0 = (int)sampleU;
            int y0 = (int)sampleV;
            // At the last row or column both taps read the same cell, which keeps indexing inside
            // the grid.
            int x1 = x0 + 1 < size ? x0 + 1 : x0;
            int y1 = y0 + 1 < size ? y0 + 1 : y0;
            float fx = sampleU - x0;
            float fy = sampleV - y0;

            int rowOffset0 = y0 * size;
            int rowOffset1 = y1 * size;
            float l00 = expressionPreview[rowOffset0 + x0];
            float l10 = expressionPreview[rowOffset0 + x1];
            float l01 = expressionPreview[rowOffset1 + x0];
            float l11 = expressionPreview[rowOffset1 + x1];

            float topRow = l00 + (l10 - l00) * fx;
            float bottomRow = l01 + (l11 - l01) * fx;
            float sampled = topRow + (bottomRow - topRow) * fy;

            float diff = validLum[i] - sampled;
            sumAbs += diff >= 0f ? diff : -diff;
            if (sumAbs >= sumThreshold)
            {
                return float.PositiveInfinity;
            }
        }

        // Dividing by the full sample count keeps scores from different transforms comparable.
        return sumAbs / validCount;
    }

    /// <summary>
    /// Builds a new image in which each output pixel bilinearly samples the source at centre + (x −
    /// centre − dx) / scale. Positive dx therefore moves content toward higher columns, and scale
    /// above 1 enlarges it about the centre. Pixels that map outside the source become transparent
    /// black. Returns null for invalid sizes or a length mismatch.
    /// </summary>
    private static Color32[] WarpPixels(Color32[] srcPixels, int width, int height, float scale, float dx, float dy)
    {
        if (srcPixels == null || width <= 0 || height <= 0 || srcPixels.Length != width * height)
        {
            return null;
        }

        var output = new Color32[srcPixels.Length];
        float borderMaxX = Mathf.Max(1f, width - 1f);
        float borderMaxY = Mathf.Max(1f, height - 1f);
        float centerX = (width - 1) * 0.5f;
        float centerY = (height - 1) * 0.5f;
        float invScale = 1f / Mathf.Max(0.0001f, scale);
        float invBorderX = 1f / borderMaxX;
        float invBorderY = 1f / borderMaxY;

        for (int y = 0; y < height; y++)
        {
            // A whole row that maps outside the source is cleared at once, without per-pixel
            // sampling.
            float v = (centerY + (y - centerY - dy) * invScale) * invBorderY;
            int outRowOffset = y * width;
            if (v < 0f || v > 1f)
            {
                for (int x = 0; x < width; x++)
                {
                    output[outRowOffset + x] = new Color32(0, 0, 0, 0);
                }
                continue;
            }

            for (int x = 0; x < width; x++)
            {
                // Normalised over the (size − 1) span to suit SamplePixelsBilinear. For width 512,
                // scale 1.1 and dx 0, output column 511 reads source column 255.5 + 255.5/1.1 ≈
                // 487.8.
                float u = (centerX + (x - centerX - dx) * invScale) * invBorderX;
                if (u < 0f || u > 1f)
                {
                    output[outRowOffset + x] = new Color32(0, 0, 0, 0);
                    continue;
                }

                output[outRowOffset + x] = SamplePixelsBilinear(srcPixels, width, height, u, v);
            }
        }

        return output;
    }

    /// <summary>
    /// Caps each pixel's alpha at the neutral mask's alpha at the matching spot, so the result is
    /// never more opaque than the mask. Alpha is only lowered and RGB is kept. Sizes may differ,
    /// because the mask is read by nearest cell with corners aligned. Returns whether any pixel
    /// changed.
    /// </summary>
    private static bool ApplyNeutralAlphaMaskPixels(Color32[] pixels, int width, int height, Color32[] maskPixels, int maskWidth, int maskHeight)
    {
        if (pixels == null || pixels.Length == 0 || maskPixels == null || maskPixels.Length == 0)
        {
            return false;
        }

        if (width <= 0 || height <= 0 || maskWidth <= 0 || maskHeight <= 0)
        {
            return false;
        }

        bool changed = false;
        // Max(1, …) keeps a one-pixel dimension from dividing by zero; that row or column then
        // maps to mask index 0.
        float invHeightMinus1 = 1f / Mathf.Max(1, height - 1);
        float invWidthMinus1 = 1f / Mathf.Max(1, width - 1);
        int maskLastRow = maskHeight - 1;
        int maskLastColumn = maskWidth - 1;

        for (int row = 0; row < height; row++)
        {
            // Corners align: with 512 rows and a 256-row mask, row 0 reads mask row 0 and row 511
            // reads row 255. Row 256 reads 255 × 256/511 ≈ 127.75, which rounds to 128.
            int maskRow = Mathf.Clamp(Mathf.RoundToInt(maskLastRow * (row * invHeightMinus1)), 0, maskLastRow);
            int maskRowOffset = maskRow * maskWidth;
            int rowOffset = row * width;

            for (int column = 0; column < width; column++)
            {
                int pixelIndex = rowOffset + column;
                int maskColumn = Mathf.Clamp(Mathf.RoundToInt(maskLastColumn * (column * invWidthMinus1)), 0, maskLastColumn);
                byte maskAlpha = maskPixels[maskRowOffset + maskColumn].a;
                Color32 source = pixels[pixelIndex];
                if (source.a > maskAlpha)
                {
                    source.a = maskAlpha;
                    pixels[pixelIndex] = source;
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Zeroes the colour of every fully transparent pixel in place and reports whether any needed
    /// it. Pixels with alpha above zero, however faint, are untouched.
    /// </summary>
    private static bool CleanupTransparentPixelsArray(Color32[] pixels)
    {
        if (pixels == null || pixels.Length == 0)
        {
            return false;
        }

        bool changed = false;
        var transparent = new Color32(0, 0, 0, 0);
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a != 0)
            {
                continue;
            }

            if (pixels[i].r != 0 || pixels[i].g != 0 || pixels[i].b != 0)
            {
                pixels[i] = transparent;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Uploads only when something changed. Apply(false, false) skips mipmap regeneration and
    /// leaves the texture readable.
    /// </summary>
    private static void CleanupTransparentPixels(Texture2D texture)
    {
        if (texture == null)
        {
            return;
        }

        Color32[] pixels = texture.GetPixels32();
        if (!CleanupTransparentPixelsArray(pixels))
        {
            return;
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
    }

    /// <summary>
    /// Counts pixels with alpha above 8 as visible, and visible pixels with any channel above 8 as
    /// coloured, so near-black or near-transparent images fail. The visible minimum is the larger
    /// of WideAlignmentCoarseSize and one pixel in 2048; the coloured minimum is a quarter of that,
    /// at least 8. A 1024×1024 texture needs 512 visible and 128 coloured when the constant is
    /// smaller.
    /// </summary>
    private static bool HasMeaningfulVisiblePixels(Texture2D texture, out int visiblePixels, out int coloredPixels)
    {
        visiblePixels = 0;
        coloredPixels = 0;
        if (texture == null)
        {
            return false;
        }

        Color32[] pixels;
        try
        {
            // If reading throws, the method returns true while both counts stay zero, so callers
            // cannot rely on the counts in that case.
            pixels = texture.GetPixels32();
        }
        catch
        {
            // Textures imported as non-readable can still be valid runtime patches.
            return true;
        }

        if (pixels == null || pixels.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            if (pixel.a <= 8)
            {
                continue;
            }

            visiblePixels++;
            if (pixel.r > 8 || pixel.g > 8 || pixel.b > 8)
            {
                coloredPixels++;
            }
        }

        int minimumVisiblePixels = Mathf.Max(WideAlignmentCoarseSize, pixels.Length / 2048);
        return visiblePixels >= minimumVisiblePixels && coloredPixels >= Mathf.Max(8, minimumVisiblePixels / 4);
    }

    /// <summary>
    /// Uses the direction from the patch base to the view camera. Its dot with the base forward
    /// sets visibility, fading from 0 at hideBeyondSideDot to 1 at 0.12 above it. Its dot with the
    /// base right sets a sideways offset scaled by that visibility. Without a camera, or with the
    /// camera at the base position, it returns false with offset 0 and visibility 1.
    /// </summary>
    private bool TryGetViewAdaptiveOffset(Vector3 baseWorldPosition, Vector3 baseForwardWorld, Vector3 baseRightWorld, out float lateralOffset, out float visibility)
    {
        lateralOffset = 0f;
        visibility = 1f;

        Camera viewCamera = ResolveViewCamera();
        if (viewCamera == null)
        {
            return false;
        }

        Vector3 viewDirection = (viewCamera.transform.position - baseWorldPosition).normalized;
        // Normalising a zero vector yields zero, which this check catches when the camera sits at
        // the base position.
        if (viewDirection.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        float viewDotRight = Vector3.Dot(viewDirection, baseRightWorld);
        float viewDotForward = Vector3.Dot(viewDirection, baseForwardWorld);
        // With hideBeyondSideDot at 0.2, a forward dot of 0.26 gives visibility 0.5, and any dot
        // at or below 0.2 gives 0.
        visibility = Mathf.InverseLerp(hideBeyondSideDot, hideBeyondSideDot + 0.12f, viewDotForward);
        visibility = Mathf.Clamp01(visibility);

        // Push patch toward camera side based on head-left/head-right view.
        lateralOffset = Mathf.Clamp(viewDotRight * adaptiveLateralBlend, -1f, 1f) * adaptiveLateralOffsetMax * visibility;
        return true;
    }

    /// <summary>
    /// Keeps the last camera while it stays active and enabled. Otherwise it tries Camera.main,
    /// then the first active camera with no target texture. FindObjectsByType is unsorted here, so
    /// with several such cameras the choice is not fixed. A null result is cached, which forces a
    /// fresh search on the next call.
    /// </summary>
    private Camera ResolveViewCamera()
    {
        if (_resolvedViewCamera != null && _resolvedViewCamera.isActiveAndEnabled)
        {
            return _resolvedViewCamera;
        }

        _resolvedViewCamera = Camera.main;
        if (_resolvedViewCamera != null && _resolvedViewCamera.isActiveAndEnabled)
        {
            return _resolvedViewCamera;
        }

        var cameras = FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        _resolvedViewCamera = cameras.FirstOrDefault(cam => cam != null && cam.isActiveAndEnabled && cam.targetTexture == null);
        return _resolvedViewCamera;
    }

    /// <summary>
    /// patchRenderer.material gives the renderer its own material instance, so the shared material
    /// is not changed. RGB is read from _BaseColor, else _Color, else white, and only alpha is
    /// replaced, clamped to 0..1. The colour is written to material.color and to both properties
    /// where present.
    /// </summary>
    private void SetPatchOpacity(float alpha)
    {
        if (patchRenderer == null)
        {
            return;
        }

        Material material = patchRenderer.material;
        Color color = Color.white;
        if (material.HasProperty("_BaseColor"))
        {
            color = material.GetColor("_BaseColor");
        }
        else if (material.HasProperty("_Color"))
        {
            color = material.GetColor("_Color");
        }

        color.a = Mathf.Clamp01(alpha);
        material.color = color;

        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", color);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", color);
        }

        ApplyTextureTransform(material);
    }

    private void ApplyTextureTransform(Material material)
    {
        if (material == null)
        {
            return;
        }

        // Flipping an axis uses scale −1 with offset 1, which maps coordinate t to 1 − t and keeps
        // it in 0..1.
        Vector2 scale = new Vector2(flipPatchTextureX ? -1f : 1f, flipPatchTextureY ? -1f : 1f);
        Vector2 offset = new Vector2(flipPatchTextureX ? 1f : 0f, flipPatchTextureY ? 1f : 0f);
        material.mainTextureScale = scale;
        material.mainTextureOffset = offset;

        // URP Simple Lit uses _BaseMap. Keep this explicit because URP textures
        // may not appear on material.GetTexture("_MainTex").
        if (material.HasProperty("_BaseMap"))
        {
            material.SetTextureScale("_BaseMap", scale);
            material.SetTextureOffset("_BaseMap", offset);
        }
    }

    /// <summary>
    /// Restores identity tiling and offset on the main texture, and on _BaseMap and _MainTex where
    /// the shader has them, undoing ApplyTextureTransform.
    /// </summary>
    private static void ResetTextureTransform(Material material)
    {
        if (material == null)
        {
            return;
        }

        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        if (material.HasProperty("_BaseMap"))
        {
            material.SetTextureScale("_BaseMap", Vector2.one);
            material.SetTextureOffset("_BaseMap", Vector2.zero);
        }

        if (material.HasProperty("_MainTex"))
        {
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }
    }

    /// <summary>
    /// Replaces any earlier snapshot with a mesh baked from the current skinned pose, with scale
    /// applied. The controller owns the new mesh, and ClearNeutralBakedMeshSnapshot destroys it. An
    /// empty bake is destroyed and no snapshot is kept; a thrown exception is logged and also
    /// leaves no snapshot.
    /// </summary>
    private void CaptureNeutralBakedMeshSnapshot()
    {
        ClearNeutralBakedMeshSnapshot();
        if (sourceRenderer == null)
        {
            return;
        }

        try
        {
            Mesh bakedMesh = new Mesh { name = "RuntimeFacePatch_NeutralBaked" };
            sourceRenderer.BakeMesh(bakedMesh, true);
            if (bakedMesh.vertexCount <= 0)
            {
                UnityEngine.Object.Destroy(bakedMesh);
                return;
            }

            _neutralBakedMesh = bakedMesh;
            AppendDebugLog($"CaptureNeutralBakedMeshSnapshot vertices={bakedMesh.vertexCount} subMeshes={bakedMesh.subMeshCount}");
        }
        catch (Exception ex)
        {
            AppendDebugLog("CaptureNeutralBakedMeshSnapshot failed error=" + ex.Message);
            ClearNeutralBakedMeshSnapshot();
        }
    }

    private void ClearNeutralBakedMeshSnapshot()
    {
        if (_neutralBakedMesh != null)
        {
            UnityEngine.Object.Destroy(_neutralBakedMesh);
            _neutralBakedMesh = null;
        }
    }

    /// <summary>
    /// Acts only with verbose logging on and a log path set. It truncates the log and writes a
    /// timestamped header; write failures become warnings and are not rethrown.
    /// </summary>
    private void ResetDebugLog()
    {
        if (!VerboseDebugLoggingEnabled || string.IsNullOrWhiteSpace(_debugLogPath))
        {
            return;
        }

        try
        {
            File.WriteAllText(_debugLogPath, $"=== FacePatch Debug {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ==={Environment.NewLine}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[FacePatch] debug log reset failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Each message goes to the Unity console with a millisecond timestamp, and also to the log
    /// when a path is set. Whitespace-only messages are dropped, and write errors only produce
    /// warnings.
    /// </summary>
    private void AppendDebugLog(string message)
    {
        if (!VerboseDebugLoggingEnabled || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        string line = $"[FacePatchDebug {DateTime.Now:HH:mm:ss.fff}] {message}";
        Debug.Log(line);

        if (string.IsNullOrWhiteSpace(_debugLogPath))
        {
            return;
        }

        try
        {
            File.AppendAllText(_debugLogPath, line + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[FacePatch] debug log append failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Both lip-sync helpers write to the console only, and only with verbose logging; they never
    /// write the debug log.
    /// </summary>
    private void LogLipSyncDiagnostic(string message)
    {
        if (VerboseDebugLoggingEnabled)
            Debug.Log(message);
    }

    private void LogLipSyncWarning(string message)
    {
        if (VerboseDebugLoggingEnabled)
            Debug.LogWarning(message);
    }

    /// <summary>
    /// Splitting with a null separator splits on any whitespace, so runs of spaces, tabs and
    /// newlines become one space and the ends are trimmed: "a\n  b " becomes "a b".
    /// </summary>
    private static string CollapseWhitespaceForLog(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return string.Join(" ", value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static string DescribeTransform(Transform target)
    {
        if (target == null)
        {
            return "<null>";
        }

        return $"{GetTransformPath(target)} pos={FormatVector(target.position)} localPos={FormatVector(target.localPosition)} rot={FormatEuler(target.rotation.eulerAngles)} localRot={FormatEuler(target.localRotation.eulerAngles)} lossy={FormatVector(target.lossyScale)}";
    }

    private static string DescribeRenderer(SkinnedMeshRenderer renderer)
    {
        if (renderer == null)
        {
            return "<null>";
        }

        return $"{GetTransformPath(renderer.transform)} boundsCenter={FormatVector(renderer.bounds.center)} boundsSize={FormatVector(renderer.bounds.size)} boneCount={(renderer.bones != null ? renderer.bones.Length : 0)}";
    }

    /// <summary>
    /// Walks from the transform up to the root, pushing names. The stack enumerates the last-pushed
    /// name first, so the result reads root first, as Root/Child/Leaf.
    /// </summary>
    private static string GetTransformPath(Transform target)
    {
        if (target == null)
        {
            return "<null>";
        }

        var names = new Stack<string>();
        var current = target;
        while (current != null)
        {
            names.Push(current.name);
            current = current.parent;
        }

        return string.Join("/", names);
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:F4}, {value.y:F4}, {value.z:F4})";
    }

    private static string FormatVector2(Vector2 value)
    {
        return $"({value.x:F4}, {value.y:F4})";
    }

    private static string FormatEuler(Vector3 value)
    {
        return $"({value.x:F1}, {value.y:F1}, {value.z:F1})";
    }

    /// <summary>
    /// Prefers the humanoid avatar's head bone from the first Animator under root, inactive objects
    /// included; an exception there is swallowed and the name search runs instead. Names are then
    /// matched exactly, ignoring case, in list order, so "Head" and "head" behave the same. The
    /// last fallback is the first transform whose name contains head anywhere, which includes a
    /// name such as Forehead. It returns null when nothing matches.
    /// </summary>
    private static Transform FindHeadBone(Transform root)
    {
        var animator = root.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.avatar != null && animator.avatar.isHuman)
        {
            try
            {
                var headBone = animator.GetBoneTransform(HumanBodyBones.Head);
                if (headBone != null)
                {
                    return headBone;
                }
            }
            catch
            {
            }
        }

        var allTransforms = root.GetComponentsInChildren<Transform>(true);
        string[] candidates =
        {
            "Head", "head", "J_Bip_C_Head", "mixamorig:Head"
        };

        for (int i = 0; i < candidates.Length; i++)
        {
            string candidate = candidates[i];
            var match = allTransforms.FirstOrDefault(t =>
                string.Equals(t.name, candidate, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match;
            }
        }

        return allTransforms.FirstOrDefault(t => t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Bilinear sample at u, v in 0..1 over the (size - 1) span, the convention WarpPixels and
    /// ScoreAlignmentFast share. Rows are bottom-up, as GetPixels32 returns them.
    /// </summary>
    private static Color SamplePixelsBilinear(Color32[] pixels, int width, int height, float u, float v)
    {
        // Out-of-range u and v are clamped to the edge. The (size − 1) mapping puts u = 0.5 of a
        // 512-wide image at x 255.5, blending columns 255 and 256 equally.
        float x = Mathf.Clamp01(u) * (width - 1);
        float y = Mathf.Clamp01(v) * (height - 1);
        int x0 = (int)x;
        int y0 = (int)y;
        // On the last column or row the second tap repeats the first, so a u or v of 1 reads the
        // edge pixel exactly.
        int x1 = Mathf.Min(x0 + 1, width - 1);
        int y1 = Mathf.Min(y0 + 1, height - 1);
        float fx = x - x0;
        float fy = y - y0;
        Color bottom = Color.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], fx);
        Color top = Color.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], fx);
        return Color.Lerp(bottom, top, fy);
    }

    /// <summary>
    /// Nearest flag at u, v in 0..1 over the (size - 1) span. A missing mask selects nothing.
    /// </summary>
    private static bool SampleMaskNearest(bool[] mask, int width, int height, float u, float v)
    {
        if (mask == null || mask.Length != width * height)
        {
            return false;
        }

        // Rounds to the nearest cell and clamps, so out-of-range u and v read edge flags.
        int x = Mathf.Clamp(Mathf.RoundToInt(u * (width - 1)), 0, width - 1);
        int y = Mathf.Clamp(Mathf.RoundToInt(v * (height - 1)), 0, height - 1);
        return mask[y * width + x];
    }

    /// <summary>
    /// Puts a texture on the patch's own material instance, flipped as the patch needs.
    /// </summary>
    private void ApplyTexture(Texture2D texture)
    {
        if (patchRenderer == null || texture == null)
        {
            return;
        }

        // Changes the renderer's own material instance, then applies the flip settings to it. The
        // assigned flag is what lets UpdatePatchVisibility show the patch.
        Material material = patchRenderer.material;
        SetMaterialMainTexture(material, texture);
        ApplyTextureTransform(material);
        _patchTextureAssigned = true;
    }

    /// <summary>
    /// In the flat patch mode the patch is shown once it has a texture, and ApplyPatchPose fades it
    /// by view angle. In projection modes it is shown only as the projected patch overlay, or when
    /// keepFacePatchVisibleInTextureMode asks for it.
    /// </summary>
    private void UpdatePatchVisibility()
    {
        if (patchRenderer == null)
        {
            return;
        }

        if (!UsesTextureProjection)
        {
            // This branch only switches the renderer off; it never turns it on.
            if (!_patchTextureAssigned)
            {
                patchRenderer.enabled = false;
            }
            return;
        }

        // The assigned flag and at least one of the two display conditions must both hold.
        patchRenderer.enabled = _patchTextureAssigned && (UsesProjectedPatchOverlay || keepFacePatchVisibleInTextureMode);
    }
}
