/*
 * Drives the local AI downloader, its archive extraction, the Mach-O path patcher and the server
 * process manager against a LocalAiMirror and a per-test data folder. xUnit builds a new instance
 * per test, so each test gets a fresh folder, a new mirror and the shared settings pointed at it
 * with no retries and a half-second stall timeout. Private methods are reached through the Private
 * helper, and results are read from the downloader's static State, the mirror's request count and
 * the files on disk.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

// On Linux the code's own platform check gives Unsupported, so DownloadAllAsync stops before any item.
// The download engine the items rest on (RunItem, EnsureFileAsync, DownloadWithRetryAsync, ExtractArchiveAsync)
// is private; the tests below call it by reflection against a mirror on 127.0.0.1.
public class LocalAiTests : IDisposable
{
    readonly LocalAiMirror _mirror = new LocalAiMirror();
    /// <summary>
    /// Shared is one object for all tests; each constructor overwrites the fields relied on, and
    /// the assembly runs tests one at a time.
    /// </summary>
    readonly RM_LocalAiSettings _settings = RM_LocalAiSettings.Shared;

    public LocalAiTests()
    {
        // Sets RM_PERSISTENT_DATA_PATH to a new temp folder before the path cache is warmed.
        TestEnv.FreshDataPath();
        RM_LocalAiSettings.WarmPathCache();
        _settings.downloadMirrorBaseUrl = _mirror.BaseUrl;
        // Zero retries means a single attempt; the retry test raises it to get a second.
        _settings.downloadMaxRetries = 0;
        _settings.downloadStallTimeoutSeconds = 0.5f;
    }

    public void Dispose() => _mirror.Dispose();

    /// <summary>
    /// Picks the private static method whose name, parameter count and first parameter type fit the
    /// arguments, so same-named overloads are told apart; Single throws if none or several fit.
    /// Exceptions from the async body surface when the returned task is awaited.
    /// </summary>
    static Task<bool> Private(string name, params object[] args) =>
        (Task<bool>)typeof(RM_LocalAiModelDownloader).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters()[0].ParameterType.IsInstanceOfType(args[0]))
            .Invoke(null, args);

    // Item 3 of DownloadAllInternalAsync (the STT model) with the given file list and size.
    Task<bool> SttModelItem(long expectedSize, CancellationToken ct = default) =>
        Private("RunItem", 3, 0.29f, RM_Loc.T("STT モデル"), "stt_model", (Func<Task<bool>>)(() => Private("EnsureFileAsync",
            RM_LocalAiSettings.BuildModelUrlCandidates(_settings.sttModelFileName, "http://127.0.0.1:1/unused"),
            _settings.SttModelPath, expectedSize, RM_Loc.T("STT モデル"), _settings, false, ct, RM_LocalAiAssetSeeder.SeedItem.SttModel)), ct, true);

    /// <summary>
    /// Seeding with the length makes the content repeatable; the returned array is what the
    /// downloaded file is compared with.
    /// </summary>
    byte[] Serve(string name, int length)
    {
        var body = new byte[length];
        new System.Random(length).NextBytes(body);
        _mirror.Files[name] = body;
        return body;
    }

    [Fact]
    public void MissingList_OnLinuxNamesTheUnsupportedPlatform()
    {
        // The host platform is expected to be unsupported, so the platform label is the only
        // missing item.
        Assert.Equal(RM_LocalAiSettings.PlatformKey.Unsupported, RM_LocalAiSettings.CurrentPlatform);
        Assert.Equal(new[] { RM_Loc.T("非対応プラットフォーム") }, RM_LocalAiModelDownloader.GetMissingLabels(_settings));
        Assert.False(RM_LocalAiModelDownloader.IsEverythingReady(_settings));
    }

    [Fact]
    public void DownloadAll_OnLinuxStopsAtThePlatformCheck()
    {
        Serve(_settings.sttModelFileName, 10);
        var events = 0;
        Action onChange = () => Interlocked.Increment(ref events);
        RM_LocalAiModelDownloader.OnProgressChanged += onChange;
        var ok = EngineLoop.Run<bool>(() => RM_LocalAiModelDownloader.DownloadAllAsync(null));
        RM_LocalAiModelDownloader.OnProgressChanged -= onChange;

        var state = RM_LocalAiModelDownloader.State;
        Assert.False(ok);
        Assert.True(events > 0);
        Assert.False(state.IsDownloading);
        Assert.Equal(RM_Loc.T("非対応OS環境です"), state.LastError);
        Assert.Equal("unsupported_platform", state.LastErrorCategory);
        // No request reached the mirror and no root folder was made, so the run stopped before any
        // item.
        Assert.Equal(0, _mirror.Requests);
        Assert.False(Directory.Exists(RM_LocalAiSettings.RootDir));
    }

    [Fact]
    public async Task Progress_ItemReportsItsShareAsTheBytesArrive()
    {
        // Large enough to arrive in several chunks, so at least three intermediate progress values
        // can be seen.
        var body = Serve(_settings.sttModelFileName, 1_200_000);
        var seen = new List<RM_LocalAiModelDownloader.ProgressState>();
        // The lock keeps List.Add from racing if notifications come from several threads.
        Action onChange = () => { lock (seen) seen.Add(RM_LocalAiModelDownloader.State); };
        var baseProgress = RM_LocalAiModelDownloader.State.OverallProgress01;
        RM_LocalAiModelDownloader.OnProgressChanged += onChange;
        var ok = await SttModelItem(body.Length);
        RM_LocalAiModelDownloader.OnProgressChanged -= onChange;

        Assert.True(ok);
        Assert.Equal(body, File.ReadAllBytes(_settings.SttModelPath));
        Assert.All(seen, s => Assert.Equal(3, s.CurrentItemIndex));
        Assert.All(seen, s => Assert.Equal(RM_Loc.T("STT モデル"), s.CurrentItemLabel));
        var item = seen.Select(s => s.CurrentItemProgress01).ToList();
        Assert.True(item.Count(p => p > 0f && p < 1f) >= 3);
        // Being equal to its sorted copy means item progress never went backwards.
        Assert.Equal(item.OrderBy(p => p), item);
        // The item's 0.29 share is added to the overall progress held before it started, to four
        // decimal places.
        Assert.Equal(baseProgress + 0.29f, seen.Last().OverallProgress01, 4);
    }

    [Fact]
    public async Task Download_RetriesAfterAFailedRequest()
    {
        _settings.downloadMaxRetries = 1;
        _mirror.Behaviour = LocalAiMirror.Mode.FailFirst;
        var body = Serve(_settings.sttModelFileName, 5000);

        Assert.True(await SttModelItem(body.Length));
        // The FailFirst 500 is followed by a second, successful request.
        Assert.Equal(2, _mirror.Requests);
        Assert.Equal(body, File.ReadAllBytes(_settings.SttModelPath));
        Assert.False(File.Exists(_settings.SttModelPath + ".part"));
    }

    [Fact]
    public async Task Download_StallEndsTheAttemptAsATimeout()
    {
        _mirror.Behaviour = LocalAiMirror.Mode.Hang;
        var body = Serve(_settings.sttModelFileName, 600_000);

        // The mirror sends half the body then stalls; with no retries the 0.5 s stall timeout
        // fails the item.
        Assert.False(await SttModelItem(body.Length));
        var state = RM_LocalAiModelDownloader.State;
        Assert.Equal("timeout", state.LastErrorCategory);
        Assert.Equal(RM_Loc.T("通信タイムアウト（ネット環境を確認）"), state.LastError);
        Assert.False(File.Exists(_settings.SttModelPath + ".part"));
        Assert.False(File.Exists(_settings.SttModelPath));
    }

    [Fact]
    public async Task Download_WrongSizeOrSha256IsRejected()
    {
        _mirror.Behaviour = LocalAiMirror.Mode.WrongSize;
        var body = Serve(_settings.sttModelFileName, 5000);

        // 5001 bytes arrive where 5000 are expected.
        Assert.False(await SttModelItem(body.Length));
        Assert.Equal("size_mismatch", RM_LocalAiModelDownloader.State.LastErrorCategory);
        Assert.False(File.Exists(_settings.SttModelPath));
        Assert.False(File.Exists(_settings.SttModelPath + ".part"));

        // Homebrew bottles are checked against their sha256 digest as well.
        _mirror.Behaviour = LocalAiMirror.Mode.Serve;
        var url = _mirror.BaseUrl + _settings.sttModelFileName;
        // Calls the download directly with the right size and an expected sha256 digest; it
        // returns false and writes no file.
        Assert.False(await Private("DownloadWithRetryAsync", url, null, _settings.SttModelPath, (long)body.Length, new string('0', 64), _settings, CancellationToken.None));
        Assert.False(File.Exists(_settings.SttModelPath));
    }

    [Fact]
    public async Task Download_ExistingFileIsKeptOnlyAtTheExpectedSize()
    {
        var body = Serve(_settings.sttModelFileName, 5000);
        Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);
        // A zero-filled file of the expected size counts as present: no request is made, so its
        // contents are not compared.
        File.WriteAllBytes(_settings.SttModelPath, new byte[body.Length]);
        Assert.True(await SttModelItem(body.Length));
        Assert.Equal(0, _mirror.Requests);

        // A file of the wrong size is fetched again, with exactly one request.
        File.WriteAllBytes(_settings.SttModelPath, new byte[10]);
        Assert.True(await SttModelItem(body.Length));
        Assert.Equal(1, _mirror.Requests);
        Assert.Equal(body, File.ReadAllBytes(_settings.SttModelPath));
    }

    [Fact]
    public async Task Download_CancelWhileHangingDeletesThePart()
    {
        // A long stall timeout so that cancellation, not a timeout, ends the hanging attempt.
        _settings.downloadStallTimeoutSeconds = 30f;
        _mirror.Behaviour = LocalAiMirror.Mode.Hang;
        var body = Serve(_settings.sttModelFileName, 600_000);
        using var cts = new CancellationTokenSource();
        var part = _settings.SttModelPath + ".part";

        var run = SttModelItem(body.Length, cts.Token);
        while (!File.Exists(part) || new FileInfo(part).Length == 0) await Task.Delay(20);
        cts.Cancel();

        // Cancellation is thrown out of the item rather than returned as false, and the .part is
        // still deleted.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.False(File.Exists(part));
    }

    [Fact]
    public async Task Extract_ZipAndTarGzUnpackTheTree()
    {
        var dir = Path.Combine(RM_LocalAiSettings.RootDir, "t");
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "llm_bin.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(archive.CreateEntry("build/bin/llama-server").Open())) w.Write("server");
            archive.CreateEntry("build/empty/");
        }
        var tgz = Path.Combine(dir, "whisper.tar.gz");
        using (var gz = new GZipStream(File.Create(tgz), CompressionLevel.Fastest))
        using (var tar = new TarWriter(gz))
        {
            // 0b111_101_101 is rwxr-xr-x; the owner execute bit is checked after extraction.
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "whisper-cpp/1.9.1/bin/whisper-server")
                { DataStream = new MemoryStream(new byte[] { 1, 2, 3 }), Mode = (UnixFileMode)0b111_101_101 });
        }

        // The third argument is false for the zip and true for the tar.gz.
        Assert.True(await Private("ExtractArchiveAsync", zip, Path.Combine(dir, "z"), false));
        Assert.Equal("server", File.ReadAllText(Path.Combine(dir, "z", "build", "bin", "llama-server")));
        Assert.True(await Private("ExtractArchiveAsync", tgz, Path.Combine(dir, "x"), true));
        var server = Path.Combine(dir, "x", "whisper-cpp", "1.9.1", "bin", "whisper-server");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(server));
        if (!OperatingSystem.IsWindows()) Assert.True(File.GetUnixFileMode(server).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task Extract_ZipEntryOutsideTheFolderAndBrokenTarGzFail()
    {
        var dir = Path.Combine(RM_LocalAiSettings.RootDir, "t");
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "evil.zip");
        // The entry name climbs one level above the extraction folder, into dir.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("../evil.txt");
        // Three bytes that are not a valid gzip stream.
        File.WriteAllBytes(Path.Combine(dir, "broken.tar.gz"), new byte[] { 1, 2, 3 });

        // Run through RunItem so the error category it records can be checked.
        var ok = await Private("RunItem", 0, 0.02f, RM_Loc.T("LLM バイナリ"), "llm_bin",
            (Func<Task<bool>>)(() => Private("ExtractArchiveAsync", zip, Path.Combine(dir, "z"), false)), CancellationToken.None, true);
        Assert.False(ok);
        Assert.Equal("archive_extract", RM_LocalAiModelDownloader.State.LastErrorCategory);
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        Assert.False(await Private("ExtractArchiveAsync", Path.Combine(dir, "broken.tar.gz"), Path.Combine(dir, "x"), true));
    }

    [Fact]
    public void MachOPatcher_RewritesHomebrewLibraryPathsToTheLoaderPath()
    {
        var path = Path.Combine(RM_LocalAiSettings.SttBinaryDir, "bin", "whisper-server");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // After magic, CPU type and file type, the header declares two commands totalling 80 + 48
        // bytes, matching the two Command calls.
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // A 64-bit Mach-O header (arm64 executable) with two load commands: LC_LOAD_DYLIB and LC_RPATH.
            foreach (var field in new uint[] { 0xfeedfacf, 0x0100000c, 0, 2, 2, 80 + 48, 0, 0 })
                w.Write(field);
            // Writes cmd, cmdsize and the name offset, zeros up to the offset, the ASCII name,
            // then zeros to cmdsize, which also end the name with NUL.
            void Command(uint cmd, int size, int nameOffset, string name)
            {
                w.Write(cmd);
                w.Write(size);
                w.Write(nameOffset);
                w.Write(new byte[nameOffset - 12]);
                w.Write(Encoding.ASCII.GetBytes(name));
                w.Write(new byte[size - nameOffset - name.Length]);
            }
            // The 48-character name at offset 24 ends at byte 72 of 80, leaving 8 zeros.
            Command(0xc, 80, 24, "@@HOMEBREW_PREFIX@@/opt/ggml/lib/libggml.0.dylib");
            // 35 characters at offset 12 end at byte 47, leaving one zero of the 48.
            Command(0x8000001c, 48, 12, "@@HOMEBREW_CELLAR@@/whisper-cpp/lib");
        }

        Assert.Equal(2, RM_LocalAiMachOPatcher.RewriteHomebrewPrefixes(path, true));
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        // The trailing NUL shows each rewritten path is terminated inside its command.
        Assert.Contains("@loader_path/../lib/libggml.0.dylib\0", text);
        Assert.Contains("@loader_path/../lib\0", text);
        Assert.DoesNotContain("HOMEBREW", text);
    }

    [Fact]
    public async Task ProcessManager_StartsTheServerOnAFreePortAndShutdownStopsIt()
    {
        // A script stands in for llama-server: it listens on the --port it is given (-m MODEL --host 127.0.0.1 --port N).
        Directory.CreateDirectory(RM_LocalAiSettings.LlmBinaryDir);
        // $6 is the value after --port in the argument order above, passed to perl as $ARGV[0];
        // sleep keeps the listening socket open.
        File.WriteAllText(RM_LocalAiSettings.LlmServerExePath,
            "#!/bin/sh\nexec perl -MIO::Socket::INET -e '$s = IO::Socket::INET->new(LocalAddr => \"127.0.0.1\", LocalPort => $ARGV[0], Listen => 1) or die; sleep' \"$6\"\n");
        RM_LocalAiMachOPatcher.EnsureExecutableBit(RM_LocalAiSettings.LlmServerExePath);
        Directory.CreateDirectory(RM_LocalAiSettings.ModelsDir);
        File.WriteAllBytes(_settings.LlmModelPath, new byte[1]);

        var port = await RM_LocalAiProcessManager.EnsureServerAsync(RM_LocalAiProcessManager.ServerKind.Llm);
        // After shutdown nothing may listen on the returned port, so the connect must be refused.
        RM_LocalAiProcessManager.ShutdownServer(RM_LocalAiProcessManager.ServerKind.Llm);
        using var client = new System.Net.Sockets.TcpClient();
        await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(() => client.ConnectAsync("127.0.0.1", port));
    }
}
