/*
 * A video editing control that pulls decoded frames from a media player on a background refresh
 * loop and turns them into square-pixel, correctly oriented bitmaps. Each frame's real media time
 * is mapped onto the edited timeline, so cut regions are skipped and playback stops at the
 * timeline end or at a preview end point. The overlay, orientation, stretch and size properties
 * feed recomposition of the current frame, and they share one monitor on the instance with the
 * event accessors. Mouse input goes to blur or stabilize editing by mode. DirectShow graph
 * notifications clear the playing and grabbing flags, and export runs on a caller-supplied
 * BackgroundWorker.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using MediaCore;
using System.IO;
using MIVEVIA.Core;
using Braderio.UIBase.ApplicationConfiguration;
using System.Threading;

namespace LanleNo
{
    public partial class NewSolvavioEditControl : UserControl
    {
        #region Delegates

        public event MediaPlayer.PlayerStateCallback OnStateChanged
        {
            // Synchronized on an instance accessor locks on this, so adding or removing handlers
            // shares one monitor with the lock (this) blocks in the property setters.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                c += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                c -= value;
            }
        }

        public event EventHandler OnTimelineReset
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                i += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                i -= value;
            }
        }
        #endregion

        #region Overlays

        [Browsable(false)]
        public Overlay Logo
        {
            get { return m_logo; }
            // Setting null removes the logo; either way the frame is recomposed inside the lock so
            // the change shows at once.
            set
            {
                lock (this)
                {
                    m_logo = value;
                    ForceReCompose();
                }
            }
        }

        [Browsable(false)]
        public Overlay Url
        {
            get { return m_url; }
            set
            {
                lock (this)
                {
                    m_url = value;
                    // The assigned overlay object itself is re-anchored to bottom centre,
                    // replacing whatever alignment the caller gave it.
                    if (value != null)
                    {
                        m_url.horiz = Horizontal.Center;
                        m_url.vert = Vertical.Bottom;
                    }
                    ForceReCompose();
                }
            }
        }
        #endregion

        #region Fields

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public SolvavioTimeline Timeline
        {
            get { return m_timeline; }
            set
            {
                lock (this)
                {
                    // A null timeline is ignored and the previous one kept; a non-null assignment
                    // raises OnTimelineReset with null sender and arguments, even if the same
                    // timeline is set again.
                    if (value != null)
                    {
                        m_timeline = value;
                        if (i != null)
                            i(null, null);
                    }
                }
            }
        }

        public RotateFlipType OrientationFix
        {
            get { return m_orientationFix; }
            set
            {
                lock (this)
                {
                    // The current frame is always rebuilt from m_pOriginalFrame, not the already
                    // rotated frame, so rotations never add up: going from Rotate90 to Rotate180
                    // gives a 180 degree turn, not 270.
                    if (m_orientationFix != value)
                    {
                        m_orientationFix = value;
                        m_pCurrentFrame = ApplyOrientationFix(m_pOriginalFrame, new Size(m_FRAME_WIDTH, m_FRAME_HEIGHT), m_orientationFix, m_stretchToFit);
                        ForceReCompose(); // force recomposition
                    }
                }
            }
        }

        public bool StretchToFit
        {
            get { return m_stretchToFit; }
            set
            {
                lock (this)
                {
                    if (m_stretchToFit != value)
                    {
                        m_stretchToFit = value;
                        m_pCurrentFrame = ApplyOrientationFix(m_pOriginalFrame, new Size(m_FRAME_WIDTH, m_FRAME_HEIGHT), m_orientationFix, m_stretchToFit);
                        // Unlike OrientationFix, this passes true to ForceReCompose.
                        ForceReCompose(true); // force recomposition
                    }
                }
            }
        }

        public Bitmap ApplyOrientationFix(Bitmap inBmp, Size targetSize)
        {
            return ApplyOrientationFix(inBmp, targetSize, m_orientationFix, m_stretchToFit);
        }

        /// <summary>
        /// Works on a clone because RotateFlip changes a bitmap in place, so the caller's bitmap is
        /// left as it was. If the rotated clone already matches targetSize, that clone is returned,
        /// otherwise a new 24bpp bitmap of targetSize is. A null input returns null.
        /// </summary>
        public Bitmap ApplyOrientationFix(Bitmap inBmp, Size targetSize, RotateFlipType rot, bool stretch)
        {
            if (inBmp != null)
            {
                Bitmap outBmp = (Bitmap)inBmp.Clone();

                if (rot != RotateFlipType.RotateNoneFlipNone)
                    outBmp.RotateFlip(rot);

                if (outBmp.Width != targetSize.Width || outBmp.Height != targetSize.Height)
                {
                    Bitmap tgtBmp = new Bitmap(targetSize.Width, targetSize.Height, PixelFormat.Format24bppRgb);

                    // Scale factors that would make each axis fill the target; for a 640x480 frame
                    // and a 1280x720 target, xFact is 2.0 and yFact is 1.5.
                    double xFact = (double)targetSize.Width / (double)outBmp.Width;
                    double yFact = (double)targetSize.Height / (double)outBmp.Height;

                    Graphics g = Graphics.FromImage(tgtBmp);
                    // When output and target sizes differ, the frame is drawn over the whole
                    // target and aspect ratio is not kept.
                    if (this.OutputSize.Width != this.TargetSize.Width || this.OutputSize.Height != this.TargetSize.Height)
                        g.DrawImage(outBmp, new Rectangle(0, 0, tgtBmp.Width, tgtBmp.Height));
                    else if (stretch || this.CurrentClippingRectangle != Rectangle.Empty)
                    {
                        // Fill mode scales by the larger factor and centres the overflow: 640x480
                        // by 2.0 gives 1280x960 drawn at y = (720-960)/2 = -120, cropping 120 rows
                        // top and bottom.
                        Size drawSize = Size.Empty;
                        Point drawPoint = Point.Empty;
                        if (xFact > yFact)
                        {
                            drawSize = new Size((int)(xFact * outBmp.Width), (int)(xFact * outBmp.Height));
                            drawPoint = new Point(0, (targetSize.Height - drawSize.Height) / 2);
                        }
                        else
                        {
                            drawSize = new Size((int)(yFact * outBmp.Width), (int)(yFact * outBmp.Height));
                            drawPoint = new Point((targetSize.Width - drawSize.Width) / 2, 0);
                        }
                        g.DrawImage(outBmp, new Rectangle(drawPoint, drawSize));
                    }
                    else
                    {
                        // Fit mode scales by the smaller factor and pads with black: 640x480 by
                        // 1.5 gives 960x720 drawn at x = (1280-960)/2 = 160, leaving 160 pixel
                        // bars on each side.
                        g.Clear(Color.Black);
                        Size drawSize = Size.Empty;
                        Point drawPoint = Point.Empty;
                        if (xFact > yFact)
                        {
                            drawSize = new Size((int)(yFact * outBmp.Width), (int)(yFact * outBmp.Height));
                            drawPoint = new Point((targetSize.Width - drawSize.Width) / 2, 0);
                        }
                        else
                        {
                            drawSize = new Size((int)(xFact * outBmp.Width), (int)(xFact * outBmp.Height));
                            drawPoint = new Point(0, (targetSize.Height - drawSize.Height) / 2);
                        }
                        g.DrawImage(outBmp, new Rectangle(drawPoint, drawSize));
                    }
                    g.Dispose();
                    outBmp.Dispose();
                    outBmp = tgtBmp;
                }

                return outBmp;
            }
            return inBmp;
        }

        #endregion

        #region Editor Event Handlers
        /// <summary>
        /// Mouse down, move and up are routed to the blur handlers in DFace mode and to the
        /// stabilize handlers in Stabilize mode; in other modes mouse input is ignored.
        /// </summary>
        private void NewSolvavioEditControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (this.CurrentControlMode == ControlMode.DFace)
                this.MouseDownBlur(sender, e);
            else if (this.CurrentControlMode == ControlMode.Stabilize)
                this.MouseDownStabilize(sender, e);
        }

        private void NewSolvavioEditControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.CurrentControlMode == ControlMode.DFace)
                this.MouseMoveBlur(0, e.Location);
            else if (this.CurrentControlMode == ControlMode.Stabilize)
                this.MouseMoveStabilize(0, e.Location);
        }

        private void NewSolvavioEditControl_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.CurrentControlMode == ControlMode.DFace)
                this.MouseUpBlur(sender, e);
            else if (this.CurrentControlMode == ControlMode.Stabilize)
                this.MouseUpStabilize(sender, e);
        }

        #endregion

        #region RefreshProcessor

        /// <summary>
        /// Runs until Release sets m_bShutdown. Each pass asks the player for a frame and spins in
        /// 1 ms sleeps until it arrives. The frame's real time is then checked against the timeline
        /// before it reaches ProcessRawFrame. With no player it polls every second, and while
        /// exporting or not waiting for a frame it polls every 100 ms.
        /// </summary>
        private void RefreshProc()
        {
            while (!m_bShutdown)
            {
                try
                {
                    if (player != null)
                    {
                        if (false == exporting && m_bWaitForRealFrame)
                        {
                            player.RequestNewFrame();
                            while (!player.CurrentVideoFrameDataUpdated && !m_bShutdown && m_bWaitForRealFrame)
                                Thread.Sleep(1);

                            // Shutdown may be what ended the wait, in which case the frame is
                            // incomplete and the thread exits without clearing timerRefresh.
                            if (m_bShutdown)
                                return;

                            if (m_bWaitForRealFrame)
                            {

                                double realTime = player.CurrentVideoFrameTime;
                                // A negative frame time stops waiting for frames, so the loop
                                // idles until something sets m_bWaitForRealFrame again.
                                if (realTime < 0)
                                {
                                    m_bWaitForRealFrame = false;
                                    continue;
                                }
                                else if (realTime >= Timeline.End)
                                {
                                    // At or past the timeline end: when credits follow and
                                    // playback is running it only pauses, leaving the credits to
                                    // play; otherwise it reports Stopped. A frame exactly at End
                                    // is still converted and shown, while later frames are
                                    // dropped.
                                    player.CurrentVideoFrameDataUpdated = false;
                                    if (Timeline.CreditsDuration > 0.0 && m_bDShowPlay)
                                    {
                                        player.Pause();
                                        m_bDShowPlay = false;
                                        m_bWaitForRealFrame = false;
                                    }
                                    else
                                        player_OnStatusChange(MediaPlayer.MediaStatus.Stopped);

                                    if (realTime > Timeline.End)
                                        continue;
                                    else realTime = Timeline.ConvertTime(realTime, TimeConversion.RealToVirtual);
                                }
                                else if (!Timeline.IsTimeValid(realTime))
                                {
                                    // Time falls in a removed region, so it seeks one frame past
                                    // the next valid time. m_bSkipTo makes ProcessRawFrame resume
                                    // playback once the first frame after the seek is shown; a
                                    // negative result means no valid time remains and playback
                                    // stops.
                                    double nextTime = Timeline.GetNextValidTime(realTime) + this.SecondsPerFrame;
                                    if (nextTime >= 0)
                                    {
                                        m_bSkipTo = true;
                                        if (m_bDShowPlay)
                                            player.Pause();
                                        player.Position = nextTime;
                                    }
                                    else
                                        player_OnStatusChange(MediaPlayer.MediaStatus.Stopped);

                                    player.CurrentVideoFrameDataUpdated = false;
                                    continue;
                                }
                                else
                                    realTime = Timeline.ConvertTime(realTime, TimeConversion.RealToVirtual);

                                // A real time that maps before the timeline start is not shown;
                                // CurrentTime moves on one frame instead, and when not playing the
                                // wait ends so a single step does not loop.
                                if (realTime < 0.0)
                                {
                                    CurrentTime += this.SecondsPerFrame;
                                    if (!m_bPlaying)
                                        m_bWaitForRealFrame = false;
                                    continue;
                                }

                                m_currentTime = realTime;

                                // A negative m_dPreviewPlaybackEnd means no preview limit;
                                // otherwise reaching it pauses playback, but the frame is still
                                // processed.
                                if (m_dPreviewPlaybackEnd >= 0)
                                {
                                    if (m_currentTime >= m_dPreviewPlaybackEnd)
                                    {
                                        Pause();
                                    }
                                }

                                m_currentTime = realTime;
                                ProcessRawFrame(player.CurrentVideoFrameData);
                            }
                        }
                        else Thread.Sleep(100);
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                }
                catch(Exception) { }
            }

            // Exceptions end only the current pass, so the loop keeps going until shutdown; on the
            // normal exit path the timer reference is cleared.
            timerRefresh = null;
        }

        /// <summary>
        /// Drains the event queues of the player and both grabbers without blocking (timeout 0).
        /// GetEvent returns 0 while events remain, and each event's parameters are freed as
        /// DirectShow requires. A Complete event clears the matching running flag: playback for the
        /// player, video and audio grabbing for the grabbers.
        /// </summary>
        private void HandleGraphEvent()
        {
            try
            {
                int hr = 0;
                DirectShowLib.EventCode evCode;
                IntPtr evParam1, evParam2;

                if (player != null && player.MediaEvent != null)
                {
                    while (player.MediaEvent.GetEvent(out evCode, out evParam1, out evParam2, 0) == 0)
                    {
                        hr = player.MediaEvent.FreeEventParams(evCode, evParam1, evParam2);

                        if (DirectShowLib.EventCode.Complete == evCode)
                        {
                            if (m_bDShowPlay)
                            {
                                m_bDShowPlay = false;
                                m_bWaitForRealFrame = false;
                            }
                        }
                    }
                }

                if (grabber != null && grabber.MediaEvent != null)
                {
                    while (grabber.MediaEvent.GetEvent(out evCode, out evParam1, out evParam2, 0) == 0)
                    {
                        hr = grabber.MediaEvent.FreeEventParams(evCode, evParam1, evParam2);

                        if (DirectShowLib.EventCode.Complete == evCode)
                        {
                            m_bGrabberRunning = false;
                        }
                    }
                }

                if (agrabber != null && agrabber.MediaEvent != null)
                {
                    while (agrabber.MediaEvent.GetEvent(out evCode, out evParam1, out evParam2, 0) == 0)
                    {
                        hr = agrabber.MediaEvent.FreeEventParams(evCode, evParam1, evParam2);

                        if (DirectShowLib.EventCode.Complete == evCode)
                        {
                            m_bAudioGrabberRunning = false;
                        }
                    }
                }
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Graph notifications are handled on the UI thread here, and every message, this one
        /// included, still goes to base.WndProc so normal control processing continues.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case NewSolvavioEditControl.WM_GRAPHNOTIFY:
                    {
                        HandleGraphEvent();
                        break;
                    }
            }

            base.WndProc(ref m);
        }

        #endregion

        #region Frame Processing

        /// <summary>
        /// The decoded frame is kept as m_pOriginalFrame, and only a clone goes on to
        /// ProcessNewFrame. OrientationFix and StretchToFit can then re-derive the current frame
        /// from the unmodified source. When b is set it is called with the frame's virtual time.
        /// </summary>
        private void ProcessRawFrame(byte[] data)
        {
            try
            {
                if (data != null)
                {
                    m_pOriginalFrame = ResizeForPAR(data);
                    ProcessNewFrame((Bitmap)m_pOriginalFrame.Clone(), this.TargetSize, true);
                    if (b != null)
                        b(m_currentTime);

                    // Completes a seek started by RefreshProc: playback paused for the jump
                    // resumes once the target frame has been processed.
                    if (m_bSkipTo)
                    {
                        m_bSkipTo = false;
                        if (m_bDShowPlay)
                            player.Play();
                    }
                }
                 
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Opens a new frame grabber on FilePath for each call and releases it afterwards, so calls
        /// are independent but each pays the open cost. It returns null if grabbing or conversion
        /// fails.
        /// </summary>
        public Bitmap GetFrameAtTime(double time)
        {
            Bitmap bmp = null;
            try
            {
                if (this.framer == null)
                    framer = new BasicFrameGrabber(FilePath);

                if (framer != null)
                {
                    byte[] data = framer.GetFrameAtTime(time);
                    bmp = ResizeForPAR(data);

                    framer.Release();
                    framer = null;
                }

            }
            catch(Exception) { }
            return bmp;
        }

        /// <summary>
        /// Turns raw RGB24 bytes into a bitmap with square pixels. With a non-square pixel aspect
        /// ratio the stored width is worked out from the buffer size: 720x480 bytes (1,036,800)
        /// with a height of 480 gives 1,036,800 / 1440 = 720 columns, which are then resized to
        /// m_INPUT_WIDTH. It returns null when there is no player or conversion fails.
        /// </summary>
        private Bitmap ResizeForPAR(byte[] data)
        {
            try
            {
                Rgb24 img = null;
                if (player != null)
                {
                    if (player.PixelAspectRatio != 1.0)
                    {
                        int width = data.Length / (m_INPUT_HEIGHT * 3);

                        img = new Rgb24(data, width, m_INPUT_HEIGHT);
                        img = img.Resize(m_INPUT_WIDTH, m_INPUT_HEIGHT);	// resize so it is squared
                    }
                    else
                        img = new Rgb24(data, m_INPUT_WIDTH, m_INPUT_HEIGHT);

                    Bitmap bmp = img.ToBitmap();
                    // Rotate180FlipX is the same as a vertical flip, turning the bottom-up rows
                    // that DirectShow delivers upright.
                    bmp.RotateFlip(RotateFlipType.Rotate180FlipX);	// y is flipped after direct show
                    return bmp;
                }
            }
            catch(Exception) { }
            return null;
        }
		#endregion FrameProcessing

		#region Export Routines

        public bool EditsExist
        {
            get
            {
                if (Overlays.Count > 0 || offsets.Count > 0 ||
                    m_ObfuscationBounds.Count > 0)
                    return true;
                else return false;
            }
        }

        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public Size OutputSize
        {
            get { return m_OUTPUT_SIZE; }
            set
            {
                m_OUTPUT_SIZE = value;
                // Stretching is forced on only when both width and height differ from the target.
                // The field is set directly, so the frame rebuild and recomposition that the
                // StretchToFit setter does are not run here.
                if (m_OUTPUT_SIZE.Width != m_TARGET_WIDTH && m_OUTPUT_SIZE.Height != m_TARGET_HEIGHT)
                    m_stretchToFit = true;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public Size InputSize
        {
            get { return new Size(m_INPUT_WIDTH, m_INPUT_HEIGHT); }
        }

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public Size TargetSize
        {
            get { return new Size(m_TARGET_WIDTH, m_TARGET_HEIGHT); }
            set
            {
                // The frame size follows the target size, and the resize handler and a forced
                // recomposition run only when the size really changes.
                if (m_TARGET_WIDTH != value.Width || m_TARGET_HEIGHT != value.Height)
                {
                    m_TARGET_WIDTH = m_FRAME_WIDTH = value.Width;
                    m_TARGET_HEIGHT = m_FRAME_HEIGHT = value.Height;

                    DFaceControl_Resize(null, EventArgs.Empty);
                    ForceReCompose(true);
                }
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public Rectangle DrawRectangle
        {
            get { return m_DrawRectangle; }
            set
            {
                if (m_DrawRectangle != value)
                {
                    m_DrawRectangle = value;
                    ForceReCompose(true);
                }
            }
        }

        public Bitmap PreviewImage
        {
            get
            {
                try
                {
                    // Loaded on first access and cached. A null FilePath leaves it null, so the
                    // next access tries again; if the preview cannot be read, a blank 24bpp bitmap
                    // of the input size is cached instead.
                    if (m_preview == null)
                    {
                        if (FilePath != null)
                        {
                            try
                            {
                                m_preview = MediaPlayer.GetPreviewImage(FilePath);
                            }
                            catch(Exception)
                            {
                                m_preview = new Bitmap(m_INPUT_WIDTH, m_INPUT_HEIGHT, PixelFormat.Format24bppRgb);
                            }
                        }
                    }
                }
                catch(Exception) { }
                return m_preview;
            }
        }

        public bool IsTubeWiz
        {
            get
            {
                // Any failure reading the configured product name, such as a missing feature
                // entry, counts as a match and returns true.
                try
                {
                    return ApplicationConfiguration.ApplicationDefinition.Features["ProductName"].SimpleData == "TubeWiz";
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Only signals shutdown; RefreshProc sees the flag on its next check and exits.
        /// </summary>
        public void Release()
        {
            m_bShutdown = true;
        }

		/// <summary>
		/// Returns true as soon as the worker is started, with the file name as its argument; the
		/// export itself and its outcome belong to exportWorker_DoWork. The handler is kept in
		/// exportHandler and stays attached to the worker.
		/// </summary>
		public bool ExportToFile(string FileName, BackgroundWorker exportWorker)
		{
            m_mru_thumbnail = null;
			exportHandler = new DoWorkEventHandler(exportWorker_DoWork);
			exportWorker.DoWork += exportHandler;
			exportWorker.RunWorkerAsync(FileName);
            return true;
		}

        public string ReplacementAudioFile
        {
            get { return m_repAudFile; }
            set
            {
                // Assigning the same value again does nothing. A path to an existing file mutes
                // the main player and starts a new player for that file at the current time,
                // releasing any earlier one first.
                if (m_repAudFile != value)
                {
                    m_repAudFile = value;
                    if (m_repAudFile != null && File.Exists(m_repAudFile))
                    {
                        if (player != null)
                            player.AudioVolume = 0.0f;

                        if (audioPlayer != null)
                        {
                            audioPlayer.Release();
                            audioPlayer = null;
                        }

                        audioPlayer = new MediaPlayer(m_repAudFile, IntPtr.Zero, true);
                        audioPlayer.AudioVolume = 1.0f;
                        audioPlayer.Position = this.CurrentTime;
                    }
                    else
                    {
                        // A null or missing file drops the replacement player and turns the main
                        // audio back on, unless ExcludeAudio is set.
                        if (audioPlayer != null)
                        {
                            audioPlayer.Release();
                            audioPlayer = null;
                        }

                        if (player != null && !this.ExcludeAudio)
                            player.AudioVolume = 1.0f;
                    }
                }
            }
        }

        public bool ExcludeAudio
        {
            get { return m_bExcludeAudio; }
            set
            {
                m_bExcludeAudio = value;
                if (player != null)
                {
                    // While a replacement audio file is set the main player stays muted whatever
                    // this flag says; the flag takes effect once the replacement is cleared.
                    if (this.ReplacementAudioFile == null)
                        player.AudioVolume = m_bExcludeAudio ? 0.0f : 1.0f;
                }
            }
        }

        #endregion
    }
}
