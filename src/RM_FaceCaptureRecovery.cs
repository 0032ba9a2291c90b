/*
 * Moves capture-derived files of a face patch into a timestamped backup folder and keeps a
 * persistent record of which expression jobs must no longer be accepted. The record holds explicit
 * job ids, read from expression_sources.json before it is moved, and a cutoff time; IsRejected
 * matches either one. The constructor loads the record from capture_recovery.json, and only
 * Quarantine writes it back, so rejections reach disk only after a quarantine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// 顔以外を撮影した、または撮り直しが必要になった顔パッチのキャッシュを退避し、
/// それ以前の表情生成ジョブの結果を受け付けないようにする。状態は capture_recovery.json に残す。
/// </summary>
public sealed class RM_FaceCaptureRecovery
{
    private const string StateFileName = "capture_recovery.json";
    private const string ExpressionSourceFileName = "expression_sources.json";
    // 退避するのは撮影に由来するファイルだけ。表情ライブラリ（名前とプロンプト）は残す。
    private static readonly string[] CaptureFileNames =
    {
        "capture_projection_frame.json", "capture_pose_signature.txt", "expression_pipeline_signature.txt", ExpressionSourceFileName
    };

    [Serializable]
    private sealed class State
    {
        public string rejectedBeforeIso = string.Empty;
        public List<string> rejectedJobIds = new List<string>();
    }

    [Serializable]
    private sealed class SourceRecord
    {
        public string jobId;
    }

    [Serializable]
    private sealed class SourceData
    {
        public List<SourceRecord> records = new List<SourceRecord>();
    }

    private readonly string _storageDirectory;
    private readonly State _state;

    public RM_FaceCaptureRecovery(string storageDirectory)
    {
        if (string.IsNullOrWhiteSpace(storageDirectory))
        {
            throw new ArgumentException("storage directory is empty.", nameof(storageDirectory));
        }

        _storageDirectory = storageDirectory;
        string path = Path.Combine(storageDirectory, StateFileName);
        // A missing file or a null parse gives a fresh State, and a list left null by the file is
        // replaced, so later Contains and Add calls need no null checks.
        _state = (File.Exists(path) ? JsonUtility.FromJson<State>(File.ReadAllText(path)) : null) ?? new State();
        _state.rejectedJobIds ??= new List<string>();
    }

    /// <summary>
    /// このインスタンスが退避を行ったら true。
    /// </summary>
    public bool WasRecovered { get; private set; }

    public string RejectedBeforeIso => _state.rejectedBeforeIso ?? string.Empty;

    /// <summary>
    /// Returns the whole file text untrimmed, or empty when either argument is blank or the file is
    /// absent.
    /// </summary>
    public static string ReadSignature(string storageDirectory, string fileName)
    {
        if (string.IsNullOrWhiteSpace(storageDirectory) || string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        string path = Path.Combine(storageDirectory, fileName);
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    /// <summary>
    /// "a|name=value|b" 形式の署名から name の値を返す。無ければ空文字。
    /// </summary>
    public static string SignatureField(string signature, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(fieldName))
        {
            return string.Empty;
        }

        // The match uses "name=" as a prefix, so "pose" does not match "poseX=1". The first match
        // wins and only its value is trimmed: "a|pose=front |b" gives "front".
        string prefix = fieldName + "=";
        string field = signature.Split('|').FirstOrDefault(part => part.StartsWith(prefix, StringComparison.Ordinal));
        return field != null ? field.Substring(prefix.Length).Trim() : string.Empty;
    }

    /// <summary>
    /// 撮影画像・投影フレーム・投影キャッシュ・表情画像を退避フォルダへ移し、それらを作ったジョブを拒否する。
    /// rejectBeforeIso が null なら今より前に作られたジョブをすべて拒否する。
    /// </summary>
    public void Quarantine(string rejectBeforeIso)
    {
        // Ids are read before the move loop below, which relocates this file along with the other
        // capture files.
        string sourcePath = Path.Combine(_storageDirectory, ExpressionSourceFileName);
        if (File.Exists(sourcePath))
        {
            SourceData sources = JsonUtility.FromJson<SourceData>(File.ReadAllText(sourcePath));
            foreach (SourceRecord record in sources?.records ?? new List<SourceRecord>())
            {
                // Null records and blank ids are skipped, and duplicates are not added twice.
                if (record != null && !string.IsNullOrWhiteSpace(record.jobId) && !_state.rejectedJobIds.Contains(record.jobId))
                {
                    _state.rejectedJobIds.Add(record.jobId);
                }
            }
        }

        // The folder is named from UTC time to the millisecond, so repeated quarantines land in
        // separate folders.
        string backupDirectory = Path.Combine(_storageDirectory, "recovered_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(backupDirectory);
        // Only top-level files are scanned. Every .png and each listed capture file is moved.
        foreach (string file in Directory.GetFiles(_storageDirectory))
        {
            string name = Path.GetFileName(file);
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || CaptureFileNames.Contains(name))
            {
                File.Move(file, Path.Combine(backupDirectory, name));
            }
        }

        // A blank argument rejects everything created before now. The stored cutoff only moves
        // later, so a call with an older cutoff keeps the newer one.
        string cutoff = string.IsNullOrWhiteSpace(rejectBeforeIso) ? DateTime.UtcNow.ToString("o") : rejectBeforeIso.Trim();
        if (!RejectsJobsBefore(cutoff))
        {
            _state.rejectedBeforeIso = cutoff;
        }
        File.WriteAllText(Path.Combine(_storageDirectory, StateFileName), JsonUtility.ToJson(_state, true));
        WasRecovered = true;
    }

    /// <summary>
    /// 記録済みの拒否時刻が cutoff 以降なら true（同じ cutoff で何度も退避しない）。
    /// </summary>
    public bool RejectsJobsBefore(string cutoffIso)
    {
        // Returns false when either time is missing or unparsable, so an empty stored cutoff
        // always gets replaced.
        return TryParseIso(_state.rejectedBeforeIso, out DateTime rejectedBefore)
            && TryParseIso(cutoffIso, out DateTime cutoff)
            && rejectedBefore >= cutoff;
    }

    /// <summary>
    /// 退避した表情を作ったジョブか、拒否時刻より前に作られたジョブなら true。
    /// </summary>
    public bool IsRejected(string jobId, string createdAtIso)
    {
        // The id is trimmed before lookup, and a listed id is rejected whatever its creation time.
        if (!string.IsNullOrWhiteSpace(jobId) && _state.rejectedJobIds.Contains(jobId.Trim()))
        {
            return true;
        }

        // Creation exactly at the cutoff is still accepted because the comparison is strict.
        return TryParseIso(createdAtIso, out DateTime createdAt)
            && TryParseIso(_state.rejectedBeforeIso, out DateTime rejectedBefore)
            && createdAt < rejectedBefore;
    }

    private static bool TryParseIso(string iso, out DateTime value)
    {
        // Times without an offset are read as UTC and the result is converted to UTC, so local
        // time zones do not shift comparisons. Blank input always fails.
        bool parsed = DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
        return parsed && !string.IsNullOrWhiteSpace(iso);
    }
}
