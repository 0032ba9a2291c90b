// Placeholder until its part is written.
public static class ClipEditorMode
{
    public static int Run(string[] args)
    {
        System.Console.WriteLine("ClipEditorMode: not yet available");
        return 1;
    }
}
