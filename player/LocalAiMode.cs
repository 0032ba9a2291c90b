// --local-ai: what a settings screen would do: download everything the local AI needs with the shared
// settings (src/StreamingAssets/local_ai_settings.json, mirror on 127.0.0.1), printing the progress
// state as it changes, the result, then the items still missing.
using System;
using UnityEngine;

public static class LocalAiMode
{
    public static int Run(string[] args)
    {
        var gate = new object();
        string last = null;
        void Print()
        {
            var s = RM_LocalAiModelDownloader.State;
            var line = (s.ItemCount > 0 ? $"[{s.CurrentItemIndex + 1}/{s.ItemCount}] " : "") + $"{s.CurrentItemLabel} item={(int)(s.CurrentItemProgress01 * 100)}% overall={(int)(s.OverallProgress01 * 100)}%"
                + (s.IsDownloading ? " downloading" : "") + (s.IsSeeding ? " seeding" : "")
                + (s.LastError.Length > 0 ? $" error=\"{s.LastError}\" category={s.LastErrorCategory}" : "");
            lock (gate)
            {
                if (line != last)
                {
                    last = line;
                    Console.WriteLine(line);
                }
            }
        }

        RM_LocalAiModelDownloader.OnProgressChanged += Print;
        var ok = EngineLoop.Run<bool>(() => RM_LocalAiModelDownloader.DownloadAllAsync(RM_LocalAiSettings.Shared), timeoutSeconds: 24 * 3600);
        RM_LocalAiModelDownloader.OnProgressChanged -= Print;
        Console.WriteLine("result: " + (ok ? "ok" : "failed"));
        var missing = EngineLoop.Invoke(() => RM_LocalAiModelDownloader.GetMissingLabels(RM_LocalAiSettings.Shared));
        Console.WriteLine("missing: " + (missing.Count == 0 ? "(none)" : string.Join(", ", missing)));
        return ok ? 0 : 1;
    }
}
