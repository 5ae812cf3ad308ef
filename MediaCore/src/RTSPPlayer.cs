using System;
using System.Windows.Forms;
using DirectShowLib;

namespace MediaCore
{
    /// <summary>
    /// Allows Decoding and displaying of a Streaming Video Source (mpeg4 part2)
    /// </summary>
    public class RTSPPlayer : IDisposable
    {
        #region IDisposable Members
        private StreamPlayer.RealTimeCompressedFrameProvider cb = null;
        private StreamPlayer mp = null;
        private IBaseFilter gssf = null;
        private RTSPClient client = null;
        private System.Threading.Thread thread = null;
        private string m_url = null;
        private AMMediaType m_mediaType = null;
        private bool m_bIncludeAudio = false;
        private bool m_bStopping = false;
        /// <summary>
        /// Frames are held back until the first MPEG-4 Part 2 I-VOP so that the decoder and
        /// subscribers never start on a frame that depends on an earlier one.
        /// </summary>
        private bool bFirstIVopReceived = false;
        /// <summary>
        /// Creates and configures a GSSF source filter to play a compressed video onto support Window.
        /// It will stay open until this object is disposed
        /// Note: the output frames are not sent to any renderer except the one connected to the support Window.
        /// However these frames are copied out, and provided by the OnRGB24Frame Event
        /// </summary>
        public RTSPPlayer(string url, AMMediaType mediaType)
            : this(url, mediaType, false)
        {
        }

        private bool streaming = false;
        private bool playing = false;

