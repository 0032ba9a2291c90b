/*
 * Stores created characters, a one-click generation checkpoint, a pending character and
 * per-character streaming preset states as JSON files in one user data folder. Every read and
 * write goes through ReadJson, WriteJson or DeleteFile under the shared Gate lock. List updates
 * read the whole file, change it in memory and write it back inside one lock, so updates from
 * different threads in this process do not interleave. Characters are matched by
 * BuildCreatedCharacterKey, preset states by characterKey plus presetId, and videos by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 作成したキャラの一覧・生成途中のチェックポイント・次のシーンへ渡すキャラ・配信構図と動画をローカルに保存する。
/// 保存先は persistentDataPath/UserData/CreatedAituber 以下の JSON（JsonUtility）。
/// </summary>
public static class RM_MeshySave
{
    private const string CharactersFileName = "created_characters.json";
    private const string PendingFileName = "pending_character.json";
    private const string CheckpointFileName = "one_click_checkpoint.json";
    private const string GeneratedInputFileName = "generated_character_input.json";
    private const string StreamingPresetsFileName = "streaming_presets.json";

    /// <summary>
    /// There is a single lock for all files. C# locks are reentrant, so public methods can hold it
    /// while ReadJson and WriteJson take it again on the same thread.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// A saved character entry. Only aituberId and the paths rigged, merged, gen and
    /// sourceImagePath affect its identity key. Repair keeps an entry only if it has aituberId or
    /// one of merged, rigged or gen.
    /// </summary>
    [Serializable]
    public sealed class CreatedCharacter
    {
        public string label;
        public string aituberId;
        public string gen;
        public string rigged;
        public string merged;
        public string sourceImagePath;
        public string thumbnailPath;
        public string rigFbxPath;
        public string walkingFbxPath;
        public string idleFbxPath;
        public string createdAtIso;
        public string facePatchStorageKey;
        public string characterSettings;
        public bool isCloudBacked;
        public bool isBundledPreset;
    }

    /// <summary>ワンクリック生成の再開情報。genGlbPath が空なら、まだモデルが出来ていない。</summary>
    [Serializable]
    public sealed class OneClickCheckpoint
    {
        public string stage;
        public string generationTaskType;
        public string generationTaskId;
        public string genGlbPath;
        public string createdAtIso;
    }

    /// <summary>
    /// A generated video inside a preset state. Ids match ignoring case, and each upsert overwrites
    /// every field except id and, in some cases, usageCustomText.
    /// </summary>
    [Serializable]
    public sealed class StreamingGeneratedVideo
    {
        public string id;
        public string label;
        public string motionPrompt;
        public string usageId;
        public string usageLabel;
        public string usageCustomText;
        public string dialogueText;
        public int durationSec;
        public string localVideoPath;
        public string remoteVideoUrl;
        public string setupJobId;
        public string sourceImagePath;
        public string thumbnailPath;
        public string remoteThumbnailUrl;
        public string voiceReferenceId;
        public string voiceText;
        public string errorMessage;
        public string status;
        public bool lipSync;
        public bool transparentBackground;
        public List<string> sourceJobIds = new List<string>();
    }

    /// <summary>キャラごと・配信構図ごとの保存状態。</summary>
    [Serializable]
    public sealed class StreamingPresetState
    {
        /// <summary>
        /// characterKey and presetId together identify a state and are compared by exact,
        /// case-sensitive ordinal match.
        /// </summary>
        public string characterKey;
        public string presetId;
        public string presetLabel;
        public bool hasUpperBodyOffsetOverride;
        public float upperBodyVerticalBias;
        public float upperBodyHorizontalBias;
        /// <summary>
        /// States created in code start with a scale of 1, while the bias and rotation fields start
        /// at 0.
        /// </summary>
        public float upperBodyScale = 1f;
        public float characterYaw;
        public float characterPitch;
        public Vector3 armPoseLeftUpperArm;
        public Vector3 armPoseLeftLowerArm;
        public Vector3 armPoseRightUpperArm;
        public Vector3 armPoseRightLowerArm;
        public Vector3 armPoseHead;
        public List<StreamingGeneratedVideo> generatedVideos = new List<StreamingGeneratedVideo>();
        /// <summary>
        /// Batch saves never replace this list from the caller's copy, and
        /// IsStreamingSetupJobHidden compares against it ignoring case.
        /// </summary>
        public List<string> hiddenSetupJobIds = new List<string>();
    }

    /// <summary>
    /// JsonUtility cannot serialize a bare list at the top level, so both lists are wrapped in an
    /// object with a single field.
    /// </summary>
    [Serializable]
    private sealed class CharacterList
    {
        public List<CreatedCharacter> characters = new List<CreatedCharacter>();
    }

    [Serializable]
    private sealed class StreamingPresetList
    {
        public List<StreamingPresetState> states = new List<StreamingPresetState>();
    }

    /// <summary>
    /// This path is recomputed on each access, and every file lives directly in this folder.
    /// </summary>
    private static string UserDataDirectory => Path.Combine(Application.persistentDataPath, "UserData", "CreatedAituber");

    private static string PathOf(string fileName) => Path.Combine(UserDataDirectory, fileName);

    /// <summary>UserData 直下に CreatedAituber が無い場合は作成する。</summary>
    public static void EnsureUserDataReady()
    {
        // CreateDirectory also creates missing parents and returns without error when the folder
        // exists, which is why WriteJson can call this before every write.
        Directory.CreateDirectory(UserDataDirectory);
    }

    /// <summary>
    /// 途中で失敗したローカル登録を閉じる。モデルの実体もサーバーのIDも無い項目と、同じキーの重複（後のものを残す）を一覧から外す。
    /// サーバー側のキャラには触れない。
    /// </summary>
    public static void RepairLocalCreatedCharacterList()
    {
        lock (Gate)
        {
            List<CreatedCharacter> list = ReadCharacters();
            var kept = new List<CreatedCharacter>();
            foreach (CreatedCharacter c in list)
            {
                // Null entries are dropped and so disappear from the rewritten file.
                if (c == null)
                {
                    continue;
                }
                // Entries with none of merged, rigged or gen and no aituberId count as failed
                // registrations and are dropped. Every entry that stays therefore has a non-empty
                // key.
                bool hasModel = !string.IsNullOrWhiteSpace(c.merged) || !string.IsNullOrWhiteSpace(c.rigged) || !string.IsNullOrWhiteSpace(c.gen);
                if (!hasModel && string.IsNullOrWhiteSpace(c.aituberId))
                {
                    continue;
                }
                string key = BuildCreatedCharacterKey(c);
                // Removing the earlier match before adding makes the later duplicate win and moves
                // it to the end. For example, entries A1, B, A2 where A1 and A2 share a key leave
                // kept as B, A2.
                kept.RemoveAll(x => BuildCreatedCharacterKey(x) == key);
                kept.Add(c);
            }
            // Every drop or merge lowers the count, so an equal count means nothing changed and
            // the file is left untouched.
            if (kept.Count != list.Count)
            {
                Debug.Log($"[MeshySave] 途中で失敗した登録を {list.Count - kept.Count} 件閉じました。");
                WriteCharacters(kept);
            }
        }
    }

    /// <summary>
    /// Returns null when no checkpoint was saved or the file cannot be parsed.
    /// </summary>
    public static OneClickCheckpoint GetOneClickCheckpoint() => ReadJson<OneClickCheckpoint>(CheckpointFileName);

    /// <summary>
    /// Overwrites the whole checkpoint; fields are not merged with a previous checkpoint.
    /// </summary>
    public static void SaveOneClickCheckpoint(OneClickCheckpoint checkpoint) => WriteJson(CheckpointFileName, checkpoint);

    public static void ClearOneClickCheckpoint() => DeleteFile(CheckpointFileName);

    /// <summary>次に開くシーン（モデル作成・配信）が読み込むキャラを記録する。</summary>
    public static void SetPendingCreatedCharacter(CreatedCharacter character) => WriteJson(PendingFileName, character);

    /// <summary>
    /// Deleting when no pending character was set does nothing.
    /// </summary>
    public static void ClearPendingCreatedCharacter() => DeleteFile(PendingFileName);

    /// <summary>新規作成用に保存された入力（画像など）を消す。</summary>
    public static void ClearGeneratedCharacterInput() => DeleteFile(GeneratedInputFileName);

    /// <summary>
    /// Each call deserializes a new list from disk. Editing it changes nothing on disk until the
    /// character is passed back through an update method.
    /// </summary>
    public static List<CreatedCharacter> GetCreatedCharacters()
    {
        lock (Gate)
        {
            return ReadCharacters();
        }
    }

    /// <summary>
    /// Runs the same locked file read on a thread-pool thread, with ct handed to
    /// UniTask.RunOnThreadPool.
    /// </summary>
    public static UniTask<List<CreatedCharacter>> GetCreatedCharactersAsync(CancellationToken ct)
    {
        return UniTask.RunOnThreadPool(GetCreatedCharacters, cancellationToken: ct);
    }

    /// <summary>同じキーの項目を置き換え、無ければ追加する。</summary>
    public static void UpsertCreatedCharacter(CreatedCharacter character)
    {
        // Null input returns without touching the file.
        if (character == null)
        {
            return;
        }
        lock (Gate)
        {
            List<CreatedCharacter> list = ReadCharacters();
            // For an entry without aituberId the key comes from its first non-blank path. Giving
            // such an entry a new rigged path changes its key, so the upsert appends a new entry
            // instead of replacing the old one.
            string key = BuildCreatedCharacterKey(character);
            // Only the first entry with the key is replaced, in place, so list order is kept. The
            // file is rewritten in both branches.
            int index = list.FindIndex(x => x != null && BuildCreatedCharacterKey(x) == key);
            if (index >= 0)
            {
                list[index] = character;
            }
            else
            {
                list.Add(character);
            }
            WriteCharacters(list);
        }
    }

    /// <summary>
    /// キャラを識別するキー。サーバーのIDがあればそれ、無ければモデルの保存パスから作る "character_" + 16桁の16進。
    /// </summary>
    public static string BuildCreatedCharacterKey(CreatedCharacter character)
    {
        // A null character gets an empty key, the same as an entry with no id and no paths.
        if (character == null)
        {
            return string.Empty;
        }
        if (!string.IsNullOrWhiteSpace(character.aituberId))
        {
            // A server id wins over any path and is only trimmed, so ids that differ in case give
            // different keys.
            return character.aituberId.Trim();
        }
        // The path order here is rigged, merged, gen, then sourceImagePath, which differs from the
        // order Repair checks. Only the first non-blank path is hashed.
        string source = new[] { character.rigged, character.merged, character.gen, character.sourceImagePath }
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (source == null)
        {
            return string.Empty;
        }
        // Trimming and turning backslashes into slashes make "C:\a\m.glb" and " C:/a/m.glb" hash
        // to the same key. Only the first 8 of the 32 digest bytes are used.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(source.Trim().Replace('\\', '/')));
        return "character_" + Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
    }

    public static void UpdateCreatedCharacterLabel(CreatedCharacter character, string label)
    {
        lock (Gate)
        {
            List<CreatedCharacter> list = ReadCharacters();
            string key = BuildCreatedCharacterKey(character);
            // Only the first saved entry whose key matches is relabeled, and nothing is written
            // when none matches.
            CreatedCharacter saved = list.FirstOrDefault(x => x != null && BuildCreatedCharacterKey(x) == key);
            if (saved == null)
            {
                return;
            }
            saved.label = label;
            WriteCharacters(list);
        }
    }

    /// <summary>一覧から外す。外したときだけ true。</summary>
    public static bool DeleteCreatedCharacter(CreatedCharacter character)
    {
        if (character == null)
        {
            return false;
        }
        lock (Gate)
        {
            List<CreatedCharacter> list = ReadCharacters();
            string key = BuildCreatedCharacterKey(character);
            // Removes every entry with the key, so duplicates left over from before a repair go
            // too. The file is rewritten only when something was removed.
            int removed = list.RemoveAll(x => x != null && BuildCreatedCharacterKey(x) == key);
            if (removed > 0)
            {
                WriteCharacters(list);
            }
            return removed > 0;
        }
    }

    /// <summary>保存済みの構図。無ければ createIfMissing のときだけ新しい状態（未保存）を返す。</summary>
    public static StreamingPresetState GetStreamingPresetState(string characterKey, string presetId, string presetLabel, bool createIfMissing)
    {
        lock (Gate)
        {
            // Reads the file on every call. A missing file, unreadable JSON or a null states list
            // makes FindState return null.
            StreamingPresetState state = FindState(ReadJson<StreamingPresetList>(StreamingPresetsFileName)?.states, characterKey, presetId);
            if (state == null && createIfMissing)
            {
                // This new state is not written to disk. It is persisted only when passed to
                // SaveStreamingPresetStatesBatch.
                state = new StreamingPresetState { characterKey = characterKey, presetId = presetId, presetLabel = presetLabel };
            }
            return state;
        }
    }

    public static void SaveStreamingPresetStatesBatch(List<StreamingPresetState> states)
    {
        // A null or empty batch returns before the file is read.
        if (states == null || states.Count == 0)
        {
            return;
        }
        UpdateStates(list =>
        {
            // Null items are skipped. A later item with the same characterKey and presetId
            // replaces one added earlier in the same batch, because the first is already in the
            // list.
            foreach (StreamingPresetState state in states.Where(s => s != null))
            {
                StreamingPresetState existing = FindState(list, state.characterKey, state.presetId);
                if (existing != null)
                {
                    // 動画と非表示の記録は構図の保存で消さない。
                    state.generatedVideos = existing.generatedVideos;
                    state.hiddenSetupJobIds = existing.hiddenSetupJobIds;
                    // The caller's object, now holding the stored lists, takes over the stored
                    // state's index, so state order in the file stays the same.
                    list[list.IndexOf(existing)] = state;
                }
                else
                {
                    list.Add(state);
                }
            }
            // Returning true rewrites the file on every non-empty batch, even one whose items were
            // all null.
            return true;
        });
    }

    public static bool HasStreamingGeneratedVideo(string characterKey, string presetId, string videoId)
    {
        // With createIfMissing false, an unknown preset gives a null state and so false.
        return FindVideo(GetStreamingPresetState(characterKey, presetId, null, false), videoId) != null;
    }

    /// <summary>ユーザーが非表示にした動画・ジョブのいずれかか。</summary>
    public static bool IsStreamingSetupJobHidden(string characterKey, string presetId, string[] ids)
    {
        List<string> hidden = GetStreamingPresetState(characterKey, presetId, null, false)?.hiddenSetupJobIds;
        // Null ids, no saved state or no hidden list give false. Blank ids are skipped, and the
        // rest match hidden ids ignoring case.
        return hidden != null && ids != null && ids.Any(id => !string.IsNullOrWhiteSpace(id) && hidden.Contains(id, StringComparer.OrdinalIgnoreCase));
    }

    public static bool DeleteStreamingGeneratedVideo(string characterKey, string presetId, string videoId)
    {
        bool removed = false;
        UpdateStates(list =>
        {
            StreamingPresetState state = FindState(list, characterKey, presetId);
            // Removes every video whose id matches ignoring case. The captured flag both decides
            // whether UpdateStates writes and becomes the return value.
            removed = state?.generatedVideos != null && state.generatedVideos.RemoveAll(v => v != null && string.Equals(v.id, videoId, StringComparison.OrdinalIgnoreCase)) > 0;
            return removed;
        });
        return removed;
    }

    /// <summary>構図に生成動画を登録・更新する。usageCustomText が空なら保存済みの用途文を残す。</summary>
    public static void UpsertStreamingGeneratedVideo(
        string characterKey,
        string presetId,
        string presetLabel,
        string videoId,
        string label,
        string motionPrompt,
        string usageId,
        string usageLabel,
        string usageCustomText,
        string dialogueText,
        int durationSec,
        string localVideoPath,
        string remoteVideoUrl,
        string setupJobId,
        string sourceImagePath,
        string thumbnailPath,
        string remoteThumbnailUrl,
        string voiceReferenceId,
        string voiceText,
        string errorMessage,
        string status,
        bool lipSync,
        bool transparentBackground,
        List<string> sourceJobIds)
    {
        UpdateStates(list =>
        {
            StreamingPresetState state = FindState(list, characterKey, presetId);
            // Unlike GetStreamingPresetState, a missing state is created and saved here.
            // presetLabel is used only for that new state and never updates an existing one.
            if (state == null)
            {
                state = new StreamingPresetState { characterKey = characterKey, presetId = presetId, presetLabel = presetLabel };
                list.Add(state);
            }
            // Ensures the list exists before FindVideo and Add run on it.
            state.generatedVideos ??= new List<StreamingGeneratedVideo>();
            StreamingGeneratedVideo video = FindVideo(state, videoId);
            if (video == null)
            {
                video = new StreamingGeneratedVideo { id = videoId };
                state.generatedVideos.Add(video);
            }
            video.label = label;
            video.motionPrompt = motionPrompt;
            video.usageId = usageId;
            video.usageLabel = usageLabel;
            // The text is overwritten when the new text is non-empty or the stored text is empty.
            // Stored "intro" with new "" stays "intro", while stored "" with new null becomes
            // null.
            if (!string.IsNullOrEmpty(usageCustomText) || string.IsNullOrEmpty(video.usageCustomText))
            {
                video.usageCustomText = usageCustomText;
            }
            // All other fields are overwritten as given, including with null or zero, so callers
            // must pass the full current values.
            video.dialogueText = dialogueText;
            video.durationSec = durationSec;
            video.localVideoPath = localVideoPath;
            video.remoteVideoUrl = remoteVideoUrl;
            video.setupJobId = setupJobId;
            video.sourceImagePath = sourceImagePath;
            video.thumbnailPath = thumbnailPath;
            video.remoteThumbnailUrl = remoteThumbnailUrl;
            video.voiceReferenceId = voiceReferenceId;
            video.voiceText = voiceText;
            video.errorMessage = errorMessage;
            video.status = status;
            video.lipSync = lipSync;
            video.transparentBackground = transparentBackground;
            // A null list becomes empty, so a video written here never stores a null sourceJobIds.
            video.sourceJobIds = sourceJobIds ?? new List<string>();
            return true;
        });
    }

    private static StreamingPresetState FindState(List<StreamingPresetState> list, string characterKey, string presetId)
    {
        // Requires an exact ordinal match on both keys. A null list gives null, and only the first
        // match is used.
        return list?.FirstOrDefault(s => s != null
            && string.Equals(s.characterKey, characterKey, StringComparison.Ordinal)
            && string.Equals(s.presetId, presetId, StringComparison.Ordinal));
    }

    private static StreamingGeneratedVideo FindVideo(StreamingPresetState state, string videoId)
    {
        // Video ids match ignoring case, unlike the state keys; a null state or list gives null.
        return state?.generatedVideos?.FirstOrDefault(v => v != null && string.Equals(v.id, videoId, StringComparison.OrdinalIgnoreCase));
    }

    private static void UpdateStates(Func<List<StreamingPresetState>, bool> change)
    {
        lock (Gate)
        {
            // A missing or unreadable file starts from an empty list, and a change then writes
            // that list over the file.
            StreamingPresetList data = ReadJson<StreamingPresetList>(StreamingPresetsFileName) ?? new StreamingPresetList();
            data.states ??= new List<StreamingPresetState>();
            // The write happens only when the change reports true, and it stays under the same
            // lock as the read, so no other update in this process can fall between them.
            if (change(data.states))
            {
                WriteJson(StreamingPresetsFileName, data);
            }
        }
    }

    private static List<CreatedCharacter> ReadCharacters()
    {
        // A missing file, unreadable JSON or a null list all become an empty list, so callers
        // never receive null.
        return ReadJson<CharacterList>(CharactersFileName)?.characters ?? new List<CreatedCharacter>();
    }

    private static void WriteCharacters(List<CreatedCharacter> list)
    {
        WriteJson(CharactersFileName, new CharacterList { characters = list });
    }

    private static T ReadJson<T>(string fileName) where T : class
    {
        lock (Gate)
        {
            string path = PathOf(fileName);
            // A missing file returns null without logging; only a read or parse exception logs a
            // warning.
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<T>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[MeshySave] 保存データを読めませんでした: {path} ({e.Message})");
                return null;
            }
        }
    }

    private static void WriteJson(string fileName, object value)
    {
        lock (Gate)
        {
            EnsureUserDataReady();
            string path = PathOf(fileName);
            // 一時ファイルへ書いてから置き換え、書き込み途中で落ちても前の内容を残す。
            string temp = path + ".tmp";
            // Writes pretty-printed JSON in UTF-8 without a byte order mark.
            File.WriteAllText(temp, JsonUtility.ToJson(value, true), new UTF8Encoding(false));
            // The overwrite flag lets the move replace an existing file. The .tmp name is fixed
            // per file, and the lock keeps it to one writer in this process.
            File.Move(temp, path, true);
        }
    }

    private static void DeleteFile(string fileName)
    {
        lock (Gate)
        {
            string path = PathOf(fileName);
            // Deleting a file that does not exist does nothing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
