using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using DirectShowLib;
using DirectShowLib.Utils;

namespace MediaCore
{
	public class StreamPlayer
	{
		#region Members

		private const int WM_APP            = 0x8000;
		private const int WM_GRAPHNOTIFY    = WM_APP + 1;
		private const int EC_COMPLETE       = 0x01;
		private const int WS_CHILD          = 0x40000000;
		private const int WS_CLIPCHILDREN   = 0x02000000;
		/// <summary>
		/// Class id of the filter added in place of the renderer named "Video Renderer".
		/// </summary>
		private System.Guid vidRendGuid = new System.Guid("70E102B0-5556-11CE-97C0-00AA0055595A");

		// Member Variables
		private IFilterGraph2 m_objFilterGraph = null;
		private IBasicVideo m_objBasicVideo = null;
		private IBasicAudio m_objBasicAudio = null;
		private IVideoWindow m_objVideoWindow = null;
		private IMediaEvent m_objMediaEvent = null;
		private IMediaEventEx m_objMediaEventEx = null;
		private IMediaPosition m_objMediaPosition = null;
		private IMediaControl m_objMediaControl = null;
		private IMediaFilter m_objMediaFilter = null;
		private IGraphBuilder m_objGraphBuilder = null;
		private IMediaSeeking m_objMediaSeeking = null;
		private IVideoFrameStep m_objFrameStep = null;
		private ISampleGrabber m_objSampleGrabber = null;
		private ISampleGrabberCB m_objCallback = null;

		// Video Properties
		private uint m_cachedFrameWidth = 0;
		private uint m_cachedFrameHeight = 0;
		private const long TICKS = 10000000L; //number of 100-nanosecond units in 1 second

		public enum MediaStatus
		{
			None,
			Stopped,
			Paused,
			Running
		}

		// To track objects in ROT
		private DsROTEntry m_rot = null;

		private bool m_bClosing = false;
		
		private byte[] lastFrameBuffer = null;
		private bool m_bNewVideoDataReady = false;
		
		#endregion

        #region Opencode and Destructors

