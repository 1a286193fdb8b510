/*
 * Startup housekeeping that removes leftover capture session directories and, when settings turn
 * diagnostic logging off, the diagnostic log files. A session directory under
 * AppPaths.CaptureRunsRoot is deleted only after a chain of checks: it is not a reparse point, its
 * name is 32 hex digits, its owner.json names this client and the same session, neither the
 * recorded parent nor a recorded helper process is still running, it holds no pending completed
 * capture, and MemoryCaptureController allows it. A failing check or caught exception skips just
 * that directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RoShopWatcher.Client
{
    internal static class StartupCleanup
    {
        /// <summary>
        /// Capture cleanup always runs; log deletion needs non-null settings with
        /// SaveDiagnosticLogs false.
        /// </summary>
        public static void Run(ClientSettings settings, IEnumerable<string> pendingCompletedCaptures)
        {
            DeletePreviousCaptureRuns(pendingCompletedCaptures);
            if (settings != null && !settings.SaveDiagnosticLogs) DeleteDiagnosticLogs(settings.LogDirectory);
        }

        private static void DeletePreviousCaptureRuns(IEnumerable<string> pendingCompletedCaptures)
        {
            string root = Path.GetFullPath(AppPaths.CaptureRunsRoot);
            if (!Directory.Exists(root)) return;

            // Protected sessions are the parent directories of the pending capture files as full
            // paths, compared case-insensitively; a null sequence yields an empty set.
            HashSet<string> protectedSessions = new HashSet<string>(
                (pendingCompletedCaptures ?? Enumerable.Empty<string>())
                    .Select(delegate(string p) { return Path.GetDirectoryName(p); })
                    .Where(delegate(string p) { return !string.IsNullOrWhiteSpace(p); })
                    .Select(delegate(string p) { return Path.GetFullPath(p); }),
                StringComparer.OrdinalIgnoreCase);

            foreach (string directory in Directory.GetDirectories(root))
            {
                try
                {
                    DirectoryInfo info = new DirectoryInfo(directory);
                    // Junctions and other reparse points are skipped, so a link at this level is
                    // never passed to the recursive delete.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (!Regex.IsMatch(info.Name, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase)) continue;
                    string ownerPath = Path.Combine(info.FullName, "owner.json");
                    if (!File.Exists(ownerPath)) continue;
                    Dictionary<string, object> owner = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(File.ReadAllText(ownerPath, Encoding.UTF8));
                    // A missing key throws KeyNotFoundException and an unconvertible pid or tick
                    // value throws FormatException or InvalidCastException; all are caught below
                    // and skip the directory.
                    if (owner == null ||
                        !string.Equals(Convert.ToString(owner["owner"]), "RoShopWatcher.Client", StringComparison.Ordinal) ||
                        !string.Equals(Convert.ToString(owner["session_id"]), info.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    int parentPid = Convert.ToInt32(owner["parent_pid"]);
                    long parentStart = Convert.ToInt64(owner["parent_start_utc_ticks"]);
                    // A pid alone may have been reused, so IsOwnerStillRunning also matches the
                    // recorded start time.
                    if (IsOwnerStillRunning(parentPid, parentStart)) continue;
                    if (MemoryCaptureController.ShouldKeepLegacyCaptureFiles(info.FullName)) continue;
                    string outputDirectory = MemoryCaptureController.ResolveCaptureOutputDirectory(info.FullName);
                    string statePath = Path.Combine(outputDirectory, "state.json");
                    // A live helper process recorded in state.json also keeps the directory; a
                    // state missing either helper field does not.
                    if (File.Exists(statePath))
                    {
                        CaptureState state = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<CaptureState>(File.ReadAllText(statePath, Encoding.UTF8));
                        if (state != null && state.HelperPid != null && state.HelperStartUtcTicks != null &&
                            IsOwnerStillRunning(state.HelperPid.Value, state.HelperStartUtcTicks.Value)) continue;
                    }
                    if (!info.FullName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    string full = Path.GetFullPath(info.FullName);
                    // A directory is kept if a protected path equals it or lies inside it, so a
                    // pending capture in root\S\sub protects root\S.
                    if (protectedSessions.Any(delegate(string protectedPath)
                    {
                        return string.Equals(protectedPath, full, StringComparison.OrdinalIgnoreCase) ||
                               protectedPath.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                    })) continue;
                    // Deletion happens only once TryPreserveUserCaptureLogs returns true;
                    // otherwise the directory stays and is checked again on the next Run.
                    if (!MemoryCaptureController.TryPreserveUserCaptureLogs(full)) continue;
                    Directory.Delete(full, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidCastException) { }
                catch (KeyNotFoundException) { }
                catch (FormatException) { }
                catch (System.Security.SecurityException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// A process counts as alive only if the pid exists and its start time is within one second
        /// of the recorded UTC ticks; 0.4 s apart is the same process. A missing pid or an exited
        /// process returns false, while a Win32Exception returns true so the directory is kept.
        /// </summary>
        private static bool IsOwnerStillRunning(int pid, long expectedStartTicks)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                    return Math.Abs(process.StartTime.ToUniversalTime().Ticks - expectedStartTicks) < TimeSpan.TicksPerSecond;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return true; }
        }
        private static bool IsOwnedCapturePath(string path, string sessionDirectory)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string expected = Path.GetFullPath(sessionDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string actual = Path.GetFullPath(path);
                return actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase) && File.Exists(actual);
            }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
            catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Deletes only top-level files matching roshopwatcher-*.jsonl; nothing is removed if the
        /// directory is a reparse point, and files that are links or fail to delete are left in
        /// place.
        /// </summary>
        private static void DeleteDiagnosticLogs(string configuredPath)
        {
            if (string.IsNullOrWhiteSpace(configuredPath) || !Directory.Exists(configuredPath)) return;
            try
            {
                string path = Path.GetFullPath(configuredPath);
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
                foreach (string file in Directory.GetFiles(path, "roshopwatcher-*.jsonl", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                            File.Delete(file);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (System.Security.SecurityException) { }
        }
    }
}
