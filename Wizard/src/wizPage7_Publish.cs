/*
 * Provides the last page of a wizard, where the user can save the current overlay look as a custom
 * style, export the edited video, or upload a video. The outer control passes the wizard's
 * lifecycle calls to a nested Implementation, which looks up its controls by name and switches
 * between a menu, a style-saving preview view and an export/upload view. Tab records which view is
 * showing and decides what Confirm and Cancel do. Export runs on a BackgroundWorker whose
 * completion leads into DoUpload, and every outcome ends in ExportUploadFinished, which unlocks
 * the controls again. Initialise must run before Deserialise or any button handler, because those
 * use the edit control that Initialise stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Solvavio.Interfaces;
using Solvavio.VideoServiceInterface;
using Solvavio.VideoFinder;
using Solvavio.VideoFinder.Providers;
using Valtania.ResourceManager;
using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;
using UIControls.StyledControls;
using UIControls.HelpSystem;
using UIControls;
using WizardBase;
using FileDlgExtenders;
using Solvavio.VideoServiceProviders;
using LanleNo;
using AppMode = Wizard.WizardMode;

namespace Wizard
{
	/// <summary>
	/// Wizard page shell that sends Deserialise, Serialise, Undo, Confirm and Cancel to its
	/// Implementation; NextPageIndex and HasChanged answer directly without consulting it.
	/// </summary>
	public class wizPage7_Publish : ControlBase, IExtendedWizardPage
	{
        public wizPage7_Publish()
            : base("wizPage7", new Implementation())
        {
			InitializeComponent();
		}

        #region IExtendedWizardPage Members

        public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
        {
            Impl.Initialise(forward_enabler, finish_enabler);
        }

        /// <summary>
        /// Always 0, whichever view is showing.
        /// </summary>
        public int NextPageIndex
        {
            get { return 0; }
        }

        #endregion

		#region IWizardPage Members

		public void Deserialise(System.Collections.IDictionary vars)
		{
			Impl.Deserialise(vars);
		}

		public void Serialise(System.Collections.IDictionary vars)
		{
			Impl.Serialise(vars);
		}

		/// <summary>
		/// Undo takes the same path as Cancel, so during an export it asks the same stop-export
		/// question.
		/// </summary>
		public void Undo(System.Collections.IDictionary vars)
		{
			Impl.Cancel(vars);
		}

		public void Confirm(System.Collections.IDictionary vars)
		{
			Impl.Confirm(vars);
		}

		public void Cancel(System.Collections.IDictionary vars)
		{
			Impl.Cancel(vars);
		}

		/// <summary>
		/// Reports no changes, whatever was saved, exported or uploaded on this page.
		/// </summary>
		public bool HasChanged()
		{
            return false;
		}

		#endregion

		/// <summary>
		/// Casts the base Functionality back to Implementation; because it uses as, any other type
		/// would give null here.
		/// </summary>
		private Implementation Impl
		{
			get { return Functionality as Implementation; }
		}


		#region Component Designer generated code
		/// <summary>
		/// Disposes the designer components only on an explicit Dispose, and then lets the base
		/// class clean up.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}		
		#endregion

        /// <summary>
        /// Holds the page's behaviour. Each control property calls ControlByName on every access
        /// rather than caching the control, and the fields at the end keep the edit control, the
        /// current view and any export or upload in progress.
        /// </summary>
        private class Implementation : UIFunctionality, IFeedbackProvider
        {
			protected Panel panelPreview
			{
				get { return ControlByName("panelPreview") as Panel; }
			}

			protected Label Label5
			{
				get { return ControlByName("Label5") as Label; }
			}

			protected PictureBox pbPreview
			{
				get { return ControlByName("pbPreview") as PictureBox; }
			}

			protected Label lblTemplateDesc
			{
				get { return ControlByName("lblTemplateDesc") as Label; }
			}

			protected RoundedYellowButton btnSave
			{
				get { return ControlByName("btnSave") as RoundedYellowButton; }
			}

			protected ComboBox cmbCustomStyles
			{
				get { return ControlByName("cmbCustomStyles") as ComboBox; }
			}

			protected Panel panelUpload
			{
				get { return ControlByName("panelUpload") as Panel; }
			}

			protected Label lblUpload
			{
				get { return ControlByName("lblUpload") as Label; }
			}

			protected StyledRadioButton rdoExportAndUpload
			{
				get { return ControlByName("rdoExportAndUpload") as StyledRadioButton; }
			}

			protected StyledRadioButton rdoExportOnly
			{
				get { return ControlByName("rdoExportOnly") as StyledRadioButton; }
			}

			protected Label lblStatus
			{
				get { return ControlByName("lblStatus") as Label; }
			}

			protected ProgressBar progressStatus
			{
				get { return ControlByName("progressStatus") as ProgressBar; }
			}

			protected RoundedYellowButton cmdStart
			{
				get { return ControlByName("cmdStart") as RoundedYellowButton; }
			}

			protected RoundedYellowButton cmdCancel
			{
				get { return ControlByName("cmdCancel") as RoundedYellowButton; }
			}

			protected PictureBox pbUpload
			{
				get { return ControlByName("pbUpload") as PictureBox; }
			}

			protected Label lblRestricted
			{
				get { return ControlByName("lblRestricted") as Label; }
			}

            protected StyledRadioButton rbUploadFile
            {
                get { return ControlByName("rbUploadFile") as StyledRadioButton; }
            }

			protected Panel panelMenu
			{
				get { return ControlByName("panelMenu") as Panel; }
			}

            protected StyledGroupBox InvisibleGroupBox2
            {
                get { return ControlByName("InvisibleGroupBox2") as StyledGroupBox; }
            }

			protected SubStructureButton btnPreview
			{
				get { return ControlByName("btnPreview") as SubStructureButton; }
			}

			protected SubStructureButton btnUpload
			{
				get { return ControlByName("btnUpload") as SubStructureButton; }
			}

			protected Label lblPreview
			{
				get { return ControlByName("lblPreview") as Label; }
			}

			protected Label lblPreviewDesc
			{
				get { return ControlByName("lblPreviewDesc") as Label; }
			}

			protected Label lblUploadMenu
			{
				get { return ControlByName("lblUploadMenu") as Label; }
			}

			protected Label lblUploadDesc
			{
				get { return ControlByName("lblUploadDesc") as Label; }
			}

			protected Panel panelMenuEasy
			{
				get { return ControlByName("panelMenuEasy") as Panel; }
			}

            protected StyledGroupBox EasyInvisibleGroupBox2
            {
                get { return ControlByName("EasyInvisibleGroupBox2") as StyledGroupBox; }
            }

			protected SubStructureButton btnEasyUpload
			{
				get { return ControlByName("btnEasyUpload") as SubStructureButton; }
			}

			protected Label lblEasyUploadMenu
			{
				get { return ControlByName("lblEasyUploadMenu") as Label; }
			}

			protected Label lblEasyUploadDesc
			{
				get { return ControlByName("lblEasyUploadDesc") as Label; }
			}

			/// <summary>
			/// The forward callback is kept for Deserialise and SerializeUpload, which turn the
			/// wizard's forward button on and off.
			/// </summary>
			public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
			{
				m_forward_enabler = forward_enabler;

				// The wizard host is reached through Parent.Parent. Every use of SolvavioWizardBase
				// here relies on that nesting, and the cast yields null otherwise.
				ctrl = (this.Parent.Parent as SolvavioWizardBase).EditControl;
			}

			bool FakeCB()
			{
				return true;
			}

			/// <summary>
			/// Runs on entering the page: it enables forward, puts the edit control into
			/// compositing mode and always returns to a menu, the simplified one in easy or
			/// slideshow mode.
			/// </summary>
			public void Deserialise(System.Collections.IDictionary vars)
			{
				m_forward_enabler(this, true);

				ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Compositing;

                bool easy = ((this.Parent.Parent as SolvavioWizardBase).Mode == AppMode.EasyMode || (this.Parent.Parent as SolvavioWizardBase).SlideshowMode);

				ShowMenu(easy);
			}

			/// <summary>
			/// Refills the style combo. A null array leaves it empty, and the text is reset to the
			/// default style name from the string table whatever names were loaded.
			/// </summary>
			public void InitialiseStyleList(string[] styleNames)
			{
				cmbCustomStyles.Items.Clear();
                if (styleNames != null)
                {
                    cmbCustomStyles.Items.AddRange(styleNames);
                }
                cmbCustomStyles.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_DEFAULT_NAME"];
			}
			
			/// <summary>
			/// On leaving the page the edit control goes back to timeline mode; vars is not
			/// written.
			/// </summary>
			public void Serialise(System.Collections.IDictionary vars)
			{
				ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Timeline;
			}

			public void Confirm(System.Collections.IDictionary vars)
			{
				ProcessSave(vars);			
			}

			public void Cancel(System.Collections.IDictionary vars)
			{
				// The menu comes back only if ProcessCancel succeeds; if the user declines to stop
				// an export, the upload view stays.
				if(ProcessCancel(vars)) 
				{
					bool easy = ((this.Parent.Parent as SolvavioWizardBase).Mode == AppMode.EasyMode || (this.Parent.Parent as SolvavioWizardBase).SlideshowMode);
					ShowMenu(easy);
				}
			}
			
			/// <summary>
			/// Saves the current overlay look as a named custom style. An exception anywhere below
			/// is swallowed by the empty catch, so a failed save shows no message and the list is
			/// not reloaded.
			/// </summary>
			public void btnSave_Click(object sender, System.EventArgs e)
			{
				try
				{
					// ensure the text box does not contain any "invalid" characters 
					// the replace the 'naughty' chars with underscores\
					string style_name = cmbCustomStyles.Text;
					// Each invalid file-name character becomes '_', so for example "Red/Blue" is
					// stored as "Red_Blue".
					foreach(char ch in Path.GetInvalidFileNameChars())
					{
						style_name = style_name.Replace(ch,'_');
					}

					// The predefined check uses the cleaned name, so a name that only matches a
					// predefined style after replacement is refused too.
					if( (this.Parent.Parent as SolvavioWizardBase).StyleManager.IsPreDefinedStyle(style_name))
					{
						StyledMessageBox.Show(
							this.Parent,
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_PREDEFINED_MSG"],
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_PREDEFINED_TITLE"],
							MessageBoxButtons.OK,
							MessageBoxIcon.Information
							);
						return;
					}

					// The match is on the cleaned name against the combo items that
					// InitialiseStyleList loaded from the style manager.
					if (cmbCustomStyles.Items.Contains(style_name)) // check if the style already exists 
					{
						// ask the user if they want to overwrite the custom style
						DialogResult dr = StyledMessageBox.Show(
							this.Parent,
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_OVERWRITE_MSG"],
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_OVERWRITE_TITLE"],
							MessageBoxButtons.OKCancel,
							MessageBoxIcon.Question
							);

						// if they don't want to overwrite, break out and go back to the save window
						if (dr == DialogResult.Cancel) 
						{
							return;
						}
					}

					StyleDefinitionManager.StyleProperties processed_style = new StyleDefinitionManager.StyleProperties();
                    // Starts from the current template when there is one, so any properties not
                    // set below keep the template's values; otherwise a fresh StyleProperties is
                    // used.
                    if (StyleDefinitionManager.CurrentTemplate != null)
                    {
                        processed_style = StyleDefinitionManager.CurrentTemplate;
                    }
                    else
                    {
                        processed_style = new StyleDefinitionManager.StyleProperties();
                    }

					// One TextProperties value is refilled for each overlay type below and then
					// passed with that page's name.
					UIControls.TextStyleControl.TextProperties text_prop = new TextStyleControl.TextProperties();

					processed_style.Name = style_name;
					SortedList<int, NewSolvavioEditControl.Overlay> overlays;

					// For each of the four overlay types only the first overlay in the sorted list
					// (the lowest key) is sampled. A type with no overlays leaves that page's
					// properties as they were in the starting style.
					overlays = ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Title);
					if(overlays != null && overlays.Count > 0)
					{
						text_prop.BackColor = overlays.Values[0].text.backColor;
						text_prop.Animation = overlays.Values[0].animation;
						text_prop.Font      = overlays.Values[0].text.font;
						text_prop.Style     = overlays.Values[0].text.font.Style;
						text_prop.TextColor = overlays.Values[0].text.textColor;
						
						processed_style.SetStylePropertiesForPage("Titles", text_prop); 
					}
					overlays= ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Credit);
					if(overlays != null && overlays.Count > 0)
					{
						text_prop.BackColor = overlays.Values[0].text.backColor;
						text_prop.Animation = overlays.Values[0].animation;
						text_prop.Font      = overlays.Values[0].text.font;
						text_prop.Style     = overlays.Values[0].text.font.Style;
						text_prop.TextColor = overlays.Values[0].text.textColor;
						
						processed_style.SetStylePropertiesForPage("Credits", text_prop); 
					}

					overlays = ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Caption);
					if(overlays != null && overlays.Count > 0)
					{
						text_prop.BackColor = overlays.Values[0].text.backColor;
						text_prop.Animation = overlays.Values[0].animation;
						text_prop.Font      = overlays.Values[0].text.font;
						text_prop.Style     = overlays.Values[0].text.font.Style;
						text_prop.TextColor = overlays.Values[0].text.textColor;
						
						processed_style.SetStylePropertiesForPage("Captions", text_prop); 
					}

					overlays = ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Subtitle);
					if(overlays != null && overlays.Count > 0)
					{
						text_prop.BackColor = overlays.Values[0].text.backColor;
						text_prop.Animation = overlays.Values[0].animation;
						text_prop.Font      = overlays.Values[0].text.font;
						text_prop.Style     = overlays.Values[0].text.font.Style;
						text_prop.TextColor = overlays.Values[0].text.textColor;
						
						processed_style.SetStylePropertiesForPage("Subtitles", text_prop); 
					}
					if (ctrl.Logo != null) 
					{
						// The logo image is cloned so that the stored style holds its own Image,
						// separate from the one the edit control keeps using.
						processed_style.Logo = (Image) ctrl.Logo.sourceImage.Clone(); 
						processed_style.LogoHorizontal = ctrl.Logo.horiz; 
						processed_style.LogoVertical = ctrl.Logo.vert;
					}
					if (ctrl.Url != null)
					{
						// Only the URL overlay's text is kept, not its formatting.
						processed_style.URL = ctrl.Url.text.text;	
					}

					(this.Parent.Parent as SolvavioWizardBase).StyleManager.SaveCustomStyle(style_name, processed_style);

					StyledMessageBox.Show(
						this.Parent,
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_STYLE_SAVED_MSG"],
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CS_STYLE_SAVED_TITLE"],
						MessageBoxButtons.OK,
						MessageBoxIcon.Information
						);

                    // Reloads the list so the new name appears; this also resets the combo text to
                    // the default name.
                    InitialiseStyleList((this.Parent.Parent as SolvavioWizardBase).StyleManager.GetFriendlyNames(true));
				}
				catch
				{
				}
			}

			/// <summary>
			/// 0 is the menu, 1 the preview/style view and 3 the upload view. ShowMenu and the
			/// button handlers set it, and ProcessSave and ProcessCancel switch on it.
			/// </summary>
			public int Tab
			{
				get { return m_nTab; }
				set { m_nTab = value; }
			}

			/// <summary>
			/// Any other Tab value skips the switch and leaves good_save true. In the upload view
			/// SerializeUpload returns false, so Confirm there disables forward and stays on the
			/// upload view instead of going back to the menu.
			/// </summary>
			private void ProcessSave(System.Collections.IDictionary vars)
			{
				bool good_save = true;
				switch(m_nTab)
				{
					case 0:
						break;
					case 1:
						SerializePreview(vars);
						break;
					case 3:
						good_save = SerializeUpload(vars);
						break;
				}

                bool easy = ((this.Parent.Parent as SolvavioWizardBase).Mode == AppMode.EasyMode || (this.Parent.Parent as SolvavioWizardBase).SlideshowMode);

				if(good_save)
					ShowMenu(easy);
			}

			/// <summary>
			/// Only the upload view can refuse: CancelExport returns false when an export is
			/// running and the user declines to stop it.
			/// </summary>
			private bool ProcessCancel(System.Collections.IDictionary vars)
			{
				bool good_cancel = true;
				switch(m_nTab)
				{
					case 0:
						break;
					case 1:
						break;
					case 3:
						good_cancel = CancelExport();
						break;
				}

				return good_cancel;
			}

			/// <summary>
			/// Switches to the preview view and turns off the wizard's own button mode so the
			/// page's buttons take over. Layout is suspended so the three panel changes paint once.
			/// A failure while loading style names leaves the combo as it was.
			/// </summary>
			public void btnPreview_Click(object sender, System.EventArgs e)
			{
				this.Parent.SuspendLayout();

				(this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;

				this.Tab = 1;

				panelPreview.Visible = true;
				panelUpload.Visible = false;
				panelMenu.Visible = false;

				try
				{
                    InitialiseStyleList((this.Parent.Parent as SolvavioWizardBase).StyleManager.GetFriendlyNames(true));
				}
				catch
				{
				}

				this.Parent.ResumeLayout();
				OnScreenHelpManager.NotifyInfoText("wizPage7_Publish","btnPreview");
			}
			
			public void btnUpload_Click(object sender, System.EventArgs e)
			{
				this.Parent.SuspendLayout();

				(this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
				(this.Parent.Parent as SolvavioWizardBase).ShowSaveButton = false;
				
				this.Tab = 3;

				panelPreview.Visible = false;
				panelUpload.Visible = true;
				panelMenu.Visible = false;

                // Timelines longer than 600 duration units can only be exported. For example, 601
                // disables export-and-upload and selects export-only, while exactly 600 still
                // allows upload.
                if (ctrl.Timeline.TotalDuration > 600.0)
                {
                    lblRestricted.Visible = true;
                    rdoExportAndUpload.Enabled = false;
                    rdoExportOnly.Checked = true;
                }
                else
                {
                    lblRestricted.Visible = false;
                    rdoExportAndUpload.Enabled = true;
                    rdoExportAndUpload.Checked = true;
                }

				this.Parent.ResumeLayout();
			}

			/// <summary>
			/// Returns to the menu: it restores wizard button mode, resets Tab to 0 and shows just
			/// one of the two menu panels.
			/// </summary>
			private void ShowMenu(bool easy) 
			{
				this.Parent.SuspendLayout();
                
                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = true;

                this.Tab = 0;

				panelPreview.Visible = false;
				panelUpload.Visible = false;
                if (easy)
                {
                    panelMenu.Visible = false;
                    panelMenuEasy.Visible = true;
                }
                else
                {
                    panelMenuEasy.Visible = false;
                    panelMenu.Visible = true;
                }

				this.Parent.ResumeLayout();
				OnScreenHelpManager.NotifyInfoText("wizPage7_Publish","PAGE");
			}

			private void DeSerializePreview(System.Collections.IDictionary vars)
			{
			}

			private void DeSerializeUpload(System.Collections.IDictionary vars)
			{
			}

			private void SerializePreview(System.Collections.IDictionary vars)
			{
			}
			
			/// <summary>
			/// Disables the forward button and reports failure, which keeps ProcessSave from
			/// leaving the upload view.
			/// </summary>
			private bool SerializeUpload(System.Collections.IDictionary vars)
			{
				m_forward_enabler(this, false);
				return false;
			}

            public override void OnPostConstruction()
            {
                base.OnPostConstruction();

                // m_done_pc makes image loading and handler wiring happen once, so repeated calls
                // do not subscribe the click handlers twice. btnEasyUpload shares btnUpload_Click,
                // so the easy menu opens the same upload view.
                if (!m_done_pc)
				{
					pbPreview.Image = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Publish.Preview.normal.bmp");
					pbUpload.Image  = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Publish.Publish.normal.bmp");

					m_done_pc = true;

					cmdStart.BringToFront();
					cmdStart.Click += new System.EventHandler(cmdStart_Click);
					cmdCancel.Click += new System.EventHandler(cmdCancel_Click);
					btnEasyUpload.Click += new System.EventHandler(btnUpload_Click);
				}
            }

			private void cmdCancel_Click(object sender, System.EventArgs e)
			{
				// A non-null service means an upload is under way, so Cancel targets it;
				// ExportUploadFinished clears it, so a later export's Cancel stops the export.
				if(service != null)
				{
					CancelUpload();
				}
				else
				{
					CancelExport();
				}
			}

			/// <summary>
			/// Returns true when no export is running, when the user confirms, or when an exception
			/// occurs; it returns false only when the user answers Cancel. CancelAsync only
			/// requests a stop, and the UI is reset later in export_worker_RunWorkerCompleted when
			/// the worker reports it was cancelled.
			/// </summary>
			private bool CancelExport()
			{
				try 
				{
					if(this.export_worker != null)
					{
						if(StyledMessageBox.Show(this.Parent, ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_CANCEL_TEXT"],
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_CANCEL_TITLE"], MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
						{
							this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CANCELLING"];
							this.export_worker.CancelAsync();
							return true;
						}
						else
						{
							return false;
						}
					}
				}
				catch {}
				return true;
			}

			/// <summary>
			/// Follows the same return rules as CancelExport, but asks the video service to cancel;
			/// the question reuses the export cancel title.
			/// </summary>
			private bool CancelUpload()
			{
				try 
				{
					if(service != null)
					{
						if(StyledMessageBox.Show(this.Parent, ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_CANCEL_TEXT"],
							ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_CANCEL_TITLE"], MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
						{
							this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CANCELLING"];
							service.Cancel();
							return true;
						}
						else
						{
							return false;
						}
					}
				}
				catch {}
				return true;
			}

			private void cmdStart_Click(object sender, System.EventArgs e)
			{
				this.DoExportUpload();
			}

			/// <summary>
			/// Locks the options, swaps Start for Cancel and disables the wizard UI, then either
			/// uploads a chosen file or exports first. Each branch hands off to DoUpload or
			/// ExportUploadFinished, either directly or through the worker's completion handler, to
			/// undo this locked state.
			/// </summary>
			private void DoExportUpload()
			{
				ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Previewing;

				this.rdoExportAndUpload.Enabled = false;
				this.rdoExportOnly.Enabled = false;
				this.rbUploadFile.Enabled = false;

				this.cmdCancel.Visible = true;
				this.cmdStart.Visible = false;

				this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORTING"];
				this.lblStatus.Visible = true;
				this.progressStatus.Visible = true;
				(this.Parent.Parent as SolvavioWizardBase).SetUIState(false);

				if(this.rbUploadFile.Checked)
				{
                    // dr starts as Abort, so the standard dialog below runs when not on XP or when
                    // the custom dialog throws before returning a result.
                    DialogResult dr = DialogResult.Abort;
                    string filename = null;

                    try
                    {
                        if ((this.Parent.Parent as SolvavioWizardBase).IsXP)
                        {
                            VideoOpenFileDialogControl ofd = new VideoOpenFileDialogControl();
                            ofd.ShowSlideshowInfo = false;
                            ofd.FileDlgCaption = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_FILE_CAPTION"];
                            // Unregistered products get the restricted file filter; the same
                            // license check picks the filter in the fallback dialog and in
                            // GetExportFilename.
                            if (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Register)
                                ofd.FileDlgFilter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_FILTER_RESTRICTED"];
                            else
                                ofd.FileDlgFilter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_FILTER"];
                            ofd.FileDlgFilterIndex = 0;
                            // If reading the saved target path throws, the user's personal
                            // documents folder is used instead.
                            try
                            {
                                ofd.FileDlgInitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.TargetPath;
                            }
                            catch
                            {
                                ofd.FileDlgInitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            }
                            dr = ofd.ShowDialog(this.Parent);
                            filename = ofd.FileDlgFileName;
                        }
                    }
                    catch
                    {
                    }

                    // if that isn't successful then use the normal file dlg
                    if (dr == DialogResult.Abort)
                    {
                        OpenFileDialog ofd = new OpenFileDialog();
                        if (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Register)
                            ofd.Filter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_FILTER_RESTRICTED"];
                        else
                            ofd.Filter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_FILTER"];
                        ofd.FilterIndex = 0;
                        try
                        {
                            ofd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.TargetPath;
                        }
                        catch
                        {
                            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                        dr = ofd.ShowDialog(this.Parent);
                        filename = ofd.FileName;
                    }

					// A cancelled dialog or a null file name releases the locked UI without
					// uploading.
					if(dr == DialogResult.OK && filename != null)					
					{
						m_upload_filename = filename;
						this.DoUpload();
					}
					else
					{
						this.ExportUploadFinished();
					}
				}
				else
				{
                    // A null name means the user cancelled the save dialog.
                    export_filename = GetExportFilename();
                    if (export_filename != null)
                    {
						// The exported file becomes the upload source once the worker finishes.
						m_upload_filename = export_filename;

						// The worker is created here but run by ctrl.ExportToFile; its progress
						// and completion events drive the bar and the upload step that follows.
						export_worker = new BackgroundWorker();
                        // add a handler for the ProgressChanged event.
                        export_worker.ProgressChanged += 
                            new
                            ProgressChangedEventHandler(export_worker_ProgressChanged);

                        // add a handler for the RunWorkerComplete event.
                        export_worker.RunWorkerCompleted += 
                            new 
                            RunWorkerCompletedEventHandler(export_worker_RunWorkerCompleted);

						export_worker.WorkerReportsProgress = true;
                        export_worker.WorkerSupportsCancellation = true;
                        
                        ctrl.ExportToFile(export_filename, export_worker);
                    }
                    else
					{
						this.ExportUploadFinished();
					}
				}
			}

			/// <summary>
			/// Clears export_worker first so that a later Cancel click no longer offers to stop an
			/// export. A cancelled or failed export ends the operation, and so does any exception
			/// in this handler. Only a successful export goes on to DoUpload, which also handles
			/// the export-only choice by finishing.
			/// </summary>
			private void export_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
			{
                try 
                {
                    this.export_worker = null;

                    if (e.Cancelled == true)
                    {
                        this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CANCELLED"];
                        ExportUploadFinished();
                        return;
                    }

                    if (e.Result != null) // 'Result' is null if the export succeeded, otherwise it holds the error info,
                    // which is reported to the user and may optionally be submitted
                    {
                        // The user is offered to submit the error report only when the edit
                        // control's IsTubeWiz flag is set; err is read from Result with as.
                        if ((this.Parent.Parent as SolvavioWizardBase).EditControl.IsTubeWiz)
                        {
                            NewSolvavioEditControl.ExportErrorReport err = e.Result as NewSolvavioEditControl.ExportErrorReport;
                            DialogResult dr = StyledMessageBox.Show(
                                this.Parent,
                                err.Exception.Message + Environment.NewLine + ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_SUBMIT"],
                                ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_FAILED"],
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Error
                                );
                            if (dr == DialogResult.Yes)
                            {
                                (this.Parent.Parent as SolvavioWizardBase).SafeReportTubeWizError(err.Exception, err.Vfi);
                            }
                        }
                        this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_FAILED"];
                        ExportUploadFinished();
                        return;
                    }

                    DialogResult result = StyledMessageBox.Show(
                        this.Parent,
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_MSG_1"] + Environment.NewLine + 
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_MSG_2"],
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_TITLE"],
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1
                        );

                    // Yes opens the exported file through the shell; if it fails to start, the
                    // failure is ignored and the upload step still runs.
                    if (result == DialogResult.Yes)
                    {
                        try
                        {
                            ProcessStartInfo startInfo = null;
                            startInfo = new ProcessStartInfo(export_filename);
                            Process.Start(startInfo);
                        }
                        catch {}
                    }
                    
                    this.DoUpload();
                }
                catch
                {
                    ExportUploadFinished();
                }
			}

			/// <summary>
			/// Called after a successful export or after a file was picked. Exported files are
			/// added to the recent-video list and picked files are not. In export-only mode it just
			/// finishes; otherwise it gets upload details and credentials from the YouTube service,
			/// signs in, uploads with this object as progress feedback, and records the returned
			/// URL.
			/// </summary>
			private void DoUpload()
			{
                // reset the status
                this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_READY"];
                progressStatus.Value = 100;

                // make a note of the existance of this video in the MRU
                MRUVideo mrv = null;
                if (!this.rbUploadFile.Checked)
                {
                    mrv = VideoFinderManager.MRUVideoFinder.AddVideo(m_upload_filename, ctrl.MRUThumbnail);
                }

                if (!this.rdoExportOnly.Checked)
                {
                    this.lblStatus.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOADING"];

                    // While service is set, cmdCancel_Click goes to CancelUpload;
                    // ExportUploadFinished clears it again.
                    service = VideoServiceProviderManager.CreateVideoService("YouTube");
                    
                    IUploadParameters upload_params = service.CreateUploadParameters();
                    
                    string username;
                    string password;
                    service.ShowUploadDialog(this.Parent, upload_params, out username, out password);

                    // update the MRU with the (potentially) changed video title and description
                    if (mrv != null)
                    {
                        mrv.Title       = upload_params.Title;
                        mrv.Description = upload_params.Description;
                        VideoFinderManager.MRUVideoFinder.Flush();
                    }

                    // A null username after the dialog skips sign-in and upload, and the operation
                    // simply finishes.
                    if(username != null)
                    {
						string videoURL = null;

						bool authenticated = false;

						try
						{
							// If Initialise throws, its message is shown and authenticated stays
							// false, so no upload is attempted.
							service.Initialise(username, password);
							authenticated = true;
						}
						catch(Exception e)
						{
							StyledMessageBox.Show(this.Parent, e.Message);
						}

						if(authenticated)
						{

							DialogResult dr = DialogResult.No;

							try 
							{
								// Services that do not report progress get a marquee bar; the
								// others get a continuous bar that Notify fills.
								if(!service.IndicatesProgress)
								{
									this.progressStatus.Style = ProgressBarStyle.Marquee;
								}
								else
								{
									this.progressStatus.Style = ProgressBarStyle.Continuous;
								}


                                // Upload receives this object as IFeedbackProvider, so its
                                // progress reports arrive in Notify(int) while this call is still
                                // running.
                                videoURL = service.Upload(m_upload_filename, upload_params, this);
                                if (mrv != null)
                                {
                                    mrv.URL = videoURL;
                                    VideoFinderManager.MRUVideoFinder.Flush();
                                }
								dr = StyledMessageBox.Show(this.Parent, ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_COMPLETE_MSG_1"] + Environment.NewLine + 
									ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_COMPLETE_MSG_2"] + Environment.NewLine + 
									ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_COMPLETE_MSG_3"],
									ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_COMPLETE_TITLE"],
									MessageBoxButtons.YesNo,
									MessageBoxIcon.Information,
									MessageBoxDefaultButton.Button1
									);
							}
							catch (Exception e)
							{
								// A failure is shown in a Yes/No box under the upload title, so
								// answering Yes opens the user's home page just as it does after
								// success.
								dr = StyledMessageBox.Show(this.Parent, e.Message,
									ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_UPLOAD_COMPLETE_TITLE"],
									MessageBoxButtons.YesNo,
									MessageBoxIcon.Information,
									MessageBoxDefaultButton.Button1
									);
							}

							if(dr == DialogResult.Yes)
							{
								service.ShowUserHomePage();
							}
						}
                        this.ExportUploadFinished();
                    }
                    else
                    {
                        this.ExportUploadFinished();
                    }
                }
                else
                {
                    this.ExportUploadFinished();
                }
			}

			/// <summary>
			/// Scales a percentage to the bar's Maximum and truncates: with Maximum 1000 and 33
			/// percent the value becomes 330. Unlike Notify, it does not clamp the percentage.
			/// </summary>
			private void export_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
			{
				this.progressStatus.Value =
					(int)((this.progressStatus.Maximum) * ((double)e.ProgressPercentage / 100.0));				
			}

			/// <summary>
			/// The cleanup point for every outcome: it returns the edit control to compositing
			/// mode, re-enables the options, swaps Cancel back for Start, clears service and
			/// re-enables the wizard UI.
			/// </summary>
			private void ExportUploadFinished()
			{
				ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Compositing;

				this.rdoExportAndUpload.Enabled = true;
				this.rdoExportOnly.Enabled = true;
				this.rbUploadFile.Enabled = true;

				this.cmdCancel.Visible = false;
				this.cmdStart.Visible = true;
				service = null;
				(this.Parent.Parent as SolvavioWizardBase).SetUIState(true);
				this.lblStatus.Visible = false;
				this.progressStatus.Visible = false;
			}

			/// <summary>
			/// Keeps showing the save dialog until the user cancels, which returns null, or picks a
			/// path different from ctrl.FilePath. Each OK saves the chosen folder as the next
			/// TargetPath before that check, so even a refused choice changes the start folder. The
			/// check is a plain string comparison with ctrl.FilePath.
			/// </summary>
			private string GetExportFilename()
			{
                SaveFileDialog dlg = new SaveFileDialog();
                if (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Register)
                    dlg.Filter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_OUT_FILTER_RESTRICTED"];
                else
                    dlg.Filter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_VIDEO_FILE_OUT_FILTER"];
                dlg.FilterIndex = 0;

                try
                {
                    dlg.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.TargetPath;
                }
                catch
                {
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                dlg.ShowHelp = false;
                // CheckPathExists makes the dialog itself reject folders that do not exist.
                dlg.CheckPathExists = true;

                DialogResult result = DialogResult.OK;

                // loop until we have an OK result from the dialog, and the user has not chosen the old filename
                do
                {
                    result = dlg.ShowDialog(this.Parent);
                    if (result == DialogResult.OK)
                    {
                        try
                        {
                            Solvavio.Interfaces.Properties.Settings.Default.TargetPath = System.IO.Path.GetDirectoryName(dlg.FileName);
                            Solvavio.Interfaces.Properties.Settings.Default.Save();
                        }
                        catch
                        {
                        }

                        if (dlg.FileName != ctrl.FilePath) // check for overwriting old filename
                            return dlg.FileName;

                        StyledMessageBox.Show(ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_OVER_ORIG_1"] + Environment.NewLine + ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_EXPORT_OVER_ORIG_2"],
                            ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                } while (result == DialogResult.OK);
				return null;
			}

		#region IFeedbackProvider Members
		/// <summary>
		/// Text feedback from the service is ignored.
		/// </summary>
		public void Notify(string information)
		{}

		/// <summary>
		/// Clamps the value to 0..100, so 130 becomes 100 and -5 becomes 0, then scales it to
		/// Maximum as export_worker_ProgressChanged does. Reaching 100 runs ExportUploadFinished at
		/// once, before Upload returns. DoEvents handles pending window messages so the bar
		/// repaints while the upload call is still running.
		/// </summary>
		public void Notify(int percent_complete)
		{
			if(percent_complete > 100)
				percent_complete = 100;
			if(percent_complete < 0)
				percent_complete = 0;

			this.progressStatus.Value =
				(int)((this.progressStatus.Maximum) * ((double)percent_complete / 100.0));	
			
			if(percent_complete == 100)
			{
				ExportUploadFinished();
			}

			Application.DoEvents();
		}
		#endregion

        /// <summary>
        /// Set in Initialise from the wizard host; every mode change, overlay read and export goes
        /// through it.
        /// </summary>
        private LanleNo.NewSolvavioEditControl ctrl = null;
            
        private WizardButtonEnablerCallback m_forward_enabler = null;

        /// <summary>
        /// The current view, read and written through Tab.
        /// </summary>
        private int m_nTab = 0;

        private bool m_done_pc = false;

		/// <summary>
		/// The path handed to the service: either the file the user picked or the file just
		/// exported.
		/// </summary>
		private string m_upload_filename = "";

		/// <summary>
		/// Non-null only between the start of an export and its completion handler; CancelExport
		/// uses it to decide whether there is anything to stop.
		/// </summary>
		private System.ComponentModel.BackgroundWorker export_worker = null;
		private string export_filename = null;

		/// <summary>
		/// Non-null from its creation in DoUpload until ExportUploadFinished; cmdCancel_Click
		/// relies on this to choose between cancelling an upload and cancelling an export.
		/// </summary>
		private IVideoService service = null;
		}
	}
}
