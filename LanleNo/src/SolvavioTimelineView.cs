using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace LanleNo
{
    /// <summary>
    /// Draws the kept ranges of the edit control's timeline as a strip and moves playback when the
    /// strip is clicked or dragged with the left button.
    /// </summary>
    public class SolvavioTimelineView : UserControl
    {
        /// <summary>
        /// The cached background of the control, preventing screen flicker.
        /// </summary>
        private Bitmap cachedBackground = null;

        /// <summary>
        /// The edit control that provides playback functionality.
        /// </summary>
        private NewSolvavioEditControl ctrl = null;

        /// <summary>
        /// The location of the current playing position.
        /// </summary>
        private int currPlayPos = 0;

        /// <summary>
        /// Lets the timer know to scrub video while the left mouse button is pressed.
        /// </summary>
        private bool mouseDown = false;

        /// <summary>
        /// The last known location of the mouse down.
        /// </summary>
        private Point pos = Point.Empty;

        //
        // Constructor
        //
        public SolvavioTimelineView()
        {
            InitializeComponent();

            // These three styles together stop the background from being erased before the cached
            // bitmap is drawn, which avoids flicker.
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Paint event for the timeline. Draws the green regions.
        /// Caches is drawn in a bitmap, so that the regions don't
        /// need to be redrawn all the time.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (ctrl != null && ctrl.Timeline != null)
            {
                // If the cache doesn't exist, create it
                if (cachedBackground == null || cachedBackground.Width != this.Width || cachedBackground.Height != this.Height)
                {
                    // The cache is sized to the control when it is created. It is rebuilt after
                    // ctrl_OnTimelineReset or SolvavioTimeline_OnLengthChanged set it to null, or
                    // when the control's size no longer matches it.
                    cachedBackground = new Bitmap(this.Width, this.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                    // Draw into the cached bitmap
                    ctrl.Timeline.DrawTimeline(Graphics.FromImage(cachedBackground), new Rectangle(0, 0, this.Width, this.Height));
                }

                // Clear the background first and then the transparent green rectangles will be displayed
                if (cachedBackground != null)
                {
                    e.Graphics.DrawImage(cachedBackground, new Point(0, 0));
                }
                // The playback marker is drawn over the cached image on every paint, so moving it
                // never redraws the ranges.
                e.Graphics.DrawLine(Pens.Blue, new Point(currPlayPos, 0), new Point(currPlayPos, Height));
            }
            else
                base.OnPaint(e);
        }
        
        /// <summary>
        /// The current edit control being used. This changes between each video opened
        /// and so this propery is used constantly to update the info displayed.
        /// </summary>
        public NewSolvavioEditControl EditControl
        {
            get
            {
                return ctrl;
            }
            set
            {
                if (ctrl != null)
                {
                    ctrl.OnTimelineReset -= new EventHandler(ctrl_OnTimelineReset);
                    ctrl.OnFrameChanged -= new NewSolvavioEditControl.DoubleValueCallback(ctrl_OnFrameChanged);
                }
                SolvavioTimeline.OnLengthChanged -= new NewSolvavioEditControl.DoubleValueCallback(SolvavioTimeline_OnLengthChanged);
                ctrl = value;
                // OnLengthChanged is static, so this handler runs when any SolvavioTimeline instance
                // updates, not only ctrl.Timeline.
                SolvavioTimeline.OnLengthChanged += new NewSolvavioEditControl.DoubleValueCallback(SolvavioTimeline_OnLengthChanged);
                ctrl.OnTimelineReset += new EventHandler(ctrl_OnTimelineReset);
                ctrl.OnFrameChanged += new NewSolvavioEditControl.DoubleValueCallback(ctrl_OnFrameChanged);
            }
        }

        /// <summary>
        /// Update the cached image based on the new timeline.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ctrl_OnTimelineReset(object sender, EventArgs e)
        {
            cachedBackground = null;
            this.Refresh();
        }

        /// <summary>
        /// Update the frame being displayed. This is called any time the
        /// control's timed playback is fired.
        /// </summary>
        /// <param name="val"></param>
        private void ctrl_OnFrameChanged(double val)
        {
            // The frame event can arrive off the UI thread, so invalidation goes through Invoke.
            // Invoke throws if the handle is not yet created, and that is swallowed here.
            try
            {
                if (ctrl != null && ctrl.Timeline != null)
                {
                    Rectangle inner = new Rectangle(0, 0, this.Width, this.Height);
                    // Shrinking by 2 pixels matches the border DrawTimeline leaves, so the marker
                    // lines up with the drawn ranges.
                    inner.Inflate(-2, -2);

                    // val is edited time, titles included. The strip is scaled to the original
                    // clip, so the time is converted first. ConvertTime returns -1 inside titles
                    // or credits, which puts the marker left of inner.Left.
                    double time = ctrl.Timeline.ConvertTime(val, TimeConversion.VirtualToReal);
                    double pixelsPerSecond = (double)inner.Width / ctrl.Timeline.OriginalDuration;

                    // Example: a 200-pixel control gives an inner width of 196. With
                    // OriginalDuration 98 s that is 2 px/s, so a real time of 10 s gives 2 + 20 =
                    // 22.
                    currPlayPos = inner.Left + (int)Math.Round(time * pixelsPerSecond);

                    // Force invalidation from the main UI thread
                    Invoke(new InvalidateEvent(this.Invalidate));
                }
            }
            catch { }
        }

        /// <summary>
        /// Mouse down event for the timeline. Starts the scrubbing.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only consider button left down
            if (e.Button == MouseButtons.Left)
            {
                // Seeks at once on press. The timer then repeats the seek every 200 ms with the
                // latest position, so a drag seeks at most five times per second.
                mouseDown = true;
                pos = e.Location;
                SetPosition(pos.X);
                timer1.Enabled = true;
            }
        }

        /// <summary>
        /// Mouse up event for the timeline. Stops the scrubbing.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Only consider button left up
            if (e.Button == MouseButtons.Left)
            {
                mouseDown = false;
                // Stopping the timer ends scrubbing. Playback stays paused.
                timer1.Enabled = false;
            }
        }

        /// <summary>
        /// Mouse move event for the timeline. Setting the position
        /// here interferes with the dragging of the slider object.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mouseDown)
            {
                // Only records the position; the seek happens on the next timer tick.
                pos = e.Location;
            }
        }

        /// <summary>
        /// The event triggered by the timeline when its values have changed.
        /// </summary>
        /// <param name="val"></param>
        private void SolvavioTimeline_OnLengthChanged(double val)
        {
            // Clear the cache
            cachedBackground = null;
            this.Refresh();
        }

        /// <summary>
        ///  Button timer tick event. While the left mouse button is pressed
        ///  the location will continually be set.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (mouseDown)
                SetPosition(pos.X);
        }

        /// <summary>
        /// Set the control's position to the new scrub position.
        /// </summary>
        /// <param name="x"></param>
        private void SetPosition(int x)
        {
            try
            {
                if (ctrl != null && ctrl.Timeline != null)
                {
                    // Pause the video
                    if (ctrl.IsPlaying)
                        ctrl.Pause();

                    // Determine time from position
                    double pixelsPerSecond = this.Width / ctrl.Timeline.OriginalDuration;
                    // Width is an int and OriginalDuration is a double, so this divides in
                    // floating point. Example: Width 200 and 100 s give 2 px/s, so x = 50 maps to
                    // 25 s.
                    double time = x / pixelsPerSecond;

                    // A time inside a cut jumps forward to the start of the next kept range.
                    // GetNextValidTime returns -1 past the last range, and then the position is
                    // left unchanged.
                    if (ctrl.Timeline.IsTimeValid(time))
                    {
                        // CurrentTime is in edited time, so the real time is converted back, with
                        // titles added.
                        ctrl.CurrentTime = ctrl.Timeline.ConvertTime(time, TimeConversion.RealToVirtual);
                    }
                    else
                    {
                        if ((time = ctrl.Timeline.GetNextValidTime(time)) >= 0)
                        {
                            ctrl.CurrentTime = ctrl.Timeline.ConvertTime(time, TimeConversion.RealToVirtual);
                        }
                    }
                }
            }
            catch { }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The timer interval here sets the scrub rate used by timer1_Tick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // SolvavioTimelineView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "SolvavioTimelineView";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Created with components as its container, so it is disposed with the control.
        /// </summary>
        private System.Windows.Forms.Timer timer1;

        /// <summary>
        /// Delegate used to invalidate the control on the UI thread.
        /// </summary>
        private delegate void InvalidateEvent();
    }
}
