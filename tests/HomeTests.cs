/*
 * End-to-end tests of the home screen, built by HomeScene and driven only through UiCommands
 * clicks and typing. Each test gets a fresh data folder and a reset shared backend, and it
 * captures Console output so that scene changes can be read back as "[Scene]" lines. Engine
 * objects are touched only on the main thread, through EngineLoop. Asynchronous results are
 * awaited by polling with Until. Dispose puts the console and locale back and destroys every root
 * object, so the next test, or a simulated restart within one test, begins from an empty scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The home screen as the player builds it (HomeScene), driven by clicks and typing through its buttons.</summary>
public class HomeTests : IDisposable
{
    /// <summary>
    /// Button paths of the two mode cards; Click takes them as names.
    /// </summary>
    const string ModelCard = "ModelSetupCard/Card/PrimaryButton";
    const string StreamingCard = "StreamingCard/Card/PrimaryButton";
    readonly BackendServer _server = BackendServer.Shared;
    readonly string _data;
    readonly TextReader _stdin = Console.In;
    readonly TextWriter _stdout = Console.Out;
    /// <summary>
    /// Receives all console output while a test runs; Scene parses the scene-change lines out of
    /// it.
    /// </summary>
    readonly StringWriter _printed = new StringWriter();

    /// <summary>
    /// Order matters here. The data path is fresh and stdout is captured before the app restarts
    /// and the "Share" scene loads, so every later print is recorded.
    /// </summary>
    public HomeTests()
    {
        _data = TestEnv.FreshDataPath();
        Console.SetOut(_printed);
        _server.Reset();
        _server.UseForApp();
        BackendServer.RestartApp();
        EngineLoop.Invoke(() => SceneManager.LoadScene("Share"));
    }

    /// <summary>
    /// Besides xUnit's call at the end, StartUp_PreparesUserData… calls this mid-test and then
    /// StartHome again to imitate a second app start.
    /// </summary>
    public void Dispose()
    {
        // Console.In is restored because the export tests feed the folder dialog through it.
        Console.SetIn(_stdin);
        Console.SetOut(_stdout);
        EngineLoop.Invoke(() =>
        {
            // Japanese is restored because Language_ChangeRelabelsTheHomeTexts switches to English
            // and the other tests assert Japanese texts.
            RM_Locale.Set(RM_Language.Japanese);
            // Inactive objects are included, so hidden popups and panels are removed too and the
            // next HomeScene.Build starts from nothing.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.parent == null) UnityEngine.Object.DestroyImmediate(t.gameObject);
        });
    }

    // A new start of the app: the seeder's once-per-process memory is gone, the scene is built, Start seeds the trial character.
    void StartHome()
    {
        var seeder = typeof(RM_PresetCharacterSeeder);
        // The private statics are reset by reflection so the seeder acts as on a fresh process
        // rather than skipping as already run.
        seeder.GetField("_seededThisSession", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        seeder.GetField("_cachedPersistentDataPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        EngineLoop.Invoke(HomeScene.Build);
        // The scene counts as started once the bundled trial character exists; ten more frames
        // pass before the test acts.
        Until(() => RM_MeshySave.GetCreatedCharacters().Any(c => c.isBundledPreset), "the trial character is registered");
        EngineLoop.WaitFrames(10);
    }

    /// <summary>
    /// Evaluates the condition on the main thread every two frames for up to 20 s. On timeout it
    /// fails with the current screen description, which shows what was on screen instead.
    /// </summary>
    static void Until(Func<bool> condition, string what)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        while (!EngineLoop.Invoke(condition))
        {
            Assert.True(DateTime.UtcNow < end, $"timed out waiting until {what}; the screen:\n{UiCommands.Describe()}");
            EngineLoop.WaitFrames(2);
        }
    }

    /// <summary>
    /// UiCommands report success with a "clicked" or "typed" prefix; any other reply fails the
    /// assertion and appears in its message.
    /// </summary>
    static void Click(string name) => Assert.StartsWith("clicked", UiCommands.Click(name));

    static void Type(string name, string text) => Assert.StartsWith("typed", UiCommands.Type(name, text));

    /// <summary>
    /// Picks the last active match in instance-ID order when several objects share a name, and
    /// returns null when none is active.
    /// </summary>
    static T Active<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).LastOrDefault(c => c.name == name && c.gameObject.activeInHierarchy);

    /// <summary>
    /// Runs inline when already on the main thread, as inside an Until condition, and otherwise
    /// marshals through EngineLoop.Invoke. This lets every helper be used from both places.
    /// </summary>
    static T OnMain<T>(Func<T> f) => EngineLoop.IsMainThread ? f() : EngineLoop.Invoke(f);

    /// <summary>
    /// Returns null when no active text has that name, which is how tests assert that a row is
    /// absent.
    /// </summary>
    static string TextOf(string name) => OnMain(() => Active<TMP_Text>(name)?.text);

    /// <summary>
    /// Looks up a full hierarchy path, so it also finds labels that share a name with others.
    /// </summary>
    static string LabelAt(string path) => OnMain(() => GameObject.Find(path).GetComponent<TMP_Text>().text);

    static bool IsShown(string name) => OnMain(() => Active<Transform>(name) != null);

    static string Status => TextOf("StatusText");

    // The scene last changed to, as the scene change prints it ("[Scene] NAME"). Console.Out is a writer that locks
    // itself while writing, so holding its lock reads between writes.
    string Scene
    {
        get
        {
            lock (Console.Out)
            {
                // Uses the last matching line, so the most recent scene change wins; Last throws
                // if no scene line has been printed yet.
                return _printed.ToString().Split('\n').Last(l => l.StartsWith("[Scene] ", StringComparison.Ordinal))["[Scene] ".Length..].Trim();
            }
        }
    }

    // Every text on the screen now (labels, titles, list rows, popups).
    static string[] ShownTexts() => OnMain(() => UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrEmpty(t.text)).Select(t => t.text).ToArray());

    // The signed-in user's one cloud character as the backend holds it (hidden or not).
    JsonNode CloudCharacter() =>
        _server.Get("/app/aitubers?includeHidden=true", OnMain(() => RM_CloudStreamingSettings.Load().BuildApiConfig().bearerToken))["aitubers"][0];

    // The 1-based row of the list whose title is the given text.
    static int Row(string title)
    {
        int row = 0;
        // FirstOrDefault yields 0 when none of Title1–Title20 matches, so the loop keeps polling
        // until the title appears in one of those rows.
        Until(() => (row = Enumerable.Range(1, 20).FirstOrDefault(i => Active<TMP_Text>("Title" + i)?.text == title)) > 0, $"the list shows '{title}'");
        return row;
    }

    static void OpenSavedList()
    {
        Click(ModelCard);
        Click("保存済み選択");
    }

    /// <summary>
    /// Runs on the main thread because Texture2D and EncodeToPNG need the engine. When the name is
    /// already an absolute path, as from AddLocalCharacter, Path.Combine returns it unchanged.
    /// </summary>
    string WritePng(string name, int width, int height) => EngineLoop.Invoke(() =>
    {
        string path = Path.Combine(_data, name);
        File.WriteAllBytes(path, new Texture2D(width, height).EncodeToPNG());
        return path;
    });

    /// <summary>
    /// Registers a local character with a unique folder under "meshy". Its model file is plain
    /// text, not a humanoid model, and its 16×12 thumbnail lets tests recognise when the thumbnail
    /// has loaded.
    /// </summary>
    RM_MeshySave.CreatedCharacter AddLocalCharacter(string label)
    {
        string dir = Directory.CreateDirectory(Path.Combine(_data, "meshy", Guid.NewGuid().ToString("N"))).FullName;
        string model = Path.Combine(dir, "model.glb");
        File.WriteAllBytes(model, Encoding.ASCII.GetBytes("not a humanoid model"));
        string thumbnail = WritePng(Path.Combine(dir, "thumbnail.png"), 16, 12);
        // SavedList_ShowsLocalCharacters… expects this entry to appear at row 1.
        var character = new RM_MeshySave.CreatedCharacter { label = label, gen = model, thumbnailPath = thumbnail, createdAtIso = "2026-09-01T10:00:00Z" };
        RM_MeshySave.UpsertCreatedCharacter(character);
        return character;
    }

    [Fact]
    public void StartUp_PreparesUserData_ClosesFailedEntries_AndSeedsTheTrialCharacterOnce()
    {
        // An entry with only a label stands in for an earlier failed creation. After start-up only
        // the preset remains, so this entry must be gone.
        RM_MeshySave.UpsertCreatedCharacter(new RM_MeshySave.CreatedCharacter { label = "途中で失敗" });
        StartHome();

        Assert.True(Directory.Exists(Path.Combine(_data, "UserData", "CreatedAituber")));
        var preset = Assert.Single(RM_MeshySave.GetCreatedCharacters());
        Assert.True(preset.isBundledPreset);
        Assert.StartsWith(_data, preset.rigged);
        Assert.True(File.Exists(preset.rigged) && File.Exists(preset.gen) && File.Exists(preset.thumbnailPath));
        Assert.True(RM_MeshySave.HasStreamingGeneratedVideo(RM_MeshySave.BuildCreatedCharacterKey(preset), "green_screen", "preset_video_idle"));
        Assert.StartsWith("モデル生成/設定 モードです。", Status);

        // A second start must not seed again: exactly one character still exists afterwards.
        Dispose();
        StartHome();
        Assert.Single(RM_MeshySave.GetCreatedCharacters());
        OpenSavedList();
        int row = Row("お試しキャラ");
        Assert.Equal("お試し", TextOf("Badge" + row));
    }

    [Fact]
    public void ModeCards_SetTheModeAndOpenTheirWindows()
    {
        StartHome();
        Click(StreamingCard);
        Assert.StartsWith("配信 モードです。", Status);
        Row("お試しキャラ");
        Assert.Equal("配信するキャラを選択", TextOf("ModalTitle"));

        Click(ModelCard);
        Assert.StartsWith("モデル生成/設定 モードです。", Status);
        Assert.True(IsShown("新規作成") && IsShown("生成途中から再開") && IsShown("保存済み選択"));
    }

    [Fact]
    public void New_ClearsTheLeftoversAndChangesToTheCreateScene()
    {
        StartHome();
        RM_MeshySave.SaveOneClickCheckpoint(new RM_MeshySave.OneClickCheckpoint { generationTaskId = "old" });
        RM_MeshySave.SetPendingCreatedCharacter(RM_MeshySave.GetCreatedCharacters()[0]);

        Click(ModelCard);
        Click("新規作成");

        // Choosing New must clear both the saved one-click checkpoint and the pending character
        // file.
        Assert.Equal("VTuberModelCreate", Scene);
        Assert.Null(RM_MeshySave.GetOneClickCheckpoint());
        Assert.False(File.Exists(Path.Combine(_data, "UserData", "CreatedAituber", "pending_character.json")));
        Assert.Equal("モデル編集画面を読み込んでいます…", TextOf("OverlayMessage"));
    }

    [Fact]
    public void SavedList_ShowsLocalCharactersWithThumbnails_AndOpensOne()
    {
        StartHome();
        AddLocalCharacter("ミナ");
        OpenSavedList();

        int row = Row("ミナ");
        Assert.Equal(1, row); // newest first
        // Width 16 matches the PNG written by AddLocalCharacter, so this passes only once the real
        // thumbnail is in the row.
        Until(() => Active<Transform>("Row1").Find("Thumbnail").GetComponent<Image>().sprite?.texture.width == 16, "the thumbnail is loaded");
        Click("Open1");

        Until(() => Scene == "VTuberModelCreate", "the create scene is opened");
        // The character chosen for the create scene is handed over through pending_character.json.
        var pending = JsonUtility.FromJson<RM_MeshySave.CreatedCharacter>(File.ReadAllText(Path.Combine(_data, "UserData", "CreatedAituber", "pending_character.json")));
        Assert.Equal("ミナ", pending.label);
    }

    [Fact]
    public void SavedList_CloudCharacterSignedOut_AsksToSignIn()
    {
        StartHome();
        // The character has a cloud id and a backend URL for its model. Signed out, opening it
        // must show the sign-in hint and stay in the Share scene.
        RM_MeshySave.UpsertCreatedCharacter(new RM_MeshySave.CreatedCharacter { label = "クラウドだけ", aituberId = "aituber_x", rigged = _server.BaseUrl + "/public/files/aituber_x/model.fbx" });
        OpenSavedList();

        Click("Open" + Row("クラウドだけ"));
        Until(() => Status == "クラウドのキャラを開くにはログインが必要です。", "the sign-in hint is shown");
        Assert.Equal("このキャラの実体はクラウドにあります。ログインしてから、もう一度選んでください。", TextOf("ModalStatus"));
        Assert.Equal("Share", Scene);
    }

    [Fact]
    public void StreamingList_StartsAStreamWithTheChosenCharacter()
    {
        StartHome();
        Click(StreamingCard);
        int row = Row("お試しキャラ");
        // The bundled trial character offers neither delete nor export in the streaming list.
        Assert.False(IsShown("Delete" + row));
        Assert.False(IsShown("Export" + row));
        Click("Open" + row);

        Until(() => Scene == "VTuberStreamingRuntime", "the streaming scene is opened");
        Assert.Equal("配信画面を読み込んでいます…", TextOf("OverlayMessage"));
        Assert.True(File.Exists(Path.Combine(_data, "UserData", "CreatedAituber", "pending_character.json")));
    }

    [Fact]
    public void Rename_RefusesAnEmptyName_AndSavesANewOne_AlsoOnTheBackend()
    {
        BackendServer.SignIn();
        _server.Post("/__test/characters", new { aituberId = "aituber_cloud_1", label = "クラウドちゃん" });
        StartHome();
        OpenSavedList();
        Click("Rename" + Row("お試しキャラ"));
        Assert.Equal("お試しキャラ", EngineLoop.Invoke(() => Active<TMP_InputField>("RenameInput").text));

        // A name of only spaces is refused and the popup stays open; the next name, " エリィ ", is
        // saved trimmed.
        Type("RenameInput", "  ");
        Click("SaveButton");
        Assert.Equal("名前を入力してください。", Status);
        Assert.True(IsShown("RenameCharacterPopup"));

        Type("RenameInput", " エリィ ");
        Click("SaveButton");
        Assert.False(IsShown("RenameCharacterPopup"));
        Assert.Equal("エリィ", RM_MeshySave.GetCreatedCharacters().Single().label);
        Row("エリィ");

        // Renaming a cloud character must also reach the backend, which the test polls until it
        // shows the new label.
        Click("Rename" + Row("クラウドちゃん"));
        Type("RenameInput", "ミナ");
        Click("SaveButton");
        Until(() => (string)CloudCharacter()["label"] == "ミナ", "the backend has the new name");
    }

    [Fact]
    public void CopyId_PutsTheModelIdOnTheClipboard()
    {
        StartHome();
        OpenSavedList();
        Click("CopyId" + Row("お試しキャラ"));
        Assert.Equal(RM_PresetCharacterSeeder.PresetStorageKey, GUIUtility.systemCopyBuffer);
        Assert.Equal("モデルIDをコピーしました: " + RM_PresetCharacterSeeder.PresetStorageKey, Status);
    }

    [Fact]
    public void Export_WritesTheFilesAndAVrm1WithTheAuthorAndTerms()
    {
        StartHome();
        string folder = Directory.CreateDirectory(Path.Combine(_data, "export")).FullName;
        OpenSavedList();
        Click("Export" + Row("お試しキャラ"));
        Assert.Equal("VRM 1.0の公開用作者名", TextOf("Title"));
        Type("RenameInput", "作者テスト");
        // The folder dialog reads the chosen folder from stdin here, one line per dialog.
        Console.SetIn(new StringReader(folder + "\n"));
        Click("出力する");

        string dir = Path.Combine(folder, "お試しキャラ");
        Until(() => Status == "「お試しキャラ」を書き出しました。", "the export ends");
        Assert.Equal(new[] { "generated_glb.glb", "idle_fbx.fbx", "model.vrm", "rigged_fbx.fbx", "source.png", "thumbnail.png" },
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        byte[] vrm = File.ReadAllBytes(Path.Combine(dir, "model.vrm"));
        // The VRM is a binary glTF. Bytes 8–11 hold the total length, bytes 12–15 the JSON chunk
        // length, and the JSON starts at byte 20, after the 12-byte file header and 8-byte chunk
        // header.
        Assert.Equal(vrm.Length, BitConverter.ToInt32(vrm, 8));
        var gltf = JObject.Parse(Encoding.UTF8.GetString(vrm, 20, BitConverter.ToInt32(vrm, 12)));
        var vrmc = gltf["extensions"]["VRMC_vrm"];
        Assert.Equal("1.0", (string)vrmc["specVersion"]);
        Assert.Equal("作者テスト", (string)vrmc["meta"]["authors"][0]);
        Assert.Equal("corporation", (string)vrmc["meta"]["commercialUsage"]);
        Assert.Equal("unnecessary", (string)vrmc["meta"]["creditNotation"]);
        Assert.True((bool)vrmc["meta"]["allowRedistribution"]);
        Assert.Equal("allowModificationRedistribution", (string)vrmc["meta"]["modification"]);
        Assert.Equal(1, (int)vrmc["humanoid"]["humanBones"]["hips"]["node"]);
        Assert.Contains("VRMC_vrm", gltf["extensionsUsed"].Values<string>());
        Assert.Equal("書き出しました", TextOf("Title"));
    }

    [Fact]
    public void Export_WithoutAHumanoidModel_WritesNoVrm_AndACancelledDialogWritesNothing()
    {
        StartHome();
        AddLocalCharacter("ミナ");
        string folder = Directory.CreateDirectory(Path.Combine(_data, "export")).FullName;
        OpenSavedList();

        // An empty line answers the dialog as cancelled, so nothing may be written.
        Console.SetIn(new StringReader("\n"));
        Click("Export" + Row("ミナ"));
        Assert.Empty(Directory.GetFileSystemEntries(folder));

        Console.SetIn(new StringReader(folder + "\n"));
        Click("Export" + Row("ミナ"));
        Until(() => Status == "「ミナ」を書き出しました。", "the export ends");
        // The non-humanoid model gives no model.vrm; only its own files are copied.
        Assert.Equal(new[] { "model.glb", "thumbnail.png" }, Directory.GetFiles(Path.Combine(folder, "ミナ")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void Delete_AsksTwice_HidesACloudCharacterOnTheBackend_AndTheTrialCharacterHasNoDelete()
    {
        BackendServer.SignIn();
        _server.Post("/__test/characters", new { aituberId = "aituber_cloud_1", label = "クラウドちゃん" });
        StartHome();
        AddLocalCharacter("ミナ");
        OpenSavedList();
        Assert.False(IsShown("Delete" + Row("お試しキャラ")));

        // Deleting needs two confirmations. The cloud character is then hidden on the backend, not
        // removed, and CloudCharacter still finds it because it includes hidden entries.
        Click("Delete" + Row("クラウドちゃん"));
        Click("削除する");
        Click("完全に削除する");
        Until(() => Status == "「クラウドちゃん」を削除しました。", "the cloud delete ends");
        Assert.True((bool)CloudCharacter()["hidden"]);

        Click("Delete" + Row("ミナ"));
        Assert.Equal("「ミナ」を削除しますか？", TextOf("Title"));
        Click("削除する");
        Assert.Equal("本当に削除しますか？", TextOf("Title"));
        // After only the first confirmation, the local character still exists.
        Assert.Single(RM_MeshySave.GetCreatedCharacters(), c => c.label == "ミナ");
        Click("完全に削除する");

        Until(() => Status == "「ミナ」を削除しました。", "the delete ends");
        Assert.DoesNotContain(RM_MeshySave.GetCreatedCharacters(), c => c.label == "ミナ");
        Until(() => Active<TMP_Text>("Title1")?.text == "お試しキャラ" && Active<TMP_Text>("Title2") == null, "the list is shown again without it");
    }

    [Fact]
    public void AccountButton_SignsInAndOut_AndShowsThePoints()
    {
        StartHome();
        Assert.Equal("ログイン", LabelAt("HomeCanvas/Header/AccountButton/Label"));
        Assert.Equal("ログインが必要", TextOf("PointBalanceText"));

        Click("AccountButton");
        // With the test backend, clicking signs in directly; the fresh account starts with 0
        // points.
        Until(() => RM_PointWallet.HasBalance, "signed in with a balance");
        Until(() => TextOf("PointBalanceText") == "ポイント: 0 pt", "the balance is shown");
        Assert.Equal("ログインしました。", Status);
        Assert.Equal("ログアウト", LabelAt("HomeCanvas/Header/AccountButton/Label"));

        Click("AccountButton");
        Assert.False(RM_CognitoAuthSession.IsSignedIn);
        Assert.Equal("ログアウトしました。", Status);
        Assert.Equal("ログインが必要", TextOf("PointBalanceText"));
    }

    [Fact]
    public void PointBalance_IsShownForTheRestoredSession()
    {
        _server.SetBalance(1234);
        BackendServer.SignIn();
        StartHome();
        // The balance of 1234 appears with a thousands separator.
        Until(() => TextOf("PointBalanceText") == "ポイント: 1,234 pt", "the balance is shown");
    }

    [Fact]
    public void Shop_IsRefusedSignedOut_AndBuyingStaysUnpaid()
    {
        StartHome();
        Click("ShopButton");
        // Signed out, the shop shows a sign-in dialog instead of its panel.
        Assert.Equal("ログインが必要です", TextOf("Title"));
        Assert.False(IsShown("ShopPanel"));
        Click("閉じる");

        BackendServer.SignIn();
        Until(() => RM_CognitoAuthSession.IsSignedIn, "signed in");
        Click("ShopButton");
        Click("Buy500");
        // Signed in, buying fails without Steam.
        Assert.StartsWith("Steam が起動していないため購入できません。", TextOf("ShopStatus"));
        var config = BackendServer.AppApiConfig();
        // A fresh wallet refresh confirms that no points were credited.
        EngineLoop.Run(() => RM_PointWallet.RefreshAsync(config, default));
        Assert.Equal(0, RM_PointWallet.Balance);
    }

    [Fact]
    public void Resume_ListsTheServersUnfinishedJobs_AndResumesOne()
    {
        BackendServer.SignIn();
        // Only the unfinished job is listed; the succeeded one must not take a second row.
        string jobId = _server.AddGenerationJob("作りかけ", "AwaitingReview", "確認待ち");
        _server.AddGenerationJob("できた", "Succeeded");
        StartHome();
        Click(ModelCard);
        Click("生成途中から再開");

        int row = Row("作りかけ");
        Assert.Equal("再開可能", TextOf("Badge" + row));
        Assert.Null(TextOf("Title2"));
        Click("Open" + row);

        Assert.Equal("VTuberModelCreate", Scene);
        var checkpoint = RM_MeshySave.GetOneClickCheckpoint();
        Assert.Equal(jobId, checkpoint.generationTaskId);
        // Resuming writes a checkpoint that points at the server job, at its queued cloud stage.
        Assert.Equal("CLOUD_GENERATION_QUEUED", checkpoint.stage);
    }

    [Fact]
    public void Resume_SignedOut_AsksToSignInAndListsNothing()
    {
        _server.AddGenerationJob("作りかけ", "Running");
        StartHome();
        Click(ModelCard);
        Click("生成途中から再開");

        Assert.Equal("ログインが必要です", TextOf("Title"));
        Assert.Null(TextOf("Title1"));
        Assert.Equal("Share", Scene);
    }

    [Fact]
    public void CloudCharacters_AreMergedIntoTheList_AndFetchedWhenOpened()
    {
        BackendServer.SignIn();
        string png = Convert.ToBase64String(File.ReadAllBytes(WritePng("cloud.png", 20, 10)));
        _server.Post("/__test/characters", new
        {
            aituberId = "aituber_cloud_1",
            label = "クラウドちゃん",
            createdAtIso = "2026-10-01T00:00:00Z",
            files = new[]
            {
                new { name = "rigged.fbx", role = "model", contentBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("fbx")) },
                new { name = "thumb.png", role = "thumbnail", contentBase64 = png },
            },
        });
        StartHome();
        OpenSavedList();

        int row = Row("クラウドちゃん");
        Assert.Equal("クラウド", TextOf("Badge" + row));
        Row("お試しキャラ");
        // Width 20 matches the cloud PNG, so this waits for the thumbnail downloaded from the
        // backend.
        Until(() => Active<Transform>("Row" + row).Find("Thumbnail").GetComponent<Image>().sprite?.texture.width == 20, "the cloud thumbnail is shown");
        Click("Open" + row);

        Until(() => Scene == "VTuberModelCreate", "the create scene is opened");
        var saved = RM_MeshySave.GetCreatedCharacters().Single(c => c.aituberId == "aituber_cloud_1");
        // Opening downloads the cloud model into the local data folder and records the local path
        // on the saved character.
        Assert.Equal("fbx", File.ReadAllText(saved.rigged));
        Assert.StartsWith(_data, saved.rigged);
    }

    [Fact]
    public void Options_ShowTheVersionAndDataFolder()
    {
        StartHome();
        Click("OptionsButton");
        Assert.Contains(_data, TextOf("OptionsInfo"));
        Assert.Contains("バージョン: " + Application.version, TextOf("OptionsInfo"));
    }

    [Fact]
    public void Notices_ShowTheBadgeUntilRead()
    {
        StartHome();
        // The unread badge appears once the notices have been fetched; opening the list marks them
        // read.
        Until(() => IsShown("NoticeBadge"), "the unread badge is shown");
        Click("NoticeButton");
        Assert.Contains("メンテナンスのお知らせ", TextOf("NoticeList"));
        Assert.False(IsShown("NoticeBadge"));
    }

    [Fact]
    public void Language_ChangeRelabelsTheHomeTexts()
    {
        StartHome();
        Click("LanguageButton");
        Click("English");

        Assert.StartsWith("Model creation/setup mode.", Status);
        Assert.Equal("Sign-in required", TextOf("PointBalanceText"));
        Assert.Equal("Sign in", LabelAt("HomeCanvas/Header/AccountButton/Label"));
        Assert.Equal("Use this mode", LabelAt("HomeCanvas/ModeCards/ModelSetupCard/Card/PrimaryButton/Label"));
        Assert.Equal("Streaming", LabelAt("HomeCanvas/ModeCards/StreamingCard/Card/Title"));
        Assert.False(IsShown("LanguagePanel"));

        // Each panel and list in English (signed out, then signed in), read as the player shows it after each click;
        // the saved-list choice is named after its translated title.
        var shown = new List<string>(ShownTexts());
        void Open(params string[] buttons)
        {
            foreach (string button in buttons)
            {
                Click(button);
                UiCommands.Settle();
                shown.AddRange(ShownTexts());
            }
        }
        // These buttons run signed out; the last one, AccountButton, signs in. The saved-list
        // button is looked up by its translated title because its name follows the label.
        Open("LanguageButton", "ShopButton", "OptionsButton", "NoticeButton", ModelCard, OnMain(() => RM_Loc.T("保存済み選択")), StreamingCard, "AccountButton");
        Until(() => RM_PointWallet.HasBalance, "signed in with a balance");
        Open("ShopButton", "Buy500", "OptionsButton", "AccountButton");

        // Left as they come: the server's notices, the characters' names and each language's own name.
        var given = OnMain(() => RM_NoticeService.Notices.SelectMany(n => new[] { n.title, n.body })
            .Concat(RM_MeshySave.GetCreatedCharacters().Select(c => c.label)).Concat(new[] { "日本語", "简体中文" }).ToArray());
        // Each given text is removed first, then the rest is searched for CJK punctuation, kana,
        // ideographs or full-width forms. For example, "Open ミナ" with the given "ミナ" leaves "Open
        // " and does not count.
        string[] japanese = shown.Distinct()
            .Where(text => Regex.IsMatch(given.Aggregate(text, (rest, g) => rest.Replace(g, "")), @"[\u3000-\u30FF\u3400-\u9FFF\uFF00-\uFFEF]"))
            .ToArray();
        Assert.True(japanese.Length == 0, $"{japanese.Length} texts stay Japanese in English:\n" + string.Join("\n", japanese));
    }

    [Fact]
    public void UpdateGate_AnOptionalUpdateIsShownAndStartUpGoesOn_ARequiredOneStopsIt()
    {
        // The first update has an empty minimum version, so it is optional. The gate must finish
        // after the notice, while the second update's minimum makes the gate cancel.
        _server.SetAppUpdate("1.0.10", "", "新機能があります。");
        StartHome();
        Until(() => TextOf("Title") == "アップデートがあります", "the update notice is shown");
        Assert.Equal("新しいバージョン 1.0.10 があります。\n新機能があります。", TextOf("Body"));
        EngineLoop.Run(() => RM_AppUpdateService.RunStartupUpdateGateAsync(default));

        _server.SetAppUpdate("1.0.10", "1.0.1", "");
        Assert.ThrowsAny<OperationCanceledException>(() => EngineLoop.Run(() => RM_AppUpdateService.RunStartupUpdateGateAsync(default)));
        Assert.Equal("アップデートが必要です", TextOf("Title"));
    }

    [Fact]
    public void Contact_OpensTheFormWithTheSource()
    {
        StartHome();
        var output = new StringWriter();
        TextWriter original = Console.Out;
        // Output is swapped to a local writer just for the click and restored in finally, so the
        // shared _printed writer resumes afterwards.
        Console.SetOut(output);
        try
        {
            Click("ContactButton");
        }
        finally
        {
            Console.SetOut(original);
        }
        // The contact form URL carries source=home and a version parameter.
        Assert.Contains($"[OpenURL] {_server.BaseUrl}/contact?source=home&version=", output.ToString());
    }
}
