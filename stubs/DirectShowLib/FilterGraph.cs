// Stand-in for DirectShow on Linux: the filter graph manager. RenderFile/AddSourceFilter read
// the file with ffprobe; running the graph decodes each stream that reaches a sample grabber
// with an ffmpeg child process and hands the grabber its frames (RGB24, bottom-up BGR rows,
// DWORD-aligned) or PCM, paced by the clock unless SetSyncSource(null). Streams that no grabber
// takes are only timed. A graph built from GenericSampleSourceFilters is a writer (see Writer) if
// it has a file sink, otherwise a player of the compressed samples they give (see Decoder).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DirectShowLib
{
    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaFilter, IMediaPosition, IMediaSeeking,
        IMediaEventEx, IMediaEventSink, IBasicVideo, IBasicAudio, IVideoWindow, IVideoFrameStep
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001), E_NOINTERFACE = unchecked((int)0x80004002),
            E_POINTER = unchecked((int)0x80004003), E_ABORT = unchecked((int)0x80004004),
            VFW_E_NOT_FOUND = unchecked((int)0x80040216), VFW_E_UNSUPPORTED_STREAM = unchecked((int)0x80040265);
        private enum State { Stopped, Paused, Running }

        private sealed class Runner
        {
            public int Gen;
            public bool Video;
            /// <summary>The stream whose samples set the position while running: video, if rendered.</summary>
            public bool Reference;
            public SampleGrabber Grab;
            public Probe Probe;
            public double Start;
            /// <summary>Time of the sample the stream is about to deliver; MaxValue once it has ended.</summary>
            public double Next;
            public Process Proc;
            public Thread Thread;
            public readonly ManualResetEvent Primed = new ManualResetEvent(false);
        }

        private readonly List<IFilter> m_filters = new List<IFilter>();
        private readonly object m_ctl = new object(), m_lock = new object();
        private volatile State m_state = State.Stopped;
        private volatile int m_gen;
        private volatile bool m_complete;
        private int m_active, m_volume, m_msg;
        private double m_position, m_stop = double.MaxValue, m_rate = 1, m_runPos, m_runWall;
        private bool m_useClock = true;
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private List<Runner> m_runners = new List<Runner>();
        private readonly Queue<EventCode> m_events = new Queue<EventCode>();
        private IntPtr m_hwnd, m_instance;
        private Writer m_writer;
        private Decoder m_decoder;

        [DllImport("libc")]
        private static extern int usleep(uint usec);

        private double Now { get { return m_clock.Elapsed.TotalSeconds; } }
        private Probe Source
        {
            get { var s = (SourceFilter)m_filters.Find(f => f is SourceFilter); return s == null ? null : s.Probe; }
        }

        #region IFilterGraph / IGraphBuilder

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            var f = (IFilter)pFilter;
            if (pName != null) f.Info.Name = pName;
            f.Info.Graph = this;
            m_filters.Add(f);
            return 0;
        }

        public int RemoveFilter(IBaseFilter pFilter)
        {
            var f = (IFilter)pFilter;
            foreach (Pin p in f.Info.Pins) p.Disconnect();
            m_filters.Remove(f);
            return 0;
        }

        public int FindFilterByName(string pName, out IBaseFilter ppFilter)
        {
            ppFilter = m_filters.Find(f => f.Info.Name == pName);
            return ppFilter != null ? 0 : VFW_E_NOT_FOUND;
        }

        public int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt)
        {
            return ppinOut == null || ppinIn == null ? E_POINTER : ppinOut.Connect(ppinIn, pmt);
        }

        public int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter)
        {
            Probe probe = Probe.Read(lpcwstrFileName);
            ppFilter = probe == null ? null : new SourceFilter(probe, lpcwstrFilterName);
            return ppFilter == null ? VFW_E_UNSUPPORTED_STREAM : AddFilter(ppFilter, lpcwstrFilterName);
        }

        /// <summary>The source filter is named after the file, as DirectShow names it.</summary>
        public int RenderFile(string lpcwstrFile, string lpcwstrPlayList)
        {
            IBaseFilter source;
            int hr = AddSourceFilter(lpcwstrFile, lpcwstrFile, out source);
            for (int i = 0; hr >= 0 && i < ((IFilter)source).Info.Pins.Count; i++)
                hr = Render(((IFilter)source).Info.Pins[i]);
            return hr;
        }

        /// <summary>Renders a file stream through an unused sample grabber of its type, if any, into an
        /// unused null renderer, else into a new default renderer ("Video Renderer" or "Default
        /// DirectSound Device"). File streams are decoded here, and the compressed video of a GSSF
        /// pin that Decoder can decode.</summary>
        public int Render(IPin ppinOut)
        {
            var from = (Pin)ppinOut;
            if (from is MediaCore.GssfPin && !Decoder.CanDecode((MediaCore.GssfPin)from)) return VFW_E_UNSUPPORTED_STREAM;
            if (!(from.Owner is SourceFilter) && !(from is MediaCore.GssfPin)) return E_NOTIMPL;
            var grabber = (SampleGrabber)m_filters.Find(f => f is SampleGrabber && ((SampleGrabber)f).MajorType == from.Major && f.Info.In.Peer == null);
            if (grabber != null)
            {
                from.Connect(((IFilter)grabber).Info.In, null);
                from = ((IFilter)grabber).Info.Out;
            }
            IFilter renderer = m_filters.Find(f => f is NullRenderer && f.Info.In.Peer == null);
            if (renderer == null)
            {
                renderer = new NullRenderer();
                AddFilter(renderer, from.Major == MediaType.Video ? "Video Renderer" : "Default DirectSound Device");
            }
            return from.Connect(renderer.Info.In, null);
        }

        #endregion

        #region Media types

        internal static Guid MajorOf(Pin p)
        {
            while (p != null && p.Major == Guid.Empty)
                p = p.Owner.Info.In == null ? null : p.Owner.Info.In.Peer;
            return p == null ? Guid.Empty : p.Major;
        }

        private int Channels(Probe probe)
        {
            bool downmix = m_filters.Exists(f => f.Info.Clsid == Filters.AudioProcessorClsid);
            return downmix ? Math.Min(2, probe.Channels) : probe.Channels;
        }

        /// <summary>The type on a connection from a file stream: the stream's own for video (its
        /// FOURCC subtype) unless a grabber upstream asked for RGB24; decoded 16-bit PCM for audio.</summary>
        internal void Describe(Pin output, AMMediaType mt)
        {
            bool rgb = false;
            Pin p = output;
            for (; p != null && !(p.Owner is SourceFilter); p = p.Owner.Info.In == null ? null : p.Owner.Info.In.Peer)
                rgb |= p.Owner is SampleGrabber && ((SampleGrabber)p.Owner).SubType == MediaSubType.RGB24;
            if (p == null) return;
            Probe probe = ((SourceFilter)p.Owner).Probe;
            object format;
            mt.majorType = p.Major;
            if (p.Major == MediaType.Video)
            {
                var v = new VideoInfoHeader { AvgTimePerFrame = (long)(1e7 / probe.Fps) };
                v.BmiHeader.Size = Marshal.SizeOf(typeof(BitmapInfoHeader));
                v.BmiHeader.Width = probe.Width;
                v.BmiHeader.Height = probe.Height;
                v.BmiHeader.Planes = 1;
                v.BmiHeader.BitCount = 24;
                v.BmiHeader.Compression = rgb ? 0 : (int)probe.Fourcc;
                v.BmiHeader.ImageSize = rgb ? FFmpeg.Stride(probe.Width) * probe.Height : 0;
                mt.subType = rgb ? MediaSubType.RGB24 : new Guid((int)probe.Fourcc, 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);
                mt.formatType = FormatType.VideoInfo;
                format = v;
            }
            else
            {
                short ch = (short)Channels(probe);
                format = new WaveFormatEx { wFormatTag = 1, nChannels = ch, nSamplesPerSec = probe.Rate, wBitsPerSample = 16,
                    nBlockAlign = (short)(2 * ch), nAvgBytesPerSec = probe.Rate * 2 * ch };
                mt.subType = MediaSubType.PCM;
                mt.formatType = FormatType.WaveEx;
            }
            mt.formatSize = Marshal.SizeOf(format);
            mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
            Marshal.StructureToPtr(format, mt.formatPtr, false);
        }

        #endregion

        #region IMediaControl / IMediaFilter

        public int Run()
        {
            lock (m_ctl)
            {
                if (m_state == State.Running) return 0;
                State was = m_state;
                m_runWall = Now;
                m_runPos = m_position;
                m_state = State.Running;
                if (was == State.Stopped) Start();
                return 0;
            }
        }

        /// <summary>From Stopped, the streams start and each hands over its first sample (preroll).</summary>
        public int Pause()
        {
            lock (m_ctl)
            {
                State was = m_state;
                m_state = State.Paused;
                if (was == State.Stopped) Start();
                return 0;
            }
        }

        /// <summary>Stops the streams; a writer graph then writes its file.</summary>
        public int Stop()
        {
            lock (m_ctl)
            {
                m_state = State.Stopped;
                StopStreams();
                if (m_decoder != null) m_decoder.Stop();
                return m_writer == null ? 0 : m_writer.Finish();
            }
        }

        public int SetSyncSource(IReferenceClock pClock) { m_useClock = pClock != null; return 0; }

        #endregion

        #region Streams

        /// <summary>(Re)starts every rendered stream at the current position and waits until each has
        /// its first sample ready.</summary>
        private void Start()
        {
            if (m_filters.Exists(f => f is MediaCore.GenericSampleSourceFilter))
            {
                if (m_filters.Exists(f => f is FileWriter || f is AsfWriter))
                    (m_writer = m_writer ?? new Writer(m_filters)).Start();
                else
                    (m_decoder = m_decoder ?? new Decoder(m_filters)).Start();
                return;
            }
            StopStreams();
            var runners = new List<Runner>();
            foreach (IFilter f in m_filters)
            {
                if (!(f is SourceFilter)) continue;
                foreach (Pin pin in f.Info.Pins)
                {
                    if (pin.Peer == null) continue;
                    var r = new Runner { Video = pin.Major == MediaType.Video, Probe = ((SourceFilter)f).Probe, Start = m_position };
                    for (Pin p = pin.Peer; p != null; p = p.Owner.Info.Out == null ? null : p.Owner.Info.Out.Peer)
                        r.Grab = p.Owner as SampleGrabber ?? r.Grab;
                    runners.Add(r);
                }
            }
            foreach (Runner r in runners) r.Reference = r.Video || !runners.Exists(x => x.Video);
            lock (m_lock)
            {
                m_gen++;
                m_active = runners.Count;
                m_complete = false;
                m_runWall = Now;
                m_runPos = m_position;
                foreach (Runner r in runners) r.Gen = m_gen;
            }
            m_runners = runners;
            foreach (Runner r in runners)
            {
                Runner run = r;
                r.Thread = new Thread(() => Stream(run)) { IsBackground = true, Name = "DirectShow stand-in stream" };
                r.Thread.Start();
            }
            foreach (Runner r in runners) r.Primed.WaitOne(10000);
        }

        /// <summary>Ends the running streams. A stream thread that is inside a grabber callback ends
        /// when the callback returns.</summary>
        private void StopStreams()
        {
            lock (m_lock) m_gen++;
            foreach (Runner r in m_runners) Kill(r);
            foreach (Runner r in m_runners) r.Thread.Join(1000);
            m_runners = new List<Runner>();
        }

        private static void Kill(Runner r)
        {
            try { if (r.Proc != null && !r.Proc.HasExited) r.Proc.Kill(); }
            catch { }
        }

        private double Due(double t) { return m_runWall + (t - m_runPos) / (m_rate > 0 ? m_rate : 1); }

        private void Stream(Runner r)
        {
            Probe probe = r.Probe;
            int channels = Channels(probe), bytesPerSec = probe.Rate * 2 * channels, size = 0;
            double step = r.Video ? 1 / probe.Fps : 0.1;
            // A position at or past the end shows the last frame.
            double t = r.Video ? probe.FrameStart(Math.Min(r.Start, probe.Duration - step / 2)) : r.Start;
            double end = Math.Min(m_stop, r.Grab == null ? probe.Duration : double.MaxValue);
            byte[] buf = null;
            try
            {
                if (r.Grab != null)
                {
                    // ffmpeg starts at the first frame at or after -ss, so -ss sits just before the frame start.
                    string seek = t > 0 ? string.Format(FFmpeg.Inv, "-ss {0:0.######} ", r.Video ? t - 0.0005 : t) : "";
                    r.Proc = FFmpeg.Start("ffmpeg", "-v quiet -nostdin " + seek + "-i " + FFmpeg.Q(probe.File) + (r.Video
                        ? " -map 0:v:0 -vf vflip -pix_fmt bgr24 -f rawvideo -"
                        : " -map 0:a:0 -ac " + channels + " -ar " + probe.Rate + " -f s16le -"), true, false);
                    size = r.Video ? probe.Width * 3 * probe.Height : bytesPerSec / 10 / (2 * channels) * 2 * channels;
                    buf = new byte[size];
                }
                for (bool first = true; r.Gen == m_gen && t < end - 1e-9; first = false)
                {
                    int n = buf == null ? 0 : FFmpeg.ReadFull(r.Proc.StandardOutput.BaseStream, buf);
                    if (buf != null && (n == 0 || r.Video && n < size)) break;
                    // A one-shot grabber's sample is handed over before Run returns (finally below).
                    if (r.Grab == null || !r.Grab.OneShot)
                    {
                        r.Primed.Set();
                        // Paused, the first sample (preroll) goes out a frame's time later, after the call
                        // that started or sought the stream has returned, as a decoder's would.
                        if (first && m_state == State.Paused) Thread.Sleep((int)(step * 1000));
                    }
                    // Paused, no other sample goes out until the graph runs or seeks; running on the
                    // clock, a sample waits for its time; running without one, it waits until the other
                    // streams have passed its time (audio goes first at the same time).
                    r.Next = t;
                    while (r.Gen == m_gen && (m_state == State.Paused && !first || m_state == State.Running && (m_useClock
                        ? Now < Due(t) : m_runners.Exists(x => x.Next < t - 1e-9 || r.Video && !x.Video && x.Next < t + 1e-9))))
                        Thread.Sleep(m_state == State.Paused ? (int)(step * 1000) : m_useClock ? 5 : 1);
                    if (r.Gen != m_gen) break;
                    Deliver(r, buf, n, t);
                    if (r.Reference && m_state == State.Running) lock (m_lock) if (r.Gen == m_gen) m_position = t;
                    if (r.Grab != null && r.Grab.OneShot) break;
                    t += buf == null || r.Video ? step : (double)n / bytesPerSec;
                }
            }
            catch { }
            finally
            {
                r.Next = double.MaxValue;
                r.Primed.Set();
                Kill(r);
                if (r.Proc != null) r.Proc.Dispose();
                lock (m_lock)
                {
                    if (r.Gen == m_gen && --m_active == 0)
                    {
                        m_complete = true;
                        Post(EventCode.Complete);
                    }
                }
            }
        }

        private static unsafe void Deliver(Runner r, byte[] buf, int n, double time)
        {
            if (r.Grab == null || r.Grab.Callback == null || buf == null) return;
            byte[] data = r.Video ? FFmpeg.Pad(buf, r.Probe.Width, r.Probe.Height) : buf;
            int len = r.Video ? data.Length : n;
            fixed (byte* p = data)
            {
                try
                {
                    if (r.Grab.WhichMethod == 1) r.Grab.Callback.BufferCB(time, (IntPtr)p, len);
                    else r.Grab.Callback.SampleCB(time, new MediaSample((IntPtr)p, len, len));
                }
                catch { }
            }
        }

        #endregion

        #region IMediaPosition / IMediaSeeking

        public int get_Duration(out double pLength)
        {
            pLength = Source == null ? 0 : Source.Duration;
            return 0;
        }

        public int get_CurrentPosition(out double pllTime) { pllTime = m_position; return 0; }

        /// <summary>A seek in a paused or running graph restarts its streams at the new position
        /// (a stream thread still inside a callback no longer moves the position).</summary>
        public int put_CurrentPosition(double llTime)
        {
            lock (m_ctl)
            {
                lock (m_lock) { m_gen++; m_position = Math.Max(0, llTime); }
                if (m_state != State.Stopped) Start();
                return 0;
            }
        }

        public int put_Rate(double dRate) { m_rate = dRate; m_runWall = Now; m_runPos = m_position; return 0; }
        public int get_Rate(out double pdRate) { pdRate = m_rate; return 0; }

        public int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop, AMSeekingSeekingFlags dwStopFlags)
        {
            if ((dwStopFlags & AMSeekingSeekingFlags.AbsolutePositioning) != 0 && pStop != null)
                m_stop = pStop.ToInt64() / 1e7;
            return (dwCurrentFlags & AMSeekingSeekingFlags.AbsolutePositioning) != 0 && pCurrent != null
                ? put_CurrentPosition(pCurrent.ToInt64() / 1e7) : 0;
        }

        public int Step(int dwFrames, object pStepObject)
        {
            return Source == null ? E_NOTIMPL : put_CurrentPosition(m_position + dwFrames / Source.Fps);
        }

        #endregion

        #region Events

        private void Post(EventCode code)
        {
            lock (m_lock)
            {
                m_events.Enqueue(code);
                Monitor.PulseAll(m_lock);
            }
            if (m_hwnd != IntPtr.Zero)
                PostMessage(m_hwnd, m_msg, m_instance);
        }

        /// <summary>Posts the notify message to the window's queue (Mono's XplatUI.PostMessage).</summary>
        private static void PostMessage(IntPtr hwnd, int msg, IntPtr lParam)
        {
            try
            {
                Assembly swf = typeof(Control).Assembly;
                Type msgType = swf.GetType("System.Windows.Forms.Msg");
                swf.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null)
                    .Invoke(null, new object[] { hwnd, Enum.ToObject(msgType, msg), IntPtr.Zero, lParam });
            }
            catch { }
        }

        public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData)
        {
            m_hwnd = hwnd;
            m_msg = lMsg;
            m_instance = lInstanceData;
            return 0;
        }

        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lParam1 = lParam2 = IntPtr.Zero;
            lock (m_lock)
            {
                if (m_events.Count == 0 && msTimeout != 0) Monitor.Wait(m_lock, msTimeout);
                lEventCode = m_events.Count > 0 ? m_events.Dequeue() : 0;
                return lEventCode != 0 ? 0 : E_ABORT;
            }
        }

        public int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2) { return 0; }

        /// <summary>Waits in native code, as the COM call does, so the waiting thread stays ThreadState.Running.</summary>
        public int WaitForCompletion(int msTimeout, out EventCode pEvCode)
        {
            double until = Now + msTimeout / 1000.0;
            while (!m_complete && (msTimeout < 0 || Now < until))
                usleep(10000);
            pEvCode = m_complete ? EventCode.Complete : 0;
            return m_complete ? 0 : E_ABORT;
        }

        public int Notify(EventCode evCode, IntPtr EventParam1, IntPtr EventParam2) { Post(evCode); return 0; }

        #endregion

        #region Plain renderers (no window, no sound)

        public int get_AvgTimePerFrame(out double pAvgTimePerFrame)
        {
            pAvgTimePerFrame = Source != null && Source.HasVideo ? 1 / Source.Fps : 0;
            return pAvgTimePerFrame > 0 ? 0 : E_NOINTERFACE;
        }

        public int get_VideoWidth(out int pVideoWidth)
        {
            pVideoWidth = Source != null && Source.HasVideo ? Source.Width : 0;
            return pVideoWidth > 0 ? 0 : E_NOINTERFACE;
        }

        public int get_VideoHeight(out int pVideoHeight)
        {
            pVideoHeight = Source != null && Source.HasVideo ? Source.Height : 0;
            return pVideoHeight > 0 ? 0 : E_NOINTERFACE;
        }

        public int SetSourcePosition(int Left, int Top, int Width, int Height) { return 0; }
        public int put_Volume(int lVolume) { m_volume = lVolume; return 0; }
        public int get_Volume(out int plVolume) { plVolume = m_volume; return 0; }
        public int put_WindowStyle(WindowStyle WindowStyle) { return 0; }
        public int put_AutoShow(OABool AutoShow) { return 0; }
        public int put_Visible(OABool Visible) { return 0; }
        public int put_Owner(IntPtr Owner) { return 0; }
        public int put_MessageDrain(IntPtr Drain) { return 0; }
        public int SetWindowPosition(int Left, int Top, int Width, int Height) { return 0; }

        #endregion
    }
}
