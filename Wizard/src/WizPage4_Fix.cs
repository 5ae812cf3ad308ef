/*
 * Provides a wizard page that lets the user trim, rotate, choose aspect handling for, and
 * stabilize the clip held by the wizard's shared edit control. The outer control implements the
 * wizard page interface and forwards every call to a nested Implementation, which finds its
 * controls by name and keeps the page's state. A menu panel leads to four editing panels, and Tab
 * records which one is open. Opening a panel backs up the current edit-control state, Confirm runs
 * the matching save step and Cancel the matching restore step, and both then return to the menu.
 * Initialise must run before OnPostConstruction and Deserialise because it fetches the edit
 * control they use; stabilization runs through a BackgroundWorker that reports progress back to
 * the page.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;
using UIControls;
using UIControls.StyledControls;
using UIControls.HelpSystem;
using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using System.ComponentModel.Design;

using WizardBase;
using Valtania.ResourceManager;
using LanleNo;
#endregion

namespace Wizard
{
	/// <summary>
	/// Wizard page for fixing a clip: trim, rotate, aspect ratio and anti-shake.
	/// </summary>
	public class wizPage4_Fix : ControlBase, IExtendedWizardPage
	{
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The Implementation built here holds all of the page's logic; the wrapper members below
		/// only forward to it through Impl.
		/// </summary>
		public wizPage4_Fix() : base("wizPage4", new wizPage4_Fix.Implementation())
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			this.InitializeComponent();
		}
		
		public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
		{
			Impl.Initialise(forward_enabler, finish_enabler);
		}
		
		/// <summary>
		/// Always 3, whatever was edited on this page.
		/// </summary>
		public int NextPageIndex
		{
			get
			{
				return 3;
			}
		}
		
		/// <summary>
		/// The dictionary is not read; the page keeps its state on the wizard's edit control
		/// instead.
		/// </summary>
		public void Deserialise(IDictionary vars)
		{
			Impl.Deserialise();
		}
		
		public void Serialise(IDictionary vars)
		{
			Impl.Serialise();
		}
		
		public void Undo(IDictionary vars)
		{
			Impl.Cancel();	// no cancel just abort for now
		}

		public void Confirm(IDictionary vars)
		{
			Impl.Confirm();
		}

		public void Cancel(IDictionary vars)
		{
			Impl.Cancel();
		}
		
		public bool HasChanged()
		{
			return Impl.HasChanged;
		}

		/// <summary>
		/// The as-cast yields null if Functionality is not this page's Implementation.
		/// </summary>
		private Implementation Impl
		{
			get
			{
				return Functionality as Implementation;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}
		
		/// <summary>
		/// Reads and writes the clip's trim, orientation, stretch and stabilization settings on the
		/// edit control taken from the SolvavioWizardBase two levels up the parent chain.
		/// </summary>
		private class Implementation : UIFunctionality
		{
			private WizardButtonEnablerCallback m_forward_enabler = null;
			/// <summary>
			/// Trim range in timeline seconds; 0 for end means no end has been marked yet.
			/// </summary>
			private double start = 0;
			private double end = 0;
			private NewSolvavioEditControl ctrl = null;
			private bool m_done_pc = false;
			/// <summary>
			/// Stabilization step labels 1 to 4 in order, restyled by SetActiveHintControls.
			/// </summary>
			private List<Label> m_hints = new List<Label>();
			/// <summary>
			/// True when the edit control had no file path or no preview image at Deserialise;
			/// trim, rotate and aspect then only show a message.
			/// </summary>
			bool m_bSlideshowMode = false;
			/// <summary>
			/// Each entry is a copy of the timeline taken just before a cut, so btnUndo can step
			/// back one cut at a time.
			/// </summary>
			private Stack<SolvavioTimeline> m_undoTimelines = new Stack<SolvavioTimeline>();
			int m_nTab = 0;
			/// <summary>
			/// Range passed to StabilizeClip; DeSerializeShake sets it to the whole clip.
			/// </summary>
			double stabEnd = 0;
			double stabStart = 0;
			/// <summary>
			/// Non-null only while a stabilization run is in progress; the completion handler sets
			/// it back to null.
			/// </summary>
			System.ComponentModel.BackgroundWorker stabilizeWorker = null;
			
			/// <summary>
			/// Each property looks its control up by name on every access, and the as-cast yields
			/// null when the control found is of another type.
			/// </summary>
			protected Panel panelRotate				{ get { return ControlByName("panelRotate") as Panel; } }

protected StyledGroupBox   InvisibleGroupBox0			{ get { return ControlByName("InvisibleGroupBox0") as StyledGroupBox; } }
		protected StyledRadioButton rbNormal			{ get { return ControlByName("rbNormal") as StyledRadioButton; } }
		protected StyledRadioButton rbRotate90			{ get { return ControlByName("rbRotate90") as StyledRadioButton; } }
		protected StyledRadioButton rbLeft				{ get { return ControlByName("rbLeft") as StyledRadioButton; } }
		protected StyledRadioButton rbFlip				{ get { return ControlByName("rbFlip") as StyledRadioButton; } }
		protected Label             Label5				{ get { return ControlByName("Label5") as Label; } }
		protected Label             lblRotation1		{ get { return ControlByName("lblRotation1") as Label; } }
		protected PictureBox        pbRotate			{ get { return ControlByName("pbRotate") as PictureBox; } }

		protected Panel				panelAspect				{ get { return ControlByName("panelAspect") as Panel; } }
	
protected StyledGroupBox   InvisibleGroupBox1			{ get { return ControlByName("InvisibleGroupBox1") as StyledGroupBox; } }
		protected StyledRadioButton rbBorders			{ get { return ControlByName("rbBorders") as StyledRadioButton; } }
		protected StyledRadioButton rbNoBorders			{ get { return ControlByName("rbNoBorders") as StyledRadioButton; } }
		protected Label             Label4				{ get { return ControlByName("Label4") as Label; } }
		protected PictureBox        pbAspect			{ get { return ControlByName("pbAspect") as PictureBox; } }
		protected Label             lblAspect1			{ get { return ControlByName("lblAspect1") as Label; } }

		protected Panel             panelShake				{ get { return ControlByName("panelShake") as Panel; } }
		protected Label             lblShakeHeader			{ get { return ControlByName("lblShakeHeader") as Label; } }
		protected ProgressBar       progressShake			{ get { return ControlByName("progressShake") as ProgressBar; } }
		protected Label             lblStabStatus			{ get { return ControlByName("lblStabStatus") as Label; } }
		protected RoundedYellowButton btnStabilize			{ get { return ControlByName("btnStabilize") as RoundedYellowButton; } }
		protected PictureBox        pbShake					{ get { return ControlByName("pbShake") as PictureBox; } }
		protected Label             lblShakeStart			{ get { return ControlByName("lblShakeStart") as Label; } }
		protected Label             lblShakeEnd				{ get { return ControlByName("lblShakeEnd") as Label; } }
		protected Label             lblStabStep1			{ get { return ControlByName("lblStabStep1") as Label; } }
		protected Label             lblStabStep2			{ get { return ControlByName("lblStabStep2") as Label; } }
		protected Label             lblStabStep3			{ get { return ControlByName("lblStabStep3") as Label; } }
		protected Label             lblStabStep4			{ get { return ControlByName("lblStabStep4") as Label; } }
		protected TextBox           txtStabStart			{ get { return ControlByName("txtStabStart") as TextBox; } }
		protected TextBox           txtStabEnd				{ get { return ControlByName("txtStabEnd") as TextBox; } }

		protected RoundedYellowButton btnStabClear			{ get { return ControlByName("btnStabClear") as RoundedYellowButton; } }
		protected Label             lblStabClear			{ get { return ControlByName("lblStabClear") as Label; } }

		protected Panel panelMenu							{ get { return ControlByName("panelMenu") as Panel; } }

protected StyledGroupBox		InvisibleGroupBox2			{ get { return ControlByName("InvisibleGroupBox2") as StyledGroupBox; } }

		protected SubStructureButton btnTrim			{ get { return ControlByName("btnTrim") as SubStructureButton; } }
		protected SubStructureButton btnRotate			{ get { return ControlByName("btnRotate") as SubStructureButton; } }
		protected SubStructureButton btnAspect			{ get { return ControlByName("btnAspect") as SubStructureButton; } }
		protected SubStructureButton btnShake			{ get { return ControlByName("btnShake") as SubStructureButton; } }
		protected Label             lblTrim				{ get { return ControlByName("lblTrim") as Label; } }
		protected Label             lblTrimDesc			{ get { return ControlByName("lblTrimDesc") as Label; } }
		protected Label             lblRotate			{ get { return ControlByName("lblRotate") as Label; } }
		protected Label             lblRotateDesc		{ get { return ControlByName("lblRotateDesc") as Label; } }
		protected Label             lblAspect			{ get { return ControlByName("lblAspect") as Label; } }
		protected Label             lblAspectDesc		{ get { return ControlByName("lblAspectDesc") as Label; } }
		protected Label             lblShake			{ get { return ControlByName("lblShake") as Label; } }
		protected Label             lblShakeDesc		{ get { return ControlByName("lblShakeDesc") as Label; } }

		protected Panel             panelTrim			{ get { return ControlByName("panelTrim") as Panel; } }
		protected RoundedYellowButton btnStart			{ get { return ControlByName("btnStart") as RoundedYellowButton; } }
		protected RoundedYellowButton btnEnd			{ get { return ControlByName("btnEnd") as RoundedYellowButton; } }
		protected Label             Label0				{ get { return ControlByName("Label0") as Label; } }
		protected Label             Label1				{ get { return ControlByName("Label1") as Label; } }
		protected Label             Label2				{ get { return ControlByName("Label2") as Label; } }
		protected Label             Label3				{ get { return ControlByName("Label3") as Label; } }
		protected TextBox           txtStart			{ get { return ControlByName("txtStart") as TextBox; } }
		protected TextBox           txtEnd				{ get { return ControlByName("txtEnd") as TextBox; } }
		protected PictureBox        pbTrim				{ get { return ControlByName("pbTrim") as PictureBox; } }
		protected Label             lblTrim3			{ get { return ControlByName("lblTrim3") as Label; } }
		protected Label Label6								{ get { return ControlByName("Label6") as Label; } }
		protected RoundedYellowButton btnCut				{ get { return ControlByName("btnCut") as RoundedYellowButton; } }
		protected RoundedYellowButton btnUndo				{ get { return ControlByName("btnUndo") as RoundedYellowButton; } }
		protected SolvavioTimelineView tlView					{ get { return ControlByName("tlView") as SolvavioTimelineView; } }

		/// <summary>
		/// m_done_pc makes the images and handlers get attached only once, so repeated calls do not
		/// make each handler run several times per event.
		/// </summary>
		public override void OnPostConstruction()
		{
			base.OnPostConstruction();

			if (!m_done_pc)
			{
				m_done_pc = true;

				//Rotate:
				pbAspect.Image		= ApplicationDefinition.Resources.GetResourceImage( "Images.Buttons.Structure.Sub.Fix.Aspect.normal.bmp" );
				pbRotate.Image		= ApplicationDefinition.Resources.GetResourceImage( "Images.Buttons.Structure.Sub.Fix.Rotate.normal.bmp" );
				pbShake.Image		= ApplicationDefinition.Resources.GetResourceImage( "Images.Buttons.Structure.Sub.Fix.Shake.normal.bmp" );
				pbTrim.Image		= ApplicationDefinition.Resources.GetResourceImage( "Images.Buttons.Structure.Sub.Fix.Trim.normal.bmp" );

				//Aspect:
				this.rbBorders.CheckedChanged	+= new System.EventHandler(this.rbAspect_CheckedChanged);
				this.rbNoBorders.CheckedChanged	+= new System.EventHandler(this.rbAspect_CheckedChanged);

				this.rbRotate90.CheckedChanged	+= new System.EventHandler(this.rbRotation_CheckedChanged);
				this.rbFlip.CheckedChanged	+= new System.EventHandler(this.rbRotation_CheckedChanged);
				this.rbNormal.CheckedChanged	+= new System.EventHandler(this.rbRotation_CheckedChanged);
				this.rbLeft.CheckedChanged	+= new System.EventHandler(this.rbRotation_CheckedChanged);
				
				//Shake:
				this.btnStabilize.Click += new System.EventHandler(this.btnStabilize_Click);

				//Trim:
				this.btnStart.Click			+= new System.EventHandler(this.btnStart_Click);
				this.btnEnd.Click			+= new System.EventHandler(this.btnEnd_Click);

				// These subscriptions dereference ctrl, so Initialise must already have set it.
				this.ctrl.StabilizationStartTimeChanged += new System.EventHandler(ctrl_StabilizationStartTimeChanged);
				this.ctrl.OnFrameChanged += new NewSolvavioEditControl.DoubleValueCallback(ctrl_OnFrameChanged);
				this.btnCut.Click			+= new System.EventHandler(this.btnCut_Click);
				this.btnUndo.Click			+= new System.EventHandler(this.btnUndo_Click);
				// The timeline view works on the same edit control that the trim and stabilize
				// panels drive.
				tlView.EditControl = ctrl;

				// The list order matches the on-screen steps, so callers can name any one or two
				// of them for highlighting.
				m_hints.Add(this.lblStabStep1);
				m_hints.Add(this.lblStabStep2);
				m_hints.Add(this.lblStabStep3);
				m_hints.Add(this.lblStabStep4);
			}
		}
		/// <summary>
		/// Stores the forward-button callback, which SetStabilizeUIState later uses to disable and
		/// re-enable Next around a stabilization run.
		/// </summary>
		public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
		{
			this.m_forward_enabler = forward_enabler;

			// The page's parent's parent is assumed to be a SolvavioWizardBase. The same cast is used
			// throughout this class.
			this.ctrl = (Parent.Parent as SolvavioWizardBase).EditControl;
			// Default selections; DeSerializeAspect and DeSerializeRotate overwrite them from the
			// edit control when the page or a panel is shown.
			rbBorders.Checked = true;
			rbNormal.Checked = true;
		}

		/// <summary>
		/// Passed as the abort callback for GetThumbnailImage and simply returns true.
		/// </summary>
		bool FakeCB()
		{
			return true;
		}

		/// <summary>
		/// Prepares the page each time it is shown: enables Next, turns off any edit-control mode,
		/// loads the aspect choice, builds rotated preview thumbnails for the four rotation
		/// buttons, and then opens either the trim panel or the menu.
		/// </summary>
		public void Deserialise()
		{
			m_forward_enabler(this, true);
			ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.None;
	
			//create rotate icons
			try
			{
				DeSerializeAspect();
				
				// With no file or no preview there is nothing to trim or rotate, so the page
				// treats the content as a slideshow.
				if (ctrl.FilePath != null && ctrl.PreviewImage != null)
				{
					m_bSlideshowMode = false;

					Bitmap img = ctrl.PreviewImage;
					if (img != null)
					{
						// RotateFlip changes an image in place, so each button works on its own
						// clone and the shared preview stays unrotated.
						this.rbNormal.Image = (Bitmap)img.Clone();
						this.rbNormal.Image = this.rbNormal.Image.GetThumbnailImage(96, 72, new Image.GetThumbnailImageAbort(FakeCB), IntPtr.Zero);

						// Quarter-turn rotations swap width and height, so these thumbnails are
						// 72x96 while the normal and 180-degree ones are 96x72.
						this.rbRotate90.Image = (Bitmap)img.Clone();
						this.rbRotate90.Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
						this.rbRotate90.Image = this.rbRotate90.Image.GetThumbnailImage(72, 96, new Image.GetThumbnailImageAbort(FakeCB), IntPtr.Zero);

						this.rbLeft.Image = (Bitmap)img.Clone();
						this.rbLeft.Image.RotateFlip(RotateFlipType.Rotate270FlipNone);
						this.rbLeft.Image = this.rbLeft.Image.GetThumbnailImage(72, 96, new Image.GetThumbnailImageAbort(FakeCB), IntPtr.Zero);

						this.rbFlip.Image = (Bitmap)img.Clone();
						this.rbFlip.Image.RotateFlip(RotateFlipType.Rotate180FlipNone);
						this.rbFlip.Image = this.rbFlip.Image.GetThumbnailImage(96, 72, new Image.GetThumbnailImageAbort(FakeCB), IntPtr.Zero);
					}				
				}
				else
				{
					m_bSlideshowMode = true;
				}
 
				// The buttons follow the rotation currently set on the edit control.
				ResetBorderButtons(ctrl.OrientationFix);
			}
			catch
			{
			}

            // Easy mode hides the anti-shake entry; ConfigureUIForEasyMode runs after
            // m_bSlideshowMode has been set above, because it also reads that flag.
            ConfigureUIForEasyMode((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy);
			// When the user arrives from the mode page with a file loaded, the trim panel opens at
			// once instead of the menu.
			if(((Parent.Parent as SolvavioWizardBase).CameFromModePage) && ctrl.FilePath != null) //if coming from easy mod
			{
				btnTrim_Click(null, null);
			}
			else
			{
				ShowMenu();
			}
		}
		
		/// <summary>
		/// Leaving the page only switches the edit control out of any interactive mode; the edits
		/// themselves were already written as they were made.
		/// </summary>
		public void Serialise()
		{
			ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.None;
		}

		/// <summary>
		/// The save step for the open panel must run while Tab still names that panel, because
		/// ShowMenu resets Tab to 0.
		/// </summary>
		public void Confirm()
		{
			//save stuff
			ProcessSave();
			ShowMenu();
		}

		/// <summary>
		/// ProcessCancel currently always returns true, so the menu is always shown again.
		/// </summary>
		public void Cancel()
		{
			if (ProcessCancel())
				ShowMenu();
		}

		/// <summary>
		/// Marks the start at the playhead; if no end is set yet, the end defaults to the clip's
		/// full length so one click already gives a range. Example: playhead 12.5, end 0, duration
		/// 60 gives the range 12.5 to 60.
		/// </summary>
		public void btnStart_Click(object sender, System.EventArgs e)
		{
			m_bHasChanged = true;
			start = ctrl.CurrentTime;
			txtStart.Text = ComplexTimeString( start );
			(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( start );
			if (end <= 0)
			{
				end = ctrl.Timeline.TotalDuration;
				txtEnd.Text = ComplexTimeString( end );
				(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( end );
			}
		}
		
		/// <summary>
		/// Marks the end at the playhead; a start of zero or less is normalised to 0 so the range
		/// begins at the clip start.
		/// </summary>
		public void btnEnd_Click(object sender, System.EventArgs e)
		{
			m_bHasChanged = true;
			end = ctrl.CurrentTime;
			txtEnd.Text = ComplexTimeString( end );
			(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( end );
			if (start <= 0)
			{
				start = 0;
				txtStart.Text = ComplexTimeString( start );
				(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( start );
			}
		}

		/// <summary>
		/// Used by undo to show a zero time; formats the time of day only.
		/// </summary>
		private string ComplexTimeString(DateTime dt)
		{
			return dt.ToString("HH:mm:ss.fff");
		}

		/// <summary>
		/// Adds the seconds to DateTime.MinValue and prints the time of day: 75.5 gives
		/// "00:01:15.500". Hours wrap at 24, and a negative value makes AddSeconds throw.
		/// </summary>
		private string ComplexTimeString(double time)
		{
			DateTime timeOfDay = DateTime.MinValue;
			timeOfDay = timeOfDay.AddSeconds(time);
			return timeOfDay.ToString("HH:mm:ss.fff");
		}
		
		/// <summary>
		/// Cuts only a valid range: start at least 0, end above 0 and after start. Example: start
		/// 2, end 5 cuts; start 5, end 5 does nothing.
		/// </summary>
		public void btnCut_Click(object sender, System.EventArgs e)
		{
			if (!(start < 0 || end <= 0 || end <= start ))
			{
				// The marks are in displayed timeline time and are converted with
				// TimeConversion.Actual before CutRange is called.
				double actualStart = ctrl.Timeline.ConvertTime(start, TimeConversion.Actual);
				double actualEnd = ctrl.Timeline.ConvertTime(end, TimeConversion.Actual);

				// The copy is pushed before the cut so Undo can restore the timeline as it was.
				m_undoTimelines.Push(ctrl.Timeline.Clone() as SolvavioTimeline);
				ctrl.Timeline.CutRange(actualStart, actualEnd);

				// After a cut the marks are cleared on both the text boxes and the player (-1), so
				// the next cut needs new marks.
				start = 0;
				txtStart.Text = ComplexTimeString( start );
				(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( -1 );

				end = 0;
				txtEnd.Text = ComplexTimeString( end );
				(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( -1 );
				m_bHasChanged = true;
				this.btnUndo.Enabled = true;
			}
		}

		/// <summary>
		/// Restores the last timeline pushed by btnCut and clears the displayed marks; it does
		/// nothing if no change was made since the panel opened or the stack is empty.
		/// </summary>
		public void btnUndo_Click(object sender, System.EventArgs e)
		{
			if (m_bHasChanged && m_undoTimelines.Count > 0)
			{
				ctrl.Timeline = m_undoTimelines.Pop().Clone() as SolvavioTimeline;

				txtStart.Text = ComplexTimeString( System.DateTime.MinValue );
				(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( -1 );

				txtEnd.Text = ComplexTimeString( System.DateTime.MinValue );
				(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( -1 );
				
				// Undo stays available while earlier cuts remain on the stack.
				this.btnUndo.Enabled = (m_undoTimelines.Count > 0);
			}
		}

		/// <summary>
		/// Rebuilds the two aspect-option previews for the given rotation and enables the aspect
		/// choice only when it can make a difference; btnAspect_Click reads rbBorders.Enabled to
		/// decide whether the aspect panel may open.
		/// </summary>
		private void ResetBorderButtons(RotateFlipType rot)
		{
			try
			{
				Bitmap from = ctrl.PreviewImage;
				if (from == null) return;

				// Both previews use the same rotation and differ only in the last argument, one
				// for each aspect radio button.
				rbBorders.Image		= ctrl.ApplyOrientationFix(from, new Size(96, 72), rot, false).GetThumbnailImage(96, 72, null, System.IntPtr.Zero);
				rbNoBorders.Image	= ctrl.ApplyOrientationFix(from, new Size(96, 72), rot, true).GetThumbnailImage(96, 72, null, System.IntPtr.Zero);
			
				double ratio_source = (double)ctrl.InputSize.Width / (double)ctrl.InputSize.Height;
				bool bForceAspect = true;
				// If the target size differs from the output size, the aspect choice is turned
				// off.
				if (ctrl.TargetSize.Width != ctrl.OutputSize.Width || ctrl.TargetSize.Height != ctrl.OutputSize.Height)
				{
					bForceAspect = false;
				}
				else 
				{
					// Ratios within 0.01 count as equal. Example: 1920x1080 input (1.778) with a
					// 1280x720 target (1.778) and no quarter turn disables the choice; with
					// Rotate90 the choice stays enabled.
					if (Math.Abs(ratio_source - (double)ctrl.TargetSize.Width / ctrl.TargetSize.Height) < 0.01) 
					{
						if (rot != RotateFlipType.Rotate270FlipNone && rot != RotateFlipType.Rotate90FlipNone)
						{
							// Source same ratio as target, and orientation fix doesn't change orientation type.
							// Not much point in having an aspect ratio control in this case.
							bForceAspect = false;
						}
					}
				}

				if (bForceAspect)
				{
					rbNoBorders.Enabled = true;
					rbBorders.Enabled = true;
				}
				else
				{
					rbNoBorders.Enabled = false;
					rbBorders.Enabled = false;
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// 0 means the menu, 1 trim, 2 rotate, 3 aspect and 4 shake; the panel buttons and ShowMenu
		/// set it, and ProcessSave and ProcessCancel dispatch on it.
		/// </summary>
		public int Tab
		{
			get { return m_nTab; }
			set { m_nTab = value; }
		}
		
		/// <summary>
		/// Runs the save step of the panel that is open; Tab 0 or any other value saves nothing.
		/// </summary>
		private void ProcessSave()
		{
			switch (Tab)
			{
				case 0://none
					break;
				case 1://trim
					SerializeTrim();
					break;
				case 2://rotation
					SerializeRotate();
					break;
				case 3://aspect
					SerializeAspect();
					break;
				case 4://shake
					SerializeShake();
					break;
			}
		}
		/// <summary>
		/// Runs the restore step of the panel that is open and always reports success.
		/// </summary>
		private bool ProcessCancel()
		{
			bool cancel = true;
			switch (Tab)
			{
				case 0://none
					break;
				case 1://trim
					CancelTrim();
					break;
				case 2://rotation
					CancelRotate();
					break;
				case 3://aspect
					CancelAspect();
					break;
				case 4://shake
					CancelShake();
					break;
			}
			return cancel;
		}

		/// <summary>
		/// Opens the trim panel. Existing edits must be cleared first, after confirmation, and
		/// declining leaves the page on the menu.
		/// </summary>
		public void btnTrim_Click(object sender, System.EventArgs e)
		{
			if (m_bSlideshowMode)
			{
				StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
				return;
			}

			if (ctrl.EditsExist)
			{
				if (StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_LOSS_ALL"], ApplicationDefinition.StringTable["IDS_LOSS_TITLE"], System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.OK)
				{
					(Parent.Parent as SolvavioWizardBase).ClearAll();
				}
				else
					return;
			}
			// Layout is suspended while the panels are swapped so the parent lays them out once.
			Parent.SuspendLayout();
			(Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
			this.Tab = 1;
			this.panelTrim.Visible = true;
			this.panelAspect.Visible = false;
			this.panelShake.Visible = false;
			this.panelRotate.Visible = false;
			this.panelMenu.Visible = false;
			DeSerializeTrim();
			Parent.ResumeLayout();
			// Cleared after DeSerializeTrim so that only actions taken from here on count as
			// changes for Cancel and Undo.
			m_bHasChanged = false;
			OnScreenHelpManager.NotifyInfoText("wizPage4_Fix", "btnTrim");
		}

		/// <summary>
		/// Opening rotation keeps the trim but, after confirmation, clears the ClearDFace data and
		/// the anti-shake data whenever either exists.
		/// </summary>
		public void btnRotate_Click(object sender, System.EventArgs e)
		{
			if (m_bSlideshowMode)
			{
				StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
				return;
			}

			if (ctrl.ObfuscationBounds.Count > 0 || ctrl.StabilizationOffsets.Count > 0)
			{
				if (StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_LOSS_SOME"], ApplicationDefinition.StringTable["IDS_LOSS_TITLE"], System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.OK)
				{
					(Parent.Parent as SolvavioWizardBase).ClearDFace();
					(Parent.Parent as SolvavioWizardBase).ClearAntiShake();
				}
				else
					return;
			}
			Parent.SuspendLayout();
			(Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
			this.Tab = 2;
			this.panelTrim.Visible = false;
			this.panelAspect.Visible = false;
			this.panelShake.Visible = false;
			this.panelRotate.Visible = true;
			this.panelMenu.Visible = false;
			// Restoring the radio buttons can raise rbRotation_CheckedChanged, which sets
			// m_bHasChanged; the flag is reset after this call so that restore does not count as a
			// user edit.
			DeSerializeRotate();
			Parent.ResumeLayout();
			m_bHasChanged = false;
			OnScreenHelpManager.NotifyInfoText("wizPage4_Fix", "btnRotate");
		}

		/// <summary>
		/// When ResetBorderButtons has disabled the aspect choice, only a message is shown; the
		/// help text below is updated in every case.
		/// </summary>
		public void btnAspect_Click(object sender, System.EventArgs e)
		{
			if (!rbBorders.Enabled)
			{
				StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_NOASPECT_MSG"], ApplicationDefinition.StringTable["IDS_NOASPECT_TITLE"], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			}
			else if (m_bSlideshowMode)
			{
				StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			}
			else
			{
				// Only the ClearDFace data is cleared here; stabilization is kept.
				if (ctrl.ObfuscationBounds.Count > 0)
				{
					if (StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_LOSS_SOME"], ApplicationDefinition.StringTable["IDS_LOSS_TITLE"], System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.OK)
					{
						(Parent.Parent as SolvavioWizardBase).ClearDFace();
					}
					else
						return;
				}
				Parent.SuspendLayout();
				(Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
				this.Tab = 3;
				this.panelTrim.Visible = false;
				this.panelAspect.Visible = true;
				this.panelShake.Visible = false;
				this.panelRotate.Visible = false;
				this.panelMenu.Visible = false;
				DeSerializeAspect();
				Parent.ResumeLayout();
				m_bHasChanged = false;
			}
			OnScreenHelpManager.NotifyInfoText("wizPage4_Fix", "btnAspect");
		}

		/// <summary>
		/// If stabilization offsets exist, the user must accept clearing them; accepting then also
		/// runs ClearAll, and declining leaves the page on the menu. With no offsets, the panel
		/// opens with no prompt.
		/// </summary>
		public void btnShake_Click(object sender, System.EventArgs e)
		{
			if (ctrl.StabilizationOffsets.Count > 0)
			{
				bool lossyTrigger = false;
					
				if (ctrl.StabilizationOffsets.Count > 0)
				{
					if (StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_ANTISHAKECLEAR_MSG"], ApplicationDefinition.StringTable["IDS_ANTISHAKECLEAR_TITLE"], System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == DialogResult.OK)
					{
						lossyTrigger = true;
						(Parent.Parent as SolvavioWizardBase).ClearAntiShake();
					}
					else
					{
						return;
					}
				}
				
				System.Windows.Forms.DialogResult dr = DialogResult.OK;
				if (!lossyTrigger)
				{
					if (ctrl.EditsExist)
					{
						dr = StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_LOSS_ALL"], ApplicationDefinition.StringTable["IDS_LOSS_TITLE"], System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning);
					}
				}

				if (dr == DialogResult.OK)
				{
					(Parent.Parent as SolvavioWizardBase).ClearAll();
				}
				else
					return;
			}

			Parent.SuspendLayout();
			(Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
			// Stabilize mode is set before the panel is shown so the edit control accepts the
			// user's stabilization start and reference picks.
			ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Stabilize;
			this.Tab = 4;
			this.panelTrim.Visible = false;
			this.panelAspect.Visible = false;
			this.panelShake.Visible = true;
			this.panelRotate.Visible = false;
			this.panelMenu.Visible = false;
			DeSerializeShake();
			Parent.ResumeLayout();
			m_bHasChanged = false;
			// The first two steps are highlighted until ctrl_StabilizationStartTimeChanged reports
			// a start time.
			SetActiveHintControls(this.lblStabStep1, this.lblStabStep2);
			OnScreenHelpManager.NotifyInfoText("wizPage4_Fix", "btnShake");
		}

		/// <summary>
		/// Shows the given one or two labels in bold dark red and all other step labels in regular
		/// black; pass null to highlight a single label.
		/// </summary>
		private void SetActiveHintControls(Label lbl1, Label lbl2)
		{
			foreach (Label l in m_hints)
			{
				if (l == lbl1 || l == lbl2)
				{
					l.Font = new Font(l.Font, FontStyle.Bold);
					l.ForeColor = ColorTranslator.FromHtml("#a11212");
				}
				else
				{
					l.Font = new Font(l.Font, FontStyle.Regular);
					l.ForeColor = Color.Black;
				}
			}
		}			

		/// <summary>
		/// Common return point for Confirm, Cancel and Deserialise: switches the wizard buttons
		/// back, turns the edit-control mode off and sets Tab to 0, so a later Confirm or Cancel
		/// does no panel-specific work.
		/// </summary>
		private void ShowMenu()
		{
			Parent.SuspendLayout();
			(Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = true;
			ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.None;
			this.Tab = 0;
			this.panelTrim.Visible = false;
			this.panelAspect.Visible = false;
			this.panelShake.Visible = false;
			this.panelRotate.Visible = false;
			this.panelMenu.Visible = true;
			Parent.ResumeLayout();
			OnScreenHelpManager.NotifyInfoText("wizPage4_Fix", "PAGE");
		}

		/// <summary>
		/// A negative start time means no start is chosen, so stabilizing is disabled and the hints
		/// go back to steps 1 and 2; the check also keeps ComplexTimeString from getting a negative
		/// value.
		/// </summary>
		private void ctrl_StabilizationStartTimeChanged(object sender, EventArgs e)
		{
			//start as a time fixed starting point - we dont want the image to move about prior to stabilizing
			if (ctrl.StabilizationStartTime >= 0.0)
			{
				this.txtStabStart.Text = ComplexTimeString(ctrl.StabilizationStartTime);
				this.btnStabilize.Enabled = true;
				SetActiveHintControls(this.lblStabStep3, null);
			}
			else
			{
				this.txtStabStart.Text = ComplexTimeString(0.0);
				this.btnStabilize.Enabled = false;
				SetActiveHintControls(this.lblStabStep1, this.lblStabStep2);
			}
		}
		
		/// <summary>
		/// The playhead is moved to the stabilization start before the data is cleared.
		/// </summary>
		public void btnStabClear_Click(object sender, System.EventArgs e)
		{
			if (StyledMessageBox.Show(Parent, ApplicationDefinition.StringTable["IDS_STAB_CLEAR_TEXT"], ApplicationDefinition.StringTable["IDS_STAB_CLEAR_TITLE"], System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
			{
				ctrl.CurrentTime = ctrl.StabilizationStartTime;
				(Parent.Parent as SolvavioWizardBase).ClearAntiShake();
				this.btnStabClear.Enabled = false;
			}
			//else do nothing
		}

		/// <summary>
		/// Anti-shake is offered only outside easy mode and only when real video is loaded.
		/// </summary>
		private void ConfigureUIForEasyMode(bool easy)
		{
			this.btnShake.Visible = !easy && !m_bSlideshowMode;
			this.lblShake.Visible = !easy && !m_bSlideshowMode;
			this.lblShakeDesc.Visible = !easy && !m_bSlideshowMode;
        }

		/// <summary>
		/// The button toggles between start and stop, and its text, compared with the string table
		/// entry, tells which action to take.
		/// </summary>
		public void btnStabilize_Click(Object sender, EventArgs e)
		{
			if (this.btnStabilize.Text == ApplicationDefinition.StringTable["IDS_STABILIZE_BUTTON"])
			{
				SetActiveHintControls(this.lblStabStep4, null);
				m_bHasChanged = true;
				this.lblStabStatus.Text = ApplicationDefinition.StringTable["IDS_STABILIZING"];
			
				stabilizeWorker = new System.ComponentModel.BackgroundWorker();
				stabilizeWorker.WorkerReportsProgress = true;
				stabilizeWorker.WorkerSupportsCancellation = true;
				stabilizeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(stabilizeWorker_RunWorkerCompleted);
				stabilizeWorker.ProgressChanged += new ProgressChangedEventHandler(stabilizeWorker_ProgressChanged);

				this.btnStabilize.Text = ApplicationDefinition.StringTable["IDS_STOP_BUTTON"];
				// The completion and progress handlers are attached before the worker is handed to
				// StabilizeClip; the controls are then disabled until the run completes.
				ctrl.StabilizeClip(stabilizeWorker, stabStart, stabEnd);
				SetStabilizeUIState(false); //make screen greyish
			}
			else //the button was clicked while the task was running, so we need to cancel the operation
			{
				this.btnStabilize.Text = ApplicationDefinition.StringTable["IDS_STABILIZE_BUTTON"];
				CancelStabilization();
			}
		}

		/// <summary>
		/// Does nothing when no run is active; CancelAsync only requests a stop, and the completion
		/// handler then resets the UI.
		/// </summary>
		private void CancelStabilization()
		{
			if (stabilizeWorker != null)
				stabilizeWorker.CancelAsync();
		}

		/// <summary>
		/// Frame changes may be raised off the UI thread, so the text update is sent to the text
		/// box's thread with Invoke. The frame value is not used, and failures are ignored.
		/// </summary>
		private void ctrl_OnFrameChanged(double val)
		{
			try
			{
				this.txtStabEnd.Invoke(new SetStabEndText(SetStabEndTextProc));
			}
			catch
			{
			}
		}
		delegate void SetStabEndText();
		
		/// <summary>
		/// Shows the averaged current time as the end only once stabilization offsets exist.
		/// </summary>
		private void SetStabEndTextProc()
		{
			try
			{
				if (ctrl.StabilizationOffsets.Count > 0)
				{
					txtStabEnd.Text = ComplexTimeString(ctrl.CurrentAveragedTime);
				}
			}
			catch
			{

			}
		}

		/// <summary>
		/// Shows lost-track or ready status depending on the result, and ready after a cancel.
		/// Reading the result when the worker failed throws, which the catch absorbs.
		/// </summary>
		private void stabilizeWorker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				if (!e.Cancelled)
				{
					if ((bool)e.Result == false) // stabilization failed due to track lost
					{
						this.lblStabStatus.Text = ApplicationDefinition.StringTable["IDS_STAB_LOST"];
					}
					else
					{
						this.lblStabStatus.Text = ApplicationDefinition.StringTable["IDS_READY"];
					}
				}
				else
				{
					this.lblStabStatus.Text = ApplicationDefinition.StringTable["IDS_READY"];
				}
			}
			catch
			{
			}
			// These resets sit outside the try, so the button and the controls are always
			// restored, whatever happened while the status was set.
			stabilizeWorker = null;
			this.progressShake.Value = 0;
			this.btnStabilize.Text = ApplicationDefinition.StringTable["IDS_STABILIZE_BUTTON"];
			this.btnStabilize.Enabled = false; //since we need to select new points again to re-stabilize
			SetStabilizeUIState(true);
		}

		/// <summary>
		/// Puts the worker's reported percentage straight into the progress bar.
		/// </summary>
		private void stabilizeWorker_ProgressChanged(Object sender, ProgressChangedEventArgs e)
		{
			this.progressShake.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Enables or disables, as one group, the edit control, the clear button, the wizard's own
		/// UI and the Next button, so nothing can change the clip during a run.
		/// </summary>
		private void SetStabilizeUIState(bool state)
		{
			this.ctrl.Enabled = state;
			this.btnStabClear.Enabled = state;//disable the button here instead of in the tab handling so it re-enables after user cancels
			(Parent.Parent as SolvavioWizardBase).SetUIState(state);
			m_forward_enabler(null, state);
		}

		/// <summary>
		/// Values captured when a panel opens, for its Cancel step to restore.
		/// </summary>
		private RotateFlipType m_backupRotation = RotateFlipType.RotateNoneFlipNone;
		private bool m_backupStretch = false;
		private SolvavioTimeline m_backupTimeline = null;
		/// <summary>
		/// Set by every edit action and cleared when a panel opens; Cancel restores backups and
		/// Undo acts only when it is set.
		/// </summary>
		private bool m_bHasChanged = false;

		/// <summary>
		/// Any orientation other than these four leaves the radio buttons as they were.
		/// </summary>
		private void DeSerializeRotate()
		{
			m_backupRotation = ctrl.OrientationFix;
			switch (m_backupRotation)
			{
				case RotateFlipType.RotateNoneFlipNone:		rbNormal.Checked	= true;	break;
				case RotateFlipType.Rotate90FlipNone:		rbRotate90.Checked	= true;	break;
				case RotateFlipType.Rotate180FlipNone:		rbFlip.Checked		= true;	break;
				case RotateFlipType.Rotate270FlipNone:		rbLeft.Checked		= true;	break;
			}
			ResetBorderButtons(m_backupRotation);
		}
		/// <summary>
		/// Restores the saved orientation only if the user changed it, because the radio handler
		/// already wrote each choice to the edit control.
		/// </summary>
		private void CancelRotate()
		{
			if (m_bHasChanged)
			{
				ctrl.OrientationFix = m_backupRotation;
			}
		}
		
		/// <summary>
		/// Also called from Deserialise, so the backup is refreshed each time the page is shown.
		/// </summary>
		private void DeSerializeAspect()
		{
			m_backupStretch = ctrl.StretchToFit;
			if (m_backupStretch)
			{
				rbNoBorders.Checked = true;
			}
			else
			{
				rbBorders.Checked = true;
			}
		}
		/// <summary>
		/// Puts the stretch setting back only if a radio change has overwritten it.
		/// </summary>
		private void CancelAspect()
		{

			if (m_bHasChanged)
			{
				ctrl.StretchToFit = m_backupStretch;
			}
		}

		/// <summary>
		/// Writes the chosen orientation again and refreshes the aspect previews, since the
		/// rotation decides whether the aspect choice is enabled.
		/// </summary>
		private void SerializeRotate()
		{
			try
			{
				if (rbNormal.Checked)		ctrl.OrientationFix = RotateFlipType.RotateNoneFlipNone;
				else if (rbRotate90.Checked) ctrl.OrientationFix = RotateFlipType.Rotate90FlipNone;
				else if (rbFlip.Checked)		ctrl.OrientationFix = RotateFlipType.Rotate180FlipNone;
				else if (rbLeft.Checked)		ctrl.OrientationFix = RotateFlipType.Rotate270FlipNone;

				ResetBorderButtons(ctrl.OrientationFix);
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// If neither radio button is checked, StretchToFit is left unchanged.
		/// </summary>
		private void SerializeAspect()
		{
			try
			{
				if (rbBorders.Checked)
				{
					ctrl.StretchToFit = false;
				}
				else if (rbNoBorders.Checked)
				{
					ctrl.StretchToFit = true;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Clears both marks, keeps a copy of the timeline for CancelTrim and starts with an empty
		/// undo history.
		/// </summary>
		private void DeSerializeTrim()
		{
			start = 0;
			txtStart.Text = ComplexTimeString( start );
			end = 0;
			txtEnd.Text = ComplexTimeString( end );

			m_backupTimeline = ctrl.Timeline.Clone() as SolvavioTimeline;

			this.m_undoTimelines.Clear();
			this.btnUndo.Enabled = false;
		}

		/// <summary>
		/// Rebuilds the timeline from the backup only if something changed; the player marks are
		/// cleared in both cases.
		/// </summary>
		private void CancelTrim()
		{
			if (m_bHasChanged)
				ctrl.Timeline = new SolvavioTimeline( m_backupTimeline );
			(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( -1 );
			(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( -1 );
		}

		/// <summary>
		/// Resets the stabilization panel: buttons disabled, reference rectangle cleared and the
		/// range set to the whole clip.
		/// </summary>
		private bool DeSerializeShake()
		{
			btnStabilize.Enabled = false;
			this.btnStabClear.Enabled = false;
			ctrl.StabilizationReference = Rectangle.Empty;

			stabStart = 0;
			stabEnd = ctrl.Timeline.TotalDuration;
			try
			{
				// The else branch is reached when the clip's total duration is zero or less; it
				// shows the same values as the first branch.
				if (stabStart >= 0 && stabEnd > 0 && stabStart < stabEnd)
				{
					txtStabStart.Text = ComplexTimeString(stabStart);
					txtStabEnd.Text = ComplexTimeString(stabEnd);
				}
				else
				{
					txtStabStart.Text = ComplexTimeString(0);
					txtStabEnd.Text = ComplexTimeString(ctrl.Timeline.TotalDuration);
				}
			}
			catch
			{ }

			return true;
		}
		/// <summary>
		/// If the user made changes, stops any running stabilization and removes its results.
		/// </summary>
		private void CancelShake()
		{
			if (m_bHasChanged)
			{
				CancelStabilization();
				ctrl.ClearStabilization();
			}
		}
		
		/// <summary>
		/// Cuts were applied to the timeline as they were made, so saving only clears the player
		/// marks.
		/// </summary>
		private void SerializeTrim()
		{
			(Parent.Parent as SolvavioWizardBase).Player.SetStartMarking( -1 );
			(Parent.Parent as SolvavioWizardBase).Player.SetEndMarking( -1 );
		}
		
		/// <summary>
		/// Finalizes the anti-shake section when no limits are recorded yet, and clears
		/// stabilization if there are still none afterwards.
		/// </summary>
		private void SerializeShake()
		{
			ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.None;

			if (ctrl.StabilizationLimits.Count == 0)
				ctrl.FinalizeAntiShakeSection();

			if (ctrl.StabilizationLimits.Count == 0)
				ctrl.ClearStabilization();
		}

		/// <summary>
		/// Raised for both the radio button that is unchecked and the one that is checked; the
		/// cascade picks the checked one and writes it straight to the edit control so the preview
		/// updates at once, leaving CancelRotate to undo it.
		/// </summary>
		public void rbRotation_CheckedChanged(object sender, System.EventArgs e)
		{
			m_bHasChanged = true;
			RotateFlipType rot = RotateFlipType.RotateNoneFlipNone;
			if (rbNormal.Checked)
			{
				rot = RotateFlipType.RotateNoneFlipNone;
			}
			else if (rbRotate90.Checked)
			{
				rot = RotateFlipType.Rotate90FlipNone;
			}
			else if (rbFlip.Checked)
			{
				rot = RotateFlipType.Rotate180FlipNone;
			}
			else if (rbLeft.Checked)
			{
				rot = RotateFlipType.Rotate270FlipNone;
			}
			(Parent.Parent as SolvavioWizardBase).EditControl.OrientationFix = rot;
		}
		
		/// <summary>
		/// Writes the stretch setting straight to the edit control when either aspect radio button
		/// changes; with none checked, stretching is turned off.
		/// </summary>
		public void rbAspect_CheckedChanged(object sender, System.EventArgs e)
		{
			m_bHasChanged = true;
			bool stretchToFit = false;
			if (rbBorders.Checked)
			{
				stretchToFit = false;
			}
			else if (rbNoBorders.Checked)
			{
				stretchToFit = true;
			}
			(Parent.Parent as SolvavioWizardBase).EditControl.StretchToFit = stretchToFit;
		}

		/// <summary>
		/// Read by the wrapper's HasChanged; it reflects only the panel opened most recently.
		/// </summary>
		public bool HasChanged
		{
			get { return m_bHasChanged; }
		}
    }
}
}
