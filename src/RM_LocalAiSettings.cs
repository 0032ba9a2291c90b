using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// ローカルAI（llama-server / whisper-server とそのモデル）の配置先と取得元の設定。
/// 共有設定は StreamingAssets/local_ai_settings.json から読む（無ければ既定値）。
/// downloadMirrorBaseUrl が空でなければ、モデルとバイナリはすべてそのミラーから
/// 「ベースURL + ファイル名」で取得する（公式の取得元へは行かない）。
/// 配置先:
///   persistentDataPath/LocalAI/models/        モデル
///   persistentDataPath/LocalAI/bin/llm/       llama-server とその同梱ファイル（フラット）
///   persistentDataPath/LocalAI/bin/stt/       Windows: whisper-server.exe（フラット） / macOS: bin/・lib/
/// </summary>
[Serializable]
public sealed class RM_LocalAiSettings
{
    public enum PlatformKey
    {
        Unsupported = 0,
        WinX64 = 1,
        MacArm64 = 2,
        MacX64 = 3,
    }

    /// <summary>Homebrew bottle 1件（ghcr.io の blob）。Key は bottle タグ（arm64_sonoma など）。</summary>
    [Serializable]
    public sealed class BottleInfo
    {
        public string Key = string.Empty;
        public string Formula = string.Empty;
        public string Digest = string.Empty;
        public long Size;
    }

    const string SettingsFileName = "local_ai_settings.json";
    const string LlmReleaseBaseUrl = "https://github.com/ggml-org/llama.cpp/releases/download/b10080/";
    const string SttReleaseBaseUrl = "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.1/";

    /// <summary>macOS の STT 配置で lib/ に必要なライブラリ。</summary>
    static readonly string[] MacSttLibraries = { "libwhisper.1.dylib", "libggml.0.dylib", "libggml-base.0.dylib", "libomp.dylib" };

    public string llmModelFileName = "qwen2.5-1.5b-instruct-q4_k_m.gguf";
    public string sttModelFileName = "ggml-small.bin";
    public string sttVadModelFileName = "ggml-silero-v5.1.2.bin";
    public bool sttVadEnabled = true;
    public int downloadMaxRetries = 3;
    public float downloadStallTimeoutSeconds = 30f;

    /// <summary>取得元ミラーのベースURL。空なら公式の取得元。</summary>
    public string downloadMirrorBaseUrl = string.Empty;

    /// <summary>macOS STT を組み立てる bottle（タグごとに whisper-cpp / ggml / libomp の3件）。</summary>
    public List<BottleInfo> bottles = new List<BottleInfo>();

    static readonly object SharedLock = new object();
    static RM_LocalAiSettings _shared;
    static string _cachedPersistentDataPath;
    static string _cachedStreamingAssetsPath;

    /// <summary>アプリ共通の設定（初回参照時に StreamingAssets から読む）。</summary>
    public static RM_LocalAiSettings Shared
    {
        get
        {
            lock (SharedLock)
            {
                if (_shared == null)
                {
                    var path = Path.Combine(StreamingAssetsRoot, SettingsFileName);
                    _shared = File.Exists(path) ? JsonUtility.FromJson<RM_LocalAiSettings>(File.ReadAllText(path)) : null;
                    _shared ??= new RM_LocalAiSettings();
                }
                return _shared;
            }
        }
    }

    /// <summary>
    /// Application のパスはメインスレッドでしか読めないため、バックグラウンド処理の前に
    /// メインスレッドで呼んで控えておく。
    /// </summary>
    public static void WarmPathCache()
    {
        _cachedPersistentDataPath = Application.persistentDataPath;
        _cachedStreamingAssetsPath = Application.streamingAssetsPath;
    }

    static string PersistentRoot => _cachedPersistentDataPath ?? Application.persistentDataPath;
    static string StreamingAssetsRoot => _cachedStreamingAssetsPath ?? Application.streamingAssetsPath;
    static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>この端末のプラットフォーム。同梱シードとバイナリがあるもの以外は Unsupported。</summary>
    public static PlatformKey CurrentPlatform
    {
        get
        {
            var arch = RuntimeInformation.OSArchitecture;
            if (IsWindows)
            {
                return arch == Architecture.X64 ? PlatformKey.WinX64 : PlatformKey.Unsupported;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return arch == Architecture.Arm64 ? PlatformKey.MacArm64
                    : arch == Architecture.X64 ? PlatformKey.MacX64
                    : PlatformKey.Unsupported;
            }
            return PlatformKey.Unsupported;
        }
    }

