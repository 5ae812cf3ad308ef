// Stand-in for DirectShow on Linux: the DirectShowLib enums, GUIDs, structures and helper
// classes that MediaCore and LanleNo use. GUID values are the DirectShow SDK's.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum EventCode { Complete = 0x01, UserAbort = 0x02 }
    public enum PinDirection { Input, Output }
    public enum OABool { False = 0, True = -1 }
    [Flags] public enum WindowStyle { ClipChildren = 0x02000000, Child = 0x40000000 }
    [Flags] public enum AMSeekingSeekingFlags { NoPositioning = 0, AbsolutePositioning = 1, NoFlush = 0x20 }
    // Flag words of VIDEOINFOHEADER2; the program reads them only as ints.
    [Flags] public enum AMInterlace { }
    [Flags] public enum AMCopyProtect { }
    [Flags] public enum AMControl { }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid RGB24 = new Guid("E436EB7D-524F-11CE-9F53-0020AF0BA770");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid Asf = new Guid("3DB80F90-9412-11D1-ADED-0000F8754B99");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589F80-C356-11CE-BF01-00AA0055595A");
        public static readonly Guid VideoInfo2 = new Guid("F72A76A0-EB0A-11D0-ACE4-0000C0CC16BA");
        public static readonly Guid WaveEx = new Guid("05589F81-C356-11CE-BF01-00AA0055595A");
        public static readonly Guid Mpeg2Video = new Guid("E06D80E3-DB46-11CF-B4D1-00805F6CBBEA");
        public static readonly Guid Mpeg2Audio = new Guid("E06D80E5-DB46-11CF-B4D1-00805F6CBBEA");
    }

    public static class FilterCategory
    {
        public static readonly Guid VideoCompressorCategory = new Guid("33D9A760-90C8-11D0-BD43-00A0C911CE86");
        public static readonly Guid AudioCompressorCategory = new Guid("33D9A761-90C8-11D0-BD43-00A0C911CE86");
    }

    /// <summary>
    /// Unlike DirectShowLib's AMMediaType, this has no unkPtr field between formatType and
    /// formatSize, so its marshaled layout differs from AM_MEDIA_TYPE's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public bool fixedSizeSamples;
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class DsRect
    {
        public int left, top, right, bottom;
        public static implicit operator DsRect(Rectangle r)
        {
            return new DsRect { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect = new DsRect();
        public DsRect TargetRect = new DsRect();
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    /// <summary>VIDEOINFOHEADER2; every field is kept so the layout reads right.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect = new DsRect();
        public DsRect TargetRect = new DsRect();
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public AMInterlace InterlaceFlags;
        public AMCopyProtect CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public AMControl ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader = new BitmapInfoHeader();
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    public class DsLong
    {
        private long m_value;
        public DsLong(long value) { m_value = value; }
        public long ToInt64() { return m_value; }
    }

    public class DsGuid
    {
        internal Guid Value;
        public static implicit operator DsGuid(Guid g) { return new DsGuid { Value = g }; }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsFindPin
    {
        /// <summary>The index-th pin of the given direction, or null (also for a null filter).</summary>
        public static IPin ByDirection(IBaseFilter filter, PinDirection dir, int index)
        {
            if (filter == null) return null;
            // Only this assembly's IFilter classes can be searched, and any other IBaseFilter
            // throws InvalidCastException. DirectShowLib instead enumerates the pins of any filter
            // through EnumPins.
            foreach (Pin p in ((IFilter)filter).Info.Pins)
                if (p.Direction == dir && index-- == 0)
                    return p;
            return null;
        }
    }

    /// <summary>There is no running object table here; the entry does nothing.</summary>
    public class DsROTEntry : IDisposable
    {
        public DsROTEntry(IFilterGraph graph) { }
        public void Dispose() { }
    }

    /// <summary>A registered compressor, found by its friendly name.</summary>
    public class DsDevice
    {
        public string Name { get; private set; }
        public DsMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            // This is a fixed list of names from Filters, not the compressors registered on the
            // machine as DirectShowLib returns. Any other category gives an empty array.
            string[] names = category == FilterCategory.VideoCompressorCategory
                ? new[] { Filters.FfdshowEncoder, Filters.Mpeg4V2, Filters.Mjpeg }
                : category == FilterCategory.AudioCompressorCategory ? new[] { Filters.Layer3, Filters.Adpcm } : new string[0];
            return Array.ConvertAll(names, n => new DsDevice { Name = n, Mon = new DsMoniker(n) });
        }
    }

    /// <summary>The device moniker; binding it makes the compressor filter.</summary>
    public class DsMoniker
    {
        private readonly string m_name;
        internal DsMoniker(string name) { m_name = name; }
        public void BindToObject(object pbc, object pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            // pbc, pmkToLeft and riidResult are ignored; the result is whatever Filters.Compressor
            // makes for the name, whatever interface is asked for.
            ppvResult = Filters.Compressor(m_name);
        }
    }
}

namespace DirectShowLib.SBE
{
    // MediaCore imports this namespace but uses none of its types; this makes it exist.
    internal static class StreamBufferEngine { }
}
