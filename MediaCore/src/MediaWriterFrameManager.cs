using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MediaCore
{
    /// <summary>
    /// Buffers the export's processed frames and PCM and hands them to the writer's sample providers
    /// interleaved: each frame goes out together with the audio up to the frame's end, so the two
    /// streams keep step in the file. A frame waits until that audio is buffered, unless the audio is
    /// complete, the caller flushes, or asks for silence in place of missing audio (titles).
    /// </summary>
    public class MediaWriterFrameManager
    {
        private readonly double m_spf;
        private readonly int m_Bps;
        private readonly MediaWriter.GenericSampleProvider m_video;
        private readonly MediaWriter.GenericSampleProvider m_audio;
        /// <summary>Frame times and their bottom-up BGR rows; the rows are null for an audio-only export,
        /// where the frames only time the silence under titles.</summary>
        private readonly Queue<KeyValuePair<double, byte[]>> m_frames = new Queue<KeyValuePair<double, byte[]>>();
        private byte[] m_pcm = new byte[0];
        private int m_pcmCount = 0;
        private long m_audioWritten = 0;
        private readonly object m_lock = new object();
        private readonly object m_writeLock = new object();

        /// <param name="frameRate">frames per second of the export</param>
        /// <param name="audioBytesPerSecond">byte rate of the PCM handed to BufferAudio</param>
        /// <param name="video">provider of the writer's video source, or null for audio only</param>
        /// <param name="audio">provider of the writer's audio source, or null for no audio</param>
        public MediaWriterFrameManager(double frameRate, int audioBytesPerSecond, MediaWriter.GenericSampleProvider video, MediaWriter.GenericSampleProvider audio)
        {
            m_spf = 1.0 / frameRate;
            m_Bps = audioBytesPerSecond;
            m_video = video;
            m_audio = audio;
        }

        public bool VideoCompleted { get; set; }
        public bool AudioCompleted { get; set; }

        public int BufferedVideoFrameCount
        {
            get { lock (m_lock) return m_frames.Count; }
        }

        public int BufferedVideoFrameCapacity
        {
            get { return 100; }
        }

        public int BufferedAudioByteCount
        {
            get { lock (m_lock) return m_pcmCount; }
        }

        /// <summary>
        /// Twice the audio that a full video buffer spans, so the audio buffer is not full while
        /// frames still wait for their audio.
        /// </summary>
        public int BufferedAudioByteCapacity
        {
            get { return (int)(2 * BufferedVideoFrameCapacity * m_spf * m_Bps); }
        }

        /// <summary>
        /// Queues the frame shown at time (seconds in the output). False for a null frame.
        /// </summary>
        public bool BufferVideoSample(double time, Bitmap frame)
        {
            if (frame == null)
                return false;
            byte[] rows = m_video != null ? BottomUpRows(frame) : null;
            lock (m_lock)
                m_frames.Enqueue(new KeyValuePair<double, byte[]>(time, rows));
            return true;
        }

        /// <summary>
        /// Appends PCM. The data is always kept; false means the buffer is now at or over capacity and
        /// the caller should hold further audio until it drains.
        /// </summary>
        public bool BufferAudio(byte[] pcm)
        {
            lock (m_lock)
            {
                if (pcm != null)
                {
                    if (m_pcmCount + pcm.Length > m_pcm.Length)
                        Array.Resize(ref m_pcm, Math.Max(m_pcmCount + pcm.Length, m_pcm.Length * 2));
                    Buffer.BlockCopy(pcm, 0, m_pcm, m_pcmCount, pcm.Length);
                    m_pcmCount += pcm.Length;
                }
                return m_pcmCount < BufferedAudioByteCapacity;
            }
        }

        public void ClearAudioBuffer()
        {
            lock (m_lock)
                m_pcmCount = 0;
        }

        /// <summary>
        /// Hands the next frame and the audio up to its end to the providers. Returns false when
        /// nothing was written: no frame is queued, or its audio is not buffered yet and neither
        /// flush, silence nor AudioCompleted allows writing it without. With silence, missing audio is
        /// written as zeros; with flush, the frame goes with whatever audio there is, and once no frame
        /// is left the remaining audio goes out. An audio-only export writes a tenth of a second of
        /// audio at a time. Throws if a provider times out.
        /// </summary>
        public bool WriteSamples(bool flush, bool silence)
        {
            lock (m_writeLock)
            {
                KeyValuePair<double, byte[]> frame = new KeyValuePair<double, byte[]>();
                bool hasFrame;
                byte[] audio;
                double audioStart;
                lock (m_lock)
                {
                    int take = 0;
                    hasFrame = m_frames.Count > 0;
                    if (hasFrame)
                    {
                        frame = m_frames.Peek();
                        if (m_audio != null)
                        {
                            take = Align((long)((frame.Key + m_spf) * m_Bps) - m_audioWritten);
                            if (take > m_pcmCount && !silence && !flush && !AudioCompleted)
                                return false;
                            if (!silence)
                                take = Math.Min(take, m_pcmCount);
                        }
                        m_frames.Dequeue();
                    }
                    else if (m_audio != null)
                    {
                        int tenth = Align(m_Bps / 10);
                        take = m_video == null && m_pcmCount >= tenth ? tenth : flush ? m_pcmCount : 0;
                        if (take == 0)
                            return false;
                    }
                    else
                        return false;

                    // The writer's audio sample buffer is 1,280,000 bytes; a second of audio stays
                    // well inside it.
                    take = Math.Min(take, Align(m_Bps));
                    audio = new byte[take];
                    int have = Math.Min(take, m_pcmCount);
                    Buffer.BlockCopy(m_pcm, 0, audio, 0, have);
                    Buffer.BlockCopy(m_pcm, have, m_pcm, 0, m_pcmCount - have);
                    m_pcmCount -= have;
                    audioStart = (double)m_audioWritten / m_Bps;
                    m_audioWritten += take;
                }

                if (hasFrame && m_video != null)
                    Send(m_video, frame.Value, frame.Key, frame.Key + m_spf);
                if (audio.Length > 0)
                    Send(m_audio, audio, audioStart, audioStart + (double)audio.Length / m_Bps);
                return true;
            }
        }

        private static void Send(MediaWriter.GenericSampleProvider provider, byte[] data, double start, double end)
        {
            if (!provider.SetNextData(data, start, end))
                throw new TimeoutException("The writer did not take the sample at " + start + " s");
        }

        /// <summary>
        /// Whole sample frames: a multiple of four bytes holds whole frames of 8 or 16-bit mono or
        /// stereo. Zero for a count at or below zero.
        /// </summary>
        private static int Align(long bytes)
        {
            return bytes <= 0 ? 0 : (int)(bytes & ~3L);
        }

        /// <summary>
        /// The frame as the writer's video source takes it: 24-bit BGR rows, bottom row first, with
        /// nothing between rows.
        /// </summary>
        private static byte[] BottomUpRows(Bitmap frame)
        {
            int width = frame.Width, height = frame.Height, row = width * 3;
            byte[] data = new byte[row * height];
            BitmapData bits = frame.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, data, (height - 1 - y) * row, row);
            }
            finally
            {
                frame.UnlockBits(bits);
            }
            return data;
        }
    }
}
