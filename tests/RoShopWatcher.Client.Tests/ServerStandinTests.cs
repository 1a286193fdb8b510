/*
 * Runs UploadService and CompatibilityProfiles against a local HTTPS server that is steered
 * through files in its data folder. Standin.Force writes a control file telling the server how to
 * answer next, and Held checks whether the server stored a given submission. The upload tests put
 * pending files into a TemporaryDataHome outbox, then run SendPending in automatic or manual mode
 * and collect every progress message. The profile tests write the profile that the server signs,
 * and check that Update saves only one whose signature verifies. Each control file is deleted both
 * before and after a test, so forced answers never carry into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    // These run against stubs/https_standin.py behind the fixed URLs (stubs/https-up.sh start).
    internal static class Standin
    {
        /// <summary>
        /// Climbs five levels from the test output folder to the repository root, then into the
        /// server's build folder.
        /// </summary>
        public static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/build/https"));
        public static string Data(string name) { return Path.Combine(Dir, "data", name); }
        /// <summary>
        /// Overwrites the named control file; the server reads it on its next matching request.
        /// </summary>
        public static void Force(string control, string json) { File.WriteAllText(Data(control), json); }
    }

    public class UploadServiceTests : IDisposable
    {
        private sealed class Messages : IProgress<UploadProgress>
        {
            public readonly List<string> All = new List<string>();
            public void Report(UploadProgress value) { All.Add(value.Message); }
            public string Last { get { return All[All.Count - 1]; } }
        }
        // The outbox is a fresh folder.
        private readonly TemporaryDataHome home = new TemporaryDataHome();

        public UploadServiceTests()
        {
            // xUnit builds a new instance per test, so this clears forced answers left behind by a
            // failed earlier test.
            File.Delete(Standin.Data("next-answers.json"));
        }
        public void Dispose()
        {
            File.Delete(Standin.Data("next-answers.json"));
            home.Dispose();
        }
        private static string Pending(int daysOld = 0)
        {
            string id = Guid.NewGuid().ToString("N");
            // The name ends in the 32-hex submission id plus ".json", which Held relies on.
            string file = Path.Combine(LocalOutbox.DefaultDirectory, "pending-cap-001-" + id + ".json");
            Directory.CreateDirectory(LocalOutbox.DefaultDirectory);
            File.WriteAllText(file, "{\"schema\":\"roshopwatcher.observations.v1\",\"submission_id\":\"" + id +
                "\",\"capture_id\":\"cap\",\"observations\":[{\"observation_id\":\"o1\",\"items\":[]}]}");
            // Backdates the file so the outbox's age rule sees it as daysOld days old.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-daysOld));
            return file;
        }
        /// <summary>
        /// The last 37 characters are the 32-hex id and ".json", so the server is expected to store
        /// "submission-&lt;id&gt;.json".
        /// </summary>
        private static bool Held(string file) { return File.Exists(Standin.Data("submission-" + file.Substring(file.Length - 37))); }
        private static Messages Send(bool manual)
        {
            Messages messages = new Messages();
            // Each call uses a new service and default settings, so any state between runs lives
            // only in the outbox files and their sidecars.
            new UploadService().SendPending(new ClientSettings(), manual, messages, CancellationToken.None).GetAwaiter().GetResult();
            return messages;
        }

        [Fact]
        public void AcceptedFileIsDeletedWithItsSidecarAndEmptyOutboxIsReported()
        {
            string file = Pending();
            // The sidecar holds retry state with its date in the "\/Date(ms)\/" JSON form, and
            // acceptance must remove it along with the file.
            File.WriteAllText(file + ".retry.json", "{\"EnqueuedUtc\":\"\\/Date(" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ")\\/\",\"Attempts\":1,\"AutomaticBlocked\":false}");
            Assert.Equal("送信完了（1/1をサーバーが受け付けました）", Send(false).Last);
            Assert.False(File.Exists(file));
            Assert.False(File.Exists(file + ".retry.json"));
            Assert.True(Held(file));
            // A second run finds nothing and reports only the empty-outbox message.
            Assert.Equal(new[] { "未送信データはありません。" }, Send(false).All);
        }

        [Fact]
        public void AnswerWithoutTheSameSubmissionIdOrAcceptedStatusIsNotAccepted()
        {
            string file = Pending();
            // One answer with HTTP 200 but no submission_id must still count as not accepted.
            Standin.Force("next-answers.json", "{\"count\":1,\"code\":200,\"status\":\"queued\"}");
            Send(true);
            Assert.True(File.Exists(file));
            // The id is present this time but belongs to another submission, so the file stays and
            // the server holds nothing under its id.
            Standin.Force("next-answers.json", "{\"count\":1,\"code\":200,\"submission_id\":\"" + Guid.NewGuid().ToString("N") + "\"}");
            Send(true);
            Assert.True(File.Exists(file));
            Assert.False(Held(file));
        }

        [Fact]
        public void ClientErrorBlocksAutomaticResendsUntilAManualOne()
        {
            string file = Pending();
            Standin.Force("next-answers.json", "{\"count\":1,\"code\":400}");
            // The first automatic run receives the forced 400 and marks the file as blocked.
            Assert.StartsWith("エラー（HTTP 400）。同じ内容は自動再送しません。", Send(false).Last);
            // The second automatic run does not send, because count 1 is already used up, and it
            // reports the block instead.
            Assert.Equal("保存済みの未送信データは自動再送を停止しています。［今すぐ再送］してください。", Send(false).Last);
            Assert.True(File.Exists(file));
            // A manual run ignores the block, and with no forced answer left the server accepts
            // the file.
            Send(true);
            Assert.False(File.Exists(file));
            Assert.True(Held(file));
        }

        [Fact]
        public void ServerErrorIsRetried()
        {
            string file = Pending();
            Standin.Force("next-answers.json", "{\"count\":1,\"code\":500}");
            Messages messages = Send(false);
            // The single 500 triggers a retry announced as attempt 2 of 3 after 10 seconds, and
            // that retry gets the normal accepting answer.
            Assert.Contains("10秒後に再送します（2/3）。", messages.All);
            Assert.Equal("送信完了（1/1をサーバーが受け付けました）", messages.Last);
            Assert.True(Held(file));
        }

        [Fact]
        public void FileOlderThanSevenDaysIsSkippedByAutomaticRunsOnly()
        {
            // Eight days exceeds the seven-day limit, so only a manual run sends it.
            string file = Pending(8);
            Send(false);
            Assert.True(File.Exists(file));
            Assert.False(Held(file));
            Send(true);
            Assert.True(Held(file));
        }
    }

    public class CompatibilityProfilesUpdateTests : IDisposable
    {
        private static readonly string Official = Path.Combine(CompatibilityProfiles.DirectoryPath, "official.json");
        private readonly List<string> status = new List<string>();
        /// <summary>
        /// Two GUIDs give 64 hex characters, the length of a SHA-256 hex digest, so no real image
        /// shares it.
        /// </summary>
        private readonly string sha = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

        public CompatibilityProfilesUpdateTests()
        {
            // The stand-in signs the profile that this file holds at each request.
            File.WriteAllText(Path.Combine(Standin.Dir, "profile.json"),
                "{\"Sha256\":\"" + sha + "\",\"ImageSize\":8192,\"WorldRvas\":[\"0x100\",\"0x180\"],\"MapRva\":\"0x200\"}");
            File.Delete(Standin.Data("next-profile-answers.json"));
            Directory.CreateDirectory(CompatibilityProfiles.DirectoryPath);
        }
        public void Dispose()
        {
            File.Delete(Official);
            File.Delete(Standin.Data("next-profile-answers.json"));
        }

        [Fact]
        public async Task UpdateSavesAVerifiedProfileThatTheNextLoadUses()
        {
            File.Delete(Official);
            await CompatibilityProfiles.Update(status.Add, CancellationToken.None);
            Assert.Equal(new[] { "対応情報を確認しました。次の測定開始時に読み込みます。" }, status);
            // Load with the same hash and the 8192 image size from profile.json returns the saved
            // profile.
            Assert.Equal("0x200", CompatibilityProfiles.Load(sha, 8192).MapRva);
        }

        [Fact]
        public async Task PayloadWhoseSignatureFailsIsNeverSaved()
        {
            // A marker body lets the test prove that the earlier file was never overwritten.
            File.WriteAllText(Official, "earlier");
            Standin.Force("next-profile-answers.json", "{\"count\":1,\"bad_signature\":true}");
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                Task update = CompatibilityProfiles.Update(status.Add, stop.Token);
                // Polls for up to 10 s (100 × 100 ms) until the server has consumed the control
                // file, which shows the bad-signature answer was served.
                for (int i = 0; i < 100 && File.Exists(Standin.Data("next-profile-answers.json")); i++) await Task.Delay(100);
                // The next attempt is 20 s away; a saved download would end Update before then.
                await Task.WhenAny(update, Task.Delay(8000));
                stop.Cancel();
                // Update must still be waiting for its next attempt, so cancelling it ends the
                // task with a cancellation rather than success.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => update);
            }
            Assert.Empty(status);
            Assert.Equal("earlier", File.ReadAllText(Official));
        }
    }
}
