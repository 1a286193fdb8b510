/*
 * Replaces a file's whole content in one step: the text goes as UTF-8 without a byte order mark
 * into a new temporary file beside the target, is flushed to disk, then is moved over the target,
 * so readers see the old or the new content and never a partial write.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RoShopWatcher.Client
{
    internal static class AtomicFile
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string destination, uint flags);
        internal static void Write(string file, string value)
        {
            file = Path.GetFullPath(file);
            // A GUID's 16 bytes encode to 24 Base64 characters ending in "==", which leaves a
            // 22-character name with '+' and '/' swapped for path-safe characters.
            string temporaryName = Convert.ToBase64String(Guid.NewGuid().ToByteArray())
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string temporary = Path.Combine(Path.GetDirectoryName(file), temporaryName + ".tmp");
            bool complete = false;
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    complete = true;
                    byte[] bytes = new UTF8Encoding(false).GetBytes(value);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                // The flags replace an existing target and write the move through to disk.
                if (!MoveFileEx(temporary, file, 0x1 | 0x8))
                    throw new IOException("atomic_file_rename_failed", new Win32Exception(Marshal.GetLastWin32Error()));
                complete = false;
            }
            finally
            {
                if (complete && File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
