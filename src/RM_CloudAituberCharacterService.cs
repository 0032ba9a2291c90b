using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Backend に保存された AITuber（キャラクター）を扱う /app/* API の窓口。
/// </summary>
public static class RM_CloudAituberCharacterService
{
    /// <summary>接続先があり、ログイン済み（またはトークン/ユーザーIDが設定済み）なら /app/* を呼べる。</summary>
    public static bool CanUseAppApi(RM_CloudStreamingApiConfig apiConfig)
    {
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return false;
        }
        return !string.IsNullOrWhiteSpace(apiConfig.bearerToken) ||
               !string.IsNullOrWhiteSpace(apiConfig.appUserId) ||
               RM_CognitoAuthSession.IsSignedIn;
    }

    /// <summary>
    /// エディタ実行時だけ、未ログインでも管理者ユーザーIDで /app/* を呼べるようにする（ビルドでは何もしない）。
    /// </summary>
    public static void ApplyEditorAdminUserApiIfNeeded(RM_CloudStreamingApiConfig apiConfig)
    {
#if UNITY_EDITOR
        string adminUserId = System.Environment.GetEnvironmentVariable("ORIGIN_CLOUD_APP_USER_ID");
        if (apiConfig != null && string.IsNullOrWhiteSpace(apiConfig.bearerToken) && !string.IsNullOrWhiteSpace(adminUserId))
        {
            apiConfig.appUserId = adminUserId.Trim();
        }
#endif
    }

    [Serializable]
    private sealed class AituberDto
    {
        public string aituberId;
        public string label;
        public bool hidden;
        public string createdAtIso;
        public string characterSettings;
        public string thumbnailUrl;
        public string modelUrl;
        public string idleUrl;
        public string generatedGlbUrl;
        public string sourceImageUrl;
    }

    [Serializable]
    private sealed class AituberListResponse
    {
        public List<AituberDto> aitubers = new List<AituberDto>();
    }

    [Serializable]
    private sealed class AituberFileDto
    {
        public string name;
        public string role;
        public string url;
        public long sizeBytes;
    }

    [Serializable]
    private sealed class AituberFileListResponse
    {
        public List<AituberFileDto> files = new List<AituberFileDto>();
    }

    [Serializable]
    private sealed class LabelRequest
    {
        public string label;
    }

    [Serializable]
    private sealed class HiddenRequest
    {
        public bool hidden;
    }

    /// <summary>サーバーに保存された自分のキャラ（非表示は除く）。ファイルの場所は URL のまま返す。</summary>
    public static async UniTask<List<RM_MeshySave.CreatedCharacter>> ListCreatedCharactersAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, "/app/aitubers", ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("クラウドのキャラ一覧を取得できませんでした: {0}", result.errorMessage));
        }
        var list = new List<RM_MeshySave.CreatedCharacter>();
        foreach (AituberDto a in JsonUtility.FromJson<AituberListResponse>(result.rawBody)?.aitubers ?? new List<AituberDto>())
        {
            if (a == null || a.hidden || string.IsNullOrWhiteSpace(a.aituberId))
            {
                continue;
            }
            list.Add(new RM_MeshySave.CreatedCharacter
            {
                aituberId = a.aituberId.Trim(),
                label = a.label,
                createdAtIso = a.createdAtIso,
                characterSettings = a.characterSettings,
                rigged = a.modelUrl,
                rigFbxPath = a.modelUrl,
                idleFbxPath = a.idleUrl,
                gen = a.generatedGlbUrl,
                thumbnailPath = a.thumbnailUrl,
                sourceImagePath = a.sourceImageUrl,
                isCloudBacked = true,
            });
        }
        return list;
    }

    /// <summary>
    /// ローカルの一覧にクラウドのキャラを合わせる。同じ aituberId がローカルにあればローカルの記録（取得済みのファイル）を使い、
    /// 空の項目だけクラウドの値で埋める。ローカルに無いものは追加する。
    /// </summary>
    public static List<RM_MeshySave.CreatedCharacter> MergeWithLocalCreatedCharacters(List<RM_MeshySave.CreatedCharacter> cloudCharacters)
    {
        List<RM_MeshySave.CreatedCharacter> merged = RM_MeshySave.GetCreatedCharacters();
        foreach (RM_MeshySave.CreatedCharacter cloud in cloudCharacters ?? new List<RM_MeshySave.CreatedCharacter>())
        {
            if (cloud == null)
            {
                continue;
            }
            RM_MeshySave.CreatedCharacter local = merged.Find(c => c != null && !string.IsNullOrWhiteSpace(c.aituberId)
                && string.Equals(c.aituberId.Trim(), cloud.aituberId, StringComparison.OrdinalIgnoreCase));
            if (local == null)
            {
                merged.Add(cloud);
                continue;
            }
            local.isCloudBacked = true;
            local.label = string.IsNullOrWhiteSpace(local.label) ? cloud.label : local.label;
            local.createdAtIso = string.IsNullOrWhiteSpace(local.createdAtIso) ? cloud.createdAtIso : local.createdAtIso;
            local.characterSettings = string.IsNullOrWhiteSpace(local.characterSettings) ? cloud.characterSettings : local.characterSettings;
            local.thumbnailPath = string.IsNullOrWhiteSpace(local.thumbnailPath) ? cloud.thumbnailPath : local.thumbnailPath;
        }
        return merged;
    }

    /// <summary>
    /// クラウドのキャラのファイルを persistentDataPath/meshy/cloud_characters/{aituberId} へ取得し、
    /// ローカルのパスを指す記録を返す（元の記録は変えない）。サーバーのIDが無ければそのまま返す。
    /// </summary>
    public static async UniTask<RM_MeshySave.CreatedCharacter> EnsureLocalFilesAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (character == null || string.IsNullOrWhiteSpace(character.aituberId))
        {
            return character;
        }
        RM_CloudStreamingApiConfig apiConfig = RM_CloudStreamingSettings.Load()?.BuildApiConfig();
        string aituberId = character.aituberId.Trim();
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, $"/app/aitubers/{Uri.EscapeDataString(aituberId)}/files", ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("クラウドのファイル一覧を取得できませんでした: {0}", result.errorMessage));
        }

        string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "cloud_characters", RM_RuntimeImageIO.SanitizeFileStem(aituberId)));
        RM_MeshySave.CreatedCharacter refreshed = JsonUtility.FromJson<RM_MeshySave.CreatedCharacter>(JsonUtility.ToJson(character));
        foreach (AituberFileDto file in JsonUtility.FromJson<AituberFileListResponse>(result.rawBody)?.files ?? new List<AituberFileDto>())
        {
            if (file == null || string.IsNullOrWhiteSpace(file.url) || string.IsNullOrWhiteSpace(file.name))
            {
                continue;
            }
            string path = Path.Combine(directory, RM_RuntimeImageIO.SanitizeFileStem(Path.GetFileNameWithoutExtension(file.name)) + Path.GetExtension(file.name));
            // 同じ大きさのファイルが既にあれば取り直さない。
            if (!File.Exists(path) || new FileInfo(path).Length != file.sizeBytes)
            {
                await DownloadFileAsync(file.url, path, ct);
            }
            switch (file.role)
            {
                case "model":
                    refreshed.rigged = path;
                    refreshed.rigFbxPath = path;
                    break;
                case "idle":
                    refreshed.idleFbxPath = path;
                    break;
                case "generatedGlb":
                    refreshed.gen = path;
                    break;
                case "thumbnail":
                    refreshed.thumbnailPath = path;
                    break;
                case "sourceImage":
                    refreshed.sourceImagePath = path;
                    break;
            }
        }
        if (!string.IsNullOrWhiteSpace(refreshed.merged) && !File.Exists(refreshed.merged))
        {
            refreshed.merged = string.Empty;
        }
        refreshed.isCloudBacked = true;
        return refreshed;
    }

    /// <summary>サーバー側の表示名を変える。サーバーのIDが無いキャラ（同梱・ローカルのみ）は何もしない。</summary>
    public static async UniTask RenameAituberAsync(RM_CloudStreamingApiConfig apiConfig, RM_MeshySave.CreatedCharacter character, string label, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(character?.aituberId))
        {
            return;
        }
        await PostOrThrowAsync(apiConfig, $"/app/aitubers/{Uri.EscapeDataString(character.aituberId.Trim())}/label", JsonUtility.ToJson(new LabelRequest { label = label }), ct);
    }

    /// <summary>サーバー側で非表示にする（削除はしない）。サーバーのIDが無いキャラは何もしない。</summary>
    public static async UniTask SetAituberHiddenAsync(RM_CloudStreamingApiConfig apiConfig, RM_MeshySave.CreatedCharacter character, bool hidden, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(character?.aituberId))
        {
            return;
        }
        await PostOrThrowAsync(apiConfig, $"/app/aitubers/{Uri.EscapeDataString(character.aituberId.Trim())}/hidden", JsonUtility.ToJson(new HiddenRequest { hidden = hidden }), ct);
    }

    private static async UniTask PostOrThrowAsync(RM_CloudStreamingApiConfig apiConfig, string path, string json, CancellationToken ct)
    {
        RM_CloudStreamingClient.Result result = await RM_CloudStreamingClient.PostJsonAsync(apiConfig, path, json, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException($"code={result.statusCode} {result.errorMessage}");
        }
    }

    private static async UniTask DownloadFileAsync(string url, string path, CancellationToken ct)
    {
        using UnityWebRequest request = UnityWebRequest.Get(url);
        await request.SendWebRequest().ToUniTask(cancellationToken: ct);
        string temp = path + ".part";
        await File.WriteAllBytesAsync(temp, request.downloadHandler.data ?? Array.Empty<byte>(), ct);
        File.Move(temp, path, true);
    }
}
