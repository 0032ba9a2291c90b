// --clip-editor: what the home screen's clip editor card would do (the home keeps it switched off): restore the
// stored sign-in and the balance as the home does at its start, open RM_ClipEditorModal with ShowAsync, then read
// the typed commands until quit or until the editor is closed.
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public static class ClipEditorMode
{
    public static int Run(string[] args)
    {
        var cts = new CancellationTokenSource();
        RM_CloudStreamingApiConfig config = EngineLoop.Invoke(() => RM_CloudStreamingSettings.Load()?.BuildApiConfig());
        try
        {
            EngineLoop.Run(async () =>
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(config, cts.Token);
                await RM_PointWallet.RefreshAsync(config, cts.Token);
            }, 60);
        }
        catch (Exception e)
        {
            Console.WriteLine("[ClipEditor] sign-in and balance not restored: " + e.Message);
        }

        UniTask show = default;
        EngineLoop.Invoke(() => { show = RM_ClipEditorModal.ShowAsync(RM_CloudStreamingSettings.Load()?.BuildApiConfig(), cts.Token).Preserve(); });
        int code = UiCommands.Run(new UntilClosed(() => show.Status != UniTaskStatus.Pending));
        cts.Cancel();
        try { EngineLoop.Run(() => show, 30); }
        catch (Exception e) when (!(e is TimeoutException)) { }
        Console.WriteLine("clip editor closed");
        return code;
    }

    // Standard input that ends once the editor has closed (so a click on its close button ends the run).
    sealed class UntilClosed : TextReader
    {
        readonly Func<bool> _closed;
        public UntilClosed(Func<bool> closed) { _closed = closed; }
        public override string ReadLine() => _closed() ? null : Console.In.ReadLine();
    }
}
