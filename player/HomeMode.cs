// Placeholder until its part is written.
public static class HomeMode
{
    public static int Run(string[] args)
    {
        System.Console.WriteLine("HomeMode: not yet available");
        return 1;
    }
}