        public StreamPlayer(Control window, GenericSampleSourceFilter filter)
		{
			try
			{
				// On a new instance every field is still null, so this only sets m_bClosing.
				Close();

				// Close left m_bClosing true. Clearing it here is what lets BufferCB store frames.
				m_bClosing = false;

				int hr = 0; // Result code

				// Create high-level Directshow objects through the FilterGraph
				m_objFilterGraph = (IFilterGraph2)new FilterGraph();
				m_objGraphBuilder = (IGraphBuilder)m_objFilterGraph;
				m_objMediaFilter = m_objFilterGraph as IMediaFilter;
				m_objMediaEvent = m_objFilterGraph as IMediaEvent;
				m_objMediaEventEx = m_objFilterGraph as IMediaEventEx;
				m_objBasicAudio = m_objFilterGraph as IBasicAudio;
				m_objBasicVideo = m_objFilterGraph as IBasicVideo;
				m_objMediaPosition = m_objFilterGraph as IMediaPosition;
				m_objMediaControl = m_objFilterGraph as IMediaControl;
				m_objMediaSeeking = m_objFilterGraph as IMediaSeeking;
				m_objFrameStep = m_objFilterGraph as IVideoFrameStep;

			
				//to enable frame buffering direct show needs a sample grabber.
				//its like a filter that passes the data through without actually modfying it.
				ConfigureSampleGrabbers();

				//add our custom filter
				m_objFilterGraph.AddFilter((IBaseFilter)filter, "Generic Sample Source Filter");

                //get the output pin for our custom filter (input for the rest of the pipeline)
                IPin output = DsFindPin.ByDirection((IBaseFilter)filter, PinDirection.Output, 0);

                //let directshow complete the pipeline with its default renderer
      			hr = m_objFilterGraph.Render(output);
				if(hr != 0)
					throw new Exception("Could not open media stream");

				//swap out video renderer - DirectShow default renders are too slow for smooth playback
				IBaseFilter existingRenderer;
				// Only a filter with this exact name is replaced. If Render picked some other
				// renderer, it is kept and hr is nonzero here.
				hr = m_objFilterGraph.FindFilterByName("Video Renderer", out existingRenderer);
				if(hr == 0)
				{
					//get the render for output port
					IPin ConnectedPin;
					IPin existingRendererIn = DsFindPin.ByDirection(existingRenderer, PinDirection.Input, 0);
					// The upstream pin must be read while still connected, because removing the
					// renderer breaks that connection.
					hr = existingRendererIn.ConnectedTo(out ConnectedPin);
					
					//remove the existing
					hr = m_objFilterGraph.RemoveFilter(existingRenderer);

					//add the new one
					IBaseFilter renderer = FilterGraphTools.AddFilterFromClsid(m_objGraphBuilder, vidRendGuid, "AltVideoRenderer");

					//re-pipe it
					IPin rendererIn = DsFindPin.ByDirection(renderer, PinDirection.Input, 0);
					hr = ConnectedPin.Connect(rendererIn, null);
					if(hr != 0)
					{
						// Caught below, where Close releases the half-built graph before
						// rethrowing.
						throw new Exception("Could not select the alternative video renderer");
					}
				}


				// Video Window preferences
				m_objVideoWindow = m_objFilterGraph as IVideoWindow;

				//prevent it from popping up by itself.
				m_objVideoWindow.put_AutoShow(OABool.False);
				// A child window draws inside the owner control rather than as a separate
				// top-level window.
				m_objVideoWindow.put_WindowStyle(WindowStyle.Child | WindowStyle.ClipChildren);

				//mute by default.
				this.AudioVolume = 0.0f;

				// Save a handle to the movie
				SetWindow(window);

				// The graph starts paused. The caller must call Play for frames to flow.
				Pause();

			}
			catch
			{
				// Perform our own cleanup, then pass the exception on
				Close();
				throw;
			}

		}

		
		private void ConfigureSampleGrabbers()
		{
			AMMediaType mt = new AMMediaType();
			
			m_objSampleGrabber = new SampleGrabber() as ISampleGrabber;
			mt.majorType = new System.Guid(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
			mt.subType = new System.Guid(0xe436eb7d, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);

			int r = m_objSampleGrabber.SetMediaType(mt);
			r = m_objSampleGrabber.SetBufferSamples(true);
			r = m_objSampleGrabber.SetOneShot(false);
			m_objCallback = new StreamPlayer.StreamPlayerCallback(BufferType.RGB24, this);
			// Mode 1 selects BufferCB, so SampleCB is never called by the grabber.
			r = m_objSampleGrabber.SetCallback(m_objCallback, 1);
			// The grabber is in the graph before Render, so Render can place it in the path from
			// the source filter.
			r = m_objGraphBuilder.AddFilter((IBaseFilter)m_objSampleGrabber, "SampleGrabber");
		}
		
		
		
		internal class StreamPlayerCallback : ISampleGrabberCB
		{
			private BufferType m_type = BufferType.RGB24;

			private StreamPlayer m_parent = null;

			public StreamPlayerCallback(BufferType type, StreamPlayer parent)
			{
				m_type = type;
				m_parent = parent;
			}

			public int BufferCB( double SampleTime, IntPtr pBuffer, int BufferLen)
			{
				if (m_parent != null) 
					m_parent.BufferCB(m_type, SampleTime, pBuffer, BufferLen);
				// Always returns 0, whatever the parent does with the frame.
				return 0;
			}

			// This method is unused in this package
			public int SampleCB( double SampleTime, IMediaSample pSample)
			{
				return 0;
			}
		}


		public void Release()
		{
			Close();
		}
		
		// Shut down the graph
		private void Close()
		{
			try 
			{
				m_bClosing = true;

				// Stopped before the notify window and owner are cleared, so the graph is no
				// longer running while the video window is detached.
				if (m_objMediaControl != null)
					m_objMediaControl.Stop();

				lock(this)
				{
					if (m_rot != null)
					{
						m_rot.Dispose();
						m_rot = null;
					}

					if (m_objMediaEventEx != null)
						m_objMediaEventEx.SetNotifyWindow(IntPtr.Zero, 0, IntPtr.Zero);

					if (m_objVideoWindow != null)
					{
						m_objVideoWindow.put_Visible(OABool.False);
						m_objVideoWindow.put_Owner(IntPtr.Zero);
					}

					// Release and zero DirectShow interfaces
					if (m_objBasicVideo != null)
						m_objBasicVideo = null;
					if (m_objMediaControl != null)
						m_objMediaControl = null;
					if (m_objMediaPosition != null)
						m_objMediaPosition = null;
					if (m_objMediaEventEx != null)
						m_objMediaEventEx = null;
					if (m_objMediaEvent != null)
						m_objMediaEvent = null;
					if (m_objMediaFilter != null)
						m_objMediaFilter = null;
					if( m_objVideoWindow != null)
						m_objVideoWindow = null;
					if (m_objBasicAudio != null)
						m_objBasicAudio = null;

					//this releases/deallocs all the other objects
					if (m_objFilterGraph != null)
					{
						// The other interface fields are casts of this same COM object, so above
						// they are only set to null.
						Marshal.ReleaseComObject( m_objFilterGraph ); m_objFilterGraph = null;
					}

					if (m_objGraphBuilder != null)
					{
						Marshal.ReleaseComObject( m_objGraphBuilder ); m_objGraphBuilder = null; 
					}			
					
					if (m_objMediaSeeking != null)
						m_objMediaSeeking = null;

					ClearCachedProperties();
				}
			}
			catch
			{}
		}

		private void ClearCachedProperties()
		{
			m_cachedFrameHeight = 0;
			m_cachedFrameWidth = 0;
		}

		
		#endregion
			
		#region Properties
		
		public float AudioVolume
		{
			get
			{
				int vol = 0;
				if (m_objFilterGraph as IBasicAudio != null) (m_objFilterGraph as IBasicAudio).get_Volume (out vol);
				// IBasicAudio volume runs from -10000 (silent) to 0 (full). The mapping is linear
				// on that scale, e.g. vol -2500 gives 1 - 0.25 = 0.75.
				return 1.0f - (float)vol/(float)-10000;
			}
			set
			{
				// Inverse of the getter: 0.0 gives -10000, 0.5 gives -5000, 1.0 gives 0.
				if (m_objFilterGraph as IBasicAudio != null) (m_objFilterGraph as IBasicAudio).put_Volume ((int)(-10000.0f * (1.0f - value)));
			}
		}
		
		public enum BufferType
		{
			RGB24,
			PCM
		}


		#endregion

		#region Methods
		public void Play()
		{
			//only allow play if the media is in some sort of running state.
			if (m_objMediaControl != null)
			{			
				this.m_objMediaControl.Run();
			}
		}

		public void Pause()
		{
			if (m_objMediaControl != null)
			{
				m_objMediaControl.Pause();
			}
		}

		/// <summary>
		/// Width of the actual video data (not including any black bars added by the video renderer)
		/// </summary>
		public uint SourceWidth
		{
			get 
			{
				int w;
				try
				{
					// 0 means not yet read, so a zero from the renderer is asked for again next
					// time. Close resets the cache through ClearCachedProperties.
					if (m_cachedFrameWidth == 0)
					{
						if ( m_objBasicVideo !=null)
						{
							m_objBasicVideo.get_VideoWidth( out w);
							 m_cachedFrameWidth = (uint)w;
						}
					}
					return m_cachedFrameWidth;
				}
				catch {}
				return 0;

			}
		}

		/// <summary>
		/// Pull based method. Any time new frame data is ready this will be set to true. Accessing the frame data using CurrentVideoFrameData
		/// will set this back to false until the next frame is ready. Use this to ensure that you are processing all of the frames from the video.
		/// </summary>
		public bool	CurrentVideoFrameDataUpdated
		{
			get
			{
				return this.m_bNewVideoDataReady;
			}
		}

		
		/// <summary>
		/// pull based method. returns a byte[] with the current frame WxH as defined using the Sourcewidth/SourceHeigh properties. Uses the 
		/// RGB24 format. Right now is redundant with the callback method, but this could be used to time/syncronize events.
		/// Also, the underlying code still requires a display window to be set otherwise the frames are not available.
		/// </summary>
		public byte[] CurrentVideoFrameData
		{
			get
			{
				// Null until the first frame arrives. Reading twice returns the same array with
				// the flag already false.
				m_bNewVideoDataReady = false;
				return this.lastFrameBuffer;
			}
		}

		/// <summary>
		/// Height of the actual video data (not including border)
		/// </summary>
		public uint SourceHeight
		{
			get
			{
				int h;
				try
				{
					// Same caching rule as SourceWidth. Returns 0 when there is no IBasicVideo or
					// the call throws.
					if (m_cachedFrameHeight == 0)
					{
						if (m_objBasicVideo != null)
						{
							m_objBasicVideo.get_VideoHeight(out h);
							m_cachedFrameHeight = (uint)h;
						}
					}
					return m_cachedFrameHeight;
				}
				catch {}
				return 0;

			}
		}

		public void Resize( Size size)
		{
			if (m_objVideoWindow != null)
			{
				// The position is relative to the owner window, so the video fills it from its
				// top-left corner.
				m_objVideoWindow.SetWindowPosition( 0, 0, size.Width, size.Height);
			}
		}

		public void SetWindow( Control window)
		{
			try 
			{
				if (window != null)
				{
					m_objVideoWindow.put_Owner( window.Handle);
					m_objVideoWindow.put_MessageDrain( window.Handle);
					m_objVideoWindow.put_Visible( OABool.True);
				}
				else
				{
					m_objVideoWindow.put_Visible( OABool.False);
					m_objVideoWindow.put_Owner( IntPtr.Zero);
				}
			}
			catch
			{
				// Work around to try and fix the "No target found error"
				//that occurs when you view a clip, go back and reopen it.
				m_objVideoWindow = null;
			}
		}


		
		#endregion

		public void BufferCB(BufferType type, double SampleTime, nint pBuffer, int BufferLen)
		{
			if (type == BufferType.RGB24)
			{
				// Frames that arrive once Close has begun are dropped.
				if (!m_bClosing)
				{
					lock(this)
					{
						// A new array per frame, so an array already returned by
						// CurrentVideoFrameData is never overwritten.
						this.lastFrameBuffer = new byte[BufferLen];
						Marshal.Copy(pBuffer, this.lastFrameBuffer, 0, BufferLen); //get the pointer back to c# data. we need our own memory block because otherwise it goes out of scope from directshow.
                        this.m_bNewVideoDataReady = true;

					}
				}
			}
		}


		
		public class RealTimeCompressedFrameProvider : IDisposable, IGenericSampleCB
		{
			private const long TICKS = 10000000L; //number of 100-nanosecond units in 1 second
			private string m_id = null;
			private System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
			private System.Threading.AutoResetEvent samplemre = new System.Threading.AutoResetEvent(false);
			private byte[] m_data = null;
			private bool m_bStop = false;

			public RealTimeCompressedFrameProvider(string id)
			{
				this.m_id = id;
			}

			public bool SetNextData(byte[] data)
			{
				// Blocks until SampleCallback asks for a sample or RequestStop is set. Being an
				// AutoResetEvent, each request lets one call through. After 10 seconds it returns
				// false and stores nothing.
				if (!samplemre.WaitOne(10000, false))
				{
					System.Diagnostics.Trace.WriteLine("Waited 10 secs on input");
					return false;
				}

				m_data = data;
				mre.Set();
				return true;
			}

			public bool RequestStop
			{
				get
				{
					return m_bStop;
				}
				set
				{
					m_bStop = value;
					// Both events are set on any assignment, even false, so neither the graph
					// thread in SampleCallback nor a caller in SetNextData is left waiting.
					mre.Set();
					samplemre.Set();
				}
			}

			#region IDisposable Members
			public void Dispose()
			{}
			#endregion

			#region IGenericSampleCB Members

			public int SampleCallback(IMediaSample pSample)
			{
				int hr = 0;
				IntPtr ptrToBuffer;
				int lengthOfBuffer;

				try
				{
					hr = pSample.GetPointer(out ptrToBuffer);
					if (hr >= 0)
					{
						//since this is setup as a compressed format, this sample must be marked as a sync point
						hr = pSample.SetSyncPoint(true);

						if (hr >= 0)
						{
							lengthOfBuffer = pSample.GetSize();

							if (hr >= 0)
							{
								samplemre.Set();
								// Set samplemre first so that SetNextData may hand over data. The
								// wait is in 1-second slices so that RequestStop is noticed within
								// about a second even when no data comes.
								while (!mre.WaitOne(1000, false)) // wait for the data to be placed in the data member
								{
									if (m_bStop)
									{
										return 1; //returning a one force the decoder to stop.
									}
								}
								
								if (m_bStop)
								{
									return 1; //returning a one force the decoder to stop.
								}

								//directshow videorenderer expects time to be set based on the data you could be sending.
								hr = pSample.SetTime(new DsLong(0), new DsLong(0));
								pSample.SetMediaTime(new DsLong(0), new DsLong(0));

								// Null or empty data leaves the sample buffer and its length as
								// they were.
								if (m_data != null && m_data.Length > 0)
								{
									// Data larger than the sample buffer is not copied into the
									// sample at all.
									if (m_data.Length > lengthOfBuffer)
									{   
										System.Diagnostics.Trace.WriteLine("Buffer size too small"+m_id);
										mre.Reset();
										return 0;
									}
									Marshal.Copy(m_data, 0, ptrToBuffer, m_data.Length);
									pSample.SetActualDataLength(m_data.Length);
								}
								// Reset only after the copy, so the next SampleCallback waits for
								// fresh data.
								mre.Reset();
							}
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
				finally
				{
					// Runs on every path, including the early returns for a stop request.
					Marshal.ReleaseComObject(pSample);
				}
				
				if (m_bStop)
				{
					return 1;
				}

				return 0;
			}

			#endregion

		}


	}

}
