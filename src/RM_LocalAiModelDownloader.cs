#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ローカルAIに必要な全データ（LLMバイナリ・STTバイナリ・LLMモデル・STTモデル・VADモデル）を
/// 同梱シードからの配置、またはDL/展開で用意する。
/// 既に揃っているファイルは再取得しない。
///
/// バイナリの入手先:
///  - Windows : llama.cpp / whisper.cpp の公式GitHubリリースzip
///  - macOS   : STT は公式Homebrew Bottle（ghcr.io）から取得して組み立てる（AssembleMacSttFromBottlesAsync）。
///
/// DLは System.Net.Http.HttpClient、zip展開は ZipArchive、tar.gz展開は /usr/bin/tar で行う。
/// </summary>
public static class RM_LocalAiModelDownloader
{
    /// <summary>実行中の一括DLタスク（多重起動防止）。</summary>
    private static Task<bool>? _runningTask = null;

    /// 直近項目の失敗例外（テレメトリ用）。
    private static Exception? _lastFailureException = null;

    /// 準備失敗のテレメトリを送信済みか（1回の実行につき1回だけ送る）。
    private static bool _prepareFailureTelemetrySent = false;

    /// ダウンロード進捗の公開先。バックグラウンドスレッドからの書き込みも受けるため、
    /// ロック下でコピーしたスナップショットを返す。
    public static ProgressState State
    {
        // Returns a copy taken under _stateLock, so a reader on the main thread never sees an
        // update that UpdateState has only half written; changing the returned object does not
        // touch the live state.
        get
        {
            lock (_stateLock)
            {
                return _state.Snapshot();
            }
        }
    }

    /// DL中かどうかのショートカット。
    public static bool IsDownloading => State.IsDownloading;

    // 現在項目の進捗ベースと重み（DL中の全体進捗計算用）。
    private static float _currentItemBase = 0f;
    /// <summary>
    /// RunItem sets _currentItemBase and _currentItemWeight before each item. DownloadOnceAsync and
    /// ReportSeedCopyProgress read them, so byte-level progress lands inside the current item's
    /// slice of the overall bar.
    /// </summary>
    private static float _currentItemWeight = 0f;

    /// <summary>実行中の同梱シード構築タスク（多重起動防止）。</summary>
    private static Task<bool>? _runningSeedBuildTask = null;

    /// <summary>
    /// 進捗状態が更新されるたびに発火する。
    /// 注意: イベントはバックグラウンドスレッドから発火されることがある。購読側はメインスレッドに
    /// 戻して処理すること。
    /// </summary>
    public static event Action? OnProgressChanged;

    /// <summary>全データが揃っているかチェックする（マッチ開始直前のゲート用）。
    /// GetMissingLabels(settings).Count == 0 と等価。</summary>
    public static bool IsEverythingReady(RM_LocalAiSettings settings)
    {
        // An unsupported platform yields one label, so that case also reports not ready.
        return GetMissingLabels(settings).Count == 0;
    }

