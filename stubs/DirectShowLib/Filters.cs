// Stand-in for DirectShow on Linux: the filters and pins of a graph. They only record how the
// program wires them; FilterGraph then hands the work to ffmpeg. Renderers are plain: no window,
// no sound. Encoders and muxes carry the ffmpeg options that stand for them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DirectShowLib
{
    internal interface IFilter : IBaseFilter
    {
        FilterInfo Info { get; }
    }

    internal sealed class FilterInfo
    {
        public string Name;
        public Guid Clsid;
        public FilterGraph Graph;
        public readonly List<Pin> Pins = new List<Pin>();
        /// <summary>ffmpeg output options this filter stands for (codec, bitrate, sample rate).</summary>
        public string Args;
        /// <summary>ffmpeg container (-f) this filter writes, if any.</summary>
        public string Format;

        public FilterInfo(IFilter owner, string name, int inputs, int outputs)
        {
            Name = name;
            for (int i = 0; i < inputs; i++) Pins.Add(new Pin(owner, PinDirection.Input));
            for (int i = 0; i < outputs; i++) Pins.Add(new Pin(owner, PinDirection.Output));
        }

        public Pin In { get { return Pins.Find(p => p.Direction == PinDirection.Input); } }
        public Pin Out { get { return Pins.Find(p => p.Direction == PinDirection.Output); } }
    }

    internal class Pin : IPin
    {
        public readonly IFilter Owner;
        public readonly PinDirection Direction;
        public Pin Peer;
        /// <summary>Major type this pin takes or gives; Empty for any.</summary>
        public Guid Major;

        public Pin(IFilter owner, PinDirection dir) { Owner = owner; Direction = dir; }

        public int Connect(IPin pReceivePin, AMMediaType pmt)
        {
            var to = (Pin)pReceivePin;
            if (Peer != null || to.Peer != null) return unchecked((int)0x80040204); // VFW_E_ALREADY_CONNECTED
            Guid major = FilterGraph.MajorOf(this);
            if (to.Major != Guid.Empty && major != Guid.Empty && to.Major != major)
                return unchecked((int)0x8004022A); // VFW_E_TYPE_NOT_ACCEPTED
            Peer = to;
            to.Peer = this;
            return 0;
        }

        public int Disconnect()
        {
            if (Peer != null) Peer.Peer = null;
            Peer = null;
            return 0;
        }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = Peer;
            return Peer != null ? 0 : unchecked((int)0x80040209); // VFW_E_NOT_CONNECTED
        }

        public int ConnectionMediaType(AMMediaType pmt)
        {
            if (Peer == null) return unchecked((int)0x80040209);
            Pin output = Direction == PinDirection.Output ? this : Peer;
            output.Owner.Info.Graph.Describe(output, pmt);
            return 0;
        }
    }

    /// <summary>The ACM wrapper's output pin: SetFormat picks the sample rate it resamples to.</summary>
    internal sealed class AcmPin : Pin, IAMStreamConfig
    {
        public AcmPin(IFilter owner) : base(owner, PinDirection.Output) { }

        public int SetFormat(AMMediaType pmt)
        {
            var w = (WaveFormatEx)Marshal.PtrToStructure(pmt.formatPtr, typeof(WaveFormatEx));
            Owner.Info.Args = "-ar " + w.nSamplesPerSec;
            return 0;
        }
    }

    public class SampleGrabber : ISampleGrabber, IFilter
    {
        internal Guid MajorType, SubType;
        internal bool OneShot;
        internal ISampleGrabberCB Callback;
        internal int WhichMethod;
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }

        public SampleGrabber() { m_info = new FilterInfo(this, "SampleGrabber", 1, 1); }

        public int SetOneShot(bool OneShot) { this.OneShot = OneShot; return 0; }
        public int SetBufferSamples(bool BufferThem) { return 0; }
        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            Callback = pCallback;
            WhichMethod = WhichMethodToCallback;
            return 0;
        }
        public int SetMediaType(AMMediaType pmt)
        {
            MajorType = pmt.majorType;
            SubType = pmt.subType;
            m_info.In.Major = m_info.Out.Major = pmt.majorType;
            return 0;
        }
    }

    /// <summary>Takes any stream and drops it; also stands for the default video and audio renderers.</summary>
    public class NullRenderer : IFilter
    {
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public NullRenderer() { m_info = new FilterInfo(this, "Null Renderer", 1, 0); }
    }

    public class FileWriter : IFileSinkFilter, IFilter
    {
        internal string FileName;
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public FileWriter() { m_info = new FilterInfo(this, "File Writer", 1, 0); }
        public int SetFileName(string pszFileName, AMMediaType pmt) { FileName = pszFileName; return 0; }
    }

    /// <summary>A filter that stands for a decoder, encoder, resampler or mux.</summary>
    internal sealed class Transform : IFilter
    {
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public Transform(string name, Guid clsid, int inputs, string args, string format)
        {
            m_info = new FilterInfo(this, name, inputs, 1) { Clsid = clsid, Args = args, Format = format };
        }
    }

    /// <summary>The ACM wrapper: passes PCM on, resampled to the rate its output pin is set to.</summary>
    internal sealed class AcmWrapper : IFilter
    {
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public AcmWrapper()
        {
            m_info = new FilterInfo(this, "ACMWrapper", 1, 0) { Clsid = Filters.AcmWrapperClsid };
            m_info.Pins.Add(new AcmPin(this));
        }
    }

    /// <summary>The WM ASF Writer: encodes WMV video and WMA audio into the named .wmv/.asf file.</summary>
    internal sealed class AsfWriter : IFileSinkFilter, IConfigAsfWriter, IFilter
    {
        internal string FileName;
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public AsfWriter()
        {
            m_info = new FilterInfo(this, "WM ASF Writer", 2, 0) { Args = "-c:v wmv2 -c:a wmav2", Format = "asf" };
            m_info.Pins[0].Major = MediaType.Video;
            m_info.Pins[1].Major = MediaType.Audio;
        }
        public int SetFileName(string pszFileName, AMMediaType pmt) { FileName = pszFileName; return 0; }
        // The profile cannot be loaded here (no WMVCore); the writer keeps the input's size.
        public int ConfigureFilterUsingProfile(IntPtr pProfile) { return 0; }
    }

    /// <summary>The file's demultiplexer and decoders: one output pin per stream it has.</summary>
    internal sealed class SourceFilter : IFilter
    {
        public readonly Probe Probe;
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }
        public SourceFilter(Probe probe, string name)
        {
            Probe = probe;
            m_info = new FilterInfo(this, name, 0, 0);
            if (probe.HasVideo) m_info.Pins.Add(new Pin(this, PinDirection.Output) { Major = MediaType.Video });
            if (probe.HasAudio) m_info.Pins.Add(new Pin(this, PinDirection.Output) { Major = MediaType.Audio });
        }
    }

    /// <summary>The filters the program asks for by CLSID or by compressor name.</summary>
    internal static class Filters
    {
        public const string FfdshowEncoder = "ffdshow video encoder", Mpeg4V2 = "Microsoft MPEG-4 Video Codec V2",
            Mjpeg = "MJPEG Compressor", Layer3 = "MPEG Layer-3", Adpcm = "Microsoft ADPCM";
        public static readonly Guid AudioProcessorClsid = new Guid("B86F6BEE-E7C0-4D03-8D52-5B4430CF6C88");
        public static readonly Guid AcmWrapperClsid = new Guid("6A08CF80-0E18-11CF-A24D-0020AFD79767");

        /// <summary>Filters made by CLSID; a CLSID not listed here is not registered.</summary>
        public static IBaseFilter FromClsid(Guid clsid, string name)
        {
            switch (clsid.ToString().ToUpperInvariant())
            {
                case "C1F400A4-3F08-11D3-9F0B-006008039E37": // Null Renderer
                case "70E102B0-5556-11CE-97C0-00AA0055595A": // Video Renderer
                    return new NullRenderer();
                case "0F40E1E5-4F79-4988-B1A9-CC98794E6B55": // ffdshow Audio Decoder
                case "B86F6BEE-E7C0-4D03-8D52-5B4430CF6C88": // ffdshow Audio Processor (downmix to stereo)
                    return new Transform(name, clsid, 1, null, null);
                case "6A08CF80-0E18-11CF-A24D-0020AFD79767": return new AcmWrapper();
                case "3C78B8E2-6C4D-11D1-ADE2-0000F8754B99": return new Transform(name, clsid, 1, null, "wav"); // WavDest
                case "B8D27088-FF5F-4B7C-98DC-0E91A1696286": return new Transform(name, clsid, 1, "-c:a libmp3lame", "mp3"); // LAME
                case "88F36DB6-D898-40B5-B409-466A0EECC26A": return new Transform(name, clsid, 1, "-c:a aac", null); // AAC encoder
                default: return null;
            }
        }

        /// <summary>The mux that ICaptureGraphBuilder2.SetOutputFileName makes for a CLSID, or null.</summary>
        public static string MuxFormat(Guid clsid)
        {
            switch (clsid.ToString().ToUpperInvariant())
            {
                case "E2510970-F137-11CE-8B67-00AA00A3F1A6": return "avi";      // AVI Mux
                case "1E1299A2-9D42-4F12-8791-D79E376F4143": return "matroska"; // Matroska Muxer
                case "C1FB436D-3A1A-4F7B-8D69-B8B8BC652718": return "flv";      // FLV Muxer
                case "5FD85181-E542-4E52-8D9D-5D613C30131B": return "mp4";      // MP4 Muxer
                default: return null;
            }
        }

        /// <summary>The compressor a device moniker binds to. The ffdshow encoder reads the codec
        /// and bitrate MediaWriter stores under HKCU\Software\GNU\ffdshow_enc.</summary>
        public static IBaseFilter Compressor(string name)
        {
            string args;
            switch (name)
            {
                case FfdshowEncoder:
                    // The key name as MediaWriter writes it: Mono keeps values per name until they are saved.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\GNU\ffdshow_enc\"))
                    {
                        object codec = key == null ? null : key.GetValue("codecId"), rate = key == null ? null : key.GetValue("bitrate1000");
                        args = (Equals(codec, 18) ? "-c:v flv" : "-c:v mpeg4") + (rate == null ? "" : " -b:v " + rate + "k");
                    }
                    break;
                case Mpeg4V2: args = "-c:v msmpeg4v2"; break;
                case Mjpeg: args = "-c:v mjpeg -q:v 3"; break;
                case Layer3: return new Transform(name, Guid.Empty, 1, "-c:a libmp3lame", "mp3");
                case Adpcm: args = "-c:a adpcm_ms"; break;
                default: return null;
            }
            return new Transform(name, Guid.Empty, 1, args, null);
        }
    }

    public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
    {
        private FilterGraph m_graph;

        public int SetFiltergraph(IGraphBuilder pfg) { m_graph = (FilterGraph)pfg; return 0; }

        /// <summary>Adds the mux for the given type and a file writer behind it (the ASF writer is both).</summary>
        public int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink)
        {
            ppbf = null;
            ppSink = null;
            if (pType == MediaSubType.Asf)
            {
                var asf = new AsfWriter();
                asf.SetFileName(lpstrFile, null);
                ppbf = asf;
                ppSink = asf;
                return m_graph.AddFilter(asf, "WM ASF Writer");
            }
            string format = Filters.MuxFormat(pType);
            if (format == null) return unchecked((int)0x80040154); // REGDB_E_CLASSNOTREG
            var mux = new Transform("Mux", pType, 2, null, format);
            var writer = new FileWriter();
            writer.SetFileName(lpstrFile, null);
            m_graph.AddFilter(mux, "Mux");
            m_graph.AddFilter(writer, "File Writer");
            ppbf = mux;
            ppSink = writer;
            return ((IFilter)mux).Info.Out.Connect(((IFilter)writer).Info.In, null);
        }

        /// <summary>Connects the source (a pin, or a filter's output of that type) through the
        /// optional intermediate filter to the renderer.</summary>
        public int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            Pin from = pSource as Pin ?? ((IFilter)pSource).Info.Pins.Find(p => p.Direction == PinDirection.Output && p.Peer == null
                && (MediaType == null || FilterGraph.MajorOf(p) == MediaType.Value));
            if (from == null) return unchecked((int)0x80040217); // VFW_E_CANNOT_CONNECT
            int hr = 0;
            if (pfCompressor != null)
            {
                hr = from.Connect(((IFilter)pfCompressor).Info.In, null);
                from = ((IFilter)pfCompressor).Info.Out;
            }
            Guid major = FilterGraph.MajorOf(from);
            Pin to = ((IFilter)pfRenderer).Info.Pins.Find(p => p.Direction == PinDirection.Input && p.Peer == null
                && (p.Major == Guid.Empty || p.Major == major));
            return hr < 0 ? hr : to == null ? unchecked((int)0x80040217) : from.Connect(to, null);
        }
    }

    /// <summary>A media sample over a buffer: its own for the GSSF, the decoder's for a grabber.</summary>
    internal sealed class MediaSample : IMediaSample
    {
        internal readonly IntPtr Buffer;
        internal readonly int Size;
        internal int Length;
        private long m_start, m_end;

        public MediaSample(IntPtr buffer, int size, int length) { Buffer = buffer; Size = size; Length = length; }

        public int GetPointer(out IntPtr ppBuffer) { ppBuffer = Buffer; return 0; }
        public int GetSize() { return Size; }
        public int GetActualDataLength() { return Length; }
        public int SetActualDataLength(int len) { Length = len; return 0; }
        public int GetTime(out long pTimeStart, out long pTimeEnd) { pTimeStart = m_start; pTimeEnd = m_end; return 0; }
        public int GetMediaTime(out long pTimeStart, out long pTimeEnd) { return GetTime(out pTimeStart, out pTimeEnd); }
        public int SetTime(DsLong pTimeStart, DsLong pTimeEnd)
        {
            m_start = pTimeStart == null ? 0 : pTimeStart.ToInt64();
            m_end = pTimeEnd == null ? m_start : pTimeEnd.ToInt64();
            return 0;
        }
        public int SetMediaTime(DsLong pTimeStart, DsLong pTimeEnd) { return 0; }
        public int SetSyncPoint(bool bIsSyncPoint) { return 0; }
        public int IsPreroll() { return 1; }       // S_FALSE: not a preroll sample
        public int IsDiscontinuity() { return 1; } // S_FALSE
        public int GetMediaType(out AMMediaType ppMediaType) { ppMediaType = null; return 1; } // S_FALSE: type unchanged
    }
}

