/*
 * Copies a preset character that ships under StreamingAssets into persistentDataPath and registers
 * it in the save data through RM_MeshySave. EnsureSeededAsync runs CopyBundle on the thread pool;
 * CopyBundle parses the tab-separated manifest, routes each entry by prefix to the model, face
 * patch or video folder, copies what is absent or differs, and writes a hash record and a version
 * stamp. Back on the main thread, the metadata JSON is read and RegisterPresetCharacter saves the
 * character entry, then its framings, then its videos, all under one character key. Face patch
 * files are touched only when the manifest version differs from the stamp. If the face patch
 * folder holds no files or no user edits are detected, the whole set is overwritten. Otherwise
 * only files whose hashes show them unmodified are updated, and missing bundled expressions are
 * merged into the library. The static path caches and the session flag are shared by every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// アプリ同梱の初期キャラクターを、保存データとして自動登録する。
///
/// 同梱物は StreamingAssets/PresetCharacter/ に 3Dモデル・顔パッチ・動画・メタデータ
/// （preset_character.json）として置く。実体ファイルは persistentDataPath へ展開し、
/// 保存データ（一覧・配信構図・動画）は展開先のファイルへ絶対パスで紐づける。
///
/// マニフェストの版が変わらない限り顔パッチは再展開しない。ユーザーが表情を編集している
/// 場合は、同梱ファイルのハッシュ記録と照合して未改変のファイルだけを部分更新する。
/// </summary>
public static class RM_PresetCharacterSeeder
{
    /// <summary>
    /// Results of EnsureSeededAsync. CopyBundle itself produces only NotBundled, Failed or Seeded.
    /// EnsureSeededAsync turns a Seeded copy with zero copied files, or a repeat call in the same
    /// session, into AlreadySeeded.
    /// </summary>
    public enum SeedResult
    {
        /// <summary>この端末に同梱物がない。</summary>
        NotBundled = 0,
        /// <summary>同梱物はあるが、新しく展開すべきものはなかった。</summary>
        AlreadySeeded = 1,
        /// <summary>同梱キャラを登録し直した。</summary>
        Seeded = 2,
        /// <summary>展開に失敗した。</summary>
        Failed = 3,
    }

    /// <summary>
    /// Folder name under StreamingAssets. The same name is joined to the persistent root by none of
    /// the destination paths, which use their own folder names.
    /// </summary>
    const string BundleDirectoryName = "PresetCharacter";
    /// <summary>
    /// Its presence alone decides whether a bundle exists; see IsBundleAvailable and the first
    /// check in CopyBundle.
    /// </summary>
    const string ManifestFileName = "preset_manifest.txt";
    const string MetadataFileName = "preset_character.json";
    /// <summary>
    /// The header row is skipped when parsing. It is compared ordinally after trimming, so any
    /// other header text falls through to the field checks, where it matches neither row kind.
    /// </summary>
    const string ManifestHeader = "PresetCharacterSeedManifest\t1";
    /// <summary>
    /// Lives in ModelDirectory and holds the manifest version of the last successful copy. Face
    /// patch entries are processed only when this text differs from the current version.
    /// </summary>
    const string StampFileName = ".preset_seed_stamp";
    /// <summary>
    /// One "relativePath&lt;TAB&gt;sha256" line per bundled file copied or verified so far. It sits
    /// next to the stamp and tells user-edited files apart from files left as shipped.
    /// </summary>
    const string HashesFileName = ".preset_seed_hashes.txt";

    /// <summary>
    /// Manifest paths must start with one of these three prefixes. ResolveDestination maps each
    /// prefix to its folder; any other prefix leaves the entry without a destination, which makes
    /// the whole run Failed.
    /// </summary>
    const string ModelPrefix = "model/";
    const string FacePatchPrefix = "facepatch/";
    const string VideoPrefix = "video/";

    /// <summary>同梱キャラを識別するキー。顔パッチの保存先フォルダ名にも使うため固定値として扱う。</summary>
    public const string PresetStorageKey = "aituber_gen_20260805043514813_ox64o19v";

    /// <summary>同梱キャラの表情所有者IDの旧値。NormalizeExpressionOwnerId で PresetStorageKey へ読み替える。</summary>
    public const string LegacyPresetExpressionOwnerId = "character_96ebdf1f226e4122";

    /// <summary>旧同梱バンドルが登録していた配信動画のID。</summary>
    private const string LegacyBundledVideoId = "streaming_video_20260823125428668";
    /// <summary>
    /// Usage text the legacy video carried. When the saved usage text is blank or equal to this,
    /// RegisterVideos treats the legacy video as unedited and deletes it.
    /// </summary>
    private const string LegacyBundledVideoDefaultUsage = "待機";

    /// <summary>同梱表情ライブラリが持つカスタム表情のキー（ファイル名の {キー}.png）。
    /// これ以外のキーが表情ライブラリにあればユーザーが編集済みと判断する。</summary>
    static readonly HashSet<string> LegacyBundledCustomKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "custom_Custom_b9744927_20260823104501741",
            "custom_悲しい_94e6e10b_20260823104208015",
            "custom_怒り_b3efcc8b_20260812051757445",
        };

    /// <summary>過去の同梱バンドルが配った顔パッチファイルのSHA-256。
    /// これと一致するファイルは未改変の同梱物とみなす。</summary>
    static readonly HashSet<string> LegacyBundledFacePatchHashes =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "aab35d2edf5b1e7944395210811a56c58bf55aeb7ad1fc0aac21c05bf8d874c3",
            "ef0eb5af852227e2347c7d07feae7a8ce7ebbe1fd2f045f6e823c8fb611b30e8",
            "9ee0166721894ae8674a7d483787a6041dd0352c40cdd1900ca3f9f76f147082",
            "cee4b1cc5496d52d12562cd94d52735e755724b3b338adf30dac428f9b30affb",
            "65e0c1e5daf5deaf736d4e68e89ba7648a6c564a98a018b12f7622d319115f47",
            "a535646c37c401bb226c9f356d20888d158d03abb50f2e022255df1d41f9eb1d",
            "45d8a9a1d432511c1abbf23c68b490edab551de1da238f29ce441d4c9995ad94",
            "150bc6a788e28209768db0ff4902a220cafedf49b03f6f82a43e4bac06185d0e",
            "bb1803e961672043cc3b8fd9ea056e2c3fd8fd85490cf544d7bf6caa801ce5bf",
            "befb3f41f0dede9a75c5fde94ca70d84791825f3ba9faea1cc4cf574a4fed71c",
            "2d83dc440137e1e0e886143a7e1686f9af996e30eef64fbbb632e0e34d1a1941",
            "a7c7f03986c74e51b202608e5dd6be2ba519d3c8e6e76e5aa15a96c9f6727bec",
            "4484c76a5717a0026c5de2fddd868f1f5076eb1405c543bac105cd5338de0944",
            "ffb0eec12597e3ca269f237bc5af406d56726a5f1525ddcafa02e50910233063",
            "3f566dd2f9dc873e79a1930445d911b9531b1e943ae6275011af646b8257de1d",
            "628480add8bf08f2ea17ec579efe93b0dbce86cc66c67796122db88a69fb26b5",
            "1765f6677908adf586e1a1306d1885570929e222f3a67bfc9de1ad45f35b5de4",
            "285e0a65de6afc1a72cc76a07e8f659eba28af91fc422c32d4361f92924ea4d6",
            "56840d085424af6acb4e73bf90c851160ae11ee1b0191d1476c79b15237eefe8",
            "1e758328e6d59209ce9d488d656367fc6fc8d9cd0cb69274850c05133af83a4b",
            "8ea89f8cce0645db240c42ad0b2ea5871ad8a366c6173be2a71ca9f048943ab3",
            "79116ff079f02dbc0e6144020c365a988f722e93582347f73aa893660125f697",
            "1e0d6ecd570f3ab26112f12de97ffef237a8f3e2ffc97d0cfbae9d3548c815de",
            "9a45b9370b1615133f64f80aafea2eb7f0ec93fddbbb790fd788dee19a4563da",
            "9e1042f16e69fe5529d536398e3459ef9e553e1f478ce672e7411d95d3c0d74a",
            "1d4ae607ce51619dad4402577a7790d8aa2afb8b17be4a8ce694fbe82272b809",
            "c3bd080af658998eec73f7b53e6a31540b45d95a86de48b3d09f6725250470cd",
            "4d7020c6687c7185df3a90c5fd527122d7ba513f6fef337643967ab6560e8bec",
            "856dda159e9ce72b5d35dd38d91826c85da6f419fdf99207ebd47dd2d9a62c2c",
            "285bfcf1260962eebd018fcf5b9faddd26a3418d362330889631b8b8c206c814",
            "44f0ef0d6630b1a24145835ef717238e6598a2426091a14c048d2c9da0eeb881",
            "5f5bb24c6f5c6bb14ce19a67c2a604175e3e52d29b83345a168bb3f429fa7bbe",
            "c27adf5aab5042cf560aab5987deaf7bcde69ec28281d1603bb302818961cfd9",
            "944e81e3bfafc8ca4d1a8e58954c635f35f97d945636a13e33875c043db64843",
            "439d7c13156da2283fb80fb7856376050d0ed44c18f7c775e4c65539e44e36a3",
            "856dff43fdbd7eb746ca1872b2790603c43bc4274902ead86489cd2ea0cb0526",
            "683bc42ea2b5431685a12553baf4259cc7f37c58519178d89b552d0d6033d4aa",
            "5a2cf3f2a2df642e4e1db308557593e74f2ee20c1ef85d12f82bd6fc3ab45a28",
            "8032ac2cacff75cbc55b44f773487a0a7b974438d92fa16487dcab171d1f8727",
            "94628182ce51bb96863bbb0120340f3775fa41d25b878ce334e594e09d34a315",
            "2d6445474baf6809a95f241eb26f62e0c9ca0483195a06791951b6b470a48ac7",
            "23cc99a40c84810b7d9748e7b08627816fdcbd2407e21977c2d7656349ff6d2d",
            "9b7667cbbb68aa7a722bb54074b07242d5f884a3610e0803a19a99e3ba5efc7a",
            "e41746b1195ea03cc14c3db317cac1f70b9bb07ccadd2b678dad458c9ddc1f53",
            "a2b4ddf25c07f925ec2497885ed06fa30981f63aaac2c5ea5e4a024a99a36777",
            "33e84e37ff159aae07f36f5d30fbdcb7ad362979ef14d0b5ea5b5e151fb47775",
            "3501853ff638054588648400cae964ffe68c0e413e9929dc832e02f4df6d6cc2",
            "82251ea5c28caaaf1c781f3377adcab36134737c470b5e4cb3b0d5fefa60b7a9",
            "74642352baf1ffe385f6a65459b46532890e699d43d86c3543adcfa814ed9999",
            "1495fdeb2539ba3520c36a18694730592ce89d6bf599703d842000901b66be7a",
            "08f32ad5402aa6c157711fe48d597b30d509a0d0e1b9a1be84db72119d1b6ae5",
            "ac833b29a1aca743c33eae46f75c12d863b2834f95d17e2a539e63d43041cdfd",
            "ca3dcd470567393b8e3ad6061f41b6d2e947e8cfe2d19dcaccdb1eb1cf583ba7",
            "f31d66cf6fe45ce628ad15d3ec65402f0c1b0e5ffd52c9fcbd93ccd7167186da",
            "ede3163820d9b0730839a75e5a94f19b4f3c8f375a70d28cf6723d3e57d66925",
            "f077da1ed5e0b5558f4b59004eaf83e93fb2748e0f149556b2cdc5ba128b10d0",
            "cb6c5cfc893df705af082ebd0ac0ad3d2f839453efd9495c9f33eb269e269aec",
            "0d79f3757170ebbdd2f08765b534eb6364eca787c3560ec6bada283b4bf767e4",
            "51ec66bf4995f15f4b8c612ee045144370e17e41860c607f8141f57bc36e9fe4",
            "2a626209552fcb10870cbb0abab1ac331cd49b1bd31b19e425e3efe30d4e8a24",
            "f0f024936d32a0cd81ee8d37e2fe5b4aa056bb16374d691448d09c22c0f8d5b3",
            "08177db34229ee75dac5247c096bb54c83e16b7dc516dfd455cfa754708b0f93",
        };

    /// <summary>projected_v{version}_{元画像ファイル名} 形式の投影キャッシュ名。</summary>
    static readonly Regex ProjectedFileRegex = new Regex(
        "^projected_v\\d+_(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Filled on the first EnsureSeededAsync call. Until then the path properties read
    /// Application.persistentDataPath directly.
    /// </summary>
    static string _cachedPersistentDataPath;
    /// <summary>
    /// Same pattern as the persistent path cache, for the StreamingAssets root used by
    /// BundleDirectory.
    /// </summary>
    static string _cachedStreamingAssetsPath;
    /// <summary>
    /// Set only after copy and registration both succeed. Later calls in the same process return
    /// AlreadySeeded without reading any file. NotBundled, Failed or a cancellation leave it false,
    /// so the next call tries again.
    /// </summary>
    static bool _seededThisSession;

    /// <summary>表情ライブラリの所有者ID。同梱キャラは PresetStorageKey、
    /// それ以外は aituberId（無ければ作成キャラのキー）。</summary>
    public static string ResolveExpressionOwnerId(RM_MeshySave.CreatedCharacter character)
    {
        // A null character has no owner; callers get an empty string rather than an exception.
        if (character is null)
        {
            return string.Empty;
        }
        // Any bundled preset maps to the fixed key, whatever its aituberId holds. Its expression
        // library therefore follows the face patch folder, which is also named after that key.
        if (character.isBundledPreset)
        {
            return PresetStorageKey;
        }
        // Blank or whitespace-only aituberId falls back to the character's save key, built by
        // RM_MeshySave.BuildCreatedCharacterKey.
        if (string.IsNullOrWhiteSpace(character.aituberId))
        {
            return RM_MeshySave.BuildCreatedCharacterKey(character);
        }
        return character.aituberId;
    }

    /// <summary>
    /// Rewrites the legacy owner id only when the storage key is the preset key; both comparisons
    /// ignore case. For example, ("aituber_gen_…", "character_96ebdf1f226e4122") returns
    /// PresetStorageKey. Any other pair, null included, returns ownerId unchanged.
    /// </summary>
    public static string NormalizeExpressionOwnerId(string storageKey, string ownerId)
    {
        return string.Equals(storageKey, PresetStorageKey, StringComparison.OrdinalIgnoreCase)
            && string.Equals(ownerId, LegacyPresetExpressionOwnerId, StringComparison.OrdinalIgnoreCase)
                ? PresetStorageKey
                : ownerId;
    }

    /// <summary>同梱バンドルのディレクトリ。StreamingAssets/PresetCharacter。</summary>
    public static string BundleDirectory => Path.Combine(_cachedStreamingAssetsPath ?? Application.streamingAssetsPath, BundleDirectoryName);

    /// <summary>
    /// Persistent root for the destination properties below, preferring the cached value.
    /// </summary>
    static string PersistentRoot => _cachedPersistentDataPath ?? Application.persistentDataPath;

    public static string BundleManifestPath => Path.Combine(BundleDirectory, ManifestFileName);
    public static string BundleMetadataPath => Path.Combine(BundleDirectory, MetadataFileName);
    /// <summary>
    /// Checks the manifest only. The metadata file is not required here, but EnsureSeededAsync
    /// fails later without it.
    /// </summary>
    public static bool IsBundleAvailable => File.Exists(BundleManifestPath);

    /// <summary>リグ済みモデル・待機FBX・生成GLB等の展開先。</summary>
    public static string ModelDirectory => Path.Combine(
        PersistentRoot,
        "meshy",
        "preset_characters",
        PresetStorageKey);

    /// <summary>顔パッチ（表情画像）の展開先。</summary>
    public static string FacePatchDirectory => Path.Combine(
        PersistentRoot,
        "meshy",
        "facepatch_v6",
        PresetStorageKey);

    /// <summary>配信動画の展開先。</summary>
    public static string VideoDirectory => Path.Combine(
        PersistentRoot,
        "meshy",
        "streaming_videos");

    /// <summary>展開済みバンドルの版を記録するマーカー。</summary>
    static string StampPath => Path.Combine(ModelDirectory, StampFileName);

    /// <summary>同梱物を検査し、必要なら persistentDataPath へ展開して保存データへ登録する。
    /// 同梱物が無い端末では NotBundled を返すだけで何も変更しない。</summary>
    public static async UniTask<SeedResult> EnsureSeededAsync(CancellationToken ct)
    {
        // Short-circuits after one successful run in this process, so repeated callers do not
        // re-hash files.
        if (_seededThisSession)
        {
            return SeedResult.AlreadySeeded;
        }

        // Caches the Application paths on the calling thread. CopyBundle receives only plain
        // strings derived from them and never reads Application itself.
        if (_cachedPersistentDataPath is null)
        {
            _cachedPersistentDataPath = Application.persistentDataPath;
        }

        if (_cachedStreamingAssetsPath is null)
        {
            _cachedStreamingAssetsPath = Application.streamingAssetsPath;
        }

        // Every path is resolved here, before the thread hop, and captured by the lambda. The
        // worker therefore gets fixed strings rather than re-evaluating the properties.
        string manifestPath = BundleManifestPath;
        string metadataPath = BundleMetadataPath;
        string bundleDir = BundleDirectory;
        string modelDir = ModelDirectory;
        string facePatchDir = FacePatchDirectory;
        string videoDir = VideoDirectory;
        string stampPath = StampPath;

        // ファイルコピーはスレッドプールで行う。
        CopyOutcome outcome;
        try
        {
            // CopyBundle runs on a pool thread with the caller's token. The explicit switch that
            // follows guarantees that metadata reading and RM_MeshySave calls happen on the main
            // thread.
            outcome = await UniTask.RunOnThreadPool(
                () => CopyBundle(manifestPath, bundleDir, modelDir, facePatchDir, videoDir, stampPath),
                configureAwait: true,
                cancellationToken: ct);
            await UniTask.SwitchToMainThread(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming Failed, and the session
            // flag stays unset.
            throw;
        }
        catch (Exception exn)
        {
            // Any other exception from copying (IO, access, a hash read on a vanished file) is
            // reported as Failed with a warning. No save data has been touched at this point.
            Debug.LogWarning($"[PresetCharacter] 同梱キャラの展開に失敗しました: {exn.Message}");
            return SeedResult.Failed;
        }

        // NotBundled and Failed stop here, before metadata is read, so the save data is left as it
        // was. A Failed copy may still have written some files, but the stamp is not advanced.
        if (outcome.Result == SeedResult.NotBundled || outcome.Result == SeedResult.Failed)
        {
            return outcome.Result;
        }

        // Metadata is read only after copying, because registration checks for the copied files in
        // ModelDirectory and VideoDirectory.
        PresetCharacterMetadata metadata = TryReadMetadata(metadataPath);
        if (metadata is null)
        {
            Debug.LogWarning($"[PresetCharacter] 同梱メタデータを読めませんでした: {metadataPath}");
            return SeedResult.Failed;
        }

        try
        {
            // If the model file is absent, RegisterPresetCharacter logs and returns without
            // throwing, so this path still counts as success.
            RegisterPresetCharacter(metadata);
        }
        catch (Exception exn)
        {
            Debug.LogWarning($"[PresetCharacter] 同梱キャラの登録に失敗しました: {exn.Message}");
            return SeedResult.Failed;
        }

        // Marked only after registration returns, so a registration exception leaves the next call
        // free to retry.
        _seededThisSession = true;

        // CopyBundle reports Seeded even when every file already matched. The copied count decides
        // the public result: a relaunch with the same version and intact files copies 0 and
        // returns AlreadySeeded, though registration still ran.
        if (outcome.CopiedFiles > 0)
        {
            Debug.Log($"[PresetCharacter] 同梱キャラを展開しました。files={outcome.CopiedFiles} version={outcome.Version}");
            return SeedResult.Seeded;
        }

        return SeedResult.AlreadySeeded;
    }

    /// <summary>StreamingAssets のバンドルを読み取り、必要な項目だけ persistentDataPath へ展開する。
    /// スレッドプール上で実行する（保存データの登録はメインスレッド側で行う）。</summary>
    static CopyOutcome CopyBundle(
        string manifestPath,
        string bundleDir,
        string modelDir,
        string facePatchDir,
        string videoDir,
        string stampPath)
    {
        // No manifest means no bundle. Nothing is created or written, so devices without the
        // bundle stay untouched.
        if (!File.Exists(manifestPath))
        {
            return new CopyOutcome(SeedResult.NotBundled, 0, string.Empty);
        }

        // Stays empty if no version row exists. An empty version makes versionChanged true on
        // every run, so face patches are re-evaluated each time.
        string version = string.Empty;
        List<ManifestEntry> entries = new();
        foreach (string raw in File.ReadAllLines(manifestPath))
        {
            // Rows are trimmed first; blank rows and the exact header row are ignored.
            string line = raw?.Trim();
            if (string.IsNullOrEmpty(line) || string.Equals(line, ManifestHeader, StringComparison.Ordinal))
            {
                continue;
            }
            // Row formats: "version<TAB>v" and "file<TAB>path<TAB>size[<TAB>sha256]". If several
            // version rows appear, the last one wins; rows of any other kind are ignored.
            string[] fields = line.Split('\t');
            if (fields.Length >= 2 && string.Equals(fields[0], "version", StringComparison.Ordinal))
            {
                version = fields[1];
            }
            else if (fields.Length >= 3 && string.Equals(fields[0], "file", StringComparison.Ordinal))
            {
                // An unparsable size leaves 0. For non-face-patch files that size is compared with
                // the existing file's length, so a non-empty existing file will be recopied every
                // run.
                long.TryParse(fields[2], out long size);
                string sha = fields.Length >= 4 ? fields[3].Trim() : string.Empty;
                // Backslashes become forward slashes, so the prefix checks and the hash record
                // keys share one form, e.g. "facepatch\neutral.png" → "facepatch/neutral.png".
                entries.Add(new ManifestEntry(fields[1].Replace('\\', '/'), size, sha));
            }
        }

        // A manifest with only a header or a version row is Failed, and no directories are
        // created.
        if (entries.Count == 0)
        {
            Debug.LogWarning($"[PresetCharacter] 同梱マニフェストにファイル行がありません: {manifestPath}");
            return new CopyOutcome(SeedResult.Failed, 0, version);
        }

        // All three destination folders are created up front; the face patch scan below calls
        // Directory.GetFiles on facePatchDir.
        Directory.CreateDirectory(modelDir);
        Directory.CreateDirectory(facePatchDir);
        Directory.CreateDirectory(videoDir);

        // 前回展開時の同梱ファイルのハッシュ記録。
        string hashesPath = Path.Combine(
            Path.GetDirectoryName(stampPath) ?? modelDir, HashesFileName);
        // Missing or unreadable records yield an empty map. With an empty map, every check falls
        // back to the fixed legacy hash and key lists.
        Dictionary<string, string> previousHashes = ReadSeedHashes(hashesPath);

        // True when the version is blank, the stamp is missing, or the stamp text differs. For
        // example, stamp "3" with manifest version "4" gives true; stamp "4" with version "4"
        // gives false.
        bool versionChanged = string.IsNullOrWhiteSpace(version)
            || !File.Exists(stampPath)
            || !string.Equals(File.ReadAllText(stampPath).Trim(), version, StringComparison.Ordinal);
        // Only top-level files count; a folder holding just subfolders is treated as vacant and
        // gets a full copy.
        bool facePatchVacant = !(Directory.Exists(facePatchDir)
            && Directory.GetFiles(facePatchDir).Length > 0);
        // These defaults stand for the cases of an unchanged version or a vacant folder, where no
        // user-edit analysis is needed.
        bool facePatchUnmodified = false;
        HashSet<string> deletedBeforeCopyKeys = null;
        bool frameMatchesBefore = false;
        bool legacyAngryPresent = false;
        if (versionChanged && !facePatchVacant)
        {
            facePatchUnmodified = IsFacePatchCompletelyUnmodified(
                facePatchDir,
                previousHashes,
                out deletedBeforeCopyKeys);
            // Measured before the copy loop, so it describes the user's existing projection frame
            // rather than one the loop may write.
            frameMatchesBefore = DoesProjectionFrameMatchBundle(bundleDir, facePatchDir);
            if (!facePatchUnmodified)
            {
                // Only needed for partial updates: when the old angry image is still present, the
                // loop skips bundled files that carry the newer angry key.
                legacyAngryPresent = File.Exists(Path.Combine(facePatchDir, "custom_怒り_b3efcc8b_20260812051757445.png"));
            }
        }

        // Starts as a copy of the old record. Entries skipped this run, such as face patches with
        // an unchanged version, keep their previous hashes, and rows for files no longer in the
        // manifest also stay.
        Dictionary<string, string> updatedHashes = new(previousHashes, StringComparer.Ordinal);
        // File names of every face patch entry, prefix removed. After a full overwrite,
        // CleanupObsoleteBundledFacePatchFiles keeps exactly these names.
        HashSet<string> backfillFacePatchKeys = new(StringComparer.OrdinalIgnoreCase);
        foreach (ManifestEntry entry in entries)
        {
            if (entry.RelativePath.StartsWith(FacePatchPrefix, StringComparison.Ordinal))
            {
                backfillFacePatchKeys.Add(entry.RelativePath.Substring(FacePatchPrefix.Length));
            }
        }

        bool missing = false;
        int copied = 0;
        // Image stems whose old projected caches must go, e.g. "custom_a" from "custom_a.png".
        // These are only deleted when the user's frame differed from the bundle's.
        HashSet<string> projectionCleanupKeys = new(StringComparer.OrdinalIgnoreCase);

        foreach (ManifestEntry entry in entries)
        {
            string relative = entry.RelativePath;
            // The manifest's forward slashes are turned into the platform separator before joining
            // with the bundle folder.
            string source = Path.Combine(bundleDir, relative.Replace('/', Path.DirectorySeparatorChar));
            string destination = ResolveDestination(relative, modelDir, facePatchDir, videoDir);
            // An unroutable entry marks the run failed but does not stop the loop, so the other
            // files are still copied.
            if (string.IsNullOrEmpty(destination))
            {
                missing = true;
                Debug.LogWarning($"[PresetCharacter] 展開先が決まらない項目を飛ばしました: {relative}");
                continue;
            }

            bool isFacePatchEntry = relative.StartsWith(FacePatchPrefix, StringComparison.Ordinal);
            // With the stamp matching the manifest version, face patch files are neither copied
            // nor hashed, so edits made since then stay as they are.
            if (isFacePatchEntry && !versionChanged)
            {
                continue;
            }

            // A listed file absent from the bundle marks the run failed. The stamp is then not
            // written, and the next launch retries.
            if (!File.Exists(source))
            {
                missing = true;
                Debug.LogWarning($"[PresetCharacter] 同梱ファイルが見つかりません: {source}");
                continue;
            }

            // The manifest hash is preferred; computing it from the source is only a fallback for
            // rows without a fourth field.
            string sha = !string.IsNullOrEmpty(entry.Sha256) ? entry.Sha256 : ComputeSha256(source);
            // Partial mode: the version changed, the folder already had files, and
            // IsFacePatchCompletelyUnmodified found user changes. Each file must then pass
            // ShouldCopyFacePatchInPartialUpdate.
            if (isFacePatchEntry && !facePatchVacant && !facePatchUnmodified)
            {
                // ユーザー編集済みの顔パッチは、未改変のファイルだけを部分更新する。
                string fileName = relative.Substring(FacePatchPrefix.Length);
                // Any bundle file whose name contains the newer angry key is skipped while the old
                // angry image exists, including projected caches of it. The user thus keeps a
                // single angry expression.
                if ((legacyAngryPresent && fileName.Contains("custom_怒り_b3efcc8b_20260920075609861", StringComparison.Ordinal))
                    || !ShouldCopyFacePatchInPartialUpdate(
                        relative,
                        fileName,
                        destination,
                        previousHashes,
                        deletedBeforeCopyKeys,
                        frameMatchesBefore,
                        out bool shouldInvalidateOldProjection))
                {
                    continue;
                }
                // A copied image makes caches projected from its previous content stale. Its stem
                // is queued for deletion after the loop.
                if (shouldInvalidateOldProjection)
                {
                    string stem = Path.GetFileNameWithoutExtension(fileName);
                    if (!string.IsNullOrEmpty(stem))
                    {
                        projectionCleanupKeys.Add(stem);
                    }
                }
            }

            // An existing face patch is kept only when its SHA-256 equals the expected hash; other
            // files are kept when their byte length equals the manifest size. Either way the hash
            // is recorded as if copied.
            if (File.Exists(destination))
            {
                if (isFacePatchEntry)
                {
                    if (string.Equals(ComputeSha256(destination), sha, StringComparison.OrdinalIgnoreCase))
                    {
                        updatedHashes[relative] = sha;
                        continue;
                    }
                }
                else if (new FileInfo(destination).Length == entry.Size)
                {
                    updatedHashes[relative] = sha;
                    continue;
                }
            }

            // Creates parent folders for nested entries such as "model/sub/a.fbx"; File.Copy then
            // overwrites any file already at the destination.
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? modelDir);
            File.Copy(source, destination, true);
            updatedHashes[relative] = sha;
            // Counts real copies only. Files that already matched are not counted, which is what
            // lets EnsureSeededAsync report AlreadySeeded.
            copied++;
        }

        if (missing)
        {
            // Failing here skips the hash record, the stamp and the face patch post-processing.
            // Files already copied stay on disk, and the next run sees the version as changed
            // again.
            return new CopyOutcome(SeedResult.Failed, copied, version);
        }

        // Post-processing only applies when an existing face patch folder was just updated for a
        // new version.
        if (versionChanged && !facePatchVacant)
        {
            if (facePatchUnmodified)
            {
                // In the unmodified case the whole set was overwritten, so leftover caches and
                // legacy files not in the bundle are removed.
                CleanupObsoleteBundledFacePatchFiles(facePatchDir, backfillFacePatchKeys);
            }
            else
            {
                // When the frames matched, the bundle's projected files were copied over the stale
                // ones in the loop. When they differed, those copies were refused, so stale caches
                // for replaced images are deleted instead.
                if (!frameMatchesBefore && projectionCleanupKeys.Count > 0)
                {
                    DeleteProjectedCachesForKeys(facePatchDir, projectionCleanupKeys);
                }
                // User-deleted keys from the library are passed on so that expressions the user
                // removed are not re-added.
                MergeBundledExpressionLibrary(bundleDir, facePatchDir, deletedBeforeCopyKeys);
            }
        }

        // The hash record and stamp are written last, after every copy succeeded. A failure before
        // this point repeats the whole version-change path on the next launch.
        WriteSeedHashes(hashesPath, updatedHashes);
        File.WriteAllText(stampPath, version ?? string.Empty);
        return new CopyOutcome(SeedResult.Seeded, copied, version);
    }

    /// <summary>同梱表情ライブラリのカスタム表情のうち、展開先ライブラリに無く画像がそろっているものを追記する。
    /// 削除済みのキーと、既に「怒り」がある場合の同梱「怒り」は追加しない。</summary>
    static void MergeBundledExpressionLibrary(
        string bundleDir,
        string facePatchDir,
        HashSet<string> existingDeletedKeys)
    {
        // Both the bundled and the installed expression_library.json must exist. A missing
        // installed library is left to the copy loop and is not created here.
        string sourcePath = Path.Combine(bundleDir, "facepatch", "expression_library.json");
        string destinationPath = Path.Combine(facePatchDir, "expression_library.json");
        if (!File.Exists(sourcePath) || !File.Exists(destinationPath))
        {
            return;
        }

        ExpressionLibrarySnapshot bundled = TryReadExpressionLibrary(sourcePath);
        ExpressionLibrarySnapshot current = TryReadExpressionLibrary(destinationPath);
        // Unreadable JSON on either side, or a bundled library without custom expressions, leaves
        // the installed library unchanged.
        if (bundled?.customExpressions is null || current is null)
        {
            return;
        }

        current.customExpressions ??= new List<RM_FaceExpressionEntry>();
        // Keys are trimmed and compared without case. Null entries and blank keys are ignored.
        HashSet<string> existingCustomKeys = new(
            current.customExpressions
                .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.key))
                .Select(x => x.key.Trim()),
            StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        foreach (RM_FaceExpressionEntry expression in bundled.customExpressions)
        {
            if (expression is null || string.IsNullOrWhiteSpace(expression.key))
            {
                continue;
            }

            string key = expression.key.Trim();
            // Skips expressions already present and those the user deleted, using the deleted set
            // gathered by IsFacePatchCompletelyUnmodified.
            if (existingCustomKeys.Contains(key)
                || (existingDeletedKeys is not null && existingDeletedKeys.Contains(key)))
            {
                continue;
            }

            // Requires "{key}.png" in the face patch folder. An expression whose image the partial
            // update refused to copy is therefore not listed either.
            if (!File.Exists(Path.Combine(facePatchDir, key + ".png")))
            {
                continue;
            }

            // Re-evaluated for each bundled entry against the growing list. Once one angry
            // expression exists or has been added, later bundled angry entries are skipped.
            bool existingHasAngryCustom = current.customExpressions.Any(x =>
                x is not null
                && string.Equals(x.label, "怒り", StringComparison.Ordinal));
            bool bundledHasAngryCustom = string.Equals(expression.label, "怒り", StringComparison.Ordinal);
            if (bundledHasAngryCustom && existingHasAngryCustom)
            {
                continue;
            }

            current.customExpressions.Add(expression);
            // Adding the key keeps a duplicate key later in the bundled list from being appended
            // twice.
            existingCustomKeys.Add(key);
            changed = true;
        }

        if (changed)
        {
            // Rewritten only when something was added, as indented JSON in UTF-8 without a byte
            // order mark.
            File.WriteAllText(destinationPath, JsonUtility.ToJson(current, true), new UTF8Encoding(false));
        }
    }

    /// <summary>表情ライブラリ（expression_library.json）のうち、展開判定に必要な項目だけを読む。</summary>
    [Serializable]
    sealed class ExpressionLibrarySnapshot
    {
        public List<RM_FaceExpressionEntry> customExpressions = new();
        public List<string> deletedExpressionKeys = new();
        public List<string> disabledExpressionKeys = new();
    }

    /// <summary>
    /// Any read or parse exception yields null; each caller treats null as an unreadable library.
    /// </summary>
    static ExpressionLibrarySnapshot TryReadExpressionLibrary(string path)
    {
        try
        {
            return JsonUtility.FromJson<ExpressionLibrarySnapshot>(File.ReadAllText(path, Encoding.UTF8));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>表情の元画像か：neutral.png・natural__*.png・custom_*.png（投影キャッシュは除く）。</summary>
    static bool IsExpressionSourceImage(string fileName)
    {
        // Examples: "custom_a.png" and "natural__smile.png" are source images;
        // "projected_v2_custom_a.png" and "thumbnail.png" are not. The extension and prefix checks
        // ignore case.
        if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (ProjectedFileRegex.IsMatch(fileName))
        {
            return false;
        }
        return string.Equals(fileName, "neutral.png", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("natural__", StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith("custom_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>ファイル名から拡張子と "__" 以降を除いた表情キー。</summary>
    static string ExtractBaseExpressionKey(string fileName)
    {
        // Examples: "natural__smile.png" → "natural"; "custom_a.png" → "custom_a";
        // "custom_a__blink.png" → "custom_a".
        if (string.IsNullOrEmpty(fileName))
        {
            return string.Empty;
        }
        string stem = Path.GetFileNameWithoutExtension(fileName);
        int separator = stem.IndexOf("__", StringComparison.Ordinal);
        return separator < 0 ? stem : stem.Substring(0, separator);
    }

    /// <summary>ファイルが前回展開時のハッシュ記録、または過去の同梱ファイルのハッシュと一致するか。</summary>
    static bool IsUnmodifiedBundledFile(
        string relativePath,
        string filePath,
        Dictionary<string, string> previousHashes)
    {
        // A missing file counts as not unmodified. Callers wanting to detect deletions check
        // existence separately.
        if (!File.Exists(filePath))
        {
            return false;
        }

        // The record for this path is tried first. A file with no record, or one whose record
        // differs, still counts as unmodified if its hash is in the legacy set.
        string current = ComputeSha256(filePath);
        if (previousHashes is not null
            && previousHashes.TryGetValue(relativePath, out string recorded)
            && !string.IsNullOrEmpty(recorded)
            && string.Equals(current, recorded, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return LegacyBundledFacePatchHashes.Contains(current);
    }

    /// <summary>顔パッチ一式がユーザーに一切変更されていないか。
    /// 削除・無効化された表情、同梱以外のカスタム表情、失われた・書き換えられた元画像があれば false。</summary>
    static bool IsFacePatchCompletelyUnmodified(
        string facePatchDir,
        Dictionary<string, string> previousHashes,
        out HashSet<string> deletedKeys)
    {
        // Created before any early return, so the out set is non-null; it is filled only if the
        // library is read successfully.
        deletedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string ledgerPath = Path.Combine(facePatchDir, "expression_library.json");

        // Known custom keys are the legacy list plus the base key of every recorded
        // "facepatch/custom_" file, e.g. "facepatch/custom_k__blink.png" → "custom_k".
        HashSet<string> knownCustomKeys = new(LegacyBundledCustomKeys, StringComparer.OrdinalIgnoreCase);
        foreach (string recordedKey in previousHashes.Keys)
        {
            if (!recordedKey.StartsWith("facepatch/custom_", StringComparison.Ordinal))
            {
                continue;
            }
            string stem = Path.GetFileNameWithoutExtension(recordedKey.Substring(FacePatchPrefix.Length));
            int separator = stem.IndexOf("__", StringComparison.Ordinal);
            knownCustomKeys.Add(separator >= 0 ? stem.Substring(0, separator) : stem);
        }

        // Without a library file, the library checks are skipped and only the image checks below
        // decide.
        if (File.Exists(ledgerPath))
        {
            ExpressionLibrarySnapshot library = TryReadExpressionLibrary(ledgerPath);
            if (library is null)
            {
                // A library that exists but cannot be parsed is treated as edited, which sends the
                // caller to partial update.
                return false;
            }

            List<string> deleted = library.deletedExpressionKeys;
            List<string> disabled = library.disabledExpressionKeys;
            if (deleted is not null)
            {
                foreach (string key in deleted)
                {
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        deletedKeys.Add(key.Trim());
                    }
                }
            }
            // Any deletion means the user edited the set. The deleted keys are already collected,
            // so the caller can still protect them.
            if (deletedKeys.Count > 0)
            {
                return false;
            }
            // Any disabled key, whether in this list or flagged on an entry below, counts as an
            // edit.
            if (disabled is not null && disabled.Count > 0)
            {
                return false;
            }

            HashSet<string> customKeys = new(StringComparer.OrdinalIgnoreCase);
            if (library.customExpressions is not null)
            {
                foreach (RM_FaceExpressionEntry expression in library.customExpressions)
                {
                    if (expression is null || string.IsNullOrWhiteSpace(expression.key))
                    {
                        continue;
                    }

                    string key = expression.key.Trim();
                    customKeys.Add(key);
                    if (expression.disabledInStreaming)
                    {
                        return false;
                    }
                    // A custom key neither recorded nor in the legacy list was added by the user.
                    if (!knownCustomKeys.Contains(key))
                    {
                        return false;
                    }
                }
            }

            // With a hash record, each recorded custom image without "__" in its stem, i.e. a base
            // image, must still have its key in the library. Without a record, every legacy key
            // must be present instead.
            if (previousHashes.Count > 0)
            {
                // 前回展開した同梱カスタム表情がライブラリから消えていれば編集済み。
                foreach (string recordedKey in previousHashes.Keys)
                {
                    if (!recordedKey.StartsWith("facepatch/custom_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string stem = Path.GetFileNameWithoutExtension(recordedKey.Substring(FacePatchPrefix.Length));
                    if (!stem.Contains("__", StringComparison.Ordinal) && !customKeys.Contains(stem))
                    {
                        return false;
                    }
                }
            }
            else
            {
                foreach (string key in LegacyBundledCustomKeys)
                {
                    if (!customKeys.Contains(key))
                    {
                        return false;
                    }
                }
            }
        }

        // 前回展開した元画像が失われていれば編集済み。
        foreach (string key in previousHashes.Keys)
        {
            if (!key.StartsWith(FacePatchPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            // Any recorded source image that is no longer in the folder counts as a user deletion.
            string file = key.Substring(FacePatchPrefix.Length);
            if (IsExpressionSourceImage(file) && !File.Exists(Path.Combine(facePatchDir, file)))
            {
                return false;
            }
        }

        // Every top-level source image must match its record or a legacy hash. At least one must
        // exist, so a folder holding only caches or JSON returns false and gets a partial update.
        bool hasSourceImage = false;
        string[] files = Directory.GetFiles(facePatchDir);
        foreach (string filePath in files)
        {
            string fileName = Path.GetFileName(filePath);
            if (!IsExpressionSourceImage(fileName))
            {
                continue;
            }
            hasSourceImage = true;
            if (!IsUnmodifiedBundledFile(FacePatchPrefix + fileName, filePath, previousHashes))
            {
                return false;
            }
        }

        return hasSourceImage;
    }

    /// <summary>部分更新で顔パッチのファイルをコピーするか。
    /// shouldInvalidateOldProjection は、そのファイルの古い投影キャッシュを消すべきかを返す。</summary>
    static bool ShouldCopyFacePatchInPartialUpdate(
        string relativePath,
        string fileName,
        string destination,
        Dictionary<string, string> previousHashes,
        HashSet<string> existingDeletedKeys,
        bool projectionFrameMatchesBundle,
        out bool shouldInvalidateOldProjection)
    {
        // Cleared first, so the early returns below never request cache invalidation.
        shouldInvalidateOldProjection = false;

        // Fixed support files and the neutral base image are copied only when absent and never
        // recorded before. Existing copies are never overwritten, and one the user deleted after
        // an earlier run is not restored.
        if (string.Equals(fileName, "neutral.png", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "capture_projection_frame.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "capture_pose_signature.txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "expression_pipeline_signature.txt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "expression_library.json", StringComparison.OrdinalIgnoreCase))
        {
            return !File.Exists(destination) && !previousHashes.ContainsKey(relativePath);
        }

        Match projected = ProjectedFileRegex.Match(fileName);
        // Bundled projected caches are valid only for the bundle's projection frame, so a
        // differing frame refuses all of them.
        if (projected.Success)
        {
            if (!projectionFrameMatchesBundle)
                return false;

            string imageFile = projected.Groups[1].Value;
            // The key comes from the source image name inside the cache name, e.g.
            // "projected_v3_custom_a__blink.png" → "custom_a__blink.png" → "custom_a".
            string key = ExtractBaseExpressionKey(imageFile);
            if (!string.IsNullOrEmpty(key) && existingDeletedKeys is not null && existingDeletedKeys.Contains(key))
            {
                return false;
            }

            // The cache is refused when the user's copy of its source image exists and was
            // modified. If that image is absent, the cache is copied.
            string sibling = Path.Combine(Path.GetDirectoryName(destination) ?? string.Empty, imageFile);
            if (File.Exists(sibling)
                && !IsUnmodifiedBundledFile(FacePatchPrefix + imageFile, sibling, previousHashes))
            {
                return false;
            }
            return true;
        }

        // Any other file, usually a source image, is refused when its base key was deleted by the
        // user.
        string baseKey = ExtractBaseExpressionKey(fileName);
        if (!string.IsNullOrEmpty(baseKey) && existingDeletedKeys is not null && existingDeletedKeys.Contains(baseKey))
        {
            return false;
        }

        // An existing file is replaced only if it still matches a known bundled hash; its old
        // projections are then invalidated.
        if (File.Exists(destination))
        {
            if (!IsUnmodifiedBundledFile(relativePath, destination, previousHashes))
            {
                return false;
            }

            shouldInvalidateOldProjection = true;
            return true;
        }

        // Absent but recorded means the user removed a file shipped earlier, so it stays removed.
        if (previousHashes.ContainsKey(relativePath))
        {
            return false;
        }

        // A file never shipped before is new content: copy it, and drop any caches that might
        // exist for its stem.
        shouldInvalidateOldProjection = true;
        return true;
    }

    /// <summary>展開先の capture_projection_frame.json が同梱のものと同じ内容か。</summary>
    static bool DoesProjectionFrameMatchBundle(string bundleDir, string facePatchDir)
    {
        string source = Path.Combine(bundleDir, "facepatch", "capture_projection_frame.json");
        string destination = Path.Combine(facePatchDir, "capture_projection_frame.json");
        // A frame missing on either side counts as a mismatch, which blocks copying bundled
        // projected caches.
        if (!File.Exists(source) || !File.Exists(destination))
        {
            return false;
        }

        return string.Equals(
            ComputeSha256(source),
            ComputeSha256(destination),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>同梱に含まれない投影キャッシュ・旧「怒り」表情・旧台帳を削除する。</summary>
    static void CleanupObsoleteBundledFacePatchFiles(
        string facePatchDir,
        HashSet<string> bundleFileNames)
    {
        // Scans top-level files only. Names in the bundle set survive, and only projected caches,
        // files starting with the old angry key, and the old ledger are deleted.
        string[] files = Directory.GetFiles(facePatchDir);
        foreach (string filePath in files)
        {
            string fileName = Path.GetFileName(filePath);
            // The bundle set compares names without case, so a bundled "Neutral.png" also protects
            // "neutral.png".
            if (bundleFileNames.Contains(fileName))
            {
                continue;
            }

            bool isProjected = ProjectedFileRegex.IsMatch(fileName);
            bool isLegacyCustom = fileName.StartsWith(
                "custom_怒り_b3efcc8b_20260812051757445",
                StringComparison.Ordinal);
            bool isLegacyLedger = string.Equals(
                fileName,
                "expression_sources.json",
                StringComparison.OrdinalIgnoreCase);

            if (!isProjected && !isLegacyCustom && !isLegacyLedger)
            {
                continue;
            }

            try
            {
                // Each deletion failure is logged and skipped, so one locked file does not stop
                // the cleanup or fail the run.
                File.Delete(filePath);
            }
            catch (Exception exn)
            {
                Debug.LogWarning($"[PresetCharacter] 旧同梱キャッシュの削除に失敗しました: {fileName} ({exn.Message})");
            }
        }
    }

    /// <summary>
    /// Deletes every "projected_v&lt;n&gt;_&lt;image&gt;" whose image stem is in the set, whatever
    /// the number. For example, stem "custom_a" removes both "projected_v2_custom_a.png" and
    /// "projected_v5_custom_a.png".
    /// </summary>
    static void DeleteProjectedCachesForKeys(string facePatchDir, HashSet<string> imageStems)
    {
        string[] files = Directory.GetFiles(facePatchDir);
        foreach (string filePath in files)
        {
            string fileName = Path.GetFileName(filePath);
            Match match = ProjectedFileRegex.Match(fileName);
            if (!match.Success)
                continue;
            string source = match.Groups[1].Value;
            string stem = Path.GetFileNameWithoutExtension(source);
            if (!imageStems.Contains(stem))
                continue;
            try
            {
                File.Delete(filePath);
            }
            catch (Exception exn)
            {
                Debug.LogWarning($"[PresetCharacter] 旧投影キャッシュの削除に失敗しました: {fileName} ({exn.Message})");
            }
        }
    }

    /// <summary>
    /// Only the prefix is checked; the remainder, subfolders included, is joined under the matching
    /// folder. An empty string tells CopyBundle the entry is unroutable.
    /// </summary>
    static string ResolveDestination(string relativePath, string modelDir, string facePatchDir, string videoDir)
    {
        if (relativePath.StartsWith(ModelPrefix, StringComparison.Ordinal))
        {
            return Path.Combine(modelDir, relativePath.Substring(ModelPrefix.Length));
        }
        if (relativePath.StartsWith(FacePatchPrefix, StringComparison.Ordinal))
        {
            return Path.Combine(facePatchDir, relativePath.Substring(FacePatchPrefix.Length));
        }
        if (relativePath.StartsWith(VideoPrefix, StringComparison.Ordinal))
        {
            return Path.Combine(videoDir, relativePath.Substring(VideoPrefix.Length));
        }
        return string.Empty;
    }

    /// <summary>
    /// A missing file returns null quietly; a parse or read error is logged and also returns null.
    /// EnsureSeededAsync turns either into Failed.
    /// </summary>
    static PresetCharacterMetadata TryReadMetadata(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return JsonUtility.FromJson<PresetCharacterMetadata>(File.ReadAllText(path));
        }
        catch (Exception exn)
        {
            Debug.LogWarning($"[PresetCharacter] 同梱メタデータの解析に失敗しました: {exn.Message}");
            return null;
        }
    }

    /// <summary>
    /// The model file is required. Without it nothing is saved: no character, framings or videos.
    /// </summary>
    static void RegisterPresetCharacter(PresetCharacterMetadata metadata)
    {
        string modelPath = Path.Combine(ModelDirectory, metadata.modelFileName);
        if (!File.Exists(modelPath))
        {
            Debug.LogWarning($"[PresetCharacter] モデル実体が見つからないため登録を見送ります: {modelPath}");
            return;
        }

        // Optional files resolve to an empty string when absent; only the missing generated GLB
        // gets a warning.
        string idlePath = CombineIfExists(ModelDirectory, metadata.idleFileName);
        string generatedPath = CombineIfExists(ModelDirectory, metadata.generatedGlbFileName);
        if (string.IsNullOrEmpty(generatedPath))
        {
            Debug.LogWarning($"[PresetCharacter] マテリアル供給元の生成GLBがありません。いつもの見た目になりません: {metadata.generatedGlbFileName}");
        }
        string thumbnailPath = CombineIfExists(ModelDirectory, metadata.thumbnailFileName);
        string sourceImagePath = CombineIfExists(ModelDirectory, metadata.sourceImageFileName);

        // Looked up before the new entry is built, so a name the user changed survives
        // re-registration.
        string existingLabel = FindExistingPresetLabel(modelPath);

        // All paths point into persistentDataPath, and aituberId is left blank.
        // ResolveExpressionOwnerId still returns the preset key because isBundledPreset is true.
        RM_MeshySave.CreatedCharacter entry = new RM_MeshySave.CreatedCharacter
        {
            gen = generatedPath,
            rigged = modelPath,
            merged = string.Empty,
            rigFbxPath = modelPath,
            walkingFbxPath = string.Empty,
            idleFbxPath = idlePath,
            thumbnailPath = thumbnailPath,
            sourceImagePath = sourceImagePath,
            facePatchStorageKey = PresetStorageKey,
            aituberId = string.Empty,
            isCloudBacked = false,
            isBundledPreset = true,
        };
        // ユーザーが付け直した名前は残す。
        entry.label = string.IsNullOrWhiteSpace(existingLabel) ? metadata.label : existingLabel;
        entry.createdAtIso = metadata.createdAtIso;
        // A null settings string is stored as empty.
        entry.characterSettings = metadata.characterSettings ?? string.Empty;

        // Saves the entry through RM_MeshySave before its key is built. Framings and videos below
        // are filed under that same key.
        RM_MeshySave.UpsertCreatedCharacter(entry);

        string key = RM_MeshySave.BuildCreatedCharacterKey(entry);
        RegisterFramings(key, metadata);
        RegisterVideos(key, metadata);
    }

    /// <summary>
    /// Returns an empty string for a blank name or a file that does not exist, so callers store ""
    /// rather than a dangling path.
    /// </summary>
    static string CombineIfExists(string directory, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }
        string path = Path.Combine(directory, fileName);
        return File.Exists(path) ? path : string.Empty;
    }

    /// <summary>登録済みの同梱キャラのうち、同じモデルを指すもののラベル。</summary>
    static string FindExistingPresetLabel(string modelPath)
    {
        // Returns the label of the first bundled preset whose rigged path equals the new model
        // path exactly, case included.
        foreach (RM_MeshySave.CreatedCharacter entry in RM_MeshySave.GetCreatedCharacters())
        {
            if (entry is null || !entry.isBundledPreset)
            {
                continue;
            }
            if (string.Equals(entry.rigged, modelPath, StringComparison.Ordinal))
            {
                return entry.label;
            }
        }
        return string.Empty;
    }

    static void RegisterFramings(string characterKey, PresetCharacterMetadata metadata)
    {
        // No framings in the metadata means no framing is saved. RegisterVideos then falls back to
        // the green-screen preset id.
        if (metadata.framings is null || metadata.framings.Count == 0)
        {
            return;
        }

        var states = new List<RM_MeshySave.StreamingPresetState>();
        // Ids are trimmed and compared without case; only the first framing for each id is
        // considered.
        HashSet<string> seenIds = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < metadata.framings.Count; i++)
        {
            PresetFramingMetadata framing = metadata.framings[i];
            if (framing is null || string.IsNullOrWhiteSpace(framing.presetId))
            {
                continue;
            }
            if (!seenIds.Add(framing.presetId.Trim()))
            {
                continue;
            }

            // ユーザーが調整した構図は上書きしない。
            RM_MeshySave.StreamingPresetState existing = RM_MeshySave.GetStreamingPresetState(
                characterKey, framing.presetId, null, false);
            // A framing the user adjusted is kept. One with no override, or whose values still
            // equal the legacy bundled defaults, is replaced by the bundled values.
            if (existing != null
                && existing.hasUpperBodyOffsetOverride
                && !IsLegacyBundledDefaultFraming(existing))
            {
                continue;
            }

            // Marks the override as set, so on the next run this state is skipped unless it still
            // matches the legacy defaults.
            states.Add(new RM_MeshySave.StreamingPresetState
            {
                characterKey = characterKey,
                presetId = framing.presetId,
                presetLabel = framing.presetLabel,
                hasUpperBodyOffsetOverride = true,
                upperBodyVerticalBias = framing.upperBodyVerticalBias,
                upperBodyHorizontalBias = framing.upperBodyHorizontalBias,
                upperBodyScale = framing.upperBodyScale,
                characterYaw = framing.characterYaw,
                characterPitch = framing.characterPitch,
                armPoseLeftUpperArm = framing.armPoseLeftUpperArm,
                armPoseLeftLowerArm = framing.armPoseLeftLowerArm,
                armPoseRightUpperArm = framing.armPoseRightUpperArm,
                armPoseRightLowerArm = framing.armPoseRightLowerArm,
                armPoseHead = framing.armPoseHead,
            });
        }

        // All new states are saved in one batch call, and only if at least one is pending.
        if (states.Count > 0)
        {
            RM_MeshySave.SaveStreamingPresetStatesBatch(states);
        }
    }

    /// <summary>旧同梱バンドルが登録した既定の構図のままか。</summary>
    static bool IsLegacyBundledDefaultFraming(RM_MeshySave.StreamingPresetState state)
    {
        // Each value is compared to a fixed legacy value with its own tolerance: 0.005 for offsets
        // and scale, 0.05 for yaw and pitch, and a 0.1 Euclidean distance for each arm and head
        // vector. For example, a yaw of 1.99 is within 0.05 of the legacy yaw and still counts as
        // default.
        if (state == null)
            return false;

        const float positionTolerance = 0.005f;
        const float scaleTolerance = 0.005f;
        const float angleTolerance = 0.05f;
        const float armTolerance = 0.1f;

        return Mathf.Abs(state.upperBodyVerticalBias - 0f) <= positionTolerance
            && Mathf.Abs(state.upperBodyHorizontalBias - 0f) <= positionTolerance
            && Mathf.Abs(state.upperBodyScale - 1f) <= scaleTolerance
            && Mathf.Abs(state.characterYaw - 1.9565320f) <= angleTolerance
            && Mathf.Abs(state.characterPitch + 15.4076090f) <= angleTolerance
            && Vector3.Distance(state.armPoseLeftUpperArm, new Vector3(8.1355970f, 16.9491500f, -1.3559320f)) <= armTolerance
            && Vector3.Distance(state.armPoseLeftLowerArm, new Vector3(0.0f, 0.0f, 4.7457650f)) <= armTolerance
            && Vector3.Distance(state.armPoseRightUpperArm, new Vector3(-0.6779660f, 5.7627150f, 5.7627150f)) <= armTolerance
            && Vector3.Distance(state.armPoseRightLowerArm, Vector3.zero) <= armTolerance
            && Vector3.Distance(state.armPoseHead, Vector3.zero) <= armTolerance;
    }

    static void RegisterVideos(string characterKey, PresetCharacterMetadata metadata)
    {
        // Without videos, neither the new videos nor the legacy video cleanup are processed.
        if (metadata.videos is null || metadata.videos.Count == 0)
        {
            return;
        }

        // 動画は最初の構図（無ければグリーンバック）に紐づける。
        PresetFramingMetadata presetFraming = metadata.framings != null && metadata.framings.Count > 0
            ? metadata.framings[0]
            : null;
        // Every bundled video is filed under the first framing's preset id, or under
        // "green_screen" with a localized label when there are no framings.
        string presetId = presetFraming != null ? presetFraming.presetId : "green_screen";
        string presetLabel = presetFraming != null ? presetFraming.presetLabel : RM_Loc.T("グリーンバック");

        // 同梱から外れた旧動画は、ユーザーが用途を書き換えていなければ削除する。
        if (!metadata.videos.Any(v =>
            v != null && string.Equals(v.id, LegacyBundledVideoId, StringComparison.OrdinalIgnoreCase)))
        {
            // The legacy video is looked up only when the current metadata no longer lists its id.
            RM_MeshySave.StreamingPresetState legacyState = RM_MeshySave.GetStreamingPresetState(
                characterKey, presetId, null, false);
            RM_MeshySave.StreamingGeneratedVideo legacyVideo = legacyState?
                .generatedVideos?
                .FirstOrDefault(v => v != null && string.Equals(
                    v.id,
                    LegacyBundledVideoId,
                    StringComparison.OrdinalIgnoreCase));
            if (legacyVideo != null)
            {
                // Deleted only when its usage text is blank or still the legacy default; a video
                // the user relabeled is kept.
                if (string.IsNullOrWhiteSpace(legacyVideo.usageCustomText)
                    || string.Equals(legacyVideo.usageCustomText.Trim(), LegacyBundledVideoDefaultUsage, StringComparison.Ordinal))
                {
                    RM_MeshySave.DeleteStreamingGeneratedVideo(characterKey, presetId, LegacyBundledVideoId);
                }
            }
        }

        for (int i = 0; i < metadata.videos.Count; i++)
        {
            PresetVideoMetadata video = metadata.videos[i];
            if (video is null || string.IsNullOrWhiteSpace(video.id)
                || string.IsNullOrWhiteSpace(video.fileName))
            {
                continue;
            }
            // Skips videos the user hid for this preset, so re-seeding does not bring them back.
            if (RM_MeshySave.IsStreamingSetupJobHidden(characterKey, presetId, new[] { video.id }))
            {
                continue;
            }

            string videoPath = Path.Combine(VideoDirectory, video.fileName);
            // A video whose file did not get copied is skipped without a warning; CopyBundle
            // already reported it.
            if (!File.Exists(videoPath))
            {
                continue;
            }

            string thumbnailPath = CombineIfExists(VideoDirectory, video.thumbnailFileName);
            bool hasSavedVideo = RM_MeshySave.HasStreamingGeneratedVideo(characterKey, presetId, video.id);
            // The bundled usage text is passed only for a video not yet saved. For an existing one
            // an empty string is sent in its place.
            string usageCustomText = hasSavedVideo ? string.Empty : video.usageCustomText;
            // Registers the copied file as a finished video with status "Succeeded". A
            // non-positive duration becomes 5 seconds.
            RM_MeshySave.UpsertStreamingGeneratedVideo(
                characterKey,
                presetId,
                presetLabel,
                video.id,
                video.label,
                video.motionPrompt,
                video.usageId,
                video.usageLabel,
                usageCustomText,
                string.Empty,
                video.durationSec <= 0 ? 5 : video.durationSec,
                videoPath,
                string.Empty,
                string.Empty,
                string.Empty,
                thumbnailPath,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                "Succeeded",
                video.lipSync,
                video.transparentBackground,
                null);
        }
    }

    /// <summary>
    /// Reads "path&lt;TAB&gt;sha" lines. Blank or short lines and rows with an empty field are
    /// skipped, and a later duplicate path overwrites an earlier one.
    /// </summary>
    static Dictionary<string, string> ReadSeedHashes(string hashesPath)
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        if (!File.Exists(hashesPath))
        {
            return map;
        }
        try
        {
            foreach (string raw in File.ReadAllLines(hashesPath))
            {
                string line = raw?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                if (fields.Length < 2)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(fields[0]) || string.IsNullOrEmpty(fields[1]))
                {
                    continue;
                }
                map[fields[0].Replace('\\', '/')] = fields[1];
            }
        }
        catch (Exception exn)
        {
            // A read error keeps whatever rows were parsed before it, so later checks fall back to
            // the legacy hashes for the rest.
            Debug.LogWarning($"[PresetCharacter] 展開済みハッシュ記録の読み込みに失敗しました: {exn.Message}");
        }
        return map;
    }

    /// <summary>
    /// Rows are sorted by path with ordinal order and written as UTF-8 without a byte order mark,
    /// so unchanged data produces identical files.
    /// </summary>
    static void WriteSeedHashes(string hashesPath, Dictionary<string, string> hashes)
    {
        StringBuilder sb = new();
        foreach (KeyValuePair<string, string> pair in hashes.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            sb.Append(pair.Key).Append('\t').Append(pair.Value).AppendLine();
        }
        File.WriteAllText(hashesPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns 64 lowercase hex characters. It opens the file for reading, so callers check that
    /// the file exists first.
    /// </summary>
    static string ComputeSha256(string filePath)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(filePath);
        byte[] digest = sha.ComputeHash(stream);
        StringBuilder sb = new StringBuilder(digest.Length * 2);
        for (int i = 0; i < digest.Length; i++)
        {
            sb.Append(digest[i].ToString("x2"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// One manifest file row. The path uses forward slashes and a missing hash becomes an empty
    /// string.
    /// </summary>
    readonly struct ManifestEntry
    {
        public ManifestEntry(string relativePath, long size, string sha256)
        {
            RelativePath = relativePath;
            Size = size;
            Sha256 = sha256 ?? string.Empty;
        }

        public string RelativePath { get; }

        public long Size { get; }

        public string Sha256 { get; }
    }

    /// <summary>
    /// What the pool-thread copy hands back to EnsureSeededAsync: status, number of files actually
    /// copied, and the manifest version for the log.
    /// </summary>
    readonly struct CopyOutcome
    {
        public CopyOutcome(SeedResult result, int copiedFiles, string version)
        {
            Result = result;
            CopiedFiles = copiedFiles;
            Version = version;
        }

        public SeedResult Result { get; }

        public int CopiedFiles { get; }

        public string Version { get; }
    }

    /// <summary>同梱メタデータ（preset_character.json）。UnityEngine.JsonUtility で読む。</summary>
    [Serializable]
    public sealed class PresetCharacterMetadata
    {
        /// <summary>
        /// CopyBundle's version check reads the manifest's version row, not this field.
        /// </summary>
        public string version;
        public string createdAtIso;
        public string characterSettings;
        /// <summary>
        /// The label is used only when no bundled preset with the same model already has a
        /// non-blank label.
        /// </summary>
        public string label = RM_Loc.T("お試しキャラ");
        /// <summary>
        /// File names are joined to ModelDirectory. Only the model file is required; the others may
        /// be absent.
        /// </summary>
        public string modelFileName = "rigged_fbx.fbx";
        public string idleFileName = "idle_fbx.fbx";
        public string generatedGlbFileName = "generated_glb.glb";
        public string thumbnailFileName = "thumbnail.png";
        public string sourceImageFileName = "source.png";
        /// <summary>
        /// Video entries need both an id and a file name; others are skipped by RegisterVideos.
        /// </summary>
        public List<PresetVideoMetadata> videos = new();
        /// <summary>
        /// Order matters: the first framing also hosts every bundled video.
        /// </summary>
        public List<PresetFramingMetadata> framings = new();
    }

    [Serializable]
    public sealed class PresetVideoMetadata
    {
        public string id;
        public string fileName;
        public string thumbnailFileName;
        public string label;
        public string motionPrompt;
        public string usageId;
        public string usageLabel;
        public string usageCustomText;
        public bool lipSync;
        /// <summary>
        /// Zero or negative values are replaced by 5 when registering.
        /// </summary>
        public int durationSec = 5;
        public bool transparentBackground = true;
    }

    [Serializable]
    public sealed class PresetFramingMetadata
    {
        /// <summary>
        /// Trimmed for duplicate detection but passed as written to RM_MeshySave, both for the
        /// lookup and for the saved state.
        /// </summary>
        public string presetId;
        public string presetLabel;
        public float upperBodyVerticalBias;
        public float upperBodyHorizontalBias;
        public float characterYaw;
        public float characterPitch;
        public Vector3 armPoseLeftUpperArm;
        public Vector3 armPoseLeftLowerArm;
        public Vector3 armPoseRightUpperArm;
        public Vector3 armPoseRightLowerArm;
        public Vector3 armPoseHead;
        public float upperBodyScale = 1f;
    }
}
