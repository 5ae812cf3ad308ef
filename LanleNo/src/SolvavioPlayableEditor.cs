/*
 * Hosts a NewSolvavioEditControl together with the playback button strip, a 0-1000 position slider
 * and two time labels, and keeps them in step. Button operations go to
 * playbackCtrl_PlaybackOperationEvent, which pauses, plays at a set speed or seeks the edit
 * control. Dragging the slider pauses and seeks to the matching fraction of the timeline. In the
 * other direction, frame, state, length and timeline-reset callbacks update the slider, the labels
 * and the play/pause icon, marshalling to the UI thread through Invoke. m_lengthSecs holds the
 * length used to turn seconds into slider positions, and handleCreated gates the calls that need a
 * window handle.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using UIControls.StyledControls;
using System.Drawing;

namespace LanleNo
{
	public class SolvavioPlayableEditor : UserControl
	{
		private System.Windows.Forms.Label lblTimeInfo;
		private System.Windows.Forms.Label lblTotalTimeInfo;
		public NewSolvavioEditControl editCtrl;

		private MainScreenPlaybackButtonsControl playbackButtonsControl1;
		private UIControls.StyledControls.StyledTrackbar tbSlider;
		private System.ComponentModel.IContainer components = null;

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

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tbSlider = new UIControls.StyledControls.StyledTrackbar();
			this.lblTimeInfo = new System.Windows.Forms.Label();
			this.lblTotalTimeInfo = new System.Windows.Forms.Label();
			this.playbackButtonsControl1 = new LanleNo.MainScreenPlaybackButtonsControl();
			this.editCtrl = new LanleNo.NewSolvavioEditControl();
			this.SuspendLayout();
			// 
			// tbSlider
			// 
			this.tbSlider.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.tbSlider.BackColor = System.Drawing.Color.Transparent;
			this.tbSlider.EndMarking = -1;
			this.tbSlider.Location = new System.Drawing.Point(88, 262);
			this.tbSlider.Maximum = 1000;
			this.tbSlider.Minimum = 0;
			this.tbSlider.Name = "tbSlider";
			this.tbSlider.Size = new System.Drawing.Size(264, 17);
			this.tbSlider.StartMarking = -1;
			this.tbSlider.TabIndex = 2;
			this.tbSlider.Value = 0;
			this.tbSlider.ValueChanged += new System.EventHandler(this.tbSlider_ValueChanged);
			// 
			// lblTimeInfo
			// 
			this.lblTimeInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.lblTimeInfo.BackColor = System.Drawing.Color.Transparent;
			this.lblTimeInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTimeInfo.ForeColor = System.Drawing.Color.White;
			this.lblTimeInfo.Location = new System.Drawing.Point(30, 258);
			this.lblTimeInfo.Name = "lblTimeInfo";
			this.lblTimeInfo.Size = new System.Drawing.Size(56, 12);
			this.lblTimeInfo.TabIndex = 3;
			this.lblTimeInfo.Text = "00:00:00";
			this.lblTimeInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// lblTotalTimeInfo
			// 
			this.lblTotalTimeInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.lblTotalTimeInfo.BackColor = System.Drawing.Color.Transparent;
			this.lblTotalTimeInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTotalTimeInfo.ForeColor = System.Drawing.Color.White;
			this.lblTotalTimeInfo.Location = new System.Drawing.Point(30, 270);
			this.lblTotalTimeInfo.Name = "lblTotalTimeInfo";
			this.lblTotalTimeInfo.Size = new System.Drawing.Size(56, 12);
			this.lblTotalTimeInfo.TabIndex = 4;
			this.lblTotalTimeInfo.Text = "00:00:00";
			this.lblTotalTimeInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// playbackButtonsControl1
			// 
			this.playbackButtonsControl1.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.playbackButtonsControl1.Location = new System.Drawing.Point(63, 304);
			this.playbackButtonsControl1.Name = "playbackButtonsControl1";
			this.playbackButtonsControl1.NormalMode = true;
			this.playbackButtonsControl1.Size = new System.Drawing.Size(256, 63);
			this.playbackButtonsControl1.TabIndex = 5;
			this.playbackButtonsControl1.PlaybackOperationEvent += new LanleNo.MainScreenPlaybackButtonsControl.PlaybackOperation(this.playbackCtrl_PlaybackOperationEvent);
			// 
			// editCtrl
			// 
			this.editCtrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.editCtrl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.editCtrl.CurrentControlMode = LanleNo.NewSolvavioEditControl.ControlMode.Overlay;
			this.editCtrl.CurrentTime = 0;
			this.editCtrl.DFaceBlurStrength = 8;
			this.editCtrl.DFaceIncludeArea = true;
			this.editCtrl.DFaceType = LanleNo.NewSolvavioEditControl.ObfuscationType.Rectangle;
			this.editCtrl.ImageForNewImageOverlays = null;
			this.editCtrl.IsBlurVisible = false;
			this.editCtrl.Location = new System.Drawing.Point(32, 18);
			this.editCtrl.Logo = null;
			this.editCtrl.Name = "editCtrl";
			this.editCtrl.OrientationFix = System.Drawing.RotateFlipType.RotateNoneFlipNone;
			this.editCtrl.PlaySpeed = 1;
			this.editCtrl.ReplacementAudioFile = null;
			this.editCtrl.SelectedObfuscation = -1;
			this.editCtrl.Size = new System.Drawing.Size(320, 240);
			this.editCtrl.StabilizationReference = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.editCtrl.StabilizationStartTime = -1;
			this.editCtrl.StretchToFit = false;
			this.editCtrl.TabIndex = 0;
			this.editCtrl.Url = null;
			this.editCtrl.OnStateChanged += new MediaCore.MediaPlayer.PlayerStateCallback(this.editCtrl_OnStateChanged);
			this.editCtrl.OnFrameChanged += new LanleNo.NewSolvavioEditControl.DoubleValueCallback(this.editCtrl_OnFrameChanged);
			this.editCtrl.OnTimelineReset += new System.EventHandler(this.editCtrl_OnTimelineReset);
			// 
			// SolvavioPlayableEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(250)), ((System.Byte)(156)));
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.Controls.Add(this.playbackButtonsControl1);
			this.Controls.Add(this.lblTotalTimeInfo);
			this.Controls.Add(this.lblTimeInfo);
			this.Controls.Add(this.tbSlider);
			this.Controls.Add(this.editCtrl);
			this.MinimumSize = new System.Drawing.Size(384, 367);
			this.Name = "SolvavioPlayableEditor";
			this.Size = new System.Drawing.Size(384, 367);
			this.ResumeLayout(false);

		}
		#endregion
		
		/// <summary>
		/// Set and cleared by the HandleCreated and HandleDestroyed handlers. Invoke needs a
		/// handle, so slider and state updates are skipped while this is false.
		/// </summary>
		bool handleCreated = false;
		/// <summary>
		/// Length in seconds, used as the divisor when converting times to the 0-1000 slider scale.
		/// It is set by editCtrl_OnLengthChanged and editCtrl_OnTimelineReset.
		/// </summary>
		double m_lengthSecs = 0.0;
		public SolvavioPlayableEditor()
		{
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

			InitializeComponent();

			// A missing or unloadable background resource is ignored, and the control keeps its
			// BackColor.
			try
			{
				this.BackgroundImage = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.VideoControl.background.bmp");
			}
			catch
			{
			}

			// Subscribes to a static event and is never unsubscribed here. Every instance
			// therefore stays reachable from SolvavioTimeline and keeps receiving length changes.
			SolvavioTimeline.OnLengthChanged +=new LanleNo.NewSolvavioEditControl.DoubleValueCallback(editCtrl_OnLengthChanged);
			this.HandleCreated +=new EventHandler(SolvavioPlayableEditor_HandleCreated);
			this.HandleDestroyed +=new EventHandler(SolvavioPlayableEditor_HandleDestroyed);

			
			// Shows 00:00:00 for both labels until a length arrives.
			SetDuration(0.0);
		}

		private void SolvavioPlayableEditor_HandleDestroyed(object sender, EventArgs e)
		{
			handleCreated = false;
		}

		private void SolvavioPlayableEditor_HandleCreated(object sender, EventArgs e)
		{
			handleCreated = true;
		}

		private void playbackCtrl_PlaybackOperationEvent(PlaybackOperationType op)
		{
			switch(op)
			{
				case PlaybackOperationType.Play:
					editCtrl.PlaySpeed = 1;
					editCtrl.Play();
					break;
				case PlaybackOperationType.Pause:
					editCtrl.Pause();
					break;
				case PlaybackOperationType.Next:
				{
					editCtrl.Pause();
					// Frame steps pause first and then move CurrentTime by one frame's length.
					editCtrl.CurrentTime += editCtrl.SecondsPerFrame;
					break;
				}
				case PlaybackOperationType.Previous:
				{
					editCtrl.Pause();
					editCtrl.CurrentTime -= editCtrl.SecondsPerFrame;
					break;
				}
				case PlaybackOperationType.FF:
					// FF and RW both play at three times normal speed; the negative speed plays
					// backward.
					editCtrl.PlaySpeed = 3;
					editCtrl.Play();
					break;
				case PlaybackOperationType.RW:
					editCtrl.PlaySpeed = -3;
					editCtrl.Play();
					break;
				case PlaybackOperationType.Start:
					editCtrl.Pause();
					editCtrl.CurrentTime = 0.0;
					break;
				case PlaybackOperationType.End:
					editCtrl.Pause();
					editCtrl.CurrentTime = editCtrl.Timeline.TotalDuration;
					break;
				default:
					break;
			}
		}
		
		private delegate void NonUIThreadPauseSet();

		/// <summary>
		/// When called off the UI thread, this re-invokes itself on the button strip's thread, so
		/// ForcePaused runs on the UI thread.
		/// </summary>
		private void SetPause()
		{
			if(playbackButtonsControl1.InvokeRequired)
			{
				playbackButtonsControl1.Invoke(new NonUIThreadPauseSet(SetPause));
				return;
			}
			playbackButtonsControl1.ForcePaused();
		}
		
		private delegate void NonUIThreadSliderSet(int value);

		/// <summary>
		/// Values are on the slider's 0-1000 scale. Updates that arrive before the handle exists
		/// are dropped rather than queued.
		/// </summary>
		private void SetSliderPosition(int value)
		{
			if (this.handleCreated)
			{
				if (this.tbSlider.InvokeRequired)
				{
					this.tbSlider.Invoke(new NonUIThreadSliderSet(this.SetSliderPosition), new object[] { value});
				}
				else
				{
					this.tbSlider.Value = value;
				}
			}
		}
		
		private void editCtrl_OnFrameChanged(double val)
		{
			try
			{
				double currentSecs = val;
				double totalSecs = m_lengthSecs;

				// Example: a frame at 30 s of a 120 s length gives 0.25, so the slider moves to
				// 250.
				double intVal = currentSecs/totalSecs;
				this.SetSliderPosition((int)(intVal * 1000));
				this.SetDuration(editCtrl.Timeline.TotalDuration);

				// Once playback reaches or passes the length, the button strip shows the paused
				// icon.
				if(currentSecs >= totalSecs)
				{
					this.SetPause();
				}
			}
			catch
			{
				// may be invoked before this control has been created 
				//    resulting in exceptions to the calling code.
			}

		}
		
		private delegate void ForceCall();

		private void editCtrl_OnStateChanged(MediaCore.MediaPlayer.MediaStatus status)
		{
			try
			{
				if (this.handleCreated)
				{
					// Paused and Stopped show the paused icon; every other status shows the
					// playing icon.
					if (status == MediaCore.MediaPlayer.MediaStatus.Paused || status == MediaCore.MediaPlayer.MediaStatus.Stopped)
					{
						
						this.Invoke(new ForceCall(playbackButtonsControl1.ForcePaused));				
					}
					else
					{
						this.Invoke(new ForceCall(playbackButtonsControl1.ForcePlaying));
					}
				}
			}
			catch
			{
				// may be invoked before this control has been created 
				//    resulting in exceptions to the calling code.
			}
		}

		private delegate void TimeSetDelegate(double dur);
		/// <summary>
		/// Marshals to the button strip's thread, then redraws both time labels for the given
		/// duration in seconds.
		/// </summary>
		private void SetDuration(double dur)
		{
			if(playbackButtonsControl1.InvokeRequired)
			{
				playbackButtonsControl1.Invoke(new TimeSetDelegate(SetDuration), new object[] {dur});
				return;
			}
			this.UpdateDurationLabels(dur);
		}
		
		private void editCtrl_OnLengthChanged(double val)
		{
			try
			{
				// The length is stored before the labels are refreshed, so later slider
				// conversions use it even if SetDuration throws.
				m_lengthSecs = val;
				SetDuration(val);
			}
			catch
			{
				// may occur before the UI thread has been created - resulting in invocation 
				//    exceptions prior to form creation. 
			}
		}

		private void UpdateDurationLabels(double duration)
		{
			// update duration
			if (tbSlider.Value >= tbSlider.Minimum && tbSlider.Value <= tbSlider.Maximum )
			{
				// The current-time label follows the slider, not the player. Example: slider 500
				// with a 600 s duration gives 300 s, shown as 00:05:00. The HH format wraps hours
				// past a day.
				double valInSec = ((double)tbSlider.Value / (double)tbSlider.Maximum) * duration;
				DateTime sliderTime = new DateTime(DateTime.MinValue.AddSeconds(valInSec).Ticks);

				this.lblTimeInfo.Text	= sliderTime.ToString("HH:mm:ss");
			}

			DateTime totalTime = new DateTime(DateTime.MinValue.AddSeconds(duration).Ticks);

			// Durations under 570 seconds are shown in green and longer ones in red.
			if(duration < 570)
			{
				lblTotalTimeInfo.ForeColor = Color.Green;
			}
			else
			{
				lblTotalTimeInfo.ForeColor = Color.Red;
			}

			this.lblTotalTimeInfo.Text = totalTime.ToString("HH:mm:ss");

		}
		
		private void tbSlider_ValueChanged(object sender, EventArgs e)
		{
			if (tbSlider.Value >= tbSlider.Minimum && tbSlider.Value <= tbSlider.Maximum)
			{
				double totalDuration = editCtrl.Timeline.TotalDuration;
				// This is the fraction of the 1000-step range. Example: value 250 on a 120 s
				// timeline seeks to 30 s. The result is clamped to between 0 and TotalDuration.
				double currentFrac = ((double)tbSlider.Value / (double)(tbSlider.Maximum-tbSlider.Minimum));
				double currentTimeInMSec = currentFrac * totalDuration;

				if(currentTimeInMSec < 0)
					currentTimeInMSec = 0;
				else
				if(currentTimeInMSec >= editCtrl.Timeline.TotalDuration)
					currentTimeInMSec = editCtrl.Timeline.TotalDuration;

				// Seeking pauses playback first, so a slider change leaves the player paused.
				editCtrl.Pause();
				editCtrl.CurrentTime = currentTimeInMSec;

				SetDuration(editCtrl.Timeline.TotalDuration);
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public Color CurrentTimeColor
		{
			get
			{
				return this.lblTimeInfo.ForeColor;
			}
			set
			{
				this.lblTimeInfo.ForeColor = value;
			}
		}
		
		/// <summary>
		/// Converts a time in seconds to the slider scale for the start marker; for example, 60 s
		/// of 120 s gives 500. Any negative value clears the marker with -1, the value the designer
		/// starts with.
		/// </summary>
		public void SetStartMarking(double val)
		{
			if( val >= 0 )
			{
				double currentSecs = val;
				double totalSecs = m_lengthSecs;
				double intVal = currentSecs/totalSecs;
				tbSlider.StartMarking = (int)(intVal * 1000);
			}
			else
			{
				tbSlider.StartMarking = -1;
			}
		}
		
		/// <summary>
		/// Same conversion as SetStartMarking, applied to the end marker.
		/// </summary>
		public void SetEndMarking(double val)
		{
			if( val >= 0 )
			{
				double currentSecs = val;
				double totalSecs = m_lengthSecs;
				double intVal = currentSecs/totalSecs;
				tbSlider.EndMarking = (int)(intVal * 1000);
			}
			else
			{
				tbSlider.EndMarking = -1;
			}
		}
		
		/// <summary>
		/// Rereads the length from the current timeline so m_lengthSecs and the labels match it. A
		/// null timeline leaves both unchanged.
		/// </summary>
		private void editCtrl_OnTimelineReset(object sender, EventArgs e)
		{
			try
			{
				if(editCtrl.Timeline != null)
				{
					m_lengthSecs = editCtrl.Timeline.TotalDuration;
					SetDuration(m_lengthSecs);
				}
			}
			catch
			{
				// another exception can be thrown if this code is called before the handle is
				//    created, hence this try/catch block.
			}
		}

	}
}
