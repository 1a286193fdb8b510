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

    /// <summary>
    /// Points LocalApplicationData, which Mono reads from XDG_DATA_HOME at each call, at a new
    /// temporary folder until disposed, so the program's data root (outbox, capture runs) starts
    /// empty there.
    /// </summary>
    internal sealed class TemporaryDataHome : IDisposable
    {
        private readonly string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rsw-home-" + Guid.NewGuid().ToString("N"));

        public TemporaryDataHome()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
