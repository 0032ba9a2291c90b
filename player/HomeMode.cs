// The home screen: builds the home scene, lets the player loop run Start, then reads the typed commands.
using System;
using UnityEngine;

public static class HomeMode
{
    public static int Run(string[] args)
    {
        EngineLoop.Invoke(() => HomeScene.Build());
        return UiCommands.Run(Console.In);
    }
}
