/*
 * Runs the AI clip flow of the clip editor modal and keeps its views in step with the result.
 * Analysis passes a series of gates (busy, video chosen, server flag, sign-in, session check),
 * asks for confirmation, transcribes the chosen range on the PC, then submits a server job and
 * polls it every two seconds. When the job succeeds, the returned clips get default settings and
 * the first one is bound to the preview player. Export writes an MP4, an SNS text file and a PNG
 * thumbnail for each chosen clip into a new timestamped folder. Analysis, export and proxy-based
 * clip selection all set the shared _isBusy flag, and analysis, export and clip selection each
 * return at their start while it is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// AI 切り抜き生成（利用者向けの日本語 UI）。
/// </summary>
public sealed partial class RM_ClipEditorModal : MonoBehaviour
{
    // ─── 自動切り抜き＆演出 ───────────────────────────────────────────────────

    private async UniTaskVoid RunAutoAnalyzeAndDirectAsync()
    {
        // Returns silently while analysis, export or a proxy-based preview preparation holds the
        // busy flag.
        if (_isBusy) return;
        if (_videoMeta == null)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("録画が選択されていません"),
                RM_Loc.T("先に配信の録画ファイル（MP4 / MKV / MOV 等）を選択してください。"));
            return;
        }
        // Uses the cached server flag before any network call. The flag is checked again further
        // down, after the server options may have been fetched.
        if (!_serverClipEnabled)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("現在利用できません"),
                RM_Loc.T("現在の接続先サーバーでは自動切り抜き機能が有効になっていません。"));
            return;
        }

        // Stops here whenever the sign-in gate reports that the user is not signed in.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("自動切り抜き生成"))) return;

        // The busy flag is set before the first await, so a second click during the session check
        // is stopped by the guard above.
        _isBusy = true;
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("ログイン状態を確認中"), RM_Loc.T("ログイン状態とサーバー設定を確認しています…"));
        try
        {
            // The config is resolved again after transcription, so the job request uses the config
            // that is current when it is submitted.
            _apiConfig = ResolveFreshApiConfig();
            if (RM_CognitoAuthSession.IsConfigured)
            {
                // The session check runs only when Cognito is configured. Otherwise the flow goes
                // straight to the server options.
                bool authenticated = await RM_CognitoAuthSession.EnsureSessionAsync(_apiConfig, _modalCts.Token);
                if (!authenticated)
                {
                    _isBusy = false;
                    Co_GenerationOverlay.HideGlobal();
                    // Separates the two failure cases. A signed-out user is sent back through the
                    // sign-in gate, while a signed-in user whose session check failed sees a
                    // temporary communication error.
                    if (!RM_SignInGate.IsSignedIn)
                        RM_SignInGate.EnsureSignedIn(RM_Loc.T("自動切り抜き生成"));
                    else
                        Co_ModularPopupPresenter.ShowGlobal(
                            RM_Loc.T("ログイン状態を確認できませんでした"),
                            RM_Loc.T("一時的な通信エラーによりログイン状態を確認できませんでした。通信状況を確認してもう一度お試しください。"));
                    return;
                }
            }

            // Server options are fetched only while they are not yet loaded. The fetch can change
            // _serverClipEnabled, which is why the flag is checked again after this block.
            if (!_serverOptionsLoaded)
                await TryFetchServerOptionsAsync(_modalCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the flow quietly. The finally block below also hides the overlay.
            _isBusy = false;
            Co_GenerationOverlay.HideGlobal();
            return;
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }

        // The busy flag is released while the confirmation dialog is open. It is set again only
        // after the user confirms.
        _isBusy = false;

        if (!_serverClipEnabled)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("現在利用できません"),
                RM_Loc.T("現在の接続先サーバーでは自動切り抜き機能がまだ有効になっていません。Backend を最新バージョンへデプロイしてからお試しください。"));
            return;
        }

        // A blank or unparsable field falls back to 0 for the start and to the full video length
        // for the end.
        float startSec = ParseClockOrSeconds(_rangeStartInput.text, 0f);
        float endSec = ParseClockOrSeconds(_rangeEndInput.text, _videoMeta.durationSec);
        // Keeps at least 3 seconds after the start. With a 100 s video and an input of 99, the
        // start becomes 97.
        startSec = Mathf.Clamp(startSec, 0f, Mathf.Max(0f, _videoMeta.durationSec - 3f));
        // If the end is not more than 2 s after the start, it is reset to the full length, then
        // clamped to [start+3, duration]. With a 600 s video, start 120 and end 121, the end
        // becomes 600. With end 300, it stays 300.
        endSec = Mathf.Clamp(endSec > startSec + 2f ? endSec : _videoMeta.durationSec, startSec + 3f, _videoMeta.durationSec);

        string priceHint = _serverClipPointCost > 0
            ? RM_Loc.T("消費ポイント: {0} pt（失敗時は全額返還されます / 作成後の微調整・書き出しは 0pt）", _serverClipPointCost)
            : RM_Loc.T("消費ポイント: 0 pt");

        // Turns the callback-based choice popup into something that can be awaited. Both buttons
        // use TrySetResult, so only the first press counts.
        var confirmTcs = new UniTaskCompletionSource<bool>();
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("AIで自動切り抜き＆演出を生成しますか？"),
            RM_Loc.T("対象範囲: {0} 〜 {1}\n{2}\n※ 音声の文字起こしはPC内で処理し、テキスト情報のみAIへ送信して見どころ・吹き出し・効果音・画面演出の台本を作成します。",
                FormatClock(startSec), FormatClock(endSec), priceHint),
            null,
            RM_Loc.T("生成を開始"), () => confirmTcs.TrySetResult(true),
            RM_Loc.T("キャンセル"), () => confirmTcs.TrySetResult(false));

        bool confirmed = await confirmTcs.Task;
        if (!confirmed) return;

        _isBusy = true;
        try
        {
            string transcribeLanguage;
            // Maps the UI locale to a speech-to-text language code. Any locale other than English
            // or Simplified Chinese is transcribed as Japanese.
            switch (RM_Locale.Current)
            {
                case RM_Language.English:
                    transcribeLanguage = "en";
                    break;
                case RM_Language.ChineseSimplified:
                    transcribeLanguage = "zh";
                    break;
                default:
                    transcribeLanguage = "ja";
                    break;
            }

            // Progress is clamped to 0..1 and rounded to a percentage, so 0.456 shows as 46%.
            // Cloud speech-to-text is allowed only when the server options enable it.
            _transcriptCache = await RM_ClipTranscriptService.TranscribeVideoRangeAsync(
                _videoMeta, startSec, endSec, language: transcribeLanguage, includeWordTimestamps: false,
                onProgress: (msg, p) =>
                {
                    int pct = Mathf.RoundToInt(Mathf.Clamp01(p) * 100f);
                    Co_GenerationOverlay.ShowGlobal(RM_Loc.T("録画を解析・文字起こし中 ({0}%)", pct), msg);
                },
                cancellationToken: _modalCts.Token,
                apiConfig: _apiConfig,
                allowNeuralCloudStt: _serverCloudSttEnabled,
                titleHint: _titleHintInput?.text);

            // A null transcript, null segments and an empty segment list all count as "no speech".
            // Returning inside the try still runs the finally block, which clears the busy flag
            // and the overlay.
            if (_transcriptCache == null || _transcriptCache.segments == null || _transcriptCache.segments.Count == 0)
            {
                Co_ModularPopupPresenter.ShowGlobal(
                    RM_Loc.T("発話が見つかりませんでした"),
                    RM_Loc.T("指定範囲から有効な音声・発話を検出できませんでした。別の時間帯や録画ファイルでお試しください。"));
                return;
            }

            _apiConfig = ResolveFreshApiConfig();

            Co_GenerationOverlay.ShowGlobal(RM_Loc.T("AIが切り抜き台本を作成中"), RM_Loc.T("サーバーへ解析データを送信しています…"));
            // The preset, layout, count and duration choices are read by their current indexes, so
            // each index must lie within its catalog or array.
            string presetId = RM_ClipPresetCatalog.Presets[_presetIndex].Id;
            string layoutMode = LayoutModeIds[_layoutIndex];

            RM_CloudAituberSetupJob job = await RM_CloudAituberSetupJobService.CreateClipDirectionJobAsync(
                _apiConfig, _transcriptCache,
                DesiredCountChoices[_desiredCountIndex],
                TargetDurationChoices[_targetDurationIndex],
                presetId, layoutMode, _titleHintInput?.text ?? string.Empty,
                _modalCts.Token);

            // Polls every 2 seconds while the status is exactly "Queued" or "Running", using
            // case-sensitive equality. A null job from the fetch ends the loop and falls into the
            // failure branch. The delay honours the modal token, so closing the modal stops the
            // polling.
            while (job != null && (job.status == "Queued" || job.status == "Running"))
            {
                Co_GenerationOverlay.ShowGlobal(RM_Loc.T("AIが切り抜き＆演出台本を作成中"),
                    RM_CloudAituberSetupJobService.FormatProgressLabel(job));
                await UniTask.Delay(TimeSpan.FromSeconds(2), cancellationToken: _modalCts.Token);
                job = await RM_CloudAituberSetupJobService.GetSetupJobAsync(_apiConfig, job.jobId, _modalCts.Token);
            }

            // Success is compared without regard to case. Any other final status, or a null job,
            // leads to the refund call and an error popup that shows the server's error text when
            // there is one.
            if (job == null || !string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                // The refund is started without being awaited, so the popup appears whatever the
                // refund's outcome.
                RM_PointWallet.RefundNoted(_apiConfig, _modalCts.Token).Forget();
                string err = string.IsNullOrWhiteSpace(job?.error)
                    ? RM_Loc.T("切り抜き演出台本の生成に失敗しました。消費ポイントは返還されています。")
                    : job.error;
                Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("切り抜き生成に失敗しました"), err);
                return;
            }

            RM_ClipDirectionPlan plan = await RM_CloudAituberSetupJobService.ResolveClipDirectionPlanAsync(job, _modalCts.Token);
            // A null plan, null clip list and empty clip list are all reported as "no candidates".
            if (plan == null || plan.clips == null || plan.clips.Count == 0)
            {
                Co_ModularPopupPresenter.ShowGlobal(
                    RM_Loc.T("切り抜き候補がありません"),
                    RM_Loc.T("見どころ候補を作成できませんでした。対象範囲を広げて再度お試しください。"));
                return;
            }

            // Normalizes every returned clip before first display. Each clip gets the title bar
            // turned on and is marked for export, with "normal" as the default cut strength.
            foreach (RM_ClipCandidatePlan clip in plan.clips)
            {
                clip.showTopTitleBar = true;
                clip.selectedForExport = true;
                if (string.IsNullOrWhiteSpace(clip.autoCutStrength)) clip.autoCutStrength = "normal";
                // Auto cut ranges are rebuilt from the transcript's silences and segments only
                // when the server supplied no cut ranges.
                if (clip.cutRanges == null || clip.cutRanges.Count == 0)
                    RM_ClipTimelineMapper.RebuildAutoCutRanges(clip, _transcriptCache?.silenceRanges, _transcriptCache?.segments, clip.autoCutStrength);
                EnsureClipThumbnailPlan(clip);
                // A crop with either side at 0.05 or less is replaced. The default rect starts at
                // x 0.58 with width 0.42, so its right edge is at 1.0, and it covers 62% of the
                // height from y 0.
                if (clip.avatarCropRect.width <= 0.05f || clip.avatarCropRect.height <= 0.05f)
                    clip.avatarCropRect = new Rect(0.58f, 0f, 0.42f, 0.62f);
            }

            // The plan is stored and the selection reset to 0 before binding, so SelectedClip
            // resolves to the first clip.
            _currentPlan = plan;
            _selectedClipIndex = 0;

            Co_GenerationOverlay.ShowGlobal(RM_Loc.T("プレビューを準備中"), RM_Loc.T("1本目の切り抜きプレビューを準備しています…"));
            bool prepared = await _previewPlayer.BindClipAsync(SelectedClip, autoPlay: true,
                onPrepareProgress: msg => Co_GenerationOverlay.ShowGlobal(RM_Loc.T("プレビューを準備中"), msg),
                token: _modalCts.Token);

            // Binding returns false on failure, and the header then shows the player's
            // LastPrepareError instead of the success message. The views are refreshed in both
            // cases.
            SetHeaderStatus(prepared
                ? RM_Loc.T("{0}本の切り抜き演出台本を作成しました！プレビューを確認し、必要に応じて微調整して書き出してください。", plan.clips.Count)
                : RM_Loc.T("プレビュー映像の準備に失敗しました: {0}", _previewPlayer.LastPrepareError));
            RefreshAllViews();
        }
        catch (RM_InsufficientPointsException insEx)
        {
            // This specific exception is caught before the general Exception handler, so a
            // shortage of points opens the points guide instead of an error popup.
            RM_PointWallet.ShowInsufficientPointsGuide(insEx);
        }
        catch (OperationCanceledException)
        {
            // キャンセル
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClipEditor] 自動切り抜き生成失敗: {ex}");
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("自動切り抜き生成に失敗しました"), ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns for no speech, job failure and
            // no candidates.
            _isBusy = false;
            Co_GenerationOverlay.HideGlobal();
        }
    }

    /// <summary>
    /// When exportAllChecked is true, every clip marked for export is written. Otherwise only the
    /// selected clip is written, whatever its export mark.
    /// </summary>
    private async UniTaskVoid ExportClipsAsync(bool exportAllChecked)
    {
        // Returns silently when busy, when no video is loaded or when there is no plan.
        if (_isBusy || _videoMeta == null || _currentPlan?.clips == null) return;

        var targets = new List<RM_ClipCandidatePlan>();
        if (exportAllChecked)
        {
            for (int i = 0; i < _currentPlan.clips.Count; i++)
                if (_currentPlan.clips[i].selectedForExport) targets.Add(_currentPlan.clips[i]);
        }
        else
        {
            RM_ClipCandidatePlan selected = SelectedClip;
            if (selected != null) targets.Add(selected);
        }

        if (targets.Count == 0)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("書き出し対象がありません"),
                RM_Loc.T("書き出す切り抜き候補を1つ以上選択してください。"));
            return;
        }

        // 保存先フォルダを選択。
        string lastFolder = PlayerPrefs.GetString(ExportFolderPrefKey,
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // The folder picker opens at the last folder used, or at the Desktop the first time. A
        // blank result means the user cancelled.
        string folder = RM_RuntimeUiSupport.OpenFolderPanel(RM_Loc.T("切り抜き動画の保存先フォルダを選択"), lastFolder);
        if (string.IsNullOrWhiteSpace(folder)) return;

        // The folder is saved before the export starts, so it is remembered even if the export
        // then fails.
        PlayerPrefs.SetString(ExportFolderPrefKey, folder);
        PlayerPrefs.Save();

        // The preview is paused before the export begins.
        _previewPlayer.Pause();
        _isBusy = true;
        var exportedPaths = new List<string>();
        try
        {
            // Each run writes into a new subfolder named with the local time to the second. The
            // invariant culture keeps the digits in the yyyyMMdd_HHmmss form.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string outDir = Path.Combine(folder, "VOCM_Clips_" + stamp);
            Directory.CreateDirectory(outDir);

            for (int i = 0; i < targets.Count; i++)
            {
                RM_ClipCandidatePlan clip = targets[i];
                // The base name comes from the title, or from the clip id, or from "clip_N" using
                // the clip's position in this run.
                string safeTitle = SanitizeFileName(clip.title, clip.clipId ?? $"clip_{i + 1}");
                // A two-digit position prefix keeps the files in order, for example "03_" for the
                // third clip.
                string mp4Path = Path.Combine(outDir, $"{i + 1:00}_{safeTitle}.mp4");

                // Copies the position and total into locals that the progress callback captures.
                int clipNum = i + 1;
                int clipTotal = targets.Count;
                // Clips are exported one at a time. An exception on any clip stops the remaining
                // ones, and files already written stay on disk.
                await RM_ClipVideoExporter.ExportClipAsync(_videoMeta, clip, mp4Path, options: new RM_ClipVideoExporter.ExportOptions(),
                    onProgress: (msg, p) => Co_GenerationOverlay.ShowGlobal(
                        RM_Loc.T("切り抜き動画を書き出し中 ({0}/{1})", clipNum, clipTotal),
                        clip.title + "\n" + msg),
                    token: _modalCts.Token);

                // SNS投稿文（タイトル + キャプション + ハッシュタグ）をテキストで併記する
                WriteSnsCaptionFile(Path.Combine(outDir, $"{i + 1:00}_{safeTitle}_SNS投稿文.txt"), clip);

                // サムネを生成して保存する
                string pngPath = Path.Combine(outDir, $"{i + 1:00}_{safeTitle}_サムネ.png");
                await RenderAndSaveClipThumbnailAsync(clip, pngPath, _modalCts.Token);

                // A path is counted only after the clip's video, text and thumbnail have all been
                // written. This count is shown in the completion message.
                exportedPaths.Add(mp4Path);
            }

            RM_RuntimeUiSupport.RevealInFileBrowser(outDir);
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("切り抜き動画の書き出しが完了しました"),
                RM_Loc.T("{0}本の切り抜き動画（MP4）・サムネイル（PNG）・SNS投稿用テキストを保存しました。\n保存先: {1}",
                    exportedPaths.Count, outDir));
            SetHeaderStatus(RM_Loc.T("{0}本の切り抜きを書き出しました。", exportedPaths.Count));
        }
        catch (OperationCanceledException)
        {
            // キャンセル
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClipEditor] 書き出し失敗: {ex}");
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("書き出しに失敗しました"), ex.Message);
        }
        finally
        {
            _isBusy = false;
            Co_GenerationOverlay.HideGlobal();
        }
    }

    // ─── ウィンドウ操作 ───────────────────────────────────────────────────────

    private void CloseModal()
    {
        // Stops the preview first, then completes the close source. TrySetResult makes repeated
        // close calls harmless.
        _previewPlayer?.Stop();
        _closeTcs?.TrySetResult();
    }

    private void HandleBalanceUpdated(int balance)
    {
        if (_headerPointText == null) return;
        // A negative balance means "unknown". It shows a dash when signed in and "not logged in"
        // otherwise.
        _headerPointText.text = balance >= 0
            ? RM_Loc.T("残高: {0:N0} pt", balance)
            : (RM_SignInGate.IsSignedIn ? RM_Loc.T("残高: —") : RM_Loc.T("未ログイン"));
    }

    private void SetHeaderStatus(string message)
    {
        // A null message clears the status text.
        if (_headerStatusText != null) _headerStatusText.text = message ?? string.Empty;
    }

    private void ResetRangeToFull()
    {
        if (_videoMeta == null) return;
        // Sets the range fields to cover the whole recording in clock format.
        _rangeStartInput.text = FormatClock(0f);
        _rangeEndInput.text = FormatClock(_videoMeta.durationSec);
    }

    private void RefreshSettingLabels()
    {
        // Each label is updated only if it exists. The preset and layout names also pass through
        // localization.
        if (_desiredCountLabel != null) _desiredCountLabel.text = RM_Loc.T("本数: 最大 {0} 本", DesiredCountChoices[_desiredCountIndex]);
        if (_targetDurationLabel != null) _targetDurationLabel.text = RM_Loc.T("目安尺: 約 {0} 秒", TargetDurationChoices[_targetDurationIndex]);
        if (_presetLabel != null) _presetLabel.text = RM_Loc.T("演出: {0}", RM_Loc.T(RM_ClipPresetCatalog.Presets[_presetIndex].DisplayNameJa));
        if (_layoutLabel != null) _layoutLabel.text = RM_Loc.T("比率: {0}", RM_Loc.T(LayoutModeLabelsJa[_layoutIndex]));
    }

    private void RefreshAnalyzeButtonLabel()
    {
        if (_analyzeBtnLabel == null) return;
        // When the server flag is off, the button is disabled and its label explains why.
        // Otherwise the button is enabled and the label shows the point cost.
        if (!_serverClipEnabled)
        {
            _analyzeBtnLabel.text = RM_Loc.T("現在の接続先では利用できません");
            if (_analyzeBtn != null) _analyzeBtn.interactable = false;
            return;
        }
        if (_analyzeBtn != null) _analyzeBtn.interactable = true;
        _analyzeBtnLabel.text = _serverClipPointCost > 0
            ? RM_Loc.T("AIで自動切り抜き＆演出を生成 ({0} pt)", _serverClipPointCost)
            : RM_Loc.T("AIで自動切り抜き＆演出を生成 (0 pt)");
    }

    /// <summary>
    /// 切り抜きの SNS 投稿文を、動画と同じフォルダにテキストファイルとして保存する。
    /// </summary>
    private static void WriteSnsCaptionFile(string txtPath, RM_ClipCandidatePlan clip)
    {
        // Writes the title, a blank line and the caption. When there are hashtags, it adds another
        // blank line and the tags separated by spaces.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(clip.title ?? string.Empty);
            sb.AppendLine();
            sb.AppendLine(clip.snsCaption ?? string.Empty);
            if (clip.hashtags != null && clip.hashtags.Count > 0)
            {
                sb.AppendLine();
                for (int k = 0; k < clip.hashtags.Count; k++)
                {
                    if (k > 0) sb.Append(' ');
                    // TrimStart removes every leading '#', so "##live" and "live" both become
                    // "#live".
                    sb.Append('#').Append(clip.hashtags[k].TrimStart('#'));
                }
                sb.AppendLine();
            }
            System.IO.File.WriteAllText(txtPath, sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch
        {
            // テキスト保存の失敗で動画書き出し全体を失敗扱いにしない
        }
    }

    // ─── ユーティリティ ──────────────────────────────────────────────────────

    private static string SanitizeFileName(string raw, string fallback)
    {
        // A blank title uses the fallback. Otherwise the title is trimmed, and invalid characters,
        // spaces and both slashes become '_'. For example, "Big win / clutch!" becomes
        // "Big_win___clutch!".
        string s = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Replace(' ', '_').Replace('/', '_').Replace('\\', '_');
        // Names are limited to 36 characters.
        if (s.Length > 36) s = s.Substring(0, 36);
        // If the cleaned name is blank, the fallback is returned.
        return string.IsNullOrWhiteSpace(s) ? fallback : s;
    }

    private static string FormatClock(float seconds)
    {
        // Rounds to whole seconds, treats negatives as 0, and shows hours only from one hour up.
        // For example, 3725.4 becomes "1:02:05" and 65 becomes "01:05".
        int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
        int h = total / 3600;
        int m = (total % 3600) / 60;
        int s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    /// <summary>
    /// Accepts plain seconds ("90.5"), mm:ss ("1:30" gives 90) and h:mm:ss ("1:02:05" gives 3725).
    /// Parts are not range-checked, so "0:90" gives 90. Any other form returns the fallback.
    /// </summary>
    private static float ParseClockOrSeconds(string text, float fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        string trimmed = text.Trim();
        string[] colonParts = trimmed.Split(':');
        if (colonParts.Length == 1
            && float.TryParse(colonParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float sec))
            return sec;
        if (colonParts.Length == 2
            && int.TryParse(colonParts[0], out int mm)
            && float.TryParse(colonParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ss))
            return mm * 60f + ss;
        if (colonParts.Length == 3
            && int.TryParse(colonParts[0], out int hh)
            && int.TryParse(colonParts[1], out int mm2)
            && float.TryParse(colonParts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float ss2))
            return hh * 3600f + mm2 * 60f + ss2;
        return fallback;
    }

    // ─── ビュー ────────────────────────────────────────────────────────────────────

    private void RefreshAllViews()
    {
        // Rebuilds the clip list, header, seek pins and inspector from _currentPlan and
        // _selectedClipIndex. It then enables the export buttons and preview image only when a
        // clip is selected.
        RebuildClipList();
        RefreshSelectedClipHeader();
        RebuildSeekPins();
        RebuildInspectorList();

        bool hasClip = SelectedClip != null;
        if (_exportSelectedBtn != null) _exportSelectedBtn.interactable = hasClip;
        if (_exportAllBtn != null) _exportAllBtn.interactable = hasClip;
        if (_previewPlaceholderText != null) _previewPlaceholderText.gameObject.SetActive(!hasClip);
        if (_previewRawImage != null)
        {
            _previewRawImage.enabled = hasClip;
            if (hasClip)
            {
                // サムネ編集（立ち絵）タブでは常にサムネ合成の出力 RenderTexture を見せる。
                if (_isThumbnailPreviewMode && _thumbRenderer != null)
                {
                    // The thumbnail view is always 16:9, whatever the clip's layout.
                    _previewRawImage.texture = _thumbRenderer.OutputTexture;
                    _previewAspectFitter.aspectRatio = 16f / 9f;
                }
                else if (_previewPlayer != null)
                {
                    _previewRawImage.texture = _previewPlayer.OutputTexture;
                    // Any layout other than "horizontal_16_9" is treated as portrait and previewed
                    // at 9:16.
                    bool portraitStyle = !string.Equals(SelectedClip.layoutMode, "horizontal_16_9", StringComparison.OrdinalIgnoreCase);
                    _previewAspectFitter.aspectRatio = portraitStyle ? 9f / 16f : 16f / 9f;
                }
            }
        }
    }

    private void RebuildClipList()
    {
        // Every card is destroyed and rebuilt on each call. Toggling a clip's export mark
        // therefore triggers a full list rebuild.
        ClearChildren(_clipListContent);
        if (_currentPlan?.clips == null || _currentPlan.clips.Count == 0)
        {
            CreateText("EmptyClips", _clipListContent, RM_Loc.T("まだ切り抜き候補がありません。"),
                14, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 36f);
            return;
        }

        for (int i = 0; i < _currentPlan.clips.Count; i++)
        {
            // A per-iteration copy is used so each select callback keeps its own index.
            int idx = i;
            RM_ClipCandidatePlan clip = _currentPlan.clips[i];
            bool selected = idx == _selectedClipIndex;
            GameObject card = CreateCard($"ClipCard_{i}", _clipListContent,
                selected ? new Color32(236, 246, 244, 255) : new Color32(250, 248, 245, 255));
            VerticalLayoutGroup cardLayout = card.AddComponent<VerticalLayoutGroup>();
            cardLayout.padding = new RectOffset(10, 10, 8, 8);
            cardLayout.spacing = 4f;
            cardLayout.childControlWidth = true;
            cardLayout.childControlHeight = true;
            cardLayout.childForceExpandHeight = false;

            // 書き出し対象チェック + 選択ボタン
            GameObject topRow = CreateHRow("Top", card.transform, 6f, 32f);
            // The toggle flips the clip's export mark and rebuilds only the list, not the other
            // views.
            CreateButton("Chk", topRow.transform, clip.selectedForExport ? RM_Loc.T("出力") : RM_Loc.T("除外"),
                clip.selectedForExport ? AccentTeal : SoftPillBg,
                clip.selectedForExport ? Color.white : TextMuted,
                58f, 30f, () => { clip.selectedForExport = !clip.selectedForExport; RebuildClipList(); });
            var selectBtn = CreateButton("SelectBtn", topRow.transform,
                $"#{i + 1} {clip.title}", selected ? AccentTeal : Color.clear,
                selected ? Color.white : TextDark, 0f, 30f, () => SelectClip(idx));
            AddLayoutElement(selectBtn.gameObject, flexibleWidth: 1f);

            // A mapper is built for each clip so that the card shows the output length after the
            // cut ranges are applied.
            RM_ClipTimelineMapper clipMapper = RM_ClipTimelineMapper.Build(clip);
            string meta = RM_Loc.T("{0}〜{1}（出力 {2:0.0}秒） / 盛り上がり {3}点 / 吹き出し{4}・演出{5}・SE{6}",
                FormatClock(clip.startSec), FormatClock(clip.endSec),
                clipMapper.TotalOutputDuration,
                clip.excitementScore,
                clip.captions?.Count ?? 0, clip.effects?.Count ?? 0, clip.sfx?.Count ?? 0);
            CreateText("Meta", card.transform, meta, 12, TextMuted, FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 22f);
            // The hook reason is shown, with word wrapping, only when it is not blank.
            if (!string.IsNullOrWhiteSpace(clip.hookReason))
            {
                TextMeshProUGUI reason = CreateText("Reason", card.transform, clip.hookReason, 12, TextDark,
                    FontStyles.Normal, TextAlignmentOptions.MidlineLeft, 32f);
                reason.textWrappingMode = TextWrappingModes.Normal;
            }
        }
    }

    private void SelectClip(int index)
    {
        // Ignores clicks while busy or with an index outside the clip list. Otherwise it starts
        // the async switch without awaiting it.
        if (_isBusy || _currentPlan?.clips == null || index < 0 || index >= _currentPlan.clips.Count) return;
        SelectClipAsync(index).Forget();
    }

    private async UniTaskVoid SelectClipAsync(int index)
    {
        // The index is set before the await, so SelectedClip already returns the new clip during
        // binding.
        _selectedClipIndex = index;
        // The busy flag and overlay are used only when the preview player uses a segment proxy.
        bool setBusy = _previewPlayer.UsesSegmentProxy;
        if (setBusy)
        {
            _isBusy = true;
            Co_GenerationOverlay.ShowGlobal(RM_Loc.T("プレビューを準備中"), RM_Loc.T("選択した切り抜き区間のプレビューを準備しています…"));
        }
        try
        {
            bool prepared = await _previewPlayer.BindClipAsync(SelectedClip, autoPlay: true,
                onPrepareProgress: msg => Co_GenerationOverlay.ShowGlobal(RM_Loc.T("プレビューを準備中"), msg),
                token: _modalCts.Token);
            // The header status changes only when preparation fails and the player reports an
            // error message.
            if (!prepared && !string.IsNullOrWhiteSpace(_previewPlayer.LastPrepareError))
                SetHeaderStatus(RM_Loc.T("プレビュー映像の準備に失敗しました: {0}", _previewPlayer.LastPrepareError));
            // Clears any pending cut start, so a start point marked on the previous clip is not
            // carried over.
            _pendingCutStartSec = -1f;
            // サムネ編集（立ち絵）タブ表示中に別クリップへ切り替えたら、新クリップでサムネを再描画する
            if (_isThumbnailPreviewMode)
                RenderSelectedThumbnailAsync(true).Forget();
            RefreshAllViews();
        }
        catch (OperationCanceledException)
        {
            // キャンセル
        }
        finally
        {
            // The busy flag is released only if this call set it.
            if (setBusy)
            {
                _isBusy = false;
                Co_GenerationOverlay.HideGlobal();
            }
        }
    }

    private void RefreshSelectedClipHeader()
    {
        RM_ClipCandidatePlan clip = SelectedClip;
        // With no selected clip, every header field is reset to its placeholder and the crop
        // button is hidden.
        if (clip == null)
        {
            if (_topTitleToggleLabel != null) _topTitleToggleLabel.text = RM_Loc.T("見出し: —");
            if (_avatarCropBtn != null) _avatarCropBtn.gameObject.SetActive(false);
            if (_clipRangeLabel != null) _clipRangeLabel.text = RM_Loc.T("区間: —");
            if (_clipBadgeInput != null) _clipBadgeInput.SetTextWithoutNotify(string.Empty);
            if (_clipTitleInput != null) _clipTitleInput.SetTextWithoutNotify(string.Empty);
            if (_snsPreviewText != null) _snsPreviewText.text = RM_Loc.T("SNS投稿文・ハッシュタグは解析後に表示されます");
            RefreshMarkCutButton();
            return;
        }

        // Shows the title-bar toggle state through the sprite, the fill colour and the text
        // colour.
        if (_topTitleToggleLabel != null && _topTitleToggleBtn != null)
        {
            _topTitleToggleLabel.text = clip.showTopTitleBar ? RM_Loc.T("見出し: ON") : RM_Loc.T("見出し: OFF");
            Image img = _topTitleToggleBtn.GetComponent<Image>();
            img.sprite = clip.showTopTitleBar ? RM_ClipGraphicsFactory.GetUiButtonFillSprite() : RM_ClipGraphicsFactory.GetUiButtonOutlineSprite();
            img.color = clip.showTopTitleBar ? AccentTeal : SoftPillBg;
            _topTitleToggleLabel.color = clip.showTopTitleBar ? Color.white : TextDark;
        }
        // The avatar crop button appears only for the "vertical_split" layout.
        if (_avatarCropBtn != null)
            _avatarCropBtn.gameObject.SetActive(string.Equals(clip.layoutMode, "vertical_split", StringComparison.OrdinalIgnoreCase));

        // 有効なカット枠の合計分を引いた長さが実際の書き出し長さ
        RM_ClipTimelineMapper mapper = RM_ClipTimelineMapper.Build(clip);
        // The cut count is added to the range label only when at least one cut is enabled.
        int cutCount = CountActiveCuts(clip);
        _clipRangeLabel.text = cutCount > 0
            ? RM_Loc.T("元区間: {0} 〜 {1}（出力 {2:0.0}秒 / カット{3}件）",
                FormatClock(clip.startSec), FormatClock(clip.endSec), mapper.TotalOutputDuration, cutCount)
            : RM_Loc.T("元区間: {0} 〜 {1}（出力 {2:0.0}秒）",
                FormatClock(clip.startSec), FormatClock(clip.endSec), mapper.TotalOutputDuration);
        _clipBadgeInput?.SetTextWithoutNotify(clip.titleBadge ?? string.Empty);
        _clipTitleInput.SetTextWithoutNotify(clip.title ?? string.Empty);
        RefreshMarkCutButton();

        // Joins the caption, two spaces and the hashtags, then trims the result. Caption "Nice"
        // with tags "a" and "#b" gives "Nice  #a #b".
        var sb = new StringBuilder();
        sb.Append(clip.snsCaption ?? string.Empty);
        if (clip.hashtags != null && clip.hashtags.Count > 0)
        {
            sb.Append("  ");
            foreach (string tag in clip.hashtags) sb.Append('#').Append(tag.TrimStart('#')).Append(' ');
        }
        _snsPreviewText.text = sb.ToString().Trim();
    }

    /// <summary>有効な（enabled = true）カット範囲の数。</summary>
    private static int CountActiveCuts(RM_ClipCandidatePlan clip)
    {
        // A null clip or cut list gives 0, and null entries are skipped.
        if (clip?.cutRanges == null) return 0;
        int count = 0;
        for (int i = 0; i < clip.cutRanges.Count; i++)
        {
            if (clip.cutRanges[i] != null && clip.cutRanges[i].enabled) count++;
        }
        return count;
    }

    /// <summary>「カット開始点」/「ここまでカット（開始点の時刻）」の切り替わりを反映する。</summary>
    private void RefreshMarkCutButton()
    {
        if (_markCutBtn == null || _markCutLabel == null) return;
        // A negative pending start means that no cut start is marked. Clip selection sets it to
        // -1.
        bool pending = _pendingCutStartSec >= 0f;
        _markCutLabel.text = pending
            ? RM_Loc.T("ここまでカット ({0})", FormatClock(_pendingCutStartSec))
            : RM_Loc.T("カット開始点");
        // Indigo shows that a cut start is waiting for its end, and coral shows that no cut start
        // is marked.
        _markCutBtn.GetComponent<Image>().color = pending ? AccentIndigo : AccentCoral;
    }
}
