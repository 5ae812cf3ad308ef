// Stand-in for DirectShow on Linux: a GSSF rendered for display (StreamPlayer's graph: GSSF, the
// decoder Render adds, sample grabber, plain renderer). While the graph runs, each such source pin
// pulls compressed samples from its IGenericSampleCB and pipes them into an ffmpeg decoder, whose
// input format comes from the pin's subtype FOURCC and frame size from its VIDEOINFOHEADER; each
// decoded frame goes to the sample grabber behind the pin as RGB24 (bottom-up BGR rows,
// DWORD-aligned), timed from when the graph started.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using GssfPin = MediaCore.GssfPin;

namespace DirectShowLib
{
    internal sealed class Decoder
    {
        private sealed class Feed
        {
            public GssfPin Pin;
            public SampleGrabber Grab;
            public Process Proc;
            public Thread Pull, Push;
        }

        private readonly List<IFilter> m_filters;
        private List<Feed> m_feeds;
        private volatile bool m_stop;
        private readonly Stopwatch m_clock = new Stopwatch();

        public Decoder(List<IFilter> filters) { m_filters = filters; }

        /// <summary>The ffmpeg input format for a compressed video subtype (a FOURCC GUID), or null.</summary>
        internal static string InputFormat(Guid subType)
        {
            switch (Encoding.ASCII.GetString(subType.ToByteArray(), 0, 4).ToUpperInvariant())
            {
                case "MP4V": case "XVID": case "DIVX": case "DX50": case "FMP4": return "m4v";
                case "H264": case "AVC1": case "X264": return "h264";
                case "MJPG": return "mjpeg";
                default: return null;
            }
        }

        /// <summary>Whether Render can decode this pin: compressed video of a known FOURCC and size.</summary>
        internal static bool CanDecode(GssfPin pin)
        {
            return pin.Major == MediaType.Video && InputFormat(pin.SubType) != null && pin.Video != null
                && pin.Video.BmiHeader.Width > 0 && pin.Video.BmiHeader.Height != 0;
        }

        public void Start()
        {
            if (m_feeds != null) return;
            m_stop = false;
            m_clock.Restart();
            m_feeds = new List<Feed>();
            foreach (IFilter f in m_filters)
                foreach (Pin p in f.Info.Pins)
                    if (p is GssfPin && ((GssfPin)p).Callback != null && p.Peer != null && CanDecode((GssfPin)p))
                    {
                        var feed = new Feed { Pin = (GssfPin)p };
                        for (Pin to = p.Peer; to != null; to = to.Owner.Info.Out == null ? null : to.Owner.Info.Out.Peer)
                            feed.Grab = to.Owner as SampleGrabber ?? feed.Grab;
                        m_feeds.Add(feed);
                    }
            foreach (Feed feed in m_feeds)
            {
                Feed fd = feed;
                BitmapInfoHeader b = fd.Pin.Video.BmiHeader;
                fd.Proc = FFmpeg.Start("ffmpeg", string.Format(FFmpeg.Inv,
                    "-v quiet -probesize 32 -analyzeduration 0 -f {0} -i - -vf scale={1}:{2},vflip -pix_fmt bgr24 -f rawvideo -",
                    InputFormat(fd.Pin.SubType), b.Width, Math.Abs(b.Height)), true, false, true);
                fd.Pull = new Thread(() => Pull(fd)) { IsBackground = true, Name = "GSSF stand-in decoder input" };
                fd.Push = new Thread(() => Push(fd)) { IsBackground = true, Name = "GSSF stand-in decoder output" };
                fd.Pull.Start();
                fd.Push.Start();
            }
        }

        /// <summary>Ends the decoders. A pull thread inside the source callback ends when it returns.</summary>
        public void Stop()
        {
            if (m_feeds == null) return;
            m_stop = true;
            foreach (Feed feed in m_feeds)
            {
                try { if (!feed.Proc.HasExited) feed.Proc.Kill(); }
                catch { }
                feed.Push.Join(1000);
                feed.Pull.Join(1000);
                feed.Proc.Dispose();
            }
            m_feeds = null;
        }

        /// <summary>Asks the callback for samples and writes them to the decoder until the graph
        /// stops or the callback returns non-zero.</summary>
        private void Pull(Feed feed)
        {
            int size = feed.Pin.BufferSize;
            IntPtr mem = Marshal.AllocHGlobal(size);
            var copy = new byte[size];
            try
            {
                Stream input = feed.Proc.StandardInput.BaseStream;
                while (!m_stop)
                {
                    var sample = new MediaSample(mem, size, 0);
                    if (feed.Pin.Callback.SampleCallback(sample) != 0)
                        break;
                    if (sample.Length > 0 && !m_stop)
                    {
                        Marshal.Copy(mem, copy, 0, sample.Length);
                        input.Write(copy, 0, sample.Length);
                        input.Flush();
                    }
                    else
                        Thread.Sleep(10);
                }
                input.Close();
            }
            catch { }
            finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>Reads the decoded frames and hands each to the grabber, if it has a callback.</summary>
        private unsafe void Push(Feed feed)
        {
            int width = feed.Pin.Video.BmiHeader.Width, height = Math.Abs(feed.Pin.Video.BmiHeader.Height);
            var buf = new byte[width * 3 * height];
            try
            {
                Stream output = feed.Proc.StandardOutput.BaseStream;
                while (!m_stop && FFmpeg.ReadFull(output, buf) == buf.Length)
                {
                    SampleGrabber grab = feed.Grab;
                    if (grab == null || grab.Callback == null) continue;
                    byte[] data = FFmpeg.Pad(buf, width, height);
                    double time = m_clock.Elapsed.TotalSeconds;
                    fixed (byte* p = data)
                    {
                        try
                        {
                            if (grab.WhichMethod == 1) grab.Callback.BufferCB(time, (IntPtr)p, data.Length);
                            else grab.Callback.SampleCB(time, new MediaSample((IntPtr)p, data.Length, data.Length));
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }
}
