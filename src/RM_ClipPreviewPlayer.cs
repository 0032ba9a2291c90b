/*
 * Plays a preview of a clip plan whose output timeline skips cut parts of a source video,
 * converting between output time and source time through a timeline mapper built from the clip.
 * SetVideoMetadata chooses direct playback or proxy mode, and BindClipAsync then prepares either
 * the source file or an ffmpeg-built proxy that covers the clip plus a margin, switching to a
 * proxy when direct preparation fails. Each frame, Update reads the VideoPlayer time, adds the
 * proxy's source offset, places that time inside a segment or jumps over a cut, fires any SFX
 * crossed since the last frame, and renders through the stage renderer. Seeks set both playhead
 * times and push them into the VideoPlayer, with a cooldown so stale player times right after a
 * seek are not read as playback. Proxy files collect in a cache until new metadata or destruction
 * deletes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// プレビュー再生を担当。
///
///   1. H.264 の mp4/mov/m4v は元動画を VideoPlayer で直接再生する。
///      それ以外（または直接再生に失敗した場合）は、候補区間の前後に余裕を持たせた
///      区間プロキシ mp4 を ffmpeg で 1 本生成して再生する。
///   2. セグメント境界では VideoPlayer.time を次のセグメントの source 開始位置へ
///      ジャンプさせてカット部分を飛ばす。
///   3. SFX は `atSec` に合わせて専用 AudioSource で鳴らす。
/// </summary>
public sealed class RM_ClipPreviewPlayer : MonoBehaviour
{
    /// <summary>
    /// Proxies made for the current video; each entry records the source range its file covers, so
    /// a later clip inside that range reuses the file instead of running ffmpeg again.
    /// </summary>
    private readonly List<SegmentProxyEntry> _proxyCache = new List<SegmentProxyEntry>();
    /// <summary>
    /// Source seconds added on each side of the clip when a proxy is built; e.g. clip 30–50 s on a
    /// 60 s video gives a proxy covering 18–60 s.
    /// </summary>
    private const float ProxyMarginSec = 12f;

    private VideoPlayer _videoPlayer;
    private AudioSource _videoAudioSource;
    private AudioSource _sfxAudioSource;
    private RM_ClipStageRenderer _stageRenderer;
    private RM_ClipVideoMetadata _meta;
    private RM_ClipCandidatePlan _clip;
    private RM_ClipTimelineMapper _mapper;
    /// <summary>
    /// True when the loaded file is a proxy; set from extension and codec, and also forced on when
    /// direct preparation fails.
    /// </summary>
    private bool _useSegmentProxyMode;
    /// <summary>
    /// Source time that sits at time zero of the loaded file: 0 for direct playback, the proxy
    /// start for a proxy. Adding it to VideoPlayer.time gives source seconds.
    /// </summary>
    private float _proxyBaseSourceSec;
    /// <summary>
    /// Source time at the end of the loaded file; EnsureBoundsCoveredAsync compares clip bounds
    /// against it.
    /// </summary>
    private float _proxyEndSourceSec;
    private bool _isPrepared;
    private bool _isPlaying;
    private float _currentOutputSec;
    private float _currentSourceSec;
    /// <summary>
    /// While positive, Update does not trust VideoPlayer.time because a seek was just issued; it
    /// counts down in unscaled time and ends early once the player reports a time near the target.
    /// </summary>
    private float _jetCutSeekCooldown;
    /// <summary>
    /// URI of the prepared file, compared so the same file is not prepared twice.
    /// </summary>
    private string _loadedVideoUrl = string.Empty;
    /// <summary>
    /// Source time where the previous SFX scan ended; the next scan covers from here to the current
    /// time.
    /// </summary>
    private float _lastSfxCheckSourceSec = -1f;
    /// <summary>
    /// IDs of SFX already played since the last seek or stop, so each fires once per pass.
    /// </summary>
    private readonly HashSet<string> _firedSfxIds = new HashSet<string>();

    public bool IsPlaying => _isPlaying;
    public bool IsPrepared => _isPrepared;
    public bool UsesSegmentProxy => _useSegmentProxyMode;
    public float CurrentOutputSec => _currentOutputSec;
    public float CurrentSourceSec => _currentSourceSec;
    public float TotalOutputDuration => _mapper?.TotalOutputDuration ?? 0f;
    public RenderTexture OutputTexture => _stageRenderer?.OutputTexture;

    /// 直近の動画準備失敗時のエラー文言。
    public string LastPrepareError { get; private set; } = string.Empty;

    /// <summary>
    /// Arguments are current output seconds and total output duration.
    /// </summary>
    public event Action<float, float> OnTimeUpdated;
    public event Action<bool> OnPlayStateChanged;

    private void Awake()
    {
        // Two separate sources so SFX one-shots never share the source that carries the video's
        // audio track.
        _videoAudioSource = gameObject.AddComponent<AudioSource>();
        _videoAudioSource.playOnAwake = false;
        _videoAudioSource.spatialBlend = 0f;

        _sfxAudioSource = gameObject.AddComponent<AudioSource>();
        _sfxAudioSource.playOnAwake = false;
        _sfxAudioSource.spatialBlend = 0f;

        _videoPlayer = gameObject.AddComponent<VideoPlayer>();
        _videoPlayer.playOnAwake = false;
        _videoPlayer.source = VideoSource.Url;
        // APIOnly draws nothing by itself; RenderCurrentFrame reads _videoPlayer.texture and
        // passes it to the stage renderer.
        _videoPlayer.renderMode = VideoRenderMode.APIOnly;
        _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
        _videoPlayer.SetTargetAudioSource(0, _videoAudioSource);
        _videoPlayer.skipOnDrop = true;
        _videoPlayer.isLooping = false;
        _videoPlayer.errorReceived += HandleVideoError;
        _videoPlayer.seekCompleted += HandleSeekCompleted;

        // Starts landscape; UpdateStageResolutionForClip resizes it for each bound clip.
        _stageRenderer = new RM_ClipStageRenderer(960, 540, null);
    }

    private void OnDestroy()
    {
        Stop();
        if (_videoPlayer != null)
            _videoPlayer.errorReceived -= HandleVideoError;
        if (_videoPlayer != null)
            _videoPlayer.seekCompleted -= HandleSeekCompleted;
        _stageRenderer?.Dispose();
        _stageRenderer = null;
        // Deletes the proxy files from the temporary cache folder.
        CleanupAllProxies();
    }

    public void SetVideoMetadata(RM_ClipVideoMetadata meta)
    {
        // A new source invalidates the prepared file and every cached proxy, since proxies were
        // cut from the previous source.
        Stop();
        CleanupAllProxies();

        _meta = meta;
        _clip = null;
        _mapper = null;
        _isPrepared = false;
        _loadedVideoUrl = string.Empty;
        _proxyBaseSourceSec = 0f;
        _proxyEndSourceSec = 0f;
        // Provisional: BindClipAsync may switch this to true after a failed direct attempt, and it
        // stays true until the next call here.
        _useSegmentProxyMode = !CanDirectPlayWithUnityVideoPlayer(meta);

        if (meta != null)
        {
            Debug.Log($"[ClipPreview] 動画登録: codec={meta.videoCodec} ext={Path.GetExtension(meta.filePath)} segmentProxy={_useSegmentProxyMode}");
        }
    }

    /// <summary>
    /// True only for an .mp4, .mov or .m4v path in any case whose codec, trimmed and lowercased, is
    /// h264 or avc1; e.g. "a.MOV" with codec " AVC1 " passes, while null metadata or a blank path
    /// gives false.
    /// </summary>
    public static bool CanDirectPlayWithUnityVideoPlayer(RM_ClipVideoMetadata meta)
    {
        if (meta == null || string.IsNullOrWhiteSpace(meta.filePath))
            return false;

        string extension = Path.GetExtension(meta.filePath).ToLowerInvariant();
        if (extension != ".mp4" && extension != ".mov" && extension != ".m4v")
            return false;

        string codec = (meta.videoCodec ?? string.Empty).Trim().ToLowerInvariant();
        return codec == "h264" || codec == "avc1";
    }

    public async UniTask<bool> BindClipAsync(RM_ClipCandidatePlan clip, bool resetTime = true, Action<string> onStatus = null, CancellationToken ct = default)
    {
        // Mapper and stage size update even when binding fails below, so TotalOutputDuration
        // already reflects the new clip while _isPrepared is false.
        _clip = clip;
        _mapper = RM_ClipTimelineMapper.Build(clip);
        UpdateStageResolutionForClip();

        if (clip == null || _meta == null || !File.Exists(_meta.filePath))
        {
            _isPrepared = false;
            return false;
        }

        Pause();

        bool ready;
        if (!_useSegmentProxyMode)
        {
            ready = await EnsureDirectVideoPreparedAsync(_meta.filePath, ct);
            if (!ready)
            {
                Debug.LogWarning("[ClipPreview] 直接再生に失敗したため区間プロキシ方式へ切り替えます。");
                _useSegmentProxyMode = true;
            }
        }
        else
        {
            ready = false;
        }

        if (_useSegmentProxyMode)
        {
            // Runs for proxy-mode videos and also right after a failed direct attempt in the same
            // call.
            ready = await EnsureSegmentProxyPreparedAsync(clip.startSec, clip.endSec, onStatus, ct);
        }

        _isPrepared = ready;
        if (ready) LastPrepareError = string.Empty;
        // With resetTime false the playhead keeps its output position, clamped to the new clip's
        // length; EnsureBoundsCoveredAsync relies on this after edits.
        if (resetTime)
        {
            SeekToOutput(0f);
        }
        else
        {
            _currentOutputSec = Mathf.Clamp(_currentOutputSec, 0f, TotalOutputDuration);
            _currentSourceSec = _mapper.OutputToSource(_currentOutputSec);
            // Does nothing when preparation failed, so a failed bind only redraws with a black
            // frame.
            SyncVideoPlayerTimeToCurrentSource();
            RenderCurrentFrame();
            OnTimeUpdated?.Invoke(_currentOutputSec, TotalOutputDuration);
        }

        if (ready)
        {
            // Makes the pending seek actually decode, so the stage shows the frame at the playhead
            // rather than the one shown after preparation.
            await WarmSeekedPreviewFrameAsync(ct);
        }

        return ready;
    }

    /// <summary>
    /// Binds the clip with the playhead at its start, passing preparation status to
    /// onPrepareProgress, and starts playback once ready when autoPlay is set.
    /// </summary>
    public async UniTask<bool> BindClipAsync(RM_ClipCandidatePlan clip, Action<string> onPrepareProgress, bool autoPlay, CancellationToken token = default)
    {
        bool ready = await BindClipAsync(clip, resetTime: true, onStatus: onPrepareProgress, ct: token);
        if (ready && autoPlay) Play();
        return ready;
    }

    /// <summary>
    /// Called after clip bounds change. Direct playback holds the whole file, so only a redraw is
    /// needed; proxy mode rebinds, keeping the playhead, when nothing is prepared or the bounds
    /// leave the loaded proxy by more than 0.05 s.
    /// </summary>
    public async UniTask EnsureBoundsCoveredAsync(CancellationToken ct = default)
    {
        if (_clip == null || !_useSegmentProxyMode)
        {
            RefreshTimelineAndRedraw();
            return;
        }

        // Example: proxy 18–62 s and clip start moved to 17.9 s gives 17.9 < 17.95, so a rebind; a
        // start of 17.96 only redraws.
        if (!_isPrepared || _clip.startSec < _proxyBaseSourceSec - 0.05f || _clip.endSec > _proxyEndSourceSec + 0.05f)
        {
            await BindClipAsync(_clip, resetTime: false, ct: ct);
        }
        else
        {
            RefreshTimelineAndRedraw();
        }
    }

    /// <summary>
    /// Rebuilds the mapper from the current clip for edits that keep the loaded file; it redraws
    /// but does not move the VideoPlayer time.
    /// </summary>
    public void RefreshTimelineAndRedraw()
    {
        if (_clip == null) return;

        _mapper = RM_ClipTimelineMapper.Build(_clip);
        UpdateStageResolutionForClip();
        _currentOutputSec = Mathf.Clamp(_currentOutputSec, 0f, TotalOutputDuration);
        _currentSourceSec = _mapper.OutputToSource(_currentOutputSec);
        RenderCurrentFrame();
        OnTimeUpdated?.Invoke(_currentOutputSec, TotalOutputDuration);
    }

    public void TogglePlay()
    {
        if (_isPlaying)
        {
            Pause();
            return;
        }

        Play();
    }

    public void Play()
    {
        if (!_isPrepared || _clip == null || _mapper == null)
            return;

        // Pressing play within 0.08 s of the end restarts from zero instead of stopping again at
        // once.
        if (_currentOutputSec >= TotalOutputDuration - 0.08f)
        {
            SeekToOutput(0f);
        }

        // ミュート解除。
        if (_videoAudioSource != null)
        {
            _videoAudioSource.mute = false;
        }

        // Places the player at the playhead's local time before starting it.
        SyncVideoPlayerTimeToCurrentSource();
        _videoPlayer.Play();
        _isPlaying = true;
        // Starts the SFX window at the playhead so effects earlier than it do not fire on start.
        _lastSfxCheckSourceSec = _currentSourceSec;
        OnPlayStateChanged?.Invoke(true);
    }

    public void Pause()
    {
        if (_videoPlayer != null && _videoPlayer.isPlaying)
        {
            _videoPlayer.Pause();
        }

        _isPlaying = false;
        OnPlayStateChanged?.Invoke(false);
    }

    public void Stop()
    {
        if (_videoPlayer != null)
        {
            _videoPlayer.Stop();
        }

        _isPlaying = false;
        // Stop clears the SFX history but Pause does not, so resuming after a pause does not
        // replay effects.
        _firedSfxIds.Clear();
        OnPlayStateChanged?.Invoke(false);
    }

    public void SeekToOutput(float outputSec)
    {
        if (_mapper == null)
            return;

        _currentOutputSec = Mathf.Clamp(outputSec, 0f, TotalOutputDuration);
        _currentSourceSec = _mapper.OutputToSource(_currentOutputSec);
        // A seek resets SFX history, so effects at or after the new position can fire again.
        _firedSfxIds.Clear();
        _lastSfxCheckSourceSec = _currentSourceSec;
        SyncVideoPlayerTimeToCurrentSource();
        RenderCurrentFrame();
        OnTimeUpdated?.Invoke(_currentOutputSec, TotalOutputDuration);
    }

    public void SeekToSource(float sourceSec)
    {
        if (_mapper == null)
            return;

        // Converts the source time to output time through the mapper and seeks there.
        _mapper.TrySourceToOutput(sourceSec, out float outputSec);
        SeekToOutput(outputSec);
    }

    public void AuditionSfx(string sfxId, float volume = 0.85f)
    {
        RM_ClipSfxPlayer.PlayOneShot(_sfxAudioSource, sfxId, volume);
    }

    private void Update()
    {
        if (_stageRenderer == null || _clip == null || _mapper == null)
            return;

        if (_jetCutSeekCooldown > 0f)
        {
            _jetCutSeekCooldown -= Time.unscaledDeltaTime;
        }

        if (_isPlaying && _isPrepared)
        {
            // Example: proxy base 18 s and player time 5.2 s give source time 23.2 s.
            float absoluteSourceSec = _proxyBaseSourceSec + (float)_videoPlayer.time;

            // The player now reports a time within 0.25 s of the target, so the pending seek has
            // landed and the cooldown ends early.
            if (_jetCutSeekCooldown > 0f && Mathf.Abs(absoluteSourceSec - _currentSourceSec) < 0.25f)
            {
                _jetCutSeekCooldown = 0f;
            }

            // During a cooldown the playhead stays where the seek put it; only SFX, the time event
            // and redraw run.
            if (_jetCutSeekCooldown <= 0f)
            {
                bool foundSegment = false;

                // Segments are scanned in order, so the first segment starting after the current
                // time counts as the next one to play.
                for (int i = 0; i < _mapper.Segments.Count; i++)
                {
                    var seg = _mapper.Segments[i];
                    // Tolerances of 0.08 s before the start and 0.04 s after the end absorb frame
                    // timing at boundaries. Example: segment source 40–50 s at output 10 s, source
                    // 43 s clamps to 43 and maps to output 13 s.
                    if (absoluteSourceSec >= seg.SourceStart - 0.08f && absoluteSourceSec <= seg.SourceEnd + 0.04f)
                    {
                        foundSegment = true;
                        _currentSourceSec = Mathf.Clamp(absoluteSourceSec, seg.SourceStart, seg.SourceEnd);
                        _currentOutputSec = seg.OutputStart + (_currentSourceSec - seg.SourceStart);
                        break;
                    }

                    // Reached when the time lies before this segment and matched no earlier one,
                    // i.e. inside a cut. Example: segments 20–30 and 40–50, player at 31: the
                    // first fails, 31 < 39.92, so the playhead jumps to 40.
                    if (absoluteSourceSec < seg.SourceStart - 0.08f)
                    {
                        _currentSourceSec = seg.SourceStart;
                        _currentOutputSec = seg.OutputStart;
                        // The sync call right after raises this to 0.35 s, so the old time near 31
                        // is not read as another gap.
                        _jetCutSeekCooldown = 0.14f;
                        SyncVideoPlayerTimeToCurrentSource();
                        foundSegment = true;
                        break;
                    }
                }

                // No match means the time is past the last segment's tolerance window; the
                // playhead goes to the output end and playback pauses.
                if (!foundSegment)
                {
                    var lastSeg = _mapper.Segments[_mapper.Segments.Count - 1];
                    if (absoluteSourceSec >= _mapper.ClipEndSec - 0.05f || absoluteSourceSec > lastSeg.SourceEnd)
                    {
                        _currentOutputSec = TotalOutputDuration;
                        _currentSourceSec = lastSeg.SourceEnd;
                        Pause();
                    }
                }
            }

            // Fires SFX crossed between the previous and the new source time, then advances the
            // window.
            TriggerSfxBetween(_lastSfxCheckSourceSec, _currentSourceSec);
            _lastSfxCheckSourceSec = _currentSourceSec;
            OnTimeUpdated?.Invoke(_currentOutputSec, TotalOutputDuration);
        }

        RenderCurrentFrame();
    }

    /// <summary>
    /// Converts the playhead to the loaded file's local time, floored at 0 for source times before
    /// the proxy start, and sets the cooldown to at least 0.35 s so Update waits for the seek.
    /// </summary>
    private void SyncVideoPlayerTimeToCurrentSource()
    {
        if (!_isPrepared || _videoPlayer == null)
            return;

        double localSec = Math.Max(0d, _currentSourceSec - _proxyBaseSourceSec);
        _videoPlayer.time = localSec;
        _jetCutSeekCooldown = Mathf.Max(_jetCutSeekCooldown, 0.35f);
    }

    /// <summary>
    /// Plays muted until seekCompleted or 500 ms pass, then waits two frames so the texture holds
    /// the sought frame, then pauses again unless playback was started meanwhile.
    /// </summary>
    private async UniTask WarmSeekedPreviewFrameAsync(CancellationToken ct)
    {
        if (!_isPrepared || _videoPlayer == null)
            return;

        bool prevMute = _videoAudioSource != null && _videoAudioSource.mute;
        if (_videoAudioSource != null)
        {
            _videoAudioSource.mute = true;
        }

        try
        {
            var seekTcs = new UniTaskCompletionSource<bool>();
            void handler(VideoPlayer vp) => seekTcs.TrySetResult(true);
            _videoPlayer.seekCompleted += handler;
            try
            {
                _videoPlayer.Play();
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(500));
                // The timeout resolves false instead of throwing, so rendering still happens after
                // 500 ms; caller cancellation then throws from DelayFrame and is caught below.
                using var reg = timeoutCts.Token.Register(() => seekTcs.TrySetResult(false));
                await seekTcs.Task;
                await UniTask.DelayFrame(2, cancellationToken: ct);
            }
            finally
            {
                _videoPlayer.seekCompleted -= handler;
                // A Play() call during the wait leaves the player running.
                if (!_isPlaying && _videoPlayer != null)
                {
                    _videoPlayer.Pause();
                }
            }
            RenderCurrentFrame();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (_videoAudioSource != null)
            {
                _videoAudioSource.mute = prevMute;
            }
        }
    }

    /// <summary>
    /// Redraws after every completed seek, so scrubbing while paused shows the new frame.
    /// </summary>
    private void HandleSeekCompleted(VideoPlayer source)
    {
        RenderCurrentFrame();
    }

    private void RenderCurrentFrame()
    {
        if (_stageRenderer == null || _clip == null)
            return;

        // Falls back to black when unprepared or no texture exists, so the stage still renders its
        // overlays.
        Texture sourceTexture = _isPrepared && _videoPlayer != null && _videoPlayer.texture != null
            ? _videoPlayer.texture
            : Texture2D.blackTexture;

        _stageRenderer.RenderFrame(sourceTexture, _clip, _currentOutputSec, _currentSourceSec);
    }

    private void TriggerSfxBetween(float prevSourceSec, float currentSourceSec)
    {
        // Backward moves do nothing here; seeks reset history separately.
        if (_clip?.sfx == null || currentSourceSec < prevSourceSec)
            return;

        for (int i = 0; i < _clip.sfx.Count; i++)
        {
            var sfx = _clip.sfx[i];
            if (sfx == null || !sfx.enabled)
                continue;

            // SFX without an eventId are keyed by list index and sfxId, e.g. index 3 gives "3_"
            // followed by its sfxId.
            string id = string.IsNullOrEmpty(sfx.eventId) ? $"{i}_{sfx.sfxId}" : sfx.eventId;
            if (_firedSfxIds.Contains(id))
                continue;

            // Fires when atSec lies within [prev − 0.05, current + 0.02]; e.g. prev 12.00, current
            // 12.03, atSec 11.97 fires.
            if (sfx.atSec < prevSourceSec - 0.05f || sfx.atSec > currentSourceSec + 0.02f)
                continue;

            _firedSfxIds.Add(id);
            RM_ClipSfxPlayer.PlayOneShot(_sfxAudioSource, sfx.sfxId, sfx.volume);
        }
    }

    private void UpdateStageResolutionForClip()
    {
        if (_stageRenderer == null || _clip == null)
            return;

        // Any layoutMode other than "horizontal_16_9" in any case, null included, renders portrait
        // 540×960.
        bool portrait = !string.Equals(_clip.layoutMode, "horizontal_16_9", StringComparison.OrdinalIgnoreCase);
        _stageRenderer.Resize(portrait ? 540 : 960, portrait ? 960 : 540);
    }

    /// <summary>
    /// Direct mode maps file time one to one onto source time, with the metadata duration as the
    /// end, and reuses the player if the same file is already prepared.
    /// </summary>
    private async UniTask<bool> EnsureDirectVideoPreparedAsync(string localPath, CancellationToken ct)
    {
        _proxyBaseSourceSec = 0f;
        _proxyEndSourceSec = _meta?.durationSec ?? 0f;
        string uri = new Uri(Path.GetFullPath(localPath)).AbsoluteUri;
        if (_isPrepared && string.Equals(_loadedVideoUrl, uri, StringComparison.OrdinalIgnoreCase))
            return true;

        return await PrepareVideoPlayerAsync(localPath, ct);
    }

    private async UniTask<bool> EnsureSegmentProxyPreparedAsync(float clipStartSec, float clipEndSec, Action<string> onStatus, CancellationToken ct)
    {
        // 候補区間を含む既存プロキシがあれば再利用し、なければ
        // 候補区間の前後に 12 秒の余裕を持たせたプロキシ mp4 を 1 本生成する。
        for (int i = 0; i < _proxyCache.Count; i++)
        {
            var entry = _proxyCache[i];
            if (File.Exists(entry.FilePath) && clipStartSec >= entry.StartSec - 0.05f && clipEndSec <= entry.EndSec + 0.05f)
            {
                _proxyBaseSourceSec = entry.StartSec;
                _proxyEndSourceSec = entry.EndSec;
                string uri = new Uri(Path.GetFullPath(entry.FilePath)).AbsoluteUri;
                if (_isPrepared && string.Equals(_loadedVideoUrl, uri, StringComparison.OrdinalIgnoreCase))
                    return true;
                return await PrepareVideoPlayerAsync(entry.FilePath, ct);
            }
        }

        // Example: clip 5–20 s on a 100 s video gives proxy 0–32 s; duration is at least 2 s.
        float proxyStart = Mathf.Max(0f, clipStartSec - ProxyMarginSec);
        float proxyEnd = Mathf.Min(_meta.durationSec, clipEndSec + ProxyMarginSec);
        float proxyDuration = Mathf.Max(2f, proxyEnd - proxyStart);
        onStatus?.Invoke(RM_Loc.T("プレビュー用映像（{0:0}秒分）を高速変換しています…", new object[] { proxyDuration }));

        // An empty path here leaves _isPrepared false through the caller.
        string proxyPath = await BuildSegmentProxyMp4Async(_meta.filePath, proxyStart, proxyDuration, ct);
        if (string.IsNullOrEmpty(proxyPath) || !File.Exists(proxyPath))
            return false;

        // Cached before preparation, so the file is deleted on cleanup even if the VideoPlayer
        // cannot open it.
        _proxyCache.Add(new SegmentProxyEntry { FilePath = proxyPath, StartSec = proxyStart, EndSec = proxyEnd });
        _proxyBaseSourceSec = proxyStart;
        _proxyEndSourceSec = proxyEnd;
        return await PrepareVideoPlayerAsync(proxyPath, ct);
    }

    /// <summary>
    /// 指定区間を `-ss ... -t ...` で一括切り出す / 再エンコードする区間プロキシ mp4 を生成する。
    /// 入力側シークには最大 6 秒手前のハンドルを取り、単一区間プロキシとして生成する。
    /// </summary>
    private async UniTask<string> BuildSegmentProxyMp4Async(string sourcePath, float startSec, float durationSec, CancellationToken ct)
    {
        // No ffmpeg path found means an empty result, which the caller treats as failure.
        string ffmpeg = RM_ClipFfmpegService.ResolveFfmpegPath();
        if (string.IsNullOrEmpty(ffmpeg))
            return string.Empty;

        string encoder = await RM_ClipFfmpegService.DetectBestH264EncoderAsync(ct);
        // A GUID in the name keeps each proxy file distinct in the temporary cache.
        string outPath = Path.Combine(Application.temporaryCachePath, $"clip_segproxy_{Guid.NewGuid():N}.mp4");

        // Width is capped at 960, made even by clearing the low bit, and at least 320; e.g. source
        // 1281 → 960, 641 → 640, unknown → 960. Scale height -2 keeps aspect with an even value.
        int scaleWidth = _meta != null && _meta.width > 0
            ? Math.Min(960, _meta.width)
            : 960;
        scaleWidth = Math.Max(320, scaleWidth & ~1);

        float actualStart = Mathf.Max(0f, startSec);
        // The input-side seek lands up to 6 s early and the output-side seek trims the rest; e.g.
        // start 30 gives -ss 24 before -i and -ss 6 after, while start 4 gives no input seek and a
        // 4 s trim.
        float handleStart = Mathf.Max(0f, actualStart - 6f);
        float leadingTrim = Mathf.Max(0f, actualStart - handleStart);

        var args = new List<string>
        {
            "-y",
            "-hide_banner",
            "-loglevel", "error",
        };

        if (handleStart > 0.05f)
        {
            args.Add("-ss");
            args.Add(handleStart.ToString("0.###", CultureInfo.InvariantCulture));
        }

        args.Add("-i"); args.Add(sourcePath);

        if (leadingTrim > 0.001f)
        {
            args.Add("-ss");
            args.Add(leadingTrim.ToString("0.###", CultureInfo.InvariantCulture));
        }

        // Keeps the first video stream and the first audio stream if one exists ("?" makes it
        // optional), at constant 30 fps in yuv420p.
        args.AddRange(new[]
        {
            "-t",     durationSec.ToString("0.###", CultureInfo.InvariantCulture),
            "-map",   "0:v:0",
            "-map",   "0:a:0?",
            "-vf",    $"scale={scaleWidth}:-2,format=yuv420p",
            "-pix_fmt", "yuv420p",
            "-r",     "30",
            "-c:v",   encoder,
            "-b:v",   "2500k",
        });

        // Only the libx264 encoder gets a preset; other detected encoders run without one.
        if (encoder == "libx264")
        {
            args.Add("-preset"); args.Add("ultrafast");
        }

        // make_zero shifts timestamps to start at 0, so proxy time zero matches proxyStart, which
        // _proxyBaseSourceSec relies on; faststart moves the index to the file's front.
        args.AddRange(new[]
        {
            "-c:a", "aac", "-b:a", "128k",
            "-avoid_negative_ts", "make_zero",
            "-movflags", "+faststart",
            outPath,
        });

        var result = await RM_ClipFfmpegService.RunProcessCaptureAsync(ffmpeg, args, ct);
        if (result.ExitCode != 0 || !File.Exists(outPath))
        {
            // Stores ffmpeg's stderr, or the exit code when stderr is empty, for display.
            LastPrepareError = string.IsNullOrWhiteSpace(result.StdErr) ? $"ffmpeg exit={result.ExitCode}" : result.StdErr.Trim();
            Debug.LogWarning($"[ClipPreview] 区間プロキシ生成失敗: {LastPrepareError}");
            return string.Empty;
        }

        return outPath;
    }

    /// <summary>
    /// Points the player at the file and waits for prepareCompleted, an error, a 15 s timeout or
    /// cancellation; on success it records the URI and plays two muted frames so the texture holds
    /// a frame.
    /// </summary>
    private async UniTask<bool> PrepareVideoPlayerAsync(string localPath, CancellationToken ct)
    {
        try
        {
            string uri = new Uri(Path.GetFullPath(localPath)).AbsoluteUri;

            var tcs = new UniTaskCompletionSource<bool>();

            // Local handlers so exactly these can be removed in the finally block.
            void OnPrepared(VideoPlayer vp) => tcs.TrySetResult(true);
            void OnError(VideoPlayer vp, string msg) => tcs.TrySetResult(false);

            _videoPlayer.prepareCompleted += OnPrepared;
            _videoPlayer.errorReceived += OnError;

            try
            {
                _videoPlayer.Stop();
                _videoPlayer.url = uri;
                _videoPlayer.Prepare();

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
                // Timeout and cancellation both resolve false; the next line turns caller
                // cancellation into an exception so it is not reported as a plain failure.
                using var reg = timeoutCts.Token.Register(() => tcs.TrySetResult(false));

                bool ok = await tcs.Task;
                ct.ThrowIfCancellationRequested();
                if (ok)
                {
                    _loadedVideoUrl = uri;

                    // 先頭フレームを出すための短い再生の間だけミュートにする。
                    bool prevMute = _videoAudioSource != null && _videoAudioSource.mute;
                    if (_videoAudioSource != null)
                        _videoAudioSource.mute = true;

                    try
                    {
                        _videoPlayer.Play();
                        await UniTask.DelayFrame(2, cancellationToken: ct);
                        _videoPlayer.Pause();
                    }
                    finally
                    {
                        if (_videoAudioSource != null)
                            _videoAudioSource.mute = prevMute;
                    }
                }

                return ok;
            }
            finally
            {
                _videoPlayer.prepareCompleted -= OnPrepared;
                _videoPlayer.errorReceived -= OnError;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the BindClipAsync caller, while any other exception becomes a
            // false result.
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ClipPreview] VideoPlayer 準備失敗: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Persistent handler that only logs; each preparation watches errors through its own OnError.
    /// </summary>
    private void HandleVideoError(VideoPlayer source, string message)
    {
        Debug.LogWarning($"[ClipPreview] VideoPlayer エラー: {message}");
    }

    private void CleanupAllProxies()
    {
        for (int i = 0; i < _proxyCache.Count; i++)
        {
            string path = _proxyCache[i]?.FilePath;
            if (string.IsNullOrEmpty(path)) continue;
            // Delete errors are ignored, and the cache is cleared whether or not each file was
            // removed.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
        _proxyCache.Clear();
    }

    /// <summary>
    /// Source range [StartSec, EndSec] covered by one proxy file.
    /// </summary>
    private sealed class SegmentProxyEntry
    {
        public string FilePath;
        public float StartSec;
        public float EndSec;
    }
}