namespace DirectShowLib.Utils
{
    public static class FilterGraphTools
    {
        /// <summary>Makes the filter for a CLSID and adds it; null when the CLSID is not registered.</summary>
        public static IBaseFilter AddFilterFromClsid(IGraphBuilder graphBuilder, Guid clsid, string name)
        {
            IBaseFilter filter = Filters.FromClsid(clsid, name);
            if (filter != null)
                graphBuilder.AddFilter(filter, name);
            return filter;
        }

        public static IBaseFilter FindFilterByName(IGraphBuilder graphBuilder, string filterName)
        {
            IBaseFilter filter;
            return graphBuilder.FindFilterByName(filterName, out filter) == 0 ? filter : null;
        }
    }
}

namespace MediaCore
{
    using DirectShowLib;

    /// <summary>The generic sample source filter: one output pin that pulls samples from the
    /// callback set on it (IGenericSampleConfig) and pushes them downstream.</summary>
    public class GenericSampleSourceFilter : IFilter
    {
        private readonly FilterInfo m_info;
        FilterInfo IFilter.Info { get { return m_info; } }

        public GenericSampleSourceFilter()
        {
            m_info = new FilterInfo(this, "GSSF", 0, 0);
            m_info.Pins.Add(new GssfPin(this));
        }
    }

