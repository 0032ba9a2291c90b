using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh persistent data folder for a test (Application.persistentDataPath follows RM_PERSISTENT_DATA_PATH).</summary>
public static class TestEnv
{
    public static string FreshDataPath()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rm-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("RM_PERSISTENT_DATA_PATH", dir);
        return dir;
    }
}