        /// <summary>
        /// Creates and configures a GSSF source filter to play a compressed video onto support Window.
        /// It will stay open until this object is disposed
        /// Note: the output frames are not sent to any renderer except the one connected to the support Window.
        /// However these frames are copied out, and provided by the OnRGB24Frame Event
        /// </summary>
        public RTSPPlayer(string url, AMMediaType mediaType, bool includeAudio)
        {
            m_bStopping = false;
            m_url = url;
            m_mediaType = mediaType;

            thread = new System.Threading.Thread(RGBFrameCheck);
            thread.Name = "RTSPDecodedFrameThread";
            thread.Start();
            m_bIncludeAudio = includeAudio;
            client = new RTSPClient();
            client.VideoFrameReceived += this.RTSPPlayer_VideoFrameReceived;
            client.AudioFrameReceived += this.client_AudioFrameReceived;
        }
        private void RTSPPlayer_VideoFrameReceived(byte[] data)
        {
            try
            {
                if (!bFirstIVopReceived)
                {
                    //need to wait for the first IVop
                    for (int i = 3; i < data.Length; i++)
                    {
                        // 00 00 01 B6 is the VOP start code. The top two bits of the byte after it
                        // give the coding type, and 0 means an intra frame.
                        if (data[i] == 0xB6 && data[i - 1] == 0x01 && data[i - 2] == 0x00 && data[i - 3] == 0x00)
                        {
                            //frame start, check if IVop
                            if (i + 1 < data.Length)
                            {
                                byte next = data[i + 1];
                                if ((next >> 6) == 0) //correct!
                                {
                                    bFirstIVopReceived = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Once set, this flag stays true until StartStream resets it, so every later frame
                // is forwarded unchecked.
                if (bFirstIVopReceived)
                {
                    if (OnCompressedVideoFrame != null)
                    {
                        OnCompressedVideoFrame(data);
                    }
                    // Frames reach the decoder only while playback exists; streaming without
                    // playback still feeds OnCompressedVideoFrame.
                    if (mp != null && cb != null)
                        cb.SetNextData(data);
                }
            }
            catch { }
        }

        void client_AudioFrameReceived(byte[] data)
        {
            if (OnCompressedAudioFrame != null)
            {
                OnCompressedAudioFrame(data);
            }
        }


        public delegate void FrameReceipt(byte[] data);

        /// <summary>
        /// Raised when a new raw (RGB24) frame is available. This occurs on a seperate thread but have same lifetimes.
        /// Subscribing to this event does not affect whether the video is being displayed or not
        /// </summary>
        public event FrameReceipt OnRGB24Frame;
        /// <summary>
        /// Raised when a new compressed frame is available - before it was sent to GSSF.
        /// Subscribing to this event does not affect whether the video is being displayed or not
        /// </summary>
        public event FrameReceipt OnCompressedVideoFrame;
        /// <summary>
        /// Raised when a new compressed frame is available - before it was sent to GSSF.
        /// </summary>
        public event FrameReceipt OnCompressedAudioFrame;

        /// <summary>
        /// Polls the player every 20 ms, so RGB frames are delivered at 50 per second at most and
        /// on this thread rather than the network thread.
        /// </summary>
        private void RGBFrameCheck()
        {
            try
            {

                while (!m_bStopping)
                {
                    if (mp != null && mp.CurrentVideoFrameDataUpdated)
                    {
                        if (OnRGB24Frame != null)
                        {
                            OnRGB24Frame(mp.CurrentVideoFrameData);
                        }
                    }
                    System.Threading.Thread.Sleep(20);
                }
            }
            catch { }
            System.Console.WriteLine("RGB Frame Check Exit");
        }

        /// <summary>
        /// Connects to the server, and starts up Streaming
        /// </summary>
        public void StartStream()
        {
            lock (this)
            {
                if (streaming == false)
                {

                    bFirstIVopReceived = false;
                    // Start returns false on a URL it cannot parse, yet streaming is still set to
                    // true; the connection itself is finished later by the handshake thread.
                    client.Start(m_url, m_bIncludeAudio);
                    streaming = true;
                }
            }
        }
        /// <summary>
        /// Stops the video decoding/drawing
        /// </summary>
        public void StopStream()
        {
            lock (this)
            {
                if (streaming == true)
                {
                    if (playing == true)
                        StopPlayback();
                    client.Stop();
                    streaming = false;
                }
            }
        }

        /// <summary>
        /// Connects (if not already done so with StartStream), and starts decoding of the video
        /// </summary>
        /// <param name="window"></param>
        public void StartPlayback(Control window)
        {
            lock (this)
            {
                if (streaming == false)
                {
                    StartStream();
                }
                if (streaming == true)
                {   //create graph
                    // The graph is rebuilt each time playback starts. ConfigureGSSF needs cb to
                    // exist first, because it registers cb as the sample callback.
                    if (playing == true)
                        StopPlayback();
                    gssf = (IBaseFilter)new MediaCore.GenericSampleSourceFilter();
                    cb = new StreamPlayer.RealTimeCompressedFrameProvider("Video");
                    ConfigureGSSF(gssf, m_mediaType);
                    mp = new StreamPlayer(window, gssf as MediaCore.GenericSampleSourceFilter);

                    mp.Play();
                    playing = true;
                }
            }
        }

        /// <summary>
        /// Stops the decoding/drawing of the video, but does not disconnect from the source
        /// </summary>
        public void StopPlayback()
        {
            try
            {
                lock (this)
                {
                    if (streaming == true)
                    {
                        if (cb != null)
                        {
                            cb.RequestStop = true;
                            cb = null;
                        }
                        gssf = null;
                        if (mp != null)
                        {
                            mp.Release();
                            mp = null;
                        }

                        playing = false;
                    }
                }
            }
            catch { }
        }

        public uint AudioChannels { get { return client.AudioChannels; } }
        public uint AudioBitsPerSample { get { return client.AudioBitsPerSample; } }
        public uint VideoTimescale { get { return client.VideoTimescale; } }
        public uint AudioTimescale { get { return client.AudioTimescale; } }

        /// <summary>
        /// Uses configuration interfaces to configure the GSSF pin1 for the required media type
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="mediaType"></param>
        void ConfigureGSSF(IBaseFilter filter, AMMediaType mediaType)
        {
            IPin pin = DsFindPin.ByDirection(filter, PinDirection.Output, 0);
            // The first output pin is set to the requested media type with a buffer size of
            // 102400. Only the SetBitmapCB result is checked, because hr is overwritten before the
            // check.
            int hr = (pin as MediaCore.IGenericSampleConfig).SetMediaTypeEx(mediaType, 102400);
            hr = (pin as MediaCore.IGenericSampleConfig).SetBitmapCB(this.cb);

            DirectShowLib.DsError.ThrowExceptionForHR(hr);
        }


        /// <summary>
        /// Disposes all resources (if not already done so) and frees system resources
        /// </summary>
        public void Dispose()
        {
            // This ends the RGBFrameCheck loop; StopStream then stops playback and the client
            // before the client is disposed.
            m_bStopping = true;
            System.Console.WriteLine("RTSP Player Stopping");
            if (client != null)
            {
                StopStream();
                client.Dispose();
                client = null;
            }
        }
        #endregion



        /// <summary>
        /// Pass through to Stream player for Resize
        /// </summary>
        /// <param name="size"></param>
        public void Resize(System.Drawing.Size size)
        {
            if (this.mp != null)
            {
                mp.Resize(size);
            }
        }

        /// <summary>
        /// Pass through to Stream player for SetWindow
        /// </summary>
        /// <param name="ctrl"></param>
        public void SetWindow(Control ctrl)
        {
            if (mp != null)
            {
                mp.SetWindow(ctrl);
            }
        }
    }
}
