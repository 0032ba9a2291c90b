/*
 * Manages per-character facial expression data and the renderer state used to show generated
 * faces. Lip-sync variant keys are split into a base expression and a mouth shape checked against
 * DefaultLipSyncMouthShapes. Custom expressions live in a JSON library under _storageDirectory,
 * and a second JSON file records which character owns each cached expression image. Both files are
 * loaded lazily into fields on first use, and each save first makes sure its data is loaded. The
 * rest picks the source-renderer material whose base texture gets projected onto, builds a skinned
 * face-shell clone of the source mesh, and reads or swaps base textures on either shader property
 * convention.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;


public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Succeeds only when the key splits into exactly two segments, the second normalizes to a key
    /// listed in DefaultLipSyncMouthShapes (compared case-insensitively), and the first is
    /// non-blank. Both outs are reset to null first, so an early failure leaves them null. If only
    /// the base part is blank, mouthShapeKey is already set, baseExpressionKey is empty, and the
    /// result is false.
    /// </summary>
    private static bool TryParseLipSyncVariantKey(string expressionKey, out string baseExpressionKey, out string mouthShapeKey)
    {
        baseExpressionKey = null;
        mouthShapeKey = null;
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        // StringSplitOptions.None keeps empty segments, so a key that ends with the separator
        // still yields two parts. A key containing the separator twice yields three parts and is
        // rejected.
        string[] segments = expressionKey.Split(new[] { LipSyncVariantSeparator }, StringSplitOptions.None);
        if (segments.Length != 2)
        {
            return false;
        }

        string normalizedMouthShapeKey = NormalizeLipSyncMouthShapeKey(segments[1]);
        if (!DefaultLipSyncMouthShapes.Any(shape => string.Equals(shape.key, normalizedMouthShapeKey, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // A blank base becomes an empty string, so the return below is false for it.
        baseExpressionKey = string.IsNullOrWhiteSpace(segments[0]) ? string.Empty : segments[0].Trim();
        mouthShapeKey = normalizedMouthShapeKey;
        return !string.IsNullOrWhiteSpace(baseExpressionKey);
    }

    /// <summary>
    /// Returns the trimmed text before the first separator, or the whole trimmed key when there is
    /// none. Unlike TryParseLipSyncVariantKey, it does not check the mouth shape, so any key
    /// containing the separator maps to its prefix.
    /// </summary>
    private static string ResolveExpressionFamilyKey(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return string.Empty;
        }

        int separatorIndex = expressionKey.IndexOf(LipSyncVariantSeparator, StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            return expressionKey.Trim();
        }

        return expressionKey.Substring(0, separatorIndex).Trim();
    }

    /// <summary>
    /// Same acceptance rules as TryParseLipSyncVariantKey, with the mouth shape thrown away.
    /// </summary>
    private static bool TryGetLipSyncBaseExpressionKey(string expressionKey, out string baseExpressionKey)
    {
        string ignoredMouthShapeKey;
        return TryParseLipSyncVariantKey(expressionKey, out baseExpressionKey, out ignoredMouthShapeKey);
    }

    /// <summary>
    /// Trims and lowercases with the invariant culture, so " A " and "a" compare equal. A null or
    /// blank key gives an empty string.
    /// </summary>
    private static string NormalizeLipSyncMouthShapeKey(string mouthShapeKey)
    {
        return string.IsNullOrWhiteSpace(mouthShapeKey) ? string.Empty : mouthShapeKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Known mouth shapes map to localized labels through RM_Loc.T. An unknown non-blank key is
    /// returned trimmed but in its original case, because the default branch uses the raw argument
    /// rather than the normalized one. A blank key gets a generic localized label.
    /// </summary>
    private static string ResolveLipSyncMouthShapeDisplayLabel(string mouthShapeKey)
    {
        switch (NormalizeLipSyncMouthShapeKey(mouthShapeKey))
        {
            case "close":
                return RM_Loc.T("閉じ");
            case "a":
                return RM_Loc.T("あ");
            case "i":
                return RM_Loc.T("い");
            case "u":
                return RM_Loc.T("う");
            case "e":
                return RM_Loc.T("え");
            case "o":
                return RM_Loc.T("お");
            default:
                return string.IsNullOrWhiteSpace(mouthShapeKey) ? RM_Loc.T("口形") : mouthShapeKey.Trim();
        }
    }

    /// <summary>
    /// Checks three places in order: an in-memory texture, the regular cache file, and then the
    /// projected cache file. The projected file counts only when texture projection is active and
    /// the face-shell overlay is not.
    /// </summary>
    private bool HasCachedExpressionTexture(string expressionKey)
    {
        // Unity's overloaded null check also treats a destroyed Texture2D left in _textureCache as
        // missing, so the method falls through to the disk checks.
        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            return true;
        }

        string path = GetTextureCachePath(expressionKey);
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            return true;
        }

        // The projected path is computed every time but only matters under the mode conditions in
        // the return below.
        string projectedPath = GetProjectedTextureCachePath(expressionKey);
        return UsesTextureProjection &&
               !UsesFaceShellOverlay &&
               !string.IsNullOrWhiteSpace(projectedPath) &&
               File.Exists(projectedPath);
    }

    /// <summary>
    /// Matching uses the normalized prompt (trimmed, whitespace runs collapsed) with an ordinal
    /// comparison. "smile  wide" matches " smile wide", but "Smile wide" does not. New entries are
    /// inserted at index 0, so the newest matching entry is found first.
    /// </summary>
    private RM_FaceExpressionEntry FindCustomExpressionByPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions.FirstOrDefault(x =>
            string.Equals(NormalizePrompt(x.prompt), NormalizePrompt(prompt), StringComparison.Ordinal));
    }

    /// <summary>
    /// Reuses an entry whose normalized prompt matches. Its timestamp is refreshed, and its label
    /// is replaced only when preferredLabel is non-blank, while key and prompt stay as they were.
    /// Otherwise it creates an entry with the deterministic key from BuildCustomExpressionKey. Both
    /// paths save the library. prompt must be non-null on the create path because it is trimmed.
    /// </summary>
    private RM_FaceExpressionEntry UpsertCustomExpressionEntry(string preferredLabel, string prompt)
    {
        EnsureExpressionLibraryLoaded();

        string normalizedPrompt = NormalizePrompt(prompt);
        RM_FaceExpressionEntry existing = _expressionLibrary.customExpressions.FirstOrDefault(x =>
            string.Equals(NormalizePrompt(x.prompt), normalizedPrompt, StringComparison.Ordinal));
        if (existing != null)
        {
            // The "o" round-trip format keeps the UTC marker, which ParseIsoTimestamp reads back
            // with RoundtripKind.
            existing.updatedAtIso = DateTime.UtcNow.ToString("o");
            if (!string.IsNullOrWhiteSpace(preferredLabel))
            {
                existing.label = preferredLabel.Trim();
            }

            SaveExpressionLibrary();
            return existing;
        }

        string createdAtIso = DateTime.UtcNow.ToString("o");
        RM_FaceExpressionEntry entry = new RM_FaceExpressionEntry
        {
            key = BuildCustomExpressionKey(preferredLabel, prompt),
            label = BuildCustomExpressionLabel(preferredLabel, prompt),
            prompt = prompt.Trim(),
            isBuiltIn = false,
            createdAtIso = createdAtIso,
            updatedAtIso = createdAtIso
        };

        // Null and keyless entries are pruned before the insert. Inserting at index 0 keeps the
        // list newest-first.
        _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.key));
        _expressionLibrary.customExpressions.Insert(0, entry);
        SaveExpressionLibrary();
        return entry;
    }

    /// <summary>
    /// Always adds a new entry, even when the same prompt already exists. The timestamp suffix from
    /// BuildUniqueCustomExpressionKey keeps its key distinct from earlier ones built from the same
    /// label and prompt.
    /// </summary>
    private RM_FaceExpressionEntry CreateCustomExpressionEntry(string preferredLabel, string prompt)
    {
        EnsureExpressionLibraryLoaded();

        string createdAtIso = DateTime.UtcNow.ToString("o");
        RM_FaceExpressionEntry entry = new RM_FaceExpressionEntry
        {
            key = BuildUniqueCustomExpressionKey(preferredLabel, prompt),
            label = BuildCustomExpressionLabel(preferredLabel, prompt),
            prompt = prompt.Trim(),
            isBuiltIn = false,
            createdAtIso = createdAtIso,
            updatedAtIso = createdAtIso
        };

        _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.key));
        _expressionLibrary.customExpressions.Insert(0, entry);
        SaveExpressionLibrary();
        return entry;
    }

    /// <summary>
    /// Removes every entry whose key matches case-insensitively, plus any null entries. The result
    /// reports whether the count changed, so [null, A] with key "b" goes from 2 to 1 entries and
    /// returns true. The library is not saved here.
    /// </summary>
    private bool RemoveCustomExpressionEntry(string expressionKey)
    {
        EnsureExpressionLibraryLoaded();

        int beforeCount = _expressionLibrary.customExpressions.Count;
        _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
        return _expressionLibrary.customExpressions.Count != beforeCount;
    }

    /// <summary>
    /// Loads once: after _expressionLibrary is non-null the file is never re-read. The field is set
    /// to an empty library before reading, so the SaveExpressionLibrary call inside the repair
    /// step, which calls back into this method, returns immediately instead of reloading.
    /// </summary>
    private void EnsureExpressionLibraryLoaded()
    {
        if (_expressionLibrary != null)
        {
            return;
        }

        _expressionLibrary = new ExpressionLibraryData();
        string path = GetExpressionLibraryPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // A parsed file without a customExpressions list is ignored, and the empty library set
            // above stays in place.
            ExpressionLibraryData loaded = JsonUtility.FromJson<ExpressionLibraryData>(File.ReadAllText(path));
            if (loaded?.customExpressions != null)
            {
                // Entries lacking a key or a prompt are dropped on load, so later lookups can rely
                // on both being present.
                loaded.customExpressions.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.key) || string.IsNullOrWhiteSpace(x.prompt));
                _expressionLibrary = loaded;

                // Migrate legacy entries where the label was filled with the generic placeholder
                // "Custom" because the tap flow used to assign it before the prompt was entered.
                // Re-derive a meaningful label from the stored prompt and persist the library once.
                bool repaired = RepairLegacyCustomExpressionLabels();
                if (repaired)
                {
                    SaveExpressionLibrary();
                }
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure leaves an empty library in memory. The next
            // SaveExpressionLibrary then writes that empty library over the file.
            AppendDebugLog($"EnsureExpressionLibraryLoaded failed error={ex.Message}");
            _expressionLibrary = new ExpressionLibraryData();
        }
    }

    /// <summary>
    /// Derives a label from the first line of the prompt. For example, "Big smile.\nshow teeth"
    /// gives "Big smile". A first line longer than CustomExpressionLabelMaxLength is cut to that
    /// length and gets a single ellipsis character. A blank prompt, blank first line, or first line
    /// made only of trailing punctuation all return the localized fallback.
    /// </summary>
    public static string BuildCustomExpressionLabelFromPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return RM_Loc.T("カスタム");
        }

        // Use the first line as the base.
        string firstLine = prompt.Replace("\r", string.Empty).Split('\n')[0].Trim();
        if (string.IsNullOrEmpty(firstLine))
        {
            return RM_Loc.T("カスタム");
        }

        // Strip common trailing punctuation that Japanese prompts often include.
        firstLine = firstLine.TrimEnd('。', '.', '、', ',');
        if (string.IsNullOrEmpty(firstLine))
        {
            return RM_Loc.T("カスタム");
        }

        if (firstLine.Length > CustomExpressionLabelMaxLength)
        {
            return firstLine.Substring(0, CustomExpressionLabelMaxLength) + "…";
        }

        return firstLine;
    }

    /// <summary>
    /// Rewrites only non-built-in entries whose trimmed label is exactly "Custom" (case-sensitive)
    /// and that have a prompt. It returns whether anything changed, so the caller saves once rather
    /// than once per entry.
    /// </summary>
    private bool RepairLegacyCustomExpressionLabels()
    {
        if (_expressionLibrary?.customExpressions == null)
        {
            return false;
        }

        bool changed = false;
        foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
        {
            if (entry == null || entry.isBuiltIn)
            {
                continue;
            }

            string label = entry.label?.Trim();
            if (!string.Equals(label, "Custom", StringComparison.Ordinal))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.prompt))
            {
                continue;
            }

            string repaired = BuildCustomExpressionLabelFromPrompt(entry.prompt);
            // Skips an entry when the derived label equals its current label, for example a prompt
            // whose first line is "Custom". This way an unchanged entry does not mark the library
            // as changed.
            if (string.IsNullOrWhiteSpace(repaired) || string.Equals(repaired, entry.label, StringComparison.Ordinal))
            {
                continue;
            }

            AppendDebugLog($"RepairLegacyCustomExpressionLabels key={entry.key} label=Custom -> {repaired}");
            entry.label = repaired;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Loading first means a save issued before any read merges with what is already on disk
    /// instead of writing a null library. With no storage directory nothing is persisted, and write
    /// errors are logged but not reported to the caller.
    /// </summary>
    private void SaveExpressionLibrary()
    {
        EnsureExpressionLibraryLoaded();
        string path = GetExpressionLibraryPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            string json = JsonUtility.ToJson(_expressionLibrary, true);
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            AppendDebugLog($"SaveExpressionLibrary failed error={ex.Message}");
        }
    }

    /// <summary>
    /// An empty result means _storageDirectory is unset. The load and save methods treat that as
    /// having no backing file.
    /// </summary>
    private string GetExpressionLibraryPath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, "expression_library.json");
    }

    private string GetExpressionSourcePath()
    {
        return string.IsNullOrWhiteSpace(_storageDirectory)
            ? string.Empty
            : Path.Combine(_storageDirectory, ExpressionSourceFileName);
    }

    /// <summary>
    /// Follows the same lazy, load-once pattern as the expression library. Records without an
    /// expressionKey are dropped on load, and any failure resets the data to empty.
    /// </summary>
    private void EnsureExpressionSourcesLoaded()
    {
        if (_expressionSources != null)
        {
            return;
        }

        _expressionSources = new ExpressionSourceData();
        string path = GetExpressionSourcePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            ExpressionSourceData loaded = JsonUtility.FromJson<ExpressionSourceData>(File.ReadAllText(path));
            if (loaded?.records != null)
            {
                loaded.records.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.expressionKey));
                _expressionSources = loaded;
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog($"EnsureExpressionSourcesLoaded failed error={ex.Message}");
            _expressionSources = new ExpressionSourceData();
        }
    }

    private void SaveExpressionSources()
    {
        EnsureExpressionSourcesLoaded();
        string path = GetExpressionSourcePath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.WriteAllText(path, JsonUtility.ToJson(_expressionSources, true));
        }
        catch (Exception ex)
        {
            AppendDebugLog($"SaveExpressionSources failed error={ex.Message}");
        }
    }

    /// <summary>
    /// Keeps one record per expression key: earlier records for the key are removed
    /// case-insensitively before the new one is appended, so the latest import wins. A blank owner
    /// falls back to SourceAituberId and is then passed through NormalizeExpressionOwnerId with
    /// StorageKey. The result is saved immediately.
    /// </summary>
    private void RecordExpressionSource(string expressionKey, string sourceAituberId, string sourceJobId)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        EnsureExpressionSourcesLoaded();
        string normalizedId = string.IsNullOrWhiteSpace(sourceAituberId) ? SourceAituberId : sourceAituberId.Trim();
        normalizedId = RM_PresetCharacterSeeder.NormalizeExpressionOwnerId(StorageKey, normalizedId);
        _expressionSources.records.RemoveAll(x => x == null ||
                                                  string.Equals(x.expressionKey, expressionKey, StringComparison.OrdinalIgnoreCase));
        _expressionSources.records.Add(new ExpressionSourceRecord
        {
            expressionKey = expressionKey,
            aituberId = normalizedId ?? string.Empty,
            jobId = sourceJobId ?? string.Empty,
            importedAtIso = DateTime.UtcNow.ToString("o")
        });
        SaveExpressionSources();
    }

    /// <summary>
    /// Works in two passes. First it rewrites each record's owner through
    /// NormalizeExpressionOwnerId and saves if any owner changed. Then it drops every record whose
    /// non-blank owner, normalized by NormalizeAituberId, differs case-insensitively from the
    /// current id, removing that record's cached texture as well. Records with a blank owner are
    /// kept. Nothing happens without a source id or storage directory.
    /// </summary>
    private void PurgeForeignExpressionCaches()
    {
        if (string.IsNullOrWhiteSpace(SourceAituberId) || string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        EnsureExpressionSourcesLoaded();
        string currentId = RM_CloudAituberSetupJobService.NormalizeAituberId(SourceAituberId);
        if (string.IsNullOrWhiteSpace(currentId))
        {
            return;
        }

        bool migratedOwners = false;
        // This rewrite runs before the stale check, so the comparison below sees the rewritten
        // owner ids rather than the stored ones.
        foreach (ExpressionSourceRecord record in _expressionSources.records)
        {
            if (record == null) continue;
            string normalized = RM_PresetCharacterSeeder.NormalizeExpressionOwnerId(StorageKey, record.aituberId);
            if (!string.Equals(normalized, record.aituberId, StringComparison.Ordinal))
            {
                record.aituberId = normalized;
                migratedOwners = true;
            }
        }
        if (migratedOwners)
        {
            SaveExpressionSources();
            AppendDebugLog("MigratePresetExpressionOwners preserved bundled expression images.");
        }

        // ToList takes a snapshot, so removing records inside the loop below does not change the
        // sequence being enumerated.
        List<ExpressionSourceRecord> staleRecords = _expressionSources.records
            .Where(x => x != null &&
                        !string.IsNullOrWhiteSpace(x.aituberId) &&
                        !string.Equals(RM_CloudAituberSetupJobService.NormalizeAituberId(x.aituberId), currentId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (staleRecords.Count <= 0)
        {
            return;
        }

        foreach (ExpressionSourceRecord record in staleRecords)
        {
            RemoveCachedTexture(record.expressionKey, true);
            _expressionSources.records.Remove(record);
            Debug.LogWarning($"[FacePatch] discarded foreign expression cache key={record.expressionKey} recordedAituberId={record.aituberId} currentAituberId={SourceAituberId} storage={_storageDirectory}");
            AppendDebugLog($"PurgeForeignExpressionCaches removed key={record.expressionKey} recorded={record.aituberId} current={SourceAituberId}");
        }
        // Saved once after all removals rather than per record.
        SaveExpressionSources();
    }

    /// <summary>
    /// Builds a key of the form "custom_" + sanitized label + "_" + the first 8 characters of a
    /// Hash128 of the label, a newline, and the normalized prompt. The same label and prompt always
    /// produce the same key, while the same prompt under a different label produces a different
    /// hash. "expression" stands in when sanitizing leaves nothing.
    /// </summary>
    private static string BuildCustomExpressionKey(string preferredLabel, string prompt)
    {
        string label = BuildCustomExpressionLabel(preferredLabel, prompt);
        string promptHash = Hash128.Compute(label + "\n" + NormalizePrompt(prompt)).ToString();
        string safeLabel = RM_RuntimeImageIO.SanitizeFileStem(label);
        if (string.IsNullOrWhiteSpace(safeLabel))
        {
            safeLabel = "expression";
        }

        return $"custom_{safeLabel}_{promptHash.Substring(0, 8)}";
    }

    /// <summary>
    /// Appends UTC time to the millisecond as 17 digits. Two calls with the same inputs within the
    /// same millisecond still produce equal keys.
    /// </summary>
    private static string BuildUniqueCustomExpressionKey(string preferredLabel, string prompt)
    {
        return $"{BuildCustomExpressionKey(preferredLabel, prompt)}_{DateTime.UtcNow:yyyyMMddHHmmssfff}";
    }

    /// <summary>
    /// Prefers preferredLabel, otherwise the prompt. Line breaks become spaces and whitespace runs
    /// collapse to one. Anything over 28 characters is cut to 28, trailing spaces are trimmed, and
    /// "..." is added, so a 40-character prompt becomes at most 31 characters. If both inputs are
    /// blank the result is "Custom Expression".
    /// </summary>
    private static string BuildCustomExpressionLabel(string preferredLabel, string prompt)
    {
        string baseLabel = !string.IsNullOrWhiteSpace(preferredLabel) ? preferredLabel : prompt;
        baseLabel = (baseLabel ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(baseLabel))
        {
            return "Custom Expression";
        }

        baseLabel = baseLabel.Replace('\n', ' ').Replace('\r', ' ');
        baseLabel = Regex.Replace(baseLabel, @"\s+", " ").Trim();
        if (baseLabel.Length > 28)
        {
            return baseLabel.Substring(0, 28).TrimEnd() + "...";
        }

        return baseLabel;
    }

    /// <summary>
    /// Serves as the comparison form for prompts: trimmed, with every whitespace run (including
    /// newlines) collapsed to one space. Case is preserved, so matching stays case-sensitive.
    /// </summary>
    private static string NormalizePrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return string.Empty;
        }

        return Regex.Replace(prompt.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Null or unparsable input yields DateTime.MinValue, which compares earlier than any real
    /// timestamp. RoundtripKind keeps the UTC kind written by the "o" format.
    /// </summary>
    private static DateTime ParseIsoTimestamp(string iso)
    {
        return DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed
            : DateTime.MinValue;
    }
    /// <summary>
    /// Builds ProjectedTextureFilePrefix + sanitized key + ".png" inside the storage directory. It
    /// returns empty when either the directory or the key is blank, which
    /// HasCachedExpressionTexture treats as not cached.
    /// </summary>
    private string GetProjectedTextureCachePath(string key)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, ProjectedTextureFilePrefix + RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
    }

    private string GetDiagnosticTexturePath(string fileStem)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(fileStem))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(fileStem) + ".png");
    }

    /// <summary>
    /// Resets every projection field first, so a failed search leaves no state from an earlier
    /// renderer. It then picks the highest-scoring material among those with a base texture that
    /// are not auxiliary. Outside bust mode, and unless head weights are flagged unreliable, a
    /// material is considered only if its submesh has head-weighted triangles. The winner's UV
    /// scale, offset and wrap mode are captured with it.
    /// </summary>
    private void EnsureProjectionTarget()
    {
        _projectionMaterial = null;
        _projectionMaterialIndex = -1;
        _originalProjectionTexture = null;
        _originalProjectionTextureReadable = null;
        _appliedProjectionTexture = null;
        _projectionUvScale = Vector2.one;
        _projectionUvOffset = Vector2.zero;
        _projectionWrapMode = TextureWrapMode.Repeat;

        if (!UsesTextureProjection || sourceRenderer == null)
        {
            return;
        }

        // Renderer.materials returns this renderer's own material instances. Texture swaps made
        // later through _projectionMaterial therefore affect only this renderer.
        Material[] materials = sourceRenderer.materials;
        // Starting at float.MinValue lets the first eligible material win even with a negative
        // score.
        float bestScore = float.MinValue;
        for (int i = 0; i < materials.Length; i++)
        {
            Material candidate = materials[i];
            Texture mainTexture = GetMaterialMainTexture(candidate);
            AppendDebugLog($"Projection material candidate index={i} material={(candidate != null ? candidate.name : "<null>")} texture={(mainTexture != null ? mainTexture.name : "<null>")} scale={FormatVector2(GetMaterialMainTextureScale(candidate))} offset={FormatVector2(GetMaterialMainTextureOffset(candidate))}");
            if (candidate == null || mainTexture == null || RM_FaceProjectionSurface.IsAuxiliary(candidate))
            {
                continue;
            }

            // Allow a head-less material when running in bust (upper-body) mode: there is
            // no head bone weighting at all, so the normal "must contain head weights" rule
            // would reject every candidate and break facial-feature projection.
            if (!_bustMode && !_headWeightsUnreliable && !HasHeadWeightedProjectionTriangles(sourceRenderer, headBone, i))
            {
                continue;
            }

            float score = ScoreProjectionMaterial(sourceRenderer, candidate, i);
            AppendDebugLog($"Projection material score index={i} score={score:F2}");
            // The comparison is strict, so on equal scores the lower material index is kept.
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            _projectionMaterial = candidate;
            _projectionMaterialIndex = i;
            _originalProjectionTexture = mainTexture;
            _projectionUvScale = GetMaterialMainTextureScale(candidate);
            _projectionUvOffset = GetMaterialMainTextureOffset(candidate);
            _projectionWrapMode = mainTexture.wrapMode;
        }

        // With no eligible material, all projection fields stay at the reset values above, and the
        // restore methods below do nothing.
        if (_projectionMaterial == null)
        {
            AppendDebugLog("Projection target not found: no material with a base texture on sourceRenderer.");
            return;
        }

        // Holds a CPU-readable copy of the untouched base texture in
        // _originalProjectionTextureReadable. It is null if CloneReadableTexture fails.
        _originalProjectionTextureReadable = CloneReadableTexture(_originalProjectionTexture);
        AppendDebugLog($"Projection target materialIndex={_projectionMaterialIndex} material={(_projectionMaterial != null ? _projectionMaterial.name : "<null>")} texture={(_originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>")} readableCopy={(_originalProjectionTextureReadable != null ? $"{_originalProjectionTextureReadable.width}x{_originalProjectionTextureReadable.height}" : "<null>")} uvScale={FormatVector2(_projectionUvScale)} uvOffset={FormatVector2(_projectionUvOffset)} wrapMode={_projectionWrapMode}");
        SaveDiagnosticTexture(_originalProjectionTextureReadable, "original_body_texture");
        // The copy is made only when it is saved; SaveDiagnosticTexture destroys it then.
        if (saveDiagnosticTextures)
        {
            SaveDiagnosticTexture(CloneReadableTexture(GetMaterialMainTexture(_projectionMaterial)), "material_live_texture_before_projection");
        }
    }

    /// <summary>
    /// Only puts the original texture back on the material. Unlike
    /// RestoreOriginalProjectionTexture, it keeps _appliedProjectionTexture and the face-shell
    /// texture.
    /// </summary>
    private void RestoreProjectionTextureForCapture()
    {
        if (!UsesTextureProjection || _projectionMaterial == null || _originalProjectionTexture == null)
        {
            return;
        }

        SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
    }

    /// <summary>
    /// Does a full restore: puts back the original texture, forgets the applied projection texture,
    /// and destroys the face-shell texture this controller owns.
    /// </summary>
    private void RestoreOriginalProjectionTexture()
    {
        if (!UsesTextureProjection || _projectionMaterial == null || _originalProjectionTexture == null)
        {
            return;
        }

        SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
        _appliedProjectionTexture = null;
        if (_appliedFaceShellTexture != null)
        {
            Destroy(_appliedFaceShellTexture);
            _appliedFaceShellTexture = null;
        }
    }

    /// <summary>
    /// Hides the shell and stops when the projected patch overlay is used, the shell overlay is
    /// off, the source mesh is missing, or there is no head bone. Otherwise it creates or reuses
    /// the "RuntimeFaceShell" root next to the source renderer and copies its local transform so
    /// the clone overlaps it. The renderer shares the source's bones and rootBone so the shell
    /// deforms with the same skeleton, and the method ends with the shell hidden.
    /// </summary>
    private void EnsureFaceShellObjects()
    {
        if (UsesProjectedPatchOverlay || !UsesFaceShellOverlay || sourceRenderer == null || sourceRenderer.sharedMesh == null)
        {
            SetFaceShellVisible(false);
            return;
        }

        if (headBone == null)
        {
            SetFaceShellVisible(false);
            return;
        }

        if (faceShellRoot == null)
        {
            GameObject shellRootObject = new GameObject("RuntimeFaceShell");
            faceShellRoot = shellRootObject.transform;
        }

        // Falls back to modelRoot when the source renderer has no parent, so the root is never
        // left unparented.
        Transform parent = sourceRenderer.transform.parent != null ? sourceRenderer.transform.parent : modelRoot;
        faceShellRoot.SetParent(parent, false);
        faceShellRoot.localPosition = sourceRenderer.transform.localPosition;
        faceShellRoot.localRotation = sourceRenderer.transform.localRotation;
        faceShellRoot.localScale = sourceRenderer.transform.localScale;

        if (faceShellRenderer == null)
        {
            faceShellRenderer = faceShellRoot.GetComponent<SkinnedMeshRenderer>();
            if (faceShellRenderer == null)
            {
                faceShellRenderer = faceShellRoot.gameObject.AddComponent<SkinnedMeshRenderer>();
            }
        }

        if (_faceShellMaterial == null)
        {
            _faceShellMaterial = BuildFaceShellMaterial();
            _faceShellMaterial.name = "RuntimeFaceShellMaterial";
            // A queue of at least 3010 draws the shell after Unity's default transparent queue of
            // 3000.
            _faceShellMaterial.renderQueue = Mathf.Max(_faceShellMaterial.renderQueue, 3010);
        }

        // Gives every submesh a slot using the same shared shell material. The array is rebuilt
        // only when the submesh count changes; for example, 3 submeshes give three references to
        // one material.
        int subMeshCount = sourceRenderer.sharedMesh != null ? Mathf.Max(1, sourceRenderer.sharedMesh.subMeshCount) : 1;
        if (_faceShellMaterials == null || _faceShellMaterials.Length != subMeshCount)
        {
            _faceShellMaterials = new Material[subMeshCount];
            for (int i = 0; i < subMeshCount; i++)
            {
                _faceShellMaterials[i] = _faceShellMaterial;
            }
        }

        faceShellRenderer.sharedMaterials = _faceShellMaterials;
        faceShellRenderer.shadowCastingMode = ShadowCastingMode.Off;
        faceShellRenderer.receiveShadows = false;
        faceShellRenderer.lightProbeUsage = LightProbeUsage.Off;
        faceShellRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Keeps skinning and bounds updating even when the shell is judged off-screen.
        faceShellRenderer.updateWhenOffscreen = true;
        faceShellRenderer.rootBone = sourceRenderer.rootBone;
        faceShellRenderer.bones = sourceRenderer.bones;
        faceShellRenderer.quality = sourceRenderer.quality;

        AppendDebugLog($"EnsureFaceShellObjects shellRoot={DescribeTransform(faceShellRoot)}");
        AppendDebugLog($"EnsureFaceShellObjects sourceRendererTransform={DescribeTransform(sourceRenderer.transform)}");
        AppendDebugLog($"EnsureFaceShellObjects shellRootBone={DescribeTransform(faceShellRenderer.rootBone)}");

        // Rebuilds when the shell is marked dirty or when either the cloned mesh or the renderer's
        // mesh is missing.
        if (_faceShellDirty || _faceShellMesh == null || faceShellRenderer.sharedMesh == null)
        {
            RebuildFaceShellMesh("neutral", null, 0, 0);
        }

        SetFaceShellVisible(false);
    }

    /// <summary>
    /// Clears the dirty flag before the early return, so a failed rebuild is not retried
    /// automatically. It destroys the previous clone before making a new full copy of the source
    /// mesh, and copies the source's local bounds so culling matches.
    /// </summary>
    private void RebuildFaceShellMesh(string expressionKey, bool[] sourceMask, int maskWidth, int maskHeight)
    {
        _faceShellDirty = false;
        if (faceShellRenderer == null || sourceRenderer == null || sourceRenderer.sharedMesh == null)
        {
            return;
        }

        if (_faceShellMesh != null)
        {
            Destroy(_faceShellMesh);
            _faceShellMesh = null;
        }

        _faceShellMesh = Instantiate(sourceRenderer.sharedMesh);
        _faceShellMesh.name = "RuntimeFaceShellMesh";

        faceShellRenderer.sharedMesh = _faceShellMesh;
        faceShellRenderer.localBounds = sourceRenderer.localBounds;

        AppendDebugLog($"RebuildFaceShellMesh cloned source mesh vertices={_faceShellMesh.vertexCount} subMeshes={_faceShellMesh.subMeshCount}");
        AppendDebugLog($"RebuildFaceShellMesh shellBoundsCenter={FormatVector(faceShellRenderer.localBounds.center)} shellBoundsSize={FormatVector(faceShellRenderer.localBounds.size)}");
    }

    /// <summary>
    /// Returns one true flag per triangle. For example, 12 indices give 4 flags, and leftover
    /// indices beyond a multiple of 3 are ignored by the integer division. It returns null for
    /// fewer than 3 indices.
    /// </summary>
    private static bool[] BuildAllProjectionTriangles(int[] triangles)
    {
        if (triangles == null || triangles.Length < 3)
        {
            return null;
        }

        bool[] selected = new bool[triangles.Length / 3];
        for (int tri = 0; tri < selected.Length; tri++)
        {
            selected[tri] = true;
        }

        return selected;
    }

    /// <summary>
    /// URP materials keep the base map in _BaseMap, built-in ones in _MainTex. Null-safe.
    /// </summary>
    private static Texture GetMaterialMainTexture(Material material)
    {
        if (material == null)
        {
            return null;
        }
        // Falls back to mainTexture when _BaseMap exists but is empty. The scale and offset
        // getters below instead use _BaseMap whenever the property exists.
        return material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap") != null
            ? material.GetTexture("_BaseMap")
            : material.mainTexture;
    }

    private static Vector2 GetMaterialMainTextureScale(Material material)
    {
        if (material == null)
        {
            return Vector2.one;
        }
        return material.HasProperty("_BaseMap") ? material.GetTextureScale("_BaseMap") : material.mainTextureScale;
    }

    private static Vector2 GetMaterialMainTextureOffset(Material material)
    {
        if (material == null)
        {
            return Vector2.zero;
        }
        return material.HasProperty("_BaseMap") ? material.GetTextureOffset("_BaseMap") : material.mainTextureOffset;
    }

    /// <summary>
    /// Writes both properties when present, so shaders using either convention see the swap. A
    /// material with neither property is left unchanged, and a null texture clears the slot.
    /// </summary>
    private static void SetMaterialMainTexture(Material material, Texture texture)
    {
        if (material == null)
        {
            return;
        }
        if (material.HasProperty("_BaseMap"))
        {
            material.SetTexture("_BaseMap", texture);
        }
        if (material.HasProperty("_MainTex"))
        {
            material.SetTexture("_MainTex", texture);
        }
    }

    /// <summary>
    /// A new CPU-readable RGBA32 copy owned by the caller, or null. A texture the CPU cannot read
    /// is copied through a temporary render target.
    /// </summary>
    private static Texture2D CloneReadableTexture(Texture source)
    {
        if (source == null)
        {
            return null;
        }

        try
        {
            Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false)
            {
                name = source.name + "_Readable"
            };
            // The fast path copies pixels directly; it applies only to a Texture2D marked
            // readable.
            if (source is Texture2D readable && readable.isReadable)
            {
                copy.SetPixels32(readable.GetPixels32());
            }
            else
            {
                RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                // The previous active render target is saved so ReadPixels can read from the
                // temporary and the caller's target can be restored afterward.
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
            // Uploads the pixels without generating mipmaps and keeps the CPU copy readable.
            copy.Apply(false, false);
            copy.wrapMode = source.wrapMode;
            copy.filterMode = source.filterMode;
            return copy;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
