using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// StreamingAssets/LocalAI の同梱シード（RM_LocalAiModelDownloader.BuildStreamingAssetsSeedAsync が作る）から、
/// この端末のプラットフォーム向けの項目を persistentDataPath 側の配置先へコピーする。
/// シードの中身は seed_manifest.txt（file\t相対パス\tサイズ）で判断し、載っていない項目は NotBundled。
///   bin/llm/&lt;plat&gt;/*   → RM_LocalAiSettings.LlmBinaryDir
///   bin/stt/&lt;plat&gt;/**  → RM_LocalAiSettings.SttBinaryDir（macOS は bin/・lib/ の構成のまま）
///   models/&lt;ファイル名&gt; → 各モデルのパス
/// </summary>
public static class RM_LocalAiAssetSeeder
{
    public enum SeedItem
    {
        LlmBinary,
        SttBinary,
        LlmModel,
        SttModel,
        SttVadModel,
    }

    public enum SeedResult
    {
        /// <summary>シードにこの項目が無い。</summary>
        NotBundled = 0,
        /// <summary>配置済みで、コピーするものは無かった。</summary>
        AlreadySeeded = 1,
        /// <summary>シードからコピーした。</summary>
        Seeded = 2,
        /// <summary>コピーに失敗した（LastSeedException に理由）。</summary>
        Failed = 3,
    }

    const string ManifestFileName = "seed_manifest.txt";
    const string ManifestHeader = "LocalAISeedManifest\t1";

    static readonly object _lock = new object();

    /// <summary>読み込み済みのマニフェスト（相対パス → サイズ）。</summary>
    static Dictionary<string, long> _manifest;

    /// <summary>直近の Failed の原因。</summary>
    public static Exception LastSeedException { get; private set; }

    /// <summary>シードを作り直したときに、読み込み済みのマニフェストを捨てる。</summary>
    public static void InvalidateCache()
    {
        lock (_lock)
        {
            _manifest = null;
        }
    }

    /// <summary>項目をシードから配置する。force=false で配置先がシードと同じサイズなら AlreadySeeded。</summary>
    public static async Task<SeedResult> TrySeedItemAsync(SeedItem item, RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        LastSeedException = null;
        var seedDir = RM_LocalAiSettings.StreamingAssetsLocalAIDir;
        var files = ListItemFiles(item, settings);
        if (files.Count == 0)
        {
            return SeedResult.NotBundled;
        }
        if (!force && files.All(f => File.Exists(f.dest) && new FileInfo(f.dest).Length == f.size))
        {
            return SeedResult.AlreadySeeded;
        }

        var isMac = RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.MacArm64
            || RM_LocalAiSettings.CurrentPlatform == RM_LocalAiSettings.PlatformKey.MacX64;
        RM_LocalAiModelDownloader.SetCurrentItemSeeding(true);
        try
        {
            if (item == SeedItem.LlmBinary || item == SeedItem.SttBinary)
            {
                // 実行中のサーバーがファイルを掴んでいると上書きできないため先に止める
                RM_LocalAiProcessManager.ShutdownServer(item == SeedItem.LlmBinary
                    ? RM_LocalAiProcessManager.ServerKind.Llm
                    : RM_LocalAiProcessManager.ServerKind.Stt);
            }
            await Task.Run(() => CopyFiles(seedDir, files, ct), ct);
            if (isMac && item == SeedItem.LlmBinary)
            {
                RM_LocalAiModelDownloader.PostProcessMacLlmBinary();
            }
            else if (isMac && item == SeedItem.SttBinary)
            {
                RM_LocalAiModelDownloader.PostProcessMacSttTree(RM_LocalAiSettings.SttBinaryDir);
            }
            Debug.Log($"[LocalAI] 同梱シードから配置しました: {item}（{files.Count} ファイル）");
            return SeedResult.Seeded;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LastSeedException = ex;
            Debug.LogWarning($"[LocalAI] 同梱シードの配置に失敗: {item} : {ex.Message}");
            return SeedResult.Failed;
        }
        finally
        {
            RM_LocalAiModelDownloader.SetCurrentItemSeeding(false);
        }
    }

