/*
 * Tests the private helpers of MemoryCaptureHelper and its nested RoConnectionFilter by
 * reflection, so no test-only public surface is needed. The helpers either return a value or
 * throw, and a failure is checked by its exception message code. The status tests feed
 * pktmon-style text in English and Japanese to the idle, active-memory and health checks, and the
 * ETL test covers choosing the single ETL file. The filter tests build a RoConnectionFilter over a
 * FakePktmon and an endpoint list, then call Prepare, Poll, BindPath, ConfirmLogger, OwnsLogger
 * and Dispose in that order, and read the JSON journals the filter leaves in a fresh temporary
 * folder that each test deletes in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class MemoryCaptureHelperTests
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so one flag set finds any
        /// member by name whatever its visibility.
        /// </summary>
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// Looked up by name; if the nested type is renamed, this is null and every filter test
        /// fails at its first use.
        /// </summary>
        private static readonly Type FilterType = typeof(MemoryCaptureHelper).GetNestedType("RoConnectionFilter", BindingFlags.NonPublic);

        /// <summary>
        /// Invokes a method by name; GetMethod throws AmbiguousMatchException if the name is
        /// overloaded, so each called helper must have a unique name.
        /// </summary>
        private static object Call(Type type, object target, string name, params object[] args)
        {
            // Unwrapping the TargetInvocationException rethrows the helper's own exception with
            // its stack, so Code can read its message; the bare throw after it is never reached
            // and only closes the catch block.
            try { return type.GetMethod(name, Hidden).Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// All MemoryCaptureHelper helpers used here are static, hence the null target.
        /// </summary>
        private static object Helper(string name, params object[] args) { return Call(typeof(MemoryCaptureHelper), null, name, args); }

        /// <summary>
        /// Fails the test if nothing is thrown; otherwise returns the message, which the helpers
        /// use as a failure code.
        /// </summary>
        private static string Code(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }

        private static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so parallel tests never share a
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "rsw-helper-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void StatusTextsAreReadAsIdleOrActiveMemoryInEnglishAndJapanese()
        {
            // Each tuple holds the status text, whether it reads as idle, and whether it reads as
            // an active memory-mode logger; circular mode is running but neither.
            var cases = new[]
            {
                Tuple.Create("Packet Monitor is not running.", true, false),
                Tuple.Create("パケット モニターは実行されていません。", true, false),
                Tuple.Create("Packet Monitor is running.\nLog mode: memory\nLost events: 0", false, true),
                Tuple.Create("ログ モード: メモリ\n失われたイベント: 0", false, true),
                Tuple.Create("Packet Monitor is running.\nLog mode: circular", false, false),
                // Any "stopped" makes the text idle, whatever the log mode says.
                Tuple.Create("Log mode: memory\nCapture stopped", true, false),
            };
            foreach (var c in cases)
            {
                // Both checks run on every text, so each case also proves the other reading is
                // rejected.
                Assert.Equal(c.Item2, (bool)Helper("IsConfirmedIdle", c.Item1));
                Assert.Equal(c.Item3, (bool)Helper("IsConfirmedActiveMemory", c.Item1));
            }
        }

        [Fact]
        public void CaptureHealthFailsOnLossCapacityAndMissingCounters()
        {
            // Passes silently when both loss counters are zero and used memory is below the limit;
            // the Japanese line shows that a full-width colon is accepted too.
            Helper("VerifyCaptureHealth", "Lost events: 0\nLost buffers: 0\nUsed memory: 128 MB");
            Helper("VerifyCaptureHealth", "失われたイベント：0\n失われたバッファー: 0\n使用されているメモリ: 12 MB");
            // Both label orders are recognised, and any non-zero loss fails, even with the other
            // counter at zero.
            Assert.Equal("memory_capture_loss_detected", Code(() => Helper("VerifyCaptureHealth", "Events lost: 3\nLost buffers: 0\nUsed memory: 1 MB")));
            Assert.Equal("memory_capture_loss_detected", Code(() => Helper("VerifyCaptureHealth", "Lost events: 0\nBuffers lost: 1\nUsed memory: 1 MB")));
            // The thousands separator is read, so the value is 1024 MB, above the limit that 128
            // MB stays under.
            Assert.Equal("memory_capture_capacity_exceeded", Code(() => Helper("VerifyCaptureHealth", "Lost events: 0\nLost buffers: 0\nUsed memory: 1,024 MB")));
            // A missing counter is never taken as zero: lost buffers missing here, used memory on
            // the next line, and all three on the one after.
            Assert.Equal("memory_capture_counters_unavailable", Code(() => Helper("VerifyCaptureHealth", "Lost events: 0\nUsed memory: 1 MB")));
            Assert.Equal("memory_capture_counters_unavailable", Code(() => Helper("VerifyCaptureHealth", "Lost events: 0\nLost buffers: 0")));
            Assert.Equal("memory_capture_counters_unavailable", Code(() => Helper("VerifyCaptureHealth", "Packet Monitor is not running.")));
        }

        [Fact]
        public void ResolveEtlNeedsExactlyOneNonEmptyEtlThatTheStopOutputDoesNotContradict()
        {
            string folder = NewFolder();
            try
            {
                // An empty folder has no candidate, which counts as missing rather than invalid.
                Assert.Equal("memory_etl_output_missing_or_ambiguous", Code(() => Helper("ResolveEtl", folder, "")));
                string etl = Path.Combine(folder, "ro_capture.etl");
                // A zero-length ETL is found but rejected as invalid.
                File.WriteAllText(etl, "");
                Assert.Equal("memory_etl_invalid", Code(() => Helper("ResolveEtl", folder, "")));
                File.WriteAllText(etl, "capture");
                // When the stop output names the same file, that path is returned.
                Assert.Equal(etl, (string)Helper("ResolveEtl", folder, "Log file: " + etl));
                // A candidate alone is not enough: a stop output naming another path is a
                // contradiction and fails.
                Assert.Equal("memory_etl_stop_path_candidate_mismatch", Code(() => Helper("ResolveEtl", folder, "Log file: C:\\Windows\\PktMon.etl")));
                // A second .etl with any name makes the choice ambiguous, so exactly one ETL must
                // exist.
                File.WriteAllText(Path.Combine(folder, "other.etl"), "capture");
                Assert.Equal("memory_etl_output_missing_or_ambiguous", Code(() => Helper("ResolveEtl", folder, "")));
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>A pktmon that keeps its filter list in memory and records every command.</summary>
        private sealed class FakePktmon
        {
            /// <summary>
            /// The filter list that "add" and "remove" change and that every command's output
            /// reports.
            /// </summary>
            public readonly List<string> Filters = new List<string>();
            /// <summary>
            /// Each command joined with spaces, so tests can assert the exact argument lists sent.
            /// </summary>
            public readonly List<string> Commands = new List<string>();
            public string Run(string[] arguments)
            {
                Commands.Add(string.Join(" ", arguments));
                // The verb is read at index 1 and the filter name at index 2; any "remove" clears
                // the whole list, whatever name it carries.
                if (arguments[1] == "add") Filters.Add(arguments[2]);
                if (arguments[1] == "remove") Filters.Clear();
                // Output follows the two forms the filter parses: the empty phrase, or one "Name:"
                // line per filter.
                return Filters.Count == 0 ? "No filters." : string.Join("\n", Filters.Select(f => "Name: " + f));
            }
        }

        /// <summary>
        /// Each endpoint is an address and two ports; the filter reads them through read, which
        /// returns a copy, so a test can add endpoints between polls.
        /// </summary>
        private static IDisposable NewFilter(string folder, FakePktmon pktmon, List<Tuple<string, int, int>> endpoints)
        {
            Func<string[], string> command = pktmon.Run;
            Func<List<Tuple<string, int, int>>> read = () => endpoints.ToList();
            // Arguments must match the non-public constructor in order; only the first eight
            // characters of the 32-character session id appear in filter names, as in
            // RWX_0123abcd_1.
            return (IDisposable)Activator.CreateInstance(FilterType, Hidden, null,
                new object[] { folder, "0123abcd" + new string('0', 24), new ClientSettings(), command, read }, null);
        }

        [Fact]
        public void PrepareRefusesExistingFiltersAndAClientWithoutConnections()
        {
            string folder = NewFolder();
            try
            {
                var pktmon = new FakePktmon();
                // A filter that this session did not add must stop Prepare before anything is
                // added.
                pktmon.Filters.Add("SomeoneElse");
                var endpoints = new List<Tuple<string, int, int>> { Tuple.Create("127.0.0.1", 40000, 5121) };
                Assert.Equal("ro_filter_existing_pktmon_filters", Code(() => Call(FilterType, NewFilter(folder, pktmon, endpoints), "Prepare")));
                // With no connections to filter there is nothing to capture, so Prepare refuses
                // with its own code.
                Assert.Equal("ro_filter_login_ro_first", Code(() => Call(FilterType, NewFilter(folder, new FakePktmon(), new List<Tuple<string, int, int>>()), "Prepare")));
                // The refusal leaves the foreign filter untouched.
                Assert.Equal(new[] { "SomeoneElse" }, pktmon.Filters);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void EachConnectionAddsOneOwnedFilterAndDisposeRemovesThem()
        {
            string folder = NewFolder();
            try
            {
                var pktmon = new FakePktmon();
                var endpoints = new List<Tuple<string, int, int>> { Tuple.Create("127.0.0.1", 40000, 5121) };
                var filter = NewFilter(folder, pktmon, endpoints);
                Call(FilterType, filter, "Prepare");
                // Poll returns false while tracking is healthy.
                Assert.False((bool)Call(FilterType, filter, "Poll"));
                // A connection whose two ports are equal gives an add command that carries the
                // port once.
                endpoints.Add(Tuple.Create("127.0.0.1", 5121, 5121));
                Assert.False((bool)Call(FilterType, filter, "Poll"));
                // Filters are numbered in the order their connections appear, one per connection,
                // with the session prefix in each name.
                Assert.Equal(new[] { "filter add RWX_0123abcd_1 -t TCP -i 127.0.0.1 -p 40000 5121", "filter add RWX_0123abcd_2 -t TCP -i 127.0.0.1 -p 5121" },
                    pktmon.Commands.Where(c => c.StartsWith("filter add")));
                Call(FilterType, filter, "BindPath", Path.Combine(folder, "x.etl"));
                // BindPath and ConfirmLogger come before OwnsLogger, which then accepts a running
                // memory-mode logger.
                Call(FilterType, filter, "ConfirmLogger");
                Assert.True((bool)Call(FilterType, filter, "OwnsLogger", "Packet Monitor is running.\nLog mode: memory"));
                // Dispose removes the owned filters, clears the pending flag in
                // filter-recovery.json and records filters_removed in ro-filter.json.
                filter.Dispose();
                Assert.Empty(pktmon.Filters);
                Assert.Contains("\"pending\":false", File.ReadAllText(Path.Combine(folder, "filter-recovery.json")));
                Assert.Contains("filters_removed", File.ReadAllText(Path.Combine(folder, "ro-filter.json")));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void AnOutsideChangeOrALostLoggerStopsTrackingAndKeepsTheFilters()
        {
            string folder = NewFolder();
            try
            {
                var pktmon = new FakePktmon();
                var endpoints = new List<Tuple<string, int, int>> { Tuple.Create("127.0.0.1", 40000, 5121) };
                var filter = NewFilter(folder, pktmon, endpoints);
                Call(FilterType, filter, "Prepare");
                // A filter added from outside, together with a new connection, is seen on the next
                // Poll.
                pktmon.Filters.Add("SomeoneElse");
                endpoints.Add(Tuple.Create("127.0.0.1", 40001, 5121));
                // True means tracking has stopped; the reason is kept in TrackingFailure.
                Assert.True((bool)Call(FilterType, filter, "Poll"));
                Assert.Equal("ro_filter_filters_changed_externally", FilterType.GetProperty("TrackingFailure", Hidden).GetValue(filter));
                filter.Dispose();
                // After an outside change Dispose removes nothing, not even its own filter, and
                // the new connection never got a filter.
                Assert.Equal(new[] { "RWX_0123abcd_1", "SomeoneElse" }, pktmon.Filters);

                pktmon = new FakePktmon();
                // A second filter in the same folder writes over the same journal files.
                filter = NewFilter(folder, pktmon, endpoints.Take(1).ToList());
                Call(FilterType, filter, "Prepare");
                Call(FilterType, filter, "BindPath", Path.Combine(folder, "x.etl"));
                Call(FilterType, filter, "ConfirmLogger");
                // A stopped logger is not owned, so this session no longer controls the capture.
                Assert.False((bool)Call(FilterType, filter, "OwnsLogger", "Packet Monitor is not running."));
                filter.Dispose();
                Assert.Equal(new[] { "RWX_0123abcd_1" }, pktmon.Filters);
                // With the logger lost, Dispose keeps the filters and the journal says so.
                Assert.Contains("filters_preserved", File.ReadAllText(Path.Combine(folder, "ro-filter.json")));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void RecoveryRemovesOnlyListsOfOneRecordedSessionAndFiltersEmptyNeedsTheWholeText()
        {
            // Returns the filter names to remove for a listing and a recorded session, or null
            // when removal cannot be proved to touch only that session.
            Func<string, Dictionary<string, object>, string[]> recoverable = (output, record) =>
                (string[])Call(FilterType, null, "RecoverableFilters", output, record);
            var names = new Dictionary<string, object> { { "names", new object[] { "RWX_0123abcd_1", "RWX_0123abcd_2" } } };
            // Recorded names match the listing exactly; the English "Name:" label and the Japanese
            // label with a full-width colon are both read.
            Assert.Equal(new[] { "RWX_0123abcd_1", "RWX_0123abcd_2" }, recoverable("Name: RWX_0123abcd_1\n名前： RWX_0123abcd_2", names));
            // Without recorded names, a table row is accepted when every listed name belongs to
            // one session.
            Assert.Equal(new[] { "RWX_0123abcd_1" }, recoverable("   1  RWX_0123abcd_1  TCP  127.0.0.1", new Dictionary<string, object>()));
            // A listed name outside the record makes the whole listing unrecoverable.
            Assert.Null(recoverable("Name: RWX_0123abcd_3", names));
            // A name listed twice is refused rather than collapsed.
            Assert.Null(recoverable("Name: RWX_0123abcd_1\nName: RWX_0123abcd_1", names));
            // Names from two session prefixes are never removed together.
            Assert.Null(recoverable("Name: RWX_0123abcd_1\nName: RWX_99999999_1", new Dictionary<string, object>()));
            Assert.Null(recoverable("Name: SomeoneElse", new Dictionary<string, object>()));
            // A "names" value that is not an array is treated as no usable record, and the
            // foreign-looking listing is refused.
            Assert.Null(recoverable("Name: RWX_0123abcd_1", new Dictionary<string, object> { { "names", "RWX_0123abcd_1" } }));
            // Nothing listed means nothing to remove, which is null, not an empty array.
            Assert.Null(recoverable("No filters.", names));

            // Surrounding spaces and CRLF are ignored, and both English and Japanese empty phrases
            // count.
            foreach (string empty in new[] { "No filters.", " No packet filters \r\n", "フィルターはありません。", "パケット フィルター: なし" })
                Assert.True((bool)Call(FilterType, null, "FiltersEmpty", empty));
            // An empty string is not a confirmation, and the empty phrase only counts as the whole
            // text, never beside a listed name.
            foreach (string listed in new[] { "", "No filters.\nName: x", "Name: x" })
                Assert.False((bool)Call(FilterType, null, "FiltersEmpty", listed));
        }
    }
}
