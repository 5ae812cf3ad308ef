// Stand-in for DirectShow on Linux: DES MediaDet, reading streams with ffprobe and grabbing
// bitmaps with ffmpeg.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib.DES
{
    public class MediaDet : IMediaDet
    {
        private const int E_FAIL = unchecked((int)0x80004005), E_INVALIDARG = unchecked((int)0x80070057);
        private Probe m_probe;
        private readonly List<Guid> m_streams = new List<Guid>();
        private int m_current;

        /// <summary>
        /// DES MediaDet reports every stream of the file. This one lists at most one video stream
        /// and then one audio stream, and get_StreamLength gives the same single duration for both.
        /// </summary>
        public int put_Filename(string newVal)
        {
            m_probe = Probe.Read(newVal);
            m_streams.Clear();
            if (m_probe == null) return E_FAIL;
            if (m_probe.HasVideo) m_streams.Add(MediaType.Video);
            if (m_probe.HasAudio) m_streams.Add(MediaType.Audio);
            return 0;
        }

        public int get_OutputStreams(out int pVal) { pVal = m_streams.Count; return 0; }

        public int put_CurrentStream(int newVal)
        {
            m_current = newVal;
            return newVal >= 0 && newVal < m_streams.Count ? 0 : E_INVALIDARG;
        }

        public int get_StreamType(out Guid pVal)
        {
            pVal = m_current < m_streams.Count ? m_streams[m_current] : Guid.Empty;
            return pVal != Guid.Empty ? 0 : E_INVALIDARG;
        }

        public int get_StreamLength(out double pVal)
        {
            pVal = m_probe == null ? 0 : m_probe.Duration;
            return m_probe == null ? E_FAIL : 0;
        }

        /// <summary>The video stream's type: VIDEOINFOHEADER with the frame size and rate.</summary>
        public int get_StreamMediaType(AMMediaType pVal)
        {
            // Audio streams give E_FAIL here, unlike DES MediaDet, which returns their type. The
            // video type always has a fixed 24-bit depth.
            if (m_probe == null || !m_probe.HasVideo || m_streams[m_current] != MediaType.Video) return E_FAIL;
            var v = new VideoInfoHeader { AvgTimePerFrame = (long)(1e7 / m_probe.Fps) };
            v.BmiHeader.Size = 40;
            v.BmiHeader.Width = m_probe.Width;
            v.BmiHeader.Height = m_probe.Height;
            v.BmiHeader.Planes = 1;
            v.BmiHeader.BitCount = 24;
            pVal.majorType = MediaType.Video;
            pVal.subType = new Guid((int)m_probe.Fourcc, 0, 0x10, 0x80, 0, 0, 0xAA, 0, 0x38, 0x9B, 0x71);
            pVal.formatType = FormatType.VideoInfo;
            pVal.formatSize = Marshal.SizeOf(v);
            pVal.formatPtr = Marshal.AllocCoTaskMem(pVal.formatSize);
            Marshal.StructureToPtr(v, pVal.formatPtr, false);
            return 0;
        }

        /// <summary>A 24-bit DIB of the frame shown at StreamTime: a 40-byte BITMAPINFOHEADER, then
        /// bottom-up BGR rows padded to four bytes. With no buffer, only the size is given.</summary>
        public int GetBitmapBits(double StreamTime, out int pBufferSize, IntPtr pBuffer, int Width, int Height)
        {
            pBufferSize = 40 + FFmpeg.Stride(Width) * Height;
            if (pBuffer == IntPtr.Zero) return 0;
            if (m_probe == null || !m_probe.HasVideo) return E_FAIL;
            byte[] pixels = FFmpeg.Frame(m_probe.File, m_probe.FrameStart(StreamTime) - 0.0005, Width, Height);
            if (pixels == null) return E_FAIL;
            var bih = new BitmapInfoHeader { Size = 40, Width = Width, Height = Height, Planes = 1, BitCount = 24, ImageSize = pixels.Length };
            Marshal.StructureToPtr(bih, pBuffer, false);
            Marshal.Copy(pixels, 0, pBuffer + 40, pixels.Length);
            return 0;
        }
    }
}
