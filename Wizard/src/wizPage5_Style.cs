/*
 * Builds the style step of a video wizard, where the user adds, edits, reorders and deletes title,
 * caption and credit overlays on the wizard's edit control. The public page class holds no state
 * and forwards each wizard callback to the nested Implementation. Implementation finds its
 * controls by name, and its flow runs in a fixed order. Initialise must come first, because it
 * captures the forward-button callback and the edit control. Deserialise then prepares the page
 * and shows one of three menus, and each menu button opens one editor panel. Opening an editor
 * sets Tab, backs up that overlay kind and rebuilds its list. Confirm or Cancel acts on the editor
 * named by Tab and then returns to the menu. The current overlay ids, the resetting flag, the
 * change flag and the backups are shared fields, and every editor reads and writes them.
 */
using System;
using System.Xml;
using System.Drawing;
using System.Drawing.Design;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;


using Gdi = System.Drawing;

using Solvavio.Interfaces;
using WizardBase;
using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using Valtania.ResourceManager;
using Solvavio.VideoFinder;
using Solvavio.VideoServiceProviders;
using Solvavio.VideoServiceInterface;


using UIControls;

using LanleNo;

using UIControls.StyledControls;
using UIControls.HelpSystem;
using UIControls.LayoutSystem;

using LanleNo.PreferenceConstants;

using Overlay = LanleNo.NewSolvavioEditControl.Overlay;
using OverlaySubType = LanleNo.NewSolvavioEditControl.OverlaySubType;
using OverlayType = LanleNo.NewSolvavioEditControl.OverlayType;
using TransitionProperties = LanleNo.NewSolvavioEditControl.TransitionProperties;
using TransitionType = LanleNo.NewSolvavioEditControl.TransitionType;




