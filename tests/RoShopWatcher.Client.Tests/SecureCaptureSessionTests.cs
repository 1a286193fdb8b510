/*
 * Tests SecureCaptureSession.Acquire against a session folder laid out on disk. Each test makes a
 * unique root under the temp folder and builds the session folder and its owner.json with Prepare.
 * It then calls Acquire with the PID and start time that owner.json should match, and the finally
 * block deletes the whole root. The success case checks the protected subfolder and its copy of
 * owner.json. The theory plants one fault per case and checks that the thrown exception maps to
 * the expected exit code, and that code to the expected stage name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class SecureCaptureSessionTests
    {
        private static readonly int Pid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Start time in UTC ticks pairs with the PID to identify the parent, so a new process
        /// reusing the same PID still fails to match.
        /// </summary>
        private static readonly long Started = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;

        /// <summary>
        /// Lays out a session folder the way MemoryCaptureController.Start does: named with the
        /// 32-hex id, holding owner.json with the parent's PID and start time.
        /// </summary>
        private static string Prepare(string root, string id, string owner, int pid, long started)
        {
            string folder = Path.Combine(root, id);
            Directory.CreateDirectory(folder);
            // Written through the controller's own WriteJson, so Acquire reads exactly the format
            // it will meet at run time.
            MemoryCaptureController.WriteJson(Path.Combine(folder, "owner.json"), new Dictionary<string, object>
            {
                { "schema", 1 }, { "owner", owner }, { "session_id", id }, { "keep_capture_logs", false }, { "ro_traffic_only", false },
                { "log_directory", "" }, { "parent_pid", pid }, { "parent_start_utc_ticks", started },
                { "created_at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            });
            return folder;
        }

        private static string NewRoot()
        {
            // A fresh GUID per test keeps parallel or leftover runs from sharing a folder.
            return Path.Combine(Path.GetTempPath(), "rsw-session-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void AcquireGivesTheProtectedFolderThatTheMainWindowReads()
        {
            string root = NewRoot(), id = Guid.NewGuid().ToString("N");
            try
            {
                string folder = Prepare(root, id, "RoShopWatcher.Client", Pid, Started);
                string copy;
                using (SecureCaptureSession session = SecureCaptureSession.Acquire(folder, id, Pid, Started))
                {
                    Assert.Equal(Path.Combine(folder, "protected"), session.DirectoryPath);
                    // The main window's lookup must resolve to the same protected folder once
                    // Acquire has created it.
                    Assert.Equal(session.DirectoryPath, MemoryCaptureController.ResolveCaptureOutputDirectory(folder));
                    copy = Path.Combine(session.DirectoryPath, "owner.json");
                    // Acquire leaves a byte-identical copy of owner.json inside the protected
                    // folder.
                    Assert.Equal(File.ReadAllText(Path.Combine(folder, "owner.json")), File.ReadAllText(copy));
                }
                // Releasing the session keeps a folder that holds files.
                Assert.True(File.Exists(copy));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        /// <summary>
        /// The "dead parent" and "restarted parent" cases share one code, so both are rejected by
        /// the same parent check and only the injected data differs.
        /// </summary>
        [Theory]
        [InlineData("wrong session id", 200123, "session_directory")]
        [InlineData("foreign owner", 202005, "owner_identity")]
        [InlineData("dead parent", 203087, "parent_process")]
        [InlineData("restarted parent", 203087, "parent_process")]
        [InlineData("existing protected folder", 204183, "protected_directory")]
        public void AcquireFailsAtItsStage(string fault, int exitCode, string stage)
        {
            string root = NewRoot(), id = Guid.NewGuid().ToString("N");
            try
            {
                int pid = Pid; long started = Started;
                if (fault == "dead parent")
                    using (Process ended = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { ended.WaitForExit(); pid = ended.Id; }
                // Shifts the recorded start by one hour, so the PID is alive but its start time
                // disagrees.
                if (fault == "restarted parent") started -= TimeSpan.TicksPerHour;
                string folder = Prepare(root, id, fault == "foreign owner" ? "OtherClient" : "RoShopWatcher.Client", pid, started);
                // Acquire must create the protected folder itself, so a pre-existing one is
                // rejected.
                if (fault == "existing protected folder") Directory.CreateDirectory(Path.Combine(folder, "protected"));
                // A new random id no longer matches the folder name, which was built from the real
                // id.
                string asked = fault == "wrong session id" ? Guid.NewGuid().ToString("N") : id;
                Exception failure = Assert.ThrowsAny<Exception>(() => SecureCaptureSession.Acquire(folder, asked, pid, started));
                Assert.Equal(exitCode, SecureCaptureSession.FailureExitCode(failure));
                Assert.Equal(stage, SecureCaptureSession.FailureStage(exitCode));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}
