/*
 * A borderless, round-cornered wizard form that shows a provider's intro page and main pages
 * beside a row of step buttons and an editor control. The public form mostly forwards to the
 * private Implementation. Implementation owns the page list, the current index, a stack of visited
 * indices and one variables dictionary that pages write to and read from as the user moves. Every
 * move goes through ShowCurrentPage. It first keeps, confirms or undoes the edits of the page
 * being left. ProcessDeserialization then loads the new page from the variables and shows it. Next
 * on the intro page loads a media file, an image list or a saved state into the editor.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Braderio.UIBase;
using Solvavio.Interfaces;
using LanleNo;
using UIControls.StyledControls;
using UIControls.HelpSystem;
using Valtania.ResourceManager;
using WizardBase;

namespace Wizard
{
	/// <summary>
	/// The outer form fixes the client area at 794 by 589, clips itself to a rounded shape, adds a
	/// 16-pixel control bar on top and passes almost every call on to Impl.
	/// </summary>
	public class SolvavioWizardBase : FormBase
	{
		/// <summary>
		/// Set up by InitializeComponentsExplicitly. It ticks once a second and shows any reason
		/// left by ShowRevertReason.
		/// </summary>
		private System.Windows.Forms.Timer tmrReverted;
        private const int SC_CLOSE = 0xF060;
        private const int MF_ENABLED = 0x00000000;
        private const int MF_GREYED = 0x00000001;
        private const int MF_BYCOMMAND = 0x00000000;

        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, int revert);

        [System.Runtime.InteropServices.DllImport("user32")]
        private static extern int EnableMenuItem(IntPtr hWndMenu,
          int itemID, int enable);

        /// <summary>
        /// The context passed to the constructor when it is a Form. It is hidden and disposed once
        /// this form loads.
        /// </summary>
        private Form m_splashScreen = null;
        /// <summary>
        /// GDI region handle for the rounded corners, created once in the constructor from the
        /// form's size at that point.
        /// </summary>
        private IntPtr m_region_handle = IntPtr.Zero;
        private CustomControlBar ctlControlBar = null;
        public String m_show_update_available = null;
        /// <summary>
        /// Reason waiting to be shown. The revert timer shows it once and then sets it back to
        /// null.
        /// </summary>
        private String m_show_revert_reason = null;
        public StyleDefinitionManager StyleManager = null;
        public AnimationDefinitionManager AnimManager = null;
        private System.Windows.Forms.Timer tmrTooltips;
        /// <summary>
        /// Starts as Easy. The Mode setter also copies this value into the shared variables.
        /// </summary>
        private WizardMode m_wizardMode = WizardMode.Easy;
        /// <summary>
        /// Close-button state kept even while no control bar exists, so it can be read back and
        /// reapplied to the bar later.
        /// </summary>
        private bool m_bCloseEnabled = true;

		/// <summary>
		/// Unlike the other constructors, this one passes no functionality object to the base.
		/// </summary>
		public SolvavioWizardBase() : base("", null)
		{
		}

		/// <summary>
		/// components is created only by InitializeComponentsExplicitly, so it stays null, and
		/// nothing is disposed here, when that method never ran.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The splash form stays up until this window loads. Errors while closing it are ignored so
		/// they cannot stop the wizard from showing.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			try
			{
				if(m_splashScreen != null)
				{
					m_splashScreen.Hide();
					m_splashScreen.Dispose();
					m_splashScreen = null;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Starts with no default variables.
		/// </summary>
		public   SolvavioWizardBase(IWizardProvider provider, object context)
            : this(provider, context, new Hashtable())
		{
		}

        /// <summary>
        /// The provider supplies the title and the close-button choice here. Implementation uses it
        /// for the pages and for the finish and cancel callbacks.
        /// </summary>
        public SolvavioWizardBase(IWizardProvider provider, object context,
            Hashtable default_vars)
            : base("SolvavioWizardBase", new Implementation(provider, default_vars))
        {
            // A context that is not a Form is ignored.
            if (context is Form)
            {
                m_splashScreen = (Form)context;
            }
            Text = provider.WizardTitle;
            AllowDrop = true;
            // Works on this.Handle, so the window handle is created at this point of construction.
            RemoveMaximiseMenuItem(this.Handle);
            Application.EnableVisualStyles();
            // Grows the window by the client-area shortfall. For example, a 780-wide client inside
            // an 800-wide window gives a width of 800 + 794 − 780 = 814.
            if (this.ClientSize.Width != 794 ||
                this.ClientSize.Height != 589)
            {
                this.Size = new Size(
                    this.Size.Width + 794 - this.ClientSize.Width,
                    this.Size.Height + 589 - this.ClientSize.Height);
            }

            FormBorderStyle = FormBorderStyle.None;

            // The region spans the whole window with 16-pixel corner ellipses. Anything outside it
            // is not drawn.
            m_region_handle = APICore.CreateRoundRectRgn(0, 0, this.Width, this.Height, 16, 16);
            
            this.Region = Region.FromHrgn(m_region_handle);
            
            //Reorient meaningfull controls:
            Point p;
            // Moves every existing control down 16 pixels to leave room for the 16-pixel control
            // bar docked at the top. The bar is added after this loop so that it is not moved
            // itself.
            foreach (Control c in this.Controls)
            {
                p = c.Location;
                p.Offset(0, 16);
                c.Location = p;
            }

            // The bar is 800 wide, but docking to the top stretches it to the form's width.
            ctlControlBar = new CustomControlBar();
            ctlControlBar.Size = new Size(800, 16);
            ctlControlBar.Dock = DockStyle.Top;
            ctlControlBar.Parent = this;
            Controls.Add(ctlControlBar);
            // Set after the bar exists so the CloseEnabled setter reaches the bar as well as the
            // stored flag.
            CloseEnabled = provider.ShowCloseButton;

            this.Refresh();
        }

        /// <summary>
        /// These members and the similar ones below only pass the call on to Implementation through
        /// Impl.
        /// </summary>
        public void ClearAll()
        {
            Impl.ClearAll();
        }

        public void ClearDFace()
        {
            Impl.ClearDFace();
        }

        public void ClearAntiShake()
        {
            Impl.ClearAntiShake();
        }

        public void SafeReportTubeWizError(Exception exc, object vfi)
        {
            Impl.SafeReportTubeWizError(exc, vfi);
        }

        public void SetUIState(bool state)
        {
            Impl.SetUIState(state);
        }

        /// <summary>
        /// Removes the system-menu item at position count − 3, counted at call time. With 7 items
        /// that is index 4. The menu bar is then redrawn.
        /// </summary>
        public void RemoveMaximiseMenuItem(IntPtr hWnd)
        {
            IntPtr lMenu = APICore.GetSystemMenu(hWnd, false);
            int lMenuItemCount = APICore.GetMenuItemCount(lMenu);

            APICore.RemoveMenu(lMenu, lMenuItemCount - 3, 0x402);
            APICore.DrawMenuBar(hWnd);
        }

        public void ShowUpdateAvailable(String url)
        {
            m_show_update_available = url;
        }

        /// <summary>
        /// Only stores the reason. The revert timer shows it on its next tick, within a second,
        /// once InitializeComponentsExplicitly has created that timer.
        /// </summary>
        public void ShowRevertReason(String reason)
        {
            m_show_revert_reason = reason;
        }

        public int CurrentPage
        {
            get { return Impl.CurrentPageIndex; }
        }

        public bool SlideshowMode
        {
            get { return Impl.SlideshowMode; }
        }

        /// <summary>
        /// Neither constructor calls this method, so the timers and the style and animation
        /// managers exist only after a caller runs it.
        /// </summary>
        internal void InitializeComponentsExplicitly()
        {
            components = new System.ComponentModel.Container();
            tmrReverted = new System.Windows.Forms.Timer(components);
            // 
            // tmrReverted
            // 
            tmrReverted.Interval = 1000;
            tmrReverted.Enabled = true;
            tmrReverted.Tick += new EventHandler(tmrReverted_Tick);

            // The tooltip timer runs every 10 ms. Each tick asks CustomTooltipManager to update
            // tooltips across the whole top-level control.
            this.tmrTooltips = new System.Windows.Forms.Timer(this.components);
            // 
            // tmrTooltips
            // 
            this.tmrTooltips.Interval = 10;
            this.tmrTooltips.Enabled = true;
            this.tmrTooltips.Tick += new System.EventHandler(this.tmrTooltips_Tick);

            StyleManager = new StyleDefinitionManager();
            AnimManager = new AnimationDefinitionManager();
        }

        private void tmrTooltips_Tick(object sender, System.EventArgs e)
        {
            CustomTooltipManager.ShowTooltips(this.TopLevelControl);
        }

        private void tmrReverted_Tick(object sender, EventArgs e)
        {
			// The reason is cleared before the modal box opens. Ticks that fire while the box is
			// open therefore find null and do not show the box again.
			if(m_show_revert_reason != null)
			{
				string reason = m_show_revert_reason; //save it
				m_show_revert_reason = null;
                StyledMessageBox.Show(this, string.Format(
                    ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LICENSE_REVOKED"], reason), 
                    ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_APP_TITLE"],
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
        }

		/// <summary>
		/// The base's Functionality cast with as. It is null when that object is not an
		/// Implementation.
		/// </summary>
		private Implementation Impl { get { return Functionality as Implementation; } }

		//For subclasses:
		public IDictionary Variables { get { return (Functionality as Implementation).Variables; } }

		public void ResetPageHistoryOnReturnToPage1()
		{
			Impl.ResetPageHistoryOnReturnToPage1();
		}

		public void ExplicitNextFromIntroPage(bool slideshow)
		{
			Impl.ExplicitNextFromIntroPage(slideshow);
		}

		public bool CameFromModePage { get { return Impl.CameFromModePage; } }

		public bool CameFromLoadPage { get { return Impl.CameFromLoadPage; } }

        public bool IsXP { get { return Impl.IsXP; } }

		public void SetBusyControlVisibility(bool state)
		{
			Impl.SetBusyControlVisibility(state);
		}

		public void SetBusyControlText(string val)
		{
			Impl.SetBusyControlText(val);
		}

		public bool ButtonsAreInWizardMode { get { return Impl.ButtonsAreInWizardMode; } set { Impl.ButtonsAreInWizardMode = value; } }

		public bool ShowSaveButton { get { return Impl.ShowSaveButton; } set { Impl.ShowSaveButton = value; } }

		
		public SolvavioPlayableEditor Player
		{
			get { return Impl.NewSolvavioEditControl0; }
		}

		public NewSolvavioEditControl EditControl
		{
			get { return Impl.NewSolvavioEditControl0.editCtrl; }
		}

		/// <summary>
		/// Besides storing the mode, this writes it into the variables under WizardMode, where
		/// SetModeSwitchInfoState and ClearAll look for it. It then lays out the step buttons again
		/// for the new mode.
		/// </summary>
		public WizardMode Mode { get { return m_wizardMode; } 
			set
			{
				m_wizardMode = value;
                Variables["WizardMode"] = m_wizardMode;
                Impl.ConfigureMenuItemVisibility();
			}
		}

		public void ExplicitlyEnableBackButton(bool enable)
		{
			(Functionality as Implementation).ExplicitlyEnableBackButton(enable);
		}

		public void ExplicitlyEnableNextButton(bool enable)
		{
			(Functionality as Implementation).ExplicitlyEnableNextButton(enable);
		}

		public void UpdateLiveStateWithLoadedState(IDictionary vars)
		{
			Impl.UpdateLiveStateWithLoadedState(vars);
		}

		public void RunToPage(int page)
		{
			Impl.RunToPage(page);
		}

		/// <summary>
		/// The value is stored even when no bar exists yet. The constructor sets it again after
		/// adding the bar.
		/// </summary>
		public bool CloseEnabled 
		{ 
			set 
			{ 
			    if(ctlControlBar != null)
			        ctlControlBar.CloseEnabled = value; 
			    m_bCloseEnabled = value;
			}
			get { return m_bCloseEnabled; }
		}

		/// <summary>
		/// Reapplies the stored close-button state to the control bar.
		/// </summary>
		private void OnSizeChanged(object sender, EventArgs e)
		{
			CloseEnabled = m_bCloseEnabled;
		}

		/// <summary>
		/// Holds the wizard state. m_pages lists the pages in provider order with the intro at
		/// index 0. m_page_idx is the shown page, m_page_history stacks earlier indices, and m_vars
		/// is the dictionary every page serialises into and deserialises from.
		/// </summary>
		private class Implementation : UIFunctionality
		{
			/// <summary>
			/// In expert form Next is relabelled Save, so this shows or hides cmdNext.
			/// </summary>
			public bool ShowSaveButton { get { return cmdNext.Visible; } set { cmdNext.Visible = value; } }

			public IDictionary Variables { get { return m_vars; } }

			/// <summary>
			/// Index into m_pages. Step buttons 0 to 4 relate to pages 1 to 5, because
			/// ShowCurrentPage sets selectedIndex to the page index minus 1.
			/// </summary>
			private int m_page_idx = 0;
			private ArrayList m_pages = new ArrayList();
            private Hashtable m_vars = new Hashtable();
            private IWizardProvider m_provider = null;

			private bool m_bSlideshowMode = false;
            /// <summary>
            /// The step that stays highlighted while the mouse is not over a step button. The
            /// MouseLeave handlers go back to it.
            /// </summary>
            private int selectedIndex = 0;
            /// <summary>
            /// Positions of step buttons and labels, saved before ConfigureMenuItemVisibility moves
            /// them so a later call can put them back. Point.Empty means not yet saved.
            /// </summary>
            private Point step2ButtonOrig = Point.Empty;
            private Point step2LabelOrig = Point.Empty;
            private Point step3ButtonOrig = Point.Empty;
            private Point step3LabelOrig = Point.Empty;
            private Point step4ButtonOrig = Point.Empty;
            private Point step4LabelOrig = Point.Empty;
            private int m_newPageIdx = 0;

            /// <summary>
            /// Core is written first, so a default_vars entry with the key Core replaces it.
            /// </summary>
            public Implementation(IWizardProvider provider, Hashtable default_vars)
			{
				m_vars["Core"] = ApplicationConfiguration.Core;

                foreach (DictionaryEntry de in default_vars)
                {
                    m_vars[de.Key] = de.Value;
                }
                
				m_provider = provider;
			}

			/// <summary>
			/// Buttons and pages must exist before the first page is shown. m_page_idx may already
			/// point past the intro if InitialisePages skipped it.
			/// </summary>
			public override void OnPostConstruction()
			{
				base.OnPostConstruction ();

				cmdSwitchMode.Click += new EventHandler(cmdSwitchMode_Click);

				OnScreenHelpManager.SetInfoPanel(this.pnlInfo);

				//Buttons:
				InitialiseButtons();

				//Wizard Pages:
				InitialisePages(m_provider);

				//Are we TubeWiz?
				if(m_vars.Contains("ForceLogo"))
				{
					// The cast requires the ForceLogo entry to be a bool, and a non-bool value
					// throws here.
					NewSolvavioEditControl0.editCtrl.ForceTubeWizLogo = (bool)m_vars["ForceLogo"];
				}

				//Show the first page:
				ShowCurrentPage(m_page_idx, false, true);
			}

			/// <summary>
			/// Resuming a saved state goes to page 2 (step 1), or to page 3 (step 2) for a
			/// slideshow. A fresh load goes to page 1 or to page 3. SetExplicitPage pushes the
			/// intro index onto the history on the way.
			/// </summary>
			public void ExplicitNextFromIntroPage(bool slideshow)
			{
				//See if we have saved state to load first:
				if(LoadSavedState())
				{
					NewSolvavioEditControl0.Visible = true;
					if(!this.SlideshowMode)
					{
						SetExplicitPage(2);
						SetExplicitButton(btnStep1);
						SetVisibleIndex(selectedIndex = 1, true);
					}
					else
					{
						SetExplicitPage(3);
						SetVisibleIndex(selectedIndex = 2, true);
						SetExplicitButton(btnStep2);
					}
					// Puts the playhead back at zero after the restored state is in the editor.
					NewSolvavioEditControl0.editCtrl.CurrentTime = 0.0;
				}
				else
				{
					//Load the File:
					if(LoadFile(false, slideshow))
					{
						// DoEvents lets the busy indicator and the editor paint before the page
						// switch starts.
						SetBusyControlText("");
						SetBusyControlVisibility(true);
						NewSolvavioEditControl0.Visible = true;
						Application.DoEvents();
						if(!SlideshowMode)
						{
							SetExplicitPage(1);
							SetVisibleIndex(selectedIndex = 1, true);
							SetExplicitButton(btnStep0);
						}
						else
						{
							SetExplicitPage(3);
							SetVisibleIndex(selectedIndex = 2, true);
							SetExplicitButton(btnStep2);
						}
						SetBusyControlVisibility(false);
					}
					//The load's CancelFlag is for the Next path, which is not taken here:
					Variables.Remove("CancelFlag");
				}
			}

			/// <summary>
			/// Setting this lays out the step buttons again, because slideshow mode hides step 1.
			/// </summary>
			public bool SlideshowMode { get { return m_bSlideshowMode; } set { m_bSlideshowMode = value; ConfigureMenuItemVisibility(); } }
			
			/// <summary>
			/// Fixed 640 by 360, a 16:9 size.
			/// </summary>
			public Size TubeWizDefaultTargetSize { get { return new Size(640, 360); } }

	        /// <summary>
	        /// True only on Windows NT version 5.1.
	        /// </summary>
	        public bool IsXP
            {
                get
                {
                    OperatingSystem osInfo = System.Environment.OSVersion;
                    return (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major == 5 && osInfo.Version.Minor == 1);
                }
            }

			/// <summary>
			/// Returns true once a video or image list is in the editor. When fromSaved is true and
			/// FilePath is stored, the file dialog is skipped. Cancelling the dialog or a failed
			/// import sets CancelFlag and returns false.
			/// </summary>
			public bool LoadFile(bool fromSaved, bool slideshow)
			{
				try
				{
					// An absent FilePath forces the dialog even when fromSaved is true.
					if(!Variables.Contains("FilePath") || !fromSaved)
					{
						//isn't from a saved state, so show an open dialog:
						string[] FileNames = null;
						string FileName = null;
						// Abort here means no dialog has been shown yet. It stays Abort when not
						// on XP or when the XP dialog throws, and the standard OpenFileDialog is
						// then used.
						DialogResult dlg_res = DialogResult.Abort;

						try
						{
							// The custom dialog is used only on XP, and any exception it raises is
							// swallowed by the empty catch below.
							if(IsXP)
							{
								VideoOpenFileDialogControl dlg = new VideoOpenFileDialogControl();
                                if(slideshow)
                                {
                                    dlg.FileDlgFilter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SLIDESHOW_FILE_FILTER"];
                                }
                                else
                                {
                                    dlg.FileDlgFilter = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MEDIA_FILE_FILTER"];
                                }
							    dlg.FileDlgFilterIndex = 1;
							    dlg.OnPrepareMSDialog();
                                // If the stored folder cannot be read, the dialog starts in the
                                // user's Personal folder.
                                try
                                {
                                    dlg.FileDlgInitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.SourcePath;
                                }
                                catch
                                {
                                    dlg.FileDlgInitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                }
							    dlg_res = dlg.ShowDialog(this.Parent);
							    FileName = dlg.FileDlgFileName;
							    FileNames = dlg.MSDialog.FileNames;
							}
						}
						catch{}

						if(dlg_res == DialogResult.Abort)
						{
							OpenFileDialog dlg = new OpenFileDialog();
                            if (slideshow)
                            {
                                dlg.Filter = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SLIDESHOW_FILE_FILTER"];
                            }
                            else
                            {
                                dlg.Filter = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MEDIA_FILE_FILTER"];
                            }
							dlg.FilterIndex = 1;
							// Several files can be picked only for a slideshow.
							dlg.Multiselect = slideshow;
                            try
                            {
                                dlg.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.SourcePath;
                            }
                            catch
                            {
                                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            }
							dlg_res = dlg.ShowDialog(this.Parent);
							FileName = dlg.FileName;
							FileNames = dlg.FileNames;
						}
						
						if(dlg_res == DialogResult.OK)
						{
                            bool hasImages = false;

                            // With several files, a single image extension anywhere marks the
                            // whole set as images. For example, [a.avi, b.JPG] becomes b.jpg once
                            // lowercased, so both files go to ImageList. With one file, only that
                            // file's extension counts.
                            if (FileNames.Length > 1)
                            {
                                foreach (String path in FileNames)
                                {
                                    String lowerPath = path.ToLower();

                                    if (lowerPath.EndsWith(".bmp") || lowerPath.EndsWith(".jpg") ||
                                        lowerPath.EndsWith(".gif") || lowerPath.EndsWith(".png"))
                                    {
                                        hasImages = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                String lowerPath = FileName.ToLower();

                                if (lowerPath.EndsWith(".bmp") || lowerPath.EndsWith(".jpg") ||
                                    lowerPath.EndsWith(".gif") || lowerPath.EndsWith(".png"))
                                {
                                    hasImages = true;
                                }
                            }

                            if (hasImages)
                            {
                                // FilePath is set to null rather than removed. The import step
                                // below takes the image branch whenever FilePath is missing or
                                // null.
                                Variables["FilePath"] = null;

                                if (FileNames.Length > 1)
                                {
                                    // Stores a copy, so the dialog's array is not shared with the
                                    // variables.
                                    Variables["ImageList"] = FileNames.Clone();
                                }
                                else
                                {
                                    Variables["ImageList"] = new String[] { FileName };
                                }
                            }
                            else
                            {
                                Variables["FilePath"] = FileName;
                                Variables["ImageList"] = null;
                            }
                            // The folder of the first chosen file becomes the start folder for the
                            // next dialog. A failure to save it is ignored.
                            try
                            {
                                Solvavio.Interfaces.Properties.Settings.Default.SourcePath =
                                    System.IO.Path.GetDirectoryName(FileName);
                                Solvavio.Interfaces.Properties.Settings.Default.Save();
                            }
                            catch
                            {
                            }
						}
						else
						{
							//clean it:
							if(Variables.Contains("FilePath"))
								Variables.Remove("FilePath");
							// ExplicitNextFromIntroPage removes this flag again. On the Next path,
							// ShowCurrentPage reads it and stays on the current page.
							Variables["CancelFlag"]=true;
							return false;	//Cancelled
						}
					}
					
					SetBusyControlText(ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOADING_MSG"]);

                    if (Variables.Contains("FilePath") && Variables["FilePath"] != null)
                    {
                        SlideshowMode = false;

                        String path = (string)Variables["FilePath"];

                        // If the path no longer exists, nothing is imported and the method ends at
                        // the final return false.
                        if (System.IO.File.Exists(path))
                        {
                            SetBusyControlVisibility(true);

                            // Back and Next are disabled during the import so the user cannot move
                            // to another page mid-load.
                            ExplicitlyEnableBackButton(false);
                            ExplicitlyEnableNextButton(false);

                            //Reload the View:
                            if (!fromSaved)
                            {
                                //Clean the state if it's not been loaded from a saved
                                //state
                                ClearAll();
                            }

                            NewSolvavioEditControl.FileLoadResult res =
                                NewSolvavioEditControl0.editCtrl.ImportFile(path, true);

                            ExplicitlyEnableBackButton(true);
                            ExplicitlyEnableNextButton(true);

                            // On failure the editor is hidden and the wizard returns to the intro
                            // page with CancelFlag set.
                            if (res == NewSolvavioEditControl.FileLoadResult.Failure)
                            {
                                // The offer to send an error report appears only when the editor
                                // reports IsTubeWiz.
                                if (NewSolvavioEditControl0.editCtrl.IsTubeWiz)
                                {
                                    if (StyledMessageBox.Show(this.Parent,
                                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_MSG_1"] +
                                        System.Environment.NewLine +
                                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_MSG_2"] +
                                        System.Environment.NewLine +
                                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_MSG_3"] +
                                        System.Environment.NewLine +
                                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_SUBMIT"],
                                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_TITLE"],
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                    {
                                        // Sends the video's report details with a new exception
                                        // through SafeReportTubeWizError, which ignores any error
                                        // of its own.
                                        SafeReportTubeWizError(new Exception("Failed to load video"),
                                            NewSolvavioEditControl.GetVideoInfoForReport(path));
                                    }
                                }
                                Variables["CancelFlag"] = true;
                                NewSolvavioEditControl0.Visible = false;
                                // With notify true, leaving a page that has changed first asks
                                // whether to keep those changes.
                                SetExplicitPage(0);
                                SetBusyControlVisibility(false);
                                return false;
                            }
                            SetBusyControlVisibility(false);
                            return true;
                        }
                    }
                    else
                    {
                        SetBusyControlVisibility(true);

                        // Set before the import so the step buttons already show the slideshow
                        // layout.
                        SlideshowMode = true;

                        ExplicitlyEnableBackButton(true);
                        ExplicitlyEnableNextButton(true);
                        
                        NewSolvavioEditControl.FileLoadResult res =
                            NewSolvavioEditControl0.editCtrl.ImportImages((String[])Variables["ImageList"]);
                        if (res == NewSolvavioEditControl.FileLoadResult.Failure)
                        {
                            Variables["CancelFlag"] = true;
                            NewSolvavioEditControl0.Visible = false;
                            SetBusyControlVisibility(false);
                            return false;
                        }
                        
                        (this.Parent as SolvavioWizardBase).Mode = WizardMode.Expert;
                        SetBusyControlVisibility(false);
                        return true;
                    }
				}
				catch(Exception exc)
				{
					// Any exception puts the buttons and the busy indicator back, shows the
					// message to the user and falls through to return false.
					SetBusyControlVisibility(false);
					ExplicitlyEnableBackButton(true);
					ExplicitlyEnableNextButton(true);
					StyledMessageBox.Show(this.Parent, exc.Message,
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_TITLE"],
						MessageBoxButtons.OK, MessageBoxIcon.Error);

				}
				return false;
			}

			/// <summary>
			/// Loads Interfaces.dll from the startup folder by path and calls
			/// ObjectBroker.ErrorReportingManager.ReportError(Exception, VideoFileInformation)
			/// through reflection. vfi must be a VideoFileInformation from that loaded assembly for
			/// Invoke to accept it. A missing file, type, property or method, and any error raised
			/// by the call, are all swallowed.
			/// </summary>
			public void SafeReportTubeWizError(Exception exc, Object vfi)
			{
				try
				{
					string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Interfaces.dll");
					System.Reflection.Assembly asm = System.Reflection.Assembly.LoadFile(path);
					if(asm != null)
					{
						Type infoType = asm.GetType("Solvavio.Interfaces.VideoFileInformation");
						Type objectBrokerType = asm.GetType("Solvavio.Interfaces.ObjectBroker");
						System.Reflection.PropertyInfo pInfo = objectBrokerType.GetProperty("ErrorReportingManager");
						// ErrorReportingManager is read as a static property, so no target object
						// is passed.
						object _manager = pInfo.GetValue(null, null);

						System.Reflection.MethodInfo mInfo = _manager.GetType().GetMethod("ReportError", new Type[] { typeof(Exception), infoType });
						mInfo.Invoke(_manager, new object[] { exc, vfi });
					}
				}
				catch
				{
				}
			}

            /// <summary>
            /// Shows exactly one step label and highlights its button. When updateLine is true, the
            /// steps panel's indicator moves as well. An index outside 0 to 4, such as −1 for the
            /// intro page, hides every label and leaves the highlight as it was.
            /// </summary>
            private void SetVisibleIndex(int index, bool updateLine)
            {
                lblStep0.Visible = false;
                lblStep1.Visible = false;
                lblStep2.Visible = false;
                lblStep3.Visible = false;
                lblStep4.Visible = false;

                if(updateLine)
					panelSteps.VisibleIndex = index;
                switch (index)
                {
                    case 0:
                        SetExplicitButton(btnStep0);
                        lblStep0.Visible = true;
                        break;
                    case 1:
                        SetExplicitButton(btnStep1);
                        lblStep1.Visible = true;
                        break;
                    case 2:
                        SetExplicitButton(btnStep2);
                        lblStep2.Visible = true;
                        break;
                    case 3:
                        SetExplicitButton(btnStep3);
                        lblStep3.Visible = true;
                        break;
                    case 4:
                        SetExplicitButton(btnStep4);
                        lblStep4.Visible = true;
                        break;
                }
            }

            /// <summary>
            /// Asks before starting over. In Cancel/Save form the open panel's edits are cancelled
            /// through cmdBack_Click first. Page 0 is then shown without the change prompt, and its
            /// deserialisation clears the history.
            /// </summary>
            public void btnStep0_Click(Object sender, EventArgs e)
            {
                DialogResult res = StyledMessageBox.Show(this.Parent,
                    ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_RESTART_MSG_1"] +
                    Environment.NewLine + 
                    ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_RESTART_MSG_2"],
                    ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_RESTART_TITLE"],
                    MessageBoxButtons.OKCancel);

                if (res == DialogResult.OK)
                {
                    if (!ButtonsAreInWizardMode)
                        cmdBack_Click(sender, e); // closes the open panel as its Cancel does
                    NewSolvavioEditControl0.Visible = false;
                    SetExplicitPage(0, false);
                }
            }

			/// <summary>
			/// Each step button i opens page i + 1, with the change prompt when the current page
			/// has been edited.
			/// </summary>
			public void btnStep1_Click(Object sender, EventArgs e)
			{
				SetExplicitPage(2);
			}

			public void btnStep2_Click(Object sender, EventArgs e)
			{
				SetExplicitPage(3);
			}

			public void btnStep3_Click(Object sender, EventArgs e)
			{
				SetExplicitPage(4);
			}

			public void btnStep4_Click(Object sender, EventArgs e)
			{
				SetExplicitPage(5);
			}


            /// <summary>
            /// Hovering only previews a step's label and highlight. The panel indicator stays put
            /// because updateLine is false.
            /// </summary>
            public void btnStep0_MouseEnter(Object sender, EventArgs e)
            {
                SetVisibleIndex(0, false);
            }

            public void btnStep1_MouseEnter(Object sender, EventArgs e)
            {
                SetVisibleIndex(1, false);
            }

            public void btnStep2_MouseEnter(Object sender, EventArgs e)
            {
                SetVisibleIndex(2, false);
            }

            public void btnStep3_MouseEnter(Object sender, EventArgs e)
            {
                SetVisibleIndex(3, false);
            }

            public void btnStep4_MouseEnter(Object sender, EventArgs e)
            {
                SetVisibleIndex(4, false);
            }

            /// <summary>
            /// Leaving a button goes back to the step of the page actually shown.
            /// </summary>
            public void btnStep0_MouseLeave(Object sender, EventArgs e)
            {
                SetVisibleIndex(selectedIndex, false);
            }

            public void btnStep1_MouseLeave(Object sender, EventArgs e)
            {
                SetVisibleIndex(selectedIndex, false);
            }

            public void btnStep2_MouseLeave(Object sender, EventArgs e)
            {
                SetVisibleIndex(selectedIndex, false);
            }

            public void btnStep3_MouseLeave(Object sender, EventArgs e)
            {
                SetVisibleIndex(selectedIndex, false);
            }

            public void btnStep4_MouseLeave(Object sender, EventArgs e)
            {
                SetVisibleIndex(selectedIndex, false);
            }


            /// <summary>
            /// Moves to a page, asking about unsaved changes.
            /// </summary>
            private DialogResult SetExplicitPage(int page_idx)
            {
                return SetExplicitPage(page_idx, true);
            }

            /// <summary>
            /// Returns Cancel, and does not move, when the user cancels the prompt. It also returns
            /// Cancel when asked silently for the page already shown while the buttons are in
            /// wizard form. Otherwise the current page is pushed and hidden and the target shown.
            /// Yes keeps the edits, No undoes them. With no prompt the answer stays No, but
            /// hasChanged is false, so neither keep nor undo runs.
            /// </summary>
            private DialogResult SetExplicitPage(int page_idx, bool notify)
            {
                if (!notify && page_idx == m_page_idx && ButtonsAreInWizardMode)
                {
                    return DialogResult.Cancel;
                }
                bool notified = false;
                DialogResult jump_answer = DialogResult.No;
                // Leaving page 5 never asks, and neither does leaving a page while the buttons are
                // in wizard form.
                if (notify && m_page_idx != 5)
                {
                    if (!ButtonsAreInWizardMode)
                    {
                        if ((CurrentPage is IExtendedWizardPage) &&
                            (CurrentPage as IExtendedWizardPage).HasChanged())
                        {
                            notified = true;

                            jump_answer = StyledMessageBox.Show(this.Parent,
                                ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_JUMPCONFIRM_MSG"],
                                ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_JUMPCONFIRM_TITLE"],
                                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        }
                    }
                }
                if (jump_answer == DialogResult.Yes || jump_answer == DialogResult.No)
                {
                    ShowSaveButton = true;

                    m_vars["LastPage"] = m_page_idx;
                    // The page being left goes onto the history, so Back can return to it and
                    // CameFromModePage and CameFromLoadPage can see it.
                    m_page_history.Push(m_page_idx);
                    (m_pages[m_page_idx] as Control).Visible = false;
                    ShowCurrentPage(page_idx, jump_answer == DialogResult.Yes, notified);
                }
                return jump_answer;
            }
            /// <summary>
            /// Highlights btn and clears the other four. A button outside this set clears all five.
            /// </summary>
            private void SetExplicitButton(MainStructureButton btn)
            {
                foreach (MainStructureButton b in new MainStructureButton[] 
				{ btnStep0, btnStep1, btnStep2, btnStep3, btnStep4 }
                )
                {
                    b.Value = (b == btn);
                }
            }


			/// <summary>
			/// F1 pressed on Back or Next asks the current page for its help.
			/// </summary>
			private void InitialiseButtons()
			{
				cmdBack.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);
				cmdNext.KeyUp += new KeyEventHandler(ExplicitHelpEventHandler);

				btnStep0.Mode = MainStructureButton.ButtonType.Tick;
				btnStep1.Mode = MainStructureButton.ButtonType.SpaceTop;
				btnStep2.Mode = MainStructureButton.ButtonType.Frequency;
                btnStep3.Mode = MainStructureButton.ButtonType.FaceDetect;
				btnStep4.Mode = MainStructureButton.ButtonType.MoreInfo;
                
				// Step 1 starts highlighted.
				btnStep1.Value = true;
			}

			/// <summary>
			/// Lays out the step buttons for the current mode. Saved positions are restored first.
			/// Slideshow mode then hides step 1 and slides steps 2, 3 and 4 one place left. Easy
			/// mode hides step 3 and moves step 4 beside step 2. Expert mode keeps the designed
			/// layout.
			/// </summary>
			public void ConfigureMenuItemVisibility()
			{				
                panelSteps.SuspendLayout();
				// Requires the parent to be the wizard form, as the cast yields null otherwise.
				bool easy_mode = ((this.Parent as SolvavioWizardBase).Mode == WizardMode.Easy);
				bool slide_show = this.SlideshowMode;

                btnStep1.Visible = true;
                btnStep3.Visible = true;

                // Restores step 2 only if slideshow layout saved it before. Easy mode never saves
                // step 2 or step 3.
                if (step2LabelOrig != Point.Empty)
                {
                    btnStep2.Location = step2ButtonOrig;
                    lblStep2.Location = step2LabelOrig;
                }

                if (step3LabelOrig != Point.Empty)
                {
                    btnStep3.Location = step3ButtonOrig;
                    lblStep3.Location = step3LabelOrig;
                }
                if (step4LabelOrig != Point.Empty)
                {
                    btnStep4.Location = step4ButtonOrig;
                    lblStep4.Location = step4LabelOrig;
                }

				// Each button takes the spot just right of its left neighbour's designed spot.
				// Step 4 is moved before step 2 so it still reads step 2's old edge.
				if(slide_show)
				{
					btnStep1.Visible = false;
                    btnStep3.Visible = true;
                    step2LabelOrig = lblStep2.Location;
                    step2ButtonOrig = btnStep2.Location;
                    step3LabelOrig = lblStep3.Location;
                    step3ButtonOrig = btnStep3.Location;
                    step4LabelOrig = lblStep4.Location;
                    step4ButtonOrig = btnStep4.Location;

					
					btnStep4.Location = new Point(btnStep2.Right, btnStep2.Top);
					// Centres the label under its button at the button's midpoint minus half the
					// label width. For a button from 100 to 180 and a 40-wide label, that is 140 −
					// 20 = 120.
					lblStep4.Location = new Point((btnStep4.Right + btnStep4.Left) / 2 - lblStep4.Width / 2, lblStep4.Top);

					btnStep3.Location = new Point(btnStep1.Right, btnStep1.Top);
					lblStep3.Location = new Point((btnStep3.Right + btnStep3.Left) / 2 - lblStep3.Width / 2, lblStep3.Top);
					btnStep2.Location = new Point(btnStep0.Right, btnStep0.Top);
					lblStep2.Location = new Point((btnStep2.Right + btnStep2.Left) / 2 - lblStep2.Width / 2, lblStep2.Top);
				}
				else if(easy_mode)
                {
                    // Step 4 moves to step 2's right edge, filling the gap left by the hidden step
                    // 3.
                    btnStep1.Visible = true;
                    btnStep3.Visible = false;
					step4LabelOrig = lblStep4.Location;
					step4ButtonOrig = btnStep4.Location;

					btnStep4.Location = new Point(btnStep2.Right, btnStep2.Top);
					lblStep4.Location = new Point((btnStep4.Right + btnStep4.Left) / 2 - lblStep4.Width / 2, lblStep4.Top);
				}
                panelSteps.ResumeLayout();
                // ResetBoundsList runs after the moves so the panel picks up the new button
                // positions.
                panelSteps.ResetBoundsList();
                panelSteps.Invalidate(true);
			}

			/// <summary>
			/// Enables or disables the mode switch, the step panel and the editor together.
			/// </summary>
			public void SetUIState(bool state)
			{
				cmdSwitchMode.Enabled = state;
				panelSteps.Enabled = state;
				NewSolvavioEditControl0.Enabled = state;
			}

			private void ExplicitHelpEventHandler(Object sender, KeyEventArgs e)
			{
				if (e.KeyCode == Keys.F1)
				{
					if (CurrentPage is ControlBase)
					{
                        (CurrentPage as ControlBase).ExplicitlyRequestHelpPage();
					}
				}
			}

			/// <summary>
			/// Offers to resume from state.bin in the startup folder. The file is deleted whether
			/// the user accepts or declines. Returns true only when a state was restored. On any
			/// exception a failure message is shown and false is returned. The file remains if the
			/// error came before the delete.
			/// </summary>
			private bool LoadSavedState()
			{
				try
                {
                    string path = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "state.bin");
                    if (System.IO.File.Exists(path))
                    {
                        DialogResult res = StyledMessageBox.Show(this.Parent,
                            ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_WIZ_RESUME_MSG"],
                            ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_WIZ_RESUME_TITLE"],
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (res == DialogResult.Yes)
                        {
							//Load it:
							SetBusyControlText(ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOADING_MSG"]);
							SetBusyControlVisibility(true);
							Application.DoEvents();

							System.IO.FileStream fstr = new System.IO.FileStream(path, System.IO.FileMode.Open);
							System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
								new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
							// The file holds one serialized dictionary. It must contain
							// WizardMode, because unboxing a missing entry to the enum throws and
							// control goes to the catch.
							IDictionary nvars = (IDictionary)formatter.Deserialize(fstr);
							fstr.Close();

							//Delete the file:
							System.IO.File.Delete(path);

							Application.DoEvents();

							//Update this:
							(this.Parent as SolvavioWizardBase).Mode = (WizardMode)nvars["WizardMode"];
							// Applied before the editor restores its contents.
							StyleDefinitionManager.CurrentTemplate = (StyleDefinitionManager.StyleProperties)(
								nvars["Template"]);

							Application.DoEvents();

							(this.Parent as SolvavioWizardBase).EditControl.DeSerialize(nvars);

							// An editor with no file path after restoring means the saved state
							// was an image slideshow.
							if((this.Parent as SolvavioWizardBase).EditControl.FilePath != null)
							{
								SlideshowMode = false;
							}
							else
							{
								SlideshowMode = true;
							}

							Application.DoEvents();

							SetBusyControlVisibility(false);
                            return true;
                        }

                        //If not, delete it:
                        System.IO.File.Delete(path);
                        // Declining also deletes the file, so the offer is not repeated.
                        return false;
                    }
                }
                catch
                {
                    DialogResult res = StyledMessageBox.Show(this.Parent,
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_SAVED_STATE_1"] +
                        System.Environment.NewLine +
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_SAVED_STATE_2"] +
                        System.Environment.NewLine +
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_SAVED_STATE_3"],
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LOAD_FAIL_TITLE"],
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return false;
			}

			/// <summary>
			/// These properties look the control up by name on every access. The as-cast gives null
			/// when the control found is of another type.
			/// </summary>
			protected UIControls.StyledControls.BackgroundImageControl BackgroundImageControl1
			{
				get { return ControlByName("BackgroundImageControl1") as UIControls.StyledControls.BackgroundImageControl; }
			}
			protected UIControls.StyledControls.BackgroundImageControl BackgroundImageControl0
			{
				get { return ControlByName("BackgroundImageControl0") as UIControls.StyledControls.BackgroundImageControl; }
			}
			protected UIControls.StyledControls.RoundedGreyButton cmdBack
			{
				get { return ControlByName("cmdBack") as UIControls.StyledControls.RoundedGreyButton; }
			}
			protected UIControls.StyledControls.RoundedGreyButton cmdNext
			{
				get { return ControlByName("cmdNext") as UIControls.StyledControls.RoundedGreyButton; }
			}
			protected UIControls.StyledControls.InfoPanel pnlInfo
			{
				get { return ControlByName("pnlInfo") as UIControls.StyledControls.InfoPanel; }
			}
			public LanleNo.SolvavioPlayableEditor NewSolvavioEditControl0
			{
				get { return ControlByName("NewSolvavioEditControl0") as LanleNo.SolvavioPlayableEditor; }
			}
			protected UIControls.StyledControls.StepsPanel panelSteps
			{
				get { return ControlByName("panelSteps") as UIControls.StyledControls.StepsPanel; }
			}
			protected UIControls.StyledControls.MainStructureButton btnStep0
			{
				get { return ControlByName("btnStep0") as UIControls.StyledControls.MainStructureButton; }
			}
			protected UIControls.StyledControls.MainStructureButton btnStep1
			{
				get { return ControlByName("btnStep1") as UIControls.StyledControls.MainStructureButton; }
			}
			protected UIControls.StyledControls.MainStructureButton btnStep2
			{
				get { return ControlByName("btnStep2") as UIControls.StyledControls.MainStructureButton; }
			}
            protected UIControls.StyledControls.MainStructureButton btnStep3
            {
                get { return ControlByName("btnStep3") as UIControls.StyledControls.MainStructureButton; }
            }
			protected UIControls.StyledControls.MainStructureButton btnStep4
			{
				get { return ControlByName("btnStep4") as UIControls.StyledControls.MainStructureButton; }
			}
            protected System.Windows.Forms.Label lblStep0
            {
                get { return ControlByName("lblStep0") as System.Windows.Forms.Label; }
            }
            protected System.Windows.Forms.Label lblStep1
            {
                get { return ControlByName("lblStep1") as System.Windows.Forms.Label; }
            }
            protected System.Windows.Forms.Label lblStep2
            {
                get { return ControlByName("lblStep2") as System.Windows.Forms.Label; }
            }
            protected System.Windows.Forms.Label lblStep3
            {
                get { return ControlByName("lblStep3") as System.Windows.Forms.Label; }
            }
            protected System.Windows.Forms.Label lblStep4
            {
                get { return ControlByName("lblStep4") as System.Windows.Forms.Label; }
            }
			protected UIControls.StyledControls.SmallRoundedYellowButton cmdSwitchMode
			{
				get { return ControlByName("cmdSwitchMode") as UIControls.StyledControls.SmallRoundedYellowButton; }
			}
			protected UIControls.StyledControls.TransparentLabel lblExpertMode
			{
				get { return ControlByName("lblExpertMode") as UIControls.StyledControls.TransparentLabel; }
			}
			protected UIControls.BusyWorkingControl busyControl
			{
				get { return ControlByName("busyControl") as UIControls.BusyWorkingControl; }
			}

			/// <summary>
			/// The intro becomes page 0 and the main pages follow in provider order. Each main page
			/// must implement IExtendedWizardPage, or the cast throws.
			/// </summary>
			private void InitialisePages(WizardBase.IWizardProvider provider)
			{
				//Initialise all the pages:
				WizardBase.IntroPage intro = provider.IntroductionPage;
				AddPage(intro);

				//Loop the rest:
				foreach(WizardBase.IWizardPage main_page in provider.MainPages)
				{
					IExtendedWizardPage page = (IExtendedWizardPage)main_page;
					AddPage(page);
				}

				// Skipping the intro starts at its NextPageIndex with page 0 on the history, so
				// Back still leads to the intro.
				if(intro.SkipIntroPage)
				{
					//Record that the intro page was passed:
					m_page_history.Push(m_page_idx);
					m_page_idx = intro.NextPageIndex;
				}
			}
			
			/// <summary>
			/// Pages become children of the outer form at position 0,0 and stay hidden until shown.
			/// </summary>
			private void AddPage(WizardBase.IWizardPage page)
			{
				Control c = page as Control;
				c.Location = new System.Drawing.Point(0, 0);
				c.Visible = false;
				this.Parent.Controls.Add(c);

				// ForwardEnable lets the page switch Next on and off.
				page.Initialise(new WizardButtonEnablerCallback(ForwardEnable),null);

				m_pages.Add(page);
			}				

            /// <summary>
            /// serialize chooses between keeping (true) and discarding (false) the edits of the
            /// page being left, and matters only when hasChanged is true. In expert form, keeping
            /// means Confirm. In wizard form it means Serialise, after which the page can veto the
            /// move through CancelFlag. Callers push and hide the page being left first. m_page_idx
            /// still points at it until ProcessDeserialization runs.
            /// </summary>
            private void ShowCurrentPage(int new_page_idx, bool serialize, bool hasChanged)
            {
                try
                {
                    // Playback is paused before any page reads or writes the variables, and paused
                    // again after the new page loads.
                    NewSolvavioEditControl0.editCtrl.Pause();

                    m_newPageIdx = new_page_idx;
                    
                    if (hasChanged)
                    {
                        if (serialize)
                        {
                            // Expert mode only records wanted changes:
                            if (!ButtonsAreInWizardMode)
                            {
                                if (CurrentPage is IExtendedWizardPage)
                                {
                                    (CurrentPage as IExtendedWizardPage).
                                        Confirm(m_vars);
                                }
                            }
                            else
                            {
                                (m_pages[m_page_idx] as WizardBase.IWizardPage).
                                    Serialise(m_vars);
                                // Only the page's Serialise sets CancelFlag on this path. The flag
                                // is consumed either way.
                                if (m_vars.Contains("CancelFlag"))
                                {
                                    // If the cancel flag is set, we want to remain
                                    // on the current page.
                                    bool canceled = (bool)m_vars["CancelFlag"];
                                    m_vars.Remove("CancelFlag");
                                    if (canceled)
                                    {
                                        // Pop the page we came from off the stack and
                                        // show it again
                                        int restore = (int)m_page_history.Pop();
                                        if (m_page_history.Count > 0)
                                            m_vars["LastPage"] = m_page_history.Peek();
                                        else if (m_vars.Contains("LastPage"))
                                            m_vars.Remove("LastPage");
										(m_pages[restore] as Control).Visible = true;

                                        return; //Don't show a new page
                                    }
                                }
                            }
                        }
                        else
                        {
                            (m_pages[m_page_idx] as WizardBase.IWizardPage).
                                Undo(m_vars);
                        }
                    }
                    
                    // Any exception so far skips the switch and is shown in a message box by the
                    // catch below.
                    ProcessDeserialization(new_page_idx);

                    NewSolvavioEditControl0.editCtrl.Pause();

                    SetModeSwitchInfoState();

                    // The selected step is the page index minus 1. Page 0 gives −1, which clears
                    // every step label.
                    SetVisibleIndex(selectedIndex = (new_page_idx-1), true);

                }
                catch (Exception exc)
                {
                    StyledMessageBox.Show(this.Parent, exc.Message,
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_TITLE"],
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// Makes new_page_idx current, loads that page from the variables and shows it. It also
            /// sets the Back button, the step panel and the background for that page.
            /// </summary>
            private void ProcessDeserialization(int new_page_idx)
            {
				m_page_idx = new_page_idx;
                (m_pages[new_page_idx] as WizardBase.IWizardPage).
                    Deserialise(m_vars);
                //If we're back at our first screen, kill the record:
                if (m_pages[new_page_idx] is WizardBase.IntroPage)
                {
                    // Reaching the intro page by any path empties the history and removes
                    // LastPage.
                    m_page_history.Clear();
                    if (m_vars.Contains("LastPage"))
                    {
                        m_vars.Remove("LastPage");
                    }
                }
                (m_pages[new_page_idx] as Control).Visible = true;
                // Back is enabled only while there is a page to return to.
                cmdBack.Enabled = m_page_history.Count > 0;

                // The step panel appears from page 2 on. The background image is hidden only on
                // the intro page.
                if(new_page_idx > 1)
                    panelSteps.Visible = true;
                else
                    panelSteps.Visible = false;
				if(new_page_idx == 0)
					BackgroundImageControl0.Visible = false;
                else
                    BackgroundImageControl0.Visible = true;
			
            }

            /// <summary>
            /// Stack of boxed page indices, most recent on top. Back pops it, and the CameFrom
            /// properties peek at it.
            /// </summary>
            private Stack m_page_history = new Stack();
            private WizardBase.IWizardPage CurrentPage
            {
                get { return m_pages[m_page_idx] as WizardBase.IWizardPage; }
            }

            public int CurrentPageIndex { get { return m_page_idx; } }

            /// <summary>
            /// Records the page being cancelled in LastPage before the provider's cleanup runs,
            /// then closes with Cancel. The cursor is reset in finally even when the cleanup
            /// throws.
            /// </summary>
            public void cmdCancel_Click(object sender, EventArgs e)
            {
                try
                {
					Parent.Cursor = Cursors.WaitCursor;

                    m_vars["LastPage"] = m_page_idx;
                    m_provider.CleanupFailure(m_vars);
                    (Parent as Form).DialogResult = DialogResult.Cancel;
                    (Parent as Form).Close();
                }
                catch
                {
                    throw;
                }
                finally
                {
					Parent.Cursor = Cursors.Default;
                }
            }

            private bool m_bButtonsWizard = true;
            /// <summary>
            /// True gives Back and Next labels. False gives Cancel and Save for a panel being
            /// edited, which changes what Back, Next and page jumps do.
            /// </summary>
            public bool ButtonsAreInWizardMode
            {
                get { return m_bButtonsWizard; }
                set
                {
                    if (m_bButtonsWizard != value)
                    {
                        m_bButtonsWizard = value;
                        if (m_bButtonsWizard)
                        {
                            cmdBack.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_BACK_BUTTON"];
                            cmdNext.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_NEXT_BUTTON"];
                        }
                        else
                        {
                            cmdBack.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CANCEL_BUTTON"];
                            cmdNext.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_SAVE_BUTTON"];
                        }
                    }
                    // Runs on every set, even when the value is unchanged. Both buttons show on
                    // pages 0 and 1, or whenever they are in Cancel/Save form. From page 2 on in
                    // wizard form, both are hidden.
                    if (m_page_idx < 2 || !m_bButtonsWizard)
                    {
                        cmdBack.Visible = true;
                        cmdNext.Visible = true;
                    }
                    else
                    {
                        cmdBack.Visible = false;
                        cmdNext.Visible = false;
                    }
                }
            }
            
            /// <summary>
            /// In Save form it confirms the current page and stays on it. Otherwise it moves to the
            /// page's own NextPageIndex, saving the page first, and ShowCurrentPage can still stay
            /// put through CancelFlag.
            /// </summary>
            public void cmdNext_Click(object sender, EventArgs e)
            {
                if (!ButtonsAreInWizardMode)
                {
                    if (CurrentPage is IExtendedWizardPage)
                    {
                        (CurrentPage as IExtendedWizardPage).
                            Confirm(m_vars);
                    }
                }
                else
                {
                    m_vars["LastPage"] = m_page_idx;
                    m_page_history.Push(m_page_idx);
                    (m_pages[m_page_idx] as Control).Visible = false;

                    ShowCurrentPage(CurrentPage.NextPageIndex, true, true);
                }
            }

			/// <summary>
			/// Leaves the history holding only page 0, so CameFromLoadPage becomes true and Back
			/// leads to the intro.
			/// </summary>
			public void ResetPageHistoryOnReturnToPage1()
			{
				m_vars["LastPage"] = 0;
				m_page_history.Clear();
				m_page_history.Push(0);
			}

			/// <summary>
			/// Keeps only Template, FilePath, WizardMode and ForceLogo, then clears the editor.
			/// Keys are collected first because a Hashtable cannot be changed while its keys are
			/// being enumerated.
			/// </summary>
			public void ClearAll()
			{
				try
				{
					//Remove all variables except the template, file path, wizard mode and logo flag
					List<string> remKeys = new List<string>();
					// A key that is not a string throws in the cast below. The catch then skips
					// the rest, including the editor clear.
					foreach (object key in Variables.Keys)
					{
						string strkey = (string)key;
						if (strkey != "Template"
						&& strkey != "FilePath"
						&& strkey != "WizardMode"
						&& strkey != "ForceLogo")
						{
							remKeys.Add((string)key);
						}
					}
                    foreach(string key in remKeys)
                    {
                        String vkey = key;

                        if (Variables.Contains(vkey))
                        {
                            Variables.Remove(vkey);
                        }
                    }
				    NewSolvavioEditControl0.editCtrl.ClearAll(false);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Removes the four DFace entries and the editor's matching state. Errors are ignored.
			/// </summary>
			public void ClearDFace()
			{
				try
				{
					if(Variables != null)
					{
						if(Variables.Contains("DFaceDefinitions"))
							Variables.Remove("DFaceDefinitions");
						if(Variables.Contains("DFaceBounds"))
							Variables.Remove("DFaceBounds");
						if(Variables.Contains("DFaceImages"))
							Variables.Remove("DFaceImages");
						if(Variables.Contains("DFaceIncludeMode"))
							Variables.Remove("DFaceIncludeMode");
					}

					NewSolvavioEditControl0.editCtrl.ClearObfuscations();
				}
				catch
				{
				}
			}

			/// <summary>
			/// Removes both stabilisation entries and the editor's stabilisation. Errors are
			/// ignored.
			/// </summary>
			public void ClearAntiShake()
			{
				try
				{
					if(Variables != null)
					{
						if(Variables.Contains("Stabilization"))
							Variables.Remove("Stabilization");
						if(Variables.Contains("StabilizationLimits"))
							Variables.Remove("StabilizationLimits");
					}
					NewSolvavioEditControl0.editCtrl.ClearStabilization();
				}
				catch
				{
				}
			}

			/// <summary>
			/// True when the page most recently left, the top of the history, is page 1.
			/// </summary>
			public bool CameFromModePage
			{
				get
				{
					if(m_page_history.Count > 0)
					{
						int page = (int)m_page_history.Peek();
						if(page == 1)
						{
							return true;
						}
					}
					return false;
				}
			}

			/// <summary>
			/// True when the top of the history is page 0, the intro.
			/// </summary>
			public bool CameFromLoadPage
			{
				get
				{
					if(m_page_history.Count > 0)
					{
						int page = (int)m_page_history.Peek();
						if(page == 0)
						{
							return true;
						}
					}
					return false;
				}
			}

            /// <summary>
            /// In Cancel/Save form it cancels the current page's edits and stays on it. Otherwise
            /// it pops the previous page and shows it with serialize false, so the page being left
            /// runs Undo. The history must not be empty for the Pop.
            /// </summary>
            public void cmdBack_Click(object sender, EventArgs e)
            {
                ShowSaveButton = true;

                if (!ButtonsAreInWizardMode)
                {
                    if (CurrentPage is IExtendedWizardPage)
                    {
                        (CurrentPage as IExtendedWizardPage).
                            Cancel(m_vars);
                    }
                }
                else
                {
                    (m_pages[m_page_idx] as Control).Visible = false;

                    int restore = (int)m_page_history.Pop();
                    m_vars["LastPage"] = restore;
                    ShowCurrentPage(restore, false, true);
                }
            }
            /// <summary>
            /// Serialises every page that is currently visible, normally just the one shown, into
            /// the variables. It then passes them to the provider's FinishSuccess and closes with
            /// OK. The cursor is reset in finally.
            /// </summary>
            public void cmdFinish_Click(object sender, EventArgs e)
            {
                try
                {
					Parent.Cursor = Cursors.WaitCursor;

                    for (int i = 0; i < m_pages.Count; i++)
                    {
                        if ((m_pages[i] as Control).Visible)
                        {
                            (m_pages[i] as IExtendedWizardPage).
                                Serialise(m_vars);
                        }
                    }
                    m_provider.FinishSuccess(m_vars);
                    (Parent as Form).DialogResult = DialogResult.OK;
                    (Parent as Form).Close();

                }
                catch
                {
                    throw;
                }
                finally
                {
					Parent.Cursor = Cursors.Default;
                }
            }

			public void ExplicitlyEnableBackButton(bool enable)
			{
				cmdBack.Enabled = enable;
			}

			public void ExplicitlyEnableNextButton(bool enable)
			{
				cmdNext.Enabled = enable;
			}

            /// <summary>
            /// Callback given to every page in AddPage.
            /// </summary>
            private void ForwardEnable(Object sender, bool enable)
            {
                cmdNext.Enabled = enable;
            }

			/// <summary>
			/// Copies loaded entries over the live variables but keeps the live Core object. An
			/// entry whose key is not a string fails its cast and is skipped.
			/// </summary>
			public void UpdateLiveStateWithLoadedState(IDictionary vars)
			{
				if(m_vars != null)
				{
                    if(vars != null)
                    {
                        IDictionaryEnumerator enumerator = vars.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            try
                            {
                                if ((string)enumerator.Key != "Core")
                                {
                                    m_vars[(string)enumerator.Key] = enumerator.Value;
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
				}
			}

			/// <summary>
			/// Walks forward through each page's NextPageIndex, saving and loading the pages in
			/// between without showing them, until the next index equals page_num. That page is
			/// then shown with saving. For example, from page 1 with the chain 1→2→3 and page_num
			/// 3, the first pass moves silently to page 2 and the second finds next = 3 and ends
			/// the loop.
			/// </summary>
			public void RunToPage(int page_num)
			{
				int next = -1;
				int steps = 0;
				while(next != page_num)
				{
					// Stops the walk after more passes than there are pages, so with 6 pages at
					// most 7 passes run, and shows the current page again.
					if(steps++ > m_pages.Count)
					{
						ShowCurrentPage(m_page_idx, false, false);
						return;
					}
					Application.DoEvents();
					
					m_vars["LastPage"] = m_page_idx;
					m_page_history.Push(m_page_idx);
					(m_pages[m_page_idx] as Control).Visible = false;
					next = CurrentPage.NextPageIndex;

					//skip to the requested one:
					if(next != page_num)
					{
						ProcessPageNoShow(next);
						// ProcessPageNoShow leaves m_page_idx unchanged when it fails. The push
						// from this pass is then undone, and the walk stops on the current page.
						if(m_page_idx != next)
						{
							m_page_history.Pop();
							ShowCurrentPage(m_page_idx, false, false);
							return;
						}
					}
				}
				// Saves the last page passed through and shows the target.
				ShowCurrentPage(next, true, true);
				return;
			}

            /// <summary>
            /// Errors are shown in a message box instead of thrown, and m_page_idx then stays where
            /// it was.
            /// </summary>
            private void ProcessPageNoShow(int new_page_idx)
            {
                try
                {
                    if (m_pages[m_page_idx] is IExtendedWizardPage)
                    {
                        (m_pages[m_page_idx] as IExtendedWizardPage).Serialise(m_vars); //Need this
                    }
                    (m_pages[new_page_idx] as IExtendedWizardPage).Deserialise(m_vars);

                    m_page_idx = new_page_idx;

                    cmdBack.Enabled = m_page_history.Count > 0;
                }
                catch(Exception exc)
                {
                    StyledMessageBox.Show(this.Parent, exc.Message, 
                        ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ERROR_TITLE"],
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

			/// <summary>
			/// Neither control shows on pages 0 and 1. From page 2 on, Easy mode offers the switch
			/// button, while any other or missing mode shows the expert label.
			/// </summary>
			public void SetModeSwitchInfoState()
			{
				if(m_page_idx <= 1)
				{
					cmdSwitchMode.Visible = false;
					lblExpertMode.Visible = false;
				}
				else
				{
					if(m_vars.Contains("WizardMode") && (WizardMode)m_vars["WizardMode"] == WizardMode.Easy)
					{
						cmdSwitchMode.Visible = true;
						lblExpertMode.Visible = false;
					}
					else
					{
						cmdSwitchMode.Visible = false;
						lblExpertMode.Visible = true;
					}
				}
			}

			/// <summary>
			/// Switches to expert before jumping to page 2 (step 1), so the layout already matches
			/// the target. If the user cancels the change prompt, the mode goes back to Easy and
			/// the highlight is left alone.
			/// </summary>
			private void cmdSwitchMode_Click(Object sender, EventArgs e)
			{
				(this.Parent  as SolvavioWizardBase).Mode = WizardMode.Expert;
				if (SetExplicitPage(2) == DialogResult.Cancel)
				{
                    (this.Parent as SolvavioWizardBase).Mode = WizardMode.Easy;
				}
				else
				{
                    SetExplicitButton(btnStep1);
                    SetVisibleIndex(selectedIndex = 1, true);

                    SetModeSwitchInfoState();
				}
			}

			/// <summary>
			/// Brought to the front while shown so it covers the other controls, and sent to the
			/// back when hidden.
			/// </summary>
			public void SetBusyControlVisibility(bool state)
			{
				busyControl.Visible = state;
				if(state)
					busyControl.BringToFront();
				else
					busyControl.SendToBack();
			}

			public void SetBusyControlText(string val)
			{
				this.busyControl.Text = val;
			}
		}
	}
}