    /// <summary>
    /// 不足しているデータのラベル一覧を返す。
    /// VAD モデルはチェック対象外。
    /// </summary>
    public static List<string> GetMissingLabels(RM_LocalAiSettings settings)
    {
        // Labels go through RM_Loc.T, so they are localized display text and not keys to compare
        // against.
        var missing = new List<string>();
        // Returns at once on an unsupported platform with exactly one label, without checking
        // paths that may not apply.
        if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.Unsupported)
        {
            missing.Add(RM_Loc.T("非対応プラットフォーム"));
            return missing;
        }
        // Only existence is checked here and sizes are not compared, unlike EnsureFileAsync.
        // Example: with nothing installed, four labels come back in the order LLM binary, STT
        // binary, LLM model, STT model.
        if (!File.Exists(RM_LocalAiSettings.LlmServerExePath))
        {
            missing.Add(RM_Loc.T("LLM バイナリ"));
        }
        if (!File.Exists(RM_LocalAiSettings.SttServerExePath))
        {
            missing.Add(RM_Loc.T("STT バイナリ"));
        }
        if (!File.Exists(settings.LlmModelPath))
        {
            missing.Add(RM_Loc.T("LLM モデル"));
        }
        if (!File.Exists(settings.SttModelPath))
        {
            missing.Add(RM_Loc.T("STT モデル"));
        }
        return missing;
    }

    // ==========================================================
    // 全体フロー
    // ==========================================================

    /// <summary>
    /// バイナリとモデルのDLと展開を順に行う。
    /// 既に存在するファイルはスキップ（force=true で強制再取得）。
    /// 進捗は OnProgressChanged を購読して受け取る。
    /// </summary>
    public static Task<bool> DownloadAllAsync(RM_LocalAiSettings? settings, bool force = false, CancellationToken ct = default)
    {
        // WarmPathCache runs on the caller's thread, before Task.Run hands the work to the thread
        // pool.
        RM_LocalAiSettings.WarmPathCache();
        // The check and the start happen under _stateLock, so two callers cannot both start a run.
        lock (_stateLock)
        {
            // A second call during a run gets the same task back, and its own settings, force and
            // ct are ignored.
            if (_runningTask != null && !_runningTask.IsCompleted)
            {
                return _runningTask;
            }
            // A null settings argument falls back to RM_LocalAiSettings.Shared.
            _runningTask = Task.Run(() => DownloadAllInternalAsync(settings ?? RM_LocalAiSettings.Shared, force, ct));
            return _runningTask;
        }
    }

    /// <summary>
    /// Returns true only when every required item succeeded; VAD does not count. Cancellation
    /// returns false without an error message, and other exceptions are classified and sent to
    /// telemetry.
    /// </summary>
    private static async Task<bool> DownloadAllInternalAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        // On an unsupported platform the run ends here with an error and a telemetry event, before
        // the progress state is reset.
        if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.Unsupported)
        {
            SetError(RM_Loc.T("非対応OS環境です"), "unsupported_platform");
            TrackPrepareFailedOnce("platform", "platform_check", "unsupported_platform", null);
            return false;
        }

        // Clears the previous item's failure record and re-arms the one-shot telemetry flag for
        // this run.
        ResetFailureTracking();
        UpdateState(s =>
        {
            s.IsDownloading = true;
            s.IsSeeding = false;
            s.LastError = string.Empty;
            s.LastErrorCategory = string.Empty;
            // The item count follows whether the VAD item will run: 5 with VAD, 4 without.
            s.ItemCount = settings.sttVadEnabled ? 5 : 4;
            s.CurrentItemIndex = 0;
            s.OverallProgress01 = 0f;
        });

        try
        {
            // Both folders are created up front; CreateDirectory does nothing when they already
            // exist.
            Directory.CreateDirectory(RM_LocalAiSettings.RootDir);
            Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);

            // The right side of `ok &= await` is always evaluated, so a failed item does not stop
            // the later ones. Every item is tried, and ok ends false if any of them failed.
            var ok = true;
            // The weights are each item's share of the overall bar: 0.02 + 0.01 + 0.67 + 0.29 +
            // 0.01 = 1.00 with VAD and 0.99 without, which the completion step raises to 1.
            ok &= await RunItem(0, 0.02f, RM_Loc.T("LLM バイナリ"), "llm_bin", () => EnsureLlmBinaryAsync(settings, force, ct), ct, trackFailure: true);
            ok &= await RunItem(1, 0.01f, RM_Loc.T("STT バイナリ"), "stt_bin", () => EnsureSttBinaryAsync(settings, force, ct), ct, trackFailure: true);
            // The fixed URL is passed to BuildModelUrlCandidates together with the configured file
            // name. The byte count is the expected size, so a file of any other length is
            // rejected.
            ok &= await RunItem(2, 0.67f, RM_Loc.T("LLM モデル"), "llm_model",
                () => EnsureFileAsync(
                    RM_LocalAiSettings.BuildModelUrlCandidates(settings.llmModelFileName, "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf"),
                    settings.LlmModelPath, 1117320736L, RM_Loc.T("LLM モデル"), settings, force, ct,
                    seedItem: RM_LocalAiAssetSeeder.SeedItem.LlmModel),
                ct, trackFailure: true);
            // Same pattern as the LLM model: EnsureFileAsync tries each candidate URL in turn
            // against the expected size.
            ok &= await RunItem(3, 0.29f, RM_Loc.T("STT モデル"), "stt_model",
                () => EnsureFileAsync(
                    RM_LocalAiSettings.BuildModelUrlCandidates(settings.sttModelFileName, "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin"),
                    settings.SttModelPath, 487601967L, RM_Loc.T("STT モデル"), settings, force, ct,
                    seedItem: RM_LocalAiAssetSeeder.SeedItem.SttModel),
                ct, trackFailure: true);
            // VAD runs with trackFailure false, so its failure neither writes LastError nor sends
            // telemetry.
            if (settings.sttVadEnabled)
            {
                var vadOk = await RunItem(4, 0.01f, RM_Loc.T("VAD モデル"), "stt_vad",
                    () => EnsureFileAsync(
                        RM_LocalAiSettings.BuildModelUrlCandidates(settings.sttVadModelFileName, "https://huggingface.co/ggml-org/whisper-vad/resolve/main/ggml-silero-v5.1.2.bin"),
                        settings.SttVadModelPath, 885098L, RM_Loc.T("VAD モデル"), settings, force, ct,
                        seedItem: RM_LocalAiAssetSeeder.SeedItem.SttVadModel),
                    ct, trackFailure: false);
                // ok is left untouched, so a missing VAD model still lets the whole run report
                // success.
                if (!vadOk)
                {
                    // VAD は任意部品。失敗しても音量ゲートで発話検出を続けられるため全体は失敗にしない
                    Debug.LogWarning("[LocalAI] VAD モデルを取得できませんでした。音量ゲートだけで発話検出を続けます（幻聴が増えることがあります）");
                }
            }

            // On failure, OverallProgress01 keeps the value reached so far and the label keeps
            // whatever SetError wrote.
            UpdateState(s =>
            {
                s.IsDownloading = false;
                // Setting 1 on success also covers the 0.99 total when VAD is off.
                s.OverallProgress01 = ok ? 1f : s.OverallProgress01;
                if (ok)
                {
                    s.CurrentItemLabel = RM_Loc.T("完了");
                }
            });

            return ok;
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears IsDownloading and shows the cancel label, but it writes no
            // LastError and sends no telemetry.
            UpdateState(s =>
            {
                s.IsDownloading = false;
                s.CurrentItemLabel = RM_Loc.T("キャンセル");
            });
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions thrown outside an item's own handling, such as directory creation
            // failing, are classified like item failures and reported under item "init".
            var classified = ClassifyException(ex);
            var category = classified.Item1;
            SetError(classified.Item2, category);
            TrackPrepareFailedOnce("init", "prepare_exception", category, ex);
            Debug.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// 項目実行ラッパー。項目の結果を返す。
    /// trackFailure=true の項目（ローカルAI本体の部品）は失敗時に分類済みメッセージを書き込む。
    /// 任意部品（VAD）は書き込まない。
    /// </summary>
    private static Task<bool> RunItem(int index, float weight, string label, Func<Task<bool>> action, CancellationToken ct)
    {
        // Short overload used by the seed build. It has no item key and passes trackFailure false,
        // so a failure drops to the fallback branch that writes a generic message.
        return RunItem(index, weight, label, string.Empty, action, ct, false);
    }

    /// <summary>
    /// Moves overall progress from the item's start value to start + weight, whatever the action
    /// returns, and turns a failed result into LastError.
    /// </summary>
    private static async Task<bool> RunItem(
        int index,
        float weight,
        string label,
        string itemKey,
        Func<Task<bool>> action,
        CancellationToken ct,
        bool trackFailure)
    {
        // The start value is the overall progress the previous item left behind, so the slices
        // stack. Example: after items 0 and 1, the LLM model starts at 0.03.
        float baseProgress;
        lock (_stateLock)
        {
            baseProgress = _state.OverallProgress01;
        }
        // Written without the lock, then read back through CurrentOverallBase and
        // CurrentItemWeight by this item's download or seed copy.
        _currentItemBase = baseProgress;
        _currentItemWeight = weight;
        // The previous item's failure info is cleared, so an empty record afterwards means this
        // item recorded nothing.
        ClearItemFailure();

        UpdateState(s =>
        {
            s.CurrentItemIndex = index;
            s.CurrentItemLabel = label;
            s.CurrentItemProgress01 = 0f;
        });

        // If the action throws, the exception passes straight to the caller's catch and the
        // completion update below is skipped.
        var ok = await action();

        // The slice is filled even when the item failed, so the bar keeps moving forward through
        // failed items.
        UpdateState(s =>
        {
            s.CurrentItemProgress01 = 1f;
            // Example: base 0.03 with weight 0.67 ends at exactly 0.70, whatever rounding the byte
            // reports had.
            s.OverallProgress01 = baseProgress + weight;
        });

        // Uses what the action stored through RecordItemFailure. A missing category becomes
        // "unknown", a missing phase "download", and a missing message a generic "failed to get
        // {label}".
        if (!ok && trackFailure)
        {
            // 項目処理内で失敗時に記録された分類を使う
            var category = string.IsNullOrEmpty(_lastFailureCategory) ? "unknown" : _lastFailureCategory;
            var phase = string.IsNullOrEmpty(_lastFailurePhase) ? "download" : _lastFailurePhase;
            SetError(
                string.IsNullOrEmpty(_lastFailureUserMessage)
                    ? RM_Loc.T("{0} の取得に失敗しました", label)
                    : _lastFailureUserMessage,
                category);
            // Only the first failed item of a run reaches telemetry; TrackPrepareFailedOnce drops
            // the later ones.
            TrackPrepareFailedOnce(itemKey, phase, category, _lastFailureException);
        }
        else if (!ok && string.IsNullOrEmpty(itemKey))
        {
            // 項目キーを持たない項目（シード構築など）のフォールバック
            SetError(RM_Loc.T("{0} の取得に失敗しました", label), _lastFailureCategory);
        }
        // An item that has a key but passes trackFailure false, like VAD, matches neither branch,
        // so its failure leaves LastError as it was.
        return ok;
    }

    /// <summary>
    /// ダウンロード進捗報告ヘルパー。
    /// </summary>
    private static void ReportItemProgress(float itemProgress01, float itemBase, float itemWeight)
    {
        // Maps byte progress inside the current item onto the overall bar.
        UpdateState(s =>
        {
            s.CurrentItemProgress01 = Mathf.Clamp01(itemProgress01);
            // Both values are clamped to 0..1. Example: base 0.03, weight 0.67 and half the bytes
            // received give 0.03 + 0.335 = 0.365.
            s.OverallProgress01 = Mathf.Clamp01(itemBase + itemWeight * s.CurrentItemProgress01);
        });
    }

    /// <summary>
    /// 現在項目がシード配置（ローカル展開）かDL中かを示す表示フラグを立てる。
    /// </summary>
    internal static void SetCurrentItemSeeding(bool isSeeding)
    {
        // Only flips the display flag; seeding code calls it to switch between "placing" and
        // "downloading" wording.
        UpdateState(s => s.IsSeeding = isSeeding);
    }

    /// <summary>シードコピーの進捗報告（項目内0..1）。</summary>
    internal static void ReportSeedCopyProgress(float itemProgress01)
    {
        // Uses the slice RunItem set for the current item, so a seed copy fills the same range a
        // download would.
        ReportItemProgress(itemProgress01, CurrentOverallBase(), CurrentItemWeight());
    }

    // ==========================================================
    // 項目別: LLM バイナリ（公式 llama.cpp アーカイブ・bin/ 配下に展開）
    // ==========================================================

    private static async Task<bool> EnsureLlmBinaryAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        // 1) 同梱StreamingAssetsシードがあればDLなしで配置
        var seedResult = await RM_LocalAiAssetSeeder.TrySeedItemAsync(
            RM_LocalAiAssetSeeder.SeedItem.LlmBinary, settings, force, ct);
        // Seeded means the bundled copy was placed, so nothing is downloaded.
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }
        // Failed logs a warning and falls back to download; any other result also continues to the
        // checks below.
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            if (RM_LocalAiAssetSeeder.LastSeedException != null)
            {
                // The seed exception stays as the reported reason unless a later step records its
                // own.
                RecordItemFailure("seed", RM_LocalAiAssetSeeder.LastSeedException);
            }
            Debug.LogWarning("[LocalAI] 同梱シードからの LLM バイナリ配置に失敗したため DL へフォールバックします");
        }

        // Without force, an existing server executable counts as done; only that one file is
        // checked, not the libraries beside it.
        if (!force && File.Exists(RM_LocalAiSettings.LlmServerExePath))
        {
            return true;
        }
        // With no download information for this platform there is no fallback, and the item fails
        // with whatever reason was recorded, or none.
        if (!RM_LocalAiSettings.TryGetLlmBinaryInfo(out var url, out var size, out var isTarGz))
        {
            if (RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.MacArm64)
            {
                Debug.LogError(
                    "[LocalAI] Apple Silicon版LLMはmacOS 14対応の同梱シードが必須です。"
                    + "公式b10080 arm64 archiveはminos 26.0のためフォールバックDLしません。");
            }
            return false;
        }

        // All download and unpack work happens under RootDir/tmp_llm_bin, and the finally block
        // removes it on success, failure or cancellation.
        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_llm_bin");
        var archivePath = Path.Combine(tmpDir, isTarGz ? "llm_bin.tar.gz" : "llm_bin.zip");
        var extractDir = Path.Combine(tmpDir, "extract");
        try
        {
            // A null token and a null hash mean the release archive is checked by size only.
            if (!await DownloadWithRetryAsync(url, null, archivePath, size, null, settings, ct))
            {
                return false;
            }
            // Cleared so that files from an older extraction cannot be found by the search below.
            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, isTarGz))
            {
                return false;
            }

            // 展開先から llama-server[.exe] を探し、同じディレクトリの中身を bin/ に配置する
            var exeName = IsWindows() ? "llama-server.exe" : "llama-server";
            // Searched recursively and case-insensitively because the executable's depth inside
            // the archive may vary; the first match wins.
            var serverExe = FindFileRecursive(extractDir, exeName);
            if (serverExe == null)
            {
                RecordItemFailure("extract", "archive_extract", RM_Loc.T("展開失敗（空き容量・セキュリティを確認）"), null);
                Debug.LogError($"[LocalAI] llama-server がアーカイブ内に見つかりません");
                return false;
            }
            // The running LLM server is stopped before its directory is overwritten.
            RM_LocalAiProcessManager.ShutdownServer(RM_LocalAiProcessManager.ServerKind.Llm);
            // Copies only the files that sit beside the executable, not subfolders, into
            // LlmBinaryDir, overwriting files of the same name.
            CopyDirectoryFlat(Path.GetDirectoryName(serverExe)!, RM_LocalAiSettings.LlmBinaryDir);
            // On non-Windows hosts the copied server is post-processed to set its execute bit.
            if (!IsWindows())
            {
                PostProcessMacLlmBinary();
            }

            // Success means the executable exists at LlmServerExePath after the copy.
            var ok = File.Exists(RM_LocalAiSettings.LlmServerExePath);
            Debug.Log($"[LocalAI] LLM バイナリ配置完了: {RM_LocalAiSettings.LlmBinaryDir} ok={ok}");
            return ok;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so DownloadAllInternalAsync can show the cancel state; the
            // finally block still cleans the temp folder.
            throw;
        }
        catch (Exception ex)
        {
            // Other exceptions, such as a failed copy, are recorded under phase copy_binary and
            // become a false result.
            RecordItemFailure("copy_binary", ex);
            Debug.LogError($"[LocalAI] LLM バイナリ配置で例外: {ex.Message}");
            return false;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    // ==========================================================
    // 項目別: STT バイナリ（Windowsはzip / macOSはbottleから組立）
    // ==========================================================

    private static async Task<bool> EnsureSttBinaryAsync(RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        // Same order as for the LLM binary: try the seed first, then download.
        var seedResult = await RM_LocalAiAssetSeeder.TrySeedItemAsync(
            RM_LocalAiAssetSeeder.SeedItem.SttBinary, settings, force, ct);
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            if (RM_LocalAiAssetSeeder.LastSeedException != null)
            {
                RecordItemFailure("seed", RM_LocalAiAssetSeeder.LastSeedException);
            }
            Debug.LogWarning("[LocalAI] 同梱シードからの STT バイナリ配置に失敗したため DL へフォールバックします");
        }

        // Uses the settings' own completeness check instead of the single file test the LLM branch
        // uses.
        if (!force && settings.IsSttBinaryDownloaded())
        {
            return true;
        }
        // Windows uses a release zip; every other platform assembles the binary from bottles.
        if (IsWindows())
        {
            return await EnsureSttBinaryWindowsAsync(settings, ct);
        }
        return await EnsureSttBinaryMacAsync(settings, ct);
    }

    private static async Task<bool> EnsureSttBinaryWindowsAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        // With no zip information for this platform, the item ends without a download.
        if (!RM_LocalAiSettings.TryGetSttBinaryZipInfo(out var url, out var size))
        {
            return false;
        }
        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_stt_bin");
        var archivePath = Path.Combine(tmpDir, "stt_bin.zip");
        var extractDir = Path.Combine(tmpDir, "extract");
        try
        {
            if (!await DownloadWithRetryAsync(url, null, archivePath, size, null, settings, ct))
            {
                return false;
            }
            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, false))
            {
                return false;
            }

            // Only the .exe name is searched for, which matches Windows file naming.
            var serverExe = FindFileRecursive(extractDir, "whisper-server.exe");
            if (serverExe == null)
            {
                RecordItemFailure("extract", "archive_extract", RM_Loc.T("展開失敗（空き容量・セキュリティを確認）"), null);
                Debug.LogError($"[LocalAI] whisper-server.exe がアーカイブ内に見つかりません");
                return false;
            }
            // Stops the running STT server before its files are replaced.
            RM_LocalAiProcessManager.ShutdownServer(RM_LocalAiProcessManager.ServerKind.Stt);
            CopyDirectoryFlat(Path.GetDirectoryName(serverExe)!, RM_LocalAiSettings.SttBinaryDir);

            var ok = File.Exists(RM_LocalAiSettings.SttServerExePath);
            Debug.Log($"[LocalAI] STT バイナリ配置完了: {RM_LocalAiSettings.SttBinaryDir} ok={ok}");
            return ok;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            RecordItemFailure("copy_binary", ex);
            Debug.LogError($"[LocalAI] STT バイナリ配置で例外: {ex.Message}");
            return false;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    /// <summary>
    /// macOS 用 STT バイナリの組立。公式 Homebrew Bottle（ghcr.io）から
    /// 以下3つを取得し、RM_LocalAiSettings.SttBinaryDir の bin/ と lib/ に再編成する:
    ///   - whisper-cpp: bin/whisper-server、lib/libwhisper.1.dylib
    ///   - ggml:        lib/libggml.0.dylib、lib/libggml-base.0.dylib、libexec/*.so（bin/ に配置）
    ///   - libomp:      lib/libomp.dylib
    /// </summary>
    private static async Task<bool> EnsureSttBinaryMacAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        // Bottle keys come from the settings' fallback order and are tried first to last.
        var sttDir = RM_LocalAiSettings.SttBinaryDir;
        var tmpDir = Path.Combine(RM_LocalAiSettings.RootDir, "tmp_stt_bottles");

        // Shares the assembly routine with the seed build, which calls it with its own target
        // folder and key order.
        var built = await AssembleMacSttFromBottlesAsync(
            sttDir, tmpDir, RM_LocalAiSettings.GetBottleKeyFallbackOrder(), settings, ct);
        if (!built)
        {
            Debug.LogError("[LocalAI] STT バイナリ（macOS bottle）の構築に失敗しました");
        }
        return built;
    }

    /// <summary>
    /// whisper-cpp / ggml / libomp bottle を取得して sttDir（bin/・lib/）に組み立てる共通処理。
    /// bottle キーごとにDL/展開/パッチを丸ごと試し、最初に成功したもので確定する。
    /// </summary>
    private static async Task<bool> AssembleMacSttFromBottlesAsync(string sttDir, string tmpDir, IEnumerable<string> bottleKeys, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // bin/ takes the server and backend plugins, lib/ takes the shared libraries.
        var binDir = Path.Combine(sttDir, "bin");
        var libDir = Path.Combine(sttDir, "lib");
        string? lastError = null;

        // Each key is one complete attempt covering all three bottles, extraction and copying; any
        // failed step moves on to the next key.
        foreach (var bottleKey in bottleKeys)
        {
            // Keys with no bottle information are skipped without changing lastError.
            if (!RM_LocalAiSettings.TryGetBottleInfos(bottleKey, out var whisperBottle, out var ggmlBottle, out var libompBottle))
            {
                continue;
            }
            try
            {
                // The temp folder is emptied for each key so files from a failed key cannot carry
                // into the next attempt.
                CleanDirectory(tmpDir);

                var whisperTar = Path.Combine(tmpDir, "whisper.tar.gz");
                // Each bottle download first fetches a registry token, then checks the blob's size
                // and SHA-256.
                if (!await DownloadBottleAsync(whisperBottle, whisperTar, settings, ct))
                {
                    lastError = RM_Loc.T("whisper-cpp bottle DL 失敗");
                    continue;
                }
                var whisperExtract = Path.Combine(tmpDir, "whisper");
                if (!await ExtractArchiveAsync(whisperTar, whisperExtract, true))
                {
                    lastError = RM_Loc.T("whisper-cpp bottle 展開失敗");
                    continue;
                }

                var ggmlTar = Path.Combine(tmpDir, "ggml.tar.gz");
                if (!await DownloadBottleAsync(ggmlBottle, ggmlTar, settings, ct))
                {
                    lastError = RM_Loc.T("ggml bottle DL 失敗");
                    continue;
                }
                var ggmlExtract = Path.Combine(tmpDir, "ggml");
                if (!await ExtractArchiveAsync(ggmlTar, ggmlExtract, true))
                {
                    lastError = RM_Loc.T("ggml bottle 展開失敗");
                    continue;
                }

                // libomp is fetched last; nothing outside tmpDir changes until all three bottles
                // have extracted.
                var libompTar = Path.Combine(tmpDir, "libomp.tar.gz");
                if (!await DownloadBottleAsync(libompBottle, libompTar, settings, ct))
                {
                    lastError = RM_Loc.T("libomp bottle DL 失敗");
                    continue;
                }
                var libompExtract = Path.Combine(tmpDir, "libomp");
                if (!await ExtractArchiveAsync(libompTar, libompExtract, true))
                {
                    lastError = RM_Loc.T("libomp bottle 展開失敗");
                    continue;
                }

                // 入っている bin/・lib/ は 3 つの bottle が揃ってから消すので、DL に失敗しても今の STT は残る。
                CleanDirectory(binDir);
                // Both output folders are emptied before copying, so no file from an earlier build
                // stays behind.
                CleanDirectory(libDir);
                // Versioned library names in the bottles are copied under shorter names, for
                // example libwhisper.1.9.1.dylib becomes lib/libwhisper.1.dylib. The || chain
                // stops at the first missing file.
                if (!CopyRequired(whisperExtract, "whisper-server", Path.Combine(binDir, "whisper-server")) ||
                    !CopyRequired(whisperExtract, "libwhisper.1.9.1.dylib", Path.Combine(libDir, "libwhisper.1.dylib")) ||
                    !CopyRequired(ggmlExtract, "libggml.0.15.1.dylib", Path.Combine(libDir, "libggml.0.dylib")) ||
                    !CopyRequired(ggmlExtract, "libggml-base.0.15.1.dylib", Path.Combine(libDir, "libggml-base.0.dylib")) ||
                    !CopyRequired(libompExtract, "libomp.dylib", Path.Combine(libDir, "libomp.dylib")))
                {
                    lastError = RM_Loc.T("bottle 内の必須ファイルが見つかりません");
                    continue;
                }
                // ggml の動的バックエンド（libexec/ 配下の *.so）を whisper-server と同じ bin/ に配置する
                var libexecDir = FindDirectoryRecursive(ggmlExtract, "libexec");
                // Without a libexec folder this key is given up and the next one is tried.
                if (libexecDir == null)
                {
                    lastError = RM_Loc.T("ggml libexec が見つかりません");
                    continue;
                }
                // Only .so files directly inside libexec are copied, flat into bin/ next to
                // whisper-server.
                foreach (var soFile in Directory.GetFiles(libexecDir, "*.so"))
                {
                    File.Copy(soFile, Path.Combine(binDir, Path.GetFileName(soFile)), true);
                }

                // Patching and signing must follow the copy because they edit the placed files in
                // place.
                PostProcessMacSttTree(sttDir);
                // The key that worked is written to .bottle_key inside the STT folder.
                File.WriteAllText(Path.Combine(sttDir, ".bottle_key"), bottleKey);

                // Success means the server file is present; tmpDir is cleaned before returning.
                var ok = File.Exists(Path.Combine(binDir, "whisper-server"));
                Debug.Log($"[LocalAI] STT バイナリ配置完了（bottle={bottleKey}）: {sttDir} ok={ok}");
                TryDeleteDirectory(tmpDir);
                return ok;
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the whole loop instead of moving on to the next key.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions keep their message as lastError and the loop continues with the
                // next key.
                lastError = ex.Message;
                Debug.LogWarning($"[LocalAI] bottle={bottleKey} での STT バイナリ構築に失敗: {ex}");
            }
        }

        // Reached when every key failed or none had information; in the second case lastError is
        // still null.
        TryDeleteDirectory(tmpDir);
        Debug.LogError($"[LocalAI] STT バイナリ（macOS bottle）の構築に失敗: {lastError}");
        return false;
    }

    /// <summary>配置済みの llama-server に実行権限を付与する（macOS 向け）。</summary>
    internal static void PostProcessMacLlmBinary()
    {
        // The LLM server only gets its execute bit here; there is no prefix rewrite or signing.
        RM_LocalAiMachOPatcher.EnsureExecutableBit(RM_LocalAiSettings.LlmServerExePath);
    }

    /// <summary>組み立て済みのSTT配置ディレクトリ（bin/・lib/）に対して
    /// Homebrew prefix の書き換え、書き換えたファイルの ad-hoc codesign、bin/ の実行権限付与を行う。</summary>
    internal static void PostProcessMacSttTree(string sttDir)
    {
        // Either folder may be missing, and a missing one is skipped.
        var binDir = Path.Combine(sttDir, "bin");
        var libDir = Path.Combine(sttDir, "lib");
        if (Directory.Exists(binDir))
        {
            foreach (var file in Directory.GetFiles(binDir))
            {
                // RewriteHomebrewPrefixes returns the number of changes it made. Only changed
                // files are re-signed, since editing a Mach-O file breaks its existing code
                // signature.
                if (RM_LocalAiMachOPatcher.RewriteHomebrewPrefixes(file, deepExecutableSearch: true) > 0)
                {
                    RM_LocalAiMachOPatcher.AdHocCodesign(file);
                }
                // The execute bit is set on every file in bin/, including the .so backends.
                RM_LocalAiMachOPatcher.EnsureExecutableBit(file);
            }
        }
        if (Directory.Exists(libDir))
        {
            foreach (var file in Directory.GetFiles(libDir))
            {
                // Libraries get the shallow search and no execute bit.
                if (RM_LocalAiMachOPatcher.RewriteHomebrewPrefixes(file, deepExecutableSearch: false) > 0)
                {
                    RM_LocalAiMachOPatcher.AdHocCodesign(file);
                }
            }
        }
    }

    /// <summary>
    /// Homebrew ghcr.io の匿名トークンを取得してから bottle blob をDLする（サイズ/sha256検証付き）。
    /// </summary>
    private static async Task<bool> DownloadBottleAsync(RM_LocalAiSettings.BottleInfo bottle, string targetPath, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // Asks for an anonymous pull token scoped to this formula's repository.
        var tokenUrl = $"https://ghcr.io/token?service=ghcr.io&scope=repository:homebrew/core/{bottle.Formula}:pull";
        string? token = null;
        // Makes up to downloadMaxRetries + 1 tries. After an exception it waits 1 s, 2 s, and so
        // on; a reply without a token is retried at once.
        for (var attempt = 0; attempt <= settings.downloadMaxRetries; attempt++)
        {
            try
            {
                // An HTTP error status throws from EnsureSuccessStatusCode and counts as a failed
                // try.
                using var tokenResponse = await _httpClient.GetAsync(tokenUrl, ct);
                tokenResponse.EnsureSuccessStatusCode();
                var tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                // The token is pulled out of the JSON by a regex on the "token" field, not by a
                // JSON parser.
                var tokenMatch = Regex.Match(tokenJson, "\"token\"\\s*:\\s*\"([^\"]+)\"");
                token = tokenMatch.Success ? tokenMatch.Groups[1].Value : null;
                if (!string.IsNullOrEmpty(token))
                {
                    break;
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Debug.LogWarning($"[LocalAI] ghcr token 取得失敗（{bottle.Formula}）: {ex.Message}");
                // The wait honours ct, so cancelling during it throws out of the method.
                await Task.Delay(1000 * (attempt + 1), ct);
            }
        }
        // When every try ends without a token, the bottle fails and no blob request is made.
        if (string.IsNullOrEmpty(token))
        {
            Debug.LogError($"[LocalAI] ghcr token が取得できません: {bottle.Formula}");
            return false;
        }

        // The blob is addressed by its digest, and after download it is checked against both the
        // size and that same digest.
        return await DownloadWithRetryAsync(
            $"https://ghcr.io/v2/homebrew/core/{bottle.Formula}/blobs/sha256:{bottle.Digest}",
            token,
            targetPath,
            bottle.Size,
            bottle.Digest,
            settings,
            ct);
    }

    // ==========================================================
    // 項目別: モデル（HTTP直DL）
    // ==========================================================

    private static Task<bool> EnsureFileAsync(string url, string targetPath, long expectedSize, string label, RM_LocalAiSettings settings, bool force, CancellationToken ct, RM_LocalAiAssetSeeder.SeedItem seedItem)
    {
        // Wraps the single URL as a one-element candidate list.
        return EnsureFileAsync(new[] { url }, targetPath, expectedSize, label, settings, force, ct, seedItem);
    }

    /// <summary>
    /// 候補URLを先頭から順に試して最初の成功で止める。候補0件はエラー。
    /// </summary>
    private static async Task<bool> EnsureFileAsync(string[] urls, string targetPath, long expectedSize, string label, RM_LocalAiSettings settings, bool force, CancellationToken ct, RM_LocalAiAssetSeeder.SeedItem seedItem)
    {
        // 1) 同梱StreamingAssetsシードがあればネット取得なしで配置
        var seedResult = await RM_LocalAiAssetSeeder.TrySeedItemAsync(seedItem, settings, force, ct);
        // Seeded returns before any existence or size check of targetPath.
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Seeded)
        {
            return true;
        }
        if (seedResult == RM_LocalAiAssetSeeder.SeedResult.Failed)
        {
            if (RM_LocalAiAssetSeeder.LastSeedException != null)
            {
                RecordItemFailure("seed", RM_LocalAiAssetSeeder.LastSeedException);
            }
            Debug.LogWarning($"[LocalAI] 同梱シードからの {label} 配置に失敗したため DL へフォールバックします");
        }

        try
        {
            // Without force, an existing file is kept only when its length matches, or when no
            // size is expected (zero or less).
            if (!force && File.Exists(targetPath))
            {
                if (expectedSize <= 0 || new FileInfo(targetPath).Length == expectedSize)
                {
                    return true;
                }
                // A size mismatch falls through to a download; the existing file is replaced only
                // after the new copy passes its checks.
                Debug.LogWarning($"[LocalAI] {label} のサイズ不一致のため再DL: {targetPath}");
            }
        }
        catch (Exception ex)
        {
            // If reading the existing file throws, the failure is recorded and the download is
            // still attempted.
            RecordItemFailure("verify_existing", ex);
            Debug.LogWarning($"[LocalAI] {label} の既存ファイル確認に失敗したため再DLを試みます: {ex.Message}");
        }

        // A null list and blank entries are dropped, so an all-blank list is treated the same as
        // no list.
        var candidates = (urls ?? Array.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToArray();
        if (candidates.Length == 0)
        {
            // SetError is called without a category, so LastErrorCategory is emptied.
            SetError(RM_Loc.T("{0} の取得元 URL がありません", label));
            return false;
        }

        for (var urlIndex = 0; urlIndex < candidates.Length; urlIndex++)
        {
            // Marks the last candidate, after which no cancellation check is made.
            var isLast = urlIndex == candidates.Length - 1;
            if (urlIndex > 0)
            {
                Debug.LogWarning($"[LocalAI] {label} を次の候補から取得し直します: {DescribeHost(candidates[urlIndex])}");
            }
            // Every candidate downloads to the same target and .part path; the first one that
            // passes the checks ends the loop.
            if (await DownloadWithRetryAsync(candidates[urlIndex], null, targetPath, expectedSize, null, settings, ct))
            {
                return true;
            }
            // 中断は候補切り替えではなく即座に伝播させる
            if (!isLast)
            {
                // Between candidates, a cancelled ct throws instead of moving on to the next host.
                ct.ThrowIfCancellationRequested();
            }
        }
        // All candidates failed; the last recorded failure is the one RunItem reports.
        return false;
    }

    /// <summary>
    /// Returns only the host name, for log lines; a string that is not an absolute URI is returned
    /// whole.
    /// </summary>
    private static string DescribeHost(string url)
    {
        try
        {
            return new Uri(url).Host;
        }
        catch
        {
            return url;
        }
    }

    /// <summary>
    /// ストール検知＋サイズ/sha256検証＋最大N回リトライ付きの単発DL。
    /// 途中失敗時は .part を削除する。
    /// bearerToken は GHCR blob の匿名トークンDL用（公式リリースDLは null）。
    /// </summary>
    private static async Task<bool> DownloadWithRetryAsync(string url, string? bearerToken, string targetPath, long expectedSize, string? expectedSha256, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // Data goes to targetPath + ".part", so targetPath itself only ever receives a file that
        // passed its checks.
        var partPath = targetPath + ".part";
        // Makes downloadMaxRetries + 1 attempts in total. Example: with 2 retries there are three
        // attempts, with waits of 1 s and 2 s between them and none after the last.
        for (var attempt = 0; attempt <= settings.downloadMaxRetries; attempt++)
        {
            try
            {
                // The target's folder is created on every attempt, so a folder removed between
                // attempts is made again.
                var dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // A stall surfaces as TimeoutException and a bad status as HttpRequestException;
                // both land in the general catch below.
                await DownloadOnceAsync(url, bearerToken, partPath, settings.downloadStallTimeoutSeconds, ct);

                // サイズ/sha256 照合
                if (expectedSize > 0 && new FileInfo(partPath).Length != expectedSize)
                {
                    // ClassifyException later matches this message text to choose the
                    // size_mismatch category.
                    throw new IOException(RM_Loc.T("サイズ不一致: expected={0} actual={1}", expectedSize, new FileInfo(partPath).Length));
                }
                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    // The hash is computed only when one is expected; releases and models skip it.
                    var actualSha = await ComputeSha256Async(partPath, ct);
                    // The comparison ignores case, so upper- and lower-case hex both match.
                    if (!string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(RM_Loc.T("sha256 不一致: expected={0} actual={1}", expectedSha256, actualSha));
                    }
                }

                // File.Move does not overwrite by default, so an existing target is deleted first.
                if (File.Exists(targetPath))
                {
                    // force 再DL時は既存ファイルを新しいファイルで置き換える
                    File.Delete(targetPath);
                }
                File.Move(partPath, targetPath);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of ct itself is rethrown; any other
                // OperationCanceledException is handled as an ordinary failure and retried.
                TryDeleteFile(partPath);
                throw;
            }
            catch (Exception ex)
            {
                // The partial file is removed and the failure recorded on every failed attempt, so
                // the latest reason is the one kept.
                TryDeleteFile(partPath);
                RecordItemFailure("download", ex);
                Debug.LogWarning($"[LocalAI] DL 失敗（{attempt + 1}/{settings.downloadMaxRetries + 1}）: {url} : {ex.Message}");
                // There is no wait after the final attempt.
                if (attempt < settings.downloadMaxRetries)
                {
                    await Task.Delay(1000 * (attempt + 1), ct);
                }
            }
        }
        return false;
    }

    /// <summary>1回分のストリームDL。一定時間受信が止まったら中断扱いにして TimeoutException を投げる。</summary>
    private static async Task DownloadOnceAsync(string url, string? bearerToken, string partPath, float stallTimeoutSeconds, CancellationToken ct)
    {
        // A linked source: cancelling ct cancels the request, and the watchdog can also cancel it
        // without touching ct.
        using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Refreshed after each written chunk; the watchdog measures silence from this time.
        var lastProgressAt = DateTime.UtcNow;
        var stalled = false;

        // Polls once a second and cancels once no data has arrived for longer than
        // stallTimeoutSeconds. Example: with 30, the request is cancelled between 30 and about 31
        // seconds after the last chunk.
        var watchdog = Task.Run(async () =>
        {
            while (!stallCts.IsCancellationRequested)
            {
                // The delay takes no token, so the watchdog stops up to a second after being
                // cancelled.
                await Task.Delay(1000);
                if ((DateTime.UtcNow - lastProgressAt).TotalSeconds > stallTimeoutSeconds)
                {
                    stalled = true;
                    stallCts.Cancel();
                    break;
                }
            }
        });

        // Waiting for the response headers also runs under the stall token, so a server that never
        // answers is caught as well.
        try
        {
            // The Bearer header is added only when a token is given, as for registry blobs;
            // release URLs go without one.
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // rather than held in memory.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);
            response.EnsureSuccessStatusCode();

            // ContentLength may be absent; then no byte progress is reported, but the download
            // still runs.
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync();
            // FileMode.Create truncates any .part file left by an earlier attempt.
            await using var dest = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: true);

            var buffer = new byte[256 * 1024];
            var downloaded = 0L;
            while (true)
            {
                // Both read and write use the stall token, so the watchdog can break a blocked
                // read.
                var read = await source.ReadAsync(buffer, 0, buffer.Length, stallCts.Token);
                if (read <= 0)
                {
                    break;
                }
                await dest.WriteAsync(buffer, 0, read, stallCts.Token);
                downloaded += read;
                lastProgressAt = DateTime.UtcNow;

                if (total.HasValue && total.Value > 0)
                {
                    // Example: 50 MB received out of 100 MB gives item progress 0.5 inside the
                    // slice RunItem set.
                    ReportItemProgress((float)((double)downloaded / total.Value), CurrentOverallBase(), CurrentItemWeight());
                }
            }
        }
        catch (OperationCanceledException) when (stalled && !ct.IsCancellationRequested)
        {
            // Only a stall that ct did not cause becomes a TimeoutException; a user cancel stays
            // an OperationCanceledException.
            throw new TimeoutException($"Download stalled for {stallTimeoutSeconds:F0}s");
        }
        finally
        {
            // Stops the watchdog on every exit path and waits for it, so its loop never outlives
            // the download.
            stallCts.Cancel();
            try
            {
                await watchdog;
            }
            catch
            {
                // 何もしない
            }
        }
    }

    // 現在項目の進捗ベースと重み（RunItem が設定した値）
    private static float CurrentOverallBase() => _currentItemBase;
    /// <summary>
    /// Plain static reads that do not take _stateLock.
    /// </summary>
    private static float CurrentItemWeight() => _currentItemWeight;

    /// <summary>
    /// Hashes the whole file on a pool thread and returns lowercase hex with no separators; ct is
    /// checked only before hashing starts.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var sha = SHA256.Create();
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024);
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }, ct);
    }

    /// <summary>zip / tar.gz の展開（バックグラウンドで実行）。</summary>
    private static async Task<bool> ExtractArchiveAsync(string archivePath, string destDir, bool isTarGz)
    {
        // The destination is wiped first, so extraction always starts from an empty folder.
        CleanDirectory(destDir);

        // A tar.gz goes to the system tar; the result is the tool's success flag, and no failure
        // is recorded for it here.
        if (isTarGz)
        {
            // システム同梱の tar で展開する
            return await Task.Run(() =>
                RM_LocalAiMachOPatcher.RunTool("/usr/bin/tar", $"-xzf \"{archivePath}\" -C \"{destDir}\"", out _));
        }

        try
        {
            await Task.Run(() =>
            {
                // Zip extraction runs on a pool thread, and any exception, including the
                // outside-folder check below, is caught after it.
                using var archive = ZipFile.OpenRead(archivePath);
                var destRoot = Path.GetFullPath(destDir);
                // The trailing separator makes the prefix test exact; without it, a sibling folder
                // such as extract2 would pass as being inside extract.
                if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    destRoot += Path.DirectorySeparatorChar;
                }
                // Path case is ignored only on Windows.
                var pathComparison = IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                foreach (var entry in archive.Entries)
                {
                    // ディレクトリエントリ（Name が空）はスキップ
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        continue;
                    }
                    // Forward slashes in entry names are converted, and the full path is resolved
                    // so that any .. segments apply before the check.
                    var outPath = Path.GetFullPath(Path.Combine(destRoot, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Example: an entry named ../x.txt resolves to the parent of destRoot, fails
                    // this test and aborts the whole extraction.
                    if (!outPath.StartsWith(destRoot, pathComparison))
                    {
                        throw new InvalidDataException($"Zip entry is outside the destination directory: {entry.FullName}");
                    }
                    // Parent folders are created here because directory entries are skipped above.
                    Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                    // Overwrite lets a later entry with a duplicate name replace an earlier one
                    // instead of failing.
                    entry.ExtractToFile(outPath, overwrite: true);
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            // Recorded under phase extract; InvalidDataException maps to archive_extract in
            // ClassifyException.
            RecordItemFailure("extract", ex);
            Debug.LogError($"[LocalAI] zip 展開失敗: {archivePath} : {ex.Message}");
            return false;
        }
    }

    // ==========================================================
    // ファイル操作ユーティリティ
    // ==========================================================

    /// <summary>指定名の1ファイルを配下から探す（同梱フォルダ構成がリリースによって変わっても拾えるように）。</summary>
    private static string? FindFileRecursive(string rootDir, string fileName)
    {
        // Lists every file under rootDir first, and throws if rootDir is missing. Returns the
        // first case-insensitive name match in listing order, or null.
        var candidates = Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories);
        foreach (var candidate in candidates)
        {
            if (string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>指定名のディレクトリ（1つ目のヒット）を配下から探す。見つからなければ null。</summary>
    private static string? FindDirectoryRecursive(string rootDir, string dirName)
    {
        // The same search for folders; only the folder's own name is compared, not its path.
        var candidates = Directory.GetDirectories(rootDir, "*", SearchOption.AllDirectories);
        foreach (var candidate in candidates)
        {
            if (string.Equals(Path.GetFileName(candidate), dirName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// 指定名のファイルを配下から探し、見つかれば destPath へコピーする。見つからなければ false。
    /// </summary>
    private static bool CopyRequired(string extractRoot, string sourceFileName, string destPath)
    {
        // A missing file is logged but not recorded as a failure; callers set their own message.
        var source = FindFileRecursive(extractRoot, sourceFileName);
        if (source == null)
        {
            Debug.LogError($"[LocalAI] 必須ファイルがアーカイブ内に見つかりません: {sourceFileName}");
            return false;
        }
        // Creates the destination folder and overwrites any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        File.Copy(source, destPath, overwrite: true);
        return true;
    }

    /// <summary>指定ディレクトリ直下のファイルを destDir へコピーする（bin/ 直下に置く用）。</summary>
    private static void CopyDirectoryFlat(string sourceDir, string destDir)
    {
        // Copies top-level files only; subfolders of sourceDir are left out.
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), overwrite: true);
        }
    }

    /// <summary>
    /// Deletes and recreates so the folder exists and is empty; if the delete fails it is only
    /// logged and old files can remain.
    /// </summary>
    private static void CleanDirectory(string dir)
    {
        TryDeleteDirectory(dir);
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Deletion errors are logged and swallowed, so cleanup does not replace the real result with
    /// its own exception.
    /// </summary>
    private static void TryDeleteDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[LocalAI] 一時ディレクトリ削除失敗: {dir} : {ex.Message}");
        }
    }

    /// <summary>
    /// Errors are ignored; a leftover .part file is truncated by the next attempt.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 何もしない（次回再DL）
        }
    }

    /// <summary>
    /// Checks the operating system the code is running on, not a build target.
    /// </summary>
    private static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    // ==========================================================
    // 同梱StreamingAssetsシード生成（ビルド前に開発機で実行する）
    // ==========================================================

    /// <summary>
    /// 配布に同梱するStreamingAssetsシードを開発機で構築する。
    /// 構築先は常に <see cref="RM_LocalAiSettings.StreamingAssetsLocalAIDir"/> に固定する。
    /// </summary>
    public static Task<bool> BuildStreamingAssetsSeedAsync(RM_LocalAiSettings settings, CancellationToken ct = default)
    {
        // Same single-run guard as DownloadAllAsync, but with its own task field; both kinds of
        // run write the same ProgressState.
        RM_LocalAiSettings.WarmPathCache();
        lock (_stateLock)
        {
            // A second call during a build returns the running task, and its settings and ct are
            // ignored.
            if (_runningSeedBuildTask != null && !_runningSeedBuildTask.IsCompleted)
            {
                return _runningSeedBuildTask;
            }
            _runningSeedBuildTask = Task.Run(() => BuildStreamingAssetsSeedInternalAsync(settings ?? RM_LocalAiSettings.Shared, ct));
            return _runningSeedBuildTask;
        }
    }

    /// <summary>mac-arm64 STT シード用の bottle キー（先頭から順に試す）。</summary>
    private static IEnumerable<string> GetSeedBottleKeyOrder()
    {
        // AssembleMacSttFromBottlesAsync tries these keys in this order; the first one that fully
        // assembles wins.
        yield return "arm64_sonoma";
        yield return "arm64_sequoia";
        yield return "arm64_tahoe";
    }

    /// <summary>mac-x64 STT シード用の bottle キー。</summary>
    private static IEnumerable<string> GetSeedX64BottleKeyOrder()
    {
        // A single key, so any failure fails the mac-x64 item.
        yield return "sonoma";
    }

    /// <summary>
    /// 同梱シード構築の本体。mac(arm64/x64) と win-x64 の LLM/STT バイナリを用意し、
    /// StreamingAssets/LocalAI に配置してマニフェストを書き、検証する。
    /// 失敗時は例外を投げず false を返す。
    /// </summary>
    private static async Task<bool> BuildStreamingAssetsSeedInternalAsync(RM_LocalAiSettings settings, CancellationToken ct)
    {
        // The destination is checked before anything is deleted, since the folder is wiped below.
        var seedDir = RM_LocalAiSettings.StreamingAssetsLocalAIDir;
        // 配置先ガード: StreamingAssets/LocalAI 以外に書き込まない
        if (!seedDir.Replace('\\', '/').TrimEnd('/').EndsWith("StreamingAssets/LocalAI", StringComparison.Ordinal))
        {
            SetError(RM_Loc.T("シード配置先が想定外です: {0}", seedDir));
            return false;
        }

        // LastErrorCategory is not reset here, unlike in the download run.
        UpdateState(s =>
        {
            s.IsDownloading = true;
            s.IsSeeding = false;
            s.LastError = string.Empty;
            // Six items, with weights 0.35 + 0.13 + 0.18 + 0.10 + 0.14 + 0.10 = 1.00.
            s.ItemCount = 6;
            s.CurrentItemIndex = 0;
            s.OverallProgress01 = 0f;
        });

        // A unique temp root per build, so two builds never share files; finally removes it.
        var tmpRoot = Path.Combine(Path.GetTempPath(), "rm_localai_seed_build_" + Guid.NewGuid().ToString("N"));
        try
        {
            // The whole existing seed is removed, so nothing from an earlier seed survives into
            // the new one.
            TryDeleteDirectory(seedDir);
            Directory.CreateDirectory(seedDir);
            Directory.CreateDirectory(Path.Combine(seedDir, "models"));

            // As in the download run, every item runs even after one of them fails.
            var ok = true;
            // The Apple Silicon LLM is compiled from source instead of being taken from a release
            // archive.
            ok &= await RunItem(0, 0.35f, RM_Loc.T("LLM バイナリ（mac-arm64）"), () => BuildSeedMacArm64LlmFromSourceAsync(
                Path.Combine(seedDir, "bin", "llm", "mac-arm64"), Path.Combine(tmpRoot, "llm_mac_arm64"), settings, ct), ct);
            // Release archives are checked by size only.
            ok &= await RunItem(1, 0.13f, RM_Loc.T("LLM バイナリ（mac-x64）"), () => BuildSeedBinaryFromArchiveAsync(
                "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-macos-x64.tar.gz", 10883102L, true, "llama-server",
                Path.Combine(seedDir, "bin", "llm", "mac-x64"), Path.Combine(tmpRoot, "llm_mac_x64"), settings, ct), ct);
            ok &= await RunItem(2, 0.18f, RM_Loc.T("LLM バイナリ（win-x64）"), () => BuildSeedBinaryFromArchiveAsync(
                "https://github.com/ggml-org/llama.cpp/releases/download/b10080/llama-b10080-bin-win-cpu-x64.zip", 18013659L, false, "llama-server.exe",
                Path.Combine(seedDir, "bin", "llm", "win-x64"), Path.Combine(tmpRoot, "llm_win"), settings, ct), ct);
            ok &= await RunItem(3, 0.10f, RM_Loc.T("STT バイナリ（win-x64）"), () => BuildSeedBinaryFromArchiveAsync(
                "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.1/whisper-bin-x64.zip", 7982101L, false, "whisper-server.exe",
                Path.Combine(seedDir, "bin", "stt", "win-x64"), Path.Combine(tmpRoot, "stt_win"), settings, ct), ct);
            // The same assembly routine as the runtime STT download, pointed at the seed folder
            // with the seed key order.
            ok &= await RunItem(4, 0.14f, RM_Loc.T("STT バイナリ（mac-arm64）"), () => AssembleMacSttFromBottlesAsync(
                Path.Combine(seedDir, "bin", "stt", "mac-arm64"), Path.Combine(tmpRoot, "stt_mac"), GetSeedBottleKeyOrder(), settings, ct), ct);
            ok &= await RunItem(5, 0.10f, RM_Loc.T("STT バイナリ（mac-x64）"), () => AssembleMacSttFromBottlesAsync(
                Path.Combine(seedDir, "bin", "stt", "mac-x64"), Path.Combine(tmpRoot, "stt_mac_x64"), GetSeedX64BottleKeyOrder(), settings, ct), ct);

            // Any failed item stops the build before the manifest is written.
            if (!ok)
            {
                SetError(RM_Loc.T("同梱シード構築の一部項目に失敗しました"));
                return false;
            }

            // The manifest is written before verification, so it lists exactly the files that are
            // then checked.
            WriteSeedManifest(seedDir);

            // シード配下の必須ファイルとモデル非同梱を検証する
            if (!VerifySeedBundle(seedDir, settings))
            {
                SetError(RM_Loc.T("同梱シード構築後の検証に失敗しました"));
                return false;
            }

            // Clears the seeder's cached view so the newly built seed is picked up.
            RM_LocalAiAssetSeeder.InvalidateCache();
            UpdateState(s =>
            {
                s.IsDownloading = false;
                s.OverallProgress01 = 1f;
                s.CurrentItemLabel = RM_Loc.T("完了");
            });
            Debug.Log($"[LocalAI] 同梱シード構築完了: {seedDir}");
            return true;
        }
        catch (OperationCanceledException)
        {
            UpdateState(s =>
            {
                s.IsDownloading = false;
                s.CurrentItemLabel = RM_Loc.T("キャンセル");
            });
            return false;
        }
        catch (Exception ex)
        {
            // Exceptions from the items, including those from BuildSeedBinaryFromArchiveAsync,
            // which has no catch, end here as one error.
            SetError(RM_Loc.T("同梱シード構築で例外: {0}", ex.Message));
            Debug.LogException(ex);
            return false;
        }
        finally
        {
            // The temp root is removed on every path, including cancellation.
            TryDeleteDirectory(tmpRoot);
        }
    }

    /// <summary>公式リリースアーカイブをDL・展開し、実行ファイルと同じディレクトリの中身を destDir に配置する（シード構築用）。</summary>
    private static async Task<bool> BuildSeedBinaryFromArchiveAsync(string url, long size, bool isTarGz, string exeName, string destDir, string tmpDir, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // The archive type decides both the file name and the extraction method.
        var archivePath = Path.Combine(tmpDir, isTarGz ? "archive.tar.gz" : "archive.zip");
        var extractDir = Path.Combine(tmpDir, "extract");
        try
        {
            Directory.CreateDirectory(tmpDir);
            if (!await DownloadWithRetryAsync(url, null, archivePath, size, null, settings, ct))
            {
                return false;
            }
            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, isTarGz))
            {
                return false;
            }
            // The folder holding the first matching executable is the one copied.
            var primary = FindFileRecursive(extractDir, exeName);
            if (primary == null)
            {
                Debug.LogError($"[LocalAI] {exeName} がアーカイブ内に見つかりません: {url}");
                return false;
            }
            // destDir is emptied first so that files from an older seed do not remain.
            CleanDirectory(destDir);
            CopyDirectoryFlat(Path.GetDirectoryName(primary)!, destDir);
            // The execute bit is set only when building on a non-Windows host.
            if (!IsWindows())
            {
                RM_LocalAiMachOPatcher.EnsureExecutableBit(Path.Combine(destDir, exeName));
            }
            var ok = File.Exists(Path.Combine(destDir, exeName));
            Debug.Log($"[LocalAI] シード用バイナリ配置: {destDir} ok={ok}");
            return ok;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    /// <summary>
    /// mac-arm64 用 llama-server を llama.cpp b10080 のソースから CMake でビルドする
    /// （Metal 有効・デプロイメントターゲット macOS 14.0）。ビルド後と配置後に minimum OS を検証する。
    /// </summary>
    private static async Task<bool> BuildSeedMacArm64LlmFromSourceAsync(string destDir, string tmpDir, RM_LocalAiSettings settings, CancellationToken ct)
    {
        // Finds cmake on a pool thread and fails the item before any download if there is none.
        var cmakePath = await Task.Run(() => ResolveCMakePath());
        if (cmakePath == null)
        {
            Debug.LogError("[LocalAI] CMakeが見つかりません。/opt/homebrew/bin/cmake または /usr/local/bin/cmake をインストールしてください。");
            return false;
        }
        var archivePath = Path.Combine(tmpDir, "llama-source.tar.gz");
        var extractDir = Path.Combine(tmpDir, "source");
        var buildDir = Path.Combine(tmpDir, "build");
        try
        {
            Directory.CreateDirectory(tmpDir);
            // The source archive is checked against both its size and its SHA-256.
            if (!await DownloadWithRetryAsync("https://github.com/ggml-org/llama.cpp/archive/refs/tags/b10080.tar.gz", null, archivePath, 35945049L, "b89a6b15be0ef7a63a869eb79c045704f261ee370f7a4bfe24d6f458bfad7e1d", settings, ct))
            {
                return false;
            }
            CleanDirectory(extractDir);
            if (!await ExtractArchiveAsync(archivePath, extractDir, true))
            {
                return false;
            }
            // Looks one level below the extract folder for the source root.
            var sourceDir = FindLlamaSourceRoot(extractDir);
            if (sourceDir == null)
            {
                Debug.LogError("[LocalAI] llama.cppソースルートがアーカイブ内に見つかりません");
                return false;
            }
            // The same target value feeds the CMake flags, both minimum-OS checks and
            // build_info.txt.
            const string deploymentTarget = "14.0";
            // Builds for arm64 only. The install rpath @loader_path is applied at build time, so
            // the server looks for its libraries in its own folder. Native CPU tuning is off, and
            // the commit id is cut to its first 12 characters.
            var configureArguments =
                $"-S \"{sourceDir}\" -B \"{buildDir}\" " +
                "-DCMAKE_BUILD_TYPE=Release " +
                "-DCMAKE_OSX_ARCHITECTURES=arm64 " +
                $"-DCMAKE_OSX_DEPLOYMENT_TARGET={deploymentTarget} " +
                "-DCMAKE_INSTALL_RPATH=@loader_path " +
                "-DCMAKE_BUILD_WITH_INSTALL_RPATH=ON " +
                "-DGGML_METAL=ON " +
                "-DGGML_METAL_EMBED_LIBRARY=ON " +
                $"-DGGML_METAL_MACOSX_VERSION_MIN={deploymentTarget} " +
                "-DGGML_NATIVE=OFF " +
                "-DGGML_CCACHE=OFF " +
                "-DLLAMA_OPENSSL=OFF " +
                "-DLLAMA_BUILD_NUMBER=10080 " +
                $"-DLLAMA_BUILD_COMMIT={"fd41bf65a2e0013b1ecafa832f8ce6f18b1753e8".Substring(0, 12)} " +
                "-DLLAMA_BUILD_TESTS=OFF " +
                "-DLLAMA_BUILD_TOOLS=ON " +
                "-DLLAMA_BUILD_EXAMPLES=OFF " +
                "-DLLAMA_BUILD_APP=OFF " +
                "-DLLAMA_BUILD_SERVER=ON " +
                "-DLLAMA_BUILD_UI=OFF " +
                "-DLLAMA_USE_PREBUILT_UI=OFF";
            // Configure and build each have a 30-minute limit (1,800,000 ms); ct only keeps the
            // step from starting.
            var configured = await Task.Run(() => RM_LocalAiMachOPatcher.RunTool(
                cmakePath,
                configureArguments,
                sourceDir,
                timeoutMilliseconds: 1_800_000,
                out _), ct);
            if (!configured)
            {
                Debug.LogError("[LocalAI] mac-arm64 llama.cppのCMake構成に失敗しました");
                return false;
            }

            // Builds only the llama-server target, with one job per logical processor and at least
            // one.
            var buildArguments = $"--build \"{buildDir}\" --config Release --target llama-server " +
                                 $"-j {Math.Max(1, Environment.ProcessorCount)}";
            var built = await Task.Run(() => RM_LocalAiMachOPatcher.RunTool(
                cmakePath,
                buildArguments,
                sourceDir,
                timeoutMilliseconds: 1_800_000,
                out _), ct);
            if (!built)
            {
                Debug.LogError("[LocalAI] mac-arm64 llama-serverのビルドに失敗しました");
                return false;
            }

            // The built server is expected in build/bin, and everything next to it there is copied
            // along with it.
            var builtBinDir = Path.Combine(buildDir, "bin");
            var primary = Path.Combine(builtBinDir, "llama-server");
            if (!File.Exists(primary))
            {
                Debug.LogError($"[LocalAI] ビルド済みllama-serverが見つかりません: {primary}");
                return false;
            }
            // Checks every file in build/bin against the 14.0 deployment target, and the details
            // of any failure come back in vPrebuilt.
            if (!RM_LocalAiMachOPatcher.ValidateMacOsMinimumVersionTree(
                    builtBinDir,
                    new Version(deploymentTarget),
                    out var vPrebuilt))
            {
                Debug.LogError($"[LocalAI] mac-arm64 llama-serverビルドのminimum OS検証に失敗しました:\n{vPrebuilt}");
                return false;
            }

            // destDir is cleared, then the build output is copied into it flat, with the license
            // and a build_info.txt added.
            CleanDirectory(destDir);
            CopyDirectoryFlat(builtBinDir, destDir);
            File.Copy(
                Path.Combine(sourceDir, "LICENSE"),
                Path.Combine(destDir, "LICENSE"),
                overwrite: true);
            RM_LocalAiMachOPatcher.EnsureExecutableBit(Path.Combine(destDir, "llama-server"));
            // Tab-separated key and value pairs, one per line, describing how the binary was
            // built.
            File.WriteAllText(
                Path.Combine(destDir, "build_info.txt"),
                "source_tag\tb10080\n" +
                "source_commit\tfd41bf65a2e0013b1ecafa832f8ce6f18b1753e8\n" +
                "source_sha256\tb89a6b15be0ef7a63a869eb79c045704f261ee370f7a4bfe24d6f458bfad7e1d\n" +
                "architecture\tarm64\n" +
                $"deployment_target\t{deploymentTarget}\n" +
                "metal\tenabled\n" +
                "embedded_web_ui\tdisabled\n");
            // 配置済みファイルに対してもminOS検証を再実施し、
            // 条件が崩れていれば同梱物を失格にする
            if (!RM_LocalAiMachOPatcher.ValidateMacOsMinimumVersionTree(
                    destDir,
                    new Version(deploymentTarget),
                    out var vInstalled))
            {
                Debug.LogError($"[LocalAI] 配置後のmac-arm64 llama-server minimum OS検証に失敗しました:\n{vInstalled}");
                return false;
            }
            Debug.Log($"[LocalAI] mac-arm64 llama-serverをソースビルドしました (tag=b10080, minos={deploymentTarget}): {destDir}");
            return true;
        }
        finally
        {
            TryDeleteDirectory(tmpDir);
        }
    }

    /// <summary>展開したソース直下で CMakeLists.txt と tools/server を持つディレクトリを探す。</summary>
    private static string? FindLlamaSourceRoot(string extractDir)
    {
        // Only direct children are checked; the first one with both CMakeLists.txt and
        // tools/server is taken.
        foreach (var directory in Directory.GetDirectories(extractDir))
        {
            if (File.Exists(Path.Combine(directory, "CMakeLists.txt"))
                && Directory.Exists(Path.Combine(directory, "tools", "server")))
            {
                return directory;
            }
        }
        return null;
    }

    /// <summary>既知のインストール先を優先し、見つからなければ PATH から cmake を探す。</summary>
    private static string? ResolveCMakePath()
    {
        // Fixed install locations are tried first, in this order.
        foreach (var candidate in new[] { "/opt/homebrew/bin/cmake", "/usr/local/bin/cmake", "/Applications/CMake.app/Contents/bin/cmake" })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        // Then each PATH entry is tried, and empty entries are skipped.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
        {
            if (string.IsNullOrEmpty(dir))
            {
                continue;
            }
            var candidate = Path.Combine(dir, "cmake");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>シード配下の全ファイルの相対パスとサイズを seed_manifest.txt に書き出す。</summary>
    private static void WriteSeedManifest(string seedDir)
    {
        // Two header lines: a format marker and a version string.
        var lines = new List<string>
        {
            "LocalAISeedManifest\t1",
            "version\tllama-b10080_whisper-v1.9.1_binonly_universal_macos14_v4"
        };
        // Paths are made relative by cutting off the seed prefix and any leading separator; the
        // manifest itself is left out.
        var files = Directory.GetFiles(seedDir, "*", SearchOption.AllDirectories)
            .Select(path => path.Substring(seedDir.Length).TrimStart(Path.DirectorySeparatorChar, '/'))
            .Where(relative => !string.Equals(relative, "seed_manifest.txt", StringComparison.Ordinal))
            .ToList();
        // An ordinal sort gives the same order on every machine.
        files.Sort(StringComparer.Ordinal);
        foreach (var relative in files)
        {
            var size = new FileInfo(Path.Combine(seedDir, relative)).Length;
            // Example line: "file", a tab, bin/llm/win-x64/llama-server.exe, a tab, then its byte
            // length. Separators are written as forward slashes.
            lines.Add($"file\t{relative.Replace(Path.DirectorySeparatorChar, '/')}\t{size}");
        }
        // Rewrites the whole manifest file each time.
        File.WriteAllLines(Path.Combine(seedDir, "seed_manifest.txt"), lines);
        Debug.Log($"[LocalAI] シードマニフェスト生成: {files.Count} ファイル");
    }

    /// <summary>
    /// 構築済みシードの必須ファイルの存在と、モデルが同梱されていないことを検証する。
    /// </summary>
    private static bool VerifySeedBundle(string seedDir, RM_LocalAiSettings settings)
    {
        // Fifteen files that the seed must contain for all its platforms.
        var requiredFiles = new[]
        {
            Path.Combine(seedDir, "bin", "llm", "mac-arm64", "llama-server"),
            Path.Combine(seedDir, "bin", "llm", "mac-arm64", "build_info.txt"),
            Path.Combine(seedDir, "bin", "llm", "mac-x64", "llama-server"),
            Path.Combine(seedDir, "bin", "llm", "win-x64", "llama-server.exe"),
            Path.Combine(seedDir, "bin", "stt", "win-x64", "whisper-server.exe"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "bin", "whisper-server"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libwhisper.1.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libggml.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libggml-base.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-arm64", "lib", "libomp.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "bin", "whisper-server"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libwhisper.1.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libggml.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libggml-base.0.dylib"),
            Path.Combine(seedDir, "bin", "stt", "mac-x64", "lib", "libomp.dylib")
        };
        // Stops at the first missing file.
        foreach (var file in requiredFiles)
        {
            if (!File.Exists(file))
            {
                Debug.LogError($"[LocalAI] シード検証: 必須ファイルがありません: {file}");
                return false;
            }
        }

        // モデルはシードに同梱しない
        var leakedModels = new[]
        {
            Path.Combine(seedDir, "models", settings.llmModelFileName),
            Path.Combine(seedDir, "models", settings.sttModelFileName)
        };
        // Only the LLM and STT model file names are checked; the VAD model is not.
        foreach (var leaked in leakedModels)
        {
            if (File.Exists(leaked))
            {
                Debug.LogError($"[LocalAI] シード検証: モデルは同梱しない方針ですがシードに含まれています: {leaked}");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Called at the start of each download run.
    /// </summary>
    private static void ResetFailureTracking()
    {
        ClearItemFailure();
        // Re-arms telemetry so one failure can be sent for this run.
        _prepareFailureTelemetrySent = false;
    }

    /// <summary>
    /// Empty strings mean nothing was recorded, and RunItem replaces them with defaults.
    /// </summary>
    private static void ClearItemFailure()
    {
        _lastFailurePhase = string.Empty;
        _lastFailureCategory = string.Empty;
        _lastFailureUserMessage = string.Empty;
        _lastFailureException = null;
    }

    /// <summary>
    /// Derives the category and user message from the exception, a null exception included.
    /// </summary>
    private static void RecordItemFailure(string phase, Exception? ex)
    {
        var (category, userMessage) = ClassifyException(ex);
        RecordItemFailure(phase, category, userMessage, ex);
    }

    /// <summary>
    /// Null inputs are stored as empty strings or "unknown", so RunItem's checks always see
    /// strings.
    /// </summary>
    private static void RecordItemFailure(string phase, string category, string userMessage, Exception? ex)
    {
        _lastFailurePhase = phase ?? string.Empty;
        _lastFailureCategory = category ?? "unknown";
        _lastFailureUserMessage = userMessage ?? string.Empty;
        _lastFailureException = ex;
    }

    /// <summary>
    /// 例外を失敗カテゴリとユーザー向けメッセージに分類する。
    /// </summary>
    internal static (string, string) ClassifyException(Exception? ex)
    {
        // A null exception maps to the generic unknown category.
        if (ex == null)
        {
            return ("unknown", RM_Loc.T("準備失敗（空き容量・セキュリティを確認）"));
        }

        var current = ex;
        // Nested AggregateExceptions are unwrapped to their first inner exception only.
        while (current is AggregateException aggregate && aggregate.InnerExceptions.Count > 0)
        {
            current = aggregate.InnerExceptions[0];
        }

        // Walks the InnerException chain, and the first exception that matches a rule decides,
        // checked in the order below.
        for (var cursor = current; cursor != null; cursor = cursor.InnerException!)
        {
            if (cursor is UnauthorizedAccessException)
            {
                return ("access_denied", RM_Loc.T("書込拒否（セキュリティ設定を確認）"));
            }
            if (cursor is TimeoutException)
            {
                return ("timeout", RM_Loc.T("通信タイムアウト（ネット環境を確認）"));
            }
            if (cursor is HttpRequestException || cursor is WebException || cursor is System.Net.Sockets.SocketException)
            {
                return ("network", RM_Loc.T("通信エラー（ネット環境を確認）"));
            }
            if (cursor is InvalidDataException)
            {
                return ("archive_extract", RM_Loc.T("展開失敗（空き容量・セキュリティを確認）"));
            }
            if (cursor is IOException ioEx)
            {
                // Masks HResult to its low 16 bits, which hold the Windows error code, before
                // comparing.
                var hr = ioEx.HResult & 0xFFFF;
                var message = ioEx.Message ?? string.Empty;
                if (hr == 112  // ERROR_DISK_FULL
                    || hr == 39 // ERROR_HANDLE_DISK_FULL
                    || message.IndexOf("not enough space", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("disk full", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("no space left", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("容量", StringComparison.Ordinal) >= 0)
                {
                    return ("disk_full", RM_Loc.T("空き容量不足（約2GB必要）"));
                }
                if (hr == 32 || hr == 33 // SHARING_VIOLATION / LOCK_VIOLATION
                    || message.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("sharing violation", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ("file_locked", RM_Loc.T("ファイル使用中（アプリ再起動を推奨）"));
                }
                if (hr == 5 // ERROR_ACCESS_DENIED
                    || message.IndexOf("access", StringComparison.OrdinalIgnoreCase) >= 0 && message.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ("access_denied", RM_Loc.T("書込拒否（セキュリティ設定を確認）"));
                }
                // Size and hash mismatches thrown by DownloadWithRetryAsync are recognised by
                // their message text.
                if (message.IndexOf("サイズ不一致", StringComparison.Ordinal) >= 0
                    || message.IndexOf("sha256", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ("size_mismatch", RM_Loc.T("DLデータ破損（再試行してください）"));
                }
            }
        }

        // Cancellation is only tested on the top exception, after the chain matched nothing, and
        // it is reported as a timeout.
        if (current is TaskCanceledException || current is OperationCanceledException)
        {
            return ("timeout", RM_Loc.T("通信タイムアウト（ネット環境を確認）"));
        }

        // Anything unmatched falls back to the generic category and message.
        return ("unknown", RM_Loc.T("準備失敗（空き容量・セキュリティを確認）"));
    }

    /// <summary>
    /// Free space in MiB on the drive holding path, or -1 when unknown. Example: 5,368,709,120 free
    /// bytes gives 5120.
    /// </summary>
    private static long TryGetFreeDiskMb(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                return -1;
            }
            // A relative path has an empty root, which returns -1.
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return -1;
            }
            var drive = new DriveInfo(root);
            return drive.AvailableFreeSpace / (1024L * 1024L);
        }
        catch
        {
            // ドライブ情報が取れない環境では -1 を返す
            return -1;
        }
    }

    /// <summary>
    /// 準備失敗のテレメトリを1回の実行につき最初の1回だけ送る。
    /// </summary>
    private static void TrackPrepareFailedOnce(string itemKey, string phase, string category, Exception? ex)
    {
        // Once per run: the flag is set before sending, so later failures in the same run are
        // dropped.
        if (_prepareFailureTelemetrySent)
        {
            return;
        }
        _prepareFailureTelemetrySent = true;

        // A null exception reports the type "None" and an HResult of 0.
        var exceptionType = ex?.GetType().Name ?? "None";
        var hresult = ex?.HResult ?? 0;
        var freeDiskMb = TryGetFreeDiskMb(RM_LocalAiSettings.RootDir);

        // Sends the event name and category, then item, phase, exception type, HResult and free
        // disk space; an empty item or phase becomes "unknown".
        RM_Telemetry.TrackError(
            "app.local_ai.prepare_failed",
            string.IsNullOrEmpty(category) ? "unknown" : category,
            exceptionType,
            ("item", string.IsNullOrEmpty(itemKey) ? "unknown" : itemKey),
            ("phase", string.IsNullOrEmpty(phase) ? "unknown" : phase),
            ("exceptionType", exceptionType),
            ("hresult", hresult),
            ("freeDiskMb", freeDiskMb));
    }

    /// <summary>
    /// 進捗状態をロック下で更新し、OnProgressChanged を発火する。
    /// </summary>
    private static void UpdateState(Action<ProgressState> update)
    {
        // The update runs under the lock, and the event is raised after the lock is released so
        // handlers do not run while holding it.
        lock (_stateLock)
        {
            update(_state);
        }
        // A handler that throws is swallowed, so a UI error cannot break a download.
        try
        {
            OnProgressChanged?.Invoke();
        }
        catch
        {
            // 購読側の例外は無視する
        }
    }

    /// <summary>
    /// Logs the message, clears the downloading flag and shows the error label; with no category
    /// given, the stored category is emptied.
    /// </summary>
    private static void SetError(string message, string? category = null)
    {
        Debug.LogError("[LocalAI] " + message);
        UpdateState(s =>
        {
            s.IsDownloading = false;
            s.LastError = message;
            s.LastErrorCategory = category ?? string.Empty;
            s.CurrentItemLabel = RM_Loc.T("エラー");
        });
    }

    /// <summary>
    /// One client serves every request; it is created when the class is first used.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        // Redirects are followed, up to eight per request.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8
        };
        var client = new HttpClient(handler);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("UnityLocalAiDownloader/1.0");
        // No overall timeout, because model files are large; DownloadOnceAsync handles stalls and
        // cancellation instead.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;  // ストール監視とキャンセルで制御
        return client;
    }

    // ==========================================================
    // 進捗状態
    // ==========================================================

    /// <summary>直近項目の失敗情報。</summary>
    private static string _lastFailurePhase = string.Empty;
    /// <summary>
    /// Set by RecordItemFailure, cleared by ClearItemFailure and read by RunItem after each item;
    /// written from pool threads without a lock.
    /// </summary>
    private static string _lastFailureCategory = string.Empty;
    private static string _lastFailureUserMessage = string.Empty;

    /// <summary>現在の進捗状態（_stateLock 下で更新する）。</summary>
    private static readonly ProgressState _state = new ProgressState();
    /// <summary>
    /// Guards _state and the two single-run task fields.
    /// </summary>
    private static readonly object _stateLock = new object();

    /// <summary>DL 用クライアント（使い回す）。</summary>
    private static readonly HttpClient _httpClient = CreateHttpClient();

    /// <summary>ダウンロード進捗の外部公開先。UIはここを参照する。</summary>
    public sealed class ProgressState
    {
        /// <summary>
        /// Plain public fields; they are only consistent when read through the snapshot returned by
        /// State.
        /// </summary>
        public bool IsDownloading;
        public int CurrentItemIndex;
        public int ItemCount;
        public float CurrentItemProgress01;
        public float OverallProgress01;

        /// <summary>
        /// 現在項目の準備が同梱シードからの配置かどうか。
        /// true: 「配置中」表示、false: 「ダウンロード中」表示に切り替え。
        /// </summary>
        public bool IsSeeding;
        /// <summary>
        /// A shallow copy, but every field is a value type or an immutable string, so later updates
        /// do not change the copy.
        /// </summary>
        public ProgressState Snapshot() => (ProgressState)MemberwiseClone();
        public string CurrentItemLabel = string.Empty;
        public string LastError = string.Empty;

        public string LastErrorCategory = string.Empty;
    }
}
