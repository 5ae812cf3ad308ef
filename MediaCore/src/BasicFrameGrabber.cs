/*
 * Opens a media file in a DirectShow filter graph and pulls single decoded video frames out of it
 * as RGB24 byte arrays. The constructor adds a one-shot RGB24 sample grabber and lets RenderFile
 * build the rest of the graph. It then swaps the automatically chosen video renderer for a null
 * renderer, mutes audio and runs the graph without a reference clock. GetFrameAtTime seeks, runs
 * the graph and polls a flag that BufferCB sets after copying the grabbed sample into the shared
 * buffer field. The nested callback class forwards the grabber's samples to BufferCB. Close stops
 * and releases the graph under a lock and also sets the flag, so a waiting caller stops polling.
 */
using System;

using System.Runtime.InteropServices;
using System.Threading;

using DirectShowLib;
using DirectShowLib.Utils;
using System.Windows.Forms;
using DirectShowLib.SBE;

namespace MediaCore
{
	public class BasicFrameGrabber
	{
		#region Constants
		// app-defined WM_GRAPHNOTIFY message
		private const int WM_APP = 0x8000;
		private const int WM_GRAPHNOTIFY = WM_APP + 1;
		
		private const int EC_COMPLETE = 0x01;

		// window styles
		private const int WS_CHILD = 0x40000000;	// attributes: child window
		private const int WS_CLIPCHILDREN = 0x02000000;

		// GUIDs (Globally Unique Identifiers) used in DirectShow
		private Guid vidRendGuid = new Guid("70E102B0-5556-11CE-97C0-00AA0055595A");
		private Guid nullRendGuid = new Guid("C1F400A4-3F08-11D3-9F0B-006008039E37");
		#endregion
		
		#region Declarations
		/// <summary>
		/// The other graph interface fields set in the constructor are casts of this same object,
		/// so they all refer to one graph.
		/// </summary>
		private IFilterGraph2 m_objFilterGraph = null;
		private IMediaPosition m_objMediaPosition = null;
		private IMediaControl m_objMediaControl = null;
		private IMediaFilter m_objMediaFilter = null;
		
		private ISampleGrabber m_objSampleGrabber = null;
		
		private IGraphBuilder m_objGraphBuilder = null;
		private MediaPlayerCallback m_objCallback = null;
		public IMediaEventEx m_objMediaEventEx = null;
		
		private IBaseFilter nullVideoRenderer = null;

		/// <summary>
		/// Frame size rounded up to a multiple of 4, used to size the output buffer in BufferCB;
		/// the original fields keep the unrounded size.
		/// </summary>
		private uint m_cachedFrameWidth = 0;
		private uint m_cachedFrameHeight = 0;

		private uint m_originalFrameWidth = 0;
		private uint m_originalFrameHeight = 0;
		private bool m_bPadding = false;
		
		private string m_sFilePath = null;

		/// <summary>
		/// Cleared by GetFrameAtTime and set by BufferCB once a frame is copied, or by Close.
		/// </summary>
		private bool frameReceived = false;

		private DsROTEntry m_rot = null;

		/// <summary>
		/// Replaced with a new array for each delivered sample; GetFrameAtTime returns whichever
		/// array is current.
		/// </summary>
		private byte[] buffer = null;

		public enum MediaStatus
		{
			None = 0,
			Stopped,
			Paused,
			Running
		}
		#endregion

		public enum BufferType
		{
			RGB24=0,    //== MEDIASUBTYPE_RGB24
			PCM,        //== MEDIASUBTYPE_PCM
		}

		public enum GrabberType
		{
			Video = 0x01,
			Audio = 0x02,
			Both = 0x03
		}

