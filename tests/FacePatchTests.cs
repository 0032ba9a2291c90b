/*
 * Drives RM_FacePatchController on a head built by FaceTestHead through initialization, neutral
 * capture, importing generated expression images, showing cached expressions, lip-sync variants,
 * deletion, streaming-disabled keys, palette order, patch nudging, cache clearing and capture
 * quarantine. Open gives each test a fresh data folder, the built head and an initialized
 * controller whose status lines go to Scene.Status, and by default captures the neutral face.
 * Results are checked by reading PNGs back from the controller's storage folder, locating eyes and
 * mouth by colour with Centroid, and sampling the face material's texture. Disposing the Scene
 * destroys its objects and waits a frame, so the next test renders an empty scene.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>Face expression patches (RM_FacePatchController) on the code-built head of the player's --face-patch mode.</summary>
public class FacePatchTests
{
    /// <summary>
    /// Holds one test's head, its controller and the status lines that controller reported. Dir is
    /// read from the controller, so it is valid only once Face is set.
    /// </summary>
    sealed class Scene : IDisposable
    {
        public GameObject Model;
        public RM_FacePatchController Face;
        public readonly System.Collections.Generic.List<string> Status = new System.Collections.Generic.List<string>();
        public string Dir => Face.StorageDirectory;
        public string PathOf(string file) => Path.Combine(Dir, file);

        /// <summary>
        /// Each controller gets its own GameObject but reports into the same Status list, so tests
        /// that replace Face keep a single log.
        /// </summary>
        public RM_FacePatchController NewController()
        {
            var face = new GameObject("FacePatch").AddComponent<RM_FacePatchController>();
            face.SetStatusSink(Status.Add);
            return face;
        }

        /// <summary>
        /// Destroy runs on the engine loop. The null checks use Unity's overloaded ==, so an object
        /// a test already destroyed counts as null.
        /// </summary>
        public void Dispose()
        {
            EngineLoop.Invoke(() =>
            {
                if (Face != null) UnityEngine.Object.Destroy(Face.gameObject);
                if (Model != null) UnityEngine.Object.Destroy(Model);
            });
            // Destroy takes effect at the end of the frame; the next test's camera must not see this head.
            EngineLoop.WaitFrames(1);
        }
    }

    // A fresh data folder, the head, and an initialized controller; capture takes the neutral face too.
    static Scene Open(bool capture = true)
    {
        // The data folder is replaced before anything is built, so the controller's storage folder
        // starts empty.
        TestEnv.FreshDataPath();
        var scene = new Scene();
        // Build, Initialize and the optional capture run in order inside one engine-loop task;
        // with capture false, no neutral.png exists yet.
        EngineLoop.Run(async () =>
        {
            scene.Model = FaceTestHead.Build();
            scene.Face = scene.NewController();
            Assert.True(scene.Face.Initialize(scene.Model, null, null));
            if (capture) Assert.True(await scene.Face.CaptureNeutralAndApplyAsync(false, false, CancellationToken.None));
        });
        return scene;
    }

    static T OnMain<T>(Func<UniTask<T>> work) => EngineLoop.Run(work);

    /// <summary>
    /// The 2×2 size is replaced by LoadImage. GetPixels32 returns rows from the bottom up, which is
    /// why the y values in these tests count upward.
    /// </summary>
    static Color32[] ReadPng(string path, out int width)
    {
        var texture = new Texture2D(2, 2);
        Assert.True(texture.LoadImage(File.ReadAllBytes(path)));
        width = texture.width;
        return texture.GetPixels32();
    }

    /// <summary>
    /// Height is derived as pixels.Length / width, so the array must hold whole rows.
    /// </summary>
    static void WritePng(string path, Color32[] pixels, int width)
    {
        var texture = new Texture2D(width, pixels.Length / width, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        File.WriteAllBytes(path, texture.EncodeToPNG());
    }

    static Color32[] Solid(int size, Color32 color) => Enumerable.Repeat(color, size * size).ToArray();

    // Centroid of the pixels a test picks out (x, y in pixels, rows bottom-up).
    static Vector2 Centroid(Color32[] pixels, int width, Func<Color32, bool> pick)
    {
        // x is i % width and y is i / width. Asserting n > 0 makes a missing feature fail the test
        // instead of dividing by zero.
        double sx = 0, sy = 0; int n = 0;
        for (int i = 0; i < pixels.Length; i++)
            if (pick(pixels[i])) { sx += i % width; sy += i / width; n++; }
        Assert.True(n > 0);
        return new Vector2((float)(sx / n), (float)(sy / n));
    }

    /// <summary>
    /// IsEye takes opaque pixels whose blue exceeds red by more than 30. IsMouth needs red above
    /// green by more than 60 and above blue by more than 50, so the dark open mouth (60, 20, 30)
    /// painted below does not count as mouth.
    /// </summary>
    static bool IsEye(Color32 c) => c.a > 200 && c.b > c.r + 30;
    static bool IsMouth(Color32 c) => c.a > 200 && c.r > c.g + 60 && c.r > c.b + 50;

    static Color32 MaterialTexel(RM_FacePatchController face, float u, float v)
    {
        // The texture must be readable on the CPU for GetPixels32. u and v run 0..1, with v
        // counted from the bottom row; on a 1024×1024 texture, (0.5, 0.48) gives column 512 and
        // row round(491.04) = 491.
        var texture = (Texture2D)face.VrmProjectionMaterial.mainTexture;
        return texture.GetPixels32()[Mathf.RoundToInt(v * (texture.height - 1)) * texture.width + Mathf.RoundToInt(u * (texture.width - 1))];
    }

    // An expression as an image service would return it: the neutral with an open mouth, shifted and tinted.
    static string MakeExpressionImage(Scene scene, int shiftX, int shiftY)
    {
        var neutral = ReadPng(scene.PathOf("neutral.png"), out int width);
        int height = neutral.Length / width;
        // The open mouth is centred on the neutral's mouth centroid, so it lands where the
        // controller expects a mouth.
        Vector2 mouth = Centroid(neutral, width, IsMouth);
        var edited = (Color32[])neutral.Clone();
        for (int i = 0; i < edited.Length; i++)
        {
            // The ellipse has half-axes of 60 px across and 40 px up, so a pixel 30 px right and
            // 20 px up of the centre gives 0.25 + 0.25 = 0.5 and is painted.
            float dx = (i % width - mouth.x) / 60f, dy = (i / width - mouth.y) / 40f;
            if (dx * dx + dy * dy <= 1f) edited[i] = new Color32(60, 20, 30, 255);
        }
        var result = new Color32[edited.Length];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Destination (x, y) takes source (x − shiftX, y − shiftY), so the content moves
                // shiftX right and, rows being bottom-up, shiftY up. Uncovered pixels keep the
                // default transparent black.
                int sx = x - shiftX, sy = y - shiftY;
                if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                Color32 c = edited[sy * width + sx];
                // Opaque pixels become 0.75·c + 10, so a skin red of 236 becomes 187; fully
                // transparent pixels are copied unchanged.
                result[y * width + x] = c.a == 0 ? c : new Color32((byte)(c.r * 0.75f + 10), (byte)(c.g * 0.75f + 10), (byte)(c.b * 0.75f + 10), c.a);
            }
        // The image is written to the parent of the storage folder, so it is not among the
        // controller's own files.
        string path = Path.Combine(scene.Dir, "..", "generated_happy.png");
        WritePng(path, result, width);
        return path;
    }

    [Fact]
    public void InitializeOnAModelFindsTheHeadAndFaceMaterialAndPutsThePatchOnTheHead()
    {
        using var scene = Open(capture: false);
        EngineLoop.Invoke(() =>
        {
            // The storage folder and key are both taken from the model's name.
            Assert.Equal(Path.Combine(Application.persistentDataPath, "meshy", "facepatch_v6", "FaceTestModel"), scene.Dir);
            Assert.Equal("FaceTestModel", scene.Face.StorageKey);
            Assert.Equal("FaceSkin (Instance)", scene.Face.VrmProjectionMaterial.name);
            // The controller works on the renderer's instanced material, which is the same object
            // as the renderer's first material slot.
            Assert.Same(scene.Face.VrmProjectionMaterial, scene.Model.GetComponentInChildren<SkinnedMeshRenderer>().materials[0]);
            Transform patch = scene.Model.transform.Find("Neck/Head/RuntimeFacePatch");
            // The patch sits in front of the face (+Z) at the head's height.
            Assert.True(patch.position.z > FaceTestHead.HeadRadius * 0.5f);
            Assert.InRange(patch.position.y, FaceTestHead.HeadCenter.y - 0.05f, FaceTestHead.HeadCenter.y + 0.05f);
            // The pose signature is written at Initialize, even though this scene skipped the
            // capture.
            Assert.True(File.Exists(scene.PathOf("capture_pose_signature.txt")));
            Assert.Equal("neutral", scene.Face.CurrentExpressionKey);
        });
    }

    [Fact]
    public void CaptureNeutralRendersTheFaceFromTheFrontAndSavesItWithItsFrame()
    {
        using var scene = Open();
        var pixels = ReadPng(scene.PathOf("neutral.png"), out int width);
        // The capture is 1024 px wide, so pixel (512, 512) is its centre.
        Assert.Equal(1024, width);
        // The face fills the middle of the capture; the corners stay transparent.
        Assert.Equal(0, pixels[0].a);
        Color32 center = pixels[512 * width + 512];
        Assert.Equal(255, center.a);
        // The centre is opaque skin with red in 226–246; the eye range 500–524 allows 12 px either
        // side of the middle column.
        Assert.InRange(center.r, 226, 246);
        Vector2 eyes = Centroid(pixels, width, IsEye), mouth = Centroid(pixels, width, IsMouth);
        Assert.InRange(eyes.x, 500, 524); // the two eyes, centred on the camera axis
        Assert.True(eyes.y > mouth.y + 100); // eyes above the mouth (rows bottom-up): not upside down
        string frame = File.ReadAllText(scene.PathOf("capture_projection_frame.json"));
        Assert.Contains("\"version\": \"projection_frame_v2\"", frame);
        // The capture leaves the material on its original face texture; showing neutral does not
        // swap in the captured image.
        EngineLoop.Invoke(() => Assert.Equal("FaceSkinTexture", scene.Face.VrmProjectionMaterial.mainTexture.name));
        Assert.Equal(scene.PathOf("neutral.png"), OnMain(() => scene.Face.EnsureNeutralImageFileAsync(CancellationToken.None)));

        // A forced recapture renders the face again over a stale neutral.png.
        WritePng(scene.PathOf("neutral.png"), Solid(1024, new Color32(20, 40, 200, 255)), 1024);
        // With the force flag, the solid blue file is overwritten, and the centre pixel again
        // matches the first capture exactly.
        Assert.True(OnMain(() => scene.Face.CaptureNeutralAndApplyAsync(true, false, CancellationToken.None)));
        Assert.Equal(center, ReadPng(scene.PathOf("neutral.png"), out _)[512 * width + 512]);
    }

    [Fact]
    public void ImportAlignsColourMatchesBakesAndSavesAGeneratedExpression()
    {
        using var scene = Open();
        // Content moved 14 px right and 10 px down, then darkened and given an open mouth.
        string image = MakeExpressionImage(scene, 14, -10);
        Assert.True(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("happy", "笑顔", "happy", image, CancellationToken.None, true, "aituber-1", "job-1")));

        var neutral = ReadPng(scene.PathOf("neutral.png"), out int width);
        var saved = ReadPng(scene.PathOf("happy.png"), out _);
        // Aligned: the eyes are back where the neutral has them (the input had them 14,-10 px off).
        Vector2 neutralEyes = Centroid(neutral, width, IsEye), savedEyes = Centroid(saved, width, IsEye);
        // Eye centroids within 6 px show the 14/−10 px offset was undone.
        Assert.True((neutralEyes - savedEyes).magnitude < 6f, $"eyes {savedEyes} vs {neutralEyes}");
        // Colour-matched: the skin is back to the neutral's colour (the input was darkened by a quarter).
        Color32 skin = neutral[700 * width + 512], savedSkin = saved[700 * width + 512];
        Assert.InRange(savedSkin.r - skin.r, -8, 8);
        Assert.InRange(savedSkin.g - skin.g, -8, 8);
        // Baked into the face texture: the mouth texels now carry the open mouth, the cheeks keep the skin.
        Assert.True(File.Exists(scene.PathOf("projected_v21_happy.png")));
        EngineLoop.Invoke(() =>
        {
            Assert.Equal("happy", scene.Face.CurrentExpressionKey);
            // At (0.5, 0.48) the projected texture holds the dark mouth, while (0.38, 0.55) keeps
            // the 226–246 skin red.
            Assert.True(MaterialTexel(scene.Face, 0.5f, 0.48f).r < 120);
            Assert.InRange(MaterialTexel(scene.Face, 0.38f, 0.55f).r, 226, 246);
        });
        // The exact "key": "value" spacing is matched, so it depends on how the sources file is
        // formatted.
        Assert.Contains("\"jobId\": \"job-1\"", File.ReadAllText(scene.PathOf("expression_sources.json")));

        // With the face shell and its delta overlay on (inspector fields), an image larger than the neutral is shown too.
        EngineLoop.Invoke(() =>
        {
            UnityEngine.Object.Destroy(scene.Face.gameObject);
            scene.Face = scene.NewController();
            // Both private inspector fields are set by reflection on the new controller before its
            // Initialize call.
            foreach (var field in new[] { "useFaceShellOverlay", "shellUseDeltaOverlay" })
                typeof(RM_FacePatchController).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(scene.Face, true);
            Assert.True(scene.Face.Initialize(scene.Model, null, null));
        });
        string large = Path.Combine(scene.Dir, "..", "large.png");
        // A 2048 px solid image, twice the neutral's size, is still imported and becomes the
        // current expression.
        WritePng(large, Solid(2048, new Color32(200, 100, 80, 255)), 2048);
        Assert.True(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("surprised", "驚き", "surprised", large, CancellationToken.None, true)));
        Assert.Equal("surprised", scene.Face.CurrentExpressionKey);
    }

    [Fact]
    public void ShowUsesTheCachedProjectionAndNeutralPutsTheOriginalFaceBack()
    {
        using var scene = Open();
        string image = MakeExpressionImage(scene, 0, 0);
        Assert.True(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("happy", "笑顔", "happy", image, CancellationToken.None, false)));
        // A new controller on the same model has nothing in memory: it shows the cached files.
        EngineLoop.Invoke(() =>
        {
            UnityEngine.Object.Destroy(scene.Face.gameObject);
            scene.Face = scene.NewController();
            // The new controller starts with nothing in memory for happy, so ShowExpressionAsync
            // below must load the projected file from disk.
            Assert.True(scene.Face.Initialize(scene.Model, null, null));
        });
        Assert.True(OnMain(() => scene.Face.ShowExpressionAsync("happy", CancellationToken.None)));
        EngineLoop.Invoke(() =>
        {
            // The material now uses the texture loaded from projected_v21_happy.png.
            Assert.Equal("projected_v21_happy", scene.Face.VrmProjectionMaterial.mainTexture.name);
            Assert.True(MaterialTexel(scene.Face, 0.5f, 0.48f).r < 120);
        });
        Assert.True(OnMain(() => scene.Face.ShowExpressionAsync("neutral", CancellationToken.None)));
        EngineLoop.Invoke(() =>
        {
            // Going back to neutral restores the material's original FaceSkinTexture rather than a
            // captured image.
            Assert.Equal("FaceSkinTexture", scene.Face.VrmProjectionMaterial.mainTexture.name);
            Assert.Equal("neutral", scene.Face.CurrentExpressionKey);
        });
        // An expression without an image is not made here: the user is told to generate it.
        Assert.False(OnMain(() => scene.Face.ShowExpressionAsync("sad", CancellationToken.None)));
        Assert.Contains(scene.Status, s => s.Contains("悲しい") && s.Contains("表情を生成"));
        // The failed show leaves the current expression unchanged.
        Assert.Equal("neutral", scene.Face.CurrentExpressionKey);
    }

    [Fact]
    public void LipSyncVariantsAreBuiltFromTheMouthImagesSwitchMouthsAtOnceAndAreCleared()
    {
        using var scene = Open();
        var face = scene.Face;
        // Variant keys are base + "__" + shape; the shape is trimmed and lower-cased, so " I "
        // gives "i", and a variant's close key swaps the shape for close.
        Assert.Equal("happy__close", face.GetLipSyncCloseExpressionKey("happy__a"));
        Assert.Equal("happy__i", face.GetLipSyncVariantExpressionKey("happy", " I "));
        // For a non-close shape the source image is the family's close variant, natural__close.
        Assert.True(face.TryBuildLipSyncVariantRequest("natural", "a", out string key, out string label, out _, out string source));
        Assert.Equal(("natural__a", "Natural A", "natural__close"), (key, label, source));
        // The close variant itself is built from neutral.
        Assert.True(face.TryBuildLipSyncVariantRequest("natural", "close", out _, out _, out _, out source));
        Assert.Equal("neutral", source);
        Assert.False(face.HasAllLipSyncVariants("natural"));

        // The five mouth images as the expression jobs return them: the neutral with the mouth in its own colour.
        var neutral = ReadPng(scene.PathOf("neutral.png"), out int width);
        // Each mouth image covers a 40 px disc around the neutral mouth in its own colour (40·i,
        // 200, 50): the first shape gets (0, 200, 50), the second (40, 200, 50).
        Vector2 mouth = Centroid(neutral, width, IsMouth);
        var colours = new System.Collections.Generic.Dictionary<string, Color32>();
        foreach (var (shape, i) in face.LipSyncMouthShapes.Select((s, i) => (s.key, i)))
        {
            colours[shape] = new Color32((byte)(40 * i), 200, 50, 255);
            var pixels = neutral.Select((c, p) => (new Vector2(p % width, p / width) - mouth).magnitude < 40f ? colours[shape] : c).ToArray();
            WritePng(scene.PathOf($"natural__{shape}.png"), pixels, width);
        }
        // Every shape ends with a projected_v21 file on disk.
        Assert.True(OnMain(() => face.GenerateLipSyncVariantsAsync("natural", CancellationToken.None)));
        Assert.All(face.LipSyncMouthShapes, s => Assert.True(File.Exists(scene.PathOf($"projected_v21_natural__{s.key}.png"))));
        // Eviction reports how many entries it dropped; afterwards natural__i is no longer in
        // memory and cannot be applied immediately.
        Assert.Equal(9, EngineLoop.Invoke(() => face.EvictExpressionFamilyFromMemory("natural")));
        EngineLoop.Invoke(() => Assert.False(face.TryApplyCachedExpressionImmediately("natural__i")));

        // Preloading reads the family back from the files written above.
        Assert.True(OnMain(() => face.PreloadExpressionFamilyAsync("natural", CancellationToken.None)));
        EngineLoop.Invoke(() =>
        {
            Assert.True(face.TryApplyCachedExpressionImmediately("natural__i"));
            Assert.True(face.IsCurrentLipSyncVariant("natural", "i"));
            // The mouth texel equals the painted colour exactly, so variants are projected without
            // the colour matching used on imports.
            Assert.Equal(colours["i"], MaterialTexel(face, 0.5f, 0.48f));
            Assert.True(face.TryApplyCachedExpressionImmediately("natural__o"));
            Assert.Equal(colours["o"], MaterialTexel(face, 0.5f, 0.48f));
            Assert.Equal("natural", face.GetPreferredLipSyncBaseExpressionKey());
        });
        // Of the three names passed, only 1 is counted, and the blank name does not make the call
        // fail.
        Assert.Equal(1, OnMain(() => face.LoadSpecificLipSyncVariantsAsync("natural", new[] { "e", "", "x" }, CancellationToken.None)));

        // Clearing with true also deletes the projected files and drops the current expression
        // back to neutral.
        EngineLoop.Invoke(() => face.ClearExpressionFamilyCache("natural", true));
        Assert.False(face.HasLipSyncVariant("natural", "a"));
        Assert.False(File.Exists(scene.PathOf("projected_v21_natural__o.png")));
        Assert.Equal("neutral", face.CurrentExpressionKey);
    }

    [Fact]
    public void DeleteRemovesTheFamilyFilesAndEntryAndRefusesLaterImports()
    {
        using var scene = Open();
        var face = scene.Face;
        RM_FaceExpressionEntry entry = face.CreatePendingCustomExpressionEntry("笑い", "big laugh");
        // Pending custom keys start with custom_ and the label; the rest of the key is not
        // checked.
        Assert.StartsWith("custom_笑い_", entry.key);
        // Copying neutral.png gives the base key and its __a variant both a source image and a
        // projected file.
        foreach (string stem in new[] { entry.key, entry.key + "__a" })
        {
            File.Copy(scene.PathOf("neutral.png"), scene.PathOf(stem + ".png"));
            File.Copy(scene.PathOf("neutral.png"), scene.PathOf("projected_v21_" + stem + ".png"));
        }
        Assert.True(face.HasExpressionCache(entry.key));

        // Deleting through a variant key removes the whole family: the base source image and the
        // variant's projected file both go.
        Assert.True(OnMain(() => face.DeleteExpressionAsync(entry.key + "__a", CancellationToken.None)));
        Assert.False(File.Exists(scene.PathOf(entry.key + ".png")));
        Assert.False(File.Exists(scene.PathOf("projected_v21_" + entry.key + "__a.png")));
        Assert.True(face.IsExpressionDeleted(entry.key));
        Assert.DoesNotContain(face.GetCustomExpressions(), e => e.key == entry.key);
        // The key stays in expression_library.json as a whole quoted token, which is how
        // IsExpressionDeleted still knows it.
        Assert.Contains(entry.key, File.ReadAllText(scene.PathOf("expression_library.json")).Split('"'));
        // Once deleted, the key refuses new imports.
        Assert.False(OnMain(() => face.ImportGeneratedExpressionImageAsync(entry.key, "笑い", "big laugh", scene.PathOf("neutral.png"), CancellationToken.None)));
        // Built-in and default families cannot be deleted.
        Assert.False(OnMain(() => face.DeleteExpressionAsync("happy", CancellationToken.None)));
        Assert.False(OnMain(() => face.DeleteExpressionAsync("natural__a", CancellationToken.None)));
    }

    [Fact]
    public void DisablingAnExpressionForStreamingHidesItFromThePaletteAndIsKept()
    {
        using var scene = Open();
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("happy.png"));
        var face = scene.Face;
        // Disabling through a variant key marks the base key, so happy__a disables happy.
        Assert.True(face.SetExpressionDisabledInStreaming("happy__a", true));
        // natural cannot be disabled.
        Assert.False(face.SetExpressionDisabledInStreaming("natural", true));
        Assert.True(face.IsExpressionDisabledInStreaming("happy"));
        Assert.Equal(new[] { "happy" }, face.GetDisabledExpressionKeys());
        Assert.DoesNotContain(face.GetAvailableExpressionPaletteEntries(), e => e.key == "happy");
        // The palette leaves out disabled keys unless asked for them with true.
        Assert.Contains(face.GetAvailableExpressionPaletteEntries(true), e => e.key == "happy");

        // Another controller on the same storage reads the setting back, and can turn it off.
        EngineLoop.Invoke(() =>
        {
            var other = scene.NewController();
            Assert.True(other.Initialize(scene.Model, null, null));
            Assert.True(other.IsExpressionDisabledInStreaming("happy"));
            // An empty list from the character replaces the stored set and turns happy back on.
            other.SyncDisabledExpressionKeysFromCharacter(new string[0]);
            Assert.False(other.IsExpressionDisabledInStreaming("happy"));
            UnityEngine.Object.Destroy(other.gameObject);
        });
    }

    [Fact]
    public void PaletteAndCatalogListStandardThenAvailablePresetsThenCustomAndCloudEntries()
    {
        using var scene = Open();
        var face = scene.Face;
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("happy.png"));
        RM_FaceExpressionEntry local = face.CreatePendingCustomExpressionEntry("ウインク", "wink with the left eye");
        // The local entry has only its __close image, and that is enough for it to be listed.
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf(local.key + "__close.png"));
        face.CreatePendingCustomExpressionEntry("泣き", "crying"); // no image anywhere: not listed
        var cloud = new RM_FaceExpressionEntry { key = "custom_cloud", label = "クラウド", prompt = "from the cloud" };
        // Returns 1 for the one entry whose key has an image key in the second list, here its
        // __close variant.
        Assert.Equal(1, face.RestoreCloudExpressionMetadata(new[] { cloud }, new[] { "custom_cloud__close" }));

        var palette = face.GetAvailableExpressionPaletteEntries();
        // Order: natural first, then presets that have images, then local custom entries, then
        // cloud entries.
        Assert.Equal(new[] { ("natural", "標準"), ("happy", "笑顔"), (local.key, "ウインク"), ("custom_cloud", "クラウド") }, palette.ToArray());
        var catalog = face.GetAvailableExpressionCatalogEntries();
        // The catalog gives each entry's description: the standard one, the preset's fixed text,
        // then the custom and cloud prompts.
        Assert.Equal(new[] { "標準", "やわらかい明るい笑顔", "wink with the left eye", "from the cloud" }, catalog.Select(e => e.description));
    }

    [Fact]
    public void NudgeScaleAndFlipMoveThePatchAtOnce()
    {
        // No capture is needed, since only the patch transform is checked.
        using var scene = Open(capture: false);
        EngineLoop.Invoke(() =>
        {
            var face = scene.Face;
            Transform patch = scene.Model.transform.Find("Neck/Head/RuntimeFacePatch");
            Vector3 start = patch.position, scale = patch.localScale, forward = patch.forward;
            face.NudgeUp();
            float step = patch.position.y - start.y;
            // One nudge moves max(0.004, 5% of the patch's y scale), checked to within 1e-4.
            Assert.InRange(step, Mathf.Max(0.004f, scale.y * 0.05f) - 1e-4f, Mathf.Max(0.004f, scale.y * 0.05f) + 1e-4f);
            face.NudgeDown();
            face.NudgeRight();
            // After Down cancels Up, Right must move more than 0.003, just under the 0.004 minimum
            // step.
            Assert.True(patch.position.x > start.x + 0.003f); // the head faces +Z, so its right is +X
            face.NudgeLeft();
            // Left and Down undo Right and Up exactly, to within 1e-4.
            Assert.True((patch.position - start).magnitude < 1e-4f);
            face.NudgeNear();
            Assert.True(patch.position.z > start.z);
            for (int i = 0; i < 100; i++) face.NudgeFar();
            // A hundred Far steps end behind the starting depth, so Far is not clamped at the
            // start.
            Assert.True(patch.position.z < start.z);
            face.ScaleUp();
            // ScaleUp multiplies the scale by 1.06, compared to 4 decimal places.
            Assert.Equal(scale.x * 1.06f, patch.localScale.x, 4);
            face.ScaleDown();
            face.FlipFacing();
            // FlipFacing turns the patch to face the opposite way.
            Assert.True(Vector3.Dot(patch.forward, forward) < -0.99f);
        });
    }

    [Fact]
    public void ClearingTheCachesOfAStorageKeyDropsCaptureFilesAndKeepsExpressionImages()
    {
        using var scene = Open();
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("happy.png"));
        // One v21 and one v20 projected file are added, plus a v21 file with no source image.
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("projected_v21_happy.png"));
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("projected_v20_sad.png"));
        File.Copy(scene.PathOf("neutral.png"), scene.PathOf("projected_v21_angry.png"));

        // A v21 file counts as usable even without a source image, while a v20 file alone does
        // not.
        Assert.True(RM_FacePatchController.HasUsableExpressionCacheFile(scene.Dir, "angry"));
        Assert.False(RM_FacePatchController.HasUsableExpressionCacheFile(scene.Dir, "sad"));
        // All three projected files are counted, whatever their version, and neutral.png is kept.
        Assert.Equal(3, RM_FacePatchController.ClearAllProjectedTextureCachesForStorageKey("FaceTestModel"));
        Assert.True(File.Exists(scene.PathOf("neutral.png")));
        Assert.Equal(3, RM_FacePatchController.DiscardLocalCachesForStorageKey("FaceTestModel"));
        // Only these two files remain afterwards, so the capture files are gone while the
        // expression source image stays; ordinal sorting keeps the comparison order fixed.
        Assert.Equal(new[] { "expression_pipeline_signature.txt", "happy.png" },
            Directory.GetFiles(scene.Dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        // Unknown and blank keys remove nothing and return 0.
        Assert.Equal(0, RM_FacePatchController.DiscardLocalCachesForStorageKey("NoSuchModel"));
        Assert.Equal(0, RM_FacePatchController.DiscardLocalCachesForStorageKey(" "));
    }

    [Fact]
    public void InitializeRefusesAModelWithoutAHeadBoneOrWithoutAModel()
    {
        TestEnv.FreshDataPath();
        EngineLoop.Invoke(() =>
        {
            var model = FaceTestHead.Build("Headless");
            // Renaming both bones breaks the Neck/Head path, so Initialize finds no head.
            model.transform.Find("Neck/Head").name = "Skull";
            model.transform.Find("Neck").name = "Spine";
            var face = new GameObject("FacePatch").AddComponent<RM_FacePatchController>();
            Assert.False(face.Initialize(model, null, null));
            Assert.False(face.Initialize(null, null, null));
            UnityEngine.Object.Destroy(face.gameObject);
            UnityEngine.Object.Destroy(model);
        });
        // No Scene is used here, so the one-frame wait for the Destroy calls is done by hand.
        EngineLoop.WaitFrames(1);
    }

    [Fact]
    public void ABlankCaptureIsRejectedAndNotSaved()
    {
        using var scene = Open(capture: false);
        // With the renderer off, the capture sees an empty frame.
        EngineLoop.Invoke(() => scene.Model.GetComponentInChildren<SkinnedMeshRenderer>().enabled = false);
        // The blank capture is refused: nothing is saved and NeutralTexture stays null.
        Assert.False(OnMain(() => scene.Face.CaptureNeutralAndApplyAsync(false, false, CancellationToken.None)));
        Assert.False(File.Exists(scene.PathOf("neutral.png")));
        Assert.Null(scene.Face.NeutralTexture);
    }

    [Fact]
    public void ImportRefusesAMissingFileAndJobsFromAQuarantinedCapture()
    {
        using var scene = Open();
        string image = MakeExpressionImage(scene, 0, 0);
        // A path that doesn't exist is refused.
        Assert.False(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("happy", "笑顔", "happy", image + ".missing", CancellationToken.None)));
        Assert.True(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("happy", "笑顔", "happy", image, CancellationToken.None, false, null, "job-old")));

        // A regeneration cutoff moves the old capture aside and rejects the jobs that made it.
        EngineLoop.Invoke(() =>
        {
            UnityEngine.Object.Destroy(scene.Face.gameObject);
            scene.Face = scene.NewController();
            // The cutoff is set to now, before Initialize, so the capture and the job-old import
            // are both older than it.
            scene.Face.ExpressionRegenerationCutoffIso = DateTime.UtcNow.ToString("o");
            Assert.True(scene.Face.Initialize(scene.Model, null, null));
        });
        Assert.False(File.Exists(scene.PathOf("neutral.png")));
        Assert.False(File.Exists(scene.PathOf("happy.png")));
        // Initialize moves the old neutral and expression images into one recovered_* folder.
        Assert.Single(Directory.GetDirectories(scene.Dir, "recovered_*"));
        Assert.True(scene.Face.NeedsExpressionRecapture);
        Assert.True(scene.Face.IsRejectedExpressionSource("job-old"));
        // A source dated a day before the cutoff is rejected even under an id never seen before.
        Assert.True(scene.Face.IsRejectedExpressionSource("job-new", DateTime.UtcNow.AddDays(-1).ToString("o")));
        Assert.Contains(scene.Status, s => s.Contains("以前の表情を使わない"));
        // Re-importing from job-old is now refused.
        Assert.False(OnMain(() => scene.Face.ImportGeneratedExpressionImageAsync("happy", "笑顔", "happy", image, CancellationToken.None, false, null, "job-old")));
    }

    [Fact]
    public void TheExpressionImageRegionCoversTheCapturedFaceAndNeedsTheNeutralSize()
    {
        using var scene = Open();
        var neutral = ReadPng(scene.PathOf("neutral.png"), out int width);
        RM_ExpressionImageRegion region = EngineLoop.Invoke(() => scene.Face.CreateExpressionImageRegion(scene.PathOf("neutral.png")));
        // The region is top-left based; the eyes and mouth of the capture lie inside it.
        foreach (Vector2 feature in new[] { Centroid(neutral, width, IsEye), Centroid(neutral, width, IsMouth) })
        {
            // The region is measured from the top; the neutral is square, so width − 1 − y turns a
            // bottom-up row into a top-down one.
            float top = width - 1 - feature.y;
            Assert.InRange(feature.x, region.x, region.x + region.width);
            Assert.InRange(top, region.y, region.y + region.height);
        }
        // The head is the face here, so the region spans it, centred like the capture.
        Assert.InRange(region.x + region.width / 2f, width / 2f - 8, width / 2f + 8);
        WritePng(scene.PathOf("small.png"), Solid(64, new Color32(200, 150, 120, 255)), 64);
        // A 64 px image that doesn't match the neutral's size is refused with
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => EngineLoop.Invoke(() => scene.Face.CreateExpressionImageRegion(scene.PathOf("small.png"))));
    }
}
