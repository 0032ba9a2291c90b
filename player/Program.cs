// The start: does what the Unity player and the home scene would (see README).
using System;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        int code = args.Contains("--local-ai") ? LocalAiMode.Run(args)
            : args.Contains("--face-patch") ? FacePatchMode.Run(args)
            : args.Contains("--clip-editor") ? ClipEditorMode.Run(args)
            : HomeMode.Run(args);
        // The player shuts down as Unity's does: Application.quitting runs (the local AI servers stop).
        EngineLoop.Invoke(Application.Quit);
        return code;
    }
}
