/*
 * Checks three parts of the capture side against real files in throwaway folders: the atomic
 * writer, a capture session whose helper process fails, and the memory status file passed from the
 * helper to the window. Each test makes its own folder, under the temp path or in a
 * TemporaryDataHome, and removes it at the end, so the tests share nothing on disk. The session
 * test needs its calls in order: Start, ReadState polling, CleanupFailedSession, then
 * ReleaseSession. The status test has the helper publish into the session's protected subfolder
 * before the window reads the session folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    public class AtomicFileTests
    {
        [Fact]
        public void WriteReplacesTheWholeFileAndAFailedRenameLeavesNoTemporaryFile()
        {
            // A fresh GUID in the folder name keeps repeated or parallel runs apart, and the
            // finally block deletes the folder with whatever is left in it.
            string folder = Path.Combine(Path.GetTempPath(), "rsw-atomic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string file = Path.Combine(folder, "状態.json");
                // The first write is 5000 characters and the second is 8, so reading back only the
                // short text shows the file is replaced whole, with no tail of the old content
                // left behind.
                AtomicFile.Write(file, new string('x', 5000));
                AtomicFile.Write(file, "{\"短\":1}");
                Assert.Equal("{\"短\":1}", File.ReadAllText(file));
                // The folder holds only the target, so neither write left a temporary file beside
                // it.
                Assert.Equal(new[] { file }, Directory.GetFileSystemEntries(folder));
                // A directory cannot be replaced by a file: the rename fails with access denied.
                string taken = Path.Combine(folder, "taken");
                Directory.CreateDirectory(Path.Combine(taken, "inner"));
                // Writing to the path of an existing directory makes the final rename fail, and
                // the writer reports this as an IOException with a fixed message and the native
                // error as its inner exception.
                var error = Assert.Throws<IOException>(() => AtomicFile.Write(taken, "x"));
                Assert.Equal("atomic_file_rename_failed", error.Message);
                Assert.Equal(5, ((Win32Exception)error.InnerException).NativeErrorCode);
                // After the failure the folder still holds only the earlier file and the
                // directory, so the temporary file written before the rename was deleted.
                Assert.Equal(new[] { file, taken }, Directory.GetFileSystemEntries(folder));
            }
            finally { Directory.Delete(folder, true); }
        }
    }

    public class CaptureStartTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets
        /// its own data home.
        /// </summary>
        private readonly TemporaryDataHome home = new TemporaryDataHome();

        public void Dispose() { home.Dispose(); }

        [Fact]
        public void AHelperThatFailsEndsAsAnErrorAndCleanupRemovesItsSession()
        {
            // Under the test runner the executable is the runner itself, so the helper that Start
            // launches is a real process that rejects the helper arguments (its message shows in
            // the test output) and exits with code 1.
            var controller = new MemoryCaptureController();
            controller.Start();
            string directory = MemoryCaptureController.GetSessionDirectory(controller.SessionId);
            Assert.True(File.Exists(Path.Combine(directory, "owner.json")));
            // A second Start on a controller that already holds a session is refused.
            Assert.Throws<InvalidOperationException>(() => controller.Start());
            CaptureState state = controller.ReadState();
            // Polls every 100 ms for up to 60 seconds while the helper is still starting; if time
            // runs out, the status assertion below fails.
            for (var clock = Stopwatch.StartNew(); state.Status == "starting" && clock.Elapsed.TotalSeconds < 60; state = controller.ReadState())
                Thread.Sleep(100);
            // The helper left its "starting" state behind and exited with a nonzero code.
            Assert.Equal("error", state.Status);
            Assert.Equal("helper", state.Stage);
            // When the helper gives no error of its own, the controller reports stage helper with
            // this fixed message.
            Assert.Equal("記録を安全に開始・完了できませんでした。保存先とアクセス権を確認してください。", state.Message);
            // An error state of the helper's own is passed on with its message.
            MemoryCaptureController.WriteState(directory, new CaptureState { SessionId = controller.SessionId, Status = "error", Stage = "capture", Message = "記録に失敗しました。" });
            Assert.Equal("記録に失敗しました。", controller.ReadState().Message);
            // CleanupFailedSession deletes the whole session directory, and after ReleaseSession
            // ReadState has no session to read and returns null.
            controller.CleanupFailedSession();
            Assert.False(Directory.Exists(directory));
            controller.ReleaseSession();
            Assert.Null(controller.ReadState());
        }
    }

    public class MemoryStatusTests
    {
        [Fact]
        public void PublishedStatusIsReadFromTheSessionAndBadFilesLeaveTheDisplayUnchanged()
        {
            string session = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string written = Path.Combine(session, "protected");
            Directory.CreateDirectory(written);
            try
            {
                // ReadStatus looks for memory-status.json in the protected subfolder of the folder
                // it is given.
                string file = Path.Combine(written, "memory-status.json");
                var source = new MemorySampler();
                File.WriteAllText(file, "{\"World\":\"Urdr\",\"Map\":\"prontera\",\"ReadStatus\":\"メモリ読取中\"}");
                // Loading values into source first gives PublishStatus something to publish, and
                // deleting the file afterwards means that what reader sees can only come from
                // PublishStatus.
                source.ReadStatus(session);
                File.Delete(file);
                // The helper publishes into the session's protected folder; the window reads the
                // session folder.
                source.PublishStatus(written);
                var reader = new MemorySampler();
                reader.ReadStatus(session);
                string world, map, status, context;
                reader.GetDisplayState(out world, out map, out status, out context);
                Assert.Equal(new[] { "Urdr", "prontera", "メモリ読取中" }, new[] { world, map, status });
                // Each bad file must leave the last good values on display: the world Asgard, a
                // map in different case, all fields null, a ReadStatus of 201 characters, a valid
                // object padded with 4100 spaces, and JSON cut short.
                foreach (var bad in new[]
                {
                    "{\"World\":\"Asgard\",\"Map\":\"prontera\",\"ReadStatus\":\"x\"}",
                    "{\"World\":null,\"Map\":\"Prontera\",\"ReadStatus\":\"x\"}",
                    "{\"World\":null,\"Map\":null,\"ReadStatus\":null}",
                    "{\"World\":null,\"Map\":null,\"ReadStatus\":\"" + new string('x', 201) + "\"}",
                    "{\"World\":null,\"Map\":null,\"ReadStatus\":\"x\"}" + new string(' ', 4100),
                    "{\"World\":",
                })
                {
                    File.WriteAllText(file, bad);
                    reader.ReadStatus(session);
                    reader.GetDisplayState(out world, out map, out status, out context);
                    Assert.Equal(new[] { "Urdr", "prontera", "メモリ読取中" }, new[] { world, map, status });
                }
            }
            finally { Directory.Delete(session, true); }
        }
    }
}
