/*
 * Runs Windows pktmon.exe as a child process to capture network traffic in memory log mode, for
 * one of two jobs. One is a discovery capture of up to 60 seconds that pairs packet-level map
 * events with strings read through a memory discovery session. The other is a helper capture of up
 * to MaximumCaptureSeconds that ends as a PCAPNG file. Both follow the same order: confirm PktMon
 * is idle, start it, check that the running logger and its filters are still the ones created
 * here, and only then stop, check loss counters and convert the ETL. RoConnectionFilter limits
 * capture to one Ragexe process's TCP connections and keeps a recovery record so the next run can
 * remove filters left behind. Progress, reports and failures go to JSON files, with error messages
 * reduced to short codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RoShopWatcher.Client {
    internal static class MemoryCaptureHelper {
        /// <summary>
        /// Shared instance used to read state.json and to serialize diagnostic lines; it keeps the
        /// default JSON length limit, unlike the report writers that raise it explicitly.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Upper bound for one helper capture; both the helper's wait-loop deadline and
        /// RoConnectionFilter's capture deadline are derived from it, so changing it moves both.
        /// </summary>
        private const int MaximumCaptureSeconds = 300;
        /// <summary>
        /// Sent to pktmon as --file-size for the memory buffer and reused by VerifyCaptureHealth as
        /// the largest "Used memory" value it accepts, which keeps the two limits in step.
        /// </summary>
        private const int PktmonBufferSizeMb = 128;
        /// <summary>
        /// Set only by Run and never cleared; while true, WriteDiagnostic writes into the session
        /// directory instead of the user's log directory.
        /// </summary>
        private static volatile bool isPrivilegedHelper;
        /// <summary>
        /// Session directory for helper diagnostics while Run is active; once Run's finally clears
        /// it, helper diagnostics are skipped.
        /// </summary>
        private static volatile string helperDiagnosticDirectory;

        /// <summary>
        /// Returns DiscoveryMatcher's result for a capture of at most 60 seconds. While PktMon
        /// records, map strings are snapshotted every 500 ms, and any address whose text differs
        /// from the previous snapshot becomes a candidate. Each ownership sample then reads all
        /// candidates together with the session's flow set. After the stop, the ETL is converted to
        /// PCAPNG, map events are parsed from it and matched against the sampled frames. Cancelling
        /// stop raises OperationCanceledException, while finishRequested only ends sampling early
        /// and analysis still runs.
        /// </summary>
        internal static DiscoveryResult DiscoverProfile(
            MemoryProfileDiscoverySession memory,
            Action<string> status,
            Action<string> sampleStatus,
            CancellationToken stop,
            Func<bool> finishRequested,
            bool saveDiagnostic = false
        ) {
            stop.ThrowIfCancellationRequested();
            // The 32-character hex id names the session folder and is used as the session id
            // everywhere below.
            string id = Guid.NewGuid().ToString("N");
            string probeRoot = Path.Combine(AppPaths.DefaultDataRoot, "profile-discovery");
            string ownership = Path.Combine(probeRoot, id);
            // Creates only the shared profile-discovery parent; the per-session folder itself is
            // passed to CreateProtectedDirectory with the current user's directory policy.
            Directory.CreateDirectory(Path.GetDirectoryName(ownership));
            var protection = SecureCaptureSession.CreateProtectedDirectory(
                ownership,
                SecureCaptureSession.DirectoryPolicy(SecureCaptureSession.CurrentUser())
            );
            var current = Process.GetCurrentProcess();
            // Records this process's id and UTC start ticks; the same pair goes to Acquire, so the
            // session is tied to this process instance and not to a reusable PID alone.
            MemoryCaptureController.WriteJson(Path.Combine(ownership, "owner.json"), new {
                owner = "RoShopWatcher.Client",
                session_id = id,
                parent_pid = current.Id,
                parent_start_utc_ticks = current.StartTime.ToUniversalTime().Ticks
            });
            try {
                using (var initialSession = SecureCaptureSession.Acquire(ownership, id, current.Id, current.StartTime.ToUniversalTime().Ticks)) {
                    string directory = initialSession.DirectoryPath;
                    string pktmon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pktmon.exe");
                    CommandResult idleProbe = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                    // Refuses to start unless pktmon's status output is recognisably idle, so an
                    // unparseable reply or an existing capture run by another tool is never taken
                    // over.
                    if (idleProbe.ExitCode != 0 || !IsConfirmedIdle(idleProbe.Output)) {
                        throw new InvalidOperationException("他のパケット取得が動作中です。終了してから再試行してください。");
                    }
                    var ownershipSamples = new List<DiscoveryFlowSample>();
                    var frames = new List<DiscoveryFrame>();
                    var events = new List<DiscoveryMapEvent>();
                    var matchDecisions = new List<object>();
                    var parserDiagnostics = new List<object>();
                    string diagnostic = Path.Combine(directory, "diagnostic.json");
                    // The outcome, error, stage and flag locals feed the diagnostic report written
                    // in finally; stage advances prepare, capture, convert, match so the report
                    // shows where a failure happened.
                    string outcome = "error";
                    string error = "";
                    string stage = "prepare";
                    bool healthPassed = false;
                    bool captureStarted = false;
                    // Built from a fresh ClientSettings rather than the stored settings, and
                    // prepared unconditionally, so discovery always restricts capture to the
                    // single Ragexe process's TCP connections.
                    var roFilter = new RoConnectionFilter(directory, id, new ClientSettings());
                    try {
                        roFilter.Prepare();
                        stage = "capture";
                        string etl = Path.Combine(directory, "discovery.etl");
                        // The ETL path must be bound before start, because OwnsLogger denies
                        // ownership while no path has been bound.
                        roFilter.BindPath(etl);
                        // Uses the same start arguments as the helper capture: memory log mode
                        // with a buffer of PktmonBufferSizeMb.
                        CommandResult start = RunPktmon(pktmon, directory, new[] {
                            "start", "--capture", "--comp", "nics", "--type", "all", "--pkt-size", "0", "--flags", "0x033",
                            "--file-size", PktmonBufferSizeMb.ToString(CultureInfo.InvariantCulture), "--log-mode", "memory", "--file-name", etl
                        }, 45);
                        if (start.ExitCode != 0) throw new InvalidOperationException("パケット受信を開始できませんでした。");
                        // Set only after a successful start, so finally stops PktMon only if this
                        // method started it; ConfirmLogger then stores the ETW logger identity
                        // that every later ownership check compares against.
                        captureStarted = true;
                        roFilter.ConfirmLogger();
                        var started = Stopwatch.StartNew();
                        // Addresses whose map string has differed between two consecutive
                        // snapshots; the set only grows and is capped at 4096 below.
                        var changed = new HashSet<long>();
                        var sampleClock = Stopwatch.StartNew();
                        long nextOwnership = 0;
                        // Throttled sampler that returns at once unless 100 ms have passed since
                        // its last run; callers set nextOwnership to 0 to force a run. It always
                        // records a flow set. When candidates exist it also reads every candidate
                        // string, stripping ".gat" so "town.gat" becomes "town" and storing "" for
                        // unreadable addresses, then takes a second flow set. The frame keeps its
                        // flows only when both sets are equal, otherwise it gets an empty set.
                        Action sampleOwnership = () => {
                            if (sampleClock.ElapsedMilliseconds < nextOwnership) return;
                            memory.Revalidate(false);
                            DateTime began = DateTime.UtcNow;
                            HashSet<string> flows = memory.Flows();
                            DateTime ended = DateTime.UtcNow;
                            ownershipSamples.Add(new DiscoveryFlowSample { Began = began, Ended = ended, Flows = flows });
                            if (changed.Count > 0) {
                                var values = new Dictionary<long, string>();
                                foreach (long address in changed) {
                                    try {
                                        string text = memory.ReadString(address);
                                        if (text.EndsWith(".gat", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 4);
                                        values[address] = text;
                                    } catch (System.ComponentModel.Win32Exception) {
                                        values[address] = "";
                                    } catch (InvalidDataException) {
                                        values[address] = "";
                                    }
                                }
                                DateTime closeBegan = DateTime.UtcNow;
                                HashSet<string> closeFlows = memory.Flows();
                                DateTime closeEnded = DateTime.UtcNow;
                                memory.Revalidate(false);
                                ownershipSamples.Add(new DiscoveryFlowSample { Began = closeBegan, Ended = closeEnded, Flows = closeFlows });
                                bool stable = flows.SetEquals(closeFlows);
                                frames.Add(new DiscoveryFrame {
                                    Began = began, Ended = closeEnded, TotalCandidates = changed.Count, OwnershipStable = stable,
                                    Flows = stable ? closeFlows : new HashSet<string>(), Values = values
                                });
                            }
                            nextOwnership = sampleClock.ElapsedMilliseconds + 100;
                        };
                        // The first snapshot is the comparison baseline; the sampler is passed in
                        // as a callback, and changed is handed to SeedInitialCandidates together
                        // with the known map names.
                        Dictionary<long, string> before = memory.SnapshotMaps(sampleOwnership);
                        DiscoveryMatcher.SeedInitialCandidates(before, DiscoveryMatcher.KnownMapNames(), changed);
                        // Forces a sample right after seeding so the first frame reflects the
                        // seeded candidates.
                        nextOwnership = 0;
                        sampleOwnership();
                        long nextCandidateScan = 0;
                        // Sampling ends after 60 s, on cancellation or when finishRequested
                        // returns true; cancellation is only raised later, after PktMon has been
                        // stopped and checked.
                        while (started.Elapsed.TotalSeconds < 60 && !stop.IsCancellationRequested && !finishRequested()) {
                            sampleOwnership();
                            // A true result means tracking ended, either by failure or by a new
                            // connection near the deadline, and discovery treats both as fatal.
                            if (roFilter.Poll()) throw new InvalidOperationException("RO接続の追跡が終了しました。再試行してください。");
                            // Candidate scan every 500 ms: an address joins changed if it is new
                            // or its text differs from the previous scan, for example "town" at
                            // one scan and "field" at the next.
                            if (started.ElapsedMilliseconds >= nextCandidateScan) {
                                var snapshot = memory.SnapshotMaps(sampleOwnership);
                                memory.Revalidate(false);
                                foreach (KeyValuePair<long, string> value in snapshot) {
                                    string old;
                                    if (!before.TryGetValue(value.Key, out old) || old != value.Value) changed.Add(value.Key);
                                }
                                // Aborts once more than 4096 addresses have changed, which bounds
                                // the string reads done by each sample.
                                if (changed.Count > 4096) throw new InvalidDataException("変化する候補位置が多すぎます。もう一度確認してください。");
                                nextOwnership = 0;
                                sampleOwnership();
                                // Comparison moves to the latest scan rather than the first
                                // baseline, so a value that changes and changes back is still
                                // caught at its first change.
                                before = snapshot;
                                nextCandidateScan = started.ElapsedMilliseconds + 500;
                                // Whole seconds left, clamped at zero; at 12.7 s elapsed, (int)
                                // gives 12 and the message shows 48.
                                status("マップ移動してください。残り " + Math.Max(0, 60 - (int)started.Elapsed.TotalSeconds)
                                    + " 秒（パケットマップは停止後に解析）");
                                // Preview of at most 12 changed values that are at least three
                                // characters long and contain a lowercase ASCII letter, each shown
                                // as "value @0x" plus the hex address.
                                if (sampleStatus != null) sampleStatus(string.Join(", ",
                                    snapshot.Where(v => changed.Contains(v.Key) && v.Value.Length >= 3
                                        && v.Value.Any(c => c >= 'a' && c <= 'z'))
                                        .Take(12).Select(v => v.Value + " @0x" + v.Key.ToString("x"))));
                            }
                            Thread.Sleep(100);
                        }
                        CommandResult healthFinal = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                        // Ownership is checked before stopping; if the logger or filters no longer
                        // match, nothing is stopped here and the finally block's own probe
                        // decides.
                        if (healthFinal.ExitCode != 0 || !roFilter.OwnsLogger(healthFinal.Output)) throw new InvalidOperationException("取得処理の所有状態を確認できません。");

                        CommandResult stopCommand = RunPktmon(pktmon, directory, new[] { "stop" }, 60);
                        if (stopCommand.ExitCode != 0) throw new InvalidOperationException("パケット受信を停止できません。");
                        captureStarted = false;
                        // After stop, PktMon must report idle again, or the run aborts before any
                        // conversion.
                        CommandResult stoppedState = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                        if (stoppedState.ExitCode != 0 || !IsConfirmedIdle(stoppedState.Output))
                            throw new InvalidOperationException("停止を確認できません。再試行せず取得状態を確認してください。");
                        // Loss and memory counters come from the status taken while the capture
                        // was still running.
                        VerifyCaptureHealth(healthFinal.Output);
                        healthPassed = true;

                        // Cancellation is honoured only here, so a cancel never skips the stop and
                        // idle check above.
                        stop.ThrowIfCancellationRequested();
                        status("受信停止。マップ名とメモリ候補を照合しています…");

                        stage = "convert";
                        // ResolveEtl requires exactly one .etl file in the session directory and,
                        // if pktmon printed a path on stop, that it is the same file.
                        string stopEtl = ResolveEtl(directory, stopCommand.Output);
                        string pcap = Path.Combine(directory, "discovery.pcapng");
                        CommandResult convert = RunPktmon(pktmon, directory, new[] { "etl2pcap", stopEtl, "--out", pcap }, 120);
                        if (convert.ExitCode != 0) throw new InvalidOperationException("パケットを解析用に変換できません。");

                        stage = "match";
                        events = PcapngParser.ReadDiscoveryMaps(pcap, parserDiagnostics);
                        // matchDecisions is filled by the matcher only for the diagnostic report;
                        // ownershipSamples lets it relate flows to sample times.
                        DiscoveryResult discovered = DiscoveryMatcher.Match(events, frames, matchDecisions, ownershipSamples);
                        // The diagnostic path is exposed only when the report will actually be
                        // written.
                        discovered.DiagnosticPath = saveDiagnostic ? diagnostic : null;
                        memory.Revalidate(true);
                        outcome = "complete";
                        return discovered;
                    } catch (OperationCanceledException) {
                        outcome = "cancelled";
                        throw;
                    } catch (Exception caught) {
                        // Only the exception type name reaches the report, never its message.
                        error = caught.GetType().Name;
                        throw;
                    } finally {
                        // Never leave PktMon capturing after any cancellation or exception.
                        bool captureStopped = !captureStarted;
                        try {
                            // Stops PktMon only when status still shows this session's logger and
                            // filters; if not, capture is left running, captureStopped stays false
                            // and every file is kept.
                            if (captureStarted) {
                                CommandResult probe = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                                if (probe.ExitCode == 0 && roFilter.OwnsLogger(probe.Output)) {
                                    CommandResult finalStop = RunPktmon(pktmon, directory, new[] { "stop" }, 60);
                                    CommandResult finalStatus = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                                    captureStopped = finalStop.ExitCode == 0 && finalStatus.ExitCode == 0
                                        && IsConfirmedIdle(finalStatus.Output);
                                }
                            }
                            // Disposing removes the installed RO filters when they are still
                            // owned, otherwise it preserves them and leaves the recovery record
                            // pending.
                            roFilter.Dispose();
                        } finally {
                            try {
                                if (saveDiagnostic) {
                                    // Map names seen in packets; they decide which candidate
                                    // values are named in the report and which become "<other>".
                                    var names = new HashSet<string>(events.Select(e => e.Name));
                                    // Every distinct flow string gets an index, so the report
                                    // refers to flows by position; with flows "a","b" in frames
                                    // and "b" in events, "a" is 0 and "b" is 1.
                                    List<string> flowIds = frames.SelectMany(v => v.Flows)
                                        .Concat(ownershipSamples.SelectMany(v => v.Flows))
                                        .Concat(events.Select(e => e.Flow))
                                        .Distinct().ToList();
                                    // Frame values are ordered with known map names first, cut to
                                    // 1024 per frame, and any other text is written as "<other>"
                                    // next to its hex address.
                                    var report = new {
                                        schema = 6,
                                        sampling = "initial_map_seed_and_candidate_reads",
                                        ownership_samples = ownershipSamples.Select(v => new {
                                            began_utc = v.Began.ToString("o"),
                                            ended_utc = v.Ended.ToString("o"),
                                            flows = v.Flows.Select(x => flowIds.IndexOf(x)).ToArray()
                                        }).ToArray(),
                                        outcome,
                                        stage,
                                        error_kind = error,
                                        capture_stopped = captureStopped,
                                        health_passed = healthPassed,
                                        parser = parserDiagnostics,
                                        events = events.Select(e => new {
                                            map = e.Name,
                                            at_utc = e.AtUtc.ToString("o"),
                                            flow = flowIds.IndexOf(e.Flow)
                                        }).ToArray(),
                                        match_decisions = matchDecisions,
                                        frames = frames.Select(v => new {
                                            began_utc = v.Began.ToString("o"),
                                            ended_utc = v.Ended.ToString("o"),
                                            snapshot_candidates = v.TotalCandidates,
                                            ownership_stable = v.OwnershipStable,
                                            flows = v.Flows.Select(x => flowIds.IndexOf(x)).ToArray(),
                                            candidate_count = v.Values.Count,
                                            values = v.Values.OrderByDescending(x => names.Contains(x.Value)).Take(1024)
                                                .Select(x => new {
                                                    rva = "0x" + x.Key.ToString("x"),
                                                    map = names.Contains(x.Value) ? x.Value : "<other>"
                                                }).ToArray()
                                        }).ToArray()
                                    };
                                    // The length cap is raised to 16 MB because frame lists can be
                                    // large.
                                    AtomicFile.Write(diagnostic, new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(report));
                                    status("診断ログ保存先: " + diagnostic);
                                }
                            } finally {
                                // Capture files are deleted only once PktMon is known to be
                                // stopped; diagnostic.json is kept only when it was requested.
                                if (captureStopped) {
                                    foreach (string file in Directory.GetFiles(directory)) {
                                        if (!saveDiagnostic || Path.GetFileName(file) != "diagnostic.json") File.Delete(file);
                                    }
                                }
                            }
                        }
                        // Because this throw happens in finally, it replaces any exception or
                        // return value that was leaving the try block.
                        if (!captureStopped) {
                            throw new InvalidOperationException("停止を確認できません。一時ファイルは削除せず保持しました。");
                        }
                    }
                }
            } finally {
                // Releases the Process handle and the directory protection whether the session
                // succeeded or not.
                current.Dispose();
                protection.Dispose();
            }
        }
        
        /// <summary>
        /// Helper entry point for one capture session. It returns 0 on success and 1 on any failure
        /// after the session was acquired, or when releasing the session fails. If acquisition
        /// itself fails, it returns SecureCaptureSession.FailureExitCode's value instead. Failures
        /// are reported through state.json and diagnostics, never by throwing.
        /// </summary>
        public static int Run(
            string sessionId,
            int parentPid,
            long parentStartTicks
        ) {
            string directory = null;
            int result = 1;
            SecureCaptureSession session = null;
            // Marked before anything can fail, so every diagnostic from this process goes to the
            // session directory.
            isPrivilegedHelper = true;
            bool captureStarted = false;
            try {
                directory = MemoryCaptureController.GetSessionDirectory(sessionId);
                session = SecureCaptureSession.Acquire(directory, sessionId, parentPid, parentStartTicks);
                // From here on the session's own directory path is used instead of the one
                // computed from the id.
                directory = session.DirectoryPath;
                helperDiagnosticDirectory = directory;
                WriteState(directory, "starting", "checking_pktmon", "PktMonの状態を確認しています。", null, null, null, null);
                // The callback lets the catch below know whether PktMon may have been left running
                // by this session.
                RunCapture(sessionId, directory, parentPid, parentStartTicks, active => { captureStarted = active; });
                result = 0;
            } catch (Exception ex) {
                try {
                    // Without a session there is no directory to report into, so the exit code
                    // alone carries the failure; the finally still runs.
                    if (session == null) return SecureCaptureSession.FailureExitCode(ex);
                    // This unconditional stop runs only while captureStarted is true;
                    // RunCaptureWithMemory clears it after stopping PktMon or after deciding the
                    // logger is not its own, so a replaced logger is not stopped here.
                    if (captureStarted) {
                        string pktmon = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                            "System32", "pktmon.exe"
                        );
                        try { RunPktmon(pktmon, directory, new[] { "stop" }, 60); } catch {}
                    }
                    // The last written state supplies the stage, start time and exit code, so the
                    // error state keeps them.
                    CaptureState current = ReadState(directory);
                    WriteDiagnostic(ex, current);
                    string message = "記録に失敗しました。詳細は保存先のエラーログを確認してください。";
                    // Known message codes get specific user messages;
                    // DescribeRoTrafficFilterFailure may then replace the message for filter
                    // failures.
                    if (ex.Message == "pktmon_state_not_confirmed_idle") {
                        message = "PktMonが停止していないため開始できません。前回の記録が残っている場合は停止してから再開してください。";
                    }
                    DescribeRoTrafficFilterFailure(directory, ex, ref message);
                    WriteState(
                        directory, "error", current == null ? "capture" : current.Stage, message,
                        current == null ? null : current.StartedAtUtc,
                        DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), null,
                        current == null ? null : current.PktmonExitCode
                    );
                } catch {}
            } finally {
                helperDiagnosticDirectory = null;
                // If releasing the session fails, even a successful capture ends with exit code 1.
                if (session != null) try {
                    session.Dispose();
                } catch {
                    result = 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Runs a MemorySampler for the whole capture and publishes its first status before any
        /// PktMon command; it is disposed however RunCaptureWithMemory ends.
        /// </summary>
        private static void RunCapture(
            string sessionId,
            string directory,
            int parentPid,
            long parentStartTicks,
            Action<bool> captureStateChanged
        ) {
            using (var memory = new MemorySampler()) {
                memory.Start();
                memory.PublishStatus(directory);
                RunCaptureWithMemory(
                    sessionId,
                    directory,
                    parentPid,
                    parentStartTicks,
                    captureStateChanged,
                    memory
                );
            }
        }

        /// <summary>
        /// Runs a helper capture in this order: idle check, filter setup, start, memory-mode check,
        /// wait loop, health and ownership check, stop, idle check, ETL resolution, stability wait,
        /// statistics and PCAPNG conversion. Each exception message is a short code that Run turns
        /// into a user message. captureStateChanged reports when this code becomes, or stops being,
        /// responsible for stopping PktMon.
        /// </summary>
        private static void RunCaptureWithMemory(
            string sessionId,
            string directory,
            int parentPid,
            long parentStartTicks,
            Action<bool> captureStateChanged,
            MemorySampler memory
        ) {
            string pktmon = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "pktmon.exe"
            );
            // Without pktmon.exe the capture fails with a code before anything is started.
            if (!File.Exists(pktmon)) throw new InvalidOperationException("pktmon_unavailable");

            CommandResult probe = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 30);
            if (probe.ExitCode != 0 || !IsConfirmedIdle(probe.Output)) {
                throw new InvalidOperationException("pktmon_state_not_confirmed_idle");
            }

            // Defaults used when RO-only capture is off: no filter, a generic message and 250 ms
            // polling; ownRoTrafficFilter tells finally whether it still has to stop PktMon
            // itself.
            IDisposable trafficFilter = null;
            string trafficFilterMessage = "PktMon memory方式で測定しています。";
            int trafficFilterPollMilliseconds = 250;
            bool ownRoTrafficFilter = false;
            try {
                // May remove leftover filters, install RO filters and replace the message and poll
                // interval; it throws cleanup codes before any capture starts.
                ConfigureRoTrafficFilter(
                    directory,
                    sessionId,
                    ref trafficFilter,
                    ref trafficFilterMessage,
                    ref trafficFilterPollMilliseconds
                );
                DateTime capturedAt = DateTime.UtcNow;
                string stamp = capturedAt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                // Name is "ro_", the UTC stamp and the first eight session id characters, for
                // example ro_<yyyyMMdd_HHmmss>_0123abcd.etl; a session id shorter than eight
                // characters makes Substring throw.
                string file = "ro_" + stamp + "_" + sessionId.Substring(0, 8) + ".etl";
                string etl = Path.Combine(directory, file);
                BindRoTrafficFilterPath(trafficFilter, etl);
                // An existing file of the same name stops the run, so output is never appended to
                // or overwritten.
                if (File.Exists(etl)) throw new IOException("capture_output_already_exists");

                string[] start = {
                    "start", "--capture", "--comp", "nics", "--type", "all",
                    "--pkt-size", "0", "--flags", "0x033", "--file-size",
                    PktmonBufferSizeMb.ToString(CultureInfo.InvariantCulture),
                    "--log-mode", "memory", "--file-name", etl
                };
                CommandResult result = RunPktmon(pktmon, directory, start, 45);
                if (result.ExitCode != 0) throw new InvalidOperationException("pktmon_start_failed");
                // From here a failure must stop PktMon; with a filter, finally handles it, and
                // without one, Run's catch does.
                captureStateChanged(true);
                ownRoTrafficFilter = trafficFilter != null;

                DateTime startedAt = DateTime.UtcNow;
                // The deadline is fixed from the start time, so time spent in later status calls
                // counts against it.
                DateTime limit = startedAt.AddSeconds(MaximumCaptureSeconds);
                WriteState(
                    directory, "capturing", "capture", trafficFilterMessage,
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    null, null, null
                );

                CommandResult memoryState = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 30);
                bool memoryConfirmed = IsConfirmedActiveMemory(memoryState.Output);
                // With a filter, the memory-mode result is recomputed, the logger identity is
                // recorded and the filter's own deadline starts; without one, the value from the
                // line above is kept.
                VerifyRoTrafficFilterStarted(trafficFilter, memoryState.Output, ref memoryConfirmed);
                if (memoryState.ExitCode != 0 || !memoryConfirmed) {
                    throw new InvalidOperationException("pktmon_memory_start_state_unverified");
                }

                // The loop ends at the deadline, on a filter failure or near-deadline connection,
                // on a stop.request naming this session, or when the parent no longer matches its
                // recorded start time.
                while (DateTime.UtcNow < limit) {
                    memory.PublishStatus(directory);
                    bool trafficFilterFailed = false;
                    PollRoTrafficFilter(trafficFilter, ref trafficFilterFailed);
                    if (trafficFilterFailed
                        || IsStopRequested(directory, sessionId)
                        || !IsParentAlive(parentPid, parentStartTicks)) break;
                    Thread.Sleep(trafficFilterPollMilliseconds);
                }

                DateTime stoppedAt = DateTime.UtcNow;
                WriteState(
                    directory, "stopping", "checking_loss", "捕捉欠落とメモリ使用量を確認しています。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture), null, null
                );
                CommandResult health = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 30);
                if (health.ExitCode != 0) throw new InvalidOperationException("memory_capture_health_unavailable");
                // Records the filter's view of the counters and throws its tracking failure code,
                // if any, before the general health check.
                RecordRoTrafficFilterHealth(trafficFilter, health.Output);
                VerifyCaptureHealth(health.Output);
                // Stays true without a filter, so unfiltered captures are always treated as owned.
                bool ownsCapture = true;
                VerifyRoTrafficFilterOwnership(trafficFilter, health.Output, ref ownsCapture);
                if (!ownsCapture) {
                    // Never stop a logger whose GUID or thread can no longer be shown to belong
                    // to this process. It may have belonged to another user or application.
                    ownRoTrafficFilter = false;
                    captureStateChanged(false);
                    throw new InvalidOperationException("ro_filter_logger_replaced");
                }

                WriteState(
                    directory, "stopping", "pktmon_stop", "PktMonを停止しています。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture), null, null
                );
                // Stop gets 420 s, far longer than the 60 s used on cleanup paths.
                CommandResult stop = RunPktmon(pktmon, directory, new[] { "stop" }, 420);
                if (stop.ExitCode != 0) throw new InvalidOperationException("pktmon_stop_failed");
                // Responsibility ends here: finally will not stop PktMon again and Run will not
                // stop it either; the memory sampler is saved only after the stop succeeded.
                ownRoTrafficFilter = false;
                captureStateChanged(false);
                memory.StopAndSave(directory, sessionId);
                CommandResult stopped = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 45);
                if (stopped.ExitCode != 0 || !IsConfirmedIdle(stopped.Output)) {
                    throw new InvalidOperationException("pktmon_stop_state_unverified");
                }

                WriteState(
                    directory, "stopping", "resolve_etl", "キャプチャファイルを確認しています。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture), null, stop.ExitCode
                );
                // The ETL must match pktmon's reported path and then stay unchanged for several
                // polls before it is read.
                string source = ResolveEtl(directory, stop.Output);
                WaitUntilStable(source, 180);

                WriteState(
                    directory, "converting", "etl_stats", "キャプチャ内容を確認しています。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture), null, stop.ExitCode
                );
                // Fails the run if the ETL statistics pass does not exit cleanly.
                CommandResult stats = RunPktmon(pktmon, directory, new[] { "etl2txt", source, "-s" }, 180);
                if (stats.ExitCode != 0) throw new InvalidOperationException("pktmon_etl_stats_failed");

                // Same base name as the ETL with a .pcapng extension.
                string pcapng = Path.ChangeExtension(source, ".pcapng");
                WriteState(
                    directory, "converting", "convert", "PCAPNGへ変換しています。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture), null, stop.ExitCode
                );
                CommandResult convert = RunPktmon(pktmon, directory, new[] { "etl2pcap", source, "--out", pcapng }, 600);
                // A missing or zero-length PCAPNG counts as a failed conversion even when pktmon
                // returned 0.
                if (convert.ExitCode != 0 || !File.Exists(pcapng) || new FileInfo(pcapng).Length == 0) {
                    throw new InvalidOperationException("pktmon_conversion_failed");
                }

                // Filters are removed before the final state is written and the reference is
                // cleared, so finally does not dispose it a second time.
                if (trafficFilter != null) {
                    trafficFilter.Dispose();
                    trafficFilter = null;
                }

                WriteState(
                    directory, "complete", "awaiting_parser",
                    "捕捉は完了しました。解析機能が接続されるまでキャプチャをローカルに保持します。",
                    startedAt.ToString("o", CultureInfo.InvariantCulture),
                    stoppedAt.ToString("o", CultureInfo.InvariantCulture),
                    pcapng, stop.ExitCode
                );
            } finally {
                // Reached on every exit; when a filter was in use and PktMon was never handed off,
                // it stops PktMon only after ownership is shown again.
                if (trafficFilter != null) {
                    if (ownRoTrafficFilter) {
                        try {
                            CommandResult finalProbe = RunPktmon(pktmon, directory, new[] { "status", "--buffer-info" }, 15);
                            bool ownsCapture = finalProbe.ExitCode == 0;
                            VerifyRoTrafficFilterOwnership(trafficFilter, finalProbe.Output, ref ownsCapture);
                            if (ownsCapture) {
                                RunPktmon(pktmon, directory, new[] { "stop" }, 60);
                                // The memory sample is saved only when the stop was issued for an
                                // owned logger.
                                memory.StopAndSave(directory, sessionId);
                            }
                        } catch {
                            // Unexpected termination may require PktMon cleanup, but unrelated
                            // filters and loggers are never stopped.
                        } finally {
                            // Always cleared, so Run's catch never issues its own unconditional
                            // stop when a filter was in use.
                            captureStateChanged(false);
                        }
                    }
                    // Dispose either removes the RO filters or preserves them and leaves the
                    // recovery record pending.
                    trafficFilter.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs pktmon with quoted arguments and a timeout in seconds, and returns its exit code
        /// with stdout and stderr joined by a newline. A timeout kills the process and throws
        /// TimeoutException. Status, start and stop outputs are also written to
        /// pktmon-&lt;verb&gt;.txt, which is overwritten each time and so holds the latest reply.
        /// </summary>
        private static CommandResult RunPktmon(
            string exe,
            string workingDirectory,
            string[] args,
            int timeoutSeconds
        ) {
            var info = new ProcessStartInfo {
                FileName = exe,
                Arguments = JoinArguments(args),
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = new Process { StartInfo = info }) {
                if (!process.Start()) throw new InvalidOperationException("pktmon_process_start_failed");
                // Both streams are drained concurrently before waiting, so pktmon cannot block on
                // a full output pipe.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutSeconds * 1000)) {
                    // Kill and the short wait are best effort; the timeout is raised either way.
                    try { process.Kill(); process.WaitForExit(5000); } catch {}
                    throw new TimeoutException("pktmon_command_timeout");
                }
                string output = outputTask.Result + Environment.NewLine + errorTask.Result;
                // Persist the command state immediately. If the helper itself later fails,
                // a maintainer can distinguish PktMon's state from any application cleanup.
                if (args.Length > 0 && (args[0] == "status" || args[0] == "start" || args[0] == "stop")) {
                    try {
                        File.WriteAllText(
                            Path.Combine(workingDirectory, "pktmon-" + args[0] + ".txt"),
                            output, new UTF8Encoding(false)
                        );
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {}
                }
                return new CommandResult { ExitCode = process.ExitCode, Output = output };
            }
        }

        /// <summary>
        /// Wraps every argument in double quotes and escapes embedded quotes with a backslash; null
        /// becomes an empty quoted argument, so ["etl2pcap", "C:\a b\x.etl"] yields "etl2pcap"
        /// "C:\a b\x.etl".
        /// </summary>
        private static string JoinArguments(IEnumerable<string> args) {
            var rendered = new List<string>();
            foreach (string arg in args) {
                rendered.Add("\"" + (arg ?? string.Empty).Replace("\"", "\\\"") + "\"");
            }
            return string.Join(" ", rendered.ToArray());
        }

        /// <summary>
        /// True when any of the English or Japanese stopped phrases appears anywhere in the output;
        /// null or empty output is never idle.
        /// </summary>
        private static bool IsConfirmedIdle(string output) {
            return Regex.IsMatch(
                output ?? string.Empty,
                "(?i)(not running|not started|stopped|is not running|実行されていません|実行していません|停止中)"
            );
        }

        /// <summary>
        /// Needs output that is not idle plus a line such as "Log mode: Memory", also with a
        /// full-width colon or Japanese wording; both conditions must hold.
        /// </summary>
        private static bool IsConfirmedActiveMemory(string output) {
            string text = output ?? string.Empty;
            bool running = !IsConfirmedIdle(text);
            bool memoryMode = Regex.IsMatch(
                text,
                "(?im)(?:log(?:ging)?\\s+mode|ログ\\s*モード)\\s*[:：]\\s*(?:memory\\b|メモリ)"
            );
            return running && memoryMode;
        }

        /// <summary>
        /// Throws a coded error unless both loss counters and "Used memory" can be parsed, both
        /// loss counters are zero, and used memory is at most PktmonBufferSizeMb; "Used memory:
        /// 1,024 MB" parses as 1024 and fails the capacity check.
        /// </summary>
        private static void VerifyCaptureHealth(string output) {
            long lostEvents = ReadCounter(
                output,
                "Lost\\s+events", "Events\\s+lost", "失われたイベント"
            );
            long lostBuffers = ReadCounter(
                output,
                "Lost\\s+buffers", "Buffers\\s+lost", "失われたバッファー", "失われたバッファ"
            );
            Match memory = Regex.Match(
                output ?? string.Empty,
                @"(?im)^\s*(?:Used\s+memory|使用されているメモリ)\s*[:：]\s*([\d,]+)\s*MB\b"
            );
            long usedMemory;
            if (lostEvents < 0 || lostBuffers < 0 || !memory.Success
                || !long.TryParse(memory.Groups[1].Value.Replace(",", ""),
                    NumberStyles.None, CultureInfo.InvariantCulture, out usedMemory)) {
                throw new InvalidOperationException("memory_capture_counters_unavailable");
            }
            if (lostEvents != 0 || lostBuffers != 0) {
                throw new InvalidOperationException("memory_capture_loss_detected");
            }
            if (usedMemory > PktmonBufferSizeMb) {
                throw new InvalidOperationException("memory_capture_capacity_exceeded");
            }
        }

        /// <summary>
        /// Labels are regex fragments tried in order, and the first one whose line yields a number
        /// wins; "Lost events: 1,204" gives 1204, and -1 means no label matched. NumberStyles.None
        /// rejects signs.
        /// </summary>
        private static long ReadCounter(string output, params string[] labels) {
            foreach (string label in labels) {
                Match match = Regex.Match(
                    output ?? string.Empty,
                    @"(?im)^\s*(?:" + label + @")\s*[:：]\s*([\d,]+)"
                );
                long value;
                if (match.Success && long.TryParse(
                        match.Groups[1].Value.Replace(",", ""),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out value)) {
                    return value;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the full path of the only .etl file in directory. It throws when there are zero
        /// or several, when the file is empty or outside the directory, or when a path printed by
        /// stop names a different file.
        /// </summary>
        private static string ResolveEtl(string directory, string stopOutput) {
            string root = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string[] matches = Directory.GetFiles(directory, "*.etl", SearchOption.TopDirectoryOnly);
            if (matches.Length != 1) throw new InvalidOperationException("memory_etl_output_missing_or_ambiguous");
            string actual = Path.GetFullPath(matches[0]);

            // Matches a drive-letter or UNC path ending in .etl; trailing quotes and punctuation
            // are trimmed afterwards, so "C:\cap\ro.etl". becomes C:\cap\ro.etl.
            Match reported = Regex.Match(
                stopOutput ?? string.Empty,
                @"(?i)(?:[A-Z]:\\|\\\\)[^\r\n]*?\.etl\b"
            );
            if (reported.Success) {
                string candidate = reported.Value.Trim()
                    .TrimEnd('"', '\'', '.', ',', ';', ')', ']', '}');
                candidate = Path.IsPathRooted(candidate)
                    ? Path.GetFullPath(candidate)
                    : Path.GetFullPath(Path.Combine(directory, candidate));
                // root ends in a separator, so a path under C:\cap2 is not taken as being inside
                // C:\cap.
                if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(candidate, actual, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("memory_etl_stop_path_candidate_mismatch");
                }
            }
            if (!actual.StartsWith(root, StringComparison.OrdinalIgnoreCase) || new FileInfo(actual).Length == 0) {
                throw new InvalidOperationException("memory_etl_invalid");
            }
            return actual;
        }

        /// <summary>
        /// Returns once the file is non-empty and its size and write time match the previous poll
        /// three times in a row. That is four reads about 1.5 s apart at the fastest: the first
        /// read only stores values, and the next three count 1, 2, 3. A changed or empty reading
        /// resets the count, and a missing file leaves it as it was. Throws TimeoutException at the
        /// limit.
        /// </summary>
        private static void WaitUntilStable(string path, int timeoutSeconds) {
            DateTime limit = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            long lastSize = -1;
            long lastWrite = -1;
            int matches = 0;
            while (DateTime.UtcNow < limit) {
                if (File.Exists(path)) {
                    var info = new FileInfo(path);
                    if (info.Length > 0 && info.Length == lastSize
                        && info.LastWriteTimeUtc.Ticks == lastWrite) matches++;
                    else matches = 0;
                    if (matches >= 3) return;
                    lastSize = info.Length;
                    lastWrite = info.LastWriteTimeUtc.Ticks;
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("memory_etl_flush_not_stable");
        }

        /// <summary>
        /// An unknown PID or an exited process counts as gone, but a Win32Exception, such as being
        /// denied access to the start time, counts as alive, so the capture continues.
        /// </summary>
        private static bool IsParentAlive(int pid, long expectedStartTicks) {
            try {
                using (var process = Process.GetProcessById(pid)) {
                    // A matching start time tells the original parent apart from a later process
                    // that reused its PID. Another process's reading of it may differ by
                    // milliseconds, so within one second counts as matching.
                    return Math.Abs(process.StartTime.ToUniversalTime().Ticks - expectedStartTicks) < TimeSpan.TicksPerSecond;
                }
            } catch (ArgumentException) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            } catch (System.ComponentModel.Win32Exception) {
                return true;
            }
        }

        /// <summary>
        /// Writes state.json through the controller, stamping the session id derived from directory
        /// and this helper's PID and start ticks so readers can tell which helper wrote it.
        /// </summary>
        private static void WriteState(
            string directory,
            string status,
            string stage,
            string message,
            string startedAt,
            string stoppedAt,
            string pcapPath,
            int? exitCode
        ) {
            MemoryCaptureController.WriteState(directory, new CaptureState {
                SessionId = MemoryCaptureController.CaptureSessionId(directory),
                Status = status,
                Stage = stage,
                Message = message,
                StartedAtUtc = startedAt,
                StoppedAtUtc = stoppedAt,
                PcapngPath = pcapPath,
                PktmonExitCode = exitCode,
                HelperPid = Process.GetCurrentProcess().Id,
                HelperStartUtcTicks = Process.GetCurrentProcess()
                    .StartTime.ToUniversalTime().Ticks
            });
        }

        /// <summary>
        /// Returns null on any read or parse failure, so callers fall back to defaults.
        /// </summary>
        private static CaptureState ReadState(string directory) {
            try {
                string json = File.ReadAllText(Path.Combine(directory, "state.json"), Encoding.UTF8);
                return Serializer.Deserialize<CaptureState>(json);
            } catch {
                return null;
            }
        }
        /// <summary>
        /// A stop is requested only when stop.request is at most 64 bytes and its whole content
        /// equals sessionId; only IOException is mapped to false.
        /// </summary>
        internal static bool IsStopRequested(string directory, string sessionId) {
            string path = Path.Combine(
                MemoryCaptureController.CaptureControlDirectory(directory),
                "stop.request");
            try {
                return File.Exists(path) && new FileInfo(path).Length <= 64
                    && File.ReadAllText(path, Encoding.UTF8) == sessionId;
            } catch (IOException) {
                return false;
            }
        }

        /// <summary>
        /// Appends one JSON line when diagnostic logging is enabled. The helper writes
        /// helper-diagnostics.jsonl in its session directory and writes nothing once that directory
        /// is cleared. Other processes write a daily roshopwatcher-yyyyMMdd.jsonl in the configured
        /// or default log directory. Only the exception type, a sanitized code and numeric codes
        /// are stored; write failures are ignored.
        /// </summary>
        private static void WriteDiagnostic(Exception exception, CaptureState state) {
            ClientSettings settings = ClientSettingsStore.Load();
            if (!settings.SaveDiagnosticLogs) return;
            try {
                string directory = isPrivilegedHelper
                    ? helperDiagnosticDirectory : settings.LogDirectory;
                if (isPrivilegedHelper && directory == null) return;
                if (string.IsNullOrWhiteSpace(directory)) {
                    directory = ClientSettings.CreateDefault().LogDirectory;
                }
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, isPrivilegedHelper
                    ? "helper-diagnostics.jsonl"
                    : "roshopwatcher-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".jsonl");
                var entry = new Dictionary<string, object> {
                    { "at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "app_version", typeof(MemoryCaptureHelper).Assembly.GetName().Version.ToString() },
                    { "stage", string.IsNullOrWhiteSpace(state == null ? null : state.Stage) ? "capture" : state.Stage },
                    { "error_type", exception.GetType().Name },
                    { "error_code", SafeErrorCode(exception.Message) },
                    { "windows_error_code",
                        exception is System.ComponentModel.Win32Exception
                        ? ((System.ComponentModel.Win32Exception)exception).NativeErrorCode : (object)null },
                    { "pktmon_exit_code", state == null ? null : (object)state.PktmonExitCode }
                };
                File.AppendAllText(
                    path, Serializer.Serialize(entry) + Environment.NewLine,
                    new UTF8Encoding(false)
                );
            } catch { }
        }

        /// <summary>
        /// Routes a parsing failure through WriteDiagnostic with stage "parse".
        /// </summary>
        internal static void WriteParseDiagnostic(Exception exception) {
            WriteDiagnostic(
                exception,
                new CaptureState { Stage = "parse" }
            );
        }

        /// <summary>
        /// Turns a session initialization exit code into a diagnostic: the stage comes from
        /// SecureCaptureSession, and the native code is the last three digits above 200000, so
        /// 201005 gives 5 and the code "capture_init_&lt;stage&gt;_5".
        /// </summary>
        internal static void WriteInitializationDiagnostic(int exitCode) {
            string stage = SecureCaptureSession.FailureStage(exitCode);
            int native = (exitCode - 200000) % 1000;
            WriteDiagnostic(
                new System.ComponentModel.Win32Exception(
                    native, "capture_init_" + stage + "_" +
                    native.ToString(CultureInfo.InvariantCulture)),
                new CaptureState { Stage = "initialization_" + stage }
            );
        }

        /// <summary>
        /// Appends a parse summary line when diagnostic logging is enabled. It returns true when
        /// logging is off or the line was written, and false on I/O, permission, security or
        /// argument errors; other exceptions propagate. Counts cover only records whose RecordKind
        /// is not "position".
        /// </summary>
        internal static bool WriteProcessingDiagnostic(
            CaptureParseResult parsed,
            OutboxWriteResult saved,
            ClientSettings settings
        ) {
            if (!settings.SaveDiagnosticLogs) return true;
            try {
                string directory = string.IsNullOrWhiteSpace(settings.LogDirectory)
                    ? ClientSettings.CreateDefault().LogDirectory
                    : settings.LogDirectory;
                Directory.CreateDirectory(directory);
                ShopObservation[] listings = parsed.Shops
                    .Where(s => s.RecordKind != "position").ToArray();
                var entry = new Dictionary<string, object> {
                    { "at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                    { "app_version", typeof(MemoryCaptureHelper).Assembly.GetName().Version.ToString() },
                    { "stage", "parse" },
                    { "result", "completed" },
                    { "ro_only", settings.RoTrafficOnly },
                    { "frames", parsed.FrameCount },
                    { "tcp_streams", parsed.TcpStreamCount },
                    { "listings", listings.Length },
                    { "rejected_listings", parsed.RejectedListingCount },
                    { "aid_present", listings.Count(s => s.VendorAid != null) },
                    { "gid_present", listings.Count(s => s.VendorGid != null) },
                    { "position_link_verified", listings.Count(s => s.PositionLinkVerified) },
                    { "context_verified", listings.Count(s => s.ContextVerified) },
                    { "normal", listings.Count(s => s.RecordKind == "normal") },
                    { "reference", listings.Count(s => s.RecordKind != "normal") },
                    { "reasons", listings.GroupBy(s => s.RecordKind == "normal" ? "confirmed"
                        : (s.HoldReason ?? "unconfirmed")).ToDictionary(g => g.Key, g => g.Count()) },
                    { "json_files", saved.BatchCount }
                };
                string path = Path.Combine(
                    directory,
                    "roshopwatcher-" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".jsonl");
                File.AppendAllText(
                    path, Serializer.Serialize(entry) + Environment.NewLine,
                    new UTF8Encoding(false));
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            } catch (System.Security.SecurityException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
        }

        /// <summary>
        /// Routes a memory sampling failure through WriteDiagnostic with stage "memory".
        /// </summary>
        internal static void WriteMemoryDiagnostic(Exception exception) {
            WriteDiagnostic(
                exception,
                new CaptureState { Stage = "memory" }
            );
        }

        /// <summary>
        /// Keeps a message only if it is a short code of at most 80 ASCII letters, digits, '_', ':'
        /// or '-', so "pktmon_start_failed" is kept, a Japanese sentence becomes
        /// "operation_failed", and null or empty becomes "capture_failed".
        /// </summary>
        private static string SafeErrorCode(string message) {
            if (string.IsNullOrEmpty(message)) return "capture_failed";
            if (message.Length <= 80 && Regex.IsMatch(message, @"^[A-Za-z0-9_:-]+$")) return message;
            return "operation_failed";
        }
        /// <summary>
        /// Writes a filter report or recovery record atomically, with the JSON cap raised to 8 MB.
        /// </summary>
        private static void WriteFilterReport(string path, object value) {
            AtomicFile.Write(path, new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.Serialize(value));
        }
        /// <summary>
        /// Before any capture, checks both recovery records. A record over 1 KB, unparseable, or
        /// without a boolean "pending" blocks the run. When pending is true, leftover filters are
        /// removed only if PktMon is idle and RecoverableFilters accepts every listed name, and the
        /// list must be empty afterwards. Only then is pending reset. Afterwards, when RO-only
        /// capture is enabled, a filter is created and prepared, polling drops to 100 ms and the
        /// message changes.
        /// </summary>
        private static void ConfigureRoTrafficFilter(
            string directory, string sessionId, ref IDisposable trafficFilter,
            ref string message, ref int pollMilliseconds
        ) {
            // PktMon の残骸を設定値より先にクリーンアップ。失敗したらキャプチャを始めない。
            foreach (string recoveryName in new[] { "ro-filter-recovery.json", "ro-circular-filter-recovery.json" }) {
                string path = Path.Combine(AppPaths.DefaultDataRoot, recoveryName);
                if (!File.Exists(path)) continue;
                if (new FileInfo(path).Length > 1024) throw new InvalidOperationException("ro_filter_cleanup_required");
                var record = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                object pending;
                if (record == null || !record.TryGetValue("pending", out pending) || !(pending is bool)) throw new InvalidOperationException("ro_filter_cleanup_required");
                if (!(bool)pending) continue;
                string pktmon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pktmon.exe");
                CommandResult listed = RunPktmon(pktmon, directory, new[] { "filter", "list" }, 2);
                if (listed.ExitCode != 0) throw new InvalidOperationException("ro_filter_cleanup_required");
                // An already empty filter list needs no removal; the record is simply reset to
                // pending false.
                if (!RoConnectionFilter.FiltersEmpty(listed.Output)) {
                    CommandResult status = RunPktmon(pktmon, directory, new[] { "status" }, 15);
                    string[] owned = RoConnectionFilter.RecoverableFilters(listed.Output, record);
                    if (status.ExitCode != 0 || !IsConfirmedIdle(status.Output) || owned == null)
                        throw new InvalidOperationException("ro_filter_cleanup_required");
                    foreach (string name in owned) {
                        CommandResult removed = RunPktmon(pktmon, directory, new[] { "filter", "remove", name }, 2);
                        if (removed.ExitCode != 0) throw new InvalidOperationException("ro_filter_cleanup_required");
                    }
                    CommandResult emptyNow = RunPktmon(pktmon, directory, new[] { "filter", "list" }, 2);
                    if (emptyNow.ExitCode != 0 || !RoConnectionFilter.FiltersEmpty(emptyNow.Output))
                        throw new InvalidOperationException("ro_filter_cleanup_required");
                }
                WriteFilterReport(path, new { pending = false });
            }
            // 利用者の設定を直接読む。
            ClientSettings settings = ClientSettingsStore.Load();
            if (!settings.RoTrafficOnly) return;
            var roFilter = new RoConnectionFilter(directory, sessionId, settings);
            // Assigned before Prepare so the caller's finally disposes it even when Prepare throws
            // after installing some filters.
            trafficFilter = roFilter;
            roFilter.Prepare();
            pollMilliseconds = 100;
            message = "PktMon memory方式でRO通信だけ記録中です。IP・ポートを自動追跡しています（最大300秒）。";
        }

        /// <summary>
        /// With a filter, the memory-mode result is recomputed and, when confirmed, the logger
        /// identity is stored; the "capture_started" event also starts the filter's 300 s deadline.
        /// Without a filter, confirmed is left unchanged.
        /// </summary>
        private static void VerifyRoTrafficFilterStarted(
            IDisposable trafficFilter, string output, ref bool confirmed
        ) {
            var filter = trafficFilter as RoConnectionFilter;
            if (filter == null) return;
            confirmed = IsConfirmedActiveMemory(output);
            if (confirmed) filter.ConfirmLogger();
            filter.Event("capture_started", new { mode_confirmed = confirmed });
        }

        /// <summary>
        /// Without a filter, stop stays false.
        /// </summary>
        private static void PollRoTrafficFilter(IDisposable trafficFilter, ref bool stop) {
            var filter = trafficFilter as RoConnectionFilter;
            if (filter != null) stop = filter.Poll();
        }

        /// <summary>
        /// Logs the loss counters in the filter report, then throws the filter's tracking failure
        /// code so the run fails with that code.
        /// </summary>
        private static void RecordRoTrafficFilterHealth(IDisposable trafficFilter, string output) {
            var filter = trafficFilter as RoConnectionFilter;
            if (filter != null) filter.Event("capture_health", new {
                lost_events = ReadCounter(output,
                    "Lost\\s+events", "Events\\s+lost", "失われたイベント"),
                lost_buffers = ReadCounter(output,
                    "Lost\\s+buffers", "Buffers\\s+lost", "失われたバッファー", "失われたバッファ")
            });
            if (filter != null && filter.TrackingFailure != null)
                throw new InvalidOperationException(filter.TrackingFailure);
        }

        /// <summary>
        /// Maps filter error codes to user messages. For any other error it uses a generic RO-only
        /// message when the filter had written ro-filter.json, and otherwise leaves message
        /// unchanged.
        /// </summary>
        private static void DescribeRoTrafficFilterFailure(string directory, Exception error, ref string message) {
            if (error.Message == "ro_filter_start_one_ro") {
                message = "RO限定取得を開始できません。ROを1つだけ起動してログインしてください。";
            } else if (error.Message == "ro_filter_login_ro_first") {
                message = "ROの接続がありません。ログインしてから開始してください。";
            } else if (error.Message == "ro_filter_existing_pktmon_filters") {
                message = "PktMonに既存フィルターがあるため開始できません。既存設定は変更していません。";
            } else if (error.Message == "ro_filter_cleanup_required") {
                message = "前回の取得用フィルターが残っている可能性があります。フィルター状態を確認してから開始してください。";
            } else if (File.Exists(Path.Combine(directory, "ro-filter.json"))) {
                message = "RO限定取得に失敗しました。ログを保存する設定がONの場合は保存先の記録を確認してください。";
            }
        }

        private static void BindRoTrafficFilterPath(
            IDisposable trafficFilter, string etlPath
        ) {
            var filter = trafficFilter as RoConnectionFilter;
            if (filter != null) filter.BindPath(etlPath);
        }

        /// <summary>
        /// Without a filter, ownsCapture keeps the caller's value.
        /// </summary>
        private static void VerifyRoTrafficFilterOwnership(
            IDisposable trafficFilter, string output, ref bool ownsCapture
        ) {
            var filter = trafficFilter as RoConnectionFilter;
            if (filter != null) ownsCapture = filter.OwnsLogger(output);
        }

        private sealed class CommandResult {
            public int ExitCode;
            public string Output;
        }

        // A single Ragexe instance is followed for up to 300 seconds. Prepare filters the
        // connections that already exist; polling adds new ones until 8 seconds before the
        // deadline. The recovery record lets the next helper remove filters left by an
        // unexpected termination.
        private sealed class RoConnectionFilter : IDisposable {
            /// <summary>
            /// endpoints holds "address:localPort:remotePort" keys already filtered; names holds
            /// this session's filter names in install order; events is capped at 2048 entries.
            /// </summary>
            private readonly string directory;
            private readonly string sessionId;
            private readonly string pktmon;
            private readonly string recoveryPath;
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private readonly HashSet<string> endpoints = new HashSet<string>(StringComparer.Ordinal);
            private readonly List<string> names = new List<string>();
            private readonly List<object> events = new List<object>();
            /// <summary>
            /// When set, pktmon commands are answered by this function and the recovery record
            /// moves into the session directory.
            /// </summary>
            private readonly Func<string[], string> commandOverride;
            // Tests can verify filter cleanup without depending on an unrelated application.
            private readonly Func<List<Tuple<string, int, int>>> endpointsOverride;
            private Process process;
            private long processStart;
            private long lastPoll;
            private long maximumPollInterval;
            /// <summary>
            /// Normalized output of the last filter list this object verified; any later listing
            /// must equal it exactly, or the filters are treated as changed externally.
            /// </summary>
            private string expectedFilters;
            private string failure;
            private string expectedEtl;
            /// <summary>
            /// MaxValue until the "capture_started" event, so Poll cannot end tracking early before
            /// the capture has begun.
            /// </summary>
            private DateTime captureDeadline = DateTime.MaxValue;
            private bool disposed;
            /// <summary>
            /// Set once ownership of the logger fails; from then on Dispose preserves the filters
            /// instead of removing them.
            /// </summary>
            private bool loggerReplaced;
            private LoggerIdentity loggerIdentity;
            /// <summary>
            /// Native entry points for reading the TCP connection table with owning process ids and
            /// for querying the properties of a running trace session.
            /// </summary>
            [DllImport("iphlpapi.dll", SetLastError = true)] private static extern uint GetExtendedTcpTable(IntPtr data, ref int size, bool sort, int family, int tableClass, uint reserved);
            [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)] private static extern uint ControlTrace(ulong handle, string name, IntPtr properties, uint controlCode);
            internal string TrackingFailure { get { return failure; } }

            /// <summary>
            /// With a command override, returns a fixed identity so tests run without a live
            /// session. Otherwise it queries the session named "PktMon" into a zeroed buffer sized
            /// for the properties plus 8192 bytes, with the size written in the first field. Only
            /// booleans and the result code are logged. A non-zero result returns null; success
            /// returns the GUID, context handle, thread id and the 0x400 bit as Memory.
            /// </summary>
            private LoggerIdentity ReadLogger() {
                if (commandOverride != null) return new LoggerIdentity {
                    Guid = new Guid("11111111-2222-3333-4444-555555555555"), Handle = 1, Thread = 0, Memory = true
                };
                int size = Marshal.SizeOf(typeof(TraceProperties)) + 8192;
                IntPtr memory = Marshal.AllocHGlobal(size);
                try {
                    Marshal.Copy(new byte[size], 0, memory, size);
                    Marshal.WriteInt32(memory, size);
                    uint status = ControlTrace(0, "PktMon", memory, 0);
                    var properties = (TraceProperties)Marshal.PtrToStructure(memory, typeof(TraceProperties));
                    Event("logger_query", new {
                        result_code = status, memory = (properties.LogFileMode & 0x400) != 0,
                        has_guid = properties.Guid != Guid.Empty, has_context = properties.HistoricalContext != 0,
                        has_thread = properties.LoggerThreadId != IntPtr.Zero
                    });
                    if (status != 0) return null;
                    return new LoggerIdentity {
                        Guid = properties.Guid, Handle = properties.HistoricalContext,
                        Thread = properties.LoggerThreadId.ToInt64(),
                        Memory = (properties.LogFileMode & 0x400) != 0
                    };
                } finally {
                    Marshal.FreeHGlobal(memory);
                }
            }

            internal void ConfirmLogger() {
                // Empty values must never match, otherwise unrelated ownership could be inferred.
                loggerIdentity = ReadLogger();
                if (loggerIdentity == null || !loggerIdentity.Memory
                    || loggerIdentity.Guid == Guid.Empty || loggerIdentity.Handle == 0)
                    throw new InvalidOperationException("ro_filter_logger_identity_unavailable");
            }

            /// <summary>
            /// Identity of a trace session; two identities are the same only when both are in
            /// memory mode, the GUID is not empty, the handle is not zero, and thread, GUID and
            /// handle all match.
            /// </summary>
            private sealed class LoggerIdentity {
                public Guid Guid;
                public ulong Handle;
                public long Thread;
                public bool Memory;
                public bool Same(LoggerIdentity other) {
                    return other != null && Memory && other.Memory && Guid != Guid.Empty
                        && Handle != 0 && Thread == other.Thread && Guid == other.Guid
                        && Handle == other.Handle;
                }
            }

            /// <summary>
            /// Sequential layout filled by ControlTrace and read back with PtrToStructure; only
            /// HistoricalContext, Guid, LogFileMode and LoggerThreadId are used after the query.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct TraceProperties {
                public uint Size; public uint ProviderId; public ulong HistoricalContext;
                public long TimeStamp; public Guid Guid; public uint ClientContext; public uint Flags;
                public uint BufferSize; public uint MinimumBuffers; public uint MaximumBuffers;
                public uint MaximumFileSize; public uint LogFileMode; public uint FlushTimer;
                public uint EnableFlags; public int AgeLimit; public uint NumberOfBuffers;
                public uint FreeBuffers; public uint EventsLost; public uint BuffersWritten;
                public uint LogBuffersLost; public uint RealTimeBuffersLost; public IntPtr LoggerThreadId;
                public uint LogFileNameOffset; public uint LoggerNameOffset;
            }

            internal RoConnectionFilter(string directory, string sessionId, ClientSettings settings,
                Func<string[], string> command = null, Func<List<Tuple<string, int, int>>> readEndpoints = null) {
                this.directory = directory; this.sessionId = sessionId;
                pktmon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pktmon.exe");
                commandOverride = command; endpointsOverride = readEndpoints;
                // The live recovery record is the shared ro-filter-recovery.json that
                // ConfigureRoTrafficFilter checks at the next start.
                recoveryPath = command != null ? Path.Combine(directory, "filter-recovery.json")
                    : Path.Combine(AppPaths.DefaultDataRoot, "ro-filter-recovery.json");
            }
            /// <summary>
            /// Requires exactly one Ragexe process, disposing all handles when the count differs,
            /// then no existing PktMon filters and at least one matching connection. It adds a
            /// filter for every connection found, and records the poll start time so the first poll
            /// interval is measured from here.
            /// </summary>
            internal void Prepare() {
                if (endpointsOverride == null) {
                    Process[] candidates = Process.GetProcessesByName("Ragexe");
                    if (candidates.Length != 1) { foreach (Process p in candidates) p.Dispose(); throw new InvalidOperationException("ro_filter_start_one_ro"); }
                    process = candidates[0]; processStart = process.StartTime.ToUniversalTime().Ticks;
                }
                string existing = Command("filter", "list");
                if (!FiltersEmpty(existing)) throw new InvalidOperationException("ro_filter_existing_pktmon_filters");
                List<Tuple<string, int, int>> initial = ReadEndpoints();
                if (initial.Count == 0) throw new InvalidOperationException("ro_filter_login_ro_first");
                foreach (var endpoint in initial) Add(endpoint);
                lastPoll = clock.ElapsedMilliseconds;
                Event("prepared", new { filters = names.Count, target = "single_Ragexe",
                    poll_target_ms = 100, buffer_mb = PktmonBufferSizeMb });
            }
            /// <summary>
            /// True only when the whole output is a "no filters" reply in English or Japanese;
            /// blank output or any filter listing counts as not empty.
            /// </summary>
            internal static bool FiltersEmpty(string output) {
                return Regex.IsMatch(output ?? "", "\\A\\s*(?:No\\s+(?:packet\\s+)?filters\\.?|(?:パケット\\s*)?(?:フィルター|フィルタ)\\s*(?:(?:が|は)?\\s*(?:ありません|なし|設定されていません)|[:：]\\s*なし)[。.]?)\\s*\\z", RegexOptions.IgnoreCase);
            }
            /// <summary>
            /// Filter commands get a 2 s timeout and others 120 s; a non-zero exit throws a code
            /// built from the verb, such as "ro_filter_pktmon_filter_failed".
            /// </summary>
            private string Command(params string[] arguments) {
                if (commandOverride != null) return commandOverride(arguments);
                var result = MemoryCaptureHelper.RunPktmon(pktmon, directory, arguments, arguments[0] == "filter" ? 2 : 120);
                if (result.ExitCode != 0) throw new InvalidOperationException("ro_filter_pktmon_"+arguments[0]+"_failed");
                return result.Output;
            }
            /// <summary>
            /// Returns distinct (remote address, local port, remote port) tuples for this process's
            /// connections in states 3 to 5 with non-zero ports and a remote address other than
            /// 0.0.0.0. The process is checked before and after the read, so a restarted Ragexe is
            /// detected.
            /// </summary>
            private List<Tuple<string, int, int>> ReadEndpoints() {
                if (endpointsOverride != null) return endpointsOverride();
                CheckProcess();
                for (int attempt = 0; attempt < 3; attempt++) {
                    // The first call with a null buffer asks for the table size; sizes under 4
                    // bytes or over 4 MB are refused.
                    int size = 0; uint status = GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);
                    if ((status != 122 && status != 0) || size < 4 || size > 4194304) throw new InvalidOperationException("ro_filter_tcp_table_unavailable");
                    IntPtr data = Marshal.AllocHGlobal(size);
                    try {
                        status = GetExtendedTcpTable(data, ref size, false, 2, 5, 0);
                        // A 122 result here restarts the attempt with a fresh size query, at most
                        // three attempts in all.
                        if (status == 122) continue;
                        if (status != 0) throw new InvalidOperationException("ro_filter_tcp_table_unavailable");
                        int count = Marshal.ReadInt32(data);
                        // The row count must fit the returned buffer; with a size of 76 bytes, (76
                        // - 4) / 24 allows at most 3 rows.
                        if (count < 0 || count > (size - 4) / 24) throw new InvalidDataException("ro_filter_tcp_table_invalid");
                        var result = new List<Tuple<string, int, int>>();
                        for (int i = 0; i < count; i++) {
                            // Rows are 24 bytes: state at offset 0, ports at 8 and 16, remote
                            // address at 12, owning process id at 20.
                            int row = 4 + i * 24; int state = Marshal.ReadInt32(data, row);
                            if (Marshal.ReadInt32(data, row + 20) != process.Id || state < 3 || state > 5) continue;
                            byte[] localPort = BitConverter.GetBytes(Marshal.ReadInt32(data, row + 8));
                            byte[] remotePort = BitConverter.GetBytes(Marshal.ReadInt32(data, row + 16));
                            // Ports sit in network byte order in the low two bytes; port 6900 is
                            // stored as 0x1A, 0xF4, and 0x1A << 8 | 0xF4 gives back 6900.
                            int local = localPort[0] << 8 | localPort[1], port = remotePort[0] << 8 | remotePort[1];
                            IPAddress address = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(data, row + 12)));
                            if (local > 0 && port > 0 && !address.Equals(IPAddress.Any))
                                result.Add(Tuple.Create(address.ToString(), local, port));
                        }
                        CheckProcess(); return result.Distinct().ToList();
                    } finally { Marshal.FreeHGlobal(data); }
                }
                throw new InvalidOperationException("ro_filter_tcp_table_unavailable");
            }
            /// <summary>
            /// Ends tracking when Ragexe has exited or its start time differs, for example when
            /// another instance reused the PID.
            /// </summary>
            private void CheckProcess() { if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != processStart) throw new InvalidOperationException("ro_filter_ro_process_changed"); }
            /// <summary>
            /// Adds one filter per new connection key, at most 32 in all. The recovery record is
            /// rewritten with the new name before the add command, so a crash in between still
            /// leaves the name recorded. Afterwards the listing must contain exactly this object's
            /// names, and it becomes the new expected listing. The third filter of session
            /// 0123abcd… is named RWX_0123abcd_3.
            /// </summary>
            private void Add(Tuple<string, int, int> endpoint) {
                string key = endpoint.Item1+":"+endpoint.Item2+":"+endpoint.Item3; if (endpoints.Contains(key)) return;
                if (names.Count >= 32) throw new InvalidOperationException("ro_filter_filter_limit_reached");
                if (expectedFilters != null && Normalize(Command("filter", "list")) != expectedFilters) throw new InvalidOperationException("ro_filter_filters_changed_externally");
                int number = names.Count + 1; Event("connection_detected", new { connection_number = number });
                long started = clock.ElapsedMilliseconds; string name = "RWX_" + sessionId.Substring(0, 8) + "_" + number;
                Directory.CreateDirectory(Path.GetDirectoryName(recoveryPath));
                WriteFilterReport(recoveryPath, new { pending = true, names = names.Concat(new[] { name }).ToArray() });
                Command(FilterArguments(name, endpoint)); names.Add(name); endpoints.Add(key);
                string listed = Command("filter", "list");
                if (!OnlyOwnedFilters(listed, names)) throw new InvalidOperationException("ro_filter_filters_changed_externally");
                expectedFilters = Normalize(listed);
                Event("filter_installed", new { connection_number = number, update_duration_ms = clock.ElapsedMilliseconds - started });
            }
            /// <summary>
            /// Builds a TCP filter for the remote address with the local port and, when it differs,
            /// the remote port: for ports 50000 and 6900 the arguments end "-p 50000 6900".
            /// </summary>
            internal static string[] FilterArguments(string name, Tuple<string, int, int> endpoint) {
                var arguments = new List<string> {
                    "filter", "add", name, "-t", "TCP",
                    "-i", endpoint.Item1, "-p", endpoint.Item2.ToString(CultureInfo.InvariantCulture)
                };
                if (endpoint.Item2 != endpoint.Item3) arguments.Add(endpoint.Item3.ToString(CultureInfo.InvariantCulture));
                return arguments.ToArray();
            }
            /// <summary>
            /// Returns true when tracking must end. That happens when a new connection appears 8 s
            /// or less before the capture deadline (connections earlier in the same list are still
            /// added), or when anything throws. The failure keeps an "ro_filter_" code from
            /// InvalidOperationException and otherwise becomes "ro_filter_tracking_failed". The
            /// longest gap between polls is recorded for the report.
            /// </summary>
            internal bool Poll() {
                long now = clock.ElapsedMilliseconds; maximumPollInterval = Math.Max(maximumPollInterval, now - lastPoll); lastPoll = now;
                try {
                    foreach (Tuple<string, int, int> endpoint in ReadEndpoints()) {
                        string key = endpoint.Item1 + ":" + endpoint.Item2 + ":" + endpoint.Item3;
                        if (!endpoints.Contains(key) && DateTime.UtcNow >= captureDeadline.AddSeconds(-8)) return true;
                        Add(endpoint);
                    }
                    return false;
                } catch(Exception exception){
                    failure=exception is InvalidOperationException && Regex.IsMatch(exception.Message,"^ro_filter_[a-z_]+$") ? exception.Message : "ro_filter_tracking_failed";
                    Event("tracking_stopped",new{ reason=failure}); return true;
                }
            }
            /// <summary>
            /// The "capture_started" event sets the deadline; events beyond 2048 are dropped, but
            /// the report is still rewritten on every call.
            /// </summary>
            internal void Event(string kind, object details) {
                if (kind == "capture_started") captureDeadline = DateTime.UtcNow.AddSeconds(MaximumCaptureSeconds);
                if (events.Count < 2048) events.Add(new { at_utc = DateTime.UtcNow.ToString("o"), elapsed_ms = clock.ElapsedMilliseconds, kind, details });
                Persist();
            }
            /// <summary>
            /// Rewrites the whole ro-filter.json report each time, skipping it if the session
            /// directory no longer exists.
            /// </summary>
            private void Persist() {
                if (!Directory.Exists(directory)) return;
                WriteFilterReport(Path.Combine(directory, "ro-filter.json"), new {
                    mode = "memory", ro_only = true, buffer_mb = PktmonBufferSizeMb, requested_poll_ms = 100,
                    maximum_observed_poll_ms = maximumPollInterval, filter_count = names.Count,
                    tracking_failure = failure,
                    limitation = "Initial packets on a new endpoint may precede filter installation.", events
                });
            }
            /// <summary>
            /// Removes carriage returns and outer whitespace so filter listings compare equal
            /// across line-ending styles.
            /// </summary>
            private static string Normalize(string value) { return (value ?? "").Replace("\r", "").Trim(); }
            internal void BindPath(string path) {
                expectedEtl = path;
            }
            /// <summary>
            /// Ownership needs a bound ETL path, status output showing an active memory logger, and
            /// a freshly read logger identity equal to the confirmed one. The current filter
            /// listing must also match the expected listing and this object's names. Any mismatch
            /// sets loggerReplaced, which makes Dispose preserve the filters.
            /// </summary>
            internal bool OwnsLogger(string output) {
                bool owns = !string.IsNullOrEmpty(expectedEtl)
                    && MemoryCaptureHelper.IsConfirmedActiveMemory(output)
                    && loggerIdentity != null
                    && loggerIdentity.Same(ReadLogger());
                if (owns) {
                    string listed = Command("filter", "list");
                    owns = Normalize(listed) == expectedFilters && OnlyOwnedFilters(listed, names);
                }
                if (!owns) {
                    loggerReplaced = true;
                    Event("logger_not_owned", new { reason = "ro_filter_logger_replaced_or_unverifiable" });
                }
                return owns;
            }
            /// <summary>
            /// True only for a non-empty listing without duplicate names whose set equals owned
            /// exactly.
            /// </summary>
            internal static bool OnlyOwnedFilters(string output, IEnumerable<string> owned) {
                List<string> listed = ListedFilters(output);
                return listed.Count > 0 && listed.Count == listed.Distinct(StringComparer.Ordinal).Count() && new HashSet<string>(listed, StringComparer.Ordinal).SetEquals(owned);
            }
            /// <summary>
            /// Returns the filter names that may be removed, or null to refuse. The listing must
            /// hold 1 to 32 unique names of the form RWX_&lt;8 hex&gt;_&lt;1-99&gt;, all with the
            /// same 12-character session prefix. When the record has a "names" list, every listed
            /// name must appear in it; without that key, any valid single-session listing is
            /// accepted.
            /// </summary>
            internal static string[] RecoverableFilters(string output, Dictionary<string, object> recovery) {
                List<string> listed = ListedFilters(output);
                if (listed.Count == 0 || listed.Count > 32 || listed.Distinct().Count() != listed.Count) return null;
                if (listed.Any(n => !Regex.IsMatch(n, "^RWX_[0-9a-f]{8}_[1-9][0-9]?$"))) return null;
                // All listed names must belong to a single session.
                if (listed.Select(n => n.Substring(0, 12)).Distinct().Count() != 1) return null;
                object value; IEnumerable owned;
                if (recovery.TryGetValue("names", out value)) { owned = value as IEnumerable; if (owned == null || value is string) return null;
                    HashSet<string> ownedNames = new HashSet<string>(owned.Cast<object>().Select(Convert.ToString), StringComparer.Ordinal);
                    if (listed.Any(n => !ownedNames.Contains(n))) return null;
                }
                return listed.ToArray();
            }
            /// <summary>
            /// Collects names from lines such as "Name: X", in English or Japanese, or from lines
            /// starting with a number followed by a name.
            /// </summary>
            private static List<string> ListedFilters(string output) {
                var result = new List<string>();
                string[] lines = (output ?? "").Split('\n');
                for (int i = 0; i < lines.Length; i++ ){string line=lines[i]; Match displayed=Regex.Match(line, "^\\s*(?:Name|名前|フィルター名)\\s*[:：]\\s*(.*?)\\s*$", RegexOptions.IgnoreCase), legacy=Regex.Match(line, "^\\s*[0-9]+\\s+(\\S+)(?:\\s+.*)?$");
                    if (displayed.Success) result.Add(displayed.Groups[1].Value);
                    else if (legacy.Success) result.Add(legacy.Groups[1].Value);
                }
                return result;
            }
            /// <summary>
            /// Runs once. If filters were installed and the logger was never disowned, and the
            /// listing still equals the expected one and this object's names, it removes all
            /// filters, confirms the list is empty and resets the recovery record. Otherwise the
            /// filters are left in place, the record stays pending and a failure is recorded. The
            /// Ragexe process handle is released in every case.
            /// </summary>
            public void Dispose() {
                if (disposed) return; disposed = true;
                try {
                    if (names.Count > 0) {
                        string current = Normalize(Command("filter", "list"));
                        if (loggerReplaced || current != expectedFilters || !OnlyOwnedFilters(current, names)) {
                            failure = "ro_filter_filter_cleanup_external_change";
                            Event("filters_preserved", new { reason = failure, action = "Do not run another capture until the remaining RO filters are reviewed." });
                        } else {
                            Command("filter", "remove");
                            if (!FiltersEmpty(Command("filter", "list"))) throw new InvalidOperationException("ro_filter_filter_cleanup_required");
                            WriteFilterReport(recoveryPath, new { pending = false });
                            Event("filters_removed", new { filters = names.Count });
                        }
                    }
                } finally {
                    if (process != null) process.Dispose();
                }
            }
        }
    }
}
