/*
 * Plays one of two notification sounds embedded in the assembly without blocking the caller. Each
 * request starts its own background STA thread. That thread copies the resource to a file under
 * the data root, then runs a private dispatcher loop that hosts a media player until playback
 * ends, fails or times out. A shared lock makes a second request wait until the first loop has
 * shut down, so the sounds play one after another.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

namespace RoShopWatcher.Client
{
    internal static class SoundEffects
    {
        private const string MeasurementResource = "RoShopWatcher.Client.Sounds.measurement-ended.mp3";
        private const string UploadResource = "RoShopWatcher.Client.Sounds.server-upload-complete.mp3";
        private static readonly object PlaybackGate = new object();

        public static void MeasurementEnded(Action<string> reportFailure)
        {
            Play(MeasurementResource, "measurement-ended.mp3", reportFailure);
        }

        public static void ServerUploadCompleted(Action<string> reportFailure)
        {
            Play(UploadResource, "server-upload-complete.mp3", reportFailure);
        }

        private static void Play(string resourceName, string fileName, Action<string> reportFailure)
        {
            Thread thread = new Thread(delegate()
            {
                // The lock stays held through Dispatcher.Run, so it is released only after finish
                // shuts the loop down or an exception is caught.
                lock (PlaybackGate)
                {
                try
                {
                    string path = Extract(resourceName, fileName);
                    // CurrentDispatcher creates a dispatcher for this new thread, and the player
                    // and timer events fire only while Run is pumping it.
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    MediaPlayer player = new MediaPlayer();
                    player.Volume = 1.0;
                    DispatcherTimer timeout = new DispatcherTimer();
                    timeout.Interval = TimeSpan.FromSeconds(15);
                    bool playbackFinished = false;
                    EventHandler finish = delegate
                    {
                        // Ending, failure and the 15 s timer can each call finish; the flag makes
                        // every later call do nothing.
                        if (playbackFinished) return;
                        playbackFinished = true;
                        timeout.Stop();
                        try { player.Stop(); player.Close(); } catch { }
                        // Shutting the dispatcher down makes Run return, which ends the thread and
                        // frees the lock.
                        dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    };
                    player.MediaOpened += delegate { player.Play(); };
                    player.MediaEnded += delegate { finish(player, EventArgs.Empty); };
                    player.MediaFailed += delegate(object sender, ExceptionEventArgs e)
                    {
                        ReportFailure(reportFailure);
                        finish(sender, EventArgs.Empty);
                    };
                    timeout.Tick += delegate
                    {
                        ReportFailure(reportFailure);
                        finish(player, EventArgs.Empty);
                    };
                    player.Open(new Uri(path, UriKind.Absolute));
                    timeout.Start();
                    Dispatcher.Run();
                }
                catch
                {
                    ReportFailure(reportFailure);
                }
                }
            });
            thread.IsBackground = true;
            // SetApartmentState must come before Start, and a background thread does not keep the
            // process alive.
            thread.SetApartmentState(ApartmentState.STA);
            try { thread.Start(); }
            catch { ReportFailure(reportFailure); }
        }

        private static void ReportFailure(Action<string> reportFailure)
        {
            if (reportFailure == null) return;
            // Exceptions from the callback are swallowed so they cannot escape the playback
            // thread.
            try
            {
                reportFailure("通知音を再生できませんでした。Windowsの音声出力設定を確認してください。");
            }
            catch { }
        }

        private static string Extract(string resourceName, string fileName)
        {
            string dir = Path.Combine(AppPaths.DefaultDataRoot, "sounds");
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, fileName);
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (source == null) throw new InvalidDataException("埋め込み音声が見つかりません。");
                // An existing copy with the same byte length as the resource is reused; a
                // different length triggers a rewrite.
                if (File.Exists(target) && new FileInfo(target).Length == source.Length) return target;
                string temporary = target + ".tmp";
                using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    source.CopyTo(output);
                // The resource is copied to a side file first and then swapped in, so a
                // half-written copy never sits at the target path.
                if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
            }
            return target;
        }
    }
}
