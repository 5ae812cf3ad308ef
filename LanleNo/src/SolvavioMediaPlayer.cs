/*
 * Wraps a Windows Media Player ActiveX control and a playback button strip in one user control
 * with a rounded, filled frame, and shows a black panel with a resource image whenever no media
 * URL is loaded. Button presses and the public Play and Pause methods both go through one handler
 * that maps each operation to the player's Ctlcontrols. Setting File loads a URL, stops it and
 * puts the buttons back to paused; a later stop or undefined state reported by the player does the
 * same. Every handler swallows its exceptions, so a failing player call leaves the control
 * unchanged rather than throwing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;


namespace LanleNo
{
    public class SolvavioMediaPlayer : TransparentControlBase
    {
        /// <summary>
        /// Loaded lazily on the first paint with no URL; if the lookup returns null, it is tried
        /// again on every such paint.
        /// </summary>
        System.Drawing.Image m_cachedTWMainLogo = null;
        private System.ComponentModel.IContainer components = null;

        public SolvavioMediaPlayer()
        {
            // Double buffering with all painting done in WM_PAINT keeps the frame and black panel
            // from flickering on repaint.
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            InitializeComponent();

            // Subscribed after InitializeComponent because that is where the player field is
            // created.
            axWindowsMediaPlayer1.PlayStateChange += new AxWMPLib._WMPOCXEvents_PlayStateChangeEventHandler(axWindowsMediaPlayer1_PlayStateChange);
        }

        ~SolvavioMediaPlayer()
        {

        }

        void axWindowsMediaPlayer1_PlayStateChange(object sender, AxWMPLib._WMPOCXEvents_PlayStateChangeEvent e)
        {
            try
            {
                if (axWindowsMediaPlayer1 != null)
                {
                    // WMP play states 0 and 1 are Undefined and Stopped, so reaching either
                    // (including the stop issued by the File setter) resets the buttons and
                    // repaints, keeping the loaded file so it can still be played.
                    if (e.newState <= 1)
                    {
                        playbackCtrl.ForcePaused();
                        // The file is kept, since the File setter's own stop also lands here.
                        Refresh();
                    }
                }
            }
            catch
            {
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The 4-pixel pen is centred on the rectangle's edge, so the 2-pixel inset keeps
                // the whole stroke inside the client area: a 342x328 control gets a 338x324
                // rectangle at (2,2).
                Pen p = new Pen(System.Drawing.Color.Black, 4);
                Rectangle rect = ClientRectangle;
                rect.Inflate(-2, -2);

                AdvancedDrawingLibrary.FillRoundRectangle(e.Graphics, new SolidBrush(Color.FromArgb(255, 250, 156)), rect, 8);
                AdvancedDrawingLibrary.DrawRoundRectangle(e.Graphics, p, rect, 8);
                // The black panel is only drawn while no URL is set; once a file is loaded the
                // player shows its own surface there.
                if (axWindowsMediaPlayer1.URL == null || axWindowsMediaPlayer1.URL == "")
                {
                    // x, y, width, height
                    Rectangle playerArea = new Rectangle(axWindowsMediaPlayer1.Location, axWindowsMediaPlayer1.Size);
                    e.Graphics.FillRectangle(System.Drawing.Brushes.Black, playerArea);
                    // Insetting by 8 on each side turns a 320x240 player area into 304x224 for the
                    // image.
                    playerArea.Inflate(-8, -8);

                    DrawMainTubeWizLogoToControl(e.Graphics, playerArea);
                }
            }
            catch
            {
            }
        }

        void DrawMainTubeWizLogoToControl(System.Drawing.Graphics g, System.Drawing.Rectangle rect)
        {
            try
            {
                if (m_cachedTWMainLogo == null)
                {
                    m_cachedTWMainLogo = ApplicationDefinition.Resources.GetResourceImage("Images.Logos.twmid.png");
                }
                if (m_cachedTWMainLogo != null)
                {
                    // The image fills the rectangle's width and is centred vertically. Example: a
                    // 200x100 image in 304x224 gives aspect 0.5, height 152 and top 112 - 76 = 36.
                    // When the scaled height exceeds the rectangle's height, top goes negative and
                    // the image extends past both edges.
                    float aspectRatio = (float)m_cachedTWMainLogo.Height / m_cachedTWMainLogo.Width;
                    float top = rect.Height / 2 - (rect.Width * aspectRatio / 2);
                    g.DrawImage(m_cachedTWMainLogo, new RectangleF(rect.Left, rect.Top + top, rect.Width, rect.Width * aspectRatio));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Receives the button strip's events and the Play and Pause calls. When Play is pressed
        /// with no file, the buttons are forced back to paused so they don't show a playing state.
        /// </summary>
        void playbackCtrl_PlaybackOperationEvent(PlaybackOperationType op)
        {
            try
            {
                switch (op)
                {
                    case PlaybackOperationType.Play:
                        if (File != null && File != "")
                        {
                            axWindowsMediaPlayer1.Ctlcontrols.play();
                        }
                        else
                        {
                            playbackCtrl.ForcePaused();
                        }
                        break;
                    case PlaybackOperationType.Pause:
                        if (File != null && File != "")
                        {
                            axWindowsMediaPlayer1.Ctlcontrols.pause();
                        }
                        break;
                    case PlaybackOperationType.Next:
                        axWindowsMediaPlayer1.Ctlcontrols.pause();
                        break;
                    case PlaybackOperationType.Previous:
                        axWindowsMediaPlayer1.Ctlcontrols.pause();
                        break;
                    case PlaybackOperationType.FF:
                        axWindowsMediaPlayer1.Ctlcontrols.fastForward();
                        break;
                    case PlaybackOperationType.RW:
                        axWindowsMediaPlayer1.Ctlcontrols.fastReverse();
                        break;
                    // currentPosition is in seconds, so Start pauses at the very beginning.
                    case PlaybackOperationType.Start:
                        axWindowsMediaPlayer1.Ctlcontrols.pause();
                        axWindowsMediaPlayer1.Ctlcontrols.currentPosition = 0;
                        break;
                    case PlaybackOperationType.End:
                        axWindowsMediaPlayer1.Ctlcontrols.pause();
                        axWindowsMediaPlayer1.Ctlcontrols.currentPosition = 1;
                        break;
                }
            }
            catch
            {
            }
        }

        protected override void OnResize(EventArgs e)
        {
            try
            {
                base.OnResize(e);
                // Leaves a 10-pixel margin around the player and room below it for the strip. For
                // 342x328 with a 47-high strip, the player is 322x261 at (10,10) and the strip
                // sits at y=273. The strip's 45x47 MaximumSize clamps the width set here.
                axWindowsMediaPlayer1.Size = new Size(Width - 20, Height - playbackCtrl.Height - 20);
                axWindowsMediaPlayer1.Location = new Point(10, 10);

                playbackCtrl.Size = new Size(Width - 20, playbackCtrl.Height);
                playbackCtrl.Location = new Point(10, axWindowsMediaPlayer1.Bottom + 2);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads back the player's URL, or null when reading it throws.
        /// </summary>
        public string File
        {
            get
            {
                try
                {
                    return axWindowsMediaPlayer1.URL;
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    axWindowsMediaPlayer1.URL = value;
                    // The stop keeps a newly set file from starting on its own. It also raises
                    // PlayStateChange, which resets the buttons again; Refresh then redraws or
                    // hides the black panel to match the new URL.
                    axWindowsMediaPlayer1.Ctlcontrols.stop();
                    playbackCtrl.ForcePaused();
                    Refresh();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Goes through the button handler so the same empty-file check applies.
        /// </summary>
        public void Play()
        {
            try
            {
                playbackCtrl_PlaybackOperationEvent(PlaybackOperationType.Play);
            }
            catch
            {
            }
        }

        public void Pause()
        {
            try
            {
                playbackCtrl_PlaybackOperationEvent(PlaybackOperationType.Pause);
            }
            catch
            {
            }
        }

        /// <summary>     
        /// Clean up any resources being used.      
        /// </summary>     
        protected override void Dispose(bool disposing)
        {
            // Child controls in Controls are disposed by the base Dispose, so only the components
            // container needs handling here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The player's ActiveX state is restored from resources between BeginInit and EndInit; the
        /// positions and sizes set here are replaced by OnResize.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SolvavioMediaPlayer));
            this.axWindowsMediaPlayer1 = new AxWMPLib.AxWindowsMediaPlayer();
            this.playbackCtrl = new LanleNo.PlaybackButtonsControl();
            ((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).BeginInit();
            this.SuspendLayout();
            // 
            // axWindowsMediaPlayer1
            // 
            this.axWindowsMediaPlayer1.Enabled = true;
            this.axWindowsMediaPlayer1.Location = new System.Drawing.Point(9, 15);
            this.axWindowsMediaPlayer1.Name = "axWindowsMediaPlayer1";
            this.axWindowsMediaPlayer1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWindowsMediaPlayer1.OcxState")));
            this.axWindowsMediaPlayer1.Size = new System.Drawing.Size(320, 240);
            this.axWindowsMediaPlayer1.TabIndex = 2;
            // 
            // playbackCtrl
            // 
            this.playbackCtrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.playbackCtrl.BackColor = System.Drawing.Color.White;
            this.playbackCtrl.Location = new System.Drawing.Point(145, 261);
            this.playbackCtrl.MaximumSize = new System.Drawing.Size(45, 47);
            this.playbackCtrl.MinimumSize = new System.Drawing.Size(45, 47);
            this.playbackCtrl.Name = "playbackCtrl";
            this.playbackCtrl.Size = new System.Drawing.Size(45, 47);
            this.playbackCtrl.TabIndex = 1;
            this.playbackCtrl.UseCutDownMode = true;
            this.playbackCtrl.PlaybackOperationEvent +=
                     new PlaybackButtonsControl.PlaybackOperation(playbackCtrl_PlaybackOperationEvent);
            // 
            // SolvavioMediaPlayer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.axWindowsMediaPlayer1);
            this.Controls.Add(this.playbackCtrl);
            this.Name = "SolvavioMediaPlayer";
            this.Size = new System.Drawing.Size(342, 328);
            ((System.ComponentModel.ISupportInitialize)(this.axWindowsMediaPlayer1)).EndInit();
            this.ResumeLayout(false);

        }// InitializeComponent
        
        /// <summary>
        /// Public, so owners can reach the strip and the player directly.
        /// </summary>
        public PlaybackButtonsControl playbackCtrl;
        public AxWMPLib.AxWindowsMediaPlayer axWindowsMediaPlayer1;
    }
}
