/*
 * Runs the game-client code against real processes. Each RunningClient starts the built Ragexe.exe
 * twice: first to print its profile, then as a client connected to a loopback listener that the
 * test owns. The tests check that ReadOnlyMemory samples only when exactly one client runs, that a
 * sampler journal gives the context back to a later Apply, that a discovery session finds the
 * client's names and connection, and that the wizard and its map scan work with one or two
 * clients. A client's Flow string is what samples and observations are matched on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace RoShopWatcher.Client.Tests
{
    /// <summary>
    /// The client stand-in stubs/build/Ragexe.exe, connected to a loopback listener of the test.
    /// Profile is what the stand-in prints for its own build; Flow is its connection as the
    /// program writes flows.
    /// </summary>
    internal sealed class RunningClient : IDisposable
    {
        /// <summary>
        /// Searched for once per test run, walking upward from the folder of the test binaries.
        /// </summary>
        public static readonly string Exe = FindExe(AppDomain.CurrentDomain.BaseDirectory);
        private readonly TcpListener listener;
        private readonly TcpClient server;
        public readonly Process Process;
        public readonly string ProfileJson;
        public readonly MemoryProfile Profile;
        public readonly string Flow;

        public RunningClient(string world, int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            // The --profile run must exit before the real client starts, and its whole standard
            // output is the profile JSON.
            using (var print = Process.Start(new ProcessStartInfo(Exe, "--profile") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                ProfileJson = print.StandardOutput.ReadToEnd();
                print.WaitForExit();
            }
            Profile = new JavaScriptSerializer().Deserialize<MemoryProfile>(ProfileJson);
            // Listening starts only here; with port 0 the system picks a free port, which is then
            // read back from LocalEndpoint for the command line.
            listener.Start();
            // The client gets its world, the loopback address, the listener's port and the map
            // file name it should report.
            Process = Process.Start(new ProcessStartInfo(Exe, world + " 127.0.0.1 " + ((IPEndPoint)listener.LocalEndpoint).Port + " prontera.gat") { UseShellExecute = false });
            var accept = listener.AcceptTcpClientAsync();
            // If no connection comes within 10 seconds, Dispose kills the client before the throw;
            // server is still null at that point, and Dispose allows for that.
            if (!accept.Wait(10000)) { Dispose(); throw new TimeoutException("Ragexe.exe did not connect"); }
            server = accept.Result;
            // Written as client endpoint > server endpoint, the direction the tests look for in
            // samples and observations.
            Flow = server.Client.RemoteEndPoint + ">" + server.Client.LocalEndPoint;
        }

        public void Send(byte[] packet)
        {
            server.GetStream().Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// Recurses one folder upward at a time; at the root GetDirectoryName returns null and the
        /// search ends with FileNotFoundException.
        /// </summary>
        private static string FindExe(string directory)
        {
            var path = Path.Combine(directory, "stubs", "build", "Ragexe.exe");
            if (File.Exists(path)) return path;
            var parent = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            if (parent == null) throw new FileNotFoundException("stubs/build/Ragexe.exe (make -C stubs)");
            return FindExe(parent);
        }

        public void Dispose()
        {
            // Kills the client only while it runs, then waits, so the process is gone before the
            // socket and listener close.
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
            Process.Dispose();
            if (server != null) server.Close();
            listener.Stop();
        }
    }

    // ReadOnlyMemory needs exactly one Ragexe process: no other client may run beside these tests.
    public class GameClientTests
    {
        [Fact]
        public void SampleReadsWorldMapAndConnectionOfTheOneClient()
        {
            var other = new RunningClient("Asgard");
            try
            {
                using (var client = new RunningClient("Noatun"))
                {
                    // Two clients are running, so ReadOnlyMemory refuses to open.
                    Assert.Throws<InvalidOperationException>(() => new ReadOnlyMemory());
                    other.Dispose();
                    // Set to null so the finally block does not dispose it a second time.
                    other = null;
                    using (var memory = new ReadOnlyMemory())
                    {
                        var sample = memory.Sample(client.Profile);
                        Assert.Equal("Noatun", sample.World);
                        // The client was started with prontera.gat, and the sample reports
                        // prontera.
                        Assert.Equal("prontera", sample.Map);
                        Assert.Equal(client.Process.Id, sample.Pid);
                        Assert.Contains(client.Flow, sample.Flows);
                        var otherBuild = new JavaScriptSerializer().Deserialize<MemoryProfile>(client.ProfileJson);
                        // The same profile with a different hash no longer matches the running
                        // build, so Sample refuses it.
                        otherBuild.Sha256 = new string('0', 64);
                        Assert.Throws<InvalidDataException>(() => memory.Sample(otherBuild));
                    }
                }
            }
            finally { if (other != null) other.Dispose(); }
            // A client on a world the program does not know gives no sample.
            using (var unknown = new RunningClient("Asgard"))
            using (var memory = new ReadOnlyMemory())
                Assert.Throws<InvalidDataException>(() => memory.Sample(unknown.Profile));
        }

        [Fact]
        public void SamplerJournalGivesBackTheSamplesForApply()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var overridePath = Path.Combine(CompatibilityProfiles.DirectoryPath, "local-override.json");
            Directory.CreateDirectory(directory);
            try
            {
                using (new ScratchFiles(new[] { CompatibilityProfiles.DirectoryPath }, overridePath))
                using (var client = new RunningClient("Noatun"))
                {
                    Directory.CreateDirectory(CompatibilityProfiles.DirectoryPath);
                    // The override holds the client's own profile, so the sampler finds a profile
                    // for this build.
                    File.WriteAllText(overridePath, client.ProfileJson);
                    // The observation carries the client's flow but no world or map, and Apply
                    // must fill those in.
                    var shop = new ShopObservation { ConnectionFlow = client.Flow, RecordKind = "reference" };
                    using (var sampler = new MemorySampler())
                    {
                        sampler.Start();
                        // The listing comes once the sampler has read the client, between two samples.
                        string world = null, map, status, context;
                        // Waits up to 100 × 50 ms, which is 5 seconds, for the first sample to
                        // show a world.
                        for (var i = 0; i < 100 && world == null; i++) { Thread.Sleep(50); sampler.GetDisplayState(out world, out map, out status, out context); }
                        Thread.Sleep(400);
                        // The timestamp is taken 400 ms after the first sample and 700 ms before
                        // stopping, so samples lie on both sides of the observation time.
                        shop.ObservedAtUtc = DateTime.UtcNow;
                        Thread.Sleep(700);
                        sampler.StopAndSave(directory, Path.GetFileName(directory));
                    }
                    using (var imported = new MemorySampler())
                    {
                        // A new sampler that never ran reads the journal from the capture
                        // directory, so Apply works from the saved samples alone.
                        imported.ImportJournal(directory);
                        var parsed = new CaptureParseResult();
                        parsed.Shops.Add(shop);
                        imported.Apply(parsed);
                        Assert.True(shop.ContextVerified);
                        Assert.Equal("Noatun", shop.World);
                        Assert.Equal("prontera", shop.Map);
                    }
                }
            }
            finally { Directory.Delete(directory, true); }
        }

        [Fact]
        public void DiscoveryFindsTheClientsNamesAndConnection()
        {
            using (var client = new RunningClient("Noatun"))
            {
                // The test runner is not a game client, so a session on its own process is
                // refused.
                Assert.Throws<InvalidOperationException>(() => new MemoryProfileDiscoverySession(Process.GetCurrentProcess().Id));
                using (var session = new MemoryProfileDiscoverySession(client.Process.Id))
                {
                    Assert.Equal(client.Profile.Sha256, session.Sha256);
                    Assert.Equal(client.Profile.ImageSize, session.ImageSize);
                    // FindExact returns the positions that hold the world name, in the same order
                    // as the profile's WorldRvas.
                    Assert.Equal(client.Profile.WorldRvas.Select(CompatibilityProfiles.Rva), session.FindExact("Noatun"));
                    var mapRva = CompatibilityProfiles.Rva(client.Profile.MapRva);
                    // SnapshotMaps gives the map name without .gat at the map position, while
                    // ReadString gives the raw text.
                    Assert.Equal("prontera", session.SnapshotMaps()[mapRva]);
                    Assert.Equal("prontera.gat", session.ReadString(mapRva));
                    // A read that starts 64 bytes before the end of the image is refused, just as
                    // 0xFC0 is refused in Validate for a 4096-byte image.
                    Assert.Throws<InvalidDataException>(() => session.ReadString(session.ImageSize - 64));
                    Assert.Contains(client.Flow, session.Flows());
                }
            }
        }

        // The wizard with two clients: the refresh selects neither, and the user picks one. A close
        // while the refresh runs is refused, and a later scan, which fails at once here with two
        // clients and no pktmon, leaves the window open. Message boxes are closed as they come.
        [Fact]
        public void WizardAttachesThePickedClientAndAScanDoesNotReplayARefusedClose()
        {
            using (new TemporaryDataHome())
            using (var first = new RunningClient("Noatun"))
            using (new RunningClient("Noatun"))
                MainFormTests.OnUiThread(() =>
                {
                    using (var form = new WizardForm())
                    using (var dismiss = new System.Windows.Forms.Timer { Interval = 100 })
                    {
                        // Every 100 ms, any open form other than the wizard, such as a message
                        // box, is closed, so no modal box can stall the test.
                        dismiss.Tick += delegate { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close(); };
                        dismiss.Start();
                        var controls = MainFormTests.All(form).ToList();
                        var buttons = controls.OfType<Button>().ToDictionary(b => b.Text);
                        var targets = controls.OfType<ComboBox>().First();
                        form.Show();
                        // This close comes while the refresh is running, so it is refused and the
                        // form stays open.
                        form.Close();
                        // The 再検出 button is enabled again once the refresh ends. PumpUntil gives
                        // up after 10 seconds without failing, so the assertions that follow catch
                        // a timeout.
                        MainFormTests.PumpUntil(() => buttons["再検出"].Enabled);
                        Assert.Equal(2, targets.Items.Count);
                        // Two targets are found and none is selected, so 確認 stays disabled until
                        // one is picked.
                        Assert.False(buttons["確認"].Enabled);
                        targets.SelectedItem = targets.Items.Cast<WizardTarget>().Single(t => t.ProcessId == first.Process.Id);
                        Assert.True(buttons["確認"].Enabled);
                        buttons["確認"].PerformClick();
                        MainFormTests.PumpUntil(() => buttons["マップ確認を開始"].Enabled);
                        Assert.Contains(controls.OfType<Label>(), label => label.Text.Contains(first.Profile.Sha256));
                        // The second combo box chooses the world for the map scan.
                        controls.OfType<ComboBox>().ElementAt(1).SelectedItem = "Noatun";
                        buttons["マップ確認を開始"].PerformClick();
                        // The scan fails and the start button is enabled again; pumping for
                        // another 500 ms gives a refused close the chance to run late before the
                        // test checks that the form is still open.
                        MainFormTests.PumpUntil(() => buttons["マップ確認を開始"].Enabled);
                        var end = DateTime.UtcNow.AddMilliseconds(500);
                        MainFormTests.PumpUntil(() => DateTime.UtcNow > end);
                        Assert.False(form.IsDisposed);
                        Assert.Contains(controls.OfType<Label>(), label => label.Text == "マップ確認に失敗しました。");
                        form.Close();
                    }
                });
        }

        // The wizard's map scan, run as root with the pktmon stand-in, which the scan starts as
        // System32/pktmon.exe from the current folder (Mono has no Windows folder).
        [Fact]
        public void MapScanFindsTheMapPositionAfterTwoMapMoves()
        {
            var oldDirectory = Environment.CurrentDirectory;
            using (var home = new TemporaryDataHome())
            // The map server's port lies below the client's, so the parser, which sees no
            // handshake, takes the client's side as the client.
            using (var client = new RunningClient("Noatun", 5121))
            using (var session = new MemoryProfileDiscoverySession(client.Process.Id))
            using (var scanning = new ManualResetEventSlim())
            {
                Directory.CreateDirectory(Path.Combine(home.Folder, "System32"));
                // pktmon is taken from the parent of the folder holding Ragexe.exe and copied as
                // System32/pktmon.exe under the data home, which then becomes the current folder.
                File.Copy(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(RunningClient.Exe)), "pktmon"), Path.Combine(home.Folder, "System32", "pktmon.exe"));
                Environment.CurrentDirectory = home.Folder;
                try
                {
                    var finish = false;
                    // Waits until the scan reports its map-move step, sends two map changes 2.5
                    // seconds apart, then sets finish, which the scan polls to know when to end.
                    Task.Run(() =>
                    {
                        scanning.Wait(60000);
                        client.Send(PcapngWriter.MapMove("izlude"));
                        Thread.Sleep(2500);
                        client.Send(PcapngWriter.MapMove("geffen"));
                        Thread.Sleep(2500);
                        finish = true;
                    });
                    // The progress callback opens the gate on the first text starting with マップ移動,
                    // and the last argument tells DiscoverProfile when to stop.
                    var result = MemoryCaptureHelper.DiscoverProfile(session, text => { if (text.StartsWith("マップ移動")) scanning.Set(); }, null, CancellationToken.None, () => finish);
                    Assert.Equal(new[] { "izlude", "geffen" }, result.Maps);
                    // The only candidate left is the map position from the client's own profile.
                    Assert.Equal(new[] { CompatibilityProfiles.Rva(client.Profile.MapRva) }, result.Candidates);
                }
                finally { Environment.CurrentDirectory = oldDirectory; }
            }
        }
    }
}