		public BasicFrameGrabber(string filename)
		{
			m_sFilePath = filename;

			try
			{
				// Close also sets frameReceived, and on a freshly created object it finds every
				// field null and releases nothing.
				Close();

				// Get the graphbuilder object
                m_objFilterGraph = new FilterGraph() as IFilterGraph2;

				m_objGraphBuilder = m_objFilterGraph as IGraphBuilder;
				m_objMediaFilter = m_objFilterGraph as IMediaFilter;
				m_objMediaPosition = m_objFilterGraph as IMediaPosition;
				m_objMediaControl = m_objFilterGraph as IMediaControl;
				m_objSampleGrabber = m_objFilterGraph as ISampleGrabber;
                m_objMediaEventEx = m_objFilterGraph as IMediaEventEx;

                MediaPlayer.VideoFileInfo info = MediaPlayer.GetFileProperties(filename);

				// The grabber is added before RenderFile, which can then connect filters already
				// present in the graph.
				ConfigureSampleGrabbers();

				// Have the graph construct its the appropriate graph automatically
				int hr = m_objGraphBuilder.RenderFile(filename, null);

				// Any nonzero HRESULT other than 0x00040258 aborts construction; the catch below
				// releases what was built and rethrows.
				if (hr != 0)
				{
					if (hr != 0x00040258)
					{
						throw new System.Exception("Could not decode video stream");
					}
				}

				// Disconnects the upstream pin from the filter named "Video Renderer", removes
				// that filter and reconnects the same pin to a null renderer, so frames flow
				// without a display window; the HRESULTs here are not checked.
				IBaseFilter vidRenderer = FilterGraphTools.FindFilterByName(m_objGraphBuilder, "Video Renderer");
				if (vidRenderer != null)
				{
					IPin rendererInput = DsFindPin.ByDirection(vidRenderer, PinDirection.Input, 0);
					IPin renderSourcePin;
					hr = rendererInput.ConnectedTo(out renderSourcePin);
					hr = renderSourcePin.Disconnect();
					hr = m_objGraphBuilder.RemoveFilter(vidRenderer);
					nullVideoRenderer = new NullRenderer() as IBaseFilter;
					hr = m_objGraphBuilder.AddFilter(nullVideoRenderer, "Null Video Renderer");
					rendererInput = null;
					rendererInput = DsFindPin.ByDirection(nullVideoRenderer, PinDirection.Input, 0);
					hr = renderSourcePin.Connect(rendererInput, null);
				}

				// -10000 is the lowest IBasicAudio volume, which mutes the audio.
				if (m_objFilterGraph is IBasicAudio)
					(m_objFilterGraph as IBasicAudio).put_Volume(-10000);

				#region cache video information
				m_originalFrameWidth = (uint)info.Dimensions.Width;
				m_originalFrameHeight = (uint)info.Dimensions.Height;

				m_cachedFrameWidth = (uint)info.Dimensions.Width;
				m_cachedFrameHeight = (uint)info.Dimensions.Height;

				m_bPadding = false;
				// Example: width 638 gives 638 % 4 = 2, so the cached width becomes 640 and
				// padding is set; a width of 640 is left unchanged.
				uint padd = m_cachedFrameWidth % 4;
				if (padd > 0 && padd < 4)
				{
					m_cachedFrameWidth += 4 - padd;
					m_bPadding = true;
				}

				padd = m_cachedFrameHeight % 4;
				if (padd > 0 && padd < 4)
				{
					m_cachedFrameHeight += 4 - padd;
					m_bPadding = true;
				}
				#endregion

				// With no sync source, samples are delivered as fast as they decode instead of at
				// playback speed.
				m_objMediaFilter.SetSyncSource(null);
				m_objMediaControl.Run();
			}
			catch		
			{
				Close();
				throw;
			}
		}

        /// <summary>
        /// SetOneShot makes the grabber deliver one sample per run, and mode 1 selects the BufferCB
        /// callback.
        /// </summary>
        private void ConfigureSampleGrabbers()
		{
            AMMediaType mediaType = new AMMediaType();

            m_objSampleGrabber = new SampleGrabber() as ISampleGrabber;

            // Set the media type to Video/RBG24
            mediaType.majorType = MediaType.Video;
            mediaType.subType = MediaSubType.RGB24;
            m_objSampleGrabber.SetMediaType(mediaType);

            m_objSampleGrabber.SetBufferSamples(false);
            m_objSampleGrabber.SetOneShot(true);

            m_objCallback = new MediaPlayerCallback(BufferType.RGB24, this);
            m_objSampleGrabber.SetCallback(m_objCallback, 1);

            m_objGraphBuilder.AddFilter((IBaseFilter)m_objSampleGrabber, "SampleGrabber");
        }

		public void Release()
		{
			Close();
		}

