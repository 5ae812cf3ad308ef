// Stand-in for DirectShow on Linux: the writer graph (GSSF sources, encoders, mux, file sink).
// While the graph runs, each source pin pulls samples from its IGenericSampleCB and appends the
// raw frames or PCM to a temporary file; when the graph stops, one ffmpeg process encodes them
// into the sink's file, with the container and codecs of the filters the program connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GssfPin = MediaCore.GssfPin;

namespace DirectShowLib
{
    internal sealed class Writer
    {
        private sealed class Feed
        {
            public GssfPin Pin;
            public string Temp;
            public Thread Thread;
        }

        private readonly List<IFilter> m_filters;
        private List<Feed> m_feeds;
        private volatile bool m_stop;

        public Writer(List<IFilter> filters) { m_filters = filters; }

        public void Start()
        {
            if (m_feeds != null) return;
            m_stop = false;
            m_feeds = new List<Feed>();
            foreach (IFilter f in m_filters)
                foreach (Pin p in f.Info.Pins)
                    if (p is GssfPin && ((GssfPin)p).Callback != null && p.Peer != null)
                        m_feeds.Add(new Feed { Pin = (GssfPin)p, Temp = Path.GetTempFileName() });
            foreach (Feed feed in m_feeds)
            {
                Feed fd = feed;
                feed.Thread = new Thread(() => Pull(fd)) { IsBackground = true, Name = "GSSF stand-in" };
                feed.Thread.Start();
            }
        }

        /// <summary>Asks the callback for samples until the graph stops or the callback returns non-zero.</summary>
        private void Pull(Feed feed)
        {
            int size = feed.Pin.BufferSize;
            IntPtr mem = Marshal.AllocHGlobal(size);
            var copy = new byte[size];
            try
            {
                using (FileStream file = File.Create(feed.Temp))
                {
                    while (!m_stop)
                    {
                        var sample = new MediaSample(mem, size, 0);
                        if (feed.Pin.Callback.SampleCallback(sample) != 0)
                            break;
                        if (sample.Length > 0)
                        {
                            Marshal.Copy(mem, copy, 0, sample.Length);
                            file.Write(copy, 0, sample.Length);
                        }
                        else
                            Thread.Sleep(10);
                    }
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>Stops pulling and encodes what was written; E_FAIL if ffmpeg fails.</summary>
        public int Finish()
        {
            if (m_feeds == null) return 0;
            m_stop = true;
            foreach (Feed feed in m_feeds) feed.Thread.Join(5000);
            var args = new StringBuilder("-v error -nostdin -y ");
            var options = new List<string>();
            var seen = new HashSet<IFilter>();
            string format = null, output = null;
            int input = 0;
            foreach (Feed feed in m_feeds)
            {
                GssfPin pin = feed.Pin;
                bool video = pin.Major == MediaType.Video, coded = false;
                if (new FileInfo(feed.Temp).Length == 0) continue;
                if (video)
                {
                    BitmapInfoHeader b = pin.Bitmap;
                    args.AppendFormat(FFmpeg.Inv, "-f rawvideo -pix_fmt {0} -s {1}x{2} -framerate {3:0.######} -i {4} ",
                        b.BitCount == 32 ? "bgra" : "bgr24", b.Width, Math.Abs(b.Height), 1e7 / pin.TimePerFrame, FFmpeg.Q(feed.Temp));
                    if (b.Height > 0) options.Add("-vf vflip"); // bottom-up rows
                }
                else
                {
                    WaveFormatEx w = pin.Wave;
                    args.AppendFormat(FFmpeg.Inv, "-f {0} -ar {1} -ac {2} -i {3} ", w.wBitsPerSample == 8 ? "u8" : "s16le",
                        w.nSamplesPerSec, w.nChannels, FFmpeg.Q(feed.Temp));
                }
                options.Add("-map " + input++);
                for (Pin to = pin.Peer; to != null; to = to.Owner.Info.Out == null ? null : to.Owner.Info.Out.Peer)
                {
                    FilterInfo info = to.Owner.Info;
                    coded |= info.Args != null && info.Args.Contains(video ? "-c:v" : "-c:a");
                    if (seen.Add(to.Owner) && info.Args != null) options.Add(info.Args);
                    format = info.Format ?? format;
                    output = to.Owner is FileWriter ? ((FileWriter)to.Owner).FileName : to.Owner is AsfWriter ? ((AsfWriter)to.Owner).FileName : output;
                }
                // A stream no encoder took goes into the mux uncompressed.
                if (!coded) options.Add(video ? "-c:v rawvideo" : "-c:a pcm_s16le");
            }
            int hr = 0;
            // With no file sink reached or no stream holding data, no output file is written at
            // all, whereas a DirectShow file writer opens its file when the graph starts.
            if (output != null && input > 0)
            {
                args.Append(string.Join(" ", options)).Append(format == null ? " " : " -f " + format + " ").Append(FFmpeg.Q(output));
                using (var p = FFmpeg.Start("ffmpeg", args.ToString(), false, true))
                {
                    string errors = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        Console.Error.WriteLine("DirectShow stand-in: ffmpeg " + args + Environment.NewLine + errors);
                        hr = unchecked((int)0x80004005); // E_FAIL
                    }
                }
            }
            foreach (Feed feed in m_feeds) File.Delete(feed.Temp);
            m_feeds = null;
            return hr;
        }
    }
}
