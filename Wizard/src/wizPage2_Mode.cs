/*
 * Wizard page for choosing Easy or Expert mode and a text style, with a live preview on the parent
 * wizard's edit control. The outer page passes Initialise, Deserialise, Serialise, Confirm and
 * Cancel to a nested Implementation. That Implementation finds its controls by name and reaches
 * the wizard through Parent.Parent. On entry, the last mode is read from the current user's
 * registry, and a slideshow (no FilePath) forces Expert. Picking a style rebuilds preview overlays
 * for titles and credits, plus captions and subtitles when the slideshow backup is still empty. On
 * leaving, the mode goes to the registry and the shared vars, backed-up slideshow overlays are put
 * back, and the outer page applies the mode and branding.
 */
using System;
using Valtania.ResourceManager;
using LanleNo;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using UIControls;
using System.Xml;
using static UIControls.TextStyleControl;
using UIControls.StyledControls;
using System.ComponentModel;
using Microsoft.Win32;
using UIControls.HelpSystem;

namespace Wizard
{

	public class wizPage2_Mode : Braderio.UIBase.ControlBase, IExtendedWizardPage
	{

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged (e);
		}
		#region Method implementation

		#region Initialise
		/// <summary>
		/// The Implementation is handed to the base constructor and returned later through the Impl
		/// property.
		/// </summary>
		public wizPage2_Mode()
			: base("wizPage2", new Implementation())
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

		}

        /// <summary>
        /// Initialise the page.
        /// </summary>
        /// <param name="forward_enabler">A callback that allows the page to enable/disable the forward button.  This may 
        /// also affect the enabled state of other buttons, which are normally repositioned to the extreme ends of the
        /// button strip.</param>
        /// <param name="finish_enabler">A callback that allows the page to enable/disable the finish button.  This may 
        /// also affect the enabled state of other buttons, which are normally repositioned to the extreme ends of the
        /// button strip.</param>
		public void Initialise(WizardBase.WizardButtonEnablerCallback forward_enabler, WizardBase.WizardButtonEnablerCallback finish_enabler)
		{
			this.Impl.Initialise(forward_enabler, finish_enabler);
        }

		#endregion

		#region Navigation
		/// <summary>
		/// Always returns 2, whichever mode is chosen.
		/// </summary>
		public int NextPageIndex
		{ 
			get 
			{  
				return 2; 
			}
		}
		#endregion

		#region Initialise page with some values
		/// <summary>
		/// Use to recover page state
		/// </summary>
		/// <param name="vars"></param>
		public void Deserialise(System.Collections.IDictionary vars)
		{
			// The implementation restores its state first. The parent's player is then shown, and
			// Undo hides it again.
			Impl.Deserialise(vars);
            (this.Parent as SolvavioWizardBase).Player.Visible = true;
		}

		/// <summary>
		/// Use to store page state
		/// </summary>
		/// <param name="vars"></param>
		public void Serialise(System.Collections.IDictionary vars)
		{
			// Impl.Serialise has to run first because it puts WizardMode into vars. Any value
			// other than Easy sets the parent to Expert.
			Impl.Serialise(vars);
			switch ((WizardMode)vars["WizardMode"])
			{
				case WizardMode.Easy:
                    (Parent as SolvavioWizardBase).Mode = WizardMode.Easy;
					break;
				case WizardMode.Expert:
                    (Parent as SolvavioWizardBase).Mode = WizardMode.Expert;
					break;
				default:
                    (Parent as SolvavioWizardBase).Mode = WizardMode.Expert;
					break;            
			}

            // Branding is applied only when a style is selected and the edit control has a video
            // file. Slideshows have a null FilePath and keep their overlays as they are.
            if (StyleDefinitionManager.CurrentTemplate != null && (Parent as SolvavioWizardBase).EditControl.FilePath != null)
            {
                // Clean any existing animations
                (Parent as SolvavioWizardBase).EditControl.ClearAll(true);

                StyleDefinitionManager.StyleProperties currentTemplate = StyleDefinitionManager.CurrentTemplate;
                (Parent as SolvavioWizardBase).EditControl.Logo = TubeWizHelpers.GetLogoOverlay((Parent as SolvavioWizardBase).EditControl, currentTemplate.Logo, currentTemplate.LogoHorizontal, currentTemplate.LogoVertical);
                // The logo and URL overlays are also stored in vars under BrandingLogo and
                // BrandingURL, so the wizard state carries them beside the edit control.
                vars["BrandingLogo"] = (Parent as SolvavioWizardBase).EditControl.Logo;

                (Parent as SolvavioWizardBase).EditControl.Url = TubeWizHelpers.GetURLOverlay((Parent as SolvavioWizardBase).EditControl, currentTemplate.URL, System.Drawing.Color.Yellow);
                vars["BrandingURL"] = (Parent as SolvavioWizardBase).EditControl.Url;
                (Parent as SolvavioWizardBase).EditControl.CurrentTime = 0;


            }
            
		}

		/// <summary>
		/// Use to confirm changes are made that are requested on this page, but exist on another.
		/// </summary>
		/// <param name="vars"></param>
		public void Confirm(System.Collections.IDictionary vars)
		{
			this.Impl.Confirm(vars);
		}
		/// <summary>
		/// Use to cancel changes made on this page
		/// </summary>
		/// <param name="vars"></param>
		public void Cancel(System.Collections.IDictionary vars)
		{
			this.Impl.Cancel(vars);
		}

        /// <summary>
        /// Undo only hides the player. It neither restores the mode nor removes branding.
        /// </summary>
        public void Undo(System.Collections.IDictionary vars)
        {
            (Parent as SolvavioWizardBase).Player.Visible = false; 
        }
		#endregion

        public bool HasChanged()
        {
            return this.Impl.HasChanged;
        }

		private Implementation Impl
		{ 
			get
			{
				// Functionality holds the Implementation passed to the base constructor, so the
				// cast matches that object.
				return (Implementation)this.Functionality;
			}
		}
		#endregion


		#region UI
		#region UI utility functions
		#endregion



		#region UI references
		#endregion
		#endregion
		#region Clean up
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
		private System.ComponentModel.IContainer components = null;




		#region Component Designer generated code
		/// <summary> 
		/// Required method used by the visual designer.  Do not use code editor to modify.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

		}
		#endregion


		#region Implementation UIFunctionality
		private class Implementation : UIFunctionality
		{
			private BackgroundWorker worker = new BackgroundWorker();

			/// <summary>
			/// Only the forward callback is kept. The finish callback is ignored on this page.
			/// </summary>
			private WizardBase.WizardButtonEnablerCallback m_forward_enabler = null;
			
			#region Initialisation
			public void Initialise(WizardBase.WizardButtonEnablerCallback forward_enabler, WizardBase.WizardButtonEnablerCallback finish_enabler)
		    {
				m_forward_enabler = forward_enabler;
			}

            private bool initing_style = false;
            /// <summary>
            /// initing_style is raised while the combo is refilled and SelectedIndex set to 0. A
            /// preview built during that time is set up but not played.
            /// </summary>
            public void InitialiseStyleList(string[] styleNames)
            {
                this.initing_style = true;
                this.cmbStyle.Items.Clear();
                // A null array leaves the combo empty without touching its Enabled state. An empty
                // array disables it.
                if (styleNames != null)
                {
                    this.cmbStyle.Items.AddRange(styleNames);
                    if (this.cmbStyle.Items.Count > 0)
                    {
                        this.cmbStyle.Enabled = true;
                        this.cmbStyle.SelectedIndex = 0;
                    }
                    else
                        this.cmbStyle.Enabled = false;
                }
                this.initing_style = false;
            }

            /// <summary>
            /// Holds the slideshow overlays taken off the edit control the first time a slideshow
            /// is previewed. While it is non-null, captions and subtitles are left out of the
            /// preview and Serialise puts these overlays back. Deserialise clears it.
            /// </summary>
            private SortedList<int, LanleNo.NewSolvavioEditControl.Overlay> m_backupSlideshow=null;

            public void cmbStyle_SelectedIndexChanged(object sender, EventArgs e)
            {
                try
                {
                    // An unknown friendly name falls back to the "Basic" style. The chosen style
                    // becomes the global CurrentTemplate before the preview is built, and any
                    // exception is swallowed.
                    if (this.cmbStyle.SelectedItem != null)
                    {
                        StyleDefinitionManager.StyleProperties chosenTemplate = (Parent.Parent as SolvavioWizardBase).StyleManager.GetTextPropertiesFromFriendlyName
                                                                                (this.cmbStyle.SelectedItem as string);
                        if (chosenTemplate == null)
                            chosenTemplate = (Parent.Parent as SolvavioWizardBase).StyleManager.GetTextPropertiesFromFriendlyName("Basic");
                        StyleDefinitionManager.CurrentTemplate = chosenTemplate;

                        PreparePreview((Parent.Parent as SolvavioWizardBase).EditControl, chosenTemplate);
                    }
                }
                catch
                {
                }
            }

            private void PreparePreview(NewSolvavioEditControl ctrl, StyleDefinitionManager.StyleProperties style)
            {

                try
                {
                    // Nothing is changed when the timeline is empty.
                    if (ctrl.Timeline.TotalDuration > 0)
                    {
                        ctrl.Pause();

                        if (ctrl.FilePath != null)
                        {
                            ctrl.ClearOverlays();
                            
                            // For a video whose timeline is over 10 s, CutRange is called from 10
                            // to ContentDuration. For a 60 s clip the arguments are 10 and 60.
                            if (ctrl.Timeline.TotalDuration > 10)
                            {
                                ctrl.Timeline.CutRange(10, ctrl.Timeline.ContentDuration);
                            }
                        }
                        else
                        {
                            // The backup is taken only once. Later style changes keep the original
                            // overlays rather than capturing the preview's own overlays.
                            if (m_backupSlideshow == null)
                            {
                                m_backupSlideshow = ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Slideshow);
                            }
                            ctrl.ClearOverlays();
                        }

                        // Add the Titles
                        TextProperties titleProps = style.GetStylePropertiesForPage("Titles");
                            
                        XmlDocument animationXml = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(titleProps.Animation, "Titles");
                        // Titles start at 0 with the text "My Film". Credits are placed at
                        // TotalDuration with "The End".
                        NewSolvavioEditControl.Overlay overlay = TubeWizHelpers.GetGeneralOverlay(ctrl, animationXml.DocumentElement, -1,0, "My Film", titleProps, NewSolvavioEditControl.OverlaySubType.Slideshow);

                        if (overlay != null)
                            ctrl.AddOverlay(overlay, true);

                        // Add the Credits
                        titleProps = style.GetStylePropertiesForPage("Credits");
                            
                        animationXml = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(titleProps.Animation, "Credits");
                        overlay = TubeWizHelpers.GetGeneralOverlay(ctrl, animationXml.DocumentElement, -1, ctrl.Timeline.TotalDuration, "The End", titleProps, NewSolvavioEditControl.OverlaySubType.Credits);

                        if (overlay != null)
                            ctrl.AddOverlay(overlay, true);

                        // On the video path m_backupSlideshow stays null, so captions and
                        // subtitles are added. A slideshow whose overlays were backed up skips
                        // them.
                        if (m_backupSlideshow == null)
                        {
                            // Add the Captions
                            double start = ctrl.GetStartTitleDuration() + 1;

                            titleProps = style.GetStylePropertiesForPage("Captions");
                            
                            animationXml = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(titleProps.Animation, "Captions");
                            // The caption starts 1 s after the start title ends: a 3 s title puts
                            // it at 4 s.
                            overlay = TubeWizHelpers.GetGeneralOverlay(ctrl, animationXml.DocumentElement, -1, start, "Caption", titleProps, NewSolvavioEditControl.OverlaySubType.Caption);

                            if (overlay != null)
                                ctrl.AddOverlay(overlay, true);

                            // Add the Subtitles
                            titleProps = style.GetStylePropertiesForPage("Subtitles");
                            
                            animationXml = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(titleProps.Animation, "Subtitles");
                            double dummy, end;
                            // overlay still holds the caption here. The subtitle starts 0.5 s after the
                            // caption ends, for example 8 s becomes 8.5 s. If the caption is null,
                            // this throws and the outer catch abandons the rest of the preview.
                            overlay.GetExtentOfAppearance(out dummy, out end);
                            overlay = TubeWizHelpers.GetGeneralOverlay(ctrl, animationXml.DocumentElement, -1, end+0.5, "Subtitle", titleProps, NewSolvavioEditControl.OverlaySubType.Subtitle);

                            if (overlay != null)
                                ctrl.AddOverlay(overlay, true);
                        }

                        ctrl.Logo = TubeWizHelpers.GetLogoOverlay(ctrl, style.Logo, style.LogoHorizontal, style.LogoVertical);
                        ctrl.Url = TubeWizHelpers.GetURLOverlay(ctrl, style.URL, System.Drawing.Color.Yellow);
                        // The preview is rewound to the start. It plays only when no style list
                        // refill is in progress.
                        ctrl.CurrentTime = 0;

                        if (! this.initing_style)
                            ctrl.Play();
                    }
                }
                catch
                {
                }
            }
			#endregion
			#region UIFunctionality implementation

			public void Deserialise(IDictionary vars)
			{
				// Forward is enabled on every entry, so the page never blocks moving on.
				this.m_forward_enabler(this, true);
                m_backupSlideshow=null;
                // A null FilePath on the edit control means the project is a slideshow.
                m_bSlideshow = ((Parent.Parent as SolvavioWizardBase).EditControl.FilePath == null);
				WizardMode wm=WizardMode.Easy;
				try
				{
					// The key is opened read-only. A missing key or any read error leaves the mode
					// at Easy.
					RegistryKey rk=Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valtania Ltd\Solvavio", false);
					if(rk!=null)
					{
						wm=(WizardMode)rk.GetValue("LastWizardMode", WizardMode.Easy);
					}
				}
				catch
				{}

				// A stored value that is neither Easy nor Expert leaves both radio buttons as they
				// were.
				switch(wm)
				{
					case WizardMode.Easy:
						this.rbEasy.Checked =true;
						break;
					case WizardMode.Expert:
						this.rbExpert.Checked =true;
						break;
				}

                // For slideshows Easy is disabled and Expert forced, overriding the stored mode.
                if (m_bSlideshow)
                {
                    this.rbEasy.Enabled = false;
                    this.rbExpert.Checked = true;
                }
                else
                {
                    this.rbEasy.Enabled = true;
                }
                try
                {
                    // A failure while loading style names is ignored, which leaves the combo as it
                    // was.
                    this.InitialiseStyleList((Parent.Parent as SolvavioWizardBase).StyleManager.GetFriendlyNames());
                }
                catch
                {
                }
                (Parent.Parent as SolvavioWizardBase).ResetPageHistoryOnReturnToPage1();

                (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = true;
                OnScreenHelpManager.NotifyInfoText("wizPage2_Mode", "PAGE");
			}

			/// <summary>
			/// Everything runs inside one try. If CreateSubKey throws, neither the vars entry nor
			/// the slideshow restore happens.
			/// </summary>
			public void Serialise(IDictionary vars)
			{
                try
                {
                    // CreateSubKey opens the key or creates it with write access. The value 0 is
                    // written for Easy and 1 for Expert, and Deserialise reads it back.
                    RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Valtania Ltd\Solvavio");

                    if (this.rbEasy.Checked)
                    {
                        vars["WizardMode"] = WizardMode.Easy;
                        rk.SetValue("LastWizardMode", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    else if (this.rbExpert.Checked)
                    {
                        vars["WizardMode"] = WizardMode.Expert;
                        rk.SetValue("LastWizardMode", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    // The preview overlays are cleared and the backed-up slideshow overlays are
                    // added back one at a time. The busy indicator is shown throughout, and
                    // DoEvents lets the UI repaint between additions.
                    if (m_backupSlideshow != null)
                    {
                        (Parent.Parent as SolvavioWizardBase).SetBusyControlText(ApplicationDefinition.StringTable["IDS_PROCESSING_MSG"]);
                        (Parent.Parent as SolvavioWizardBase).SetBusyControlVisibility(true);
                        (Parent.Parent as SolvavioWizardBase).EditControl.ClearOverlays();
                        foreach (NewSolvavioEditControl.Overlay o in m_backupSlideshow.Values)
                        {
                            Application.DoEvents();
                            (Parent.Parent as SolvavioWizardBase).EditControl.AddOverlay(o, true);
                        }
                        (Parent.Parent as SolvavioWizardBase).SetBusyControlVisibility(false);
                    }
                }
                catch
                {
                }
            }
			public void Confirm(IDictionary vars)
			{
			}
			public void Cancel(IDictionary vars)
			{
			}
            public bool HasChanged
            {
                get
                {
                    return this.m_bHasChanged;
                }
            }
			#endregion
			#region UI references
            /// <summary>
            /// Each reference is looked up by name on every access. It is null when no control of
            /// that name and type exists.
            /// </summary>
            protected Label lblHeader
            {
                get {return this.ControlByName("lblHeader") as Label;}
            }
            protected StyledGroupBox modeGroup
            {
                get { return this.ControlByName("modeGroup") as StyledGroupBox; }
            }
            protected StyledRadioButton rbEasy
            {
                get { return this.ControlByName("rbEasy") as StyledRadioButton; }
            }
            protected StyledRadioButton rbExpert
            {
                get { return this.ControlByName("rbExpert") as StyledRadioButton; }
            }
            protected Label lblEasyDescription
            {
                get { return this.ControlByName("lblEasyDescription") as Label; }
            }
            protected Label lblExpert
            {
                get { return this.ControlByName("lblExpert") as Label; }
            }
            protected ComboBox cmbStyle
            {
                get { return this.ControlByName("cmbStyle") as ComboBox; }
            }
            protected Label lblStyle
            {
                get { return this.ControlByName("lblStyle") as Label; }
            }
            
            /// <summary>
            /// Set again on every Deserialise from the edit control's FilePath.
            /// </summary>
            bool m_bSlideshow=false;
            private bool m_bHasChanged = false;
			#endregion
		}
		#endregion
	}
}
