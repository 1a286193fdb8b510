using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RoShopWatcher.Client.Tests
{
    /// <summary>
    /// Puts back what a test changed in the program's own folders: the listed files get their old
    /// content back (or are deleted when they did not exist), the files in Created are deleted, and
    /// listed directories that did not exist are removed again when empty (list parents first).
    /// </summary>
    internal sealed class ScratchFiles : IDisposable
    {
        private readonly List<KeyValuePair<string, byte[]>> saved = new List<KeyValuePair<string, byte[]>>();
        private readonly List<string> newDirectories = new List<string>();
        public readonly List<string> Created = new List<string>();

        public ScratchFiles(string[] directories, params string[] files)
        {
            foreach (var directory in directories) if (!Directory.Exists(directory)) newDirectories.Insert(0, directory);
            foreach (var file in files) saved.Add(new KeyValuePair<string, byte[]>(file, File.Exists(file) ? File.ReadAllBytes(file) : null));
        }

        public void Dispose()
        {
            foreach (var file in Created) if (File.Exists(file)) File.Delete(file);
            foreach (var file in saved)
            {
                if (file.Value != null) File.WriteAllBytes(file.Key, file.Value);
                else if (File.Exists(file.Key)) File.Delete(file.Key);
            }
            foreach (var directory in newDirectories)
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
    }
}