    /// <summary>項目に属するシード内ファイル（相対パス・配置先・サイズ）。</summary>
    static List<(string relative, string dest, long size)> ListItemFiles(SeedItem item, RM_LocalAiSettings settings)
    {
        var result = new List<(string, string, long)>();
        var platform = PlatformFolder();
        if (platform == null)
        {
            return result;
        }
        var manifest = LoadManifest();
        foreach (var entry in manifest.OrderBy(e => e.Key, StringComparer.Ordinal))
        {
            string dest = null;
            switch (item)
            {
                case SeedItem.LlmBinary:
                    dest = UnderPrefix(entry.Key, $"bin/llm/{platform}/", RM_LocalAiSettings.LlmBinaryDir);
                    break;
                case SeedItem.SttBinary:
                    dest = UnderPrefix(entry.Key, $"bin/stt/{platform}/", RM_LocalAiSettings.SttBinaryDir);
                    break;
                case SeedItem.LlmModel:
                    dest = entry.Key == "models/" + settings.llmModelFileName ? settings.LlmModelPath : null;
                    break;
                case SeedItem.SttModel:
                    dest = entry.Key == "models/" + settings.sttModelFileName ? settings.SttModelPath : null;
                    break;
                case SeedItem.SttVadModel:
                    dest = entry.Key == "models/" + settings.sttVadModelFileName ? settings.SttVadModelPath : null;
                    break;
            }
            if (dest != null)
            {
                result.Add((entry.Key, dest, entry.Value));
            }
        }
        return result;
    }

    static string UnderPrefix(string relative, string prefix, string destDir)
    {
        if (!relative.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }
        return Path.Combine(destDir, relative.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar));
    }

    static string PlatformFolder()
    {
        switch (RM_LocalAiSettings.CurrentPlatform)
        {
            case RM_LocalAiSettings.PlatformKey.WinX64:
                return "win-x64";
            case RM_LocalAiSettings.PlatformKey.MacArm64:
                return "mac-arm64";
            case RM_LocalAiSettings.PlatformKey.MacX64:
                return "mac-x64";
            default:
                return null;
        }
    }

    static Dictionary<string, long> LoadManifest()
    {
        lock (_lock)
        {
            if (_manifest != null)
            {
                return _manifest;
            }
            var manifest = new Dictionary<string, long>(StringComparer.Ordinal);
            var path = Path.Combine(RM_LocalAiSettings.StreamingAssetsLocalAIDir, ManifestFileName);
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                if (lines.Length > 0 && lines[0] == ManifestHeader)
                {
                    foreach (var line in lines.Skip(1))
                    {
                        var parts = line.Split('\t');
                        if (parts.Length == 3 && parts[0] == "file" && long.TryParse(parts[2], out var size))
                        {
                            manifest[parts[1]] = size;
                        }
                    }
                }
            }
            _manifest = manifest;
            return _manifest;
        }
    }

    /// <summary>シードのファイルを配置先へコピーする。シード側のサイズがマニフェストと違えば失敗。</summary>
    static void CopyFiles(string seedDir, List<(string relative, string dest, long size)> files, CancellationToken ct)
    {
        var total = Math.Max(1L, files.Sum(f => f.size));
        var copied = 0L;
        foreach (var (relative, dest, size) in files)
        {
            ct.ThrowIfCancellationRequested();
            var source = Path.Combine(seedDir, relative.Replace('/', Path.DirectorySeparatorChar));
            var actual = new FileInfo(source).Length;
            if (actual != size)
            {
                throw new IOException(RM_Loc.T("サイズ不一致: expected={0} actual={1}", size, actual) + " : " + relative);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(source, dest, overwrite: true);
            copied += size;
            RM_LocalAiModelDownloader.ReportSeedCopyProgress((float)((double)copied / total));
        }
    }
}
