/*
 * Runs one elevated packet-capture session at a time and handles the captures it leaves behind.
 * Start creates a session folder named by a 32-hex-digit id under the capture runs root, writes
 * owner.json and a first state.json, and relaunches this executable with "runas" and helper
 * arguments. ReadState reads state.json, from the "protected" subfolder when it exists, and
 * GateHelperState checks it against whether the helper process is still running. The static
 * methods find completed captures whose client and helper have both exited, mark them processed,
 * and copy logs to the user's log folder before raw capture files are deleted. The sessionId field
 * is the shared state: Start sets it, the instance methods need it, and ReleaseSession clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client
{
    /// <summary>
    /// Holds at most one session; a non-empty sessionId means a helper was launched and has not
    /// been released.
    /// </summary>
    internal sealed class MemoryCaptureController
    {
        private readonly string dataRoot;
        private readonly string runsRoot;
        private readonly string executablePath;
        /// <summary>
        /// Set only after the helper launches, so a failed Start leaves HasSession false.
        /// </summary>
        private string sessionId;
        private Process helperProcess;
        /// <summary>
        /// Makes the initialization diagnostic get written at most once per session; Start resets
        /// it.
        /// </summary>
        private bool initializationFailureLogged;

        public MemoryCaptureController()
        {
            dataRoot = AppPaths.DefaultDataRoot;
            runsRoot = AppPaths.CaptureRunsRoot;
            executablePath = Application.ExecutablePath;
        }
        public bool HasSession { get { return !String.IsNullOrEmpty(sessionId); } }
        public string SessionId { get { return sessionId; } }

        public void Start()
        {
            // Refuses to start while a session is held, so the current session's id and helper
            // handle are not overwritten.
            if (HasSession) throw new InvalidOperationException("現在の記録が終了するまで次の測定を開始できません。");
            // This local shadows the field on purpose: the field is assigned only when the launch
            // succeeds.
            string sessionId = Guid.NewGuid().ToString("N");
            string directory = Path.Combine(runsRoot, sessionId);
            Directory.CreateDirectory(directory);
            ClientSettings settings = ClientSettingsStore.Load();
            // Start time in UTC ticks. With the PID, it identifies this client even if the PID is
            // later reused, because IsProcessAlive compares the two within one second.
            DateTime started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            string ownerPath = Path.Combine(directory, "owner.json");
            Dictionary<string, object> owner = new Dictionary<string, object>();
            owner.Add("schema", 1);
            owner.Add("owner", "RoShopWatcher.Client");
            owner.Add("session_id", sessionId);
            // Records the log setting as it was at start. TryPreserveOutboxFiles reads it back, so
            // a later change to the setting does not decide this run's outbox copies alone.
            owner.Add("keep_capture_logs", settings.SaveDiagnosticLogs);
            owner.Add("ro_traffic_only", settings.RoTrafficOnly);
            owner.Add("log_directory", settings.LogDirectory);
            owner.Add("parent_pid", Process.GetCurrentProcess().Id);
            owner.Add("parent_start_utc_ticks", started.Ticks);
            owner.Add("created_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            WriteJson(ownerPath, owner);
            // Written before the launch so that ReadState finds a state while the UAC prompt is
            // still open.
            WriteState(directory, new CaptureState { SessionId = sessionId, Status = "starting", Stage = "uac", Message = "PktMonの開始を準備しています。", StartedAtUtc = null });
            // The argument order must match what RunHelper checks: flag, 32-hex session id, parent
            // PID, and parent start ticks, all digits in invariant culture.
            string args = "--memory-capture-helper " + sessionId + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + " " + started.Ticks.ToString(CultureInfo.InvariantCulture);
            // UseShellExecute must be true for the "runas" verb to ask for elevation. The session
            // folder becomes the helper's working directory.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = directory
            };
            try
            {
                // If the user declines the elevation prompt, Process.Start throws, which lands in
                // the catch below.
                helperProcess = Process.Start(info);
                initializationFailureLogged = false;
                this.sessionId = sessionId;
            }
            catch
            {
                // Deletes the new folder only if its logs were preserved. IO and access errors are
                // swallowed so that the launch failure is the one rethrown.
                try
                {
                    if (TryPreserveUserCaptureLogs(directory))
                    {
                        TryDeleteCaptureFiles(directory);
                        if (Directory.Exists(directory)) Directory.Delete(directory, true);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
        }

        public void RequestStop()
        {
            if (!HasSession) return;
            string directory = GetSessionDirectory(sessionId);
            // Stop is signalled by a file in the session folder, not by acting on the elevated
            // process; the file's content is the session id.
            File.WriteAllText(Path.Combine(directory, "stop.request"), sessionId, new UTF8Encoding(false));
        }

        public CaptureState ReadState()
        {
            if (!HasSession) return null;
            string outputDirectory; string path;
            try
            {
                // A redirected "protected" folder raises SecurityException here, and that is
                // reported as a helper error instead of a state being read through it.
                outputDirectory = ResolveCaptureOutputDirectory(GetSessionDirectory(sessionId));
                path = Path.Combine(outputDirectory, "state.json");
            }
            catch (SecurityException)
            {
                return HelperExitedState();
            }
            // There is no state file yet. It still goes through the gate, so a helper that exited
            // without writing one is reported as an error rather than as waiting forever.
            if (!File.Exists(path)) return GateHelperState(new CaptureState { SessionId = sessionId, Status = "starting", Stage = "uac", Message = "管理者用処理の応答を待っています。" });
            try
            {
                // A file caught mid-replace (IOException) or unreadable JSON (ArgumentException
                // from the serializer) is treated as transient and reported as "starting/state".
                string json = File.ReadAllText(path, Encoding.UTF8);
                CaptureState state = new JavaScriptSerializer().Deserialize<CaptureState>(json);
                return GateHelperState(state);
            }
            catch (IOException) { return new CaptureState { SessionId = sessionId, Status = "starting", Stage = "state", Message = "記録状態を読み込んでいます。" }; }
            catch (ArgumentException) { return new CaptureState { SessionId = sessionId, Status = "starting", Stage = "state", Message = "記録状態を読み込んでいます。" }; }
        }

        /// <summary>
        /// Disposing the Process object only releases the handle; it does not end the helper.
        /// Clearing sessionId lets Start run again.
        /// </summary>
        public void ReleaseSession()
        {
            if (helperProcess != null)
            {
                helperProcess.Dispose();
                helperProcess = null;
            }
            sessionId = null;
        }

        private CaptureState HelperExitedState()
        {
            return new CaptureState { SessionId = sessionId, Status = "error", Stage = "helper", Message = "記録を安全に開始・完了できませんでした。保存先とアクセス権を確認してください。" };
        }

        /// <summary>
        /// Combines the reported state with the helper's liveness. Running and "complete" gives
        /// "converting/finalize". Exited with code 0 and "complete" returns the state unchanged.
        /// Exited with code 1 and "complete" gives HelperExitedState. Exited with a state of
        /// "error" returns that state, keeping the helper's own message.
        /// </summary>
        private CaptureState GateHelperState(CaptureState state)
        {
            if (helperProcess == null) return state;
            bool running; int? exitCode = null;
            // When the handle cannot answer HasExited, the method falls back to looking up the
            // PID: found counts as running, and ArgumentException counts as gone. exitCode then
            // stays null.
            try { running = !helperProcess.HasExited; if (!running) exitCode = helperProcess.ExitCode; }
            catch (Win32Exception)
            {
                try { using (Process.GetProcessById(helperProcess.Id)) running = true; }
                catch (ArgumentException) { running = false; }
            }
            // Only "complete" and "error" are final; any other status, or no state at all, means
            // the helper had more to do.
            bool terminalState = state != null && (state.Status == "complete" || state.Status == "error");
            // A final state is not trusted until the helper has also exited, because the helper
            // may still be writing or cleaning up.
            if (running && terminalState) return new CaptureState { SessionId = sessionId, Status = "converting", Stage = "finalize", Message = "管理者用処理の終了を確認しています。" };
            // The helper is gone and either failed by exit code or never reached a final state.
            if (!running && ((exitCode != null && exitCode.Value != 0) || !terminalState))
            {
                // Exit codes from 200000 up to, but not including, 207000 get one diagnostic write
                // per session, guarded by the flag.
                if (!initializationFailureLogged && exitCode != null && exitCode.Value >= 200000 && exitCode.Value < 207000)
                {
                    initializationFailureLogged = true;
                    MemoryCaptureHelper.WriteInitializationDiagnostic(exitCode.Value);
                }
                // Keeps the helper's own error details when it wrote some; otherwise gives the
                // generic helper failure.
                return state != null && state.Status == "error" ? state : HelperExitedState();
            }
            return state;
        }

        /// <summary>
        /// Acts only on folders with owner.json, which Start writes. It leaves legacy experiment
        /// folders alone, and deletes nothing unless the logs were preserved first.
        /// </summary>
        public void CleanupFailedSession()
        {
            if (!HasSession) return;
            string directory = GetSessionDirectory(sessionId);
            string ownerPath = Path.Combine(directory, "owner.json");
            if (!File.Exists(ownerPath)) return;
            if (ShouldKeepLegacyCaptureFiles(directory)) return;
            if (!TryPreserveUserCaptureLogs(directory)) return;
            TryDeleteCaptureFiles(directory);
            try { Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns the full paths of .pcapng files from finished sessions that no live client or
        /// helper owns, ordered oldest first by file creation time.
        /// </summary>
        public static List<string> FindPendingCompletedCaptures()
        {
            List<string> results = new List<string>();
            string root = Path.GetFullPath(AppPaths.CaptureRunsRoot);
            if (!Directory.Exists(root)) return results;
            foreach (string directory in Directory.GetDirectories(root))
            {
                // Any of the exceptions caught below skips only this folder, so one damaged
                // session does not stop the scan.
                try
                {
                    DirectoryInfo info = new DirectoryInfo(directory);
                    // Skips reparse points, and names that are not a 32-hex id as Start makes
                    // them.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || !Regex.IsMatch(info.Name, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase)) continue;
                    string ownerPath = Path.Combine(info.FullName, "owner.json");
                    string outputDirectory = ResolveCaptureOutputDirectory(info.FullName);
                    string statePath = Path.Combine(outputDirectory, "state.json");
                    // processed.json marks a capture already handled by MarkCaptureProcessed or
                    // DeleteFailedParseCapture.
                    if (!File.Exists(ownerPath) || !File.Exists(statePath) || File.Exists(Path.Combine(outputDirectory, "processed.json"))) continue;
                    Dictionary<string, object> owner = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(ownerPath, Encoding.UTF8));
                    // owner.json must name this client, and its session_id must equal the folder
                    // name.
                    if (owner == null || !String.Equals(Convert.ToString(owner["owner"]), "RoShopWatcher.Client", StringComparison.Ordinal) || !String.Equals(Convert.ToString(owner["session_id"]), info.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    int parentPid = Convert.ToInt32(owner["parent_pid"], CultureInfo.InvariantCulture); long parentStarted = Convert.ToInt64(owner["parent_start_utc_ticks"], CultureInfo.InvariantCulture);
                    // The client that started the capture is still running and will handle it
                    // itself.
                    if (IsProcessAlive(parentPid, parentStarted)) continue;
                    CaptureState state = new JavaScriptSerializer().Deserialize<CaptureState>(File.ReadAllText(statePath, Encoding.UTF8));
                    // Only "complete" captures count, and only when the pcapng path points to an
                    // existing file inside this session's output folder.
                    if (state == null || !String.Equals(state.Status, "complete", StringComparison.OrdinalIgnoreCase) || !IsOwnedCapturePath(state.PcapngPath, outputDirectory)) continue;
                    // The helper is checked only when the state recorded its PID and start time; a
                    // helper still running means the capture may not be finished.
                    if (state.HelperPid != null && state.HelperStartUtcTicks != null && IsProcessAlive(state.HelperPid.Value, state.HelperStartUtcTicks.Value)) continue;
                    results.Add(Path.GetFullPath(state.PcapngPath));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidCastException) { }
                catch (KeyNotFoundException) { }
                catch (FormatException) { }
                catch (SecurityException) { }
                catch (InvalidOperationException) { }
            }
            // Sorts by creation time, so the earliest capture is handled first.
            return results.OrderBy(delegate(string path) { return File.GetCreationTimeUtc(path); }).ToList<string>();
        }

        /// <summary>
        /// The check is made against the file's own parent folder, so it passes whenever the path
        /// is not blank and the file exists.
        /// </summary>
        public static void MarkCaptureProcessed(string pcapngPath, string result, int observations, int batches, int oversized)
        {
            string file = Path.GetFullPath(pcapngPath);
            string directory = Path.GetDirectoryName(file);
            if (!IsOwnedCapturePath(file, directory)) throw new SecurityException("捕捉ファイルの保存先が不正です。");
            // processed.json is written before any files are deleted, so the scan skips this
            // capture even if deletion stops partway. TryDeleteCaptureFiles may still keep the
            // files for a legacy folder or when preservation fails.
            WriteJson(Path.Combine(directory, "processed.json"), new Dictionary<string, object> { { "processed_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }, { "result", result }, { "observations", observations }, { "sendable_json_files", batches }, { "oversize_observations", oversized } });
            TryDeleteCaptureFiles(directory);
        }

        /// <summary>
        /// Returns true only if the pcapng is gone afterwards; false means preservation failed or
        /// the path was not an existing file.
        /// </summary>
        public static bool DeleteFailedParseCapture(string pcapngPath)
        {
            string file = Path.GetFullPath(pcapngPath);
            string directory = Path.GetDirectoryName(file);
            if (!IsOwnedCapturePath(file, directory)) return false;
            if (!TryPreserveUserCaptureLogs(directory)) return false;
            TryDeleteCaptureFiles(directory);
            // A failure to write processed.json is ignored; the result reflects only whether the
            // capture file was removed.
            try { WriteJson(Path.Combine(directory, "processed.json"), new Dictionary<string, object> { { "processed_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }, { "result", "parse_error_capture_deleted" } }); }
            catch { }
            return !File.Exists(file);
        }

        /// <summary>
        /// A trailing separator is appended so that, for example, "runs\abc" does not accept
        /// "runs\abcd\x.pcapng". The file must also exist, and path errors return false.
        /// </summary>
        private static bool IsOwnedCapturePath(string path, string sessionDirectory)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path) || String.IsNullOrWhiteSpace(sessionDirectory)) return false;
                string root = Path.GetFullPath(sessionDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string file = Path.GetFullPath(path);
                return file.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(file);
            }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
            catch (SecurityException) { return false; }
        }

        /// <summary>
        /// ArgumentException means no process has that PID, and InvalidOperationException means it
        /// exited during the query. Win32Exception, when its start time cannot be read, counts as
        /// alive so that a possibly owned capture is left alone.
        /// </summary>
        private static bool IsProcessAlive(int pid, long expectedStartTicks)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // A different start time means the PID was reused by another process, which
                    // counts as not alive. Another process's reading of it may differ by
                    // milliseconds, so within one second counts as the same.
                    return Math.Abs(process.StartTime.ToUniversalTime().Ticks - expectedStartTicks) < TimeSpan.TicksPerSecond;
                }
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return true; }
        }

        /// <summary>
        /// Returns 2 for any malformed command line. Otherwise it runs the helper with the id in
        /// lower case.
        /// </summary>
        internal static int RunHelper(string[] args)
        {
            if (args == null || args.Length != 4 || !String.Equals(args[0], "--memory-capture-helper", StringComparison.Ordinal)) return 2;
            int pid; long started;
            // NumberStyles.None rejects signs, spaces and separators, so the PID must be plain
            // positive digits and the ticks plain digits.
            if (!Regex.IsMatch(args[1] ?? String.Empty, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase) || !Int32.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0 || !Int64.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out started)) return 2;
            return MemoryCaptureHelper.Run(args[1].ToLowerInvariant(), pid, started);
        }

        internal static string GetSessionDirectory(string id)
        {
            // Only a 32-hex id is accepted, so the id cannot contain separators or "..".
            if (!Regex.IsMatch(id ?? String.Empty, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase)) throw new ArgumentException("記録IDが不正です。", "id");
            string root = Path.GetFullPath(AppPaths.CaptureRunsRoot);
            string candidate = Path.GetFullPath(Path.Combine(root, id));
            // The resolved folder must sit strictly under the runs root plus a separator.
            if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new SecurityException("記録フォルダーが許可範囲外です。");
            return candidate;
        }

        /// <summary>
        /// Maps "&lt;root&gt;\&lt;id&gt;\protected" to "&lt;root&gt;\&lt;id&gt;" and returns any
        /// other path unchanged. It throws if the folder above "protected" is not named by an id.
        /// </summary>
        internal static string CaptureControlDirectory(string directory)
        {
            string full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            if (Path.GetFileName(full) != "protected") return full;
            string parent = Path.GetDirectoryName(full);
            if (!Regex.IsMatch(Path.GetFileName(parent), "^[0-9a-f]{32}$", RegexOptions.IgnoreCase))
                throw new SecurityException("capture_directory_identity");
            return parent;
        }

        internal static string CaptureSessionId(string directory)
        {
            // The session id is the last segment of the control folder; a name that is not an id
            // throws.
            string sessionId = Path.GetFileName(CaptureControlDirectory(directory));
            if (!Regex.IsMatch(sessionId, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase))
                throw new SecurityException("capture_directory_identity");
            return sessionId;
        }

        /// <summary>
        /// Gives "&lt;control&gt;\protected" when that folder exists, otherwise the trimmed input
        /// path. For "&lt;root&gt;\&lt;id&gt;" with a protected subfolder, this gives
        /// "&lt;root&gt;\&lt;id&gt;\protected". A redirected protected folder throws instead.
        /// </summary>
        internal static string ResolveCaptureOutputDirectory(string directory)
        {
            string control = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string output = Path.Combine(CaptureControlDirectory(control), "protected");
            if (!Directory.Exists(output)) return control;
            if ((File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0)
                throw new SecurityException("capture_path_redirected");
            return output;
        }

        internal static void WriteState(string directory, CaptureState state)
        {
            // The keys spell CaptureState's property names, so that ReadState's
            // Deserialize<CaptureState> fills them back in.
            WriteJson(Path.Combine(directory, "state.json"), new Dictionary<string, object> { { "SessionId", state.SessionId }, { "Status", state.Status }, { "Stage", state.Stage }, { "Message", state.Message }, { "StartedAtUtc", state.StartedAtUtc }, { "StoppedAtUtc", state.StoppedAtUtc }, { "PcapngPath", state.PcapngPath }, { "PktmonExitCode", state.PktmonExitCode }, { "HelperPid", state.HelperPid }, { "HelperStartUtcTicks", state.HelperStartUtcTicks } });
        }

        internal static void WriteJson(string path, object value)
        {
            // Every JSON file in this class goes through this path: JavaScriptSerializer for the
            // text, then AtomicFile.Write to store it.
            string json = new JavaScriptSerializer().Serialize(value);
            AtomicFile.Write(path, json);
        }

        /// <summary>
        /// True means the folder may be cleaned: there is nothing to keep (no folder, a legacy
        /// experiment, logs disabled, no artifacts) or everything was copied. False means keep the
        /// files. Only the listed exception types become false.
        /// </summary>
        internal static bool TryPreserveUserCaptureLogs(string directory)
        {
            try
            {
                // Legacy experiment folders report true here; ShouldKeepLegacyCaptureFiles decides
                // separately whether to keep them.
                if (!Directory.Exists(directory) || File.Exists(Path.Combine(directory, "experiment.json")))
                    return true;
                // controlDirectory here holds the output folder, which is the protected subfolder
                // when it exists. CaptureSessionId maps it back to the id.
                string controlDirectory = ResolveCaptureOutputDirectory(directory);
                string sessionId = CaptureSessionId(controlDirectory);
                if (!Regex.IsMatch(sessionId, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase)
                    || (File.GetAttributes(controlDirectory) & FileAttributes.ReparsePoint) != 0)
                    return false;

                // owner.json is read from that same folder. If it is missing, the IOException is
                // caught below and returns false.
                Dictionary<string, object> owner = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(controlDirectory, "owner.json"), Encoding.UTF8));
                if (Convert.ToString(owner["owner"]) != "RoShopWatcher.Client" || Convert.ToString(owner["session_id"]) != sessionId)
                    return false;
                ClientSettings settings = ClientSettingsStore.Load();
                // With diagnostic logs turned off there is nothing to keep, so deletion may go
                // ahead.
                if (!settings.SaveDiagnosticLogs)
                    return true;

                string destinationParent = settings.LogDirectory;
                if (String.IsNullOrWhiteSpace(destinationParent))
                    destinationParent = ClientSettings.CreateDefault().LogDirectory;

                // Only top-level files are taken: trace and capture files, the listed JSON files,
                // and pktmon-status, -start or -stop text output.
                List<string> artifacts = Directory.GetFiles(controlDirectory, "*", SearchOption.TopDirectoryOnly)
                    .Where(delegate(string path)
                    {
                        return String.Equals(Path.GetExtension(path), ".etl", StringComparison.OrdinalIgnoreCase)
                            || String.Equals(Path.GetExtension(path), ".pcapng", StringComparison.OrdinalIgnoreCase)
                            || Path.GetFileName(path) == "memory-samples.json"
                            || Path.GetFileName(path) == "ro-filter.json"
                            || Path.GetFileName(path) == "state.json"
                            || Path.GetFileName(path) == "helper-diagnostics.jsonl"
                            || Regex.IsMatch(Path.GetFileName(path), "^pktmon-(?:status|start|stop)\\.txt$");
                    }).ToList<string>();
                if (artifacts.Count == 0)
                    return true;

                // The destination is "<log folder>\memory-run-<id>". A destination inside the
                // capture folder is refused, because it would be deleted along with it.
                string destination = Path.GetFullPath(Path.Combine(destinationParent, "memory-run-" + sessionId));
                if (destination.StartsWith(controlDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;
                Directory.CreateDirectory(destination);
                if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                    return false;
                // Metadata is added even when the filter above did not match it; Contains prevents
                // duplicates for files already selected.
                foreach (string name in new string[] { "owner.json", "state.json", "processed.json", "ro-filter.json" })
                {
                    string protectedMetadata = Path.Combine(controlDirectory, name);
                    if (File.Exists(protectedMetadata) && !artifacts.Contains(protectedMetadata))
                        artifacts.Add(protectedMetadata);
                }
                foreach (string path in artifacts)
                {
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                        return false;
                    string target = Path.Combine(destination, Path.GetFileName(path));
                    // An existing raw file (.etl, .pcapng or memory-samples.json) with the same
                    // SHA-256 is skipped. A different one returns false instead of overwriting an
                    // earlier copy. Other files are overwritten.
                    if (File.Exists(target))
                    {
                        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                            return false;
                        if (Path.GetExtension(path) == ".etl" || Path.GetExtension(path) == ".pcapng" || Path.GetFileName(path) == "memory-samples.json")
                        {
                            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                            using (FileStream existing = File.OpenRead(path))
                            using (FileStream candidate = File.OpenRead(target))
                            {
                                if (!hash.ComputeHash(existing).SequenceEqual(hash.ComputeHash(candidate)))
                                    return false;
                            }
                            continue;
                        }
                    }
                    File.Copy(path, target, true);
                }
                // Adds a summary, with ro_only taken from owner.json and false if that key is
                // absent.
                WriteJson(Path.Combine(destination, "capture-log.json"), new Dictionary<string, object>
                {
                    { "mode", "memory" },
                    { "session_id", sessionId },
                    { "ro_only", owner.ContainsKey("ro_traffic_only") && Convert.ToBoolean(owner["ro_traffic_only"]) },
                    { "saved_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "raw_capture_local_only", true }
                });
                return true;
            }
            catch (Exception ex)
            {
                // Expected file, access, parse and missing-key errors mean "do not delete";
                // anything else propagates.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException
                    || ex is ArgumentException || ex is KeyNotFoundException)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Copies outbox submission files into "&lt;run&gt;\submissions" inside the run log folder
        /// made by TryPreserveUserCaptureLogs. It returns true when logging is off or there are no
        /// files, and false on any rule violation.
        /// </summary>
        internal static bool TryPreserveOutboxFiles(
            string captureDirectory, IEnumerable<string> outboxFiles, ClientSettings settings)
        {
            if (settings == null || !settings.SaveDiagnosticLogs)
                return true;
            if (outboxFiles == null)
                return true;

            try
            {
                string outbox = Path.GetFullPath(LocalOutbox.DefaultDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string runsRoot = Path.GetFullPath(AppPaths.CaptureRunsRoot)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The capture folder must lie under the runs root and must not be a reparse point.
                string source = Path.GetFullPath(captureDirectory).TrimEnd(Path.DirectorySeparatorChar);
                if (!source.StartsWith(runsRoot, StringComparison.OrdinalIgnoreCase)
                    || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                    return false;

                string sessionId = CaptureSessionId(source);
                if (!Regex.IsMatch(sessionId, "^[0-9a-f]{32}$", RegexOptions.IgnoreCase))
                    return false;
                string ownerPath = Path.Combine(source, "owner.json");
                if (!File.Exists(ownerPath) || (File.GetAttributes(ownerPath) & FileAttributes.ReparsePoint) != 0)
                    return false;
                Dictionary<string, object> owner = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(ownerPath, Encoding.UTF8));
                if (owner == null
                    || Convert.ToString(owner["owner"]) != "RoShopWatcher.Client"
                    || Convert.ToString(owner["session_id"]) != sessionId)
                    return false;
                // Both the current setting and the one recorded at start must allow logs; if
                // either is off, there is nothing to copy.
                if (!owner.ContainsKey("keep_capture_logs")
                    || !Convert.ToBoolean(owner["keep_capture_logs"]))
                    return true;

                string parent = settings.LogDirectory;
                if (String.IsNullOrWhiteSpace(parent))
                    parent = ClientSettings.CreateDefault().LogDirectory;
                string run = Path.GetFullPath(Path.Combine(parent, "memory-run-" + sessionId));
                if (run.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return false;
                // The run folder must already exist; it is not created here, so submissions are
                // added only beside preserved capture logs.
                if (!Directory.Exists(run)
                    || (File.GetAttributes(run) & FileAttributes.ReparsePoint) != 0)
                    return false;
                string submissions = Path.Combine(run, "submissions");
                Directory.CreateDirectory(submissions);
                if ((File.GetAttributes(submissions) & FileAttributes.ReparsePoint) != 0)
                    return false;

                foreach (string candidate in outboxFiles)
                {
                    string file = Path.GetFullPath(candidate);
                    // Each file must resolve inside the outbox folder, exist, and not be a reparse
                    // point. The first bad file stops the whole copy.
                    if (!file.StartsWith(outbox, StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(file)
                        || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                        return false;
                    string name = Path.GetFileName(file);
                    // Accepts names such as "pending-<32 to 64 hex>-007-<32 hex>.json", with
                    // "oversize" as the other prefix.
                    if (!Regex.IsMatch(name, "^(?:pending|oversize)-[0-9a-f]{32,64}-[0-9]{3}-[0-9a-f]{32}\\.json$", RegexOptions.IgnoreCase))
                        return false;
                    string target = Path.Combine(submissions, name);
                    // An identical file already there is skipped; a different one returns false
                    // rather than being replaced.
                    if (File.Exists(target))
                    {
                        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                            return false;
                        using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                        using (FileStream existing = File.OpenRead(file))
                        using (FileStream candidateStream = File.OpenRead(target))
                        {
                            if (!hash.ComputeHash(existing).SequenceEqual(hash.ComputeHash(candidateStream)))
                                return false;
                        }
                        continue;
                    }
                    // Copies to a unique temporary name, then moves it, so the final name appears
                    // only with complete content. Move fails if the target appeared in between,
                    // and the finally block removes any leftover temp file.
                    string temp = target + ".tmp-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.Copy(file, temp, false);
                        File.Move(temp, target);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is UnauthorizedAccessException || ex is SecurityException
                    || ex is ArgumentException || ex is KeyNotFoundException
                    || ex is InvalidCastException || ex is FormatException)
                    return false;
                throw;
            }
        }

        internal static void TryDeleteCaptureFiles(string directory)
        {
            // Nothing is deleted for legacy experiment folders or when logs could not be
            // preserved.
            if (ShouldKeepLegacyCaptureFiles(directory)) return;
            if (!TryPreserveUserCaptureLogs(directory)) return;
            try
            {
                string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string allowedRoot = Path.GetFullPath(AppPaths.CaptureRunsRoot) + Path.DirectorySeparatorChar;
                // The folder must be under the runs root and must exist.
                if (!root.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(directory)) return;
                // Patterns are applied to this folder and all its subfolders, so files in
                // "protected" are removed too. The session's JSON metadata other than the listed
                // names stays.
                foreach (string pattern in new string[] { "*.etl", "*.pcapng", "PktMon.etl", "ro-filter.json", "memory-status.json", "memory-status.json.tmp", "memory-samples.json", "memory-samples.json.tmp" })
                {
                    foreach (string file in Directory.GetFiles(directory, pattern, SearchOption.AllDirectories))
                    {
                        string full = Path.GetFullPath(file);
                        // Only files that resolve under the session folder are deleted; IO and
                        // access errors stop the loop quietly.
                        if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) File.Delete(full);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// A folder with experiment.json but no experiment-preserved.json is a legacy experiment
        /// whose files are kept as they are.
        /// </summary>
        internal static bool ShouldKeepLegacyCaptureFiles(string directory)
        {
            return File.Exists(Path.Combine(directory, "experiment.json"))
                && !File.Exists(Path.Combine(directory, "experiment-preserved.json"));
        }

        private static void TryDeleteDirectoryIfEmpty(string directory)
        {
            try { if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