    public static string RootDir => Path.Combine(PersistentRoot, "LocalAI");
    public static string ModelsDir => Path.Combine(RootDir, "models");
    public static string LlmBinaryDir => Path.Combine(RootDir, "bin", "llm");
    public static string SttBinaryDir => Path.Combine(RootDir, "bin", "stt");
    public static string LlmServerExePath => Path.Combine(LlmBinaryDir, IsWindows ? "llama-server.exe" : "llama-server");
    public static string SttServerExePath => IsWindows
        ? Path.Combine(SttBinaryDir, "whisper-server.exe")
        : Path.Combine(SttBinaryDir, "bin", "whisper-server");

    /// <summary>同梱シードの置き場所（StreamingAssets/LocalAI）。</summary>
    public static string StreamingAssetsLocalAIDir => Path.Combine(StreamingAssetsRoot, "LocalAI");

    public string LlmModelPath => Path.Combine(ModelsDir, llmModelFileName);
    public string SttModelPath => Path.Combine(ModelsDir, sttModelFileName);
    public string SttVadModelPath => Path.Combine(ModelsDir, sttVadModelFileName);

    /// <summary>STT バイナリ一式が揃っているか（macOS は lib/ のライブラリも見る）。</summary>
    public bool IsSttBinaryDownloaded()
    {
        if (!File.Exists(SttServerExePath))
        {
            return false;
        }
        var libDir = Path.Combine(SttBinaryDir, "lib");
        return IsWindows || MacSttLibraries.All(name => File.Exists(Path.Combine(libDir, name)));
    }

    /// <summary>モデルの取得元候補（先頭から試す）。ミラー設定があればミラーだけを返す。</summary>
    public static string[] BuildModelUrlCandidates(string fileName, string defaultUrl)
    {
        return new[] { MirrorUrl(fileName) ?? defaultUrl };
    }

    /// <summary>この端末向けの公式 llama.cpp アーカイブ。Apple Silicon は同梱シード必須のため false。</summary>
    public static bool TryGetLlmBinaryInfo(out string url, out long size, out bool isTarGz)
    {
        switch (CurrentPlatform)
        {
            case PlatformKey.WinX64:
                url = ReleaseUrl(LlmReleaseBaseUrl, "llama-b10080-bin-win-cpu-x64.zip");
                size = 18013659L;
                isTarGz = false;
                return true;
            case PlatformKey.MacX64:
                url = ReleaseUrl(LlmReleaseBaseUrl, "llama-b10080-bin-macos-x64.tar.gz");
                size = 10883102L;
                isTarGz = true;
                return true;
            default:
                url = string.Empty;
                size = 0L;
                isTarGz = false;
                return false;
        }
    }

    /// <summary>Windows 用 whisper.cpp の公式 zip。</summary>
    public static bool TryGetSttBinaryZipInfo(out string url, out long size)
    {
        if (CurrentPlatform != PlatformKey.WinX64)
        {
            url = string.Empty;
            size = 0L;
            return false;
        }
        url = ReleaseUrl(SttReleaseBaseUrl, "whisper-bin-x64.zip");
        size = 7982101L;
        return true;
    }

    /// <summary>実行時に試す bottle タグの順番（古い macOS 向けから）。</summary>
    public static IEnumerable<string> GetBottleKeyFallbackOrder()
    {
        switch (CurrentPlatform)
        {
            case PlatformKey.MacArm64:
                return new[] { "arm64_sonoma", "arm64_sequoia", "arm64_tahoe" };
            case PlatformKey.MacX64:
                return new[] { "sonoma" };
            default:
                return Array.Empty<string>();
        }
    }

    /// <summary>bottle タグに対応する whisper-cpp / ggml / libomp の bottle を設定から引く。3件揃わなければ false。</summary>
    public static bool TryGetBottleInfos(string bottleKey, out BottleInfo whisper, out BottleInfo ggml, out BottleInfo libomp)
    {
        var list = Shared.bottles ?? new List<BottleInfo>();
        BottleInfo Find(string formula) => list.FirstOrDefault(b => b != null && b.Key == bottleKey && b.Formula == formula);
        whisper = Find("whisper-cpp");
        ggml = Find("ggml");
        libomp = Find("libomp");
        return whisper != null && ggml != null && libomp != null;
    }

    static string ReleaseUrl(string officialBaseUrl, string fileName)
    {
        return MirrorUrl(fileName) ?? officialBaseUrl + fileName;
    }

    static string MirrorUrl(string fileName)
    {
        var baseUrl = Shared.downloadMirrorBaseUrl;
        return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(fileName);
    }
}