    internal sealed class GssfPin : Pin, IGenericSampleConfig
    {
        internal BitmapInfoHeader Bitmap;
        internal long TimePerFrame;
        /// <summary>Subtype and video format given by SetMediaTypeEx (a compressed type, for Render).</summary>
        internal Guid SubType;
        internal VideoInfoHeader Video;
        internal WaveFormatEx Wave;
        internal int BufferSize;
        internal IGenericSampleCB Callback;

        public GssfPin(IFilter owner) : base(owner, PinDirection.Output) { }

        public int SetMediaTypeFromBitmap(BitmapInfoHeader bmi, long lFPS)
        {
            Bitmap = bmi;
            TimePerFrame = lFPS;
            BufferSize = bmi.ImageSize;
            Major = MediaType.Video;
            return 0;
        }

        public int SetMediaTypeEx(AMMediaType amt, int lBufferSize)
        {
            Major = amt.majorType;
            SubType = amt.subType;
            if (amt.formatType == FormatType.VideoInfo && amt.formatPtr != IntPtr.Zero)
                Video = (VideoInfoHeader)Marshal.PtrToStructure(amt.formatPtr, typeof(VideoInfoHeader));
            if (amt.formatType == FormatType.WaveEx)
                Wave = (WaveFormatEx)Marshal.PtrToStructure(amt.formatPtr, typeof(WaveFormatEx));
            BufferSize = lBufferSize;
            return 0;
        }

        public int SetBitmapCB(IGenericSampleCB pfn) { Callback = pfn; return 0; }
    }
}
