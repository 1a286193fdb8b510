/*
 * Samples world, map, process identity and connection flows from a running game process, keeps
 * them in memory, saves and reloads them as a per-session JSON journal, and uses them to attach
 * world and map to parsed shop observations. Start opens a reader and a profile and schedules Tick
 * every 250 ms, and Tick appends one sample per run. The samples list is also the lock that guards
 * the display strings, which GetDisplayState, PublishStatus and ReadStatus share across threads.
 * StopAndSave writes the journal and a status file, ImportJournal validates and reloads them, and
 * Apply links each shop timestamp to a bracketing pair of matching samples. MemoryProfileWizard
 * opens a wizard form only in a 64-bit administrator process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace RoShopWatcher.Client
{
    /// <summary>
    /// Tick runs on a thread-pool thread while the public methods run on the caller's thread, so
    /// the list and the display strings are mostly read and written inside lock(samples); timer and
    /// reader are set only by Start and Dispose.
    /// </summary>
    internal sealed class MemorySampler : IDisposable
    {
        /// <summary>
        /// Holds at most 4096 entries, a cap that both Tick and ImportJournal enforce, and serves
        /// as the lock object for the display fields.
        /// </summary>
        private readonly List<MemorySample> samples = new List<MemorySample>();
        private Timer timer;
        private ReadOnlyMemory reader;
        private MemoryProfile profile;
        /// <summary>
        /// Set to 1 while a Tick runs; the Interlocked exchange makes an overlapping timer callback
        /// return at once instead of running in parallel.
        /// </summary>
        private int busy;
        /// <summary>
        /// Stays 1 after the first diagnostic is written, so each capture logs only its first
        /// failure; Start resets it to 0.
        /// </summary>
        private int failureLogged;
        private string currentWorld;
        private string currentMap;
        private string readStatus = "未開始";
        private string captureContextStatus = "今回の記録: 未開始";
        /// <summary>
        /// The JSON that PublishStatus last wrote, used to skip rewriting an unchanged file; null
        /// forces the next write.
        /// </summary>
        private string lastPublishedStatus;

        /// <summary>
        /// Copies all four fields inside one lock so the caller never mixes a world from one tick
        /// with a status from another.
        /// </summary>
        public void GetDisplayState(out string world, out string map, out string status, out string captureContext)
        {
            lock (samples)
            {
                world = currentWorld;
                map = currentMap;
                status = readStatus;
                captureContext = captureContextStatus;
            }
        }

        /// <summary>
        /// Dispose runs first so no Tick can add a sample after the list is cleared; Dispose may
        /// wait up to 2 s for a running callback.
        /// </summary>
        public void ResetForCapture()
        {
            Dispose();
            lock (samples)
            {
                samples.Clear();
                currentWorld = null;
                currentMap = null;
                readStatus = "管理者補助処理の起動待ち";
                captureContextStatus = "今回の記録: 測定中";
                lastPublishedStatus = null;
            }
        }

        /// <summary>
        /// readStatus is rewritten only when it still holds the waiting or reading state, so a
        /// failure text set by Start or Tick stays visible.
        /// </summary>
        public void EndCaptureDisplay(bool failed)
        {
            Dispose();
            lock (samples)
            {
                captureContextStatus = failed ? "今回の記録: 開始・測定に失敗" : "今回の記録: 測定終了";
                if (readStatus == "管理者補助処理の起動待ち")
                {
                    readStatus = failed ? "測定を開始できませんでした" : "未取得";
                }
                else if (readStatus == "メモリ読取中")
                {
                    // As in StopAndSave, "acquired" needs a world from the last reading.
                    readStatus = currentWorld != null ? "取得済み" : "未取得";
                }
            }
        }

        /// <summary>
        /// The order matters: reset, clear the failure flag, open the reader, then load the profile
        /// keyed by the image hash and size. The timer starts with due time 0, so the first sample
        /// is taken at once and later samples every 250 ms. Without a profile the reader is
        /// released and no timer is created.
        /// </summary>
        public void Start()
        {
            ResetForCapture();
            Interlocked.Exchange(ref failureLogged, 0);
            try
            {
                reader = new ReadOnlyMemory();
                profile = CompatibilityProfiles.Load(reader.Sha256, reader.ImageSize);
                if (profile == null)
                {
                    readStatus = "対応情報がありません";
                    MemoryCaptureHelper.WriteMemoryDiagnostic(new InvalidOperationException("memory_profile_unavailable"));
                    reader.Dispose();
                    reader = null;
                    return;
                }
                readStatus = "メモリ読取中";
                timer = new Timer(Tick, null, 0, 250);
            }
            catch (Exception exception)
            {
                // Any exception clears world and map so the display does not keep stale values,
                // logs once, and Dispose releases a reader that may already be open.
                lock (samples)
                {
                    readStatus = FailureStatus(exception);
                    currentWorld = null;
                    currentMap = null;
                }
                LogFirstFailure(exception);
                Dispose();
            }
        }

        /// <summary>
        /// Win32 error 5 (access denied) gets its own permission text, other Win32 errors show
        /// their code, InvalidDataException gets the profile/value text, and anything else gets the
        /// generic text.
        /// </summary>
        private static string FailureStatus(Exception exception)
        {
            Win32Exception win = exception as Win32Exception;
            if (win != null)
            {
                return win.NativeErrorCode == 5 ? "ゲームへの読取権限がありません" : "Windows読取エラー " + win.NativeErrorCode;
            }
            if (exception is InvalidDataException)
            {
                return "対応情報または読取値を確認できません";
            }
            return "メモリ読取に失敗（ゲームの起動・接続状態を確認してください）";
        }

        private void Tick(object ignored)
        {
            if (Interlocked.Exchange(ref busy, 1) != 0)
            {
                return;
            }
            try
            {
                // A queued timer callback can still arrive after Dispose has cleared reader.
                if (reader == null)
                {
                    return;
                }
                // The read happens outside the lock, so a slow read does not block callers that
                // only want display state.
                MemorySample sample = reader.Sample(profile);
                lock (samples)
                {
                    // At 250 ms per tick, 4096 samples is about 1024 s, roughly 17 minutes. At the
                    // cap the throw lands in the catch below, which adds no placeholder because
                    // the count is not below 4096, and switches to a failure status.
                    if (samples.Count >= 4096)
                    {
                        throw new InvalidOperationException("memory_sample_limit");
                    }
                    samples.Add(sample);
                    currentWorld = sample.World;
                    currentMap = sample.Map;
                    readStatus = "メモリ読取中";
                }
            }
            catch (Exception exception)
            {
                LogFirstFailure(exception);
                lock (samples)
                {
                    if (samples.Count < 4096)
                    {
                        // A placeholder carrying only a time and a null World marks a gap; Apply
                        // skips any pair with a null World, so a shop seen across a failed read
                        // cannot be linked.
                        samples.Add(new MemorySample { AtUtc = DateTime.UtcNow });
                    }
                    currentWorld = null;
                    currentMap = null;
                    readStatus = FailureStatus(exception);
                }
            }
            finally
            {
                // Runs on every path, including the early return, so the guard never stays stuck
                // at 1.
                Interlocked.Exchange(ref busy, 0);
            }
        }

        private void LogFirstFailure(Exception exception)
        {
            // Exchange returns the old value, so only the first caller after a reset sees 0 and
            // writes the diagnostic.
            if (Interlocked.Exchange(ref failureLogged, 1) == 0)
            {
                MemoryCaptureHelper.WriteMemoryDiagnostic(exception);
            }
        }

        /// <summary>
        /// The snapshot is taken under the lock and serialized outside it. The file is rewritten
        /// atomically only when the JSON differs from the last write.
        /// </summary>
        public void PublishStatus(string directory)
        {
            StatusSnapshot snapshot;
            lock (samples)
            {
                snapshot = new StatusSnapshot
                {
                    World = currentWorld,
                    Map = currentMap,
                    ReadStatus = readStatus
                };
            }
            string json = new JavaScriptSerializer().Serialize(snapshot);
            if (json == lastPublishedStatus)
            {
                return;
            }
            AtomicFile.Write(Path.Combine(directory, "memory-status.json"), json);
            lastPublishedStatus = json;
        }

        /// <summary>
        /// Loads a status file written by PublishStatus, resolving the path through
        /// ResolveCaptureOutputDirectory. Any rejection returns without touching the current state:
        /// a file over 4096 bytes, a null status or one over 200 chars, a world outside
        /// ReadOnlyMemory.Worlds, or a map failing the pattern.
        /// </summary>
        public void ReadStatus(string directory)
        {
            try
            {
                string path = Path.Combine(
                    MemoryCaptureController.ResolveCaptureOutputDirectory(directory),
                    "memory-status.json");
                if (!File.Exists(path) || new FileInfo(path).Length > 4096)
                {
                    return;
                }
                StatusSnapshot snapshot = new JavaScriptSerializer().Deserialize<StatusSnapshot>(
                    File.ReadAllText(path, Encoding.UTF8));
                if (snapshot == null || snapshot.ReadStatus == null || snapshot.ReadStatus.Length > 200)
                {
                    return;
                }
                if (snapshot.World != null && !ReadOnlyMemory.Worlds.Contains(snapshot.World))
                {
                    return;
                }
                if (snapshot.Map != null && !Regex.IsMatch(snapshot.Map, "^[a-z0-9_@-]{1,32}$"))
                {
                    return;
                }
                lock (samples)
                {
                    currentWorld = snapshot.World;
                    currentMap = snapshot.Map;
                    readStatus = snapshot.ReadStatus;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.Security.SecurityException) { }
        }

        /// <summary>
        /// Shape of memory-status.json; its public fields let JavaScriptSerializer map it by name.
        /// </summary>
        internal sealed class StatusSnapshot
        {
            public string World;
            public string Map;
            public string ReadStatus;
        }

        /// <summary>
        /// Dispose runs first so the list is final before it is copied. readStatus becomes acquired
        /// only if the last reading had a world. Each Flows set is copied to an array for
        /// serialization.
        /// </summary>
        public void StopAndSave(string directory, string sessionId)
        {
            Dispose();
            Journal journal;
            lock (samples)
            {
                if (currentWorld != null)
                {
                    readStatus = "取得済み";
                }
                journal = new Journal
                {
                    SessionId = sessionId,
                    Samples = samples.Select(s => new RecordedSample
                    {
                        AtUtc = s.AtUtc,
                        Pid = s.Pid,
                        StartTicks = s.StartTicks,
                        World = s.World,
                        Map = s.Map,
                        Flows = s.Flows == null ? null : s.Flows.ToArray()
                    }).ToArray()
                };
            }
            // The 8 MiB length and depth 16 limits match those ImportJournal uses, so a saved
            // journal can always be read back.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 16 };
            AtomicFile.Write(Path.Combine(directory, "memory-samples.json"), serializer.Serialize(journal));
            // Publishing after the journal write makes the status file carry the final status set
            // above.
            PublishStatus(directory);
        }

        /// <summary>
        /// Reloads a saved capture. A missing journal only sets a status, while any other problem
        /// throws InvalidDataException. Samples are added only after every entry passes, so a
        /// partly valid journal is never loaded.
        /// </summary>
        public void ImportJournal(string directory)
        {
            ResetForCapture();
            ReadStatus(directory);
            string path = Path.Combine(directory, "memory-samples.json");
            if (!File.Exists(path))
            {
                lock (samples)
                {
                    readStatus = "この記録にはメモリ取得情報がありません";
                }
                return;
            }
            // The size is checked before reading, so a file over 8 MiB is never loaded into
            // memory.
            if (new FileInfo(path).Length > 8 * 1024 * 1024)
            {
                throw new InvalidDataException("memory_journal_size");
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 16 };
            Journal journal = serializer.Deserialize<Journal>(File.ReadAllText(path, Encoding.UTF8));
            // SessionId must equal the id derived for this directory, which rejects a journal
            // copied from another capture.
            if (journal == null || journal.SessionId != MemoryCaptureController.CaptureSessionId(directory) ||
                journal.Samples == null || journal.Samples.Length > 4096)
            {
                throw new InvalidDataException("memory_journal_invalid");
            }
            // Timestamps must be non-decreasing, and equal times are allowed; Apply relies on this
            // order when it scans adjacent pairs.
            DateTime previous = DateTime.MinValue;
            foreach (RecordedSample sample in journal.Samples)
            {
                if (sample == null || sample.AtUtc < previous)
                {
                    throw new InvalidDataException("memory_journal_order");
                }
                previous = sample.AtUtc;
                // A null World is a gap placeholder as written by Tick, and it must carry no map
                // or flows.
                bool unknown = sample.World == null;
                if (unknown)
                {
                    if (sample.Map != null || sample.Flows != null)
                    {
                        throw new InvalidDataException("memory_journal_partial");
                    }
                    continue;
                }
                // A known sample needs a listed world and a map of 1–32 lowercase letters, digits,
                // '_', '@' or '-'. It also needs positive Pid and StartTicks and 1–128 flows, each
                // 7–64 characters of digits, '.', ':' or '>'.
                if (!ReadOnlyMemory.Worlds.Contains(sample.World) ||
                    sample.Map == null || !Regex.IsMatch(sample.Map, "^[a-z0-9_@-]{1,32}$") ||
                    sample.Pid <= 0 || sample.StartTicks <= 0 ||
                    sample.Flows == null || sample.Flows.Length == 0 || sample.Flows.Length > 128 ||
                    sample.Flows.Any(flow => flow == null || !Regex.IsMatch(flow, "^[0-9.:>]{7,64}$")))
                {
                    throw new InvalidDataException("memory_journal_sample");
                }
            }
            lock (samples)
            {
                // Flows are rebuilt as ordinal HashSets for the SetEquals and Contains calls in
                // Apply.
                samples.AddRange(journal.Samples.Select(s => new MemorySample
                {
                    AtUtc = s.AtUtc,
                    Pid = s.Pid,
                    StartTicks = s.StartTicks,
                    World = s.World,
                    Map = s.Map,
                    Flows = s.Flows == null ? null : new HashSet<string>(s.Flows, StringComparer.Ordinal)
                }));
            }
        }

        internal sealed class Journal
        {
            public string SessionId;
            public RecordedSample[] Samples;
        }

        /// <summary>
        /// Array-based mirror of MemorySample so the journal serializes Flows as a JSON array.
        /// </summary>
        internal sealed class RecordedSample
        {
            public DateTime AtUtc;
            public int Pid;
            public long StartTicks;
            public string World;
            public string Map;
            public string[] Flows;
        }

        /// <summary>
        /// The list is copied under the lock so Tick can keep running. A shop is linked by the
        /// first adjacent pair that brackets its time, shares Pid, StartTicks, world, map and flow
        /// set, lies within 0.5 s on both sides, and contains its ConnectionFlow. Example: samples
        /// at 10.00 and 10.25 with a shop at 10.10 give deltas 0.10 and 0.15, so it is linked.
        /// </summary>
        public void Apply(CaptureParseResult parsed)
        {
            MemorySample[] sorted;
            lock (samples)
            {
                sorted = samples.ToArray();
            }
            int linked = 0;
            foreach (ShopObservation shop in parsed.Shops)
            {
                for (int i = 1; i < sorted.Length; i++)
                {
                    MemorySample before = sorted[i - 1];
                    MemorySample after = sorted[i];
                    if (before.World == null || after.World == null || before.Pid != after.Pid ||
                        before.StartTicks != after.StartTicks || before.World != after.World || before.Map != after.Map ||
                        !before.Flows.SetEquals(after.Flows) ||
                        before.AtUtc > shop.ObservedAtUtc || after.AtUtc < shop.ObservedAtUtc)
                    {
                        continue;
                    }
                    double captureDelta = (shop.ObservedAtUtc - before.AtUtc).TotalSeconds;
                    double followingDelta = (after.AtUtc - shop.ObservedAtUtc).TotalSeconds;
                    if (captureDelta <= 0.5 && followingDelta <= 0.5 && before.Flows.Contains(shop.ConnectionFlow))
                    {
                        shop.World = before.World;
                        shop.Map = before.Map;
                        shop.ContextVerified = true;
                        shop.ConnectionVerified = shop.PacketEvidenceComplete;
                        linked++;
                        // The window spans from the earlier to the later of the position time and
                        // the observed time. The nearest samples outside it must lie within 0.5 s
                        // of its ends. Every sample between them must match this capture and
                        // contain the flow, with gaps of at most 1.0 s. Example: with position at
                        // 10.0 and observation at 12.0, one placeholder at 11.0 breaks sameCapture
                        // and sets the hold reason.
                        if (shop.PositionObservedAtUtc.HasValue)
                        {
                            DateTime first = shop.PositionObservedAtUtc.Value < shop.ObservedAtUtc
                                ? shop.PositionObservedAtUtc.Value : shop.ObservedAtUtc;
                            DateTime last = shop.PositionObservedAtUtc.Value > shop.ObservedAtUtc
                                ? shop.PositionObservedAtUtc.Value : shop.ObservedAtUtc;
                            MemorySample coveringBefore = sorted.LastOrDefault(s => s.AtUtc <= first);
                            MemorySample coveringAfter = sorted.FirstOrDefault(s => s.AtUtc >= last);
                            bool coveringWindowContinuous = coveringBefore != null && coveringAfter != null &&
                                (first - coveringBefore.AtUtc).TotalSeconds <= 0.5 &&
                                (coveringAfter.AtUtc - last).TotalSeconds <= 0.5;
                            bool inWindowSamplesContinuous = true;
                            MemorySample previousInWindow = null;
                            Func<MemorySample, bool> covered = s => coveringBefore != null && coveringAfter != null &&
                                s.AtUtc >= coveringBefore.AtUtc && s.AtUtc <= coveringAfter.AtUtc;
                            foreach (MemorySample coveringSample in sorted.Where(covered))
                            {
                                bool sameCapture = coveringSample.World == before.World &&
                                    coveringSample.Map == before.Map && coveringSample.Pid == before.Pid &&
                                    coveringSample.StartTicks == before.StartTicks && coveringSample.Flows != null &&
                                    coveringSample.Flows.Contains(shop.ConnectionFlow);
                                if (!sameCapture || previousInWindow != null &&
                                    (coveringSample.AtUtc - previousInWindow.AtUtc).TotalSeconds > 1.0)
                                {
                                    inWindowSamplesContinuous = false;
                                }
                                previousInWindow = coveringSample;
                            }
                            if (!coveringWindowContinuous || !inWindowSamplesContinuous)
                            {
                                shop.PositionLinkVerified = false;
                                shop.HoldReason = "memory_identity_interval_unconfirmed";
                            }
                        }
                        // Position records keep their kind and stop at the first linking pair.
                        if (shop.RecordKind == "position")
                        {
                            break;
                        }
                        // Other records become normal only when the listing is complete and both
                        // the position link and the connection are verified; otherwise they become
                        // reference.
                        shop.RecordKind = shop.ListingComplete && shop.PositionLinkVerified && shop.ConnectionVerified
                            ? "normal" : "reference";
                        if (shop.RecordKind == "normal")
                        {
                            shop.HoldReason = null;
                        }
                        // Leaving the inner loop makes the first matching pair the only one
                        // applied to this shop.
                        break;
                    }
                }
            }
            // Logged when none of the shops present, other than position records, could be linked.
            if (linked == 0 && parsed.Shops.Any(shop => shop.RecordKind != "position"))
            {
                MemoryCaptureHelper.WriteMemoryDiagnostic(new InvalidOperationException("memory_context_not_linked"));
            }
            // Counts linked non-position shops with a non-blank world and map. The status text
            // distinguishes shops that failed to match, no listing shops at all, and the linked
            // count.
            List<ShopObservation> contextVerified = parsed.Shops
                .Where(shop => shop.ContextVerified && !String.IsNullOrWhiteSpace(shop.World) && !String.IsNullOrWhiteSpace(shop.Map) && shop.RecordKind != "position")
                .ToList();
            lock (samples)
            {
                captureContextStatus = contextVerified.Count == 0
                    ? (parsed.Shops.Any(shop => shop.RecordKind != "position")
                        ? "今回の記録: サーバー・マップを露店情報へ照合できませんでした"
                        : "今回の記録: 商品一覧の露店情報なし")
                    : "今回の記録: 露店 " + contextVerified.Count + " 件";
            }
        }

        /// <summary>
        /// timer.Dispose(WaitHandle) signals once any running callback has finished, and the wait
        /// is capped at 2 s. The null checks make a repeated call a no-op.
        /// </summary>
        public void Dispose()
        {
            if (timer != null)
            {
                using (ManualResetEvent finished = new ManualResetEvent(false))
                {
                    timer.Dispose(finished);
                    finished.WaitOne(2000);
                }
                timer = null;
            }
            if (reader != null)
            {
                reader.Dispose();
                reader = null;
            }
        }
    }

    /// <summary>
    /// Returns 3 without showing anything unless the process is 64-bit (IntPtr.Size 8) and runs as
    /// administrator. Otherwise it runs WizardForm on this thread and returns 0 once the form
    /// closes.
    /// </summary>
    internal static class MemoryProfileWizard
    {
        internal static int Run()
        {
            if (IntPtr.Size != 8 || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                MessageBox.Show("この確認画面は64ビットWindowsの管理者権限で起動してください。", "ROの対応情報を更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 3;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WizardForm());
            return 0;
        }
    }
}