namespace Wizard
{
	/// <summary>
	/// The page passes its Implementation to the base constructor under the name "wizPage5". It
	/// reaches that instance again only through the Impl property, so all behaviour lives in the
	/// nested class.
	/// </summary>
	public class wizPage5_Style : ControlBase, IExtendedWizardPage
	{
        /// <summary>
        /// The designer method only creates the components container and sets font scaling. The
        /// named controls used by Implementation are not created here.
        /// </summary>
        public wizPage5_Style()
        : base("wizPage5", new Implementation()) {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Must be called after the page sits inside the wizard and before the first Deserialise.
        /// Implementation stores both callbacks and captures the edit control here, and later calls
        /// rely on that.
        /// </summary>
        public void Initialise(
            WizardButtonEnablerCallback forward_enabler,
            WizardButtonEnablerCallback finish_enabler)
        { Impl.Initialise(forward_enabler, finish_enabler); }

        #region IWizardPage Members

        /// <summary>
        /// The wizard is read here as the page's direct Parent, while Implementation reaches it two
        /// levels up. The page must therefore already be a direct child of the wizard when this
        /// property is read.
        /// </summary>
        public int NextPageIndex
        {
            get
            {
                // Easy mode skips one page, so Next goes to index 5 instead of 4.
                if ((Parent as SolvavioWizardBase).Mode == WizardMode.Easy)
                    return 5;
                else
                    return 4;
            }
        }

        /// <summary>
        /// None of the five wizard callbacks reads the vars dictionary. The page keeps its state in
        /// the edit control and in Implementation's fields instead.
        /// </summary>
        public void Deserialise(IDictionary vars)
        { Impl.Deserialise(); }
        /// <summary>
        /// Serialise adds nothing to vars. Overlays applied in an editor already live in the edit
        /// control by the time the wizard leaves the page.
        /// </summary>
        public void Serialise(IDictionary vars)
        { Impl.Serialise(); }
        /// <summary>
        /// Undo and Cancel share one path. Both restore the backup taken when the current editor
        /// was opened, and both then return to the menu.
        /// </summary>
        public void Undo(IDictionary vars)
        { Impl.Cancel(); }
        /// <summary>
        /// Confirm commits any edits still sitting in the open editor's fields without previewing
        /// them, then shows the menu again.
        /// </summary>
        public void Confirm(IDictionary vars)
        { Impl.Confirm(); }
        public void Cancel(IDictionary vars)
        { Impl.Cancel(); }

        /// <summary>
        /// True after an Apply or Clear since the current editor opened, or when the open editor's
        /// text set reports unsaved field changes.
        /// </summary>
        public bool HasChanged() { return Impl.HasChanged; }

        /// <summary>
        /// Casts the base class's Functionality back to the nested type. Every forwarding member
        /// above goes through this property.
        /// </summary>
        private Implementation Impl { get { return Functionality as Implementation; } }

        #endregion


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The components container is disposed only on an explicit Dispose, not during
			// finalisation. The base class then releases its own resources in both cases.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
		#endregion

        /// <summary>
        /// Holds all of the page's behaviour. Its control properties resolve by name through
        /// ControlByName, and its fields carry the editing state between the menu, the three
        /// editors and the wizard callbacks.
        /// </summary>
        class Implementation
        : Valtania.ResourceManager.UIFunctionality
        {
            #region UI Elements
            /// <summary>
            /// Each control property looks its control up on every access and casts it with as. A
            /// name that is missing or has another type yields null, and the first member use on it
            /// throws.
            /// </summary>
            protected Panel panelTitles
            { get { return ControlByName("panelTitles") as Panel; } }
            protected StyledGroupBox gbTitles
            { get { return ControlByName("gbTitles") as StyledGroupBox; } }
            protected StyledRadioButton rbTitlesFadeUp
            { get { return ControlByName("rbTitlesFadeUp") as StyledRadioButton; } }
            protected StyledRadioButton rbTitlesCut
            { get { return ControlByName("rbTitlesCut") as StyledRadioButton; } }
            protected StyledRadioButton rbTitlesFreeze
            { get { return ControlByName("rbTitlesFreeze") as StyledRadioButton; } }
            protected Label lblTitles1
            { get { return ControlByName("lblTitles1") as Label; } }
            protected Label Label0
            { get { return ControlByName("Label0") as Label; } }
            protected OverlayPropsControl titleProperties
            { get { return ControlByName("titleProperties") as OverlayPropsControl; } }
            protected NewOverlayList titleList
            { get { return ControlByName("titleList") as NewOverlayList; } }
            protected PictureBox pbTitles
            { get { return ControlByName("pbTitles") as PictureBox; } }

            /// <summary>
            /// The captions panel has no transition group or radio buttons. Captions set neither
            /// the start transition nor the end transition.
            /// </summary>
            protected Panel panelCaptions
            { get { return ControlByName("panelCaptions") as Panel; } }
            protected OverlayPropsControl captionsProperties
            { get { return ControlByName("captionsProperties") as OverlayPropsControl; } }
            protected NewOverlayList captionsList
            { get { return ControlByName("captionsList") as NewOverlayList; } }
            protected Label Label1
            { get { return ControlByName("Label1") as Label; } }

            protected Label lblCaptionsGuide
            { get { return ControlByName("lblCaptionsGuide") as Label; } }
            protected PictureBox pbCaptions
            { get { return ControlByName("pbCaptions") as PictureBox; } }

            /// <summary>
            /// The credits panel mirrors the titles panel, but its fade choice is FadeDown, which
            /// sets the end transition instead of the start transition.
            /// </summary>
            protected Panel panelCredits
            { get { return ControlByName("panelCredits") as Panel; } }
            protected StyledGroupBox gbCredits
            { get { return ControlByName("gbCredits") as StyledGroupBox; } }
            protected StyledRadioButton rbCreditsFadeDown
            { get { return ControlByName("rbCreditsFadeDown") as StyledRadioButton; } }
            protected StyledRadioButton rbCreditsCut
            { get { return ControlByName("rbCreditsCut") as StyledRadioButton; } }
            protected StyledRadioButton rbCreditsFreeze
            { get { return ControlByName("rbCreditsFreeze") as StyledRadioButton; } }
            protected Label lblCredits1
            { get { return ControlByName("lblCredits1") as Label; } }
            protected Label Label2
            { get { return ControlByName("Label2") as Label; } }
            protected OverlayPropsControl creditsProperties
            { get { return ControlByName("creditsProperties") as OverlayPropsControl; } }
            protected NewOverlayList creditsList
            { get { return ControlByName("creditsList") as NewOverlayList; } }
            protected PictureBox pbCredits
            { get { return ControlByName("pbCredits") as PictureBox; } }

            /// <summary>
            /// ShowMenu makes exactly one of three menus visible. This one is for expert mode with
            /// a video file, panelEasyMenu is for easy mode, and panelSlideshowMenu is for a
            /// slideshow outside easy mode.
            /// </summary>
            protected Panel panelMenu
            { get { return ControlByName("panelMenu") as Panel; } }
            protected StyledGroupBox InvisibleGroupBox2
            { get { return ControlByName("InvisibleGroupBox2") as StyledGroupBox; } }
            protected SubStructureButton btnTitles
            { get { return ControlByName("btnTitles") as SubStructureButton; } }
            protected SubStructureButton btnCaptions
            { get { return ControlByName("btnCaptions") as SubStructureButton; } }
            protected SubStructureButton btnCredits
            { get { return ControlByName("btnCredits") as SubStructureButton; } }
            protected Label lblTitles
            { get { return ControlByName("lblTitles") as Label; } }
            protected Label lblTitlesDesc
            { get { return ControlByName("lblTitlesDesc") as Label; } }
            protected Label lblCaptions
            { get { return ControlByName("lblCaptions") as Label; } }
            protected Label lblCredits
            { get { return ControlByName("lblCredits") as Label; } }
            protected Label lblCreditsDesc
            { get { return ControlByName("lblCreditsDesc") as Label; } }

            /// <summary>
            /// The easy menu declares only titles and credits buttons, so captions cannot be
            /// reached from it.
            /// </summary>
            protected Panel panelEasyMenu
            { get { return ControlByName("panelEasyMenu") as Panel; } }
            protected StyledGroupBox EasyInvisibleGroupBox2
            { get { return ControlByName("EasyInvisibleGroupBox2") as StyledGroupBox; } }
            protected SubStructureButton btnEasyTitles
            { get { return ControlByName("btnEasyTitles") as SubStructureButton; } }
            protected SubStructureButton btnEasyCredits
            { get { return ControlByName("btnEasyCredits") as SubStructureButton; } }
            protected Label lblEasyTitles
            { get { return ControlByName("lblEasyTitles") as Label; } }
            protected Label lblEasyTitlesDesc
            { get { return ControlByName("lblEasyTitlesDesc") as Label; } }
            protected Label lblEasyCredits
            { get { return ControlByName("lblEasyCredits") as Label; } }
            protected Label lblEasyCreditsDesc
            { get { return ControlByName("lblEasyCreditsDesc") as Label; } }

            /// <summary>
            /// The slideshow menu offers only the titles editor. It opens through
            /// btnSlideshowTitles_Click, which shows a slides picture and takes its label text from
            /// lblSlideshowTitles.
            /// </summary>
            protected Panel panelSlideshowMenu
            { get { return ControlByName("panelSlideshowMenu") as Panel; } }
            protected StyledGroupBox SlideshowInvisibleGroupBox2
            { get { return ControlByName("SlideshowInvisibleGroupBox2") as StyledGroupBox; } }
            protected SubStructureButton btnSlideshowTitles
            { get { return ControlByName("btnSlideshowTitles") as SubStructureButton; } }
            protected Label lblSlideshowTitles
            { get { return ControlByName("lblSlideshowTitles") as Label; } }
            protected Label lblSlideshowTitlesDesc
            { get { return ControlByName("lblSlideshowTitlesDesc") as Label; } }
            #endregion

            /// <summary>
            /// Runs after the named controls exist. It sets fixed images, hooks every list,
            /// properties and radio-button event, and sets which text-style options each editor
            /// offers.
            /// </summary>
            public override void OnPostConstruction()
            {
                base.OnPostConstruction();
                // Guards against wiring every handler twice if post-construction runs again, which
                // would make each click apply or delete twice.
                if (!m_done_pc)
                {
                    m_done_pc = true;

                    // Only the credits and captions pictures are fixed here. The titles picture is
                    // set each time an editor opens, because the slideshow titles editor and the
                    // normal titles editor use different images.
                    pbCredits.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Style.Credits.normal.bmp");
                    pbCaptions.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Style.Caption.normal.bmp");

                    // Each properties control routes its Apply and Clear to the handlers for its
                    // own overlay kind. Those handlers also set m_bHasChanged, which Cancel checks
                    // before it restores anything.
                    creditsProperties.ApplyClicked += new EventHandler(btnCreditsApply_Click);
                    captionsProperties.ApplyClicked += new EventHandler(btnCaptionsApply_Click);
                    titleProperties.ApplyClicked += new EventHandler(btnTitlesApply_Click);

                    creditsProperties.ClearClicked += new EventHandler(btnCreditsClear_Click);
                    captionsProperties.ClearClicked += new EventHandler(btnCaptionsClear_Click);
                    titleProperties.ClearClicked += new EventHandler(btnTitlesClear_Click);


                    // The selection handlers are hooked on the inner list views. Every rebuild
                    // calls them directly after it restores the selection, so they also run
                    // without any user click.
                    titleList.ListView.SelectionChanged += new EventHandler(titleList_SelectionChanged);
                    captionsList.ListView.SelectionChanged += new EventHandler(captionsList_SelectionChanged);
                    creditsList.ListView.SelectionChanged += new EventHandler(creditsList_SelectionChanged);

                    // All four move commands and delete act on currentTitleID, not on the row
                    // under the mouse. They do nothing while the editor is in add mode, where the
                    // id is -1.
                    titleList.ListDeleteRequested += new EventHandler(titleList_ListDeleteRequested);
                    titleList.ListMoveDownRequested += new EventHandler(titleList_ListMoveDownRequested);
                    titleList.ListMoveUpRequested += new EventHandler(titleList_ListMoveUpRequested);
                    titleList.ListMoveTopRequested += new EventHandler(titleList_ListMoveTopRequested);
                    titleList.ListMoveBottomRequested += new EventHandler(titleList_ListMoveBottomRequested);

                    // The captions list gets a menu with delete only, because caption order
                    // follows time and no move handlers are attached.
                    captionsList.ResetPopupMenu("DeleteOnlyPopupMenu");
                    captionsList.ListDeleteRequested += new EventHandler(captionsList_ListDeleteRequested);

                    creditsList.ListDeleteRequested += new EventHandler(creditsList_ListDeleteRequested);
                    creditsList.ListMoveDownRequested += new EventHandler(creditsList_ListMoveDownRequested);
                    creditsList.ListMoveUpRequested += new EventHandler(creditsList_ListMoveUpRequested);
                    creditsList.ListMoveTopRequested += new EventHandler(creditsList_ListMoveTopRequested);
                    creditsList.ListMoveBottomRequested += new EventHandler(creditsList_ListMoveBottomRequested);

                    // Only captions offer a transparent background. Titles and credits get the
                    // outline option only when Freeze is chosen; see the radio button handlers.
                    titleProperties.TextStyleControl.ShowTransparentBackColor = false;
                    titleProperties.TextStyleControl.ShowOutlineOption = false;
                    captionsProperties.TextStyleControl.ShowTransparentBackColor = true;
                    captionsProperties.TextStyleControl.ShowOutlineOption = true;
                    creditsProperties.TextStyleControl.ShowTransparentBackColor = false;
                    creditsProperties.TextStyleControl.ShowOutlineOption = false;

                    // CheckedChanged is raised both when a button becomes checked and when it
                    // becomes unchecked. These handlers do not read Checked, so each one runs on
                    // both transitions.
                    rbCreditsCut.CheckedChanged += new EventHandler(rbCreditsCut_CheckedChanged);
                    rbCreditsFadeDown.CheckedChanged += new EventHandler(rbCreditsFadeDown_CheckedChanged);
                    rbCreditsFreeze.CheckedChanged += new EventHandler(rbCreditsFreeze_CheckedChanged);

                    rbTitlesCut.CheckedChanged += new EventHandler(rbTitlesCut_CheckedChanged);
                    rbTitlesFadeUp.CheckedChanged += new EventHandler(rbTitlesFadeUp_CheckedChanged);
                    rbTitlesFreeze.CheckedChanged += new EventHandler(rbTitlesFreeze_CheckedChanged);

                    // Clearing the flag here makes the first Deserialise fill the three animation
                    // lists. The m_done_pc guard keeps later post-construction runs from clearing
                    // it again.
                    m_anim_lists_inited = false;
                }
            }

            /// <summary>
            /// Outline is offered only for a Freeze start. Fade and Cut hide it again, so the
            /// option follows whichever button is checked last.
            /// </summary>
            void rbTitlesFreeze_CheckedChanged(object sender, EventArgs e)
            {
                titleProperties.TextStyleControl.ShowOutlineOption = true;
            }

            void rbTitlesFadeUp_CheckedChanged(object sender, EventArgs e)
            {
                titleProperties.TextStyleControl.ShowOutlineOption = false;
            }

            void rbTitlesCut_CheckedChanged(object sender, EventArgs e)
            {
                titleProperties.TextStyleControl.ShowOutlineOption = false;
            }

            void rbCreditsFreeze_CheckedChanged(object sender, EventArgs e)
            {
                creditsProperties.TextStyleControl.ShowOutlineOption = true;
            }

            void rbCreditsFadeDown_CheckedChanged(object sender, EventArgs e)
            {
                creditsProperties.TextStyleControl.ShowOutlineOption = false;
            }

            void rbCreditsCut_CheckedChanged(object sender, EventArgs e)
            {
                creditsProperties.TextStyleControl.ShowOutlineOption = false;
            }

            /// <summary>
            /// Stores the two references that the rest of the class depends on. Deserialise calls
            /// m_forward_enabler without a null check, and nearly every method uses ctrl.
            /// </summary>
            public void Initialise(
                    WizardButtonEnablerCallback forward_enabler,
                    WizardButtonEnablerCallback finish_enabler)
            {
                m_forward_enabler = forward_enabler;
                // The edit control is looked up two parents up, so Initialise must run after the
                // page has been placed in the wizard.
                ctrl = (Parent.Parent as SolvavioWizardBase).EditControl;
            }

            /// <summary>
            /// Passes the properties control that owns the changed style control to
            /// SetAnimationPropsFromCtrl. Any exception, including one from a null sender, is
            /// caught here and never leaves the event.
            /// </summary>
            private void TextStyleControl_AnimationChanged(object sender, EventArgs e)
            {
                try
                {
                    Control styleControl = sender as Control;
                    // The handler climbs three parents from the sender to reach the owning
                    // OverlayPropsControl. If the nesting changes, the cast yields null, nothing
                    // matches in SetAnimationPropsFromCtrl, and no style is applied.
                    SetAnimationPropsFromCtrl(styleControl.Parent.Parent.Parent as OverlayPropsControl);
                }
                catch { }
            }

            /// <summary>
            /// Loads the animation definition named by the control's current animation from the
            /// category that matches the control, such as "Titles", and copies its colours, font
            /// style and font family into the control's style. The parameter ctrl hides the
            /// edit-control field of the same name inside this method.
            /// </summary>
            public void SetAnimationPropsFromCtrl(OverlayPropsControl ctrl)
            {
                try
                {
                    XmlDocument doc = null;
                    // The match is by reference against the three known properties controls. Any
                    // other control leaves doc null, and nothing changes.
                    if (ctrl == titleProperties)
                    {
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(titleProperties.Style.Animation, "Titles");
                    }
                    else if (ctrl == creditsProperties)
                    {
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(creditsProperties.Style.Animation, "Credits");
                    }
                    else if (ctrl == captionsProperties)
                    {
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(captionsProperties.Style.Animation, "Captions");
                    }
                    if (doc != null)
                    {
                        XmlElement elem = doc.DocumentElement;
                        // Only an animation definition with exactly nine child elements is read as
                        // a full text style. Any other shape leaves the control's style unchanged.
                        if (elem.ChildNodes.Count == 9)
                        {
                            TextStyleControl.TextProperties props = new TextStyleControl.TextProperties();
                            // If one of the expected child elements is missing, the indexer
                            // returns null and the access throws. The catch below then ends the
                            // method before ctrl.Style is assigned, so the style is left as it
                            // was.
                            props.BackColor = Color.FromName(elem["BackColor"].ChildNodes[0].Value);
                            props.TextColor = Color.FromName(elem["TextColor"].ChildNodes[0].Value);
                            // FontStyle is a flags enum, so Enum.Parse also accepts combined
                            // names. For example, "Bold, Italic" yields both flags set.
                            props.Style = (FontStyle)Enum.Parse(typeof(FontStyle), elem["Style"].ChildNodes[0].Value);
                            // The font is built at size 1 only to carry the family name. The size
                            // is not taken from the definition.
                            props.Font = new Font(elem["Font"].ChildNodes[0].Value, 1f);
                            // The animation name currently chosen in the control is kept, so
                            // applying the template's colours never changes the selected
                            // animation.
                            props.Animation = ctrl.Style.Animation;
                            ctrl.Style = props;
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Runs each time the wizard enters the page. It settles the slideshow flag, fills the
            /// animation lists once, applies easy-mode layout and default styles, and then opens
            /// either the menu or the slides editor.
            /// </summary>
            public void Deserialise()
            {
                // The Next button is always enabled on entry; this page never blocks moving
                // forward.
                m_forward_enabler(this, true);
                // A timeline with no file path is treated as a slideshow. This hides the
                // transition choices and blocks captions.
                m_bSlideshow = ctrl.FilePath == null;
                // Animation lists are filled once per page instance. OnPostConstruction resets the
                // flag only on its first run.
                if (!m_anim_lists_inited)
                {
                    titleProperties.InitializeAnimationList((Parent.Parent as SolvavioWizardBase).AnimManager.GetFriendlyNames("Titles"));
                    creditsProperties.InitializeAnimationList((Parent.Parent as SolvavioWizardBase).AnimManager.GetFriendlyNames("Credits"));
                    captionsProperties.InitializeAnimationList((Parent.Parent as SolvavioWizardBase).AnimManager.GetFriendlyNames("Captions"));
                    m_anim_lists_inited = true;
                }

                // Playback mode is forced on entry here and again in Serialise on exit, so the
                // page always works with the edit control in playback.
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.playback;
                bool easy = (Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy;

                // Easy-mode layout is applied before the styles and the menu. The titles editor
                // opened just below relies on the radio buttons and header text set here.
                ConfigureUIForEasyMode(easy);

                // A selected style template takes priority over the default animation styles for
                // all three overlay kinds.
                if (StyleDefinitionManager.CurrentTemplate != null)
                {
                    titleProperties.TextStyleControl.Value = StyleDefinitionManager.CurrentTemplate.GetStylePropertiesForPage("Titles");
                    creditsProperties.TextStyleControl.Value = StyleDefinitionManager.CurrentTemplate.GetStylePropertiesForPage("Credits");
                    captionsProperties.TextStyleControl.Value = StyleDefinitionManager.CurrentTemplate.GetStylePropertiesForPage("Captions");
                }
                else
                {
                    SetAnimationPropsFromCtrl(captionsProperties);
                    SetAnimationPropsFromCtrl(creditsProperties);
                    SetAnimationPropsFromCtrl(titleProperties);
                }

                // When a slideshow has just been loaded, the page skips the menu and opens the
                // slides editor directly.
                if ((Parent.Parent as SolvavioWizardBase).CameFromLoadPage && (Parent.Parent as SolvavioWizardBase).SlideshowMode)
                {
                    // Null sender and args are enough, because the click handler reads neither of
                    // them.
                    btnSlideshowTitles_Click(null, null);
                }
                else
                {
                    ShowMenu(easy, (Parent.Parent as SolvavioWizardBase).SlideshowMode);
                }
            }

            /// <summary>
            /// Sets the visibility of the titles and credits editors for the wizard mode. Captions
            /// are left alone, because the easy menu has no way to reach them.
            /// </summary>
            private void ConfigureUIForEasyMode(bool easy)
            {
                // Easy mode forces Cut transitions for titles and credits, because it also hides
                // the group boxes that would let the user pick another.
                rbTitlesCut.Checked = easy;
                // Outside easy mode, Checked is set to false here. DeSerializeTitles later checks
                // a button from the stored transition each time the titles editor opens.
                gbTitles.Visible = !easy;
                titleProperties.StyleVisible = !easy;
                titleProperties.ImageVisible = !easy;
                titleList.Visible = !easy;
                rbCreditsCut.Checked = easy;
                gbCredits.Visible = !easy;
                if (easy)
                {
                    Label0.Text = ApplicationDefinition.StringTable["IDS_TITLES_HEADER_EASY"];
                }
                else
                {
                    Label0.Text = ApplicationDefinition.StringTable["IDS_TITLES_HEADER_EXPERT"];
                }
                creditsProperties.StyleVisible = !easy;
                creditsProperties.ImageVisible = !easy;
                creditsList.Visible = !easy;
            }

            /// <summary>
            /// Leaving the page saves nothing further. Applied overlays already live in the edit
            /// control, so only the control mode is restored.
            /// </summary>
            public void Serialise()
            {
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.playback;
            }

            /// <summary>
            /// ProcessSave applies the open editor's fields with preview off. It must run before
            /// ShowMenu, which resets Tab to 0 and would leave ProcessSave with nothing to act on.
            /// </summary>
            public void Confirm()
            {
                ProcessSave();
                ShowMenu((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy, (Parent.Parent as SolvavioWizardBase).SlideshowMode);
            }

            /// <summary>
            /// ProcessCancel must also read Tab before ShowMenu clears it. The restore happens only
            /// if an Apply or Clear was made during this visit to the editor.
            /// </summary>
            public void Cancel()
            {
                ProcessCancel();
                ShowMenu((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy, (Parent.Parent as SolvavioWizardBase).SlideshowMode);
            }


            /// <summary>
            /// Set to 1, 2 or 3 by the editor buttons and to 0 by ShowMenu. ProcessSave,
            /// ProcessCancel and HasChanged all switch on this value.
            /// </summary>
            public int Tab
            {
                get { return m_nTab; }
                set { m_nTab = value; }
            }

            /// <summary>
            /// Tab records which editor is open: 0 is the menu, 1 titles, 2 captions, 3 credits.
            /// Saving or cancelling acts only on that editor.
            /// </summary>
            public void ProcessSave()
            {
                switch (m_nTab)
                {
                    case 0:
                        break;
                    case 1:
                        SerializeTitles();
                        break;
                    case 2:
                        SerializeCaptions();
                        break;
                    case 3:
                        SerializeCredits();
                        break;
                    // Values outside 0 to 3 are ignored, the same as the menu.
                    default:
                        break;
                }
            }

            /// <summary>
            /// Restores the backup of only the overlay kind whose editor is open. Tab 0 means no
            /// editor is open, so nothing is restored.
            /// </summary>
            public void ProcessCancel()
            {
                switch (m_nTab)
                {
                    case 0:
                        break;
                    case 1:
                        CancelTitles();
                        break;
                    case 2:
                        CancelCaptions();
                        break;
                    case 3:
                        CancelCredits();
                        break;
                    default:
                        break;
                }
            }


            public void btnSlideshowTitles_Click(object sender, EventArgs e)
            {
                // Layout is suspended while six panels switch visibility and is resumed with a
                // full layout pass at the end.
                Parent.SuspendLayout();
                (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                // Tab 1 routes the next Confirm or Cancel to the titles methods. The slideshow
                // editor therefore shares all of its save and cancel logic with the normal titles
                // editor.
                Tab = 1;

                // Shows the slides picture and the slideshow label in place of the normal titles
                // ones. Everything after the panel switch matches btnTitles_Click.
                pbTitles.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Style.Slides.normal.bmp");
                Label0.Text = lblSlideshowTitles.Text;

                panelTitles.Visible = true;
                panelCaptions.Visible = false;
                panelCredits.Visible = false;
                panelMenu.Visible = false;
                panelEasyMenu.Visible = false;
                panelSlideshowMenu.Visible = false;

                // DeSerializeTitles must run before the add-mode check below, because it rebuilds
                // the list that the check counts. In easy mode it may also select the first title.
                DeSerializeTitles();
                // Any playhead move made while DeSerializeTitles selected a row is overridden
                // here, so the titles editor always opens at time zero.
                ctrl.CurrentTime = 0;
                // In easy mode with an existing title, the page stays on the first title selected
                // by DeSerializeTitles. Otherwise it opens ready to add a new one.
                if ((Parent.Parent as SolvavioWizardBase).Mode != WizardMode.Easy
                    || titleList.ListView.ListItems.Count <= 1)
                {
                    SwitchToAddTitleMode();
                }
                // Cleared after DeSerializeTitles so that loading the lists does not count as a
                // user change.
                m_bHasChanged = false;
                OnScreenHelpManager.NotifyInfoText("wizPage5_Style", "btnSlideshowTitles");
                Parent.ResumeLayout(true);
                // Focus is set after layout resumes, so the text entry is visible and laid out
                // when it receives focus.
                titleProperties.SetFocusToTextEntry();
            }


            /// <summary>
            /// Shares its steps with btnSlideshowTitles_Click and differs only in the picture and
            /// the label source. Changes to one handler usually belong in both.
            /// </summary>
            public void btnTitles_Click(object sender, EventArgs e)
            {
                Parent.SuspendLayout();
                (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                Tab = 1;

                pbTitles.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Style.Title.normal.bmp");
                Label0.Text = lblTitles.Text;

                panelTitles.Visible = true;
                panelCaptions.Visible = false;
                panelCredits.Visible = false;
                panelMenu.Visible = false;
                panelEasyMenu.Visible = false;
                panelSlideshowMenu.Visible = false;

                DeSerializeTitles();
                ctrl.CurrentTime = 0;
                if ((Parent.Parent as SolvavioWizardBase).Mode != WizardMode.Easy
                    || titleList.ListView.ListItems.Count <= 1)
                {
                    SwitchToAddTitleMode();
                }
                m_bHasChanged = false;
                OnScreenHelpManager.NotifyInfoText("wizPage5_Style", "btnTitles");
                Parent.ResumeLayout(true);
                titleProperties.SetFocusToTextEntry();
            }


            /// <summary>
            /// In a slideshow, the warning is shown and the menu stays up, with Tab and the panels
            /// unchanged. Captions can be edited only when a video file is present.
            /// </summary>
            public void btnCaptions_Click(object sender, EventArgs e)
            {
                if (m_bSlideshow)
                {
                    StyledMessageBox.Show(Parent as IWin32Window
                        , ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"]
                        , ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"]
                        , MessageBoxButtons.OK
                        , MessageBoxIcon.Asterisk);
                }
                else
                {
                    Parent.SuspendLayout();
                    (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                    Tab = 2;

                    panelTitles.Visible = false;
                    panelCaptions.Visible = true;
                    panelCredits.Visible = false;
                    panelMenu.Visible = false;
                    panelEasyMenu.Visible = false;
                    panelSlideshowMenu.Visible = false;

                    // The list and the backup are prepared before the playhead is adjusted,
                    // because the rebuild's selection call may already have moved the playhead.
                    DeSerializeCaptions();

                    // A frame rate of zero means SecondsPerFrame gives no usable step, so the
                    // playhead is left where it is.
                    if (ctrl.FrameRate > 0)
                    {
                        // Captions must fall strictly between the opening titles and the closing
                        // credits. If the playhead sits inside either span, it is moved one frame
                        // past the end of the titles so a new caption does not land on them.
                        if (ctrl.CurrentTime <= ctrl.GetStartTitleDuration() || ctrl.CurrentTime >= ctrl.Timeline.TotalDuration - ctrl.GetEndTitleDuration())
                        {
                            // Worked example: with 4.0 s of titles at 25 fps, SecondsPerFrame is
                            // 0.04, so the playhead moves to 4.04 s.
                            ctrl.CurrentTime = ctrl.GetStartTitleDuration() + ctrl.SecondsPerFrame;
                        }
                    }
                    SwitchToAddCaptionMode();
                    m_bHasChanged = false;
                    OnScreenHelpManager.NotifyInfoText("wizPage5_Style", "btnCaptions");
                    Parent.ResumeLayout(true);
                    captionsProperties.SetFocusToTextEntry();
                }
            }

            /// <summary>
            /// Opens the credits editor. The playhead is placed at the start of the credits span
            /// after the list is rebuilt, which overrides any move made by selecting the first
            /// credit in easy mode.
            /// </summary>
            public void btnCredits_Click(object sender, EventArgs e)
            {
                Parent.SuspendLayout();
                (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                Tab = 3;

                panelTitles.Visible = false;
                panelCaptions.Visible = false;
                panelCredits.Visible = true;
                panelMenu.Visible = false;
                panelEasyMenu.Visible = false;
                panelSlideshowMenu.Visible = false;
                
                DeSerializeCredits();
                // The playhead moves to where the credits begin, which is the total duration minus
                // the credits length.
                ctrl.CurrentTime = ctrl.Timeline.TotalDuration - ctrl.GetEndTitleDuration();
                // In easy mode, if a real credit exists, the editor stays on the first credit
                // selected by DeSerializeCredits. Otherwise it opens ready to add a new one.
                if ((Parent.Parent as SolvavioWizardBase).Mode != WizardMode.Easy
                    || creditsList.ListView.ListItems.Count <= 1)
                {
                    SwitchToAddCreditsMode();
                }
                m_bHasChanged = false;
                OnScreenHelpManager.NotifyInfoText("wizPage5_Style", "btnCredits");
                Parent.ResumeLayout(true);
                creditsProperties.SetFocusToTextEntry();
            }

            /// <summary>
            /// Returning to a menu always resets Tab to 0, so a later Confirm or Cancel on the menu
            /// does nothing.
            /// </summary>
            private void ShowMenu(bool easy, bool slideshow)
            {
                // The parameterless ResumeLayout below also runs any pending layout, just as the
                // editors' ResumeLayout(true) does.
                Parent.SuspendLayout();
                (Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = true;
                Tab = 0;
                panelTitles.Visible = false;
                panelCaptions.Visible = false;
                panelCredits.Visible = false;
                if (easy)
                {
                    panelMenu.Visible = false;
                    panelEasyMenu.Visible = true;
                    panelSlideshowMenu.Visible = false;
                }
                else if (!slideshow)
                {
                    panelEasyMenu.Visible = false;
                    panelMenu.Visible = true;
                    panelSlideshowMenu.Visible = false;
                }
                else
                {
                    panelEasyMenu.Visible = false;
                    panelMenu.Visible = false;
                    panelSlideshowMenu.Visible = true;
                }
                Parent.ResumeLayout();
                OnScreenHelpManager.NotifyInfoText("wizPage5_Style", "PAGE");
            }


            #region Titles methods

            /// <summary>
            /// Builds a title overlay from the editor fields and returns null when there is nothing
            /// to build. It passes currentTitleID and currentTitleStart, so a title loaded from the
            /// list is rebuilt with its own id and start, while a new title gets id -1 and the end
            /// of the opening span.
            /// </summary>
            Overlay GetTitleProperties()
            {
                try
                {
                    TextStyleControl.TextProperties props = titleProperties.Style;

                    // The "Simple" definition is the fallback for image overlays. Text overlays
                    // replace it with the animation the user chose.
                    XmlDocument doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName("Simple", "Titles");
                    string text = null;

                    // ImageType picks the branch. Text titles use the user's animation, and image
                    // titles use the "Simple" definition together with the image, its source and
                    // its scale.
                    if (!titleProperties.ImageType)
                    {
                        text = titleProperties.Text;
                        // If the chosen animation name has no definition, doc is null and no
                        // overlay is built, even though the "Simple" one was loaded first.
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(props.Animation, "Titles");
                        if (doc != null)
                        {
                            return TubeWizHelpers.GetGeneralOverlay(
                                ctrl, doc.DocumentElement
                                , currentTitleID, currentTitleStart
                                , text, props
                                , OverlaySubType.title);
                        }
                    }
                    else
                    {
                        if (doc != null)
                        {
                            // The image overload gets null text and the style's colours, font and
                            // style as separate arguments instead of the whole properties object.
                            return TubeWizHelpers.GetGeneralOverlay(
                                    ctrl, doc.DocumentElement
                                , currentTitleID, currentTitleStart
                                , null, props.TextColor, props.BackColor, props.Font, props.Style
                                , titleProperties.Image, titleProperties.ImageSource, titleProperties.ImageScale
                                , OverlaySubType.title);

                        }

                    }
                }
                catch (Exception ex)
                {
                    // Marking the failure stops ApplyTitleEdits from reading the null result as an
                    // emptied title, so an easy-mode title is not deleted after an error. The
                    // error box uses the editor's header text as its caption.
                    m_bBuildFailed = true;
                    StyledMessageBox.Show(Parent as IWin32Window
                        , ex.Message
                        , Label0.Text
                        , MessageBoxButtons.OK
                        , MessageBoxIcon.Error);
                }
                // A null result means nothing to apply. In easy mode ApplyTitleEdits then deletes
                // the title being edited, unless building the overlay failed.
                return null;
            }

            /// <summary>
            /// The change flag is set even when nothing was built or added, so a Cancel after any
            /// Apply restores the backup.
            /// </summary>
            public void btnTitlesApply_Click(object sender, EventArgs e)
            {
                ApplyTitleEdits(true);
                m_bHasChanged = true;
            }

            /// <summary>
            /// Clear removes every title overlay from the edit control, not just the selected one,
            /// and only after the user confirms.
            /// </summary>
            public void btnTitlesClear_Click(object sender, EventArgs e)
            {
                if (StyledMessageBox.Show(Parent as IWin32Window
                    , ApplicationDefinition.StringTable["IDS_CLEAR_TITLES_MSG"]
                    , ApplicationDefinition.StringTable["IDS_CLEAR_ALL_HDR"]
                    , MessageBoxButtons.OKCancel
                    , MessageBoxIcon.Exclamation) == DialogResult.OK)
                {
                    titleProperties.Clear();
                    ctrl.ClearOverlaysOfType(OverlaySubType.title);
                    // After the clear, currentTitleID no longer matches any row, so the rebuild's
                    // selection step puts the editor into add mode.
                    ResetTitleList();
                    m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Builds the title from the fields, adds it to the edit control, sets the start
            /// transition from the radio buttons and refreshes the list. The preview flag is true
            /// for Apply and false when ProcessSave commits on Confirm.
            /// </summary>
            private void ApplyTitleEdits(bool preview)
            {
                // The failure flag is cleared first, so an error from an earlier Apply cannot
                // block the easy-mode deletion below.
                m_bBuildFailed = false;
                Overlay new_overlay = GetTitleProperties();
                if (new_overlay != null)
                {
                    // For titles and credits a failed AddOverlay is ignored silently, and the
                    // transition is only updated when the overlay was accepted.
                    if (ctrl.AddOverlay(new_overlay, true))
                    {
                        // The id is taken from the overlay that was actually added, so the list
                        // rebuild below reselects the row that was just applied.
                        currentTitleID = new_overlay.id;
                        TransitionProperties t;
                        t = new TransitionProperties();
                        // FadeUp maps to a one-second Dissolve, while Freeze and Cut take zero
                        // duration. For example, with FadeUp checked the start transition becomes
                        // Dissolve with Duration 1.0.
                        if (rbTitlesFadeUp.Checked)
                        {
                            t.type = TransitionType.Dissolve;
                            t.Duration = 1.0;
                        }
                        else if (rbTitlesFreeze.Checked)
                        {
                            t.type = TransitionType.Freeze;
                            t.Duration = 0.0;
                        }
                        else
                        {
                            t.type = TransitionType.Cut;
                            t.Duration = 0.0;
                        }
                        // The start transition is shared by the whole video, so the last applied
                        // title decides it.
                        ctrl.StartTransition = t;
                        if (preview)
                            ctrl.PreviewOverlay(new_overlay);
                        ResetTitleList();
                        titleList.SetSelectionByID(currentTitleID);
                    }

                }
                else
                {
                    // Delete previous edited overlay
                    if (!m_bBuildFailed && ((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy) && (currentTitleID >= 0))
                    {
                        // Only easy mode removes a title this way. In expert mode, a null result
                        // leaves the edit control unchanged.
                        ctrl.DeleteOverlay(currentTitleID, true);
                    }
                }
            }

            /// <summary>
            /// Rebuilds the titles list from every title overlay in the edit control, one row per
            /// overlay, with its display text, start and end. It then reselects currentTitleID.
            /// </summary>
            private void ResetTitleList()
            {
                // While resetting is set, selection handlers fill the fields but do not pause
                // playback or move the playhead.
                resetting = true;
                try
                {
                    titleList.Clear();
                    double startTitleDur = ctrl.GetStartTitleDuration();

                    foreach (KeyValuePair<int, Overlay> o in ctrl.Overlays)
                    {
                        if (o.Value.subType == OverlaySubType.title)
                        {
                            double start, end;
                            o.Value.GetExtentOfAppearance(out start, out end);

                            // Image overlays show their image reference name in the list. Text
                            // overlays replace it with their text, shortened to the first line.
                            string text = o.Value.imageReferenceName;
                            if (o.Value.type == OverlayType.Text)
                            {
                                text = o.Value.text.text;
                                // List text shows only the first line with "..." after it.
                                // Example: "Hello\nWorld" is shown as "Hello...".
                                text = text.Trim(new char[] { '\r', '\n', '\t', ' ' });
                                string[] split = text.Split(new char[] { '\n' });
                                if (split != null && split.Length > 1)
                                {
                                    text = split[0].Trim() + "...";
                                }

                            }

                            // Start and end are formatted with the default double ToString, so the
                            // columns follow the current culture's number format.
                            UIControls.StyledControls.StyledListView.ListItem li = new UIControls.StyledControls.StyledListView.ListItem(text, start.ToString(), end.ToString());
                            // The row's Tag carries the overlay id as an int. The selection and
                            // easy-mode code cast it back to find the overlay.
                            li.Tag = o.Value.id;
                            titleList.ListView.ListItems.Add(li);
                        }
                    }

                    // Sorting happens after every row is added, so row order follows the list
                    // view's sort, not the order in the overlay dictionary.
                    titleList.ListView.Sort();

                }
                catch { }
                // Cleared outside the try so that an exception while rebuilding does not leave
                // selection changes muted.
                resetting = false;

                // Selection is restored by id afterwards. An id of -1 or an id that was deleted
                // switches the editor to add mode.
                titleList.SetSelectionByID(currentTitleID);
                // This call runs after resetting is cleared. When a real title or the New row ends
                // up selected, it pauses playback and moves the playhead. With no selection it
                // enters add mode and returns without moving the playhead.
                titleList_SelectionChanged(null, null);
            }

            /// <summary>
            /// Leaves the editor ready to create a new title. With the id set to -1 and the start
            /// set to the end of the opening span, the next Apply adds an overlay instead of
            /// rebuilding an existing one.
            /// </summary>
            private void SwitchToAddTitleMode()
            {
                titleList.ListView.SelectedIndex = -1;
                titleProperties.Clear();
                // New titles start at the end of the opening title span.
                currentTitleStart = ctrl.GetStartTitleDuration();
                currentTitleID = -1;
            }

            private void SerializeTitles()
            {
                ApplyTitleEdits(false);
            }

            /// <summary>
            /// Runs each time the titles editor opens. It takes the cancel backups, shows or hides
            /// the transition group for slideshows, mirrors the stored start transition into the
            /// radio buttons and rebuilds the list.
            /// </summary>
            private void DeSerializeTitles()
            {
                // Cut is checked first as the default. In a slideshow the group stays hidden, so
                // titles applied there always use a Cut start transition.
                rbTitlesCut.Checked = true;
                // The transition and overlays are backed up on entry so that Cancel can restore
                // the state from before this visit.
                m_backupTrans = ctrl.StartTransition;
                m_backupOverlays = ctrl.GetOverlaysOfType(OverlaySubType.title);
                if (m_bSlideshow)
                {
                    gbTitles.Visible = false;
                }
                else
                {
                    gbTitles.Visible = true;

                    // Any type other than Dissolve or Cut shows as Freeze here. Credits instead
                    // fall back to Cut.
                    if (TransitionType.Dissolve == m_backupTrans.type)
                        rbTitlesFadeUp.Checked = true;
                    else if (TransitionType.Cut == m_backupTrans.type)
                        rbTitlesCut.Checked = true;
                    else
                        rbTitlesFreeze.Checked = true;
                }
                // currentTitleID still holds the id from the last visit. If that title still
                // exists it is reselected, otherwise the editor falls back to add mode.
                ResetTitleList();
                try
                {
                    if ((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy)
                    {
                        // More than one row is required because the list appears to hold a
                        // placeholder row besides the real titles.
                        if (titleList.ListView.ListItems.Count > 1)
                        {
                            titleList.SetSelectionByID((int)titleList.ListView.ListItems[0].Tag);
                            titleList_SelectionChanged(null, null);
                        }

                    }
                }
                catch { }
            }

            private void CancelTitles()
            {
                // Restores only when something was applied or cleared in this visit. Edits still
                // sitting in the fields are simply discarded.
                if (m_bHasChanged)
                {
                    ctrl.StartTransition = m_backupTrans;
                    ctrl.ClearOverlaysOfType(OverlaySubType.title);
                    // Restored overlays are added back one by one with the same flag used when
                    // applying.
                    foreach (Overlay o in m_backupOverlays.Values)
                    {
                        // AddOverlay's result is not checked while restoring, so any backup
                        // overlay the edit control rejects is left out.
                        ctrl.AddOverlay(o, true);
                    }
                }
            }


            /// <summary>
            /// Loads the selected title into the editor fields and records its id and start.
            /// Selecting nothing or the New row switches to add mode.
            /// </summary>
            private void titleList_SelectionChanged(object sender, EventArgs e)
            {
                
                try
                {
                    if (titleList.ListView.SelectedIndex == -1)
                    {
                        SwitchToAddTitleMode();
                        return;
                    }
                    else
                    {
                        UIControls.StyledControls.StyledListView.ListItem li = titleList.ListView.SelectedItem;
                        // The "New" row carries a string Tag while real rows carry the overlay id
                        // as an int, so the type check must come before the cast below.
                        if (li.Tag is string && (string)li.Tag == "New")
                        {
                            SwitchToAddTitleMode();
                        }
                        else
                        {

                            int id = (int)li.Tag;
                            // If the id is not found, the lookup throws. The catch below ends the
                            // handler, leaving the fields partly updated.
                            Overlay o = ctrl.Overlays[id];

                            TextStyleControl.TextProperties props = new TextStyleControl.TextProperties();

                            // An image title has no text part, so only the image fields below are
                            // loaded and the style is reset to defaults.
                            if (o.text != null)
                            {
                                titleProperties.Text = o.text.text;
                                props.BackColor = o.text.backColor;
                                props.Font = o.text.font;
                                props.TextColor = o.text.textColor;
                                props.Style = o.text.font.Style;
                                props.Animation = o.animation;
                                props.Outline = o.text.outline;
                            }
                            titleProperties.Style = props;

                            // The image fields are loaded for text titles too, so switching a
                            // title's type in the editor starts from the overlay's stored image
                            // data.
                            titleProperties.Image = o.sourceImage;
                            titleProperties.ImageSource = o.imageReferenceName;
                            // Image scale is read back from the overlay width.
                            titleProperties.ImageScale = o.size.Width;

                            double end;
                            // The title's start time is remembered so the playhead jumps there and
                            // re-applying keeps it in place.
                            o.GetExtentOfAppearance(out currentTitleStart, out end);

                            currentTitleID = o.id;
                        }
                    }
                    if (!resetting)
                    {
                        ctrl.Pause();
                        ctrl.CurrentTime = currentTitleStart;
                    }

                }
                catch { }
            }

            /// <summary>
            /// Moves the current title one step up with a single SwapOverlay call. The rebuild that
            /// follows reselects the title by id at its new position.
            /// </summary>
            private void titleList_ListMoveUpRequested(object sender, EventArgs e)
            {
                if (currentTitleID > -1)
                {
                    ctrl.SwapOverlay(currentTitleID, true);
                    ResetTitleList();
                }
            }

            private void titleList_ListMoveDownRequested(object sender, EventArgs e)
            {
                if (currentTitleID > -1)
                {
                    ctrl.SwapOverlay(currentTitleID, false);
                    ResetTitleList();
                }
            }

            /// <summary>
            /// Repeating SwapOverlay until it returns false moves the title to the top edge. The
            /// list is rebuilt only once, after the loop ends.
            /// </summary>
            private void titleList_ListMoveTopRequested(object sender, EventArgs e)
            {
                try
                {
                    if (currentTitleID > -1)
                    {
                        // Swaps repeatedly until SwapOverlay reports it can move no further, then
                        // rebuilds the list once.
                        while (ctrl.SwapOverlay(currentTitleID, true)) { }
                        ResetTitleList();
                    }
                }
                catch { }
            }
            private void titleList_ListMoveBottomRequested(object sender, EventArgs e)
            {
                try
                {
                    if (currentTitleID > -1)
                    {
                        while (ctrl.SwapOverlay(currentTitleID, false)) { }
                        ResetTitleList();
                    }
                }
                catch { }
            }

            /// <summary>
            /// Deletes the title being edited, not the row under the pointer. It does nothing in
            /// add mode, where currentTitleID is -1.
            /// </summary>
            private void titleList_ListDeleteRequested(object sender, EventArgs e)
            {
                if (currentTitleID > -1)
                {
                    // Deleting returns the editor to add mode so the next Apply does not reuse the
                    // deleted id.
                    ctrl.DeleteOverlay(currentTitleID, true);
                    ResetTitleList();
                    SwitchToAddTitleMode();
                }
            }

            #endregion


            #region Captions methods

            /// <summary>
            /// Captions are applied at the playhead and always with preview. The change flag lets
            /// Cancel restore the captions backup.
            /// </summary>
            public void btnCaptionsApply_Click(object sender, EventArgs e)
            {
                ApplyCaptionEdits(true);
                m_bHasChanged = true;
            }

            /// <summary>
            /// Removes every caption overlay after the user confirms, then rebuilds the empty list.
            /// </summary>
            public void btnCaptionsClear_Click(object sender, EventArgs e)
            {
                if (StyledMessageBox.Show(Parent as IWin32Window
                    , ApplicationDefinition.StringTable["IDS_CLEAR_CAPTIONS_MSG"]
                    , ApplicationDefinition.StringTable["IDS_CLEAR_ALL_HDR"]
                    , MessageBoxButtons.OKCancel
                    , MessageBoxIcon.Exclamation) == DialogResult.OK)
                {
                    captionsProperties.Clear();
                    ctrl.ClearOverlaysOfType(OverlaySubType.subtitle);
                    ResetCaptionsList();
                    m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Unlike titles and credits, captions set no transition and have no easy-mode
            /// deletion. A null result from GetCaptionProperties therefore does nothing.
            /// </summary>
            private void ApplyCaptionEdits(bool preview)
            {
                Overlay new_overlay = GetCaptionProperties();
                if (new_overlay != null)
                {
                    // AddOverlay returning false is treated as a timing clash with another
                    // caption, which is reported to the user instead of being applied.
                    if (ctrl.AddOverlay(new_overlay, true))
                    {
                        currentCaptionID = new_overlay.id;
                        if (preview)
                            ctrl.PreviewOverlay(new_overlay);
                        ResetCaptionsList();
                        captionsList.SetSelectionByID(currentCaptionID);
                    }
                    else
                    {
                        StyledMessageBox.Show(Parent as IWin32Window
                            , ApplicationDefinition.StringTable["IDS_CAPTION_CLASH_MSG_1"] + Environment.NewLine
                            + ApplicationDefinition.StringTable["IDS_CAPTION_CLASH_MSG_2"]
                            , ApplicationDefinition.StringTable["IDS_CAPTION_CLASH_TITLE"]
                            , MessageBoxButtons.OK
                            , MessageBoxIcon.Asterisk);
                    }
                }
            }

            /// <summary>
            /// Builds a caption overlay at the playhead, not at a stored start. For example, a
            /// caption loaded at 12.0 s, then applied after the user scrubs to 15.0 s, is rebuilt
            /// starting at 15.0 s with the same id.
            /// </summary>
            Overlay GetCaptionProperties()
            {
                try
                {
                    string text = captionsProperties.Text;
                    TextStyleControl.TextProperties props = captionsProperties.Style;

                    XmlDocument doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName("Simple", "Captions");

                    // Without caption text the "Simple" definition is used. Otherwise the user's
                    // animation is used, and if its name is unknown nothing is built.
                    if (text != null)
                    {
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(props.Animation, "Captions");
                    }

                    if (doc != null)
                    {
                        return TubeWizHelpers.GetGeneralOverlay(
                            ctrl, doc.DocumentElement
                            , currentCaptionID, ctrl.CurrentTime
                            , text, props, OverlaySubType.subtitle);
                    }
                }
                catch { }
                return null;
            }

            

            /// <summary>
            /// Loads the selected caption into the editor fields and records its id. Unlike the
            /// titles handler, it returns early when no item is selected, instead of switching to
            /// add mode.
            /// </summary>
            private void captionsList_SelectionChanged(object sender, EventArgs e)
            {
                try
                {
                    UIControls.StyledControls.StyledListView.ListItem li = captionsList.ListView.SelectedItem;
                    if (li == null) return;
                    // List rows tagged with the string "New" stand for the blank entry row and
                    // switch the panel back to adding a caption instead of loading an overlay.
                    if (li.Tag is string && (string)li.Tag == "New")
                    {
                        SwitchToAddCaptionMode();
                    }
                    else
                    {

                        // The Tag is cast to int with no type check, so a non-"New" string Tag
                        // throws here and the outer catch swallows it, leaving the caption fields
                        // as they were before the selection.
                        int id = (int)li.Tag;
                        Overlay o = ctrl.Overlays[id];
                        captionsProperties.Text = o.text.text;

                        TextStyleControl.TextProperties props = new TextStyleControl.TextProperties();
                        props.BackColor = o.text.backColor;
                        props.Font = o.text.font;
                        props.TextColor = o.text.textColor;
                        props.Style = o.text.font.Style;
                        props.Animation = o.animation;
                        props.Outline = o.text.outline;
                        captionsProperties.Style = props;

                        captionsProperties.Image = o.sourceImage;
                        captionsProperties.ImageSource = o.imageReferenceName;
                        currentCaptionID = o.id;

                        // The caption's own start is read only here to move the playhead. The
                        // stored id is what keeps later applies tied to this caption.
                        if (!resetting)
                        {
                            double time;
                            double end;
                            o.GetExtentOfAppearance(out time, out end);
                            ctrl.Pause();
                            ctrl.CurrentTime = time;
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Deletes the current caption, rebuilds the list and returns the editor to add mode,
            /// so the next Apply creates a new caption.
            /// </summary>
            private void captionsList_ListDeleteRequested(object sender, EventArgs e)
            {
                if (currentCaptionID > -1)
                {
                    ctrl.DeleteOverlay(currentCaptionID, true);
                    ResetCaptionsList();
                    SwitchToAddCaptionMode();
                }
            }

            /// <summary>
            /// No start time is stored, because GetCaptionProperties always takes the start from
            /// the playhead.
            /// </summary>
            private void SwitchToAddCaptionMode()
            {
                captionsList.ListView.SelectedIndex = -1;
                captionsProperties.Clear();
                currentCaptionID = -1;
            }

            /// <summary>
            /// Rebuilds the captions list from all subtitle overlays, using the same first-line
            /// shortening as titles and credits. It then reselects currentCaptionID and calls the
            /// selection handler.
            /// </summary>
            private void ResetCaptionsList()
            {
                resetting = true;
                try
                {
                    captionsList.Clear();
                    double totalDur = ctrl.Timeline.TotalDuration;
                    totalDur -= ctrl.GetEndTitleDuration();
                    // End of the caption zone is the total duration minus the credits length.
                    double titleDuration = ctrl.GetStartTitleDuration();

                    foreach (KeyValuePair<int, Overlay> o in ctrl.Overlays)
                    {
                        if (o.Value.subType == OverlaySubType.subtitle)
                        {
                            string text = o.Value.imageReferenceName;
                            if (o.Value.type == OverlayType.Text)
                            {
                                text = o.Value.text.text;
                                text = text.Trim(new char[] { '\r', '\n', '\t', ' ' });
                                string[] split = text.Split(new char[] { '\n' });
                                if (split != null && split.Length > 1)
                                {
                                    text = split[0].Trim() + "...";
                                }

                            }
                            double start, end;
                            o.Value.GetExtentOfAppearance(out start, out end);
                            UIControls.StyledControls.StyledListView.ListItem li = new UIControls.StyledControls.StyledListView.ListItem(text, start.ToString(), end.ToString());
                            li.Tag = o.Value.id;
                            captionsList.ListView.ListItems.Add(li);
                        }
                    }
                    // Rows are sorted after all are added, so their order follows the list view's
                    // sort, not the overlay dictionary.
                    captionsList.ListView.Sort();
                }
                catch { }

                resetting = false;


                captionsList.SetSelectionByID(currentCaptionID);
                captionsList_SelectionChanged(null, null);
            }

            /// <summary>
            /// The backup and rebuild are wrapped in a catch, so a failure here still lets the
            /// captions editor open.
            /// </summary>
            public void DeSerializeCaptions()
            {
                try
                {
                    // Captions have no transition of their own, so only the overlays are backed
                    // up.
                    m_backupOverlays = ctrl.GetOverlaysOfType(OverlaySubType.subtitle);
                    ResetCaptionsList();
                }
                catch { }
            }

            /// <summary>
            /// Restores the caption backup only if something was applied or cleared during this
            /// visit. Each backup overlay is re-added in turn.
            /// </summary>
            public void CancelCaptions()
            {
                if (m_bHasChanged)
                {
                    ctrl.ClearOverlaysOfType(OverlaySubType.subtitle);
                    foreach (Overlay o in m_backupOverlays.Values)
                    {
                        ctrl.AddOverlay(o, true);
                    }
                }
            }

            /// <summary>
            /// Commits unsaved caption fields without preview on Confirm. Exceptions are caught, so
            /// Confirm still returns to the menu.
            /// </summary>
            public void SerializeCaptions()
            {
                try
                {
                    ApplyCaptionEdits(false);
                }
                catch { }
            }

            #endregion


            #region Credits methods

            /// <summary>
            /// Mirrors GetTitleProperties for credits. It uses currentCreditsID and
            /// currentCreditsStart, the "Credits" animation category, and the credits header label
            /// as the error caption.
            /// </summary>
            private Overlay GetCreditsProperties()
            {
                try
                {
                    

                    TextStyleControl.TextProperties props = creditsProperties.Style;

                    XmlDocument doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName("Simple", "Credits");
                    string text = null;
                    if (!creditsProperties.ImageType)
                    {
                        text = creditsProperties.Text;
                        doc = (Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(props.Animation, "Credits");
                        if (doc != null)
                        {
                            
                            return TubeWizHelpers.GetGeneralOverlay(
                                    ctrl, doc.DocumentElement
                                , currentCreditsID, currentCreditsStart
                                , text, props
                                , OverlaySubType.credits);
                        }
                    }
                    else
                    {
                        if (doc != null)
                        {
                            
                            return TubeWizHelpers.GetGeneralOverlay(
                                    ctrl, doc.DocumentElement
                                , currentCreditsID, currentCreditsStart
                                , null, props.TextColor, props.BackColor, props.Font, props.Style
                                , creditsProperties.Image, creditsProperties.ImageSource, creditsProperties.ImageScale
                                , OverlaySubType.credits);

                        }

                    }
                }
                catch (Exception ex)
                {
                    // As with titles, the failure flag stops ApplyCreditsEdits from deleting the
                    // easy-mode credit after a build error.
                    m_bBuildFailed = true;
                    StyledMessageBox.Show(Parent as IWin32Window
                        , ex.Message
                        , Label2.Text
                        , MessageBoxButtons.OK
                        , MessageBoxIcon.Error);
                }
                return null;
            }

            /// <summary>
            /// The change flag is set even if nothing was added, so a later Cancel restores the
            /// credits backup.
            /// </summary>
            public void btnCreditsApply_Click(object sender, EventArgs e)
            {
                ApplyCreditsEdits(true);
                m_bHasChanged = true;
            }

            /// <summary>
            /// Removes every credit overlay after the user confirms, then rebuilds the list.
            /// </summary>
            public void btnCreditsClear_Click(object sender, EventArgs e)
            {
                if (StyledMessageBox.Show(this.Parent as IWin32Window
                    , ApplicationDefinition.StringTable["IDS_CLEAR_CREDITS_MSG"]
                    , ApplicationDefinition.StringTable["IDS_CLEAR_ALL_HDR"]
                    , MessageBoxButtons.OKCancel
                    , MessageBoxIcon.Exclamation) == DialogResult.OK)
                {
                    creditsProperties.Clear();
                    ctrl.ClearOverlaysOfType(OverlaySubType.credits);
                    ResetCreditsList();
                    m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Builds and adds the credit, sets the end transition from the credits radio buttons
            /// and refreshes the list. With preview false, as used by ProcessSave, it adds the
            /// overlay without previewing it.
            /// </summary>
            private void ApplyCreditsEdits(bool preview)
            {
                m_bBuildFailed = false;
                Overlay new_overlay = GetCreditsProperties();
                if (new_overlay != null)
                {
                    if (ctrl.AddOverlay(new_overlay, true))
                    {

                        currentCreditsID = new_overlay.id;
                        TransitionProperties t;
                        t = new TransitionProperties();
                        // FadeDown maps to a one-second Dissolve, while Freeze and Cut take zero
                        // duration, the same rule as the titles' start transition.
                        if (rbCreditsFadeDown.Checked)
                        {
                            t.type = TransitionType.Dissolve;
                            t.Duration = 1.0;
                        }
                        else if (rbCreditsFreeze.Checked)
                        {
                            t.type = TransitionType.Freeze;
                            t.Duration = 0.0;
                        }
                        else
                        {
                            t.type = TransitionType.Cut;
                            t.Duration = 0.0;
                        }
                        // The end transition is shared by the whole video, so the last applied
                        // credit decides it.
                        ctrl.EndTransition = t;
                        if (preview)
                            ctrl.PreviewOverlay(new_overlay);
                        ResetCreditsList();
                        creditsList.SetSelectionByID(currentCreditsID);
                    }
                }
                else
                {
                    // Delete previous edited overlay
                    if (!m_bBuildFailed && ((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy) && (currentCreditsID >= 0))
                    {
                        // In easy mode only, an emptied credit removes the credit that was being
                        // edited.
                        ctrl.DeleteOverlay(currentCreditsID, true);
                    }
                }
            }

            /// <summary>
            /// Rebuilds the credits list from every credits overlay in the edit control, then
            /// reselects currentCreditsID and runs the selection handler with resetting cleared.
            /// </summary>
            private void ResetCreditsList()
            {
                resetting = true;
                try
                {
                    creditsList.Clear();
                    double totalDur = ctrl.Timeline.TotalDuration;
                    totalDur -= ctrl.GetEndTitleDuration();

                    foreach (KeyValuePair<int, Overlay> o in ctrl.Overlays)
                    {
                        if (o.Value.subType == OverlaySubType.credits)
                        {


                            double start, end;
                            o.Value.GetExtentOfAppearance(out start, out end);

                            string text = o.Value.imageReferenceName;
                            if (o.Value.type == OverlayType.Text)
                            {
                                text = o.Value.text.text;
                                text = text.Trim(new char[] { '\r', '\n', '\t', ' ' });
                                string[] split = text.Split(new char[] { '\n' });
                                if (split != null && split.Length > 1)
                                {
                                    text = split[0].Trim() + "...";
                                }

                            }

                            UIControls.StyledControls.StyledListView.ListItem li = new UIControls.StyledControls.StyledListView.ListItem(text, start.ToString(), end.ToString());
                            li.Tag = o.Value.id;
                            creditsList.ListView.ListItems.Add(li);


                        }
                    }
                    creditsList.ListView.Sort();
                    
                }
                catch { }
                resetting = false;

                creditsList.SetSelectionByID(currentCreditsID);
                creditsList_SelectionChanged(null, null);
            }

            /// <summary>
            /// Leaves the editor ready to add a credit after the last one. Worked example: a 60 s
            /// timeline with 5 s of credits opens the editor at 55 s, but a new credit is built
            /// with start 60.0 s.
            /// </summary>
            private void SwitchToAddCreditsMode()
            {
                creditsList.ListView.SelectedIndex = -1;
                creditsProperties.Clear();
                // New credits start at the total duration, unlike titles, which start after the
                // opening span.
                currentCreditsStart = ctrl.Timeline.TotalDuration;
                currentCreditsID = -1;
            }

            /// <summary>
            /// Runs each time the credits editor opens. It overwrites the shared backups with the
            /// end transition and the credits overlays, and it sets the radio buttons from the
            /// stored end transition.
            /// </summary>
            public void DeSerializeCredits()
            {
                // Cut is checked first as the default. A slideshow hides the group, so credits
                // applied there use a Cut end transition.
                rbCreditsCut.Checked = true;
                m_backupTrans = ctrl.EndTransition;
                m_backupOverlays = ctrl.GetOverlaysOfType(OverlaySubType.credits);
                if (m_bSlideshow)
                {
                    gbCredits.Visible = false;
                }
                else
                {
                    gbCredits.Visible = true;
                    // Credits treat unknown transition types as Cut, unlike titles, which show
                    // them as Freeze.
                    if (TransitionType.Dissolve == m_backupTrans.type)
                        rbCreditsFadeDown.Checked = true;
                    else if (TransitionType.Freeze == m_backupTrans.type)
                        rbCreditsFreeze.Checked = true;
                    else
                        rbCreditsCut.Checked = true;
                }
                ResetCreditsList();
                try
                {
                    if ((Parent.Parent as SolvavioWizardBase).Mode == WizardMode.Easy)
                    {
                        // As with titles, more than one row must exist before the first row is
                        // taken as a real credit and selected.
                        if (creditsList.ListView.ListItems.Count > 1)
                        {
                            creditsList.SetSelectionByID((int)creditsList.ListView.ListItems[0].Tag);
                            creditsList_SelectionChanged(null, null);
                        }

                    }
                }
                catch { }
            }

            /// <summary>
            /// Restores the end transition and the credits overlays only if this visit applied or
            /// cleared something.
            /// </summary>
            private void CancelCredits()
            {
                if (m_bHasChanged)
                {
                    ctrl.EndTransition = m_backupTrans;
                    ctrl.ClearOverlaysOfType(OverlaySubType.credits);
                    foreach (Overlay o in m_backupOverlays.Values)
                    {
                        ctrl.AddOverlay(o, true);
                    }
                }
            }

            public void SerializeCredits()
            {
                ApplyCreditsEdits(false);
            }



            /// <summary>
            /// Loads the selected credit into the credits fields and records its id and start. An
            /// empty selection or the New row switches to add mode.
            /// </summary>
            private void creditsList_SelectionChanged(object sender, EventArgs e)
            {
                
                try
                {

                    if (creditsList.ListView.SelectedIndex == -1)
                    {
                        SwitchToAddCreditsMode();
                        return;
                    }
                    else
                    {
                        UIControls.StyledControls.StyledListView.ListItem li = creditsList.ListView.SelectedItem;
                        if (li == null) return;
                        // Same placeholder convention as the titles list: a string Tag of "New"
                        // means start a fresh credit rather than edit one.
                        if (li.Tag is string && (string)li.Tag == "New")
                        {
                            SwitchToAddCreditsMode();
                        }
                        else
                        {

                            int id = (int)li.Tag;
                            Overlay o = ctrl.Overlays[id];
                            creditsProperties.Text = o.text.text;

                            TextStyleControl.TextProperties props = new TextStyleControl.TextProperties();
                            props.BackColor = o.text.backColor;
                            props.Font = o.text.font;
                            props.TextColor = o.text.textColor;
                            props.Style = o.text.font.Style;
                            props.Animation = o.animation;
                            props.Outline = o.text.outline;
                            creditsProperties.Style = props;

                            creditsProperties.Image = o.sourceImage;
                            creditsProperties.ImageSource = o.imageReferenceName;
                            // As with titles, the image scale is read back from the overlay width.
                            creditsProperties.ImageScale = o.size.Width;

                            double end;
                            o.GetExtentOfAppearance(out currentCreditsStart, out end);

                            currentCreditsID = o.id;
                        }
                    }
                    // Outside a list rebuild, this pauses playback and moves the playhead to the
                    // credit's start. In add mode it goes to currentCreditsStart, which is the
                    // total duration.
                    if (!resetting)
                    {
                        ctrl.Pause();
                        ctrl.CurrentTime = currentCreditsStart;
                    }
                }
                catch { }
            }

            /// <summary>
            /// Moves the current credit one step up and rebuilds the list, which reselects it by
            /// id. It does nothing in add mode.
            /// </summary>
            private void creditsList_ListMoveUpRequested(object sender, EventArgs e)
            {
                if (currentCreditsID > -1)
                {
                    ctrl.SwapOverlay(currentCreditsID, true);
                    ResetCreditsList();
                }
            }

            private void creditsList_ListMoveDownRequested(object sender, EventArgs e)
            {
                if (currentCreditsID > -1)
                {
                    ctrl.SwapOverlay(currentCreditsID, false);
                    ResetCreditsList();
                }
            }

            /// <summary>
            /// Repeats the swap until SwapOverlay refuses, which puts the credit at the top edge,
            /// then rebuilds the list once.
            /// </summary>
            private void creditsList_ListMoveTopRequested(object sender, EventArgs e)
            {
                try
                {
                    if (currentCreditsID > -1)
                    {
                        while (ctrl.SwapOverlay(currentCreditsID, true)) { }
                        ResetCreditsList();
                    }
                }
                catch { }
            }

            private void creditsList_ListMoveBottomRequested(object sender, EventArgs e)
            {
                try
                {
                    if (currentCreditsID > -1)
                    {
                        while (ctrl.SwapOverlay(currentCreditsID, false)) { }
                        ResetCreditsList();
                    }
                }
                catch { }
            }
            /// <summary>
            /// Deletes the credit being edited and then enters add mode, so the removed id is not
            /// reused by the next Apply.
            /// </summary>
            private void creditsList_ListDeleteRequested(object sender, EventArgs e)
            {
                if (currentCreditsID > -1)
                {
                    ctrl.DeleteOverlay(currentCreditsID, true);
                    ResetCreditsList();
                    SwitchToAddCreditsMode();
                }
            }
            #endregion


            /// <summary>
            /// Read by the page's HasChanged, which the wizard calls. It combines applied changes
            /// with unsaved field edits in the open editor.
            /// </summary>
            public bool HasChanged
            {
                get
                {
                    // An applied change counts on any tab. Otherwise the answer comes from the
                    // open editor's first tab page.
                    if (m_bHasChanged == true)
                        return true;

                    switch (m_nTab)
                    {
                        // The menu reports no changes unless an Apply or Clear happened earlier.
                        // m_bHasChanged is only reset when the next editor opens.
                        case 0:
                            return false;
                        case 1:
                            // Assumes the first tab page holds a TitleSetControl. Any other
                            // content gives a null cast and throws.
                            return ((titleProperties.GetTabPage(0).Contents as TitleSetControl).HasChanged);
                        case 2:
                            return ((captionsProperties.GetTabPage(0).Contents as TitleSetControl).HasChanged);
                        case 3:
                            return ((creditsProperties.GetTabPage(0).Contents as TitleSetControl).HasChanged);
                        default:
                            return false;
                    }
                }

            }

            #region Non-Gui vars

            /// <summary>
            /// The wizard's edit control, captured in Initialise. Every editor reads and writes
            /// overlays, transitions and the playhead through it.
            /// </summary>
            NewSolvavioEditControl ctrl = null;


            BackgroundWorker worker = new BackgroundWorker();

            /// <summary>
            /// Called in Deserialise to enable the Next button, and null until Initialise has run.
            /// </summary>
            WizardBase.WizardButtonEnablerCallback m_forward_enabler = null;
            NewSolvavioEditControl.TextProperties text = new NewSolvavioEditControl.TextProperties(
                ""   // STRING
                , new Font("Arial", 8, FontStyle.Bold)			// FONT
                , Color.White									// TEXTCOLOR
                , Color.Black      	                            // backColor
                , false);          	                            // OUTLINE
            /// <summary>
            /// Start time given to the next title or credit build. Set by add mode or by the start
            /// of the selected overlay.
            /// </summary>
            double currentTitleStart = 0.0;
            double currentCreditsStart = 0.0;
            /// <summary>
            /// An id of -1 means add mode. The move and delete handlers do nothing until a real
            /// overlay id is stored here.
            /// </summary>
            int currentTitleID = -1;
            int currentCreditsID = -1;
            int currentCaptionID = -1;
            /// <summary>
            /// Set on the first post-construction run, so handlers are wired only once.
            /// </summary>
            bool m_done_pc = false;
            /// <summary>
            /// Cleared once in post-construction and set by the first Deserialise, so the animation
            /// lists are filled once per instance.
            /// </summary>
            bool m_anim_lists_inited = false;
            /// <summary>
            /// Set on each Deserialise when the edit control has no file path. While set, captions
            /// are blocked and the transition groups are hidden.
            /// </summary>
            bool m_bSlideshow = false;
            /// <summary>
            /// Shared by the titles and credits editors. Each editor overwrites it when it opens,
            /// and only the open editor's Cancel reads it back.
            /// </summary>
            NewSolvavioEditControl.TransitionProperties m_backupTrans = new NewSolvavioEditControl.TransitionProperties();
            /// <summary>
            /// Overwritten by whichever editor opens, so a Cancel restores only the overlay kind of
            /// the open editor. It stays null until the first editor opens.
            /// </summary>
            SortedList<int, NewSolvavioEditControl.Overlay> m_backupOverlays = null;
            /// <summary>
            /// 0 means a menu is shown; 1, 2 and 3 mean the titles, captions or credits editor is
            /// open.
            /// </summary>
            int m_nTab = 0;
            /// <summary>
            /// Set only during list rebuilds, so the selection handlers load fields without pausing
            /// playback or moving the playhead.
            /// </summary>
            bool resetting = false;
            /// <summary>
            /// Cleared when an editor opens and set by Apply or Clear. It gates every Cancel
            /// restore and stays set on the menu until the next editor opens.
            /// </summary>
            bool m_bHasChanged = false;
            /// <summary>
            /// Set when building a title or credit throws. It is cleared at the start of each title
            /// or credit apply.
            /// </summary>
            bool m_bBuildFailed = false;


            #endregion
        }
    }
}
