// --face-patch IMAGE: the model import's part (FaceTestHead), then the face patch's public entries as the model creation scene calls them.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public static class FacePatchMode
{
    const string ExpressionKey = "happy";

    public static int Run(string[] args)
    {
        // Program calls this only when the flag is present, so at is never -1; the image path is
        // the argument after the flag, made absolute, and is null when the flag is the last
        // argument.
        int at = Array.IndexOf(args, "--face-patch");
        string image = at + 1 < args.Length ? Path.GetFullPath(args[at + 1]) : null;
        if (image == null || !File.Exists(image))
        {
            Console.WriteLine("usage: --face-patch IMAGE   (IMAGE: a PNG/JPG expression image of the captured face, e.g. an edited neutral.png)");
            // Exit code 2 marks bad usage, apart from 1, which marks a failed face patch step.
            return 2;
        }

        // Every step runs inside the engine loop, and the whole sequence has a 600-second limit.
        return EngineLoop.Run(async () =>
        {
            GameObject model = FaceTestHead.Build();
            var controller = new GameObject("FacePatch").AddComponent<RM_FacePatchController>();
            controller.SetStatusSink(message => Console.WriteLine("status: " + message));
            // Each await below is tied to the controller's life, so destroying its GameObject ends
            // any pending call.
            CancellationToken ct = controller.GetCancellationTokenOnDestroy();

            // When Initialize fails, the run returns 1 before any capture, and the status sink has
            // already printed the controller's messages.
            bool initialized = controller.Initialize(model, null, null);
            Console.WriteLine($"Initialize: {initialized} storage={controller.StorageDirectory}");
            if (!initialized) return 1;

            bool neutral = await controller.CaptureNeutralAndApplyAsync(false, false, ct);
            Console.WriteLine($"CaptureNeutralAndApplyAsync: {neutral}");
            // The && chain runs each step only when the one before it succeeded; with
            // applyAfterImport false, the expression first appears through the explicit
            // ShowExpressionAsync below.
            bool imported = neutral && await controller.ImportGeneratedExpressionImageAsync(ExpressionKey, "笑顔", "happy", image, ct, applyAfterImport: false);
            Console.WriteLine($"ImportGeneratedExpressionImageAsync({ExpressionKey}): {imported}");
            bool shown = imported && await controller.ShowExpressionAsync(ExpressionKey, ct);
            Console.WriteLine($"ShowExpressionAsync({ExpressionKey}): {shown} current={controller.CurrentExpressionKey}");

            Console.WriteLine("files:");
            // Ordinal sorting prints the stored files in the same order on every run and culture.
            foreach (string file in Directory.GetFiles(controller.StorageDirectory).OrderBy(f => f, StringComparer.Ordinal))
            {
                Console.WriteLine($"  {file} ({new FileInfo(file).Length} bytes)");
            }
            UnityEngine.Object.Destroy(controller.gameObject);
            UnityEngine.Object.Destroy(model);
            // Exit code 0 needs the whole chain to succeed, because shown is false as soon as any
            // earlier step fails.
            return shown ? 0 : 1;
        }, 600);
    }
}
