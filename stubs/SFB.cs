// Stands for SFB.StandaloneFileBrowser (the Standalone File Browser plugin's native file
// dialogs). Without a user to pick, the save panel answers directory/defaultName.extension and
// the open panel answers the files with that extension in the directory.
using System;
using System.IO;
using System.Linq;

namespace SFB
{
    public static class StandaloneFileBrowser
    {
        public static string SaveFilePanel(string title, string directory, string defaultName, string extension) =>
            Path.Combine(directory, string.IsNullOrEmpty(extension) ? defaultName : defaultName + "." + extension);

        /// <summary>The files in the directory with the extension, by name; only the first without multiselect.</summary>
        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            var files = Directory.GetFiles(directory, string.IsNullOrEmpty(extension) ? "*" : "*." + extension)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
            return multiselect ? files : files.Take(1).ToArray();
        }
    }
}
