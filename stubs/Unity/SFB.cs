// Stand-in for the StandaloneFileBrowser package (SFB): the native file and folder dialogs.
// A dialog prints its title and reads the chosen path from standard input; an empty line cancels.
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect) =>
            Ask("folder", title, directory, null);

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect) =>
            Ask("file", title, directory, extensions);

        static string[] Ask(string kind, string title, string directory, ExtensionFilter[] extensions)
        {
            string filter = extensions == null || extensions.Length == 0 ? "" :
                " (" + string.Join("; ", Array.ConvertAll(extensions, e => e.Name + ": " + string.Join(",", e.Extensions ?? Array.Empty<string>()))) + ")";
            Console.WriteLine($"[Dialog] {title}{filter} - type a {kind} path (start: {directory}), empty line cancels:");
            string line = Console.In.ReadLine()?.Trim();
            return string.IsNullOrEmpty(line) ? Array.Empty<string>() : new[] { line };
        }
    }
}
