// Placeholder until its part is written.
public static class FacePatchMode
{
    public static int Run(string[] args)
    {
        System.Console.WriteLine("FacePatchMode: not yet available");
        return 1;
    }
}
