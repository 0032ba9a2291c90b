// Engine stand-in: audio (AudioClip holds samples, AudioSource plays nothing) and UnityEngine.Video's VideoPlayer
// (prepares a local file probed by ffprobe, reports its length, advances time while playing, blank texture).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored, and every clip keeps all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        // offsetSamples counts sample frames, as in Unity; the copy stops at the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = Math.Clamp(offsetSamples * channels, 0, _data.Length);
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int start = Math.Clamp(offsetSamples * channels, 0, _data.Length);
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool mute { get; set; }

        // No sound is played; the one-shot is logged so a run shows which effect sounded.
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("[AudioSource] PlayOneShot without a clip: nothing sounded."); return; }
            Debug.Log($"[AudioSource] PlayOneShot {clip.name} volume={volumeScale.ToString("0.###", CultureInfo.InvariantCulture)}{(mute ? " (muted)" : "")}");
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { APIOnly }
    public enum VideoAudioOutputMode { AudioSource }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler seekCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        /// <summary>
        /// Stored only: no frames are decoded, so none are ever dropped.
        /// </summary>
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public string url { get; set; } = "";
        /// <summary>
        /// Empty here, so the video's sound is not routed to the source, unlike Unity, which sends
        /// the track's audio through it.
        /// </summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        int _generation;
        bool _playWhenPrepared, _ticking;
        double _time;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double length { get; private set; }
        // Blank: the stand-in decodes no pictures.
        public Texture texture { get; private set; }

        public double time
        {
            get => _time;
            set
            {
                _time = Math.Clamp(value, 0, isPrepared ? length : double.MaxValue);
                if (isPrepared) EngineLoop.AtFrame(Time.frameCount + 1, false, () => { if (!destroyed) seekCompleted?.Invoke(this); });
            }
        }

        // Reads the file's size and length with ffprobe off the main thread; the events come on the main thread.
        public void Prepare()
        {
            if (isPrepared) { EngineLoop.Post(() => prepareCompleted?.Invoke(this)); return; }
            int gen = ++_generation;
            string target = url;
            Task.Run(() => Probe(target)).ContinueWith(t => EngineLoop.Post(() =>
            {
                if (gen != _generation || destroyed) return;
                var (ok, w, h, dur, error) = t.Result;
                if (!ok) { _playWhenPrepared = false; errorReceived?.Invoke(this, error); return; }
                length = dur;
                texture = new RenderTexture(w, h, 0) { name = "VideoTexture" };
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                if (_playWhenPrepared) Play();
            }));
        }

        public void Play()
        {
            if (!isPrepared) { _playWhenPrepared = true; Prepare(); return; }
            isPlaying = true;
            if (_ticking) return;
            _ticking = true;
            EngineLoop.AtFrame(Time.frameCount + 1, false, Tick);
        }

        public void Pause() { isPlaying = false; _playWhenPrepared = false; }

        // Stop releases the prepared file as Unity does; a later Play prepares it again.
        public void Stop()
        {
            _generation++;
            isPlaying = isPrepared = _playWhenPrepared = false;
            _time = 0;
        }

        void Tick()
        {
            if (!isPlaying || destroyed) { _ticking = false; return; }
            _time += Time.unscaledDeltaTime;
            // Reaching the end raises no loopPointReached event here, unlike Unity, which raises
            // it both when looping and when stopping at the end.
            if (_time >= length)
            {
                if (isLooping) _time = 0;
                else { _time = length; isPlaying = false; }
            }
            EngineLoop.AtFrame(Time.frameCount + 1, false, Tick);
        }

        static (bool ok, int w, int h, double dur, string error) Probe(string url)
        {
            string fail = "VideoPlayer cannot play url : " + url;
            // Only an absolute file URL naming an existing file passes. Anything else, including
            // an http or https address, which Unity's VideoPlayer can stream, ends in
            // errorReceived with this message.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var uri) || !uri.IsFile || !File.Exists(uri.LocalPath)) return (false, 0, 0, 0, fail);
            try
            {
                var psi = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var a in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height:format=duration", "-of", "default=noprint_wrappers=1", uri.LocalPath })
                    psi.ArgumentList.Add(a);
                using var p = Process.Start(psi);
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                int w = 0, h = 0; double dur = 0;
                foreach (var line in output.Split('\n'))
                {
                    var kv = line.Trim().Split('=', 2);
                    if (kv.Length < 2) continue;
                    if (kv[0] == "width") int.TryParse(kv[1], out w);
                    else if (kv[0] == "height") int.TryParse(kv[1], out h);
                    else if (kv[0] == "duration") double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dur);
                }
                return p.ExitCode == 0 && w > 0 && h > 0 && dur > 0 ? (true, w, h, dur, null) : (false, 0, 0, 0, fail);
            }
            catch (Exception e) { return (false, 0, 0, 0, fail + " (" + e.Message + ")"); }
        }
    }
}
