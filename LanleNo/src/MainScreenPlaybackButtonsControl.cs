/*
 * Provides a strip of five playback buttons that turn clicks into PlaybackOperationType values
 * raised through PlaybackOperationEvent, and keeps the play/pause icon in step with the requested
 * state. A click handler does nothing unless the event has a subscriber. When one is present, fast
 * seeks and frame steps set the icon before raising the event, while play/pause raises first and
 * then flips the icon. Owners can also set the icon directly through ForcePaused and ForcePlaying.
 * Tooltips are bound at construction and again whenever NormalMode is set, with Lookup resolving
 * help ids to the buttons.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using UIControls.StyledControls;
using UIControls.HelpSystem;


namespace LanleNo
{
	/// <summary>
	/// The buttons sit edge to edge at x = 0, 43, 98, 158 and 213 with widths 43, 55, 60, 55 and
	/// 43. These add up to the control's 256-pixel width.
	/// </summary>
	public class MainScreenPlaybackButtonsControl : System.Windows.Forms.UserControl
    {
        #region Events and delegates
		/// <summary>
		/// Subscribers receive one operation per click, raised synchronously on the thread that
		/// handled the click.
		/// </summary>
		public delegate void PlaybackOperation(PlaybackOperationType op);
		public event PlaybackOperation PlaybackOperationEvent;
        #endregion

        // Required designer variable.
        private System.ComponentModel.IContainer components = null;
		private UIControls.StyledControls.PlaybackButton cmdFastBack;
		private UIControls.StyledControls.PlaybackButton cmdFrameBack;
		private UIControls.StyledControls.PlaybackButton cmdPlayPause;
		private UIControls.StyledControls.PlaybackButton cmdFrameForward;
		private UIControls.StyledControls.PlaybackButton cmdFastForward;

		private bool m_normal_mode = true;

        #region Constructor
		public MainScreenPlaybackButtonsControl()
        {
            InitializeComponent();
            // Tooltips are bound after InitializeComponent because Lookup returns the button
            // fields, which are null until the designer code has created them.
            InitialiseTooltips();
        }
        #endregion

        #region Accessors
		

		public void ForcePaused()
		{
			cmdPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED;
		}

		public void ForcePlaying()
		{
			cmdPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_PLAYING;
		}
        #endregion

        #region Button Event Methods
		private void cmdFastBack_Click(object sender, System.EventArgs e)
        {
            // Without a subscriber the click is ignored entirely, so the icon is not switched
            // either.
            if(this.PlaybackOperationEvent != null)
            {
                ForcePlaying();
                this.PlaybackOperationEvent(PlaybackOperationType.RW);
            }
        }

        private void cmdFrameBack_Click(object sender, System.EventArgs e)
        {
            if(this.PlaybackOperationEvent != null)
            {
                ForcePaused();
                this.PlaybackOperationEvent(PlaybackOperationType.Previous);
            }
        }

		private void cmdPlayPause_Click(object sender, System.EventArgs e)
        {
            if(this.PlaybackOperationEvent != null)
            {
                // The current icon is the only record of play state here: a paused icon means the
                // click asks to play. The event is raised before the icon flips, so if a
                // subscriber throws, the icon keeps its old state.
                if(cmdPlayPause.Mode == PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED)
                {
                    this.PlaybackOperationEvent(PlaybackOperationType.Play);
                    cmdPlayPause.Mode = PlaybackButton.ButtonType.BUTTON_TYPE_PLAYING;
                }
                else
                {
                    this.PlaybackOperationEvent(PlaybackOperationType.Pause);
                    cmdPlayPause.Mode = PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED;
                }
            }
        }

        private void cmdFrameForward_Click(object sender, System.EventArgs e)
        {
            if(this.PlaybackOperationEvent != null)
            {
                ForcePaused();
                this.PlaybackOperationEvent(PlaybackOperationType.Next);
            }
        }

		private void cmdFastForward_Click(object sender, System.EventArgs e)
        {
            if(this.PlaybackOperationEvent != null)
            {
                ForcePlaying();
                this.PlaybackOperationEvent(PlaybackOperationType.FF);
            }
        }

        #endregion
        
        #region Cleanup
        /// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        #endregion

        #region Component Designer generated code
        /// <summary>
		/// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cmdFastBack = new UIControls.StyledControls.PlaybackButton();
			this.cmdFrameBack = new UIControls.StyledControls.PlaybackButton();
			this.cmdPlayPause = new UIControls.StyledControls.PlaybackButton();
			this.cmdFrameForward = new UIControls.StyledControls.PlaybackButton();
			this.cmdFastForward = new UIControls.StyledControls.PlaybackButton();
			this.SuspendLayout();
			// 
			// cmdFastBack
			// 
			this.cmdFastBack.BackColor = System.Drawing.Color.Red;
			this.cmdFastBack.Location = new System.Drawing.Point(0, 0);
			this.cmdFastBack.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_FF_BACKWARD;
			this.cmdFastBack.Name = "cmdFastBack";
			this.cmdFastBack.Size = new System.Drawing.Size(43, 63);
			this.cmdFastBack.TabIndex = 0;
			this.cmdFastBack.Click += new System.EventHandler(this.cmdFastBack_Click);
			// 
			// cmdFrameBack
			// 
			this.cmdFrameBack.BackColor = System.Drawing.Color.DarkRed;
			this.cmdFrameBack.Location = new System.Drawing.Point(43, 0);
			this.cmdFrameBack.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_STEPFRAME_BACKWARD;
			this.cmdFrameBack.Name = "cmdFrameBack";
			this.cmdFrameBack.Size = new System.Drawing.Size(55, 63);
			this.cmdFrameBack.TabIndex = 1;
			this.cmdFrameBack.Click += new System.EventHandler(this.cmdFrameBack_Click);
			// 
			// cmdPlayPause
			// 
			this.cmdPlayPause.BackColor = System.Drawing.Color.PaleGreen;
			this.cmdPlayPause.Location = new System.Drawing.Point(98, 0);
			this.cmdPlayPause.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_PAUSED;
			this.cmdPlayPause.Name = "cmdPlayPause";
			this.cmdPlayPause.Size = new System.Drawing.Size(60, 63);
			this.cmdPlayPause.TabIndex = 2;
			this.cmdPlayPause.Click += new System.EventHandler(this.cmdPlayPause_Click);
			// 
			// cmdFrameForward
			// 
			this.cmdFrameForward.BackColor = System.Drawing.Color.DarkRed;
			this.cmdFrameForward.Location = new System.Drawing.Point(158, 0);
			this.cmdFrameForward.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_STEPFRAME_FOREWARD;
			this.cmdFrameForward.Name = "cmdFrameForward";
			this.cmdFrameForward.Size = new System.Drawing.Size(55, 63);
			this.cmdFrameForward.TabIndex = 3;
			this.cmdFrameForward.Click += new System.EventHandler(this.cmdFrameForward_Click);
			// 
			// cmdFastForward
			// 
			this.cmdFastForward.BackColor = System.Drawing.Color.Red;
			this.cmdFastForward.Location = new System.Drawing.Point(213, 0);
			this.cmdFastForward.Mode = UIControls.StyledControls.PlaybackButton.ButtonType.BUTTON_TYPE_FF_FOREWARD;
			this.cmdFastForward.Name = "cmdFastForward";
			this.cmdFastForward.Size = new System.Drawing.Size(43, 63);
			this.cmdFastForward.TabIndex = 4;
			this.cmdFastForward.Click += new System.EventHandler(this.cmdFastForward_Click);
			// 
			// MainScreenPlaybackButtonsControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.cmdFastForward);
			this.Controls.Add(this.cmdFrameForward);
			this.Controls.Add(this.cmdPlayPause);
			this.Controls.Add(this.cmdFrameBack);
			this.Controls.Add(this.cmdFastBack);
			this.Name = "MainScreenPlaybackButtonsControl";
			this.Size = new System.Drawing.Size(256, 63);
			this.ResumeLayout(false);

		}
        #endregion

		/// <summary>
		/// Setting this re-runs InitialiseTooltips, so the tooltips are bound again even when the
		/// value does not change.
		/// </summary>
		public bool NormalMode
		{
			get{return m_normal_mode;}
			set{m_normal_mode = value; InitialiseTooltips();}
		}

		#region Tooltip Methods
		private void InitialiseTooltips()
		{
			string id = string.Format("videoplayer_{0}", m_normal_mode? "normal" : "normal");
			// we use this opportunity to initialise the tooltips on our controls
			UIControls.HelpSystem.OnScreenHelpManager.InitialiseTooltipsOnPage(id, new OnScreenHelpManager.ControlLookupDelegate(Lookup));
		}

		/// <summary>
		/// The help manager calls this to turn a control id from the tooltip page into one of the
		/// five buttons. Ids are matched case-sensitively against the field names, and any other id
		/// yields null.
		/// </summary>
		private Control Lookup(string id)
		{
			switch (id)
			{
				case "cmdPlayPause":
					return this.cmdPlayPause;
				case "cmdFastForward":
					return this.cmdFastForward;
				case "cmdFastBack":
					return this.cmdFastBack;
				case "cmdFrameBack":
					return this.cmdFrameBack;
				case "cmdFrameForward":
					return this.cmdFrameForward;
			}
			return null;
		}
		#endregion
	}
}
