/*
 * Wraps a DirectShow filter graph that opens one media file, swaps its video renderer for a null
 * renderer and copies single RGB24 frames into a managed buffer on demand, plus static helpers
 * that probe files, take preview images and take snapshots with separate graphs or IMediaDet. The
 * constructor probes the file through GetFileProperties, whose nested VideoFileInfo turns
 * connection media types into size, frame rate, pixel ratio and audio format. It then builds its
 * own graph, works out timing and output frame size, pauses and tests whether seeks land exactly.
 * Frames move in a fixed handshake: RequestNewFrame arms the copy, the grabber callback reaches
 * BufferCB, CurrentVideoFrameDataUpdated turns true, and reading CurrentVideoFrameData clears it
 * again. Status changes go through one setter that notifies subscribers, and Close, the Position
 * setter and the event accessors all lock this instance.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using DirectShowLib;
using DirectShowLib.Utils;
using DirectShowLib.SBE;
using DirectShowLib.DES;

namespace MediaCore
{
    /// <summary>
    /// Provides DirectShow media capabilities
    /// </summary>
    public class MediaPlayer
    {
        #region Structures
        /// <summary>
        /// Provides simple accessibility to media properties
        /// </summary>
        [DefaultProperty("File")]
        public class VideoFileInfo
        {
            #region Member Variables
            /// <summary>
            /// Member storage for <see cref="AudioProperties"/>
            /// </summary>
            public WaveFormatEx AudioProperties = null;


            /// <summary>
            /// Private storage for <see cref="File"/> property
            /// </summary>
            private string m_sFilename = "";
            /// <summary>
            /// Private storage for <see cref="Dimensions"/> property
            /// </summary>
            private Size m_szDim = Size.Empty;
            /// <summary>
            /// Private storage for <see cref="Duration"/> property
            /// </summary>
            private double m_dDuration = 0f;
            /// <summary>
            /// Private storage for <see cref="Date"/> property
            /// </summary>
            private DateTime m_dDate = DateTime.MinValue;
            /// <summary>
            /// Private storage for <see cref="FrameRate"/> property
            /// </summary>
            private double m_dFrameRate = 0f;
            /// <summary>
            /// Private storage for <see cref="Interlaced"/> property
            /// </summary>
            private bool m_bInterlaced = false;
            /// <summary>
            /// Private storage for <see cref="AudioSampleRate"/> property
            /// </summary>
            private int m_nSampleRate = 0;
            /// <summary>
            /// Private storage for <see cref="AudioChannels"/> property
            /// </summary>
            private int m_nChannels = 0;
            /// <summary>
            /// Private storage for <see cref="VideoGUID"/> property
            /// </summary>
            private string m_sVideoGUID = "";
            /// <summary>
            /// Private storage for <see cref="AudioGUID"/> property
            /// </summary>
            private string m_sAudioGUID = "";
            /// <summary>
            /// Private storage for <see cref="PixelAspectRatio"/> property
            /// </summary>
            private double m_dPixelAspectRatio = 1f;
            #endregion

            /// <summary>
            /// Initializes a new instance of the <see cref="VideoFileInfo"/> class.
            /// </summary>
            /// <param name="frameRate">The frame rate.</param>
            /// <param name="duration">The duration.</param>
            /// <param name="vidMediaType">Type of the vid media.</param>
            /// <param name="audioMediaType">Type of the audio media.</param>
            public VideoFileInfo(double frameRate, double duration, AMMediaType vidMediaType, AMMediaType audioMediaType)
            {
                // The frameRate and duration arguments are only starting values: ProcessMediaType
                // overwrites FrameRate whenever a video header carries a positive AvgTimePerFrame,
                // and GetFileProperties passes 0 for both and sets Duration afterwards. The video
                // type is processed before the audio type, and each call fills only the fields its
                // format block matches, so passing two video types would let the second overwrite
                // the first.
                FrameRate = frameRate;
                Duration = duration;
                ProcessMediaType(vidMediaType);
                ProcessMediaType(audioMediaType);
            }

            /// <summary>
            /// Initializes a new, empty instance of the <see cref="VideoFileInfo"/> class.
            /// </summary>
            public VideoFileInfo()
            {
            }

            #region Private
            /// <summary>
            /// Subtype GUIDs matched by IsDVFormat. Only streams whose subtype is in this list take
            /// the XPelsPerMeter/YPelsPerMeter and DefaultWidescreenDV path for the pixel aspect
            /// ratio; other VideoInfo2 streams use PictAspectRatioX/Y instead.
            /// </summary>
            Guid[] dvGuids = new Guid[] {
                new Guid("{64737664-0000-0010-8000-00aa00389b71}"),
                new Guid("{44565344-0000-0010-8000-00aa00389b71}"),
                new Guid("{64763235-0000-0010-8000-00aa00389b71}"),
                new Guid("{44563235-0000-0010-8000-00aa00389b71}"),
                new Guid("{64763530-0000-0010-8000-00aa00389b71}"),
                new Guid("{44563530-0000-0010-8000-00aa00389b71}")
            };

            /// <summary>
            /// Linear scan of dvGuids; CompareTo returns 0 only for an identical GUID, so the match
            /// is exact, with no masking of any part of the subtype.
            /// </summary>
            private bool IsDVFormat(Guid guid)
            {
                foreach(Guid g in dvGuids)
                {
                    if (guid.CompareTo(g) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Registry path shared by every VideoFileInfo instance, built once by PopulateKey and
            /// then reused; it stays null until the first read of DefaultWidescreenDV or
            /// ForceInterlaced succeeds in building it.
            /// </summary>
            static string sm_key = null;

            /// <summary>
            /// Builds the registry key path.
            /// </summary>
            private static void PopulateKey()
            {
                // Builds the path Software\<company>\<title> from the entry assembly's
                // AssemblyCompany and AssemblyTitle attributes. Indexing [0] throws when either
                // attribute is absent, and sm_key then stays null; the callers catch that and fall
                // back to their defaults, so the path is attempted again on the next read.
                if (sm_key == null)
                {
                    Assembly a = Assembly.GetEntryAssembly();
                    string company = (a.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0] as AssemblyCompanyAttribute).Company;
                    string productName = (a.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute).Title;

                    sm_key = string.Format(@"Software\{0}\{1}", company, productName);
                }
            }

            /// <summary>
            /// Gets a value indicating whether [default widescreen DV].
            /// </summary>
            /// <value><c>true</c> if [default widescreen DV]; otherwise, <c>false</c>.</value>
            private bool DefaultWidescreenDV
            {
                // Reads DefaultWidescreenDV from HKEY_CURRENT_USER under sm_key\DecoderSettings;
                // the setting counts as true only when it equals 1. A missing key makes OpenSubKey
                // return null so the chained call throws, and a non-integer value makes the cast
                // throw; both land in the empty catch, so the property answers true whenever the
                // setting cannot be read.
                get
                {
                    int val;

                    try
                    {
                        if (sm_key == null) 
                            PopulateKey();
                        Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sm_key).OpenSubKey("DecoderSettings");
                        // GetValue with a default returns 1 when the key exists but holds no value
                        // of this name, so an existing but empty DecoderSettings key also means
                        // widescreen.
                        val = (int)regKey.GetValue("DefaultWidescreenDV", 1);
                        return (val == 1);
                    }
                    catch
                    {
                    }
                    return true;
                }
            }

            /// <summary>
            /// Gets a value indicating whether [force interlaced].
            /// </summary>
            /// <value><c>true</c> if [force interlaced]; otherwise, <c>false</c>.</value>
            private bool ForceInterlaced
            {
                // Same lookup as DefaultWidescreenDV but for ForceInterlaced, with the opposite
                // fallback: a missing key, missing value or unreadable setting yields false, and
                // only a stored 1 yields true. The registry is read anew on every access, so a
                // change takes effect for the next media type processed.
                get
                {
                    int val;

                    try
                    {
                        if (sm_key == null)
                            PopulateKey();
                        Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(sm_key).OpenSubKey("DecoderSettings");
                        // An absent value name inside an existing key reads as 0 and so as false.
                        val = (int)regKey.GetValue("ForceInterlaced", 0);
                        return (val == 1);
                    }
                    catch
                    {
                    }
                    return false;
                }
            }

            /// <summary>
            /// Processes the type of the media.
            /// </summary>
            /// <param name="amt">The amt.</param>
            private void ProcessMediaType(AMMediaType amt)
            {
                // A null type or one with no format block leaves every field at its current value,
                // which is how an empty AMMediaType from GetFileProperties for an unconnected pin
                // is skipped. The branch is chosen by formatType alone; a format type not listed
                // here also changes nothing.
                if (amt != null && amt.formatPtr != IntPtr.Zero)
                {
                    if (amt.formatType == FormatType.VideoInfo)
                    {
                        // The format block is copied into a managed VideoInfoHeader; Math.Abs is
                        // needed because a negative biHeight marks a top-down bitmap, and
                        // Dimensions must hold the positive size either way.
                        VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(amt.formatPtr, typeof(VideoInfoHeader));

                        this.Dimensions = new Size(Math.Abs(v.BmiHeader.Width), Math.Abs(v.BmiHeader.Height));
                        // VideoGUID is the first four bytes of the subtype read as ASCII, followed
                        // by the full GUID in braces. Guid.ToByteArray stores the first 32-bit
                        // field low byte first, so those four characters come from that field in
                        // memory order. The MediaPlayer constructor compares this whole string
                        // against a literal to choose its timing method.
                        byte[] ba = amt.subType.ToByteArray();
                        string sDataFormat = Encoding.ASCII.GetString(ba, 0, 4);
                        this.VideoGUID = sDataFormat + " {" + amt.subType.ToString() + "}";

                        // AvgTimePerFrame is in 100-nanosecond units, so TICKS divided by it gives
                        // frames per second, rounded to two places: 400,000 gives 25.00 and
                        // 333,667 gives 29.97. A zero or negative value keeps the frame rate
                        // passed to the constructor.
                        if (v.AvgTimePerFrame > 0)
                        {
                            this.FrameRate = Math.Round(TICKS / (double)v.AvgTimePerFrame, 2);
                        }

                        // The VideoInfo header carries no interlace flags, so in this branch only
                        // the ForceInterlaced registry setting can mark the stream interlaced.
                        if (ForceInterlaced)
                            this.Interlaced = true;

                        if (IsDVFormat(amt.subType))
                        {
                            // For the listed subtypes the ratio comes from the bitmap header's
                            // resolution fields as Y over X; with X 45 and Y 64 it is 64/45, about
                            // 1.422. Only when either field is zero or negative does the registry
                            // setting decide, and with DefaultWidescreenDV false the ratio stays
                            // at its previous value, 1 for a new instance.
                            if (v.BmiHeader.XPelsPerMeter > 0 && v.BmiHeader.YPelsPerMeter > 0)
                            {
                                this.PixelAspectRatio = (double)v.BmiHeader.YPelsPerMeter / (double)v.BmiHeader.XPelsPerMeter;
                            }
                            else if (DefaultWidescreenDV)
                            {
                                this.PixelAspectRatio = 64.0 / 45.0;
                            }
                        }
                    }
                    else if (amt.formatType == FormatType.VideoInfo2 || amt.formatType == FormatType.Mpeg2Video)
                    {
                        // VideoInfo2 and MPEG-2 video format blocks both begin with a
                        // VideoInfoHeader2, so one read serves both format types.
                        VideoInfoHeader2 v = (VideoInfoHeader2)Marshal.PtrToStructure(amt.formatPtr, typeof(VideoInfoHeader2));

                        this.Dimensions = new Size(Math.Abs(v.BmiHeader.Width), Math.Abs(v.BmiHeader.Height));
                        // Bit 0 of InterlaceFlags sets Interlaced here, replacing any earlier
                        // value; ForceInterlaced below can still turn it on but never off.
                        this.Interlaced = (((int)v.InterlaceFlags) & 1) > 0;
                        byte[] ba = amt.subType.ToByteArray();
                        string sDataFormat = Encoding.ASCII.GetString(ba, 0, 4);
                        this.VideoGUID = sDataFormat + " {" + amt.subType.ToString() + "}";
                        if (v.AvgTimePerFrame > 0)
                        {
                            this.FrameRate = Math.Round(TICKS / (double)v.AvgTimePerFrame, 2);
                        }

                        if (ForceInterlaced)
                            this.Interlaced = true;

                        if (IsDVFormat(amt.subType))
                        {
                            if (v.BmiHeader.XPelsPerMeter > 0 && v.BmiHeader.YPelsPerMeter > 0)
                            {
                                this.PixelAspectRatio = (double)v.BmiHeader.YPelsPerMeter / (double)v.BmiHeader.XPelsPerMeter;
                            }
                            else if (DefaultWidescreenDV)
                            {
                                this.PixelAspectRatio = 64.0 / 45.0;
                            }
                        }
                        else if (v.PictAspectRatioX > 0 && v.PictAspectRatioY > 0)
                        {
                            // For other streams the pixel ratio is the picture aspect divided by
                            // the frame's width over height. A 720×576 frame flagged 16:9 has
                            // frameAspect 1.25 and imageAspect about 1.778, so the ratio is about
                            // 1.422. Without a positive picture aspect the ratio keeps its
                            // previous value.
                            double frameAspect = (double)this.Dimensions.Width / (double)this.Dimensions.Height;
                            double imageAspect = (double)v.PictAspectRatioX / (double)v.PictAspectRatioY;

                            PixelAspectRatio = (imageAspect / frameAspect);
                        }
                    }
                    else if (amt.formatType == FormatType.WaveEx || amt.formatType == FormatType.Mpeg2Audio)
                    {
                        // Mpeg2Audio blocks are read through the same WaveFormatEx layout, so only
                        // their leading fields are used. PtrToStructure returns a new managed
                        // object, so the corrections below change only that copy and not the
                        // graph's format block.
                        WaveFormatEx w = (WaveFormatEx)Marshal.PtrToStructure(amt.formatPtr, typeof(WaveFormatEx));

                        // correct errant values
                        if ((w.wBitsPerSample < 8) || (w.wBitsPerSample > 16))
                        {
                            w.wBitsPerSample = 16;
                        }

                        // nBlockAlign is reset to bytes per sample times channels when it is below
                        // that product or above 4; with 2 channels at 16 bits the only value kept
                        // is 4, and a 6-channel 16-bit stream always has its block align
                        // recomputed as 12.
                        if ((w.nBlockAlign < (w.nChannels * (w.wBitsPerSample / 8))) || (w.nBlockAlign > 4))
                        {
                            w.nBlockAlign = (short)(w.wBitsPerSample / 8 * w.nChannels);
                        }

                        // The byte rate is recomputed from the corrected values and the tag forced
                        // to PCM with no extra bytes, so AudioProperties describes uncompressed
                        // PCM whatever the stream's subtype: 48,000 Hz, 2 channels and 16 bits
                        // give 192,000 bytes per second.
                        w.nAvgBytesPerSec = w.nSamplesPerSec * w.nChannels * (w.wBitsPerSample / 8);
                        w.wFormatTag = (short)0x0001; // force pcm
                        w.cbSize = 0;

                        AudioSampleRate = w.nSamplesPerSec;
                        AudioChannels = w.nChannels;
                        // AudioGUID holds only the braced GUID, without the four-character prefix
                        // that VideoGUID carries.
                        AudioGUID = "{" + amt.subType.ToString() + "}";

                        // AudioProperties is a public field rather than a property, so ToString
                        // leaves it out of its output.
                        AudioProperties = w;
                    }
                }
            }

            #endregion
            #region Accessors
            /// <summary>
            /// Gets or sets the file.
            /// </summary>
            /// <value>The file.</value>
            [Description("Name of video file")]
            [Category("Basic")]
            [ReadOnly(true)]
            public string File
            {
                get
                {
                    return m_sFilename;
                }
                set
                {
                    m_sFilename = value;
                }
            }
            /// <summary>
            /// Gets or sets the dimensions.
            /// </summary>
            /// <value>The dimensions.</value>
            [ReadOnly(true)]
            [Category("Advanced")]
            [Description("Size of video frame")]
            public Size Dimensions
            {
                get
                {
                    return m_szDim;
                }
                set
                {
                    m_szDim = value;
                }
            }
            /// <summary>
            /// Gets or sets the duration.
            /// </summary>
            /// <value>The duration.</value>
            [ReadOnly(true)]
            [Description("Length of video clip")]
            [Category("Basic")]
            public double Duration
            {
                get
                {
                    return m_dDuration;
                }
                set
                {
                    m_dDuration = value;
                }
            }
            /// <summary>
            /// Gets or sets the date.
            /// </summary>
            /// <value>The date.</value>
            [ReadOnly(true)]
            [Category("Basic")]
            [Description("Creation date")]
            public DateTime Date
            {
                get
                {
                    return m_dDate;
                }
                set
                {
                    m_dDate = value;
                }
            }
            /// <summary>
            /// Gets or sets the frame rate.
            /// </summary>
            /// <value>The frame rate.</value>
            [Category("Advanced")]
            [ReadOnly(true)]
            [Description("Rate of video frames")]
            public double FrameRate
            {
                get
                {
                    return m_dFrameRate;
                }
                set
                {
                    m_dFrameRate = value;
                }
            }
            /// <summary>
            /// Gets or sets a value indicating whether this <see cref="VideoFileInfo"/> is interlaced.
            /// </summary>
            /// <value><c>true</c> if interlaced; otherwise, <c>false</c>.</value>
            [Category("Advanced")]
            [ReadOnly(true)]
            [Description("Interlaced")]
            public bool Interlaced
            {
                get
                {
                    return m_bInterlaced;
                }
                set
                {
                    m_bInterlaced = value;
                }
            }
            /// <summary>
            /// Gets or sets the audio sample rate.
            /// </summary>
            /// <value>The audio sample rate.</value>
            [ReadOnly(true)]
            [Category("Advanced")]
            [Description("Audio sample rate")]
            public int AudioSampleRate
            {
                get
                {
                    return m_nSampleRate;
                }
                set
                {
                    m_nSampleRate = value;
                }
            }
            /// <summary>
            /// Gets or sets the number of audio channels.
            /// </summary>
            /// <value>The number of channels.</value>
            [Category("Advanced")]
            [ReadOnly(true)]
            [Description("Number of audio channels")]
            public int AudioChannels
            {
                get
                {
                    return m_nChannels;
                }
                set
                {
                    m_nChannels = value;
                }
            }
            /// <summary>
            /// Gets or sets the video GUID.
            /// </summary>
            /// <value>The STR video GUID.</value>
            [Category("Advanced")]
            [Description("Video compressor GUID")]
            [ReadOnly(true)]
            public string VideoGUID
            {
                get
                {
                    return m_sVideoGUID;
                }
                set
                {
                    m_sVideoGUID = value;
                }
            }
            /// <summary>
            /// Gets or sets the audio GUID.
            /// </summary>
            /// <value>The STR audio GUID.</value>
            [Description("Audio compressor GUID")]
            [ReadOnly(true)]
            [Category("Advanced")]
            public string AudioGUID
            {
                get
                {
                    return m_sAudioGUID;
                }
                set
                {
                    m_sAudioGUID = value;
                }
            }
            /// <summary>
            /// Gets or sets the pixel aspect ratio.
            /// </summary>
            /// <value>The pixel aspect ratio.</value>
            [ReadOnly(true)]
            [Description("Pixel Aspect Ratio")]
            [Category("Advanced")]
            public double PixelAspectRatio
            {
                get
                {
                    return m_dPixelAspectRatio;
                }
                set
                {
                    m_dPixelAspectRatio = value;
                }
            }

            #endregion

            /// <summary>
            /// Returns a console string representation
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                // Reflection lists the public members, and only properties with a
                // DescriptionAttribute are printed, each as 'description = value, '. With at least
                // one entry, the trailing ', ' is cut and ' }' appended. When none qualify the
                // string is just '{ ', because its length 2 fails the > 3 test and no closing
                // brace is added. Any reflection or getter exception makes the method return null.
                try
                {
                    string val;
                    // get all defined members
                    // iterate each member
                    // if it is a property
                    // output = name (readable) + "=" + value
                    MemberInfo[] members = this.GetType().GetMembers();
                    val = "{ ";

                    foreach (MemberInfo member in members)
                    {
                        if (member.MemberType == MemberTypes.Property)
                        {
                            DescriptionAttribute[] da = (DescriptionAttribute[])member.GetCustomAttributes(typeof(DescriptionAttribute), false);
                            if (da.Length > 0)
                            {
                                val += da[0].Description + " = " + (member as PropertyInfo).GetValue(this, null) + ", ";
                            }
                        }
                    }

                    if (val.Length > 3)
                    {
                        val = val.Remove(val.Length - 2);
                        val += " }";
                    }

                    return val;
                }
                catch
                {
                }
                return null;
            }
        };
        /// <summary>
        /// Member storage for the <see cref="AudioProperties"/> property
        /// </summary>
        private WaveFormatEx m_audioProps = null;
        #endregion

        #region Members

        #region Equated Instances

        private const int WM_APP = 0x8000;
        /// <summary>
        /// Window message posted to the handle given to the constructor for graph events; WM_APP +
        /// 1 is 0x8001, in the range applications may define for themselves.
        /// </summary>
        private const int WM_GRAPHNOTIFY = WM_APP + 1;
        private const int EC_COMPLETE = 1;
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        /// <summary>
        /// Number of 100-nanosecond DirectShow time units per second; used to turn AvgTimePerFrame
        /// into frames per second and seconds into IMediaSeeking positions.
        /// </summary>
        public const long TICKS = 10000000;

        /// <summary>
        /// Class ID that GetFileProperties uses to add both null renderers to its probe graph.
        /// </summary>
        public static Guid nullRendGuid = new Guid(0xC1F400A4, 0x3F08, 0x11d3, 0x9F, 0x0B, 0x00, 0x60, 0x08, 0x03, 0x9E, 0x37);
        /// <summary>
        /// Class ID of a decoder filter that GetFileProperties adds to its probe graph before
        /// rendering the file.
        /// </summary>
        private static Guid ffdshowAudioDecGuid =  new Guid("0F40E1E5-4F79-4988-B1A9-CC98794E6B55");

        private Guid vidRendGuid = new Guid("70E102B0-5556-11CE-97C0-00AA0055595A");
        private Guid vmr7RendGuid = new Guid("B87BEB7B-8D29-423F-AE4D-6582C10175AC");
        #endregion

        #region Local Private Variables
        //Variables
        IFilterGraph2	    m_objFilterGraph	= null;
        /// <summary>
        /// Every interface field here is a cast of the one object in m_objFilterGraph, made by
        /// SetUpObjects and set back to null by Close.
        /// </summary>
        IBasicVideo		    m_objBasicVideo		= null;
        IMediaEventEx		m_objMediaEventEx	= null;
        IMediaPosition		m_objMediaPosition	= null;
        IMediaControl		m_objMediaControl	= null;
        IMediaFilter        m_objMediaFilter    = null;
        /// <summary>
        /// Last status assigned through the Status property; it records what this class asked the
        /// graph to do and is not read back from the graph.
        /// </summary>
        MediaStatus         m_CurrentStatus     = MediaStatus.None;
        IGraphBuilder		m_objGraphBuilder	= null;
        private IMediaSeeking m_objMediaSeeking = null;
        private ISampleGrabber m_objSampleGrabber = null;
        private ISampleGrabberCB m_objCallback = null;
        /// <summary>
        /// nullVideoRenderer replaces the graph's Video Renderer in the constructor; both renderer
        /// fields are released in Close when set.
        /// </summary>
        private IBaseFilter nullVideoRenderer = null, nullAudioRenderer = null;

        private string m_sFilePath = null;

        /// <summary>
        /// Stream values filled by the constructor. m_cachedFrameWidth and m_cachedFrameHeight are
        /// the output frame size after pixel-aspect scaling and padding to multiples of four, while
        /// the m_original pair keeps the decoded size that BufferCB needs to walk the source rows.
        /// </summary>
        private double m_cachedFrameRate = 0;
        private uint m_cachedFrameCount = 0;
        private uint m_cachedFrameWidth = 0;
        private uint m_cachedFrameHeight = 0;
        private uint m_originalFrameWidth = 0;
        private uint m_originalFrameHeight = 0;
        private double m_cachedTimePerFrame = 0;
        private double m_cachedDuration = 0;
        /// <summary>
        /// Reciprocal of VideoFileInfo.PixelAspectRatio; a value other than 1 rescales
        /// m_cachedFrameWidth by dividing by it.
        /// </summary>
        private double m_dPixelAspectRatio = 1.0;

        /// <summary>
        /// Set by the constructor's midpoint seek test; when true, CanSeekAccurately is false and
        /// StepFrames steps through IVideoFrameStep instead of seeking.
        /// </summary>
        private bool m_bSnapsToKeyFrame = false;
        public int vCount = 0;
        public int aCount = 0;

        /// <summary>
        /// True when either output dimension had to be rounded up to a multiple of four; BufferCB
        /// then copies row by row into the larger buffer.
        /// </summary>
        private bool m_bPadding = false;
        private VideoFileInfo m_vfi = null;

        #region frame grabbing
        /// <summary>
        /// Frame hand-off state: RequestNewFrame sets m_bBufferNextFrame, BufferCB copies one frame
        /// into buffer, stores its time and sets m_bNewVideoDataReady, and reading
        /// CurrentVideoFrameData clears it again. buffer is allocated on the first copy and then
        /// reused, so callers get the same array each time.
        /// </summary>
        private bool m_bNewVideoDataReady = false;
        private double m_dCurrentFrameOffset = double.MinValue;
        private byte[] buffer = null;
        #endregion

        /// <summary>
        /// Running object table entry; Close disposes it when set.
        /// </summary>
        private DsROTEntry m_rot = null;

        /// <summary>
        /// State for the frame-timing scan in the constructor: scanner_OnNewFrame counts video
        /// frames, records the first and latest offsets, and measures the audio byte rate into Bps.
        /// double.MinValue marks lastAudioTimeStamp and Bps as not yet measured.
        /// </summary>
        private SequentialFrameGrabber scanner = null;
        private int scanFrameCount = 0;
        private double last_offset = 0;
        private double prev_offset = 0;
        
        private double first_rec = 0;

        private double lastAudioTimeStamp = double.MinValue;
        private int dataLength = 0;
        private double Bps = double.MinValue;

        private bool m_bIsInterlaced = false;

        private double m_vidOffset = 0;
        #endregion

        private bool m_bBufferNextFrame = false;

        #endregion
        #region Message Pump for Event Notifications
        /// <summary>
        /// RtlMoveMemory copies raw bytes between two unmanaged addresses; the snapshot methods use
        /// it to move pixel data into a locked Bitmap.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void MoveMemory(IntPtr dest, IntPtr src, int size);

        /// <summary>
        /// Handlers called synchronously by the Status setter on every assignment.
        /// </summary>
        private PlayerStateCallback m_statusHandlers = null;
        #endregion

        /// <summary>
        /// <see cref="MediaEvent"/> instance
        /// </summary>
        public IMediaEventEx MediaEvent
        {
            // Gives a window that receives WM_GRAPHNOTIFY access to the graph's events; it is null
            // before the graph is built and after Close.
            get
            {
                return m_objMediaEventEx;
            }
        }

        /// <summary>
        /// Raised whenever the <see cref="Status"/> of the player changes
        /// </summary>
        public event PlayerStateCallback OnStatusChange
        {
            // MethodImplOptions.Synchronized on these instance accessors locks this, the same
            // monitor Close and the Position setter take, so subscribing cannot interleave with
            // those.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_statusHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_statusHandlers -= value;
            }
        }

        #region Constructor/Destructor
        /// <summary>
        /// Create a new MediaPlayer that can be played through directshow
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        /// <param name="messageHandle">Window handle of video window</param>
        /// <param name="isAudioFile">Is the file an audio only (ie. mp3) file</param>
        public MediaPlayer(string filename, IntPtr messageHandle, bool isAudioFile)
        {
            // Construction runs in a fixed order: probe the file with a separate graph, build this
            // graph, add the sample grabber so it is already in the graph when RenderFile connects
            // the streams, swap the video renderer for a null renderer, work out timing and frame
            // size, then pause and test seeking. On a new instance m_statusHandlers is still null,
            // so the Stopped status set by the first Close notifies nobody. Any exception runs
            // Close again and is rethrown, so a half-built graph is released.
            try
            {
                Close();

                int hr = 0;

                m_vfi = null;
                m_audioProps = null;
                m_sFilePath = filename;
                m_bIsInterlaced = false;
                m_dPixelAspectRatio = 1;

                // A failed probe returns null; an empty VideoFileInfo is used instead, so later
                // reads get zero size, zero frame rate and ratio 1 rather than a null reference.
                m_vfi = GetFileProperties(filename) ?? new VideoFileInfo();

                m_audioProps = m_vfi.AudioProperties;

                SetUpObjects();

                // Audio-only files get no sample grabber, so BufferCB is not reached for them and
                // RequestNewFrame has no effect.
                if (!isAudioFile)
                    ConfigureSampleGrabbers();

                hr = m_objGraphBuilder.RenderFile(filename, null);
                if (hr != 0)
                {
                    // Any nonzero result other than the two listed codes throws for every file;
                    // those two codes throw only when isAudioFile is true, so a video file that
                    // returns either of them still opens.
                    if (hr == 0x00040258 || hr == unchecked((int)0x80040256))
                    {
                        if (isAudioFile)
                            throw new Exception("Could not decode audio stream");
                    }
                    else
                    {
                        throw new Exception("Could not decode video stream");
                    }
                }

                #region Remove VideoRenderer to allow file access
                // The graph's default video renderer is found by its name, and its upstream output
                // pin is reconnected to a NullRenderer. Frames still flow through the sample
                // grabber to BufferCB, but no video window is shown. If no filter carries that
                // name, the graph keeps whatever renderer RenderFile chose.
                IBaseFilter videoRenderer = FilterGraphTools.FindFilterByName(m_objGraphBuilder, "Video Renderer");
                if (videoRenderer != null)
                {
                    IPin rendererInput = DsFindPin.ByDirection(videoRenderer, PinDirection.Input, 0);
                    IPin upstream;
                    // upstream is the output pin feeding the renderer; it is kept so the same pin
                    // can be connected to the null renderer after the old filter is removed.
                    hr = rendererInput.ConnectedTo(out upstream);
                    hr = upstream.Disconnect();

                    hr = m_objGraphBuilder.RemoveFilter(videoRenderer);

                    nullVideoRenderer = (IBaseFilter)new NullRenderer();
                    hr = m_objGraphBuilder.AddFilter(nullVideoRenderer, "Null Video Renderer");
                    rendererInput = null;
                    rendererInput = DsFindPin.ByDirection(nullVideoRenderer, PinDirection.Input, 0);
                    hr = upstream.Connect(rendererInput, null);
                }
                #endregion

                #region Get Framerate, Frame Count and Frame Duration
                // Only a stream whose VideoGUID string equals this literal takes the scanning
                // path; every other stream uses the probed frame rate.
                if (m_vfi.VideoGUID == "M4S2 {3253344d-0000-0010-8000-00aa00389b71}")
                {
                    first_rec = 0;
                    scanFrameCount = 0;
                    last_offset = 0;
                    // A separate SequentialFrameGrabber reads the last five seconds of the file,
                    // or from the start when the file is shorter, and reports each video and audio
                    // buffer to scanner_OnNewFrame.
                    scanner = new SequentialFrameGrabber(m_sFilePath, SequentialFrameGrabber.GrabberType.Both, true);
                    scanner.OnNewFrame += new SequentialFrameGrabber.NewRGB24FrameCallback(scanner_OnNewFrame);
                    double dGrabDuration = scanner.Duration - 5;
                    if (dGrabDuration < 0)
                        dGrabDuration = 0;
                    scanner.StartGrab(dGrabDuration);

                    // Fifty waits of 100 ms give the scanner about five seconds, and
                    // Application.DoEvents pumps this thread's message queue during the wait.
                    for (int i = 0; i < 50; i++)
                    {
                        System.Threading.Thread.Sleep(100);

                        Application.DoEvents();
                    }
                    scanner.StopGrab();
                    scanner.Release();

                    // Scan results are used only when the last frame offset is later than the
                    // first, which needs at least two video callbacks. Duration then becomes the
                    // last frame's offset rather than the stream length reported by the graph.
                    if (last_offset > first_rec)
                    {
                        m_cachedDuration = last_offset;

                        if (m_cachedTimePerFrame <= 0)
                        {
                            // The time per frame is the average spacing of the grabbed frames; a
                            // 1-second span over 26 frames (25 gaps) gives 0.04 s.
                            m_cachedTimePerFrame = (last_offset - first_rec) / (double)(scanFrameCount - 1);
                        }

                        // Frame rate is the reciprocal of the average gap, so 0.04 s per frame
                        // gives 25 fps.
                        m_cachedFrameRate = 1.0 / m_cachedTimePerFrame;

                        if (m_audioProps != null)
                        {
                            // When the measured byte rate differs from the header by more than
                            // 1,000 bytes per second, the sample rate is derived from it again:
                            // 176,400 bytes/s with 2 channels of 16 bits gives 176,400 / 4 =
                            // 44,100 Hz. m_audioProps is the same object as m_vfi.AudioProperties,
                            // so FileProperties shows the change too.
                            if (Math.Abs(Bps - m_audioProps.nAvgBytesPerSec) > 1000)
                            {
                                m_audioProps.nSamplesPerSec = (int)Math.Round(Bps / (m_audioProps.nChannels * m_audioProps.wBitsPerSample / 8));
                                m_audioProps.nBlockAlign = (short)((m_audioProps.wBitsPerSample / 8) * m_audioProps.nChannels);
                                m_audioProps.nAvgBytesPerSec = m_audioProps.nSamplesPerSec * m_audioProps.nChannels * (m_audioProps.wBitsPerSample / 8);
                            }
                        }
                    }
                }
                else
                {
                    // Other streams use the probed frame rate, or 25 when the probe found none.
                    if (m_vfi.FrameRate > 0)
                        m_cachedFrameRate = m_vfi.FrameRate;
                    else
                        m_cachedFrameRate = 25;
                }




                // The output and original sizes both start from the probed dimensions; only the
                // output pair is changed by the aspect and padding steps below.
                m_originalFrameWidth = m_cachedFrameWidth = (uint)m_vfi.Dimensions.Width;
                m_originalFrameHeight = m_cachedFrameHeight = (uint)m_vfi.Dimensions.Height;
                // The player keeps the reciprocal of the probed ratio: 64/45 becomes 45/64 =
                // 0.703125, and a ratio of 1 stays 1.
                m_dPixelAspectRatio = 1 / m_vfi.PixelAspectRatio;
                m_bIsInterlaced = m_vfi.Interlaced;
                // Duration comes from the probe unless the scan above already set it.
                if (m_cachedDuration <= 0)
                    m_cachedDuration = m_vfi.Duration;

                // Non-square pixels change the output width, rounded to the nearest multiple of
                // four with a remainder of 2 rounding up. With 720 and 0.703125, 720 / 0.703125 =
                // 1024, already a multiple of four; 1023 would become 1024 and 1021 would become
                // 1020.
                if (m_dPixelAspectRatio != 1.0)
                {
                    int scaledWidth = (int)Math.Round((double)m_cachedFrameWidth / m_dPixelAspectRatio);
                    int m4 = scaledWidth % 4;
                    if (m4 >= 2)
                    {
                        scaledWidth = scaledWidth + 4 - m4;
                    }
                    else
                    {
                        scaledWidth = scaledWidth - m4;
                    }
                    m_cachedFrameWidth = (uint)Math.Abs(scaledWidth);
                }

                // pad the frame dimensions to multiples of four
                m_bPadding = false;
                // With width 718 the remainder is 2, so the width becomes 720 and m_bPadding turns
                // on; a remainder of 0 leaves the size and the flag alone. Height is handled the
                // same way.
                uint remainder = m_cachedFrameWidth % 4;
                if (remainder > 0 && remainder < 4)
                {
                    m_cachedFrameWidth += 4 - remainder;
                    m_bPadding = true;
                }
                remainder = m_cachedFrameHeight % 4;
                if (remainder > 0 && remainder < 4)
                {
                    m_cachedFrameHeight += 4 - remainder;
                    m_bPadding = true;
                }
                #endregion

                // With a zero handle no notify window is set, and graph events can only be read
                // through MediaEvent.
                if (messageHandle != IntPtr.Zero)
                {
                    // Have the graph signal events via window callbacks
                    hr = m_objMediaEventEx.SetNotifyWindow(messageHandle, WM_GRAPHNOTIFY, IntPtr.Zero);
                }


                // Volume is full for audio files and silent for video files; AudioVolume maps 0 to
                // -10,000 and 1 to 0.
                AudioVolume = isAudioFile ? 1.0f : 0f;

                // force default settings
                Status = MediaStatus.Running;
                // Status is set to Running first because Pause acts only from Running; this makes
                // it call IMediaControl.Pause even though the graph has never run, leaving the
                // graph paused and Status at Paused.
                Pause();

                #region Test for multiple keyframes per timestamp
                // Duration is in seconds while IMediaSeeking works in 100-nanosecond units, so a
                // 10-second clip gives midpoint = 5 * 10,000,000 = 50,000,000.
                long midpoint = (long)((Duration / 2.0) * TICKS);
                // DsLong is a class, so the call can write the position it actually used back into
                // val; a result that differs from the requested midpoint marks the source as
                // snapping to key frames.
                DsLong val = new DsLong(midpoint);
                m_objMediaSeeking.SetPositions(val, AMSeekingSeekingFlags.AbsolutePositioning | AMSeekingSeekingFlags.NoFlush,
                    null, AMSeekingSeekingFlags.NoPositioning);
                if (val.ToInt64() != midpoint)
                {
                    m_bSnapsToKeyFrame = true;
                }
                #endregion

                // The test seek is undone by returning to the start; the Position setter takes
                // lock(this) and swallows errors.
                Position = 0;
            }
            catch
            {
                Close();

                throw;
            }
        }
        private double last_aud_ms = double.MinValue;

        /// <summary>
        /// Creates the grabber, limits it to the media type given by the two GUIDs, turns off its
        /// internal sample copy and one-shot mode, and registers MediaPlayerCallback with mode 1 so
        /// samples arrive through BufferCB rather than SampleCB. The callback object is held in a
        /// field for the player's lifetime. The filter is only added here; RenderFile makes the
        /// connections.
        /// </summary>
        void ConfigureSampleGrabbers()
        {
            AMMediaType mt = new AMMediaType();

            m_objSampleGrabber = (ISampleGrabber)new SampleGrabber();

            mt.majorType = new Guid(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
            mt.subType = new Guid(0xE436EB7D, 0x524F, 0x11CE, 0x9F, 0x53, 0x00, 0x20, 0xAF, 0x0B, 0xA7, 0x70);

            int hr = m_objSampleGrabber.SetMediaType(mt);
            hr = m_objSampleGrabber.SetBufferSamples(false);

            m_objSampleGrabber.SetOneShot(false);

            m_objCallback = new MediaPlayerCallback(BufferType.RGB24, this);
            
            hr = m_objSampleGrabber.SetCallback(m_objCallback, 1);

            hr = m_objGraphBuilder.AddFilter((IBaseFilter)m_objSampleGrabber, "SampleGrabber");
        }

        /// <summary>
        /// Callback from the constructor's scan. Video buffers record the first frame's offset
        /// once, increment the count, ask for the next frame and shift last_offset into
        /// prev_offset. Any other buffer type is treated as audio: the first one stores its time
        /// and length, the second computes the byte rate, and later ones only request more data.
        /// Returns 0 in every case.
        /// </summary>
        int scanner_OnNewFrame(SequentialFrameGrabber.BufferType type, double secs_offset, byte[] rgb24)
        {
            if (type == SequentialFrameGrabber.BufferType.RGB24)
            {
                if (scanFrameCount == 0)
                {
                    first_rec = secs_offset;
                }

                scanFrameCount++;
                scanner.RequestNextVideoFrame();

                prev_offset = last_offset;
                last_offset = secs_offset;
            }
            else
            {
                if (Bps == double.MinValue)
                {
                    if (lastAudioTimeStamp == double.MinValue)
                    {
                        lastAudioTimeStamp = secs_offset;
                        dataLength = rgb24.Length;
                    }
                    else
                    {
                        // The byte rate assumes the first buffer's length covers the gap to the
                        // next timestamp: 17,640 bytes and a second buffer 0.1 s later give 10 ×
                        // 17,640 = 176,400 bytes per second. Bps is measured once from the first
                        // two audio buffers and then left alone.
                        double ts = secs_offset - lastAudioTimeStamp;
                        double avgTS = 1.0 / ts;

                        Bps = avgTS * dataLength;
                    }
                }

                scanner.RequestNextAudioFrame();
            }

            return 0;
        }

        /// <summary>
        /// Releases the filter graph and all associated resources
        /// </summary>
        public void Release()
        {
            Close();
        }

        /// <summary>
        /// Tears down in a fixed order under lock(this): remove the ROT entry, stop the graph, set
        /// Status to Stopped, detach the notify window, release the null renderers, drop the cached
        /// interface references and release the graph. The interface fields are casts of the graph
        /// object, so they are set to null rather than released one by one. Every exception is
        /// swallowed, so Close can run on a partly built or already closed player.
        /// </summary>
        void Close()
        {
            try
            {
                lock (this)
                {
                    // remove entry from running object table
                    if (m_rot != null)
                    {
                        m_rot.Dispose();
                        m_rot = null;
                    }

                    // stop playing and clean up
                    if (m_objMediaControl != null)
                        m_objMediaControl.Stop();
                    // Status is assigned even when there is no graph, so each Close, including one
                    // through Release, notifies any subscribers.
                    Status = MediaStatus.Stopped;

                    if (m_objMediaEventEx != null)
                        m_objMediaEventEx.SetNotifyWindow(IntPtr.Zero, 0, IntPtr.Zero);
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

                    if (m_objBasicVideo != null)
                        m_objBasicVideo = null;
                    if (m_objMediaControl != null)
                        m_objMediaControl = null;
                    if (m_objMediaPosition != null)
                        m_objMediaPosition = null;
                    if (m_objMediaEventEx != null)
                        m_objMediaEventEx = null;
                    if (m_objMediaFilter != null)
                        m_objMediaFilter = null;
                    if (m_objFilterGraph != null)
                    {
                        Marshal.ReleaseComObject(m_objFilterGraph);
                        m_objFilterGraph = null;
                    }
                    if (m_objGraphBuilder != null)
                    {
                        Marshal.ReleaseComObject(m_objGraphBuilder);
                        m_objGraphBuilder = null;
                    }
                    if (m_objMediaSeeking != null)
                        m_objMediaSeeking = null;
                }
            }
            catch
            {
            }
        }
        #endregion

        #region SetUp and Cleanup

        /// <summary>
        /// All interfaces come from one FilterGraph object; a cast with 'as' yields null for an
        /// interface the graph does not implement, and most members check for that null before use.
        /// </summary>
        void SetUpObjects()
        {
            m_objFilterGraph = (IFilterGraph2)new FilterGraph();

            // cache commonly used interfaces
            m_objGraphBuilder = (IGraphBuilder)m_objFilterGraph;
            m_objMediaFilter = m_objFilterGraph as IMediaFilter;
            m_objMediaEventEx = m_objFilterGraph as IMediaEventEx;
            m_objBasicVideo = m_objFilterGraph as IBasicVideo;
            m_objMediaPosition = m_objFilterGraph as IMediaPosition;
            m_objMediaControl = m_objFilterGraph as IMediaControl;
            m_objMediaSeeking = m_objFilterGraph as IMediaSeeking;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get/Set the audio level
        /// </summary>
        public float AudioVolume
        {
            // IBasicAudio volume runs from -10,000 (silence) to 0 (full) in hundredths of a
            // decibel; the getter maps it linearly onto 0..1, so -5,000 reads as 0.5.
            get
            {
                int retval = 0;
                ((m_objFilterGraph as IBasicAudio)).get_Volume(out retval);
                return 1.0f - (float)((float)retval / -10000.0f);
            }
            // Inverse mapping of the getter: 1 gives 0, 0 gives -10,000 and 0.25 gives -7,500.
            set
            {
                ((m_objFilterGraph as IBasicAudio)).put_Volume((int)(-10000.0f * (1.0f - value)));
            }
        }

        /// <summary>
        /// Determines if the media can actually seek
        /// to an exact location when a request is made on
        /// it's stream.
        /// </summary>
        public bool CanSeekAccurately
        {
            get
            {
                // True unless the constructor's midpoint seek came back at a different position.
                return !m_bSnapsToKeyFrame;
            }
        }

        /// <summary>
        /// Playback rate through IMediaPosition, where 1.0 is normal speed. Without a graph the
        /// getter returns 1.0 and the setter does nothing; the setter's result code is ignored.
        /// </summary>
        public double PlaySpeed
        {
            get
            {
                double retval = 1.0;

                if (m_objMediaPosition != null)
                {
                    m_objMediaPosition.get_Rate(out retval);
                }
                return retval;
            }
            set
            {
                int hr = 0;
                if (m_objMediaPosition != null)
                {
                    hr = m_objMediaPosition.put_Rate(value);
                }
            }
        }
        #endregion
        /// <summary>
        /// Plays the media file
        /// </summary>
        public void Play()
        {
            // Run is issued only from Paused or Stopped, and Status changes before the graph call,
            // so handlers see Running before the graph has started.
            if (m_objMediaControl != null)
            {
                if (Status == MediaStatus.Paused || Status == MediaStatus.Stopped)
                {
                    Status = MediaStatus.Running;
                    m_objMediaControl.Run();
                }
            }
        }

        /// <summary>
        /// Pauses the media file
        /// </summary>
        public void Pause()
        {
            // Pause is issued only from Running; calling it while Stopped or already Paused does
            // nothing.
            if (m_objMediaControl != null)
            {
                if (Status == MediaStatus.Running)
                {
                    Status = MediaStatus.Paused;
                    m_objMediaControl.Pause();
                }
            }
        }

        /// <summary>
        /// Stops the media file
        /// </summary>
        public void Stop()
        {
            // Stop acts only from Running, so a paused player stays paused; Close stops the graph
            // from any state.
            if (m_objMediaControl != null)
            {
                if (Status == MediaStatus.Running)
                {
                    Status = MediaStatus.Stopped;
                    m_objMediaControl.Stop();
                }
            }
        }

        #region Accessors
        /// <summary>
        /// Gets the path of the loaded media file
        /// </summary>
        public string FileName
        {
            get
            {
                return m_sFilePath;
            }
        }
        /// <summary>
        /// Gets a <see cref="WaveFormatEx"/> object describing the audio properties of the current file
        /// </summary>
        public WaveFormatEx AudioProperties
        {
            get
            {
                return m_audioProps;
            }
        }
        /// <summary>
        /// Gets the media file attributes
        /// </summary>
        public VideoFileInfo FileProperties
        {
            get
            {
                return m_vfi;
            }
        }
        /// <summary>
        /// Get the frame rate of the loaded video clip/file
        /// </summary>
        public double FrameRate
        {
            get
            {
                // Returns the rate set by the constructor; if that is not positive it is derived
                // once from SecondsPerFrame and cached, so 0.04 gives 25. An exception during that
                // step returns 0.
                try
                {
                    if (m_cachedFrameRate <= 0)
                    {
                        m_cachedFrameRate = 1.0 / this.SecondsPerFrame;
                    }
                    return m_cachedFrameRate;
                }
                catch
                {
                }
                return 0.0f;
            }
        }

        /// <summary>
        /// Gets the length (in seconds) of the loaded media stream
        /// </summary>
        public double Duration
        {
            get
            {
                // Cached after the first positive read; the graph is asked only while the cache is
                // zero or negative. Without a graph the null reference is caught and 0 is
                // returned.
                try
                {
                    if (m_cachedDuration <= 0)
                        m_objMediaPosition.get_Duration(out m_cachedDuration);
                    return m_cachedDuration;
                }
                catch
                {
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the position (in seconds) to the loaded media stream
        /// </summary>
        public double Position
        {
            get
            {
                try
                {
                    // Position in seconds from IMediaPosition; 0 without a graph or on any error.
                    if (m_objMediaPosition != null)
                    {
                        double cposn;

                        m_objMediaPosition.get_CurrentPosition(out cposn);
                        return cposn;
                    }
                }
                catch
                {
                }
                return (0);
            }
            set
            {
                // A position at or past the end is moved just before it: the offset is half of
                // SecondsPerFrame divided by 1,000, so with 0.04 s per frame a 10-second clip goes
                // to 9.99998 s. Reading Duration may query the graph, and any error is swallowed.
                lock (this)
                {
                    try
                    {
                        if (m_objMediaPosition != null)
                        {
                            if (value >= Duration)
                                m_objMediaPosition.put_CurrentPosition(Duration - ((SecondsPerFrame / 2.0) / 1000));
                            else
                                m_objMediaPosition.put_CurrentPosition(value);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets the seconds per frame.  Used to convert stream time
        /// in seconds to nearest frame number.
        /// </summary>
        /// <value>The frames per second.</value>
        public double SecondsPerFrame
        {
            get
            {
                try
                {
                    // Uses the constructor's scan result when there is one; otherwise asks
                    // IBasicVideo, whose AvgTimePerFrame is in seconds, and uses 0.04 when that
                    // gives nothing positive. The answer is then cached. Without IBasicVideo it
                    // returns 0 and caches nothing.
                    if (m_cachedTimePerFrame <= 0)
                    {
                        if (m_cachedFrameCount == 0)
                        {
                            if (m_objBasicVideo != null)
                            {
                                m_objBasicVideo.get_AvgTimePerFrame(out m_cachedTimePerFrame);
                                if (m_cachedTimePerFrame <= 0)
                                {
                                    m_cachedTimePerFrame = 0.04;
                                }
                            }
                        }
                    }
                    return m_cachedTimePerFrame;
                }
                catch
                {
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the native width of video frames in the loaded media stream
        /// </summary>
        public uint SourceWidth
        {
            get
            {
                try
                {
                    // Returns the constructor's output width, which already includes aspect
                    // scaling and padding; the graph's native width is read only if that cached
                    // value is 0.
                    if (m_cachedFrameWidth == 0)
                    {
                        if (m_objBasicVideo != null)
                        {
                            int width;
                            m_objBasicVideo.get_VideoWidth(out width);
                            m_cachedFrameWidth = (uint)Math.Abs(width);
                        }
                    }

                    return m_cachedFrameWidth;
                }
                catch
                {
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets the native height of video frames in the loaded media stream
        /// </summary>
        public uint SourceHeight
        {
            get
            {
                try
                {
                    // Returns the constructor's padded height; the graph is asked only when the
                    // cached value is 0.
                    if (m_cachedFrameHeight == 0)
                    {
                        if (m_objBasicVideo != null)
                        {
                            int height;
                            m_objBasicVideo.get_VideoHeight(out height);
                            m_cachedFrameHeight = (uint)Math.Abs(height);
                        }
                    }

                    return m_cachedFrameHeight;
                }
                catch
                {
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets the pixel aspect ratio of the current media stream
        /// </summary>
        public double PixelAspectRatio
        {
            get
            {
                // Reciprocal of FileProperties.PixelAspectRatio, as stored by the constructor.
                return m_dPixelAspectRatio;
            }
        }

        public bool IsInterlaced
        {
            get
            {
                return m_bIsInterlaced;
            }
        }

        #endregion
        /// <summary>
        /// Steps the view of the media stream by the specified number of frames
        /// </summary>
        /// <param name="num">Number of frames to step by</param>
        public void StepFrames(int num)
        {
            // With accurate seeking, stepping is arithmetic on Position: at 25 fps, num = 3 moves
            // forward 0.12 s and num = -3 moves back 0.12 s. Otherwise forward steps use
            // IVideoFrameStep and any backward step jumps back one second whatever num is; num = 0
            // also takes that one-second jump.
            if (this.CanSeekAccurately)
            {
                this.Position = this.Position + (num * (1.0 / this.FrameRate));
            }
            else
            {
                if (num > 0)
                {
                    IVideoFrameStep step = m_objFilterGraph as IVideoFrameStep;
                    step.Step(num, null);
                }
                else
                {
                    this.Position = this.Position - 1.0;
                }
            }
        }

        #region Frame Buffering

        /// <summary>
        /// We get our sample callback here.  We are simply copying it to the
        /// internal buffer.  We really should just send it to the method that
        /// wants the buffer, but for now we are keeping this for simplicity
        /// </summary>
        /// <param name="type">Buffer type.</param>
        /// <param name="SampleTime">Sample time.</param>
        /// <param name="pBuffer">Buffer address.</param>
        /// <param name="BufferLen">Buffer length.</param>
        public void BufferCB(BufferType type, double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            // Called for every sample the grabber delivers, but copies only after RequestNewFrame
            // has set m_bBufferNextFrame; all other samples are dropped, and each request yields
            // one copy. Exceptions are swallowed, so the grabber callback returns normally.
            try
            {
                if (type == BufferType.RGB24)
                {
                    if (m_bBufferNextFrame)
                    {
                        if (pBuffer != IntPtr.Zero)
                        {
                            // When padded, each decoded row is copied to the start of a wider
                            // destination row, and any extra bytes the decoder adds after a source
                            // row are skipped. This works only if the source buffer is at least as
                            // large as the unpadded frame; otherwise nothing is copied and the previous
                            // contents stay.
                            if (m_bPadding && (m_originalFrameWidth != m_cachedFrameWidth || m_originalFrameHeight != m_cachedFrameHeight))
                            {
                                // alloc new padded buffer
                                int size = (int)(m_cachedFrameWidth * m_cachedFrameHeight) * 3;
                                // buffer is sized on its first allocation and not resized
                                // afterwards, so the frame size must stay fixed for the player's
                                // life.
                                if (buffer == null)
                                {
                                    buffer = new byte[size];
                                }
                                int originalSize = (int)(m_originalFrameWidth * m_originalFrameHeight) * 3;
                                if (BufferLen >= originalSize)
                                {
                                    // strip out unwanted padding
                                    int sourceOffset = 0;
                                    long sourcePointer = pBuffer.ToInt64();
                                    int lineLengthSource = (int)m_originalFrameWidth * 3;
                                    // Bytes beyond the unpadded frame are taken to be spread
                                    // evenly over the rows. A 718-pixel row is 2,154 bytes; if the
                                    // decoder delivers 2,156-byte rows for 576 lines, BufferLen -
                                    // originalSize is 1,152, giving 2 bytes to skip per row, while
                                    // each destination row starts at a multiple of 720 × 3 = 2,160
                                    // bytes. Rows added by height padding keep their previous
                                    // contents, zero on a new buffer.
                                    int lineLengthPadding = (int)((double)(BufferLen - originalSize) / m_originalFrameHeight);

                                    for (int i = 0; i < m_originalFrameHeight; i++)
                                    {
                                        int destinationOffset = (int)(i * (m_cachedFrameWidth) * 3);
                                        Marshal.Copy(new IntPtr(sourcePointer + sourceOffset), buffer, destinationOffset, lineLengthSource);
                                        sourceOffset += lineLengthSource + lineLengthPadding;
                                    }
                                }
                            }
                            else
                            {
                                // Unpadded frames are copied whole, so BufferLen must not exceed
                                // the length of the buffer allocated on the first copy.
                                if (buffer == null)
                                {
                                    buffer = new byte[BufferLen];
                                }
                                Marshal.Copy(pBuffer, buffer, 0, BufferLen);
                            }
                        }

                        // These flags change whenever a frame was requested, even when pBuffer was
                        // zero or the padded copy was skipped, so a ready flag means a sample
                        // arrived, not that buffer was rewritten.
                        m_bBufferNextFrame = false;
                        m_dCurrentFrameOffset = SampleTime;
                        m_bNewVideoDataReady = true;
                    }
                }
            }
            catch
            {
            }
        }
        #endregion

        #region State
        /// <summary>
        /// Sets/Gets the current <see cref="MediaStatus"/> of the device
        /// </summary>
        public MediaStatus Status
        {
            get
            {
                return m_CurrentStatus;
            }
            set
            {
                // Handlers run synchronously on the caller's thread every time Status is assigned,
                // even to the same value.
                m_CurrentStatus = value;
                if (m_statusHandlers != null)
                {
                    m_statusHandlers(m_CurrentStatus);
                }
            }
        }
        #endregion

        #region Zoom

        /// <summary>
        /// Shows the given source rectangle of the video; an empty rectangle shows the whole frame
        /// </summary>
        public void Zoom(Rectangle rect)
        {
            if (m_objBasicVideo != null)
            {
                // An empty rectangle resets to the full size reported by SourceWidth and
                // SourceHeight, which are the padded and aspect-scaled values; without IBasicVideo
                // nothing happens. A non-empty rectangle is passed as left, top, width and height.
                if (rect.IsEmpty)
                {
                    m_objBasicVideo.SetSourcePosition(0, 0, (int)SourceWidth, (int)SourceHeight);
                }
                else
                {
                    m_objBasicVideo.SetSourcePosition(rect.Left, rect.Top, rect.Width, rect.Height);
                }
            }
        }
        #endregion

        /// <summary>
        /// Flags a request to buffer/copy the next incoming frame
        /// </summary>
        public void RequestNewFrame()
        {
            // Only arms the next BufferCB copy; the caller polls CurrentVideoFrameDataUpdated and
            // then reads CurrentVideoFrameData.
            m_bBufferNextFrame = true;
        }

        #region CurrentFrameXXX Properties

        /// <summary>
        /// States whether or not the last buffer request was satisfied with
        /// a frame.  When false, the buffer property can be safely decoded.
        /// </summary>
        public bool CurrentVideoFrameDataUpdated
        {
            get
            {
                // True from the moment BufferCB handles a requested frame until
                // CurrentVideoFrameData is read or a caller sets it false.
                return m_bNewVideoDataReady;
            }
            set
            {
                m_bNewVideoDataReady = value;
            }
        }
        /// <summary>
        /// Video time offset (in seconds) of the buffered frame
        /// </summary>
        public double CurrentVideoFrameTime
        {
            get
            {
                // Sample time of the last requested frame; double.MinValue until one arrives.
                return m_dCurrentFrameOffset;
            }
        }

        /// <summary>
        /// Get the buffered frame as an RGB24 array
        /// </summary>
        public byte[] CurrentVideoFrameData
        {
            get
            {
                // Reading the frame clears the ready flag; the returned array is the shared buffer
                // that the next requested frame overwrites, and it is null before the first copy.
                m_bNewVideoDataReady = false;
                return buffer;
            }
        }

        #endregion

        #region Static methods
        /// <summary>
        /// Gets a preview image in the current file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Bitmap GetPreviewImage(string filename)
        {
            // Builds a Bitmap from the middle of the first video stream IMediaDet reports.
            // GetFileProperties is called only for the pixel aspect ratio. Returns null when no
            // stream is video or on a failure outside the bitmap step; a failure inside that step
            // returns whatever bmp held at that point.
            try
            {
                VideoFileInfo vfi = GetFileProperties(filename);
                IMediaDet mdet = (IMediaDet)new MediaDet();
                mdet.put_Filename(filename);
                int streamCount = 0;
                mdet.get_OutputStreams(out streamCount);
                for (int cs = 0; cs < streamCount; cs++)
                {
                    mdet.put_CurrentStream(cs);
                    Guid g = new Guid();
                    mdet.get_StreamType(out g);
                    if (g.CompareTo(MediaType.Video) == 0)
                    {
                        AMMediaType amt = new AMMediaType();
                        mdet.get_StreamMediaType(amt);
                        if (amt.formatPtr != IntPtr.Zero)
                        {
                            // The header is read as VideoInfoHeader first; for VideoInfo2 and
                            // MPEG-2 types, whose bitmap header sits at a different offset,
                            // BmiHeader is taken from a VideoInfoHeader2 read instead.
                            VideoInfoHeader vih = (VideoInfoHeader)Marshal.PtrToStructure(amt.formatPtr, typeof(VideoInfoHeader));
                            if (amt.formatType == FormatType.VideoInfo2 || amt.formatType == FormatType.Mpeg2Video)
                                vih.BmiHeader = ((VideoInfoHeader2)Marshal.PtrToStructure(amt.formatPtr, typeof(VideoInfoHeader2))).BmiHeader;
                            int buffSize = 0;
                            IntPtr picture = IntPtr.Zero;
                            double dur;
                            mdet.get_StreamLength(out dur);
                            // GetBitmapBits is called twice: with a null buffer it only reports
                            // the needed size, then the second call fills the allocated block. The
                            // frame is taken at half the stream length.
                            mdet.GetBitmapBits(dur / 2.0, out buffSize, picture, vih.BmiHeader.Width, vih.BmiHeader.Height);
                            picture = Marshal.AllocHGlobal(buffSize);
                            mdet.GetBitmapBits(dur / 2.0, out buffSize, picture, vih.BmiHeader.Width, vih.BmiHeader.Height);

                            Bitmap bmp = null;
                            try
                            {
                                if (buffSize > 0 && picture != IntPtr.Zero)
                                {
                                    bmp = new Bitmap(vih.BmiHeader.Width, vih.BmiHeader.Height, PixelFormat.Format24bppRgb);
                                    BitmapData bits = bmp.LockBits(new Rectangle(0, 0, vih.BmiHeader.Width, vih.BmiHeader.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                                    IntPtr ptrTo = bits.Scan0;
                                    // The returned block starts with a 40-byte BITMAPINFOHEADER
                                    // before the pixels, so the copy starts 40 bytes in and is
                                    // capped at the bitmap's stride times height to stay inside
                                    // the locked bits.
                                    int copyLength = Math.Min(buffSize - 40, Math.Abs(bits.Stride) * bits.Height);
                                    if (copyLength > 0)
                                        MoveMemory(ptrTo, picture + 40, copyLength);
                                    bmp.UnlockBits(bits);

                                    if (vfi.PixelAspectRatio != 1)
                                    {
                                        // Height is scaled by the reciprocal of the pixel ratio
                                        // and rounded to a multiple of four as in the constructor:
                                        // 576 × 45/64 = 405, remainder 1, giving 404. The width is
                                        // left unchanged, so the image is resized vertically
                                        // instead of widened.
                                        int scaledHeight = (int)Math.Round((double)vih.BmiHeader.Height * (1 / vfi.PixelAspectRatio));
                                        int mod4 = scaledHeight % 4;
                                        if (mod4 >= 2)
                                        {
                                            scaledHeight = scaledHeight + 4 - mod4;
                                        }
                                        else
                                        {
                                            scaledHeight = scaledHeight - mod4;
                                        }

                                        int h = Math.Abs(scaledHeight);

                                        Bitmap bmp2 = new Bitmap(vih.BmiHeader.Width, h, PixelFormat.Format24bppRgb);
                                        using (Graphics gDest = Graphics.FromImage(bmp2))
                                        {
                                            gDest.DrawImage(bmp, 0, 0, vih.BmiHeader.Width, h);
                                        }
                                        bmp = (Bitmap)bmp2.Clone();
                                    }

                                    // Rotate180FlipX equals a vertical flip; it turns the
                                    // bottom-up rows of the bitmap bits into the top-down order
                                    // Bitmap uses.
                                    bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
                                }
                            }
                            catch
                            {
                            }

                            // cleanup
                            if (picture != IntPtr.Zero)
                            {
                                Marshal.FreeHGlobal(picture);
                                picture = IntPtr.Zero;
                            }
                            mdet = null;

                            return bmp;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Gets the footage snapshots.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="numberOfSnapshots">The number of snapshots.</param>
        /// <returns></returns>
        public static Bitmap[] GetFootageSnapshots(string filename, int numberOfSnapshots)
        {
            // Takes numberOfSnapshots frames at 352×288 from stream 0 at evenly spaced times
            // starting at zero: a 60-second stream with 4 snapshots gives 0, 15, 30 and 45 s.
            // Entries whose grab fails stay null. A count of zero returns an empty array; a
            // negative count throws on the array size and the method returns null.
            try
            {
                Bitmap[] snapShotBitmaps = new Bitmap[numberOfSnapshots];

                IMediaDet mdet = (IMediaDet)new MediaDet();
                mdet.put_Filename(filename);
                // Stream 0 is used without checking its type, unlike GetPreviewImage, which
                // searches for the first video stream.
                mdet.put_CurrentStream(0); // original video stream

                // grabvideo
                double dur;
                mdet.get_StreamLength(out dur);
                // we want small snap of 352*288
                dur = dur / numberOfSnapshots;
                for (int snaps = 0; snaps < numberOfSnapshots; snaps++)
                {
                    int buffSize = 0;
                    IntPtr picture = IntPtr.Zero;
                    // Same two-call size query as GetPreviewImage, with the requested output fixed
                    // at 352×288 for every snapshot.
                    mdet.GetBitmapBits(snaps * dur, out buffSize, picture, 352, 288);
                    picture = Marshal.AllocHGlobal(buffSize);
                    mdet.GetBitmapBits(snaps * dur, out buffSize, picture, 352, 288);

                    snapShotBitmaps[snaps] = null;
                    try
                    {
                        if (buffSize > 0 && picture != IntPtr.Zero)
                        {
                            snapShotBitmaps[snaps] = new Bitmap(352, 288, PixelFormat.Format24bppRgb);
                            BitmapData bits = snapShotBitmaps[snaps].LockBits(new Rectangle(0, 0, 352, 288), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                            IntPtr ptrTo = bits.Scan0;
                            // Skips the 40-byte header and caps the copy at the bitmap's size, as
                            // in GetPreviewImage.
                            int copyLength = Math.Min(buffSize - 40, Math.Abs(bits.Stride) * bits.Height);
                            if (copyLength > 0)
                                MoveMemory(ptrTo, picture + 40, copyLength);
                            snapShotBitmaps[snaps].UnlockBits(bits);
                            snapShotBitmaps[snaps].RotateFlip(RotateFlipType.Rotate180FlipX);
                        }
                    }
                    catch
                    {
                    }

                    // cleanup
                    if (picture != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(picture);
                        picture = IntPtr.Zero;
                    }
                }
                mdet = null;
                return snapShotBitmaps;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Gets the file properties.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public static VideoFileInfo GetFileProperties(string filename)
        {
            // Probes the file with its own throwaway graph. The null renderers and the decoder are
            // added before RenderFile so they are already present when the streams are connected;
            // the media types on the two renderers' input pins then give the video and audio
            // formats. Returns null if anything fails before VideoFileInfo is created, and a
            // partly filled object if a later step fails.
            VideoFileInfo tempInfo = null;
            try
            {
                int hr = 0;
                IFilterGraph graph = (IFilterGraph2)new FilterGraph();
                IGraphBuilder builder = graph as IGraphBuilder;

                IBaseFilter videoRenderer = FilterGraphTools.AddFilterFromClsid(builder, MediaPlayer.nullRendGuid, "Null Video Renderer");
                IBaseFilter audioRenderer = FilterGraphTools.AddFilterFromClsid(builder, MediaPlayer.nullRendGuid, "Null Audio Renderer");
                IBaseFilter ffdshowAudDec = FilterGraphTools.AddFilterFromClsid(builder, MediaPlayer.ffdshowAudioDecGuid, "ffdshow Video Decoder");

                hr = builder.RenderFile(filename, null);

                AMMediaType vidMediaType = new AMMediaType();
                AMMediaType audioMediaType = new AMMediaType();

                IPin vidPin = null;
                IPin audioPin = null;

                // If RenderFile left a renderer's pin unconnected, its type keeps no format block
                // and ProcessMediaType ignores it.
                vidPin = DsFindPin.ByDirection(videoRenderer, PinDirection.Input, 0);
                if (vidPin != null)
                    hr = vidPin.ConnectionMediaType(vidMediaType);

                audioPin = DsFindPin.ByDirection(audioRenderer, PinDirection.Input, 0);
                if (audioPin != null)
                    hr = audioPin.ConnectionMediaType(audioMediaType);

                // Frame rate and duration start at 0; the video header's AvgTimePerFrame supplies
                // the frame rate and the graph supplies the duration below.
                tempInfo =
                    new VideoFileInfo(0, 0, vidMediaType, audioMediaType);

                double dur;
                ((builder as IMediaPosition)).get_Duration(out dur);
                // IMediaPosition reports seconds, and the stored duration is rounded to two
                // places, so 12.3456 becomes 12.35.
                tempInfo.Duration = Math.Round(dur, 2);
                
                Marshal.ReleaseComObject(ffdshowAudDec);
                Marshal.ReleaseComObject(videoRenderer);
                Marshal.ReleaseComObject(audioRenderer);
                // builder and graph are the same COM object, so releasing builder also covers
                // graph.
                Marshal.ReleaseComObject(builder);
                // The date is the file system creation time, not anything read from the stream.
                tempInfo.Date = System.IO.File.GetCreationTime(filename);
                tempInfo.File = System.IO.Path.GetFileName(filename);
            }
            catch
            {
            }
            return tempInfo;
        }

        /// <summary>
        /// Gets the audio props.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public static WaveFormatEx GetAudioProperties(string filename)
        {
            // Runs the full probe and keeps only AudioProperties; null when the probe fails or
            // finds no audio format.
            WaveFormatEx w = null;
            try
            {
                VideoFileInfo vfi = GetFileProperties(filename);
                w = vfi.AudioProperties;
            }
            catch
            {
            }
            return w;
        }



        #endregion

        #region IMediaDet Structure

        /// <summary>
        /// Field-for-field copy of the VideoInfoHeader2 layout with Pack = 1, so the fields follow
        /// one another with no alignment gaps.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        class MyVideoInfoHeader2
        {
            /// <summary> Defines the source rectangle </summary>
            public DsRect SrcRect;
            /// <summary> Defines the destination rectangle </summary>
            public DsRect TargetRect;
            /// <summary> Data rate </summary>
            public int BitRate;
            /// <summary> Bit Error Rate </summary>
            public int BitErrorRate;
            /// <summary> Time delay between frames </summary>
            public long AvgTimePerFrame;
            /// <summary> Interlace flags </summary>
            public AMInterlace InterlaceFlags;
            /// <summary> Copy Protect flags </summary>
            public AMCopyProtect CopyProtectFlags;
            /// <summary> Pixel aspect ratio X </summary>
            public int PictAspectRatioX;
            ///<summary> Pixel aspect ratio Y </summary>
            public int PictAspectRatioY;
            /// <summary> Control flags </summary>
            public AMControl ControlFlags;
            public int Reserved2;
            /// <summary> Video header structure </summary>
            public BitmapInfoHeader BmiHeader;
        }
        #endregion

        #region Grabber Callback

        /// <summary>
        /// Adapter between the grabber's ISampleGrabberCB interface and MediaPlayer.BufferCB,
        /// tagging each buffer with the type given at construction. Both callbacks return 0 to the
        /// grabber.
        /// </summary>
        internal class MediaPlayerCallback : ISampleGrabberCB
        {
            BufferType m_type = BufferType.RGB24;
            MediaPlayer m_parent = null;

            public MediaPlayerCallback(BufferType type, MediaPlayer parent)
            {
                m_type = type;
                m_parent = parent;
            }

            /// <summary> 
            /// Implements the ISampleGrabberCB buffer callback.
            /// Forwards each grabbed buffer to the parent player.
            /// </summary> 
            /// <param name="SampleTime">Sample time.</param> 
            /// <param name="pBuffer">Buffer address.</param> 
            /// <param name="BufferLen">Buffer length.</param> 
            public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
            {
                if (m_parent != null)
                    m_parent.BufferCB(m_type, SampleTime, pBuffer, BufferLen);

                return 0;
            }

            /// <summary>
            /// Forwards the sample's pointer and size in the same way as BufferCB; the grabber uses
            /// this method only when registered with mode 0, while ConfigureSampleGrabbers
            /// registers with mode 1.
            /// </summary>
            public int SampleCB(double SampleTime, IMediaSample pSample)
            {
                if (m_parent != null)
                {
                    IntPtr pBuffer;
                    int bufferLen;
                    AMMediaType mt;
                    pSample.GetMediaType(out mt);
                    pSample.GetPointer(out pBuffer);
                    bufferLen = pSample.GetSize();
                    if (mt != null)
                    {
                        if (mt.formatPtr != IntPtr.Zero)
                        {
                            if (mt.formatType == FormatType.VideoInfo)
                            {
                                VideoInfoHeader v = (VideoInfoHeader)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader));

                                int imageSize = v.BmiHeader.ImageSize;
                            }
                            else if (mt.formatType == FormatType.VideoInfo2)
                            {
                                VideoInfoHeader2 v = (VideoInfoHeader2)Marshal.PtrToStructure(mt.formatPtr, typeof(VideoInfoHeader2));

                                int imageSize = v.BmiHeader.ImageSize;
                            }
                        }
                    }

                    m_parent.BufferCB(m_type, SampleTime, pBuffer, bufferLen);
                }
                return 0;
            }
        }

        #endregion
        #region Local Enumerators
        /// <summary>
        /// Tags a grabbed buffer's content; BufferCB copies only RGB24 buffers.
        /// </summary>
        public enum BufferType
        {
            RGB24,
            PCM
        }
        #endregion

        /// <summary>
        /// Enumerates the possible state of the player
        /// </summary>
        public enum MediaStatus
        {
            /// <summary>
            /// None is the value before any state has been set; the constructor moves through
            /// Stopped, Running and Paused in that order.
            /// </summary>
            None,
            /// <summary>
            /// Player is stopped
            /// </summary>            
            Stopped,
            /// <summary>
            /// Player is paused
            /// </summary>
            Paused,
            ///<summary>
            /// Player is running
            /// </summary>
            Running,
            /// <summary>
            /// Player is playing a preview of a selection (set by LanleNo, never by the player)
            /// </summary>
            Preview
        }

        /// <summary>
        /// Handler type for OnStatusChange, receiving the status just assigned.
        /// </summary>
        public delegate void PlayerStateCallback(MediaStatus status);
    }
}
