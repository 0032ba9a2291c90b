// Placeholder until its part is written.
public static class LocalAiMode
{
    public static int Run(string[] args)
    {
        System.Console.WriteLine("LocalAiMode: not yet available");
        return 1;
    }
}