		/// <summary>
		/// Every exception is swallowed and each field is nulled after use, so repeated calls,
		/// including the one from the constructor's catch, skip work that is already done.
		/// </summary>
		private void Close()
		{
			try
			{
				lock (this)
				{
					frameReceived = true;

					if (m_rot != null)
					{
						m_rot.Dispose();
						m_rot = null;
					}

                    if (m_objMediaControl != null)
                        m_objMediaControl.Stop();

					if (m_objMediaEventEx != null)
					{
						Marshal.ReleaseComObject(m_objMediaEventEx); m_objMediaEventEx = null;
					}
                    if (nullVideoRenderer != null) { Marshal.ReleaseComObject(nullVideoRenderer); nullVideoRenderer = null; }
                    if (m_objMediaControl != null) { m_objMediaControl = null; }
                    if (m_objMediaPosition != null) { m_objMediaPosition = null; }
                    if (m_objMediaFilter != null) { m_objMediaFilter = null; }

					if (m_objFilterGraph != null) { Marshal.ReleaseComObject(m_objFilterGraph); m_objFilterGraph = null; }

                    if (m_objSampleGrabber != null) { m_objSampleGrabber = null; }
					if (m_objCallback != null) { m_objCallback = null; }

					if (m_objGraphBuilder != null) { Marshal.ReleaseComObject(m_objGraphBuilder); m_objGraphBuilder = null; }
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// pos is in seconds, as IMediaPosition expects; after a timeout the method still returns
		/// the current buffer, which may hold an earlier frame or be null.
		/// </summary>
		public byte[] GetFrameAtTime(double pos)
		{
			frameReceived = false;
			m_objMediaPosition.put_CurrentPosition(pos);
			m_objMediaControl.Run();

			// Wait for the sample grabber callback to get a frame
			int cnt = 0;
			// Polls at most 300 times with 1 ms sleeps; the real wait can be longer because of
			// Sleep granularity.
			while (frameReceived == false && cnt++ < 300)
				System.Threading.Thread.Sleep(1);

			return buffer;
		}

		/// <summary>
		/// Always returns 0; if copying throws, the exception is swallowed and frameReceived stays
		/// false.
		/// </summary>
		public int BufferCB(BufferType type, double SampleTime, IntPtr pBuffer, int BufferLen)
		{
			int retVal = 0;
			try
			{
				if (m_bPadding && (m_originalFrameWidth != m_cachedFrameWidth || m_originalFrameHeight != m_cachedFrameHeight))
				{
					// Example: a 638x480 source cached as 640x480 gives realSize 640*480*3 =
					// 921600 and imageSize 638*480*3 = 918720.
					int realSize = (int)(m_cachedFrameWidth * m_cachedFrameHeight) * 3;
					buffer = new byte[realSize];

					int imageSize = (int)(m_originalFrameWidth * m_originalFrameHeight) * 3;
					// Rows are copied only when the sample is at least as large as the unpadded
					// image; otherwise the returned buffer keeps its zeroed bytes.
					if (BufferLen >= imageSize)
					{
						int offset = 0;
						long ptr = pBuffer.ToInt64();
						int bytesPerRow = (int)(m_originalFrameWidth) * 3;
						// Spreads any bytes beyond the unpadded image evenly over the rows as a
						// source stride: with BufferLen 921600, (921600 - 918720) / 480 = 6, so
						// each source row advances 1914 + 6 = 1920 bytes while each destination
						// row starts at i * 1920.
						int padding = (int)((BufferLen - imageSize) / m_originalFrameHeight);
						for (int i = 0; i < m_originalFrameHeight; i++)
						{
							int writePosition = (int)(i * m_cachedFrameWidth * 3);
							Marshal.Copy(new IntPtr(ptr + offset), buffer, writePosition, bytesPerRow);

							offset += bytesPerRow + padding;
						}
					}
				}
				else
				{
					// Without padding the sample is copied byte for byte at its delivered length.
					buffer = new byte[BufferLen];
					Marshal.Copy(pBuffer, buffer, 0, BufferLen);
				}

				frameReceived = true;
			}
			catch
			{
			}
			return retVal;
		}

		/// <summary>
		/// Forwards each grabber sample to the parent together with this callback's buffer type;
		/// once the parent returns nonzero, forwarding stops and later calls return 0.
		/// </summary>
		internal class MediaPlayerCallback : ISampleGrabberCB
		{
			private bool m_bStopRequested = false;

			private BufferType m_type = BufferType.RGB24;

			private BasicFrameGrabber m_parent = null;

			public MediaPlayerCallback(BufferType type, BasicFrameGrabber parent)
			{
				m_type = type;
				m_parent = parent;
			}

			public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
			{
				if (m_parent != null && m_bStopRequested == false)
				{
					int hr = m_parent.BufferCB(m_type, SampleTime, pBuffer, BufferLen);
					if (hr != 0)
					{
						m_bStopRequested = true;
						return -1;
					}
				}
				return 0;
			}

			/// <summary>
			/// Does no processing, since the grabber was configured to call BufferCB.
			/// </summary>
			public int SampleCB(double SampleTime, IMediaSample pSample)
			{
				return 0;
			}
		}

		public delegate int NewRGB24FrameCallback(BufferType type, double secs_offset, byte[] rgb24);
		public event NewRGB24FrameCallback OnNewFrame;
	}
}
