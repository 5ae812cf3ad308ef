/*
 * Builds a DirectShow graph that decodes a media file as fast as possible and hands each decoded
 * buffer to managed code one at a time. The constructor adds sample grabbers limited to RGB24
 * video and/or PCM audio, renders the file, swaps the visible and audible renderers for null
 * renderers, caches padded frame sizes and removes the reference clock. StartGrab seeks, runs the
 * graph and starts a thread that waits for completion. Each buffer reaches BufferCB through the
 * callback classes, is copied and raised through OnNewFrame, and then blocks the streaming thread
 * until RequestNextVideoFrame, RequestNextAudioFrame or StopGrab signals its event. Close releases
 * the COM objects and can run more than once.
 */
namespace MediaCore
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Windows.Forms;
	using DirectShowLib;
	using DirectShowLib.Utils;
	using Microsoft.Win32;


	/*
	 * This class was created to grab frames from a given video file and
	 * returns the buffer in RGB 24-bit format with odd width padded to
	 * be of multiple of 4.
	 * 
	 * This class requires .NET 2.0 and DirectShowLib-2005
	 */
	public class SequentialFrameGrabber
	{
        /// <summary>
        /// Sets two mixer values in a per-user registry key before the audio processor filter is
        /// added: true writes isMixer 1 and mixerOut 0x01, false writes 0 and 0x10. If the key does
        /// not exist, OpenSubKey returns null and the following SetValue throws; that exception and
        /// any other are swallowed.
        /// </summary>
        private void SetProcessorReg(bool stereo)
        {
            try
            {
                RegistryKey ffdshowKey = Registry.CurrentUser.OpenSubKey("Software\\GNU\\ffdshow_audio_raw\\default",true);
                int val = stereo ? 1 : 0;
                ffdshowKey.SetValue("isMixer", val);
                val = stereo ? 0x01 : 0x10;
                ffdshowKey.SetValue("mixerOut", val);
            }
            catch { }
        }

		#region Unmanaged Code
 
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
 
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(out long lpFrequency);
 
		#endregion
 
		#region DSLibWrapper.cpp declarations
 
		// Delegates
 
		public delegate int NewRGB24FrameCallback(BufferType type, double secs_offset, byte[] rgb24);
 
		// Enums
 
		public enum MediaStatus 
		{
			None,
			Stopped,
			Paused,
			Running
		}

        /// <summary>
        /// Used as bit flags: Both is Video OR Audio, so code tests membership with (m_type &amp;
        /// flag) &gt; 0. The alias names map onto the same three values, so Qedit behaves exactly
        /// like Video.
        /// </summary>
        public enum GrabberType
        {
            Video = 1,
            Audio = 2,
            Both = (Video | Audio),
            // LanleNo's names; Qedit grabs video frames through the (qedit.dll) sample grabber.
            VideoGrab = Video, AudioGrab = Audio, AudioVideo = Both, Qedit = Video
        }

		/// <summary>
		/// Tags each buffer passed to BufferCB and OnNewFrame. BufferCB treats PCM as audio and any
		/// other value as video.
		/// </summary>
		public enum BufferType
		{
			RGB24 = 0,
			PCM = 1,
			// LanleNo's names
			VideoSample = RGB24, VideoFrameRGB24 = RGB24, AudioSample = PCM
		}

		#endregion
 
		private const int WM_APP = 0x8000;
		/// <summary>
		/// Message id that the graph posts its events with when the constructor is given a window
		/// handle; that window's message loop has to look for this id.
		/// </summary>
		private const int WM_GRAPHNOTIFY = WM_APP + 1;
		private const int EC_COMPLETE = 0x01;
		private const int WS_CHILD = 0x40000000;
		private const int WS_CLIPCHILDREN = 0x02000000;

		#region Interfaces

		/// <summary>
		/// The single graph object. The media filter, position, control and event interfaces below
		/// are casts of this same object made in the constructor.
		/// </summary>
		private IFilterGraph2 m_objFilterGraph = null;
		private IMediaPosition m_objMediaPosition = null;
		private IMediaControl m_objMediaControl = null;
		private IMediaFilter m_objMediaFilter = null;
		private ISampleGrabber m_objSampleGrabber = null;
		private IGraphBuilder m_objGraphBuilder = null;
		private MediaPlayerCallback m_objCallback = null;
		private AudioMediaPlayerCallback m_objAudioCallback = null;
		private ISampleGrabber m_objAudioSampleGrabber = null;
		/// <summary>
		/// Read by the completion-wait thread and exposed through MediaEvent; Close releases it and
		/// sets it to null.
		/// </summary>
		public IMediaEventEx m_objMediaEventEx = null;

		/// <summary>
		/// Null renderers that replace the default renderers, so frames and audio are decoded but
		/// never shown or played. Close releases both.
		/// </summary>
		IBaseFilter nullVideoRenderer = null;
		IBaseFilter nullAudioRenderer = null;

		/// <summary>
		/// Attached to the same graph in the constructor and used only to render the audio stream
		/// when RenderFile returns one of the two handled codes.
		/// </summary>
		ICaptureGraphBuilder2 m_objCaptureGraphBuilder = null;

		/// <summary>
		/// Present only when the source has more than two audio channels.
		/// </summary>
		IBaseFilter m_audProc = null;

		#endregion

		#region Private members

		/*
		 * Serveral different format RGB24 video with the width that isn't of
		 * a multiple of 4 and width isn't equal to pitch can come out of
		 * DirectShow. This class does its best to strip out any additional
		 * padding that has been added outside of the image (by DirectShow).
		 * Inside the image is not modified and is up to the code that
		 * processes the image to deal with or remove the additional pading.
		 * Video players don't appear to have a problem handling the additional
		 * padding.
		 * 
		 * Following variables store cached values for the size of the image, and
		 * size of the original source as accessed through DirectShow.
		*/

		Guid vidRendGuid = new Guid("70E102B0-5556-11CE-97C0-00AA0055595A");
		Guid nullRendGuid = new Guid("C1F400A4-3F08-11D3-9F0B-006008039E37");

		/// <summary>
		/// Width after aspect scaling and rounding up to a multiple of 4. The original pair keeps
		/// the file's own size, and BufferCB compares the two pairs to decide whether to repack
		/// rows.
		/// </summary>
		private uint m_cachedFrameWidth = 0;
		private uint m_cachedFrameHeight = 0;
		private uint m_originalFrameWidth = 0;
		private uint m_originalFrameHeight = 0;
		/// <summary>
		/// Starts at 1. While it is 1, the constructor skips the aspect-scaling step.
		/// </summary>
		private double m_dPixelAspectRatio = 1;
		/// <summary>
		/// True when the constructor rounded either cached dimension up to a multiple of 4.
		/// </summary>
		private bool m_bPadding = false;

		private string m_sFilePath = null;

		/*
		 * Other cached properties and flags.
		*/
		private double m_cachedDuration = 0;

		/// <summary>
		/// When false, BufferCB raises OnNewFrame with a null buffer instead of copying data, and
		/// then waits up to 10 seconds on the video event.
		/// </summary>
		private bool m_bPassFrames = true;

        private GrabberType m_type = GrabberType.Video;

		#endregion
 
		#region Constructor
 
        /// <summary>
        /// Starts unsignalled. BufferCB waits on it after each video buffer, and because it
        /// auto-resets, each Set releases one wait. A Set made before BufferCB waits stays pending
        /// and lets the next frame through immediately.
        /// </summary>
        private AutoResetEvent grabLock = new AutoResetEvent(false);
        /// <summary>
        /// Same handshake as grabLock, but for PCM buffers.
        /// </summary>
        private AutoResetEvent aGrabLock = new AutoResetEvent(false);
        /// <summary>
        /// Audio format, taken at the end of the constructor from the media type negotiated at the
        /// audio renderer.
        /// </summary>
        WaveFormatEx m_wfx = null;
        IntPtr m_pMessageHandle = IntPtr.Zero;
        /// <summary>
        /// Class id passed to AddFilterFromClsid to create the audio processor filter.
        /// </summary>
        Guid ffdshowAudioProcGuid = new Guid("{B86F6BEE-E7C0-4D03-8D52-5B4430CF6C88}");
        DsROTEntry m_rot = null;
		/// <summary>
		/// Same as the four-argument constructor, but with no notification window, so graph events
		/// are not posted anywhere.
		/// </summary>
		public SequentialFrameGrabber( string filename, GrabberType type, bool bPassFrames) :
            this(filename, type, bPassFrames, IntPtr.Zero) { }
        public SequentialFrameGrabber(string filename, GrabberType type, bool bPassFrames, IntPtr messageHandle)
        {
            m_pMessageHandle = messageHandle;
            m_bPassFrames = bPassFrames;
            m_sFilePath = filename;
            m_type = type;
            try
            {
                // Stop and release any first, the objects can release only in reverse order
                Close();

                // Clears the flag that StopGrab sets and that BufferCB and WaitForCompletion
                // check.
                m_bStop = false;

                // `as` gives null for any interface the graph object does not support.
                m_objFilterGraph = new FilterGraph() as IFilterGraph2;
                m_objGraphBuilder = m_objFilterGraph as IGraphBuilder;
                m_objMediaFilter = m_objFilterGraph as IMediaFilter;
                m_objMediaPosition = m_objFilterGraph as IMediaPosition;
                m_objMediaControl = m_objFilterGraph as IMediaControl;
                m_objSampleGrabber = m_objFilterGraph as ISampleGrabber;
                m_objMediaEventEx = m_objFilterGraph as IMediaEventEx;

                

                // The capture graph builder works on the graph created above instead of making its
                // own.
                m_objCaptureGraphBuilder = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
                m_objCaptureGraphBuilder.SetFiltergraph(m_objGraphBuilder);

                // Query info for the file requested
                MediaPlayer.VideoFileInfo videoInfo = MediaPlayer.GetFileProperties(filename);

                // check for audio that needs to be downmixed
                if (videoInfo.AudioProperties != null && videoInfo.AudioProperties.nChannels > 2)
                {
                    SetProcessorReg(true);
                    // Added before RenderFile, because intelligent connect tries filters already
                    // in the graph when it builds the audio path.
                    m_audProc = FilterGraphTools.AddFilterFromClsid(m_objGraphBuilder, ffdshowAudioProcGuid, "ffdshow Audio Processor");
                }
               
				// The grabbers go into the graph before RenderFile, so rendering routes decoder
				// output through them. Their fixed media types force RGB24 video and PCM audio on
				// the connecting pins.
				ConfigureSampleGrabbers();

                // Builds the whole chain from the file to default renderers. Zero means success;
                // any other value is either one of the two codes handled below or a failure.
                int hr = m_objGraphBuilder.RenderFile(filename, null);
                if (hr != 0)
                {
                    // For these two result codes, construction goes on by rendering the source's
                    // audio through the audio grabber into a null renderer. Any other nonzero code
                    // ends construction with an exception.
                    if (hr == 0x00040258 || hr == unchecked((int)0x80040256))
                    {
                        nullAudioRenderer = new NullRenderer() as IBaseFilter;
                        hr = m_objGraphBuilder.AddFilter(nullAudioRenderer, "Null Audio Renderer");
                        // Reuses the source filter that RenderFile left in the graph, which is
                        // named after the file, and adds one only if none is found.
                        IBaseFilter filter = FilterGraphTools.FindFilterByName(m_objGraphBuilder, filename);
                        if (filter == null)
                            hr = m_objGraphBuilder.AddSourceFilter(filename, filename, out filter);

                        // With no category or media type given, RenderStream connects a suitable
                        // output of the source through the audio grabber to the null audio
                        // renderer.
                        hr = m_objCaptureGraphBuilder.RenderStream(null, null, filter, (IBaseFilter)m_objAudioSampleGrabber, nullAudioRenderer);

                        if (hr != 0) throw new Exception("Could not decode audio stream");
                    }
                    else
                    {
                        throw new Exception("Could not decode video stream");
                    }
                }
                // Filled from the renderer connections below, then used to rebuild the format
                // info.
                AMMediaType vidType = new AMMediaType();
                AMMediaType audType = new AMMediaType();

                
                // Looks up the default video renderer by its filter name. If found, it is
                // replaced: the upstream pin is found before disconnecting, because that link is
                // lost once the renderer is removed. The pin is then connected to a null renderer
                // with a null media type, so the formats are negotiated again.
                IBaseFilter vidRend = FilterGraphTools.FindFilterByName(m_objGraphBuilder, "Video Renderer");
                if (vidRend!=null)
                {
                    IPin inputOfRenderer = DsFindPin.ByDirection(vidRend, PinDirection.Input, 0);
                    IPin outputToRenderer;
                    hr = inputOfRenderer.ConnectedTo(out outputToRenderer);
                    hr = outputToRenderer.Disconnect();
                    hr = m_objGraphBuilder.RemoveFilter(vidRend);

                    nullVideoRenderer = new NullRenderer() as IBaseFilter;
                    hr = m_objGraphBuilder.AddFilter(nullVideoRenderer, "Null Video Renderer");
                    inputOfRenderer = null;
                    inputOfRenderer = DsFindPin.ByDirection(nullVideoRenderer, PinDirection.Input, 0);
                    hr = outputToRenderer.Connect(inputOfRenderer, null);

                    // Reads the type after reconnection, so vidType describes what reaches the
                    // null renderer.
                    if (inputOfRenderer != null)
                        hr = inputOfRenderer.ConnectionMediaType(vidType);

                    
                }

                

                // Replaces the DirectSound renderer the same way, but reads audType from its input
                // before disconnecting. When there is no such renderer and the fallback path added
                // a null audio renderer, the format is read from that renderer's input instead.
                IBaseFilter audRend = FilterGraphTools.FindFilterByName(m_objGraphBuilder, "Default DirectSound Device");
                if (audRend!=null)
                {
                    IPin inputOfRenderer = DsFindPin.ByDirection(audRend, PinDirection.Input, 0);
                    if (inputOfRenderer!=null)
                        hr = inputOfRenderer.ConnectionMediaType(audType);
                    IPin outputToRenderer;
                    hr = inputOfRenderer.ConnectedTo(out outputToRenderer);
                    hr = outputToRenderer.Disconnect();


                    hr = m_objGraphBuilder.RemoveFilter(audRend);
                    nullAudioRenderer = new NullRenderer() as IBaseFilter;
                    hr = m_objGraphBuilder.AddFilter(nullAudioRenderer, "Null Audio Renderer");
                    inputOfRenderer = null;
                    inputOfRenderer = DsFindPin.ByDirection(nullAudioRenderer, PinDirection.Input, 0);
                    hr = outputToRenderer.Connect(inputOfRenderer, null);


                }
                else if (nullAudioRenderer != null)
                    hr = DsFindPin.ByDirection(nullAudioRenderer, PinDirection.Input, 0).ConnectionMediaType(audType);

				// Cached and original sizes start equal, taken from the file properties read
				// before the graph was built. Only the cached pair is changed below.
				m_cachedFrameWidth = m_originalFrameWidth = (uint)videoInfo.Dimensions.Width;
				m_cachedFrameHeight = m_originalFrameHeight = (uint)videoInfo.Dimensions.Height;
                // Rebuilt from the negotiated media types with zero dimensions; only
                // AudioProperties is read from it.
                videoInfo = new MediaPlayer.VideoFileInfo(0, 0, vidType, audType);
                m_wfx = videoInfo.AudioProperties;

                // Divides the width by the pixel aspect ratio and rounds to the nearest multiple
                // of 4, with a remainder of 2 rounding up. Example: 720 / 1.0667 rounds to 675,
                // remainder 3, so it becomes 676; a result of 673 would become 672.
                if (m_dPixelAspectRatio != 1)
                {
                    int scaledWidth = (int)Math.Round((double)m_cachedFrameWidth / m_dPixelAspectRatio);
                    int mod4 = scaledWidth % 4;
                    if (mod4 >= 2)
                        scaledWidth += 4 - mod4;
                    else
                        scaledWidth -= mod4;

                    m_cachedFrameWidth = (uint)Math.Abs(scaledWidth);
                }

                m_bPadding = false;
                // Rounds the width up to the next multiple of 4 and records that padding was
                // added. Example: 350 has remainder 2 and becomes 352.
                uint wmod4 = m_cachedFrameWidth % 4;
                if (wmod4 > 0 && wmod4 < 4)
                {
                    m_cachedFrameWidth += 4 - wmod4;
                    m_bPadding = true;
                }

                // Same for the height: 270 becomes 272.
                uint hmod4 = m_cachedFrameHeight % 4;
                if (hmod4 > 0 && hmod4 < 4)
                {
                    m_cachedFrameHeight += 4 - hmod4;
                    m_bPadding = true;
                }

                // Turn off the system clock, so we can run as fast as we can
                m_objMediaFilter.SetSyncSource( null );
                // Graph events are posted to a window only when a handle was given; otherwise they
                // are read only through WaitForCompletion.
                if (messageHandle != IntPtr.Zero)
                {
                    hr = m_objMediaEventEx.SetNotifyWindow(messageHandle, WM_GRAPHNOTIFY, IntPtr.Zero);
                }

            }
            catch
            {
                // Tears down whatever was built so far before rethrowing, so a failed constructor
                // leaves no graph running.
                Close();
                throw;
            }
        }

        #endregion

        #region Public Class Functions
        public IMediaEventEx MediaEvent
        {
            get { return m_objMediaEventEx; }
        }

        /// <summary>
        /// Creates one grabber for each stream type requested in m_type. Each grabber accepts a
        /// single media type, keeps no copy of samples, keeps running after the first sample, and
        /// uses callback mode 1, so the graph calls the callback object's BufferCB with a pointer
        /// and length.
        /// </summary>
        private void ConfigureSampleGrabbers()
        {

			if ((m_type & GrabberType.Video) > 0)
			{
                // Create the Sample Grabber
                AMMediaType mtV = new AMMediaType();
                m_objSampleGrabber = new SampleGrabber() as ISampleGrabber;
                {
                    mtV.majorType = new Guid(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71); //MediaType.Video;
                    mtV.subType = new Guid(0xE436EB7D, 0x524F, 0x11CE, 0x9F, 0x53, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70); //MediaSubType.RGB24;

                    m_objSampleGrabber.SetMediaType(mtV);
                    m_objSampleGrabber.SetBufferSamples(false);
                    m_objSampleGrabber.SetOneShot(false);

                    // The callback forwards to this instance's BufferCB, tagging each buffer as
                    // RGB24.
                    m_objCallback = new MediaPlayerCallback(BufferType.RGB24, this);
                    m_objSampleGrabber.SetCallback(m_objCallback, 1);
                    // Add the Sample Grabber to the FilterGraph
                    m_objGraphBuilder.AddFilter((IBaseFilter)m_objSampleGrabber, "SampleGrabber");
                }
            }
            if ((m_type & GrabberType.Audio) > 0)
            {
                m_objAudioSampleGrabber = new SampleGrabber() as ISampleGrabber;
                AMMediaType mtA = new AMMediaType();
                mtA.majorType = new Guid(0x73647561, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71); //MediaType.Audio;
                mtA.subType = new Guid(0x00000001, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71); //MediaSubType.PCM;
                m_objAudioSampleGrabber.SetMediaType(mtA);
                m_objAudioSampleGrabber.SetBufferSamples(false);
                m_objAudioSampleGrabber.SetOneShot(false);

                // Same setup for audio, with buffers tagged as PCM.
                m_objAudioCallback = new AudioMediaPlayerCallback(BufferType.PCM, this);
                m_objAudioSampleGrabber.SetCallback(m_objAudioCallback, 1);
                // Add the Sample Grabber to the FilterGraph
                m_objGraphBuilder.AddFilter((IBaseFilter)m_objAudioSampleGrabber, "AudioSampleGrabber");
            }

		}
		/// <summary>
		/// Public teardown. It can be called more than once, because Close sets each reference to
		/// null after releasing it.
		/// </summary>
		public void Release()
		{
			Close();
		}
		/// <summary>
		/// Under a lock on this instance, which the Position setter also takes, Close stops the
		/// graph first, then releases the renderers, the processor, the builders and the graph. It
		/// also aborts the completion-wait thread if it is still running. Every exception is
		/// swallowed, so a failure partway through leaves the remaining fields unchanged.
		/// </summary>
		private void Close()
		{
			try
			{

                lock (this)
                {
                    if (m_rot != null)
                    {
                        m_rot.Dispose();
                        m_rot = null;
                    }
                   
                    // Stops the graph before any filter is released.
                    if (m_objMediaControl != null)
                        m_objMediaControl.Stop();

                    if (nullVideoRenderer != null)
                    {
                        Marshal.ReleaseComObject(nullVideoRenderer);
                        nullVideoRenderer = null;
                    }
                    if (nullAudioRenderer != null)
                    {
                        Marshal.ReleaseComObject(nullAudioRenderer);
                        nullAudioRenderer = null;
                    }
                    if (m_audProc != null)
                    {
                        Marshal.ReleaseComObject(m_audProc);
                        m_audProc = null;
                    }

                    if (m_objCaptureGraphBuilder != null)
                    {
                        Marshal.ReleaseComObject(m_objCaptureGraphBuilder);
                        m_objCaptureGraphBuilder = null;
                    }
                    if (m_objMediaEventEx != null)
                    {
                        Marshal.ReleaseComObject(m_objMediaEventEx);
                        m_objMediaEventEx = null;
                    }
                    try
                    {
                        // Only a thread in the Running state is aborted; any error from the abort
                        // is ignored.
                        if (m_runThread != null && m_runThread.ThreadState == ThreadState.Running)
                        {
                            m_runThread.Abort();
                        }

                    }
                    catch { }
                    // These are casts of the graph object released just below, so they are only
                    // set to null here.
                    if (m_objMediaControl != null)
                        m_objMediaControl = null;
                    if (m_objMediaPosition != null)
                        m_objMediaPosition = null;
                    if (m_objMediaFilter != null)
                        m_objMediaFilter = null;
                    if (m_objFilterGraph != null)
                    {
                        Marshal.ReleaseComObject(m_objFilterGraph);
                        m_objFilterGraph = null;
                    }
                    if (m_objSampleGrabber != null)
                        m_objSampleGrabber = null;
                    if (m_objCallback != null)
                        m_objCallback = null;
                    if (m_objAudioSampleGrabber != null)
                        m_objAudioSampleGrabber = null;
                    if (m_objAudioCallback != null)
                        m_objAudioCallback = null;
                    if (m_objGraphBuilder != null)
                    {
                        Marshal.ReleaseComObject(m_objGraphBuilder);
                        m_objGraphBuilder = null;
                    }
                    // Resets the duration, so the next Duration read queries the graph again.
                    ClearCachedProperties();
                }
			}
			catch( Exception ) 
            {

            }
		}

		private void ClearCachedProperties()
		{
			m_cachedDuration = 0;
		}
 
		/// <summary>
		/// Queries the duration once it is needed and caches any positive value. After Close, the
		/// null position interface throws inside the try, and 0 is returned.
		/// </summary>
		public double Duration
		{
			get
			{
				try
				{
					if( m_cachedDuration <=0 )
					{
						m_objMediaPosition.get_Duration( out m_cachedDuration );
					}
					return m_cachedDuration;
				}
				catch( Exception )
				{
					return 0;
				}
			}
		}

		/// <summary>
		/// Returns 0 when there is no position interface or the query throws.
		/// </summary>
		public double Position
		{
			get
			{
				try
				{
					if( m_objMediaPosition != null )
					{
						double dblCurrent;
						m_objMediaPosition.get_CurrentPosition( out dblCurrent );
						return dblCurrent;
					}
				}
				catch( Exception )
				{
				}
				return 0;
			}
			// Clamps seeks past the end: setting 120 on a 90-second file seeks to 90. Errors are
			// ignored.
			set
			{
				lock( this )
				{
					try
					{
						if( m_objMediaPosition != null )
						{
							if( value >= Duration )
							{
								m_objMediaPosition.put_CurrentPosition( Duration );
							}
							else
							{
								m_objMediaPosition.put_CurrentPosition( value );
							}
						}
					}
					catch( Exception )
					{
					}
				}
			}
		}
        /// <summary>
        /// Set only by StopGrab and cleared in the constructor; BufferCB and WaitForCompletion poll
        /// it.
        /// </summary>
        bool m_bStop = false;
        /// <summary>
        /// True only while the completion-wait thread exists and its state is exactly Running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (m_runThread == null || m_runThread.ThreadState != ThreadState.Running)
                    return false;
                else
                    return true;
            }
        }
        Thread m_runThread = null;
        /// <summary>
        /// Runs on the thread started by StartGrab. It waits in one-second slices until the graph
        /// reports completion or StopGrab sets the stop flag, so a stop is noticed within about a
        /// second. An exception ends the wait silently.
        /// </summary>
        private void WaitForCompletion()
        {
            try
            {
                // Starts at a value other than Complete so the loop runs at least once.
                EventCode evCode = EventCode.UserAbort;
                {
                    while (evCode != EventCode.Complete && !m_bStop)
                    {
                        m_objMediaEventEx.WaitForCompletion(1000, out evCode);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts seconds to graph time by multiplying by MediaPlayer.TICKS and truncating to
        /// long, then sets both ends as absolute positions. The result code is not checked.
        /// </summary>
        public void SetBoundsByTime(double start, double end)
        {
            DsLong startPosition = new DsLong((long)(start * MediaPlayer.TICKS));
            DsLong endPosition = new DsLong((long)(end * MediaPlayer.TICKS));

            int hr = (m_objFilterGraph as IMediaSeeking).SetPositions(startPosition,
                AMSeekingSeekingFlags.AbsolutePositioning,
                endPosition, AMSeekingSeekingFlags.AbsolutePositioning);
        }

        /// <summary>
        /// The reciprocal of SecondsPerFrame, so 0.04 gives 25. Because SecondsPerFrame falls back
        /// to 0.04, a source without a video interface also reports 25.
        /// </summary>
        public double FrameRate
        {
            get
            {
                try
                {
                    return 1.0 / SecondsPerFrame;
                }
                catch
                {
                    return 25d;
                }
            }
        }

		/// <summary>
		/// Asks the graph for the average time per frame. If the graph lacks the video interface,
		/// the cast gives null, the call throws, and 0.04 is returned.
		/// </summary>
		public double SecondsPerFrame
		{
			get
            {
                try
                {
                    double avgFrame;
                    (m_objFilterGraph as IBasicVideo).get_AvgTimePerFrame(out avgFrame);
                    return avgFrame;
                }
                catch
                {
                    return .04d;
                }
            }
		}

		/// <summary>
		/// Returns the cached width, which after construction is the scaled and padded width, not
		/// the file's own width. The graph is queried only when the cache is 0, and 352 is returned
		/// on failure.
		/// </summary>
		public int SourceWidth
		{
			get
			{
			  try
			  {
				 if (m_cachedFrameWidth == 0)
				 {
					int x;
					(m_objFilterGraph as IBasicVideo).get_VideoWidth( out x );
					m_cachedFrameWidth = (uint)x;
				 }
				 return (int)m_cachedFrameWidth;
			  }
			  catch( Exception )
			  {
				 return 352;
			  }
			}
		}

		/// <summary>
		/// Same as SourceWidth for the height, with 288 returned on failure.
		/// </summary>
		public int SourceHeight
		{
			get
			{
			   try
			   {
					if (m_cachedFrameHeight == 0)
					{
						int x;
						(m_objFilterGraph as IBasicVideo).get_VideoHeight( out x );
						m_cachedFrameHeight = (uint)x;
					}
					return (int)m_cachedFrameHeight;
			   }
			   catch( Exception )
			   {
					return 288;
			   }
			}
		}

		public double PixelAspectRatio
		{
			get { return m_dPixelAspectRatio; }
		}

        /// <summary>
        /// Seeks, then runs the graph, and starts a new completion-wait thread only if none is
        /// running. OnNewFrame should be attached first, because buffers start arriving as soon as
        /// Run is called.
        /// </summary>
        public void StartGrab(double pos)
        {
            Position = pos;
            int hr = m_objMediaControl.Run();
            if (m_runThread == null || m_runThread.ThreadState != ThreadState.Running)
            {
                m_runThread = new Thread(new ThreadStart(WaitForCompletion));
                m_runThread.Start();
            }
        }

        public WaveFormatEx AudioProperties
        {
            get { return m_wfx; }
        }

        /// <summary>
        /// Releases the BufferCB call that is blocked after delivering a video frame.
        /// </summary>
        public void RequestNextVideoFrame()
        {
            grabLock.Set();
        }

        public void RequestNextAudioFrame()
        {
            aGrabLock.Set();
        }

        /// <summary>
        /// Sets the stop flag before signalling both events, so the woken BufferCB calls and every
        /// later call see the stop and return -1.
        /// </summary>
        public void StopGrab()
        {
            m_bStop = true;
            grabLock.Set();
            aGrabLock.Set();
        }

        /// <summary>
        /// Called on the graph's streaming thread by the callback classes. It copies the buffer,
        /// raises OnNewFrame, and then blocks that thread until the matching event is signalled, so
        /// decoding advances one buffer per request. A nonzero return makes the callback object
        /// stop forwarding. Exceptions are swallowed, and the result so far is returned.
        /// </summary>
        public int BufferCB(BufferType type, double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            int result = 0;
			try
			{
                if (m_bStop)
                {
                    return -1;
                }
                if (BufferLen > 0)
                {
                    // In this mode even audio buffers wait on the video event, with a 10-second
                    // timeout.
                    if (!m_bPassFrames)
                    {
                        // Get the buffer
                        if (OnNewFrame != null)
                            result = OnNewFrame(type, SampleTime, null);
                        grabLock.WaitOne(10000, false);
                    }
                    else
                    {
                        if (type == BufferType.PCM)
                        {
                            if ((m_type & GrabberType.Audio) > 0)
                            {
                                // Copies the whole PCM buffer, then waits on the audio event with
                                // no timeout.
                                byte[] buf = new byte[BufferLen];
                                Marshal.Copy(pBuffer, buf, 0, BufferLen);
                                if (OnNewFrame != null)
                                    result = OnNewFrame(type, SampleTime, buf);
                                aGrabLock.WaitOne();
                            }
                        }
                        else
                        {
                            if ((m_type & GrabberType.Video) > 0)
                            {
                                if (pBuffer != IntPtr.Zero)
                                {
                                    // Copy the frame from unmanaged memory to managed memory
                                    byte[] frame = null;
                                    // Repacks rows only when padding was added and the sizes
                                    // differ, writing each source row at the padded stride.
                                    if (m_bPadding && (m_originalFrameWidth != m_cachedFrameWidth || m_originalFrameHeight != m_cachedFrameHeight))
                                    {
                                        int newbuflen = (int)(m_cachedFrameWidth * m_cachedFrameHeight) * 3;
                                        frame = new byte[newbuflen];
                                        int origbuflen = (int)(m_originalFrameWidth * m_originalFrameHeight) * 3;

                                        // Occassionally, the stream of bytes returned by DirectShow has a small amount
                                        // of buffer removed, so avoid doing the copying line by line in that case.
                                        if (BufferLen > origbuflen)
                                        {
                                            int pos = 0;
                                            long addr = pBuffer.ToInt64();
                                            int len = (int)m_originalFrameWidth * 3;
                                            // Spreads any bytes beyond the packed image size
                                            // evenly over the rows as per-row padding, truncated.
                                            // Example: 350x270 has 283500 packed bytes; a
                                            // 284040-byte buffer gives padlen 540/270 = 2. Each
                                            // row copies 1050 bytes with a source step of 1052
                                            // into an output stride of 1056, and the extra output
                                            // bytes stay zero.
                                            int padlen = (int)((double)(BufferLen - origbuflen) / (double)m_originalFrameHeight);
                                            for (int i = 0; i < m_originalFrameHeight; i++)
                                            {
                                                int offset = i * (int)m_cachedFrameWidth * 3;
                                                Marshal.Copy(new IntPtr(addr + pos), frame, offset, len);

                                                pos += len + padlen;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no size change, the buffer is copied as is,
                                        // including any padding it already carries.
                                        frame = new byte[BufferLen];
                                        Marshal.Copy(pBuffer, frame, 0, BufferLen);
                                    }

                                    if (OnNewFrame != null)
                                        result = OnNewFrame(type, SampleTime, frame);
                                }
                                // Waits with no timeout, even when the buffer pointer was zero and
                                // no frame was raised.
                                grabLock.WaitOne();
                            }
                        }
                    }
                }
			}
			catch
			{
			}
            return result;
        }

        /// <summary>
        /// The handler's return value is passed back through BufferCB; a nonzero value makes the
        /// callback object stop forwarding buffers.
        /// </summary>
        public event NewRGB24FrameCallback OnNewFrame;
        #endregion

    #region Classes

    /// <summary>
    /// Forwards each buffer to the parent with a fixed type. The first nonzero result from the
    /// parent sets a stop flag and returns -1; after that, buffers are ignored and 0 is returned.
    /// </summary>
    internal class MediaPlayerCallback : ISampleGrabberCB
    {
        bool m_bStopRequested = false;
        SequentialFrameGrabber.BufferType m_type = SequentialFrameGrabber.BufferType.RGB24;
        SequentialFrameGrabber m_parent = null;
        public MediaPlayerCallback(SequentialFrameGrabber.BufferType type, SequentialFrameGrabber parent) : base()
        {
            m_type = type;
            m_parent = parent;
        }

        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            if (m_parent != null && !m_bStopRequested)
            {
                int ret = m_parent.BufferCB(
                    m_type,
                    SampleTime,
                    pBuffer,
                    BufferLen);
                if (ret != 0)
                {
                    m_bStopRequested = true;
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// The grabbers are registered with callback mode 1, so samples arrive through BufferCB.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }
    }

    /// <summary>
    /// Same forwarding and stop handling as MediaPlayerCallback, but tagged PCM. It also has a
    /// SampleCB that forwards a sample's data.
    /// </summary>
    internal class AudioMediaPlayerCallback : ISampleGrabberCB
    {
        bool m_bStopRequested = false;
        SequentialFrameGrabber.BufferType m_type = SequentialFrameGrabber.BufferType.PCM;
        SequentialFrameGrabber m_parent = null;
        public AudioMediaPlayerCallback(SequentialFrameGrabber.BufferType type, SequentialFrameGrabber parent) : base()
        {
            m_type = type;
            m_parent = parent;
        }

        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            if (m_parent != null && !m_bStopRequested)
            {
                int ret = m_parent.BufferCB(
                    m_type,
                    SampleTime,
                    pBuffer,
                    BufferLen);
                if (ret != 0)
                {
                    m_bStopRequested = true;
                    return -1;
                }
            }
            return 0;
        }
        /// <summary>
        /// Passes the sample's data pointer and actual data length to the parent and returns its
        /// result. The sample is released only after the parent returns, so the pointer stays valid
        /// while the data is copied.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            int ret = 0;
            if (m_parent != null)
            {
                IntPtr intptr;
                pSample.GetPointer(out intptr);
                long start, end;
                pSample.GetMediaTime(out start, out end);
                pSample.GetTime(out start, out end);
                int preroll = pSample.IsPreroll();
                int disc = pSample.IsDiscontinuity();
                ret = m_parent.BufferCB(
                    m_type,
                    SampleTime,
                    intptr,
                    pSample.GetActualDataLength());
                Marshal.ReleaseComObject(pSample);
            }
            return ret;
        }
    }
    #endregion
	}
}
