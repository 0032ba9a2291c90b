// The start: does what the Unity player and the home scene would (see README).
using System;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Contains("--local-ai")) return LocalAiMode.Run(args);
        if (args.Contains("--face-patch")) return FacePatchMode.Run(args);
        if (args.Contains("--clip-editor")) return ClipEditorMode.Run(args);
        return HomeMode.Run(args);
    }
}
