#define TRACE
namespace MediaCore
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;

	using System.Threading;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;
	using Microsoft.Win32;
	using System.Text;

	using DirectShowLib;
	using DirectShowLib.Utils;
	using System.Diagnostics;
	using System.Windows.Forms;

	public class MediaWriter
	{
		/// <summary>
		/// DirectShow reference time is counted in 100 ns units, so one second is 10,000,000. At 25
		/// fps one frame lasts 10,000,000 / 25 = 400,000 units.
		/// </summary>
		protected const long UNIT = 10000000;

		#region IWMProfileManager
		/// <summary>
		/// The IWMProfileManager interface manages a set of IWMProfile and IWMStreamConfig objects.
		/// Queries to the IWMProfileManager object provide ownership of the object pointers. These pointers 
		/// represent system objects.
		/// </summary>
		[
			ComImport,
			Guid("d16679f2-6ca0-472d-8d31-2f5d55aee155"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		public interface IWMProfileManager
		{
			/// <summary>
			/// The CreateEmptyProfile method creates a new profile. Use this new profile to configure a writing process. 
			/// </summary>
			/// <param name="dwVersion">
			/// Indicates the specific version of the Windows Media profile structure to create.
			/// </param>
			/// <param name="ppProfile">
			/// A pointer to an IWMProfile interface to receive the IWMProfile interface pointer.
			/// </param>
			void CreateEmptyProfile(
				[In]
				WMT_VERSION dwVersion,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMProfile ppProfile
			);

			/// <summary>
			/// The LoadProfileByID method loads a profile by using the profile's globally unique identifier.
			/// </summary>
			/// <param name="guidProfile">
			/// Defines the ID of the profile to load.
			/// </param>
			/// <param name="ppProfile">
			/// Receives the IWMProfile interface pointer of the new profile object.
			/// </param>
			void LoadProfileByID(
				[In]
				ref Guid guidProfile,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMProfile ppProfile
			);

			/// <summary>
			/// The LoadProfileByData method loads a profile by using the text of the profile object.
			/// </summary>
			/// <param name="pwszProfile">
			/// Pointer to a null-terminated Unicode string that contains the profile configuration. 
			/// </param>
			/// <param name="ppProfile">
			/// Pointer to a pointer to an IWMProfile interface to receive the IWMProfile interface pointer.
			/// </param>
			void LoadProfileByData(
				[In, MarshalAs(UnmanagedType.LPWStr)]
				string pwszProfile,                
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMProfile ppProfile
			);

			/// <summary>
			/// The SaveProfile method converts a profile object into its text equivalent.
			/// </summary>
			/// <param name="pIWMProfile">Pointer to the IWMProfile interface pointer that has the structure of an existing profile.</param>
			/// <param name="pwszProfile">
			/// Pointer to a null-terminated Unicode string that, on successful return, 
			/// provides the profile configuration. 
			/// This can be set to null.
			/// </param>
			/// <param name="pdwLength">
			/// On input, this parameter defines the size of the buffer pointed to by the pwszProfile parameter. 
			/// On output, the parameter contains the number of characters in the string.
			/// if the return value indicates failure, this parameter contains the number of characters 
			/// needed to obtain the profile string.
			/// </param>
			void SaveProfile(
				[In, MarshalAs(UnmanagedType.Interface)]
				IWMProfile pIWMProfile,
				[Out, MarshalAs(UnmanagedType.LPWStr)]
				StringBuilder pwszProfile,
				[In, Out]
				ref uint pdwLength
			);

			/// <summary>
			/// The GetSystemProfileCount method retrieves the number of system profiles that are available.
			/// </summary>
			/// <param name="pcProfiles">Receives the number of system profiles that have been registered on the particular system.</param>
			void GetSystemProfileCount(
				[Out] out uint pcProfiles
			);

			/// <summary>
			/// The LoadSystemProfile method retrieves one of the profiles from a particular system profile.
			/// </summary>
			/// <param name="dwProfileIndex">Specifies the index of the system profile to retrieve.</param>
			/// <param name="ppProfile">Pointer to an IWMProfile interface pointer to receive the IWMProfile interface pointer.</param>
			void LoadSystemProfile(
				[In]
				uint dwProfileIndex,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMProfile ppProfile
			);
		}
		#endregion

		#region IWMProfile
		/// <summary>
		/// The IWMProfile interface represents a profile, which contains information about the configuration of streams 
		/// and mutual exclusion relationships.
		/// </summary>
		[
			ComImport,
			Guid("96406BDB-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		public interface IWMProfile
		{
			/// <summary>
			/// The GetVersion method retrieves the version numbers of the original digital media profile object.
			/// </summary>
			/// <param name="pdwVersion">Receives the version of the profile object.</param>
			void GetVersion(
				[Out]
				out WMT_VERSION pdwVersion
			);

			/// <summary>
			/// The GetName method retrieves the name of a profile.
			/// </summary>
			/// <param name="pwszName">
			/// Pointer to a null-terminated Unicode string that, on successful return, 
			/// contains the name of the profile.
			/// </param>
			/// <param name="pcchName">
			/// On input, specifies the size of the pwszName array, in Unicode characters. 
			/// On output, receives the number of characters copied to the array.
			/// </param>
			void GetName(
				[Out, MarshalAs(UnmanagedType.LPWStr)] 
				StringBuilder pwszName,
				[In, Out]
				ref uint pcchName
			);

			/// <summary>
			/// The SetName method sets the name of a profile.
			/// </summary>
			/// <param name="pwszName">String that contains the profile name.</param>
			void SetName(
				[In, MarshalAs(UnmanagedType.LPWStr)] 
				String pwszName
			);

			/// <summary>
			/// The GetDescription method retrieves the description of a profile.
			/// </summary>
			/// <param name="pwszDescription">
			/// Pointer to a null-terminated Unicode string that, on successful return, 
			/// contains the profile's description.
			/// </param>
			/// <param name="pcchDescription">
			/// On input, specifies the size of the pwszDescription array, in Unicode characters. 
			/// On output, receives the number of characters copied to the array.
			/// </param>
			void GetDescription(
				[Out, MarshalAs(UnmanagedType.LPWStr)] 
				StringBuilder pwszDescription,
				[In, Out]
				ref uint pcchDescription
			);

			/// <summary>
			/// The SetDescription method sets the description of a profile.
			/// </summary>
			/// <param name="pwszDescription">String that contains the profile description.</param>
			void SetDescription(
				[In, MarshalAs(UnmanagedType.LPWStr)] 
				String pwszDescription
			);

			/// <summary>
			/// The GetStreamCount method retrieves the number of streams in a profile.
			/// </summary>
			/// <param name="pcStreams">Receives the number of streams in the profile object.</param>
			void GetStreamCount(
				[Out] 
				out uint pcStreams
			);

			/// <summary>
			/// The GetStream method retrieves a stream configuration from the list of configurations.
			/// </summary>
			/// <param name="dwStreamIndex">Specifies the index in the stream array to retrieve. </param>
			/// <param name="ppConfig">Pointer that receives the IWMStreamConfig pointer to be returned.</param>
			void GetStream(
				[In]
				uint dwStreamIndex,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMStreamConfig ppConfig
			);

			/// <summary>
			/// The GetStreamByNumber method retrieves a stream configuration by its stream identification number.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream identification number of the stream to retrieve.</param>
			/// <param name="ppConfig">Pointer that receives the stream configuration object.</param>
			void GetStreamByNumber(
				[In]
				ushort wStreamNum,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMStreamConfig ppConfig
			);

			/// <summary>
			/// The RemoveStream method removes a stream from the profile.
			/// </summary>
			/// <param name="pConfig">Pointer that specifies the stream configuration to remove.</param>
			void RemoveStream(
				[In, MarshalAs(UnmanagedType.Interface)] 
				IWMStreamConfig pConfig
			);

			/// <summary>
			/// The RemoveStreamByNumber method removes a stream from the profile, identified by its stream number.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream identification number. </param>
			void RemoveStreamByNumber(
				[In]
				ushort wStreamNum
			);

			/// <summary>
			/// The AddStream method adds an existing stream configuration object to the profile.
			/// </summary>
			/// <param name="pConfig">Pointer to the stream configuration to be added.</param>
			void AddStream(
				[In, MarshalAs(UnmanagedType.Interface)] 
				IWMStreamConfig pConfig
			);

			/// <summary>
			/// The ReconfigStream method replaces one stream configuration with another at the specified location in the profile.
			/// </summary>
			/// <param name="pConfig">Pointer to the replacement stream configuration to be added.</param>
			void ReconfigStream(
				[In, MarshalAs(UnmanagedType.Interface)] 
				IWMStreamConfig pConfig
			);

			/// <summary>
			/// The CreateNewStream method creates a new stream, adds it to the profile, and returns a pointer to it.
			/// </summary>
			/// <param name="guidStreamType">Reference to the media type to be contained in the stream.</param>
			/// <param name="ppConfig">Pointer that receives the stream configuration to be created.</param>
			void CreateNewStream(
				[In]
				ref Guid guidStreamType,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMStreamConfig ppConfig
			);

			/// <summary>
			/// The GetMutualExclusionCount method retrieves the number of mutual exclusion objects that currently exist in the profile.
			/// </summary>
			/// <param name="pcME">Receives the number of mutual exclusion objects.</param>
			void GetMutualExclusionCount(
				[Out]
				out uint pcME
			);

			/// <summary>
			/// The GetMutualExclusion method returns a pointer to the mutual exclusion at the specified index.
			/// </summary>
			/// <param name="dwMEIndex">Index of the mutual exclusion object to be returned.</param>
			/// <param name="ppME">Pointer that receives the mutual exclusion object to be returned.</param>
			void GetMutualExclusion(
				[In]
				uint dwMEIndex,
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMMutualExclusion ppME
			);

			/// <summary>
			/// The RemoveMutualExclusion method removes a mutual exclusion object from the profile.
			/// </summary>
			/// <param name="pME">Mutual exclusion object to be removed.</param>
			void RemoveMutualExclusion(
				[In, MarshalAs(UnmanagedType.Interface)] 
				IWMMutualExclusion pME
			);

			/// <summary>
			/// The AddMutualExclusion method adds a mutual exclusion to the profile.
			/// </summary>
			/// <param name="pME">Mutual exclusion object to be added.</param>
			void AddMutualExclusion(
				[In, MarshalAs(UnmanagedType.Interface)] 
				IWMMutualExclusion pME
			);

			/// <summary>
			/// The CreateNewMutualExclusion method creates a new mutual exclusion object, adds it to the profile and returns a pointer to the object.
			/// </summary>
			/// <param name="ppME">Pointer to the new mutual exclusion object.</param>
			void CreateNewMutualExclusion(
				[Out, MarshalAs(UnmanagedType.Interface)] 
				out IWMMutualExclusion ppME
			);
		}
		#endregion

		#region IWMStreamConfig

		/// <summary>
		/// The IWMStreamConfig interface exposes methods that manage the configuration of streams.
		/// </summary>
		[
			ComImport,
			Guid("96406BDC-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		public interface IWMStreamConfig
		{
			/// <summary>
			/// The GetStreamType method retrieves the media type of data present in the stream.  
			/// The media type is listed in the Media Type GUIDs topic.
			/// </summary>
			/// <param name="pguidStreamType">Receives the GUID that specifies the media type of the stream.</param>
			void GetStreamType(
				[Out]
				out Guid pguidStreamType
			);

			/// <summary>
			/// The GetStreamNumber method retrieves the stream identification number.
			/// </summary>
			/// <param name="pwStreamNum">Receives the stream identification number.</param>
			void GetStreamNumber(
				[Out]
				out ushort pwStreamNum
			);

			/// <summary>
			/// The SetStreamNumber method sets the stream identification number.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream identification number to set for the stream.</param>
			void SetStreamNumber(
				[In]
				ushort wStreamNum
			);

			/// <summary>
			/// The GetStreamName method retrieves the stream name.
			/// </summary>
			/// <param name="pwszStreamName">
			/// Pointer to a null-terminated Unicode string that, on successful return, 
			/// contains the stream name. If NULL, no name is currently specified.
			/// </param>
			/// <param name="pcchStreamName">
			/// Specifies the size of the pwszStreamName array, in Unicode characters. 
			/// On output, this parameter receives the number of characters copied to the array.
			/// </param>
			void GetStreamName(
				[Out, MarshalAs(UnmanagedType.LPWStr)] 
				StringBuilder pwszStreamName,
				[In, Out]
				ref ushort pcchStreamName
			);

			/// <summary>
			/// The SetStreamName method sets the stream name.
			/// </summary>
			/// <param name="pwszStreamName">
			/// Pointer to a null-terminated Unicode string that specifies the stream name. 
			/// This parameter can be set to NULL to remove the name of the stream.
			/// </param>
			void SetStreamName(
				[In, MarshalAs(UnmanagedType.LPWStr)] 
				string pwszStreamName
			);

			/// <summary>
			/// The GetConnectionName method retrieves the name of the stream, as it appears in the input.
			/// </summary>
			/// <param name="pwszInputName">
			/// Pointer to a null-terminated Unicode string that, on successful return, 
			/// contains the name of the stream. If NULL, a name is not currently specified.
			/// </param>
			/// <param name="pcchInputName">
			/// Specifies the size of the pwszInputName array, in Unicode characters. 
			/// On output, receives the number of characters copied to the array.
			/// </param>
			void GetConnectionName(
				[Out, MarshalAs(UnmanagedType.LPWStr)] 
				StringBuilder pwszInputName,
				[In, Out]
				ref ushort pcchInputName
			);

			/// <summary>
			/// The SetConnectionName method sets the name of the stream, as it appears in the input.
			/// </summary>
			/// <param name="pwszInputName">
			/// Pointer to a null-terminated Unicode string that specifies the name of the stream in the input. 
			/// Set the parameter to null to remove the name.
			/// </param>
			void SetConnectionName(
				[In, MarshalAs(UnmanagedType.LPWStr)] 
				String pwszInputName
			);

			/// <summary>
			/// The GetBitrate method retrieves the bit rate of the stream, in bits per second.
			/// </summary>
			/// <param name="pdwBitrate">Receives the bit rate of the stream, in bits per second.</param>
			void GetBitrate(
				[Out]
				out uint pdwBitrate
			);

			/// <summary>
			/// The SetBitrate method sets the bit rate for the stream.
			/// </summary>
			/// <param name="pdwBitrate">Specifies the bit rate in bits per second to set for the stream. </param>
			void SetBitrate(
				[In]
				uint pdwBitrate
			);

			/// <summary>
			/// The GetBufferWindow method retrieves the stream window duration, in milliseconds.
			/// </summary>
			/// <param name="pmsBufferWindow">Receives the window duration, in milliseconds.</param>
			void GetBufferWindow(
				[Out]
				out uint pmsBufferWindow
			);

			/// <summary>
			/// The SetBufferWindow method sets the window duration for the stream, in milliseconds.
			/// </summary>
			/// <param name="msBufferWindow">Specifies the window duration in milliseconds.</param>
			void SetBufferWindow(
				[In]
				uint msBufferWindow
			);
		}
		#endregion

		#region IWMStreamList
		/// <summary>
		/// The IWMStreamList interface exposes a set of methods for managing a list of stream numbers.
		/// </summary>
		[
			ComImport,
			Guid("96406BDD-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		public interface IWMStreamList
		{
			/// <summary>
			/// The GetStreams method retrieves the list of stream numbers contained in a list.
			/// </summary>
			/// <param name="pwStreamNumArray">Pointer that, on successful return, contains an array of stream numbers.</param>
			/// <param name="pcStreams">
			/// On input, specifies the size of the pwStreamNumArray array, in elements. 
			/// On output, receives the number of stream numbers in the array.
			/// </param>
			void GetStreams(
				[Out, MarshalAs(UnmanagedType.LPArray)] 
				ushort[] pwStreamNumArray,
				[In, Out]
				ref ushort pcStreams
			);

			/// <summary>
			/// The AddStream method adds a stream number to a list.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream number to be added to the list.</param>
			void AddStream(
				[In]
				ushort wStreamNum
			);

			/// <summary>
			/// The RemoveStream method removes a stream number from a list.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream number to remove from the list.</param>
			void RemoveStream(
				[In]
				ushort wStreamNum
			);
		}
		#endregion

		#region IWMMutualExclusion
		/// <summary>
		/// The IWMMutualExclusion interface exposes a set of methods that allow stream prioritization settings 
		/// to be defined and queried. 
		/// The IWMMutualExclusion interface inherits from the  IWMStreamList interface.
		/// </summary>
		[
			ComImport,
			Guid("96406BDE-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		public interface IWMMutualExclusion : IWMStreamList
		{
			/// <summary>
			/// The GetStreams method retrieves the list of stream numbers contained in a list.
			/// </summary>
			/// <param name="pwStreamNumArray">Pointer that, on successful return, contains an array of stream numbers.</param>
			/// <param name="pcStreams">
			/// On input, specifies the size of the pwStreamNumArray array, in elements. 
			/// On output, receives the number of stream numbers in the array.
			/// </param>
			void GetStreams(
				[Out, MarshalAs(UnmanagedType.LPArray)] 
				ushort[] pwStreamNumArray,
				[In, Out]
				ref ushort pcStreams
			);

			/// <summary>
			/// The AddStream method adds a stream number to a list.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream number to be added to the list.</param>
			void AddStream(
				[In]
				ushort wStreamNum
			);

			/// <summary>
			/// The RemoveStream method removes a stream number from a list.
			/// </summary>
			/// <param name="wStreamNum">Specifies the stream number to remove from the list.</param>
			void RemoveStream(
				[In]
				ushort wStreamNum
			);

			/// <summary>
			/// The GetType method retrieves the GUID that describes the type of mutual exclusion for the profile.
			/// </summary>
			/// <param name="pguidType">Reference to the GUID describing the type of mutual exclusion.</param>
			void GetType(
				[Out]
				out Guid pguidType
			);

			/// <summary>
			/// The SetType method sets the GUID that describes the type of mutual exclusion for the profile.
			/// </summary>
			/// <param name="guidType">Reference to the GUID describing the statistic type. This argument contains the mutual exclusion type GUID. </param>
			void SetType(
				[In]
				ref Guid guidType
			);
		}
		#endregion
		
		#region IWMMediaProps
		/// <summary>
		/// The IWMMediaProps interface exposes methods for setting and retrieving the media types 
		/// of data that a stream can contain.
		/// </summary>
		[
			ComImport,
			Guid("96406BCE-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		
		public interface IWMMediaProps
		{
			/// <summary>
			/// The GetType method retrieves the GUID for the major media properties type that this object represents.
			/// </summary>
			/// <param name="pguidType">Receives a GUID that specifies the major type of the media.</param>
			void GetType(
				[Out]
				out Guid pguidType
			);

			/// <summary>
			/// The GetMediaType method retrieves the media properties.
			/// </summary>
			/// <param name="pType">Pointer to a WM_MEDIA_TYPE structure that, on successful return, contains the media types.</param>
			/// <param name="pcbType">
			/// On input, specifies the size of the pType, in bytes. 
			/// On output, receives the minimum size the caller must allocate for pType.
			/// </param>
			void GetMediaType(
				[In]
				IntPtr pType,
				[In, Out]
				ref uint pcbType
			);

			/// <summary>
			/// The SetMediaType method sets the media properties.
			/// </summary>
			/// <param name="pType">Pointer to a WM_MEDIA_TYPE structure that contains the media properties to be set.</param>
			void SetMediaType(
				[In]
				ref WM_MEDIA_TYPE pType
			);
		}
		#endregion

		#region IWMVideoMediaProps
		/// <summary>
		/// The IWMVideoMediaProps interface exposes methods that manage video properties. 
		/// This interface inherits the IWMMediaProps interface.
		/// </summary>
		[
			ComImport,
			Guid("96406BCF-2B2B-11d3-B36B-00C04F6108FF"),
			InterfaceType( ComInterfaceType.InterfaceIsIUnknown )
		]
		
		public interface IWMVideoMediaProps : IWMMediaProps
		{
			/// <summary>
			/// The GetType method retrieves the GUID for the major media properties type that this object represents.
			/// </summary>
			/// <param name="pguidType">Receives a GUID that specifies the major type of the media.</param>
			void GetType(
				[Out]
				out Guid pguidType
			);

			/// <summary>
			/// The GetMediaType method retrieves the media properties.
			/// </summary>
			/// <param name="pType">Pointer to a WM_MEDIA_TYPE structure that, on successful return, contains the media types.</param>
			/// <param name="pcbType">
			/// On input, specifies the size of the pType, in bytes. 
			/// On output, receives the minimum size the caller must allocate for pType.
			/// </param>
			void GetMediaType(
				[In]
				IntPtr pType,
				[In, Out]
				ref uint pcbType
			);

			/// <summary>
			/// The SetMediaType method sets the media properties.
			/// </summary>
			/// <param name="pType">Pointer to a WM_MEDIA_TYPE structure that contains the media properties to be set.</param>
			void SetMediaType(
				[In]
				ref WM_MEDIA_TYPE pType
			);

			/// <summary>
			/// The GetMaxKeyFrameSpacing method retrieves the maximum time from one key frame to the next.
			/// </summary>
			/// <param name="pllTime">Receives the maximum time for which one key frame is spaced from the next.</param>
			void GetMaxKeyFrameSpacing(
				[Out]
				out long pllTime
			);

			/// <summary>
			/// The SetMaxKeyFrameSpacing method defines the maximum time from one key frame to the next.
			/// </summary>
			/// <param name="llTime">
			/// Defines the time for which one key frame is spaced from the next. 
			/// If this parameter is set to zero, all frames will be key frames.
			/// </param>
			void SetMaxKeyFrameSpacing(
				[In]
				long llTime
			);

			/// <summary>
			/// The GetQuality method retrieves the quality required from video encoding of the stream.
			/// </summary>
			/// <param name="pdwQuality">Receives the required quality of the image.</param>
			void GetQuality(
				[Out]
				out uint pdwQuality
			);

			/// <summary>
			/// The SetQuality method sets the quality required from video encoding of the stream.
			/// </summary>
			/// <param name="dwQuality">
			/// Defines the quality of the video in the stream, ranging from 1 to 100. If the value is higher, 
			/// the video quality is better but the bit rate is higher. A higher value might also result in frames 
			/// being skipped to maintain a high quality.
			/// </param>
			void SetQuality(
				[In]
				uint dwQuality
			);
		}
		#endregion

		#region unmanaged api's
		/// <summary>
		/// Creates the profile manager that ConfigAsf uses to load and edit the ASF profile. The
		/// int result is an HRESULT.
		/// </summary>
		[
			DllImport("WMVCore.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
				CallingConvention = CallingConvention.StdCall, 
				SetLastError=true),
		]
		private static extern int WMCreateProfileManager(
			[MarshalAs(UnmanagedType.Interface)] 
			out IWMProfileManager ppProfileManager
		);
		#endregion

		
		#region Implementation

		private IFilterGraph2 m_FilterGraph = null;
		private IMediaControl m_mediaCtrl = null;
		
		/// <summary>
		/// A null callback leaves that stream out of the graph entirely: no source filter, and for
		/// WMV no audio stream in the profile.
		/// </summary>
		private IGenericSampleCB m_videoCallback = null;
		private IGenericSampleCB m_audioCallback = null;

		private double m_frameRate = 25.0;
		/// <summary>
		/// Built from the constructor bitmap. The ffdshow bitrate and the ASF video size both read
		/// it, so presets with video need a bitmap.
		/// </summary>
		private BitmapInfoHeader m_bih = null;
		private WaveFormatEx m_wfx = null;

		private OutputPreset m_format = OutputPreset.WMV;

		/// <summary>
		/// Is the media writer currently running
		/// </summary>
		private bool m_bRunning = false;
		/// <summary>
		/// The running object table entry
		/// </summary>
		private DsROTEntry m_rot = null;
		private IBaseFilter capFilter = null;

		/// <summary>
		/// Output pins of the video and audio source filters. Each stays null when its callback is
		/// null, which decides whether that stream is wired.
		/// </summary>
		private IPin ipin = null;
		private IPin iapin = null;

		/// <summary>
		/// For AUDIO_ONLY_MP3 the muxer is null, and for WAV it is added by hand. sink is filled
		/// only by the SetOutputFileName branches.
		/// </summary>
		private IBaseFilter muxer = null;
		private ICaptureGraphBuilder2 capGraph = null;
		private IBaseFilter audioSourceFilter = null;
		private IBaseFilter videoSourceFilter = null;
		private IBaseFilter acompressor = null;
		private IFileSinkFilter sink = null;
		private IBaseFilter compressor = null;
		private IBaseFilter acmWrapper = null;

		private IBaseFilter fileWriter = null;

		private EventHandler	m_evWritingCompleted;

		public event EventHandler WritingCompleted
		{
			// Synchronized locks the instance, so concurrent subscribe and unsubscribe calls do
			// not lose a handler.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				m_evWritingCompleted += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				m_evWritingCompleted -= value;
			}
		}

		
		/// <summary>
		/// Standard Dispose and Destructor / Finalizador
		/// </summary>
		public void Dispose()
		{
			// Suppressing finalization first keeps the finalizer from running CloseInterfaces
			// again after an explicit Dispose.
			GC.SuppressFinalize(this);

			CloseInterfaces();
		}
		~MediaWriter() { Dispose(); }

		#endregion


		
		/// <summary>
		/// Initializes a new instance of the MediaWriter class.
		/// </summary>
		/// <param name="frameRate">
		/// The frame rate in frames per second
		/// </param>
		/// <param name="handler">
		/// the callback for the video source filter
		/// </param>
		/// <param name="audioHandler">
		/// the callback for the audio source filter
		/// </param>
		/// <param name="bmp">
		/// the bitmap with the correct dimensions
		/// </param>
		/// <param name="wfx">
		/// the wave format data structure with the audio parameters
		/// </param>
		/// <param name="szOutputFileName">
		/// the file to output to.
		/// </param>
		/// <param name="format">
		/// the output preset, which selects the container and the encoders.
		/// </param>		
		public MediaWriter(double frameRate, IGenericSampleCB handler, IGenericSampleCB audioHandler, Bitmap bmp, WaveFormatEx wfx, 
			string szOutputFileName, OutputPreset format)
		{
			m_videoCallback = handler;
			m_audioCallback = audioHandler;

			m_frameRate = frameRate;
			// A null bitmap leaves m_bih null, which suits only graphs without a video stream.
			if (bmp != null)
			{
				m_bih = GetBitmapHeaderFromBitmap(bmp);
			}
			m_wfx = wfx;
		
			m_format = format;

			// If graph construction fails part way, Dispose releases whatever was already created,
			// including the running object table entry, before the exception is rethrown.
			try
			{
				SetupGraph(szOutputFileName);
				// A new writer is always stopped; nothing flows until Start.
				m_bRunning = false;
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Gets the bitmap header from the bitmap.
		/// </summary>
		/// <param name="bmp">
		/// The bitmap.
		/// </param>
		/// <returns>
		/// The bitmap info header, or null if the bitmap is null.
		/// </returns>
		private BitmapInfoHeader GetBitmapHeaderFromBitmap(Bitmap bmp)
		{
			if (bmp != null)
			{
				BitmapInfoHeader bih = new BitmapInfoHeader();
				bih.Size = Marshal.SizeOf(typeof(BitmapInfoHeader));
				bih.Width = bmp.Width;
				// A positive height marks a bottom-up image under the BITMAPINFOHEADER convention.
				bih.Height = bmp.Height;
				bih.Planes = 1;
				// Only Format32bppArgb is described as 32-bit; every other pixel format is
				// described as 24-bit. Callers must supply frame data in the matching layout.
				bih.BitCount = (short)((bmp.PixelFormat == PixelFormat.Format32bppArgb) ? 32 : 24);
				bih.Compression = 0; // BI_RGB
				// For example, 640 x 480 at 24 bits gives 3 x 640 x 480 = 921,600 bytes.
				bih.ImageSize = (bih.BitCount / 8) * bih.Width * bih.Height;
				bih.XPelsPerMeter = 0;
				bih.YPelsPerMeter = 0;
				bih.ClrUsed = 0;
				bih.ClrImportant = 0;
				return bih;
			}
			return null;
		}

		#region Start/Stop Control
		/// <summary>
		/// Start writing media files.
		/// In this case, runs the media control.
		/// </summary>
		public void Start()
		{
			// Run is issued on a separate thread so Start returns without waiting for the graph's
			// state change. m_bRunning is set before that change completes.
			if ( ! m_bRunning )
			{
				// Start the graph
				Thread t = new Thread(new ThreadStart(Run));
				t.Start();
				m_bRunning = true;
			}
		}

		/// <summary>
		/// An unhandled exception on this worker thread would end the process, so any failure from
		/// Run is discarded here.
		/// </summary>
		private void Run()
		{
			try
			{
				m_mediaCtrl.Run();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Stop the threads that are pulling data from the callback source filters.
		/// </summary>
		public void Stop()
		{
			// EC_USERABORT is posted to the graph's event sink first, so anyone waiting on graph
			// events sees the abort before the graph stops.
			int hr = ((IMediaEventSink)m_FilterGraph).Notify(EventCode.UserAbort, IntPtr.Zero, IntPtr.Zero);
			DsError.ThrowExceptionForHR(hr);
			hr = m_mediaCtrl.Stop();
			DsError.ThrowExceptionForHR(hr);
		}

		public void Pause()
		{
			// Only a running writer can pause. Clearing m_bRunning lets a later Start call Run
			// again, which resumes the paused graph.
			if (m_bRunning)
			{
				// Pause the graph
				IMediaControl mc = m_FilterGraph as IMediaControl;

				int hr = mc.Pause();
				Marshal.ThrowExceptionForHR(hr);

				m_bRunning = false;
			}
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Set up the filter graph.  This calls most of the helper functions to create, configure and connect the graph and its filters.
		/// </summary>
		/// <param name="szOutputFileName">The file to output to.</param>
		private void SetupGraph(string szOutputFileName)
		{
			// Make a new filter graph
			m_FilterGraph = (IFilterGraph2) new FilterGraph();

			// Get a ICaptureGraphBuilder2
			m_rot = new DsROTEntry(m_FilterGraph);
			// The graph is registered in the running object table just above, so it can be
			// inspected from outside while exporting. The builder is bound to this same graph, so
			// SetOutputFileName and RenderStream add their filters to it.
			capGraph = (ICaptureGraphBuilder2) new CaptureGraphBuilder2();
			int hr = capGraph.SetFiltergraph(m_FilterGraph);
			Marshal.ThrowExceptionForHR(hr);

			// A source filter is created only for a non-null callback. Each output pin is
			// configured before its filter joins the graph, so the pin already carries its media
			// type when connections are made.
			if (m_videoCallback != null)
			{
				videoSourceFilter = (IBaseFilter) new GenericSampleSourceFilter();
				ipin = DsFindPin.ByDirection(videoSourceFilter, PinDirection.Output, 0);
				ConfigurePusher((IGenericSampleConfig)ipin);
				hr = m_FilterGraph.AddFilter(videoSourceFilter, "VideoSampleSourceFilter");
			}

			if (m_audioCallback != null)
			{
				audioSourceFilter = (IBaseFilter)new GenericSampleSourceFilter();
				iapin = DsFindPin.ByDirection(audioSourceFilter, PinDirection.Output, 0);
				ConfigureAudio((IGenericSampleConfig)iapin, m_wfx);
				hr = m_FilterGraph.AddFilter(audioSourceFilter, "AudioSampleSourceFilter");
			}

			Marshal.ThrowExceptionForHR(hr);
			
			// The ASF writer takes its streams from the profile set in ConfigAsf, so sources are
			// rendered straight into it with no separate compressor.
			if (m_format == OutputPreset.WMV)
			{
				// Configure WM ASF Writer The dumb way
				muxer = ConfigAsf(capGraph, szOutputFileName);

				// A null intermediate filter lets the capture graph builder insert whatever
				// filters the connection needs.
				hr = capGraph.RenderStream(null, MediaType.Video, ipin, null, muxer);

				DsError.ThrowExceptionForHR(hr);

				// Audio is rendered only when an audio source exists; otherwise ConfigAsf has
				// already removed the profile's audio stream.
				if ((object)iapin != null)
				{
					hr = capGraph.RenderStream(null, MediaType.Audio, iapin, null, muxer);

				}
				DsError.ThrowExceptionForHR(hr);
			}
			else // Setup for AVI
			{
				if (m_format == OutputPreset.MKV_FFDSHOW_ADPCM || m_format == OutputPreset.MKV_FFDSHOW_MP3)
				{
					// SetOutputFileName creates the multiplexer named by this CLSID together with
					// a file writer, and returns both.
					hr = capGraph.SetOutputFileName(new Guid("{1E1299A2-9D42-4F12-8791-D79E376F4143}"), szOutputFileName, out muxer, out sink);
				}
				else if (m_format == OutputPreset.FLV_FFDSHOW_MP3)
				{
					// Both FLV presets use the same mux; they differ only in the audio encoder
					// chosen below.
					hr = capGraph.SetOutputFileName(new Guid("{C1FB436D-3A1A-4F7B-8D69-B8B8BC652718}"), szOutputFileName, out muxer, out sink);
				}
				else if (m_format == OutputPreset.FLV_FFDSHOW_LAME)
				{
					hr = capGraph.SetOutputFileName(new Guid("{C1FB436D-3A1A-4F7B-8D69-B8B8BC652718}"), szOutputFileName, out muxer, out sink);
				}
				else if (m_format == OutputPreset.MP4_FFDSHOW_AAC)
				{
					hr = capGraph.SetOutputFileName(new Guid("{5FD85181-E542-4E52-8D9D-5D613C30131B}"), szOutputFileName, out muxer, out sink);
				}
				else if (m_format == OutputPreset.AUDIO_ONLY_WAV)
				{
					// write a file directly with a filewriter object.
					muxer = FilterGraphTools.AddFilterFromClsid(this.m_FilterGraph, new Guid("{3C78B8E2-6C4D-11D1-ADE2-0000F8754B99}"), "Wav Mux");
					// For WAV the mux and a separate file writer are added by hand. The audio
					// section below joins them, because fileWriter is non-null.
					fileWriter = new FileWriter() as IBaseFilter;
					hr = this.m_FilterGraph.AddFilter(fileWriter, "File Writer");
					hr = (fileWriter as IFileSinkFilter).SetFileName(szOutputFileName, null);
				}
				else if (m_format == OutputPreset.AUDIO_ONLY_MP3)
				{
					// write a file directly with a filewriter object.
					muxer = null;
					// With muxer null, the audio section connects the MP3 encoder output directly
					// to this file writer.
					fileWriter = new FileWriter() as IBaseFilter;
					hr = this.m_FilterGraph.AddFilter(fileWriter, "File Writer");
					hr = (fileWriter as IFileSinkFilter).SetFileName(szOutputFileName, null);
				}
				else
				{
					// All AVI presets end up here.
					hr = capGraph.SetOutputFileName(new Guid("{E2510970-F137-11CE-8B67-00AA00A3F1A6}"), szOutputFileName, out muxer, out sink);
				}
				Marshal.ThrowExceptionForHR(hr);

				string vidComp = "ffdshow video encoder";

				switch (m_format)
				{
				case OutputPreset.FLV_FFDSHOW_LAME:
				case OutputPreset.FLV_FFDSHOW_MP3:
				case OutputPreset.MP4_FFDSHOW_AAC:
				case OutputPreset.MKV_FFDSHOW_ADPCM:
				case OutputPreset.MKV_FFDSHOW_MP3:
				case OutputPreset.AVI_FFDSHOW_ADPCM:
				case OutputPreset.AVI_FFDSHOW_MP3:
					// Bitrate is the pixel count divided by 100. For example, 640 x 480 = 307,200
					// pixels gives 3072. This needs m_bih, so these presets need a bitmap.
					double d = (double)(m_bih.Width * m_bih.Height) / 100.0;
					int bitrate = (int)d;
					// The registry values are written before the video encoder is created further
					// down, so they are already in place when the encoder is bound.
					ForceFFDShowVideoEncoderSettings(bitrate);
					vidComp = "ffdshow video encoder";
					break;

				case OutputPreset.AVI_MP42_PCM:
					vidComp = "Microsoft MPEG-4 Video Codec V2";
					break;
				case OutputPreset.WMV:
					// No video compressor
					vidComp = null;
					break;
				case OutputPreset.AVI_MJPEG_PCM:
					vidComp = "MJPEG Compressor";
					break;
				case OutputPreset.AUDIO_ONLY_WAV:
				case OutputPreset.AUDIO_ONLY_MP3:
					vidComp = null;
					break;
				}
				// The compressor name must match a registered friendly name exactly;
				// GetVideoCompressor returns null when none does.
				if (vidComp != null)
				{
					compressor = GetVideoCompressor(vidComp);
					hr = m_FilterGraph.AddFilter(compressor, "Video Compressor");
					DsError.ThrowExceptionForHR(hr);
				}

				// The PCM AVI presets add no audio encoder, so their audio source is wired
				// straight to the mux below.
				if ((m_audioCallback != null) && (m_format != OutputPreset.AVI_MP42_PCM) && (m_format != OutputPreset.AVI_MJPEG_PCM))
				{
					switch (m_format)
					{
					case OutputPreset.FLV_FFDSHOW_MP3:
					case OutputPreset.MKV_FFDSHOW_MP3:
					case OutputPreset.AVI_FFDSHOW_MP3:
						acompressor = GetAudioCompressor("MPEG Layer-3");
						hr = m_FilterGraph.AddFilter(acompressor, "Audio Compressor");
						break;
					case OutputPreset.FLV_FFDSHOW_LAME:
					case OutputPreset.AUDIO_ONLY_MP3:
						acompressor = FilterGraphTools.AddFilterFromClsid(this.m_FilterGraph, new Guid("{B8D27088-FF5F-4B7C-98DC-0E91A1696286}"), "Audio Compressor");
						// A missing encoder is turned into a failing HRESULT, so the check after
						// this switch throws instead of wiring a null filter.
						if (acompressor == null) hr = unchecked((int)0x80040217);
						break;
					case OutputPreset.MP4_FFDSHOW_AAC:
						Guid AAC_Encoder = new Guid("{88F36DB6-D898-40B5-B409-466A0EECC26A}");
						acompressor = FilterGraphTools.AddFilterFromClsid(this.m_FilterGraph, AAC_Encoder, "AAC Encoder");
						if (acompressor == null)
						{
							// Any negative value counts as failure for the check after the switch.
							hr = -1;
						}
						break;
					case OutputPreset.AUDIO_ONLY_WAV:
						acompressor = null;
						break;
					// The ADPCM presets, MKV_FFDSHOW_ADPCM and AVI_FFDSHOW_ADPCM, reach this
					// default.
					default:
						acompressor = GetAudioCompressor("Microsoft ADPCM");
						hr = m_FilterGraph.AddFilter(acompressor, "Audio Compressor");
						break;
					}
				}
				DsError.ThrowExceptionForHR(hr);
				IPin ipinComp = null;
				IPin opCompin = null;
				IPin muxIn = null;
				if (compressor != null)
				{
					ipinComp = DsFindPin.ByDirection(compressor, PinDirection.Input, 0);
					// Connect output of source filter to input of extra filter
					hr = m_FilterGraph.ConnectDirect(ipin, ipinComp, null);
					DsError.ThrowExceptionForHR(hr);

					opCompin = DsFindPin.ByDirection(compressor, PinDirection.Output, 0);
					muxIn = DsFindPin.ByDirection(muxer, PinDirection.Input, 0);
					// Connect the output of one object to the input of the other
					hr = m_FilterGraph.ConnectDirect(opCompin, muxIn, null);

					DsError.ThrowExceptionForHR(hr);
				}



				// Do the audio
				IPin opAudCompin;
				if (iapin != null)
				{
					opAudCompin = DsFindPin.ByDirection(acompressor, PinDirection.Output, 0);
					ipinComp = DsFindPin.ByDirection(acompressor, PinDirection.Input, 0);
					// Video takes mux input 0 in the wiring above, so audio uses input 1 when a
					// video source exists and input 0 when audio is the only stream.
					if (m_videoCallback != null)
						muxIn = DsFindPin.ByDirection(muxer, PinDirection.Input, 1);
					else
						muxIn = DsFindPin.ByDirection(muxer, PinDirection.Input, 0);

					if ((opAudCompin != null) && (ipinComp != null))
					{
						// For the MP3 chains an ACM wrapper sits between the audio source and the
						// encoder, so the encoder receives PCM at 44100 Hz whatever rate the
						// source uses.
						if (m_format == OutputPreset.FLV_FFDSHOW_MP3 || m_format == OutputPreset.FLV_FFDSHOW_LAME || m_format == OutputPreset.AUDIO_ONLY_MP3 || m_format == OutputPreset.AVI_FFDSHOW_MP3 || m_format == OutputPreset.MKV_FFDSHOW_MP3)
						{
							// use the ACM wrapper as is required.
							Guid CLSID_ACMWrapper = new Guid("{6A08CF80-0E18-11CF-A24D-0020AFD79767}");
							acmWrapper = FilterGraphTools.AddFilterFromClsid(this.m_FilterGraph, CLSID_ACMWrapper, "ACMWrapper");

							AMMediaType media = GetPCMAudioMediaType();
							WaveFormatEx wLocal = CopyWFX(m_wfx);

							media.formatSize = Marshal.SizeOf(typeof(WaveFormatEx));
							media.formatPtr = Marshal.AllocCoTaskMem(media.formatSize);
							Marshal.StructureToPtr(wLocal, media.formatPtr, false);

							IPin acmIpin = DsFindPin.ByDirection(acmWrapper, PinDirection.Input, 0);
							IPin acmOpPin = DsFindPin.ByDirection(acmWrapper, PinDirection.Output, 0);
							
							// Connect capture to ACM WRapper Input
							hr = m_FilterGraph.ConnectDirect(iapin, acmIpin, null);
							DsError.ThrowExceptionForHR(hr);

							// Force the ACM wrapper output to 44100 Hz sampling to fit the MP3 encoder
							IAMStreamConfig iamAud = (IAMStreamConfig)acmOpPin;
							AMMediaType mAud = GetPCMAudioMediaType();
							// The copy keeps m_wfx unchanged; only the wrapper's output format
							// gets the new rate.
							WaveFormatEx wAud = CopyWFX(m_wfx);
							wAud.nSamplesPerSec = 44100;
							// Byte rate follows the new rate. For example, stereo at 16 bits gives
							// 44100 x 2 x 16 / 8 = 176,400 bytes per second. nBlockAlign is copied
							// unchanged, which holds because channels and bit depth stay the same.
							wAud.nAvgBytesPerSec = wAud.nSamplesPerSec * wAud.nChannels * wAud.wBitsPerSample / 8;
							mAud.sampleSize = 4;
							mAud.formatSize = Marshal.SizeOf(typeof(WaveFormatEx));
							mAud.formatPtr = Marshal.AllocCoTaskMem(mAud.formatSize);
							Marshal.StructureToPtr(wAud, mAud.formatPtr, false);
							// The output format is set before the wrapper output is connected to
							// the encoder, so that connection is made at 44100 Hz.
							hr = iamAud.SetFormat(mAud);
							DsError.ThrowExceptionForHR(hr);

							// Connect the ACM Wrapper OutpuT->MP3 Audio Encoder Input
							hr = m_FilterGraph.ConnectDirect(acmOpPin, ipinComp, null);

						}
						else
						{
							// Connect capture to Audio Encoder Input
							hr = m_FilterGraph.ConnectDirect(iapin, ipinComp, null);
						}

						// Connect the Audio Encoder Output->Mux input
						if (muxIn != null)
						{
							hr = m_FilterGraph.ConnectDirect(opAudCompin, muxIn, null);
							// The WAV preset did not go through SetOutputFileName, so the mux
							// output must be connected to the file writer by hand.
							if (fileWriter != null)
							{
								IPin muxOutPin = DsFindPin.ByDirection(muxer, PinDirection.Output, 0);
								IPin fileWriterPin = DsFindPin.ByDirection(fileWriter, PinDirection.Input, 0);
								hr = muxOutPin.Connect(fileWriterPin, null);
							}
						}
						else
						{
							// With no mux input, as in the MP3-only preset, the encoder output
							// goes straight into the file writer.
							if (fileWriter != null)
							{
								IPin fileWriterPin = DsFindPin.ByDirection(fileWriter, PinDirection.Input, 0);

								hr = opAudCompin.Connect(fileWriterPin, null);
							}
						}
					}
					else
					{
						// Connect capture directly to MUX input
						hr = m_FilterGraph.ConnectDirect(iapin, muxIn, null);
						// Presets without an audio encoder, such as the PCM and WAV ones, take
						// this path: the source connects directly to the mux.
						if (fileWriter != null)
						{
							IPin muxOutPin = DsFindPin.ByDirection(muxer, PinDirection.Output, 0);
							IPin fileWriterPin = DsFindPin.ByDirection(fileWriter, PinDirection.Input, 0);
							hr = muxOutPin.Connect(fileWriterPin, null);
						}
					}
				}
				DsError.ThrowExceptionForHR(hr);
			}

			// Retrieve the media control interface (for starting/stopping graph)
			m_mediaCtrl = m_FilterGraph as IMediaControl;
		}

		
		/// <summary>
		/// Gets a rational exponent approximation of the decimal given
		/// </summary>
		/// <param name="num">
		/// The decimal
		/// </param>
		/// <returns>
		/// The Size of the approximation
		/// </returns>
		public static Size GetRatioAsSizeFromDecimal(double num)
		{
			// The first two decimals of num go into major, the next two into minor, and the rest
			// is truncated. For num = 1.5: major = 150, minor = 0, width = 150 x 100 x 99 =
			// 1,485,000 and height = 990,000, a ratio of 1.5. Unchecked int arithmetic wraps once
			// num goes past about 2169.
			double dW = num * 100.0;
			int major = (int)dW;
			double dMinor = dW - major;
			int minor = (int)(100.0 * dMinor);
			int dominator = 99;
			int width = (major * 100 * (dominator)) + minor;
			int height = (dominator) * 100 * 100;
			return new Size(width, height);
		}
		
		/// <summary>
		/// Creates a deep copy of the WaveFormatEx struct
		/// </summary>
		/// <param name="wfx">
		/// the struct to copy
		/// </param>
		/// <returns>
		/// the copied WaveFormatEx struct
		/// </returns>
		private WaveFormatEx CopyWFX(WaveFormatEx wfx)
		{
			// A new instance lets the ACM wrapper format change its sample rate without touching
			// m_wfx. A null argument throws.
			return new WaveFormatEx {
				cbSize = wfx.cbSize,
				nAvgBytesPerSec = wfx.nAvgBytesPerSec,
				nBlockAlign = wfx.nBlockAlign,
				nChannels = wfx.nChannels,
				nSamplesPerSec = wfx.nSamplesPerSec,
				wBitsPerSample = wfx.wBitsPerSample,
				wFormatTag = wfx.wFormatTag
			};
		}

		private void ForceFFDShowVideoEncoderSettings(int bitrate)
		{
			try
			{
				// The settings go under the current user's ffdshow encoder key and stay there
				// after export. Any registry error is swallowed, and the encoder then runs with
				// whatever values the key already holds.
				RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\GNU\ffdshow_enc\");
				key.SetValue("storeAVI", 1);
				key.SetValue("bitrate1000", bitrate);


				switch (m_format)
				{
				case OutputPreset.MKV_FFDSHOW_ADPCM:
				case OutputPreset.MKV_FFDSHOW_MP3:
				case OutputPreset.AVI_FFDSHOW_ADPCM:
				case OutputPreset.AVI_FFDSHOW_MP3:
					// set ffenc for mpeg4
					key.SetValue("codecId", 400);
					// Each preset writes a codecId and fourcc pair together. Change both members
					// of a pair as a unit.
					key.SetValue("fourcc", 0x44495658);
					break;
				case OutputPreset.FLV_FFDSHOW_LAME:
				case OutputPreset.FLV_FFDSHOW_MP3:
					key.SetValue("codecId", 18);
					key.SetValue("fourcc", 0x31564C46);
					break;
				case OutputPreset.MP4_FFDSHOW_AAC:
					key.SetValue("codecId", 8);
					key.SetValue("fourcc", 0x58564944);
					break;
				}
			}
			catch { }

		}
		#endregion



		/// <summary>
		/// Configure our custom video source filter.
		/// </summary>
		/// <param name="ips">
		/// The output pin of the source filter to configure
		/// </param>
		private void ConfigurePusher(IGenericSampleConfig ips)
		{
			int hr = 0;

			// Per-frame duration in 100 ns units: 10,000,000 / 25.0 = 400,000. A frame rate of
			// zero gives an infinite double, so the rate must be positive.
			hr = ips.SetMediaTypeFromBitmap(m_bih, (long)(UNIT / m_frameRate));

			hr = ips.SetBitmapCB(m_videoCallback);

			DsError.ThrowExceptionForHR(hr);
		}

		internal AMMediaType GetPCMAudioMediaType()
		{
			AMMediaType mt = new AMMediaType();
			Guid guidPcmAudio = MediaSubType.PCM;
			Guid guidAudioStream = MediaType.Audio;
			Guid guidWaveEx = FormatType.WaveEx;
			mt.majorType = guidAudioStream;
			mt.subType = guidPcmAudio;
			mt.formatType = guidWaveEx;
			mt.fixedSizeSamples = true;
			mt.temporalCompression = false;
			mt.sampleSize = 2;
			return mt;
		}

		/// <summary>
		/// Configure the audio
		/// </summary>
		/// <param name="ips"></param>
		/// <param name="wfx"></param>
		private void ConfigureAudio (IGenericSampleConfig ips, WaveFormatEx wfx)
		{
			int hr;
			AMMediaType mt = GetPCMAudioMediaType();
			mt.formatSize = Marshal.SizeOf(typeof(WaveFormatEx));
			// The format block is copied into CoTaskMem because the media type carries its format
			// as an unmanaged pointer.
			mt.formatPtr = Marshal.AllocCoTaskMem(mt.formatSize);
			Marshal.StructureToPtr(wfx, mt.formatPtr, false);

			hr = ips.SetMediaTypeEx(mt, 1280000);
			
			hr = ips.SetBitmapCB(m_audioCallback);

			DsError.ThrowExceptionForHR(hr);
		}
		
		/// <summary>
		/// Configures the ASF Writer using the profile manager
		/// </summary>
		/// <param name="capGraph"></param>
		/// <param name="szOutputFileName"></param>
		private IBaseFilter ConfigAsf( ICaptureGraphBuilder2 capGraph, string szOutputFileName )
		{
			IFileSinkFilter fSink = null;
			IBaseFilter baseFilter = null;
			
			// Passing MediaSubType.Asf makes the builder create the ASF writer filter and set its
			// output file.
			int hr = capGraph.SetOutputFileName(MediaSubType.Asf, szOutputFileName, out baseFilter, out fSink);
			Marshal.ThrowExceptionForHR(hr);
			try
			{
				// The profile is loaded by this GUID and then edited: the audio stream may be
				// removed and the video size is replaced with the bitmap's size.
				Guid ASF_WMV = new Guid(2468158446, 24954, 19405, 153, 5, 204, 208, 120, 102, 131, 238);
				
				IWMProfileManager ppProfileMan;
				WMCreateProfileManager(out ppProfileMan);
				IWMProfile pProfile;
				ppProfileMan.LoadProfileByID(ref ASF_WMV, out pProfile);

				// The profile template has to know what the streams are
				uint ppcStreams;
				// Profile stream numbers start at 1, so the loop runs from 1 up to the stream
				// count and looks streams up by number rather than by index.
				pProfile.GetStreamCount(out ppcStreams);
				// For each stream
				for (uint i = 1; i <= ppcStreams; i++)
				{
					// Get stream config information
					IWMStreamConfig ppConfig;
					pProfile.GetStreamByNumber((ushort)i, out ppConfig);
					// Get stream type
					Guid id;
					ppConfig.GetStreamType(out id);
					// If we did not config the audio capture device, remove it from the stream list
					if (m_audioCallback == null)
					{
						// Without an audio callback the audio stream is dropped, so the writer has
						// no audio input that nothing feeds.
						if (id == MediaType.Audio)
							pProfile.RemoveStreamByNumber((ushort)i);
					}

					// For the video stream
					if (id == MediaType.Video)
					{
						// Get the media properties
						uint pcbType = 0;
						((IWMMediaProps)ppConfig).GetMediaType(IntPtr.Zero, ref pcbType);
						// A two-call pattern: the first GetMediaType call with a zero pointer only
						// reports the size needed, and this buffer holds that many bytes.
						IntPtr mediaTypeBuffer = Marshal.AllocCoTaskMem((int)pcbType);
						try
						{
							((IWMMediaProps)ppConfig).GetMediaType(mediaTypeBuffer, ref pcbType);
							var wm = (WM_MEDIA_TYPE)Marshal.PtrToStructure(mediaTypeBuffer, typeof(WM_MEDIA_TYPE));
							// Get the video info header
							VideoInfoHeader vid = new VideoInfoHeader();
							Marshal.PtrToStructure(wm.pbFormat, vid);
							// Set the cropping and rescaling to that of original bitmap
							vid.SrcRect = new Rectangle(0, 0, m_bih.Width, m_bih.Height);
							vid.TargetRect = new Rectangle(0, 0, m_bih.Width, m_bih.Height);
							// Change the sizes
							BitmapInfoHeader bi = vid.BmiHeader;
							// BitmapInfoHeader is a reference type (fields of that type are set to
							// null above), so these edits change the header inside vid.
							bi.Width = m_bih.Width;
							bi.Height = m_bih.Height;

							// Now set the media type
							Marshal.StructureToPtr(vid, wm.pbFormat, false);
							((IWMMediaProps)ppConfig).SetMediaType(ref wm);
						}
						finally
						{
							// The buffer is freed only after SetMediaType has consumed the edited
							// format.
							Marshal.FreeCoTaskMem(mediaTypeBuffer);
						}
						// An edited config counts only once it is added back. The old stream
						// number is removed first so the profile never holds two streams with one
						// number.
						pProfile.RemoveStreamByNumber((ushort)i);
						pProfile.AddStream(ppConfig);
					}
				}

				// Getting an unmanaged pointer for it
				IntPtr ptr = Marshal.GetComInterfaceForObject(pProfile, typeof(IWMProfile));
				var ifs = ((IConfigAsfWriter)baseFilter);
				
				// .. and configuring
				ifs.ConfigureFilterUsingProfile(ptr);
				
				Marshal.ThrowExceptionForHR(hr);
			}
			catch (Exception e)
			{
				// Failures while building the profile are written to the console only, and the
				// filter is still returned with whatever configuration it has.
				Console.WriteLine(e);
			}

			return baseFilter;
		}

		/// <summary>
		/// Get a video software compressor
		/// </summary>
		/// <param name="sName"></param>
		/// <returns></returns>
		private IBaseFilter GetVideoCompressor(string sName)
		{
			IBaseFilter ret = null;

			// The first compressor whose friendly name matches exactly wins. Binding the moniker
			// creates a new filter instance, and null is returned when no name matches.
			DsDevice[] capDevices = DsDevice.GetDevicesOfCat( FilterCategory.VideoCompressorCategory);

			for (int i = 0; i < capDevices.Length; i++)
			{
				if (capDevices[i].Name == sName)
				{
					Guid gbf = typeof(IBaseFilter).GUID;
					object boundObject;
					capDevices[i].Mon.BindToObject(null, null, ref gbf, out boundObject);
					ret = boundObject as IBaseFilter;
					break;
				}
			}
			return ret;
		}		

		/// <summary>
		/// Get an audio software compressor
		/// </summary>
		/// <param name="sName"></param>
		/// <returns></returns>
		private IBaseFilter GetAudioCompressor(string sName)
		{
			IBaseFilter ret = null;

			// Same lookup as GetVideoCompressor, over the audio compressor category.
			DsDevice[] capDevices = DsDevice.GetDevicesOfCat(FilterCategory.AudioCompressorCategory);

			for (int i = 0; i < capDevices.Length; i++)
			{
				if (capDevices[i].Name == sName)
				{
					Guid gbf = typeof(IBaseFilter).GUID;
					object boundObject;
					capDevices[i].Mon.BindToObject(null, null, ref gbf, out boundObject);
					ret = boundObject as IBaseFilter;
					break;
				}
			}
			return ret;
		}

		/// <summary>
		/// CloseInterfaces.  Releases all the interface objects we have (which hopefully will kill the ASF/AVI Mux threads!)
		/// </summary>
		private void CloseInterfaces()
		{
			// Stop the graph
			try
			{
			// The graph is stopped before anything is released, so streaming threads are out of
			// the filters first. A failed Stop is ignored so that release always goes ahead.
			if (m_mediaCtrl != null)
			{
				int hr = m_mediaCtrl.Stop();
				m_bRunning = false;
			}
			}
			catch { }
			// The table entry refers to the graph, so it is removed before the graph is released.
			if (m_rot != null)
			{
				m_rot.Dispose();
				m_rot = null;
			}

			if (ipin != null)
			{
				Marshal.ReleaseComObject(ipin);
				ipin = null;
			}
			if (iapin != null)
			{
				Marshal.ReleaseComObject(iapin);
				iapin = null;
			}
			// Each field is nulled after release, so a repeated call skips what is already gone.
			if (m_FilterGraph != null)
			{
				Marshal.ReleaseComObject(m_FilterGraph);
				m_FilterGraph = null;
			}
			if (capFilter != null)
			{
				Marshal.ReleaseComObject(capFilter);
				capFilter = null;
			}

			if (muxer != null)
			{
				Marshal.ReleaseComObject(muxer);
				muxer = null;
			}

			if (capGraph != null)
			{
				Marshal.ReleaseComObject(capGraph);
				capGraph = null;
			}

			if (audioSourceFilter != null)
			{
				Marshal.ReleaseComObject(audioSourceFilter);
				audioSourceFilter =null;
			}
			if (videoSourceFilter != null)
			{
				Marshal.ReleaseComObject(videoSourceFilter);
				videoSourceFilter = null;
			}
			if (acompressor != null)
			{
				Marshal.ReleaseComObject(acompressor);
				acompressor = null;
			}
			if (sink != null)
			{
				Marshal.ReleaseComObject(sink);
				sink = null;
			}
			if (compressor != null)
			{
				Marshal.ReleaseComObject(compressor);
				compressor = null;
			}
			if (acmWrapper != null)
			{
				Marshal.ReleaseComObject(acmWrapper);
				acmWrapper = null;
			}
			if (fileWriter != null)
			{
				Marshal.ReleaseComObject(fileWriter);
				fileWriter = null;
			}
			if (m_videoCallback != null)
			{
				m_videoCallback = null;
			}
		}


		/// <summary>
		/// the name for the trace logging tag.
		/// </summary>
		public static readonly string TraceDescription = "Export";

		/// <summary>
		/// a callback for the generic source filter
		/// </summary>
		public class GenericSampleProvider : IDisposable, IGenericSampleCB
		{
			// Some globals
			const long TICKS = UNIT;
			private string m_id = null;

			/// <summary>
			/// Three events link the producer and the filter. The callback sets samplemre when a
			/// sample buffer is waiting. SetNextData sets mre once the data is stored. The callback
			/// sets writeComplete after copying it. The auto-reset events release one waiter per
			/// signal, which keeps one sample per exchange.
			/// </summary>
			private AutoResetEvent writeComplete = new AutoResetEvent(false);
			private ManualResetEvent mre = new ManualResetEvent(false);
			private AutoResetEvent samplemre = new AutoResetEvent(false);
			private Byte[] m_data = null;
			private double m_start = 0.0;
			private double m_end = 0.0;

			private double m_startOffset = -1;
			private double m_endOffset = -1;

			private double m_stopTime = -1;

			private double m_tpf = 0.04;
			private int m_Bps = 0;

			private bool m_bStop = false;

			private int lastKeyFrame = 0;


			/// <summary>
			/// creates a GenericSampleProvider with the tag 'id'
			/// </summary>
			/// <param name="id"></param>
			public GenericSampleProvider(string id)
			{
				Trace.WriteLine("Created provider: " + id, MediaWriter.TraceDescription);
				m_id = id;
			}

			/// <summary>
			/// sets the next sample to be fed to the filter
			/// </summary>
			/// <param name="data"></param>
			/// <param name="start"></param>
			/// <param name="end"></param>
			/// <returns></returns>
			public bool SetNextData(Byte[] data, double start, double end)
			{
				// Handshake with SampleCallback, which runs on the filter's streaming thread: wait
				// up to 30 s for the filter to ask for a sample. On timeout, false is returned and
				// nothing is stored, so the caller still owns this sample and may offer it again.
				if (!samplemre.WaitOne(30000, false))
				{
					return false; // Timeout
				}
				// Data and times are stored before mre is set, so the callback that wakes on mre
				// reads this sample and not the previous one.
				m_data = data;
				m_start = start;
				m_end = end;
				
				mre.Set();
				// The array is only referenced here until SampleCallback copies it into the media
				// sample, so the caller should not change it before true is returned. False after
				// 10 s means the callback has not reported the copy.
				if (!writeComplete.WaitOne(10000, false))
				{
					return false; // Timeout
				}
				return true;
			}

			/// <summary>
			/// STOP NOW
			/// </summary>
			public bool RequestStop
			{
				get { return m_bStop; }
				// Setting either stop state signals both mre and samplemre, so a producer blocked
				// in SetNextData and a callback blocked waiting for data both wake and see
				// m_bStop.
				set
				{
					m_bStop = value; 
					mre.Set();
					samplemre.Set();
				}
			}

			public void Dispose()
			{

			}

			/// <summary>
			/// called by the source filter when a sample is requested.
			/// </summary>
			/// <param name="pSample">the sample to return via COM interface.</param>
			/// <returns></returns>
			public int SampleCallback(IMediaSample pSample)
			{
				// The priority change stays on the filter's streaming thread after this call
				// returns.
				Thread.CurrentThread.Priority = ThreadPriority.Lowest;
				int hr = 0;
				try
				{
					IntPtr ip;
					hr = pSample.GetPointer(out ip);
					if (hr >= 0)
					{
						int size = pSample.GetSize();
						// A negative m_stopTime disables the cutoff. Once the end time of the last
						// stored sample reaches it, every further callback returns at once without
						// signalling samplemre, so SetNextData then waits out its 30 s timeout.
						if (m_stopTime >= 0 && m_end >= m_stopTime)
						{
							return 0;
						}
						//fill buffer here
						samplemre.Set();
						// The wait is cut into 1 s slices so a stop request is noticed within
						// about a second even when no data arrives.
						while (!mre.WaitOne(1000, false))
						{
							if (m_bStop)
							{
								// On stop the sample is handed back empty, with a zero data
								// length.
								pSample.SetActualDataLength(0);
								return 0;
							}
						}
						if (m_bStop)
						{
							pSample.SetActualDataLength(0);
							return 0;
						}
						// Times are kept in seconds and converted to 100 ns units: a start of 1.5
						// s becomes 15,000,000.
						hr = pSample.SetTime(new DsLong((long)(m_start * UNIT)), new DsLong((long)(m_end * UNIT)));
						pSample.SetMediaTime(new DsLong((long)(m_start * UNIT)), new DsLong((long)(m_end * UNIT)));
						if (m_data != null && m_data.Length > 0)
						{
							// Data larger than the sample buffer is logged and dropped. This path
							// returns before writeComplete is set, so the matching SetNextData
							// returns false after its 10 s wait.
							if (m_data.Length > size)
							{
								Trace.WriteLine("Buffer size too small: " + m_id, MediaWriter.TraceDescription);
								mre.Reset();
								return 0;
							}

							Marshal.Copy(m_data, 0, ip, m_data.Length);

							// For some reason the valid data length must be set.  Doing this makes the index and the timings
							// work properly.
							pSample.SetActualDataLength(m_data.Length);
							Trace.WriteLine(string.Format("{0}:({1}->{2}) = {3}", m_id, m_start, m_end, m_data.Length), 
								MediaWriter.TraceDescription);
							Trace.Flush();
						}
						else
						{
							// A null or empty array still produces a timestamped sample, with zero
							// valid bytes.
							pSample.SetActualDataLength(0);
							Trace.WriteLine(string.Format("{0}:({1}->{2}) = {3}", m_id, m_start, m_end, "Empty"), 
								MediaWriter.TraceDescription);
							Trace.Flush();
						}
						// mre is reset before writeComplete is set, so the next callback blocks
						// until SetNextData supplies fresh data.
						mre.Reset();
						writeComplete.Set();
						Application.DoEvents();
					}
				}
				catch (Exception e) { Trace.WriteLine(e.Message, MediaWriter.TraceDescription); }
				finally
				{
					// The finally block releases the sample's COM wrapper on every path, including
					// the early returns inside the try block.
					Marshal.ReleaseComObject(pSample);
				}
				if (m_bStop)
				{
					Console.WriteLine(m_id + ": Stop");
					return 0;
				}
				return 0;
			}
		}

		/// <summary>
		/// some media types recognized by DirectShow
		/// </summary>
		public sealed class MediaTypes
		{
			private MediaTypes() { }

			/* ---------------------------------------------------------------------
			 * Direct Show Formats, not ASF formats
			 * --------------------------------------------------------------------- */
			public static Guid MEDIASUBTYPE_I420	 { get { return new Guid(0x30323449, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71); } }
			public static Guid MEDIASUBTYPE_IYUV	 { get { return new Guid (0x56555949, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71); } }
			public static Guid MEDIASUBTYPE_RGB1	 { get { return new Guid (0xe436eb78, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB24	 { get { return new Guid (0xe436eb7d, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB32	 { get { return new Guid (0xe436eb7e, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB4	 { get { return new Guid (0xe436eb79, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB555	 { get { return new Guid (0xe436eb7c, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB565	 { get { return new Guid (0xe436eb7b, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_RGB8	 { get { return new Guid (0xe436eb7a, 0x524f, 0x11ce, 0x9f, 0x53, 0x00, 0x20, 0xaf, 0x0b, 0xa7, 0x70);} }
			public static Guid MEDIASUBTYPE_UYVY	 { get { return new Guid (0x59565955, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid MEDIASUBTYPE_VIDEOIMAGE	 { get { return new Guid (0x1d4a45f2, 0xe5f6, 0x4b44, 0x83, 0x88, 0xf0, 0xae, 0x5c, 0x0e, 0x0c, 0x37);} }
			public static Guid MEDIASUBTYPE_YUY2	 { get { return new Guid (0x32595559, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid MEDIASUBTYPE_YV12	 { get { return new Guid (0x31313259, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid MEDIASUBTYPE_YVU9	 { get { return new Guid (0x39555659, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid MEDIASUBTYPE_YVYU	 { get { return new Guid (0x55595659, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }


			/* ---------------------------------------------------------------------
			 * Windows Media formats and subtypes
			 * --------------------------------------------------------------------- */
			public static Guid WMFORMAT_MPEG2Video	 { get { return new Guid (0xe06d80e3, 0xdb46, 0x11cf, 0xb4, 0xd1, 0x00, 0x80, 0x5f, 0x6c, 0xbb, 0xea);} }
			public static Guid WMFORMAT_Script	 { get { return new Guid (0x5c8510f2, 0xdebe, 0x4ca7, 0xbb, 0xa5, 0xf0, 0x7a, 0x10, 0x4f, 0x8d, 0xff);} }
			public static Guid WMFORMAT_VideoInfo	 { get { return new Guid (0x05589f80, 0xc356, 0x11ce, 0xbf, 0x01, 0x00, 0xaa, 0x00, 0x55, 0x59, 0x5a);} }
			public static Guid WMFORMAT_WaveFormatEx { get { return new Guid (0x05589f81, 0xc356, 0x11ce, 0xbf, 0x01, 0x00, 0xaa, 0x00, 0x55, 0x59, 0x5a);} }
			public static Guid WMFORMAT_WebStream	 { get { return new Guid (0xda1e6b13, 0x8359, 0x4050, 0xb3, 0x98, 0x38, 0x8e, 0x96, 0x5b, 0xf0, 0x0c);} }

			public static Guid WMMEDIASUBTYPE_ACELPnet { get { return new Guid (0x00000130, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_Base		 { get { return new Guid (0x00000000, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_DRM			 { get { return new Guid (0x00000009, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_MP3			 { get { return new Guid (0x00000050, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_MP43		 { get { return new Guid (0x3334504D, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_MP4S		 { get { return new Guid (0x5334504D, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_MPEG2_VIDEO { get { return new Guid (0xe06d8026, 0xdb46, 0x11cf, 0xb4, 0xd1, 0x00, 0x80, 0x5f, 0x6c, 0xbb, 0xea);} }
			public static Guid WMMEDIASUBTYPE_MSS1		 { get { return new Guid (0x3153534D, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_MSS2		 { get { return new Guid (0x3253534D, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_PCM			 { get { return new Guid (0x00000001, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WebStream	 { get { return new Guid (0x776257d4, 0xc627, 0x41cb, 0x8f, 0x81, 0x7a, 0xc7, 0xff, 0x1c, 0x40, 0xcc);} }
			public static Guid WMMEDIASUBTYPE_WMAudio_Lossless	{ get { return new Guid (0x00000163, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMAudioV2		 { get { return new Guid (0x00000161, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			/// <summary>
			/// WMAudioV2, WMAudioV7 and WMAudioV8 return the same GUID, so comparing against one of
			/// them matches all three.
			/// </summary>
			public static Guid WMMEDIASUBTYPE_WMAudioV7		 { get { return new Guid (0x00000161, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMAudioV8		 { get { return new Guid (0x00000161, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMAudioV9		 { get { return new Guid (0x00000162, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMSP1		 { get { return new Guid (0x0000000a, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMV1		 { get { return new Guid (0x31564d57, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMV2		 { get { return new Guid (0x32564d57, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMV3		 { get { return new Guid (0x33564d57, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIASUBTYPE_WMVP		 { get { return new Guid (0x50564d57, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }

			/* ---------------------------------------------------------------------
			 * Windows Media major types
			 * --------------------------------------------------------------------- */
			public static Guid WMMEDIATYPE_Audio			 { get { return new Guid (0x73647561, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIATYPE_FileTransfer	 { get { return new Guid (0xd9e47579, 0x930e, 0x4427, 0xad, 0xfc, 0xad, 0x80, 0xf2, 0x90, 0xe4, 0x70);} }
			public static Guid WMMEDIATYPE_Image			 { get { return new Guid (0x34a50fd8, 0x8aa5, 0x4386, 0x81, 0xfe, 0xa0, 0xef, 0xe0, 0x48, 0x8e, 0x31);} }
			public static Guid WMMEDIATYPE_Script		 { get { return new Guid (0x73636d64, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMMEDIATYPE_Text			 { get { return new Guid (0x9bba1ea7, 0x5ab2, 0x4829, 0xba, 0x57, 0x09, 0x40, 0x20, 0x9b, 0xcf, 0x3e);} }
			public static Guid WMMEDIATYPE_Video			 { get { return new Guid (0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);} }
			public static Guid WMSCRIPTTYPE_TwoStrings	 { get { return new Guid (0x82f38a70, 0xc29f, 0x11d1, 0x97, 0xad, 0x00, 0xa0, 0xc9, 0x5e, 0xa8, 0x50);} }
		}


		/// <summary>
		/// all possible presets: specifies both format and pipeline.
		/// </summary>
		public enum OutputPreset { FLV_FFDSHOW_LAME, FLV_FFDSHOW_MP3, MP4_FFDSHOW_AAC, MKV_FFDSHOW_ADPCM, MKV_FFDSHOW_MP3, AVI_MP42_PCM, AVI_FFDSHOW_ADPCM, AVI_FFDSHOW_MP3, AVI_MJPEG_PCM, WMV, AUDIO_ONLY_WAV, AUDIO_ONLY_MP3,
			// LanleNo's names, one per export format
			DV2 = AVI_MP42_PCM, AVI_QT = AVI_MJPEG_PCM, MKV = MKV_FFDSHOW_MP3, MP4_I = MP4_FFDSHOW_AAC, FLV = FLV_FFDSHOW_LAME, WAV = AUDIO_ONLY_WAV, MP3 = AUDIO_ONLY_MP3 };
		/// <summary>
		/// official representation of WMVCORE.DLL version for WMCreateProfileManager
		/// </summary>
		public enum WMT_VERSION
		{
			/// <summary>
			/// Windows Media Encoder 4.0
			/// </summary>
			WMT_VER_4_0 = 262144,
			/// <summary>
			/// Format used in DirectX 7.
			/// </summary>
			WMT_VER_7_0 = 458752,
			/// <summary>
			/// Windows Media Encoder 7.0
			/// </summary>
			WMT_VER_8_0 = 524288,
			/// <summary>
			/// Format used in DirectX 9 and Windows Media Encoder 8.0 and later. This format contains performance improvements, 
			/// SMPTE timecode support, and other new features. This format is used by default in the programming interface.
			/// </summary>
			WMT_VER_9_0 = 589824
		}
		/// <summary>
		/// best description of the WM_MEDIA_TYPE structure, used to set, and get the properties of a stream.
		/// </summary>
		public struct WM_MEDIA_TYPE
		{
			/// <summary>
			/// The media Guid
			/// </summary>
			public Guid majortype;
			/// <summary>
			/// The data type internal to the media Guid
			/// </summary>
			public Guid subtype;
			/// <summary>
			/// True if all samples will be the same fixed size
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public bool bFixedSizeSamples;
			/// <summary>
			/// True if there will be any temporal compression
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public bool bTemporalCompression;
			/// <summary>
			/// Size of unit sample data.
			/// </summary>
			public uint lSampleSize;
			/// <summary>
			/// Format type Guid.
			/// </summary>
			public Guid formattype;
			/// <summary>
			/// IUnknown interface
			/// </summary>
			public IntPtr pUnk;
			/// <summary>
			/// Size of format to read to
			/// </summary>
			public uint cbFormat;
			/// <summary>
			/// Pointer to actual format data (may be cast as WAVEFORMATEX, VIDEOINFOHEADER, etc)
			/// </summary>
			public IntPtr pbFormat;
		}
	}





}
