// Stands in for WPF's PresentationCore assembly (absent from Mono) in Mono runs of the program:
// System.Windows.Media.MediaPlayer and ExceptionEventArgs, only the members SoundEffects calls.
// The player opens the media file and reads its MPEG audio frames; a file it cannot open or
// read raises MediaFailed. There is no sound output here, so playback lasts as long as the
// frames say, in silence. Like WPF's player, it raises its events on the dispatcher of the
// thread that created it.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Media
{
    public sealed class ExceptionEventArgs : EventArgs
    {
        internal ExceptionEventArgs() { }
    }

    public class MediaPlayer
    {
        // MPEG audio layer III bitrates in kbit/s by bitrate index, for MPEG-1 and for MPEG-2/2.5.
        private static readonly int[] Mpeg1Bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] Mpeg2Bitrates = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
        private static readonly int[] Mpeg1SampleRates = { 44100, 48000, 32000 };
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private FileStream media;
        private TimeSpan duration;
        private DispatcherTimer playback;

        public double Volume { get; set; }
        public event EventHandler MediaOpened;
        public event EventHandler MediaEnded;
        public event EventHandler<ExceptionEventArgs> MediaFailed;

        public void Open(Uri source)
        {
            Close();
            try
            {
                if (!source.IsFile) throw new NotSupportedException("media_source_not_file");
                media = new FileStream(source.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                duration = ReadDuration(media);
            }
            catch (Exception)
            {
                Close();
                Raise(delegate { EventHandler<ExceptionEventArgs> failed = MediaFailed; if (failed != null) failed(this, new ExceptionEventArgs()); });
                return;
            }
            Raise(delegate { EventHandler opened = MediaOpened; if (opened != null) opened(this, EventArgs.Empty); });
        }

        public void Play()
        {
            if (media == null || playback != null) return;
            playback = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
            playback.Interval = duration;
            playback.Tick += delegate
            {
                Stop();
                EventHandler ended = MediaEnded;
                if (ended != null) ended(this, EventArgs.Empty);
            };
            playback.Start();
        }

        public void Stop()
        {
            if (playback == null) return;
            playback.Stop();
            playback = null;
        }

        public void Close()
        {
            Stop();
            if (media != null) media.Dispose();
            media = null;
        }

        private void Raise(Action handler)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, handler);
        }

        // Walks the frames that follow an optional ID3v2 tag and adds up their playing time. A
        // file without a single layer III frame is not media this player can play.
        private static TimeSpan ReadDuration(Stream stream)
        {
            byte[] data = new byte[stream.Length];
            int read = 0, n;
            while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0) read += n;
            long at = 0;
            // The ID3v2 header is 10 bytes; its size is four 7-bit bytes.
            if (read >= 10 && data[0] == 'I' && data[1] == 'D' && data[2] == '3')
                at = 10 + (data[6] << 21 | data[7] << 14 | data[8] << 7 | data[9]);
            double seconds = 0;
            while (at + 4 <= read)
            {
                uint header = (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]);
                int version = (int)(header >> 19 & 3), layer = (int)(header >> 17 & 3);
                int bitrateIndex = (int)(header >> 12 & 15), rateIndex = (int)(header >> 10 & 3);
                // 11 sync bits, a known version (3 MPEG-1, 2 MPEG-2, 0 MPEG-2.5) and layer III (1).
                if ((header & 0xFFE00000) != 0xFFE00000 || version == 1 || layer != 1
                    || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3) break;
                bool mpeg1 = version == 3;
                int rate = Mpeg1SampleRates[rateIndex] / (mpeg1 ? 1 : version == 2 ? 2 : 4);
                int bitrate = (mpeg1 ? Mpeg1Bitrates : Mpeg2Bitrates)[bitrateIndex] * 1000;
                int samples = mpeg1 ? 1152 : 576;
                at += samples / 8 * bitrate / rate + (int)(header >> 9 & 1);
                seconds += (double)samples / rate;
            }
            if (seconds == 0) throw new InvalidDataException("media_not_mpeg_audio");
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
