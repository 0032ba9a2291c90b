/*
 * Turns a character's GLB into a VRM 1.0 file by rewriting only the glTF JSON chunk. ReadGlb
 * checks the header and parses the JSON. MapHumanBones matches node names against BoneAliases and
 * requires every RequiredBones entry. BuildVrm adds the VRMC_vrm extension and reassembles the
 * container, copying the bytes after the JSON chunk unchanged. Supports runs the same read and
 * mapping as a check; ExportAsync builds on a thread-pool thread and writes the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// キャラの GLB から VRM 1.0（VRMC_vrm 拡張つきの GLB）を作る。
/// ボーンはノード名から人型ボーンへ割り当て、メタには公開用の作者名と
/// 「商用利用・改変・再配布可、クレジット不要」の利用条件を書く。バイナリ部はそのまま残す。
/// </summary>
public static class RM_VrmExporter
{
    /// <summary>
    /// Compared against values read with BitConverter at offsets 0 and 16 of the file.
    /// </summary>
    private const uint GlbMagic = 0x46546C67;
    private const uint JsonChunkType = 0x4E4F534A;

    /// <summary>
    /// Mapping fails unless each of these bones is found; chest, upper chest, neck, shoulders and
    /// toes are optional.
    /// </summary>
    private static readonly string[] RequiredBones =
    {
        "hips", "spine", "head",
        "leftUpperArm", "leftLowerArm", "leftHand", "rightUpperArm", "rightLowerArm", "rightHand",
        "leftUpperLeg", "leftLowerLeg", "leftFoot", "rightUpperLeg", "rightLowerLeg", "rightFoot",
    };

    /// <summary>正規化したノード名（小文字・英数字のみ）から VRM の人型ボーン名へ。</summary>
    private static readonly Dictionary<string, string> BoneAliases = BuildBoneAliases();

    private static Dictionary<string, string> BuildBoneAliases()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["hips"] = "hips", ["pelvis"] = "hips", ["spine"] = "spine",
            ["spine1"] = "chest", ["spine01"] = "chest", ["chest"] = "chest",
            ["spine2"] = "upperChest", ["spine02"] = "upperChest", ["upperchest"] = "upperChest",
            ["neck"] = "neck", ["head"] = "head",
        };
        foreach (string side in new[] { "left", "right" })
        {
            string[][] pairs =
            {
                new[] { "Shoulder", "shoulder" }, new[] { "UpperArm", "arm", "upperarm" }, new[] { "LowerArm", "forearm", "lowerarm" },
                new[] { "Hand", "hand" }, new[] { "UpperLeg", "upleg", "upperleg", "thigh" }, new[] { "LowerLeg", "leg", "lowerleg", "calf" },
                new[] { "Foot", "foot" }, new[] { "Toes", "toebase", "toes" },
            };
            foreach (string[] pair in pairs)
            {
                // Slot 0 holds the VRM suffix, not an alias, so only later entries become keys.
                foreach (string alias in pair.Skip(1))
                {
                    // Example: "forearm" on the left side gives the key "leftforearm", which maps
                    // to "leftLowerArm"; "upleg" on the right gives "rightupleg", which maps to
                    // "rightUpperLeg".
                    map[side + alias] = side + pair[0];
                }
            }
        }
        return map;
    }

    /// <summary>このPCにある GLB から必須の人型ボーンがそろうか。</summary>
    public static bool Supports(RM_MeshySave.CreatedCharacter character)
    {
        string glb = FindGlb(character);
        if (glb == null)
        {
            return false;
        }
        try
        {
            // Any read or parse failure counts as unsupported instead of throwing.
            return MapHumanBones(ReadGlb(File.ReadAllBytes(glb), out _)) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static async UniTask ExportAsync(
        RM_MeshySave.CreatedCharacter character,
        string outputVrmPath,
        string author,
        Action<string> onStatus,
        CancellationToken ct)
    {
        // Uses the same lookup as Supports; a missing file throws before any status is reported.
        string glb = FindGlb(character) ?? throw new InvalidOperationException(RM_Loc.T("VRMの元になるGLBがこのPCにありません。"));
        onStatus?.Invoke(RM_Loc.T("VRM 1.0 を書き出しています…"));
        // A blank label falls back to the GLB file name without its extension.
        string name = string.IsNullOrWhiteSpace(character.label) ? Path.GetFileNameWithoutExtension(glb) : character.label.Trim();
        // Reading, parsing and rebuilding run off the main thread; author is trimmed here, so it
        // must not be null.
        byte[] vrm = await UniTask.RunOnThreadPool(() => BuildVrm(File.ReadAllBytes(glb), name, author.Trim()), cancellationToken: ct);
        ct.ThrowIfCancellationRequested();
        await File.WriteAllBytesAsync(outputVrmPath, vrm, ct);
        onStatus?.Invoke(RM_Loc.T("VRM 1.0 を書き出しました。"));
    }

    private static string FindGlb(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return null;
        }
        // Candidates are tried in the order merged, rigged, gen; a .vrm path is accepted too and
        // is read as a GLB container.
        return new[] { character.merged, character.rigged, character.gen }.FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p)
            && (p.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".vrm", StringComparison.OrdinalIgnoreCase))
            && File.Exists(p));
    }

    private static byte[] BuildVrm(byte[] glb, string name, string author)
    {
        JObject gltf = ReadGlb(glb, out int jsonChunkEnd);
        JObject bones = MapHumanBones(gltf) ?? throw new InvalidOperationException(RM_Loc.T("モデルに人型ボーンがそろっていないため、VRMにできません。"));

        // Existing extensions are kept, and VRMC_vrm is added or replaced alongside them.
        JObject extensions = gltf["extensions"] as JObject ?? new JObject();
        extensions["VRMC_vrm"] = new JObject
        {
            ["specVersion"] = "1.0",
            ["meta"] = new JObject
            {
                ["name"] = name,
                ["version"] = "1.0",
                ["authors"] = new JArray(author),
                ["licenseUrl"] = "https://vrm.dev/licenses/1.0/",
                ["avatarPermission"] = "everyone",
                ["allowExcessivelyViolentUsage"] = false,
                ["allowExcessivelySexualUsage"] = false,
                ["commercialUsage"] = "corporation",
                ["allowPoliticalOrReligiousUsage"] = false,
                ["allowAntisocialOrHateUsage"] = false,
                ["creditNotation"] = "unnecessary",
                ["allowRedistribution"] = true,
                ["modification"] = "allowModificationRedistribution",
            },
            ["humanoid"] = new JObject { ["humanBones"] = bones },
        };
        gltf["extensions"] = extensions;
        JArray used = gltf["extensionsUsed"] as JArray ?? new JArray();
        // Checked before adding, so a source that already lists VRMC_vrm does not get a duplicate.
        if (!used.Any(x => (string)x == "VRMC_vrm"))
        {
            used.Add("VRMC_vrm");
        }
        gltf["extensionsUsed"] = used;

        // JSON チャンクは 4 バイト境界まで空白で埋める。後ろのチャンク（BIN）はそのまま続ける。
        byte[] json = Encoding.UTF8.GetBytes(gltf.ToString(Newtonsoft.Json.Formatting.None));
        // Rounds up to a multiple of 4: a 1001-byte JSON gives 1004 & ~3 = 1004, and a 1004-byte
        // JSON stays 1004.
        int padded = (json.Length + 3) & ~3;
        // Everything after the old JSON chunk, including any BIN chunk with its own header, is
        // copied unchanged, so its internal offsets stay valid.
        byte[] rest = glb.AsSpan(jsonChunkEnd).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(GlbMagic);
        writer.Write(2u);
        // Total length = 12-byte file header + 8-byte JSON chunk header + padded JSON + remaining
        // bytes.
        writer.Write((uint)(12 + 8 + padded + rest.Length));
        writer.Write((uint)padded);
        writer.Write(JsonChunkType);
        writer.Write(json);
        for (int i = json.Length; i < padded; i++)
        {
            writer.Write((byte)' ');
        }
        writer.Write(rest);
        writer.Flush();
        return stream.ToArray();
    }

    private static JObject ReadGlb(byte[] glb, out int jsonChunkEnd)
    {
        // Twenty bytes cover the 12-byte file header and the first chunk's 8-byte header; the
        // first chunk must be the JSON chunk.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != GlbMagic || BitConverter.ToUInt32(glb, 16) != JsonChunkType)
        {
            throw new InvalidDataException(RM_Loc.T("GLBファイルの形式ではありません。"));
        }
        int jsonLength = (int)BitConverter.ToUInt32(glb, 12);
        jsonChunkEnd = 20 + jsonLength;
        // Trailing space or zero padding is removed before parsing.
        return JObject.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength).TrimEnd(' ', '\0'));
    }

    /// <summary>ノード名から人型ボーンを割り当てる。必須ボーンが欠けていれば null。</summary>
    private static JObject MapHumanBones(JObject gltf)
    {
        var bones = new JObject();
        if (gltf["nodes"] is JArray nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                string raw = (string)nodes[i]["name"] ?? string.Empty;
                // Text up to the last colon is dropped and non-alphanumerics are removed, so
                // "rig:Left_ForeArm" becomes "leftforearm".
                int colon = raw.LastIndexOf(':');
                string key = new string(raw.Substring(colon + 1).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                // The first node that matches a bone wins; later nodes with the same mapping are
                // ignored.
                if (BoneAliases.TryGetValue(key, out string bone) && bones[bone] == null)
                {
                    // VRM refers to each bone by its node index.
                    bones[bone] = new JObject { ["node"] = i };
                }
            }
        }
        return RequiredBones.All(b => bones[b] != null) ? bones : null;
    }
}
