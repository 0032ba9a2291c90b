/*
 * Copies every existing local file that a saved character refers to into a new folder named after
 * the character, under the chosen destination. Export first repeats CheckExportable, so no folder
 * is created for a character with nothing to copy. Folder name clashes get a number and file name
 * clashes inside the folder get a suffix. Listed I/O, access and path errors come back as a failed
 * Result with a message instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// 保存済みキャラのファイル（モデル・待機モーション・画像）を、選んだフォルダの下のキャラ名のフォルダへ書き出す。
/// VRM のバイト列を渡されたときは model.vrm も書く。
/// </summary>
public static class RM_CharacterExporter
{
    public const string VrmFileName = "model.vrm";

    public sealed class Result
    {
        public Result(bool success, string directory, int fileCount, string message)
        {
            Success = success;
            Directory = directory;
            FileCount = fileCount;
            Message = message;
        }

        public bool Success { get; }
        public string Directory { get; }
        public int FileCount { get; }
        public string Message { get; }
    }

    /// <summary>書き出せるファイルがこのPCにあるか。フォルダ選択の前に確かめる。</summary>
    public static Result CheckExportable(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            // Failed results carry a null Directory and a FileCount of 0. The message is the only
            // detail the caller gets.
            return new Result(false, null, 0, RM_Loc.T("書き出すキャラが選ばれていません。"));
        }
        List<string> files = CollectFiles(character);
        if (files.Count == 0)
        {
            return new Result(false, null, 0, RM_Loc.T("このPCにモデルファイルがありません。クラウドのキャラは一度開いてから書き出してください。"));
        }
        // On success FileCount is how many files would be copied; the directory is still null
        // because nothing has been written yet.
        return new Result(true, null, files.Count, string.Empty);
    }

    public static Result Export(RM_MeshySave.CreatedCharacter character, string destinationFolder, byte[] vrmBytes)
    {
        Result check = CheckExportable(character);
        if (!check.Success)
        {
            return check;
        }
        try
        {
            // A blank label falls back to the character key, and the result is made safe for use
            // as a folder name.
            string name = RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.label) ? RM_MeshySave.BuildCreatedCharacterKey(character) : character.label);
            string directory = Path.Combine(destinationFolder, name);
            // 同名のフォルダがあれば上書きせず、番号を付けた新しいフォルダへ書く。
            for (int n = 2; Directory.Exists(directory); n++)
            {
                directory = Path.Combine(destinationFolder, $"{name} ({n})");
            }
            Directory.CreateDirectory(directory);

            int count = 0;
            // Case-insensitive, so two source files named Model.fbx and model.fbx from different
            // folders become model.fbx and model_2.fbx.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in CollectFiles(character))
            {
                string fileName = Path.GetFileName(file);
                for (int n = 2; !usedNames.Add(fileName); n++)
                {
                    fileName = $"{Path.GetFileNameWithoutExtension(file)}_{n}{Path.GetExtension(file)}";
                }
                // The target folder is new, so File.Copy without overwrite does not hit existing
                // files from earlier exports.
                File.Copy(file, Path.Combine(directory, fileName));
                count++;
            }
            if (vrmBytes != null && vrmBytes.Length > 0)
            {
                File.WriteAllBytes(Path.Combine(directory, VrmFileName), vrmBytes);
                // The count covers copied files plus the VRM, so one model file and VRM bytes give
                // 2.
                count++;
            }
            return new Result(true, directory, count, RM_Loc.T("「{0}」を書き出しました。", name));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
        {
            Debug.LogWarning($"[CharacterExport] 書き出しに失敗しました: {e.Message}");
            return new Result(false, null, 0, RM_Loc.T("書き出しに失敗しました: {0}", e.Message));
        }
    }

    /// <summary>キャラが参照するローカルファイル（重複なし、存在するものだけ）。</summary>
    private static List<string> CollectFiles(RM_MeshySave.CreatedCharacter c)
    {
        // Paths are made absolute before Distinct, so one file referenced through two relative
        // paths is copied once. The comparison is ordinal, so paths differing only in case count
        // as different.
        return new[] { c.merged, c.rigged, c.gen, c.rigFbxPath, c.idleFbxPath, c.walkingFbxPath, c.thumbnailPath, c.sourceImagePath }
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
