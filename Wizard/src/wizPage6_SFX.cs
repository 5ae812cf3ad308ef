/*
 * Adds extras to the video held by the wizard's edit control: a logo and URL overlay, timed
 * subtitles, DFace items, and replacing, removing or exporting the audio. The outer page class
 * only forwards the wizard's page calls to a nested Implementation, which reaches its controls by
 * name. Entering the page switches the edit control to Preview and shows a menu. Each menu button
 * opens one panel, snapshots the matching edit-control state and clears the change flag. Most
 * edits are written into the edit control at once, so Confirm runs the open panel's save step and
 * Cancel/Undo restores the snapshot; both then return to the menu.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;

using Braderio.UIBase;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;

using Valtania.ResourceManager;
using UIControls;
using UIControls.StyledControls;
using UIControls.HelpSystem;
using StyledControls = UIControls.StyledControls;
using Solvavio.VideoServiceInterface;
using WizardBase;
using Solvavio.Interfaces;
using LanleNo;


namespace Wizard
{
    /// <summary>
    /// Wizard page object; it holds no state of its own and delegates every interface call to the
    /// Implementation instance passed to the base constructor.
    /// </summary>
    public class wizPage6_SFX : ControlBase, IExtendedWizardPage
    {
        #region Generic Methods, UI etc

        /// <summary>
        /// The Implementation created here becomes the base's Functionality object, which the Impl
        /// property casts back for every forwarded call.
        /// </summary>
        public wizPage6_SFX()
            : base("wizPage6", new Implementation())
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both callbacks go straight through; the Implementation keeps only the forward one.
        /// </summary>
        public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
        {
            Impl.Initialise(forward_enabler, finish_enabler);
        }

        /// <summary>
        /// Fixed successor index; the wizard moves to page index 5 whatever was edited here.
        /// </summary>
        public int NextPageIndex
        {
            get
            {
                return 5;
            }
        }

        /// <summary>
        /// The vars dictionary is not read; all page state lives in the edit control reached
        /// through the wizard.
        /// </summary>
        public void Deserialise(System.Collections.IDictionary vars)
        {
            Impl.Deserialise();
        }

        /// <summary>
        /// vars is ignored here as well; the Implementation only puts the edit control back into
        /// Preview mode.
        /// </summary>
        public void Serialise(System.Collections.IDictionary vars)
        {
            Impl.Serialise();
        }

        /// <summary>
        /// Undo and Cancel take the same path, so both restore the snapshot of whichever panel is
        /// open.
        /// </summary>
        public void Undo(System.Collections.IDictionary vars)
        {
            Impl.Cancel();
        }

        /// <summary>
        /// Saves the open panel's edits and returns to the menu; on the menu (tab 0) nothing is
        /// saved.
        /// </summary>
        public void Confirm(System.Collections.IDictionary vars)
        {
            Impl.Confirm();
        }

        public void Cancel(System.Collections.IDictionary vars)
        {
            Impl.Cancel();
        }

        /// <summary>
        /// True once a panel has marked an edit; on the subtitles panel it also asks the embedded
        /// title editor.
        /// </summary>
        public bool HasChanged()
        {
            return Impl.HasChanged;
        }

        /// <summary>
        /// Casts the base's Functionality object with as, so it yields null if that object is not
        /// an Implementation.
        /// </summary>
        private Implementation Impl
        {
            get
            {
                return Functionality as Implementation;
            }
        }

        /// <summary>
        /// Designer container; Dispose frees it only when disposing is true.
        /// </summary>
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
        /// Sets up only the container and font scaling; the visible controls are reached by name
        /// inside Implementation.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        #endregion

        /// <summary>
        /// Holds all page logic. It needs Initialise before any handler runs, because nearly every
        /// method uses ctrl, the edit control taken from the wizard that is the grandparent of
        /// Parent.
        /// </summary>
        private class Implementation : Valtania.ResourceManager.UIFunctionality
        {
            #region Native Controls

            // ********************** Menu *********************

            protected Panel panelMenu
            {
                // Every accessor below looks its control up by name on each access, with no
                // caching; the string must match the control's name in the page layout, and a
                // control of another type makes the cast throw.
                get { return (Panel)ControlByName("panelMenu"); }
            }

            // Branding menu

            protected StyledGroupBox InvisibleGroupBox2
            {
                get { return (StyledGroupBox)ControlByName("InvisibleGroupBox2"); }
            }

            protected StyledControls.SubStructureButton btnBranding
            {
                get { return (StyledControls.SubStructureButton)ControlByName("btnBranding"); }
            }

            protected StyledControls.SubStructureButton btnSubtitles
            {
                get { return (StyledControls.SubStructureButton)ControlByName("btnSubtitles"); }
            }

            protected StyledControls.SubStructureButton btnAudio
            {
                get { return (StyledControls.SubStructureButton)ControlByName("btnAudio"); }
            }

            protected Label lblAudioMenu
            {
                get { return (Label)ControlByName("lblAudioMenu"); }
            }

            protected Label lblAudioDesc
            {
                get { return (Label)ControlByName("lblAudioDesc"); }
            }


            protected StyledControls.SubStructureButton btnDFace
            {
                get { return (StyledControls.SubStructureButton)ControlByName("btnDFace"); }
            }

            protected Label lblBranding
            {
                get { return (Label)ControlByName("lblBranding"); }
            }

            protected Label lblBrandingDesc
            {
                get { return (Label)ControlByName("lblBrandingDesc"); }
            }

            protected Label lblSubtitlesMenu
            {
                get { return (Label)ControlByName("lblSubtitlesMenu"); }
            }

            protected Label lblDFace
            {
                get { return (Label)ControlByName("lblDFace"); }
            }

            protected Label lblDFaceDesc
            {
                get { return (Label)ControlByName("lblDFaceDesc"); }
            }


            // **************** Branding Panel
            protected Panel panelBranding
            {
                get { return (Panel)ControlByName("panelBranding"); }
            }

            protected TextBox txtURL
            {
                get { return (TextBox)ControlByName("txtURL"); }
            }

            protected Label lblURL
            {
                get { return (Label)ControlByName("lblURL"); }
            }

            protected StyledGroupBox InvisibleGroupBox0
            {
                get { return (StyledGroupBox)ControlByName("InvisibleGroupBox0"); }
            }

            protected StyledControls.RoundedYellowButton btnLogoClear
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnLogoClear"); }
            }

            protected Label lblLogoDesc
            {
                get { return (Label)ControlByName("lblLogoDesc"); }
            }

            protected Label lblLogo
            {
                get { return (Label)ControlByName("lblLogo"); }
            }

            protected TextualPictureBox pbImage
            {
                get { return (TextualPictureBox)ControlByName("pbImage"); }
            }

            protected StyledControls.StyledRadioButton rbTopLeft
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbTopLeft"); }
            }

            protected StyledControls.StyledRadioButton rbTopRight
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbTopRight"); }
            }

            protected StyledControls.StyledRadioButton rbBottomLeft
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbBottomLeft"); }
            }

            protected StyledControls.StyledRadioButton rbBottomRight
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbBottomRight"); }
            }

            protected StyledControls.RoundedYellowButton btnApply
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnApply"); }
            }

            protected Label Label0
            {
                get { return (Label)ControlByName("Label0"); }
            }

            protected PictureBox pbBranding
            {
                get { return (PictureBox)ControlByName("pbBranding"); }
            }

            protected Label lblURLDesc
            {
                get { return (Label)ControlByName("lblURLDesc"); }
            }

            protected ColorPicker ColorPicker0
            {
                get { return (ColorPicker)ControlByName("ColorPicker0"); }
            }

            protected Label lblURLColor
            {
                get { return (Label)ControlByName("lblURLColor"); }
            }

            // *************** Subtitles Panel
            protected Panel panelSubtitles
            {
                get { return (Panel)ControlByName("panelSubtitles"); }
            }

            protected OverlayPropsControl subtitlesProperties
            {
                get { return (OverlayPropsControl)ControlByName("subtitlesProperties"); }
            }

            protected NewOverlayList subtitlesList
            {
                get { return (NewOverlayList)ControlByName("subtitlesList"); }
            }

            protected Label lblSubtitles
            {
                get { return (Label)ControlByName("lblSubtitles"); }
            }

            protected StyledControls.RoundedYellowButton btnLoad
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnLoad"); }
            }

            protected PictureBox pbSubtitles
            {
                get { return (PictureBox)ControlByName("pbSubtitles"); }
            }

            protected Label lblSubsManual
            {
                get { return (Label)ControlByName("lblSubsManual"); }
            }

            //***************** DFace Panel

            protected Panel panelDFace
            {
                get { return (Panel)ControlByName("panelDFace"); }
            }

            protected Label Label2
            {
                get { return (Label)ControlByName("Label2"); }
            }

            protected StyledControls.RoundedYellowButton btnMarkEnd
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnMarkEnd"); }
            }

            protected Label lblDFace2
            {
                get { return (Label)ControlByName("lblDFace2"); }
            }

            protected StyledGroupBox InvisibleGroupBox1
            {
                get { return (StyledGroupBox)ControlByName("InvisibleGroupBox1"); }
            }

            protected Label Label1
            {
                get { return (Label)ControlByName("Label1"); }
            }

            protected StyledControls.StyledRadioButton rbRectangle
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbRectangle"); }
            }

            protected StyledControls.StyledRadioButton rbEllipse
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbEllipse"); }
            }

            protected StyledControls.StyledRadioButton rbImage
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbImage"); }
            }

            protected TextualPictureBox pbDFaceImage
            {
                get { return (TextualPictureBox)ControlByName("pbDFaceImage"); }
            }

            protected StyledGroupBox InvisibleGroupBox3
            {
                get { return (StyledGroupBox)ControlByName("InvisibleGroupBox3"); }
            }

            protected Label lblInclude
            {
                get { return (Label)ControlByName("lblInclude"); }
            }

            protected StyledControls.StyledRadioButton rbInclude
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbInclude"); }
            }

            protected StyledControls.StyledRadioButton rbExclude
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("rbExclude"); }
            }

            protected StyledControls.RoundedYellowButton btnDelete
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnDelete"); }
            }

            protected PictureBox pbDFace
            {
                get { return (PictureBox)ControlByName("pbDFace"); }
            }

            protected StyledControls.RoundedYellowButton btnJumpStart
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnJumpStart"); }
            }

            protected StyledControls.RoundedYellowButton btnJumpEnd
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnJumpEnd"); }
            }

            protected StyledControls.RoundedYellowButton btnPreview
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnPreview"); }
            }

            protected Label lblDFaceNoExport
            {
                get { return (Label)ControlByName("lblDFaceNoExport"); }
            }

            //*************** Audio Panel

            protected Panel panelAudio
            {
                get { return (Panel)ControlByName("panelAudio"); }
            }

            protected Label LabelAudio
            {
                get { return (Label)ControlByName("LabelAudio"); }
            }

            protected PictureBox pbAudio
            {
                get { return (PictureBox)ControlByName("pbAudio"); }
            }

            protected TextBox txtAudioFile
            {
                get { return (TextBox)ControlByName("txtAudioFile"); }
            }

            protected StyledControls.RoundedYellowButton btnAudioFile
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnAudioFile"); }
            }

            protected Label blbAudioDesc
            {
                get { return (Label)ControlByName("blbAudioDesc"); }
            }

            protected StyledControls.StyledRadioButton radioAudioReplace
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("radioAudioReplace"); }
            }

            protected StyledControls.StyledRadioButton radioAudioRemove
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("radioAudioRemove"); }
            }

            protected StyledControls.StyledRadioButton radioKeepAudio
            {
                get { return (StyledControls.StyledRadioButton)ControlByName("radioKeepAudio"); }
            }

            protected Button Button0
            {
                get { return (Button)ControlByName("Button0"); }
            }

            protected StyledControls.RoundedYellowButton btnExportAudio
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnExportAudio"); }
            }

            protected Label Label3
            {
                get { return (Label)ControlByName("Label3"); }
            }

            // **************** Slideshow Menu
            protected Panel panelSlideshowMenu
            {
                get { return (Panel)ControlByName("panelSlideshowMenu"); }
            }

            protected StyledGroupBox InvisibleGroupBoxSlideshow
            {
                get { return (StyledGroupBox)ControlByName("InvisibleGroupBoxSlideshow"); }
            }

            protected StyledControls.SubStructureButton btnSlideshowAudio
            {
                get { return (StyledControls.SubStructureButton)ControlByName("btnSlideshowAudio"); }
            }

            protected Label lblSlideshowAudioMenu
            {
                get { return (Label)ControlByName("lblSlideshowAudioMenu"); }
            }

            protected Label lblSlideshowAudioDesc
            {
                get { return (Label)ControlByName("lblSlideshowAudioDesc"); }
            }

            protected ProgressBar ProgressBar0
            {
                get { return (ProgressBar)ControlByName("ProgressBar0"); }
            }

            protected StyledControls.RoundedYellowButton btnExportCancel
            {
                get { return (StyledControls.RoundedYellowButton)ControlByName("btnExportCancel"); }
            }
            #endregion

            #region Construction with initialisation
            /// <summary>
            /// Must run before the page is shown: it sets ctrl, which every handler uses, and
            /// requires Parent.Parent to be a SolvavioWizardBase, or the cast gives null and the
            /// next member access fails. It has no once-only guard, unlike OnPostConstruction.
            /// </summary>
            public void Initialise(WizardButtonEnablerCallback forward_enabler, WizardButtonEnablerCallback finish_enabler)
            {
                m_forward_enabler = forward_enabler;
                // The edit control belongs to the wizard, not to this page; all overlays, audio
                // and DFace state read and written below live there.
                ctrl = ((this.Parent.Parent) as SolvavioWizardBase).EditControl;
                // Sets the default logo position before any branding is loaded;
                // DeSerializeBranding later overrides it when a logo exists.
                rbTopLeft.Checked = true;
                subtitlesProperties.TextStyleControl.AnimationChanged += new EventHandler(TextStyleControl_AnimationChanged);

                // The selection event drives the enabled state of the DFace buttons through
                // SetDFacePropertyState.
                ctrl.SelectedObfuscationChanged += new EventHandler(ctrl_SelectedObfuscationChanged);
            }

            /// <summary>
            /// m_done_pc makes the resource loading and event wiring run once, even if
            /// post-construction is called again; a second run would attach every handler twice.
            /// </summary>
            public override void OnPostConstruction()
            {
                base.OnPostConstruction();
                if (!m_done_pc)
                {
                    m_done_pc = true;
                    pbBranding.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Extras.Branding.normal.bmp");
                    pbDFace.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Extras.DFace.normal.bmp");
                    pbSubtitles.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Extras.Subtitles.normal.bmp");
                    pbAudio.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.Structure.Sub.Extras.Audio.normal.bmp");

                    // CheckedChanged fires on both the radio that turns off and the one that turns
                    // on, so each handler below tests its own Checked value before acting.
                    rbRectangle.CheckedChanged += new EventHandler(rbRectangle_CheckedChanged);
                    rbEllipse.CheckedChanged += new EventHandler(rbEllipse_CheckedChanged);
                    rbImage.CheckedChanged += new EventHandler(rbImage_CheckedChanged);

                    rbInclude.CheckedChanged += new EventHandler(rbInclude_CheckedChanged);
                    rbExclude.CheckedChanged += new EventHandler(rbExclude_CheckedChanged);

                    // All four positions share one handler, which only marks the page as changed;
                    // the position is read later in ApplyBrandingEdits.
                    rbTopLeft.CheckedChanged += new EventHandler(rbLocation_CheckedChanged);
                    rbTopRight.CheckedChanged += new EventHandler(rbLocation_CheckedChanged);
                    rbBottomLeft.CheckedChanged += new EventHandler(rbLocation_CheckedChanged);
                    rbBottomRight.CheckedChanged += new EventHandler(rbLocation_CheckedChanged);

                    btnMarkEnd.Click += new EventHandler(btnMarkEnd_Click);

                    subtitlesProperties.ApplyClicked += new EventHandler(btnSubtitlesApply_Click);
                    btnLoad.Click += new EventHandler(btnLoad_Click);
                    btnDelete.Click += new EventHandler(btnDelete_Click);
                    subtitlesList.ListView.SelectionChanged += new EventHandler(subtitlesList_SelectionChanged);
                    // Limits the list's context menu to delete, which raises ListDeleteRequested.
                    subtitlesList.ResetPopupMenu("DeleteOnlyPopupMenu");
                    subtitlesList.ListDeleteRequested += new EventHandler(subtitlesList_ListDeleteRequested);

                    btnLogoClear.Click += new EventHandler(btnLogoClear_Click);
                    txtURL.TextChanged += new EventHandler(txtURL_TextChanged);

                    subtitlesProperties.TextStyleControl.ShowTransparentBackColor = true;
                    subtitlesProperties.TextStyleControl.ShowOutlineOption = true;

                    subtitlesProperties.ClearClicked += new EventHandler(subtitlesProperties_ClearClicked);

                    ColorPicker0.ValueChanged +=new EventHandler(ColorPicker0_ValueChanged);

                    // The normal and slideshow menus open the same audio panel through one
                    // handler.
                    btnAudio.Click += new EventHandler(btnAudio_Click);
                    btnSlideshowAudio.Click += new EventHandler(btnAudio_Click);
                    
                    radioAudioRemove.CheckedChanged += new EventHandler(radioAudioRemove_CheckedChanged);
                    radioAudioReplace.CheckedChanged += new EventHandler(radioAudioReplace_CheckedChanged);
                    radioKeepAudio.CheckedChanged += new EventHandler(radioKeepAudio_CheckedChanged);
                    btnExportAudio.Click += new EventHandler(btnExportAudio_Click);
                    btnExportCancel.Click += new EventHandler(btnExportCancel_Click);


                    // Cleared here so the next Deserialise fills the subtitles animation list.
                    m_bAnimInited = false;

                    // Tooltips are registered by page name and resolved through the same name
                    // lookup the accessors use.
                    OnScreenHelpManager.InitialiseTooltipsOnPage("wizPage6_SFX", ControlByName);
                }
            }

            /// <summary>
            /// The Boolean result of CancelExport is not used here; cancelling happens through the
            /// worker.
            /// </summary>
            void btnExportCancel_Click(object sender, EventArgs e)
            {
                CancelExport();
            }

            void btnExportAudio_Click(object sender, EventArgs e)
            {
                DoExportAudio();
            }

            /// <summary>
            /// The file box and browse button are usable only while Replace is selected.
            /// </summary>
            private void SetAudioControlsState(bool state)
            {
                txtAudioFile.Enabled = state;
                btnAudioFile.Enabled = state;
            }

            /// <summary>
            /// Keep clears both the replacement file and exclusion on ctrl and is the only choice
            /// that enables the audio export button.
            /// </summary>
            void radioKeepAudio_CheckedChanged(object sender, EventArgs e)
            {
                if (radioKeepAudio.Checked)
                {
                    ctrl.ReplacementAudioFile = null;
                    ctrl.ExcludeAudio = false;

                    btnExportAudio.Enabled = true;
                    SetAudioControlsState(false);
                    // m_bIniting is set while DeSerializeAudio checks a radio in code, so
                    // restoring the saved choice does not count as a user edit.
                    if (!m_bIniting)
                        m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Copies the text box as it stands, which may be empty or a missing file;
            /// SerializeAudio checks existence when the panel is confirmed.
            /// </summary>
            void radioAudioReplace_CheckedChanged(object sender, EventArgs e)
            {
                if (radioAudioReplace.Checked)
                {
                    ctrl.ReplacementAudioFile = txtAudioFile.Text;
                    ctrl.ExcludeAudio = false;

                    btnExportAudio.Enabled = false;
                    SetAudioControlsState(true);
                    if (!m_bIniting)
                        m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Exclusion is set on the control immediately; CancelAudio undoes it.
            /// </summary>
            void radioAudioRemove_CheckedChanged(object sender, EventArgs e)
            {
                if (radioAudioRemove.Checked)
                {
                    ctrl.ReplacementAudioFile = null;
                    ctrl.ExcludeAudio = true;

                    btnExportAudio.Enabled = false;
                    SetAudioControlsState(false);
                    if (!m_bIniting)
                        m_bHasChanged = true;
                }
            }

            /// <summary>
            /// On a chosen name the UI is locked, the worker is created and handed to ctrl; the
            /// worker's completion handler unlocks it. A cancelled dialog goes straight to
            /// ExportFinished, which only resets controls that were never locked.
            /// </summary>
            private void DoExportAudio()
            {
                export_filename = GetExportFilename();

                if (export_filename != null)
                {
                    // Export mode and the disabled radios keep the audio settings fixed while ctrl
                    // writes the file.
                    ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Export;
                    radioAudioRemove.Enabled = false;
                    radioAudioReplace.Enabled = false;
                    radioKeepAudio.Enabled = false;

                    (this.Parent.Parent as SolvavioWizardBase).SetUIState(false);

                    btnExportCancel.Visible = true;
                    ProgressBar0.Visible = true;

                    // A fresh worker per export; export_worker stays non-null until the completion
                    // handler clears it, which is what CancelExport tests.
                    export_worker = new System.ComponentModel.BackgroundWorker();
                    export_worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(export_worker_ProgressChanged);
                    export_worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(export_worker_RunWorkerCompleted);
                    // Both flags must be on: ReportProgress and CancelAsync on a BackgroundWorker
                    // throw InvalidOperationException without them.
                    export_worker.WorkerReportsProgress = true;
                    export_worker.WorkerSupportsCancellation = true;

                    ctrl.ExportToFile(export_filename, export_worker);
                }
                else
                {
                    ExportFinished();
                }
            }

            /// <summary>
            /// Returns the chosen path, or null when the user cancels. An OK with a name equal to
            /// ctrl.FilePath shows an error and reopens the dialog, so the source file cannot be
            /// chosen as the target.
            /// </summary>
            private string GetExportFilename()
            {
                SaveFileDialog sfd = new SaveFileDialog();

                // Unlicensed products get a separate filter string from the string table.
                if (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Licensed)
                    sfd.Filter = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_OUT_FILTER_RESTRICTED"];
                else
                    sfd.Filter = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_OUT_FILTER"];

                sfd.FilterIndex = 0;

                // A stored folder that cannot be read falls back to the user's Documents folder.
                try
                {
                    sfd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.AudioPath;
                }
                catch
                {
                    sfd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }

                sfd.ShowHelp = false;
                sfd.CheckPathExists = true;

                DialogResult dr = DialogResult.OK;
                // Loops only while the user keeps pressing OK; Cancel ends the loop and reaches
                // the null return.
                do
                {
                    dr = sfd.ShowDialog(this.Parent);
                    if (dr == DialogResult.OK)
                    {
                        // The folder is remembered even when the name is then rejected; a failed
                        // settings save is ignored so the export can go on.
                        try
                        {
                            Solvavio.Interfaces.Properties.Settings.Default.AudioPath = Path.GetDirectoryName(sfd.FileName);
                            Solvavio.Interfaces.Properties.Settings.Default.Save();
                        }
                        catch
                        {
                        }

                        // Exact, case-sensitive string comparison: "C:\v.avi" and "c:\v.avi" count
                        // as different names.
                        if (sfd.FileName != ctrl.FilePath)
                        {
                            return sfd.FileName;
                        }
                        else
                        {
                            StyledMessageBox.Show(ApplicationDefinition.StringTable["IDS_EXPORT_OVER_ORIG_1"] + Environment.NewLine + ApplicationDefinition.StringTable["IDS_EXPORT_OVER_ORIG_2"], ApplicationDefinition.StringTable["IDS_ERROR_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                } while (dr == DialogResult.OK);

                return null;
            }

            /// <summary>
            /// Undoes every lock DoExportAudio sets: Normal mode, radios enabled, wizard UI
            /// unlocked, progress bar and cancel button hidden.
            /// </summary>
            void ExportFinished()
            {
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Normal;
                radioAudioRemove.Enabled = true;
                radioAudioReplace.Enabled = true;
                radioKeepAudio.Enabled = true;

                (this.Parent.Parent as SolvavioWizardBase).SetUIState(true);

                ProgressBar0.Visible = false;
                btnExportCancel.Visible = false;
            }

            /// <summary>
            /// Returns true when no export is running or the user confirms; false only when the
            /// user declines. Confirming only requests cancellation, and the completion handler
            /// does the tidy-up.
            /// </summary>
            bool CancelExport()
            {
                try
                {
                    if (export_worker != null)
                    {
                        if (StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_EXPORT_CANCEL_TEXT"], ApplicationDefinition.StringTable["IDS_EXPORT_CANCEL_TITLE"], MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                        {
                            export_worker.CancelAsync();
                            return true;
                        }
                        else
                            return false;
                    }
                }
                catch
                {
                }
                return true;
            }

            /// <summary>
            /// Clearing export_worker first makes a later Cancel click find no running export.
            /// Result meanings: Cancelled means no message, a non-null Result is treated as an
            /// error report, null means success. ExportFinished runs after the try, so the UI
            /// unlocks even if a message box throws.
            /// </summary>
            void export_worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                try
                {
                    export_worker = null;

                    if (e.Cancelled)
                    {
                    }
                    else if (e.Result != null)
                    {
                        // The error dialog and the offer to submit it appear only in the IsTubeWiz
                        // case; otherwise an error result ends silently.
                        if ((this.Parent.Parent as SolvavioWizardBase).EditControl.IsTubeWiz)
                        {
                            // With as, a Result of another type gives null, and reading
                            // report.Exception then throws into the empty catch.
                            NewSolvavioEditControl.ExportErrorReport report = e.Result as NewSolvavioEditControl.ExportErrorReport;

                            // error occurred
                            DialogResult dr = StyledMessageBox.Show(this.Parent, report.Exception.Message + Environment.NewLine + ApplicationDefinition.StringTable["IDS_ERROR_SUBMIT"], ApplicationDefinition.StringTable["IDS_FAILED"], MessageBoxButtons.YesNo, MessageBoxIcon.Error);
                            if (dr == DialogResult.Yes)
                            {
                                (this.Parent.Parent as SolvavioWizardBase).SafeReportTubeWizError(report.Exception, report.Vfi);
                            }
                        }
                    }
                    else
                    {
                        // success
                        StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_MSG_1"], ApplicationDefinition.StringTable["IDS_EXPORT_COMPLETE_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    }
                }
                catch
                {
                }
                ExportFinished();
            }

            /// <summary>
            /// Scales a 0-100 percent to the bar's own range: with Maximum 1000 and 37 percent the
            /// value is 370; with Maximum 100 it is 37.
            /// </summary>
            void export_worker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
            {
                ProgressBar0.Value = (int)((double)ProgressBar0.Maximum * ((double)e.ProgressPercentage / 100.0));
            }
            #endregion

            #region Colour Stuff
            /// <summary>
            /// Only user edits count; colour changes made by DeSerializeBranding are ignored
            /// because m_bIniting is set then.
            /// </summary>
            void ColorPicker0_ValueChanged(object sender, EventArgs e)
            {
                if (!m_bIniting)
                    m_bHasChanged = true;
            }
            #endregion

            #region Initialisation
            /// <summary>
            /// After confirmation, wipes the editor fields and every subtitle overlay in ctrl, then
            /// rebuilds the list; the change flag lets CancelSubtitles put the snapshot back.
            /// </summary>
            void subtitlesProperties_ClearClicked(object sender, EventArgs e)
            {
                if (StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_CLEAR_SUBTITLES_MSG"], ApplicationDefinition.StringTable["IDS_CLEAR_ALL_HDR"], MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
                {
                    subtitlesProperties.Clear();
                    ctrl.ClearOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Subtitles);
                    ResetSubtitlesList();
                    m_bHasChanged = true;
                }
            }
            #endregion

            #region Branding Stuff
            // ************************ Branding Panel ***********************
            // location stuff
            void rbLocation_CheckedChanged(object sender, EventArgs e)
            {
                m_bHasChanged = true;
            }
            #endregion
            #region DFace Editing Stuff
            //************************ DFace Panel ***********************

            #region Event Handlers
            private void SetDFacePropertyState(long ob)
            {
                try
                {
                    if (ob < 0)
                    {
                        btnMarkEnd.Enabled = false;
                        btnDelete.Enabled = false;
                        btnJumpStart.Enabled = false;
                        btnJumpEnd.Enabled = false;
                        btnPreview.Enabled = false;
                    }
                    else
                    {
                        btnMarkEnd.Enabled = true;
                        btnDelete.Enabled = true;
                        btnJumpStart.Enabled = true;
                        btnJumpEnd.Enabled = true;
                        btnPreview.Enabled = true;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Runs the button update through Parent.Invoke, so it executes on the thread that owns
            /// Parent; failures, for example before the handle exists, are ignored.
            /// </summary>
            void ctrl_SelectedObfuscationChanged(object sender, EventArgs e)
            {
                try
                {
                    Parent.Invoke(new DFacePropSetCB(SetDFacePropertyState), new object[] { ctrl.SelectedObfuscation});
                }
                catch
                {
                }
            }

            /// <summary>
            /// The three shape radios set the DFace type ctrl uses for new items; only the radio
            /// that became checked writes.
            /// </summary>
            public void rbRectangle_CheckedChanged(object sender, EventArgs e)
            {
                if (rbRectangle.Checked)
                    ctrl.DFaceType = NewSolvavioEditControl.ObfuscationType.Rectangle;
            }

            public void rbEllipse_CheckedChanged(object sender, EventArgs e)
            {
                if (rbEllipse.Checked)
                    ctrl.DFaceType = NewSolvavioEditControl.ObfuscationType.Ellipse;
            }

            public void rbImage_CheckedChanged(object sender, EventArgs e)
            {
                if (rbImage.Checked)
                    ctrl.DFaceType = NewSolvavioEditControl.ObfuscationType.Image;
            }

            /// <summary>
            /// Include and Exclude toggle ctrl.DFaceIncludeArea between true and false.
            /// </summary>
            public void rbInclude_CheckedChanged(object sender, EventArgs e)
            {
                if (rbInclude.Checked)
                    ctrl.DFaceIncludeArea = true;
            }

            public void rbExclude_CheckedChanged(object sender, EventArgs e)
            {
                if (rbExclude.Checked)
                    ctrl.DFaceIncludeArea = false;
            }

            /// <summary>
            /// Loads the chosen picture twice: one instance for the preview box, a separate one for
            /// ctrl, so the two never share an Image object. Only ctrl's copy is turned upside
            /// down; Rotate180FlipX is the same as a vertical flip. Any load failure is ignored and
            /// leaves both unchanged.
            /// </summary>
            public void pbDFaceImage_Click(object sender, EventArgs e)
            {
                OpenFileDialog ofd = new OpenFileDialog();

                try
                {
                    ofd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.ImagePath;
                }
                catch
                {
                    ofd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }
                ofd.Filter = ApplicationDefinition.StringTable["IDS_IMAGE_FILE_FILTER"];
                ofd.FilterIndex = 0;

                DialogResult dr = ofd.ShowDialog(this.Parent);

                if (dr == DialogResult.OK)
                {
                    try
                    {
                        pbDFaceImage.BackgroundImage = System.Drawing.Image.FromFile(ofd.FileName);
                        ctrl.ImageForNewImageOverlays = System.Drawing.Image.FromFile(ofd.FileName);
                        if (ctrl.ImageForNewImageOverlays != null)
                        {
                            ctrl.ImageForNewImageOverlays.RotateFlip(RotateFlipType.Rotate180FlipX);
                        }

                        // The folder is saved only after both loads succeed, since an exception
                        // skips these lines.
                        Solvavio.Interfaces.Properties.Settings.Default.ImagePath = System.IO.Path.GetDirectoryName(ofd.FileName);
                        Solvavio.Interfaces.Properties.Settings.Default.Save();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// These buttons act on ctrl's current DFace selection; SetDFacePropertyState keeps
            /// them disabled while there is none.
            /// </summary>
            public void btnDelete_Click(object sender, EventArgs e)
            {
                ctrl.DeleteCurrentSelection();
            }

            public void btnMarkEnd_Click(object sender, EventArgs e)
            {
                ctrl.SetCurrentSelectionEndPoint();
            }

            public void btnPreview_Click(object sender, EventArgs e)
            {
                ctrl.PreviewSelectedObfuscation();
            }

            public void btnJumpStart_Click(object sender, EventArgs e)
            {
                ctrl.JumpToSelectedObfuscationStart();
            }

            public void btnJumpEnd_Click(object sender, EventArgs e)
            {
                ctrl.JumpToSelectedObfuscationEnd();
            }
            #endregion

            #region Serialization and Initialization
            /// <summary>
            /// Switches the DFace inputs, ctrl itself and the forward button together; the callback
            /// gets null as its sender.
            /// </summary>
            private void SetDFaceUIState(bool state)
            {
                btnDelete.Enabled = state;
                ctrl.Enabled = state;
                (this.Parent.Parent as SolvavioWizardBase).SetUIState(true);
                rbRectangle.Enabled = state;
                rbEllipse.Enabled = state;
                rbInclude.Enabled = state;
                rbExclude.Enabled = state;
                btnMarkEnd.Enabled = state;
                pbDFaceImage.Enabled = state;

                m_forward_enabler(null, state);
            }

            /// <summary>
            /// Nothing to write back: the DFace handlers change ctrl directly, so confirming keeps
            /// what is already there.
            /// </summary>
            public void SerializeDFace()
            {
            }

            /// <summary>
            /// Signature used with Parent.Invoke to call SetDFacePropertyState with the selected
            /// id.
            /// </summary>
            private delegate void DFacePropSetCB(long ob);

            /// <summary>
            /// Resets the shape and area radios to Rectangle and Include, syncs the buttons with
            /// the current selection, then snapshots ctrl for CancelDFace.
            /// </summary>
            public void DeSerializeDFace()
            {
                try
                {
                    rbRectangle.Checked = true;
                    // If rbInclude was not already checked, its handler has set
                    // ctrl.DFaceIncludeArea to true by the time the value is read into
                    // m_backupObInclude below.
                    rbInclude.Checked = true;
                    ctrl_SelectedObfuscationChanged(null, null);

                    // The snapshot holds the references ctrl returns; CancelDFace assigns them
                    // back.
                    m_backupObs = ctrl.Obfuscations;
                    m_backupObBounds = ctrl.ObfuscationBounds;
                    m_backupObImages = ctrl.ObfuscationImages;
                    m_backupObInclude = ctrl.DFaceIncludeArea;
                    rbInclude.Checked = m_backupObInclude;
                    // The radios are set from the snapshot so the panel shows what ctrl holds.
                    rbExclude.Checked = !m_backupObInclude;
                }
                catch
                {
                }
            }

            void CancelDFace()
            {
                if (m_bHasChanged)
                {
                    ctrl.ClearObfuscations();
                    ctrl.Obfuscations = m_backupObs;
                    ctrl.ObfuscationBounds = m_backupObBounds;
                    ctrl.ObfuscationImages = m_backupObImages;
                    ctrl.DFaceIncludeArea = m_backupObInclude;
                }
            }
            #endregion

            #region Audio Stuff

            /// <summary>
            /// Hides Remove and Export for slideshows and for unlicensed products; Export is shown
            /// only when licensed and not a slideshow. The saved choice then picks the radio: a
            /// file means Replace, no file with exclusion means Remove, otherwise Keep.
            /// </summary>
            public void DeSerializeAudio()
            {
                try
                {
                    // Set before any radio is checked so the radio handlers do not mark the page
                    // changed.
                    m_bIniting = true;

                    radioAudioRemove.Visible = !m_bSlideshow;

                    if (ObjectBroker.LicenseManager.ProductStatus == ProductStatus.Licensed)
                    {
                        btnExportAudio.Visible = !m_bSlideshow;
                    }
                    else
                    {
                        radioAudioRemove.Visible = false;
                        btnExportAudio.Visible = false;
                    }

                    // Snapshot for CancelAudio, taken before the radio handlers write to ctrl
                    // again.
                    m_backupAudioFile = ctrl.ReplacementAudioFile;
                    m_backupExcludeAudio = ctrl.ExcludeAudio;
                    txtAudioFile.Text = m_backupAudioFile;

                    // Example: ReplacementAudioFile "a.wav" means Replace, whatever ExcludeAudio
                    // holds; null with ExcludeAudio true means Remove.
                    if (m_backupAudioFile != null)
                    {
                        radioAudioReplace.Checked = true;
                    }
                    else if (ctrl.ExcludeAudio)
                    {
                        radioAudioRemove.Checked = true;
                    }
                    else
                    {
                        radioKeepAudio.Checked = true;
                    }
                    m_bIniting = false;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Restores the replacement file and ExcludeAudio as they were when the panel opened.
            /// </summary>
            void CancelAudio()
            {
                ctrl.ReplacementAudioFile = m_backupAudioFile;
                ctrl.ExcludeAudio = m_backupExcludeAudio;
            }

            /// <summary>
            /// Keeps the typed path only if Replace is chosen and the file exists; otherwise the
            /// replacement audio is cleared.
            /// </summary>
            public void SerializeAudio()
            {
                bool bReplaced = false;
                try
                {
                    // File.Exists returns false for an empty box or a missing file, so a typo
                    // means no replacement audio; ExcludeAudio is left as it is.
                    if (radioAudioReplace.Checked && File.Exists(txtAudioFile.Text))
                    {
                        ctrl.ReplacementAudioFile = txtAudioFile.Text;
                        bReplaced = true;
                    }
                }
                catch
                {
                }
                if (!bReplaced)
                {
                    ctrl.ReplacementAudioFile = null;
                }
            }
            #endregion

            #region Submit/Preview (Look See) Stuff
            /// <summary>
            /// Entry point when the wizard shows the page. m_bSlideshow is set from whether ctrl
            /// has a source file path; it is read by the branding, subtitles, DFace and audio
            /// handlers.
            /// </summary>
            public void Deserialise()
            {
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Preview;
                m_bSlideshow = (ctrl.FilePath == null);

                if (!m_bAnimInited)
                {
                    // Fills the animation choices with the names AnimManager lists for the
                    // subtitles category.
                    subtitlesProperties.InitializeAnimationList(((this.Parent.Parent) as SolvavioWizardBase).AnimManager.GetFriendlyNames("Subtitles"));
                    m_bAnimInited = false;
                }

                // A current style template gives the subtitle style; without one, the defaults
                // come from the selected animation's XML.
                if (StyleDefinitionManager.CurrentTemplate != null)
                {
                    subtitlesProperties.TextStyleControl.Value = StyleDefinitionManager.CurrentTemplate.GetStylePropertiesForPage("Subtitles");
                }
                else
                {
                    TextStyleControl_AnimationChanged(null, null);
                }

                ShowMenu();
            }

            /// <summary>
            /// Leaving the page only restores Preview mode; panel edits are saved by Confirm, not
            /// here.
            /// </summary>
            public void Serialise()
            {
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Preview;
            }

            /// <summary>
            /// Saves before ShowMenu because ShowMenu sets Tab to 0, and ProcessSave picks its work
            /// by Tab.
            /// </summary>
            public void Confirm()
            {
                ProcessSave();
                ShowMenu();
            }

            /// <summary>
            /// Same order as Confirm: the restore step picks its work from Tab before ShowMenu
            /// resets it.
            /// </summary>
            public void Cancel()
            {
                ProcessCancel();
                ShowMenu();
            }
            #endregion
            #region Event handlers
            /// <summary>
            /// The logo image goes only into the preview box; ctrl gets it in ApplyBrandingEdits.
            /// The page counts as changed only when the file loads.
            /// </summary>
            public void pbImage_Click(object sender, EventArgs e)
            {
                OpenFileDialog ofd = new OpenFileDialog();

                try
                {
                    ofd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.ImagePath;
                }
                catch
                {
                    ofd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }
                ofd.Filter = ApplicationDefinition.StringTable["IDS_IMAGE_FILE_FILTER"];
                ofd.FilterIndex = 0;

                DialogResult dr = ofd.ShowDialog(this.Parent);

                if (dr == DialogResult.OK)
                {
                    try
                    {
                        pbImage.BackgroundImage = System.Drawing.Image.FromFile(ofd.FileName);

                        m_bHasChanged = true;

                        Solvavio.Interfaces.Properties.Settings.Default.ImagePath = System.IO.Path.GetDirectoryName(ofd.FileName);
                        Solvavio.Interfaces.Properties.Settings.Default.Save();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// A cleared box passes a null image to the logo overlay the next time edits are
            /// applied.
            /// </summary>
            public void btnLogoClear_Click(object sender, EventArgs e)
            {
                m_bHasChanged = true;
                pbImage.BackgroundImage = null;
            }

            /// <summary>
            /// Skipped while DeSerializeBranding fills the box, so loading is not a change.
            /// </summary>
            void txtURL_TextChanged(object sender, EventArgs e)
            {
                if (!m_bIniting)
                    m_bHasChanged = true;
            }

            public void btnApply_Click(object sender, EventArgs e)
            {
                ApplyBrandingEdits();
            }

            /// <summary>
            /// Rebuilds both overlays from the controls. Left is chosen for TopLeft or BottomLeft
            /// and Top for TopLeft or TopRight, so rbBottomRight gives Right and Bottom; with no
            /// radio checked the result is also Right and Bottom. Exceptions leave ctrl as it was.
            /// </summary>
            void ApplyBrandingEdits()
            {
                try
                {
                    text.text = txtURL.Text;
                    text.textColor = System.Drawing.Color.White;
                    text.backColor = System.Drawing.Color.Transparent;

                    ctrl.Logo = TubeWizHelpers.GetLogoOverlay(ctrl, pbImage.BackgroundImage,
                        (rbTopLeft.Checked || rbBottomLeft.Checked) ? NewSolvavioEditControl.Horizontal.Left : NewSolvavioEditControl.Horizontal.Right,
                        (rbTopLeft.Checked || rbTopRight.Checked) ? NewSolvavioEditControl.Vertical.Top : NewSolvavioEditControl.Vertical.Bottom);

                    // The URL overlay uses the box text and the picker's colour, not the fixed
                    // colours set on the text field above.
                    ctrl.Url = TubeWizHelpers.GetURLOverlay(ctrl, txtURL.Text, ColorPicker0.Value);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Enables the forward button, fills the controls from ctrl's logo and URL, keeps them
            /// as the cancel snapshot, then applies them back, so ctrl holds overlays rebuilt from
            /// the controls.
            /// </summary>
            public void DeSerializeBranding()
            {
                m_forward_enabler(this, true);

                // Guards the URL and colour handlers only; setting a position radio still marks
                // the page changed.
                m_bIniting = true;
                try
                {
                    m_backupLogo = ctrl.Logo;
                    if (m_backupLogo != null)
                    {
                        // The logo's horizontal and vertical alignment choose one of the four
                        // radios; checking one unchecks the others in the group.
                        pbImage.BackgroundImage = m_backupLogo.sourceImage;

                        if (m_backupLogo.horiz == NewSolvavioEditControl.Horizontal.Left)
                        {
                            if (m_backupLogo.vert == NewSolvavioEditControl.Vertical.Top)
                              rbTopLeft.Checked = true;
                            else
                              rbBottomLeft.Checked = true;
                        }
                        else
                        {
                            if (m_backupLogo.vert == NewSolvavioEditControl.Vertical.Top)
                                rbTopRight.Checked = true;
                            else
                                rbBottomRight.Checked = true;
                        }
                    }
                    else
                    {
                        pbImage.BackgroundImage = null;
                    }

                    m_backupURL = ctrl.Url;
                    if (m_backupURL != null)
                    {
                        txtURL.Text = m_backupURL.text.text;
                        ColorPicker0.Value = m_backupURL.text.textColor;
                    }
                    else
                    {
                        // Without a URL overlay the box is emptied and the colour defaults to
                        // yellow.
                        txtURL.Text = null;
                        ColorPicker0.Value = System.Drawing.Color.Yellow;
                    }
                }
                catch
                {
                }
                // Reset outside the try so a failed load does not leave edit tracking off.
                m_bIniting = false;

                ApplyBrandingEdits();
            }

            /// <summary>
            /// Restores both overlay references only after a change; without one, the overlays
            /// rebuilt on opening stay in ctrl.
            /// </summary>
            void CancelBranding()
            {
                if (m_bHasChanged)
                {
                    ctrl.Url = m_backupURL;
                    ctrl.Logo = m_backupLogo;
                }
            }

            /// <summary>
            /// Saving re-applies the current controls; ApplyBrandingEdits already ignores its own
            /// errors.
            /// </summary>
            public void SerializeBranding()
            {
                try
                {
                    ApplyBrandingEdits();
                }
                catch
                {
                }
            }
            #endregion

            #region Which tab are we viewing?
            /// <summary>
            /// Which screen is showing: 0 menu, 1 branding, 2 subtitles, 3 DFace, 4 audio;
            /// ProcessSave, ProcessCancel and HasChanged pick their work from it.
            /// </summary>
            public int Tab
            {
                get
                {
                    return m_nTab;
                }
                set
                {
                    m_nTab = value;
                }
            }

            /// <summary>
            /// Runs the save step of the open panel, and nothing for the menu or any other value,
            /// then returns ctrl to Preview, which also ends the EditDFace mode set by
            /// btnDFace_Click.
            /// </summary>
            public void ProcessSave()
            {
                switch (m_nTab)
                {
                    case 0:
                        break;
                    case 1:     // branding
                        SerializeBranding();
                        break;
                    case 2:     // Subtitles
                        SerializeSubtitles();
                        break;
                    case 3:     // DFace
                        SerializeDFace();
                        break;
                    case 4:     // audio
                        SerializeAudio();
                        break;
                }
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Preview;
            }

            /// <summary>
            /// Mirrors ProcessSave with the restore steps; each checks its own condition, and only
            /// audio restores without checking the change flag.
            /// </summary>
            public void ProcessCancel()
            {
                switch (m_nTab)
                {
                    case 0:
                        break;
                    case 1:     // branding
                        CancelBranding();
                        break;
                    case 2:     // Subtitles
                        CancelSubtitles();
                        break;
                    case 3:     // DFace
                        CancelDFace();
                        break;
                    case 4:     // audio
                        CancelAudio();
                        break;
                }
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.Preview;
            }
            #endregion

            #region Show the different screens - menu, branding, subtitles, dface, audio
            /// <summary>
            /// Branding, subtitles and DFace are refused for slideshows with a message; the audio
            /// panel has no such check.
            /// </summary>
            public void btnBranding_Click(object sender, EventArgs e)
            {
                if (m_bSlideshow)
                {
                    StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Layout is suspended while the panels are swapped so the page draws once at the
                // end.
                Parent.SuspendLayout();

                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                Tab = 1;
                panelBranding.Visible = true;
                panelSubtitles.Visible = false;
                panelDFace.Visible = false;
                panelMenu.Visible = false;
                panelSlideshowMenu.Visible = false;
                DeSerializeBranding();

                OnScreenHelpManager.NotifyInfoText("wizPage6_SFX", "btnBranding");

                Parent.ResumeLayout();

                // Cleared after DeSerializeBranding because the position radios it sets have
                // already marked the page changed.
                m_bHasChanged = false;
            }

            public void btnSubtitles_Click(object sender, EventArgs e)
            {
                if (m_bSlideshow)
                {
                    StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Parent.SuspendLayout();

                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                Tab = 2;
                panelBranding.Visible = false;
                panelSubtitles.Visible = true;
                panelDFace.Visible = false;
                panelMenu.Visible = false;
                panelSlideshowMenu.Visible = false;
                // Snapshot and list first, then an empty editor with id -1, so the first Apply
                // adds a new subtitle.
                DeSerializeSubtitles();
                SwitchToAddSubtitlesMode();

                OnScreenHelpManager.NotifyInfoText("wizPage6_SFX", "btnSubtitles");

                subtitlesProperties.SetFocusToTextEntry();

                Parent.ResumeLayout(true);

                m_bHasChanged = false;
            }

            /// <summary>
            /// Reached from both menus, including the slideshow menu, which is why DeSerializeAudio
            /// hides the options a slideshow cannot use.
            /// </summary>
            public void btnAudio_Click(object sender, EventArgs e)
            {
                Parent.SuspendLayout();

                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                Tab = 4;
                panelAudio.Visible = true;
                panelBranding.Visible = false;
                panelSubtitles.Visible = false;
                panelDFace.Visible = false;
                panelMenu.Visible = false;
                panelSlideshowMenu.Visible = false;
                DeSerializeAudio();

                OnScreenHelpManager.NotifyInfoText("wizPage6_SFX", "btnAudio");

                Parent.ResumeLayout(true);

                m_bHasChanged = false;
            }

            public void btnDFace_Click(object sender, EventArgs e)
            {
                if (m_bSlideshow)
                {
                    StyledMessageBox.Show(this.Parent, ApplicationDefinition.StringTable["IDS_SLIDESHOW_MSG"], ApplicationDefinition.StringTable["IDS_SLIDESHOW_TITLE"], MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Parent.SuspendLayout();

                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = false;
                // EditDFace mode is set before the panel loads; ProcessSave or ProcessCancel puts
                // Preview back.
                ctrl.CurrentControlMode = NewSolvavioEditControl.ControlMode.EditDFace;
                Tab = 3;
                panelBranding.Visible = false;
                panelSubtitles.Visible = false;
                panelDFace.Visible = true;
                panelMenu.Visible = false;
                panelSlideshowMenu.Visible = false;
                DeSerializeDFace();

                // The notice is shown only when the product is unlicensed.
                if (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Licensed)
                {
                    lblDFaceNoExport.Visible = true;
                }
                else
                {
                    lblDFaceNoExport.Visible = false;
                }

                OnScreenHelpManager.NotifyInfoText("wizPage6_SFX", "btnDFace");

                Parent.ResumeLayout();

                // Unlike the other panels this sets the flag, so HasChanged reports true and
                // CancelDFace restores the snapshot even without an edit.
                m_bHasChanged = true;  
            }

            /// <summary>
            /// Hides every panel and shows the menu matching the wizard's SlideshowMode, which can
            /// differ from m_bSlideshow because that one comes from ctrl's file path.
            /// </summary>
            private void ShowMenu()
            {
                Parent.SuspendLayout();

                (this.Parent.Parent as SolvavioWizardBase).ButtonsAreInWizardMode = true;
                Tab = 0;
                panelBranding.Visible = false;
                panelSubtitles.Visible = false;
                panelDFace.Visible = false;
                panelAudio.Visible = false;
                if ((this.Parent.Parent as SolvavioWizardBase).SlideshowMode)
                {
                    panelMenu.Visible = false;
                    panelSlideshowMenu.Visible = true;
                }
                else
                {
                    panelMenu.Visible = true;
                    panelSlideshowMenu.Visible = false;
                }

                OnScreenHelpManager.NotifyInfoText("wizPage6_SFX", "PAGE");
                Parent.ResumeLayout();
            }

            #endregion
            #region Subtitles Stuff

            /// <summary>
            /// Imports subtitles from an XML file chosen by the user. The root is SubtitleList or
            /// contains one. Each child is an Offset, which moves the running start time, or an
            /// entry with Text and Time plus optional TextColor and BackColor names.
            /// </summary>
            public void btnLoad_Click(object sender, EventArgs e)
            {
                OpenFileDialog ofd = new OpenFileDialog();
                ofd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.SubtitlesPath;
                ofd.Filter = ApplicationDefinition.StringTable["IDS_XML_FILE_FILTER"];
                ofd.FilterIndex = 0;

                DialogResult dr = ofd.ShowDialog(this.Parent);

                if (dr == DialogResult.OK)
                {
                    try
                    {
                        Solvavio.Interfaces.Properties.Settings.Default.SubtitlesPath = System.IO.Path.GetDirectoryName(ofd.FileName);
                        Solvavio.Interfaces.Properties.Settings.Default.Save();
                    }
                    catch
                    {
                    }

                    // The editor's current style supplies the default colours, font and animation
                    // for every imported entry.
                    TextStyleControl.TextProperties tp = subtitlesProperties.Style;
                    
                    Color colText = tp.TextColor;
                    Color colBack = tp.BackColor;

                    XmlDocument xmlAnimation = (this.Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName("Simple", "Subtitles");
                    // The animation named in the current style replaces the first lookup; a null
                    // result makes the import add nothing.
                    xmlAnimation = (this.Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(tp.Animation, "Subtitles");

                    try
                    {
                        XmlDocument xd = new XmlDocument();
                        // A null resolver stops Load from fetching external DTDs or entities the
                        // file refers to.
                        xd.XmlResolver = null;
                        xd.Load(ofd.FileName);

                        if (xmlAnimation != null)
                        {
                            XmlElement xmle = xd.DocumentElement;
                            XmlNodeList nl = null;
                            if (xmle.Name != "SubtitleList")
                            {
                                nl = xmle["SubtitleList"].ChildNodes;
                            }
                            else
                            {
                                nl = xmle.ChildNodes;
                            }
                            // Times count from the end of the start title. Example: start title 5,
                            // an Offset of 2, then Time 3 gives a subtitle at 10; a second Offset
                            // of 4 moves later entries to 5+2+4 plus their Time.
                            double dStartTime = ctrl.GetStartTitleDuration();
                            // A new NumberFormatInfo has culture-invariant settings, so "1.5"
                            // parses as 1.5 whatever the user's regional format.
                            NumberFormatInfo provider = new NumberFormatInfo();
                            provider.CurrencyDecimalSeparator = ".";

                            foreach (XmlNode xn in nl)
                            {
                                if (xn.Name == "Offset")
                                {
                                    dStartTime += double.Parse(xn.ChildNodes[0].Value, provider);
                                    continue;
                                }
                                // An entry without Text or Time throws here; the outer catch ends
                                // the import, and entries already added stay in ctrl.
                                string strText = xn["Text"].ChildNodes[0].Value;
                                double dTime = dStartTime + double.Parse(xn["Time"].ChildNodes[0].Value, provider);

                                Color colNodeText = colText;
                                if (xn["TextColor"] != null)
                                {
                                    string strColour = xn["TextColor"].ChildNodes[0].Value.ToLower();
                                    // Names are lower-cased to match ColorFromText; an unknown
                                    // name returns Color.Empty and the style colour is kept.
                                    Color colGot = ColorFromText(strColour);
                                    if (colGot != Color.Empty)
                                        colNodeText = colGot;
                                }

                                Color colNodeBack = colBack;
                                if (xn["BackColor"] != null)
                                {
                                    string strColour = xn["BackColor"].ChildNodes[0].Value.ToLower();
                                    Color colGot = ColorFromText(strColour);
                                    if (colGot != Color.Empty)
                                        colNodeBack = colGot;
                                }

                                // The shared style object is changed per entry so each overlay
                                // gets its own colours.
                                tp.TextColor = colNodeText;
                                tp.BackColor = colNodeBack;

                                NewSolvavioEditControl.Overlay ov = TubeWizHelpers.GetGeneralOverlay(ctrl, xmlAnimation.DocumentElement, -1, dTime, strText, tp, NewSolvavioEditControl.OverlaySubType.Subtitles);
                                ctrl.AddOverlay(ov, true);
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Runs even after a failed load, so the list always shows what ctrl now holds,
                    // and the page is marked changed.
                    ResetSubtitlesList();
                    m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Looks for a Color property of the Color type whose name, lower-cased, equals col,
            /// which callers have already lower-cased: "Red" becomes "red" and matches Color.Red.
            /// Returns Color.Empty when nothing matches.
            /// </summary>
            Color ColorFromText(string col)
            {
                try
                {
                    Type t = typeof(Color);
                    PropertyInfo[] properties = t.GetProperties();
                    for (int i = 0; i < properties.Length; ++i)
                    {
                        if (properties[i].PropertyType == typeof(Color))
                        {
                            // Only static properties such as Color.Red have the Color type, so
                            // reading with a null target works for every match.
                            Color color = (Color)properties[i].GetValue(null, null);
                            if (color.Name.ToLower() == col)
                            {
                                return color;
                            }
                        }
                    }
                }
                catch
                {
                }

                return Color.Empty;
            }

            public void btnSubtitlesApply_Click(object sender, EventArgs e)
            {
                ApplySubtitlesEdits();
                m_bHasChanged = true;
            }

            /// <summary>
            /// Copies the default colours, font style and font family from the chosen animation's
            /// XML into the editor, but only when its root has exactly nine children; otherwise, or
            /// on any parse error, the style is left as it was.
            /// </summary>
            void TextStyleControl_AnimationChanged(object sender, EventArgs e)
            {
                try
                {
                    XmlDocument xd = (this.Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(subtitlesProperties.Style.Animation, "Subtitles");
                    XmlElement root = xd.DocumentElement;
                    if (root.ChildNodes.Count == 9)
                    {
                        UIControls.TextStyleControl.TextProperties tp = new UIControls.TextStyleControl.TextProperties();
                        tp.BackColor = Color.FromName(root["BackColor"].ChildNodes[0].Value);
                        tp.TextColor = Color.FromName(root["TextColor"].ChildNodes[0].Value);
                        // Enum.Parse accepts a single name or a comma list such as "Bold, Italic".
                        tp.Style = (FontStyle)Enum.Parse(typeof(FontStyle), root["Style"].ChildNodes[0].Value);
                        // Only the family name is taken from the XML; the size is given as 1.
                        tp.Font = new Font(root["Font"].ChildNodes[0].Value, 1f);
                        tp.Animation = subtitlesProperties.Style.Animation;
                        subtitlesProperties.Style = tp;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// With currentSubtitlesID -1 the overlay is new; otherwise it is built with the
            /// selected id. The id is kept only when AddOverlay returns true. The list is then
            /// rebuilt and the same subtitle reselected.
            /// </summary>
            void ApplySubtitlesEdits()
            {
                NewSolvavioEditControl.Overlay ov = GetSubtitlesProperties();
                if (ov != null)
                {
                    if ((this.Parent.Parent as SolvavioWizardBase).EditControl.AddOverlay(ov, true))
                    {
                        currentSubtitlesID = ov.id;
                    }
                    ctrl.PreviewOverlay(ov);
                    ResetSubtitlesList();
                    subtitlesList.SetSelectionByID(currentSubtitlesID);
                }
            }

            /// <summary>
            /// Builds an overlay from the editor at ctrl's current playback time. The "Simple"
            /// animation is used when the editor text is null, the chosen one otherwise; a missing
            /// animation or any error gives null.
            /// </summary>
            NewSolvavioEditControl.Overlay GetSubtitlesProperties()
            {
                try
                {
                    string str = subtitlesProperties.Text;
                    UIControls.TextStyleControl.TextProperties tp = subtitlesProperties.Style;

                    XmlDocument xd = (this.Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName("Simple", "Subtitles");
                    if (str != null)
                    {
                        xd = (this.Parent.Parent as SolvavioWizardBase).AnimManager.GetXmlFromFriendlyName(tp.Animation, "Subtitles");
                    }

                    if (xd != null)
                    {
                        return TubeWizHelpers.GetGeneralOverlay(ctrl, xd.DocumentElement, currentSubtitlesID, ctrl.CurrentTime, str, tp, NewSolvavioEditControl.OverlaySubType.Subtitles);
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// The "New" entry switches to adding; any other entry has its integer overlay id as
            /// Tag and is loaded into the editor. Playback is paused and moved to the subtitle's
            /// start, except while ResetSubtitlesList is rebuilding.
            /// </summary>
            void subtitlesList_SelectionChanged(object sender, EventArgs e)
            {
                try
                {
                    StyledControls.StyledListView.ListItem li = subtitlesList.ListView.SelectedItem;

                    if (li == null)
                        return;

                    if (li.Tag is string && (string)li.Tag == "New")
                    {
                        SwitchToAddSubtitlesMode();
                    }
                    else
                    {
                        int nID = (int)li.Tag;

                        NewSolvavioEditControl.Overlay ov = ctrl.Overlays[nID];
                        subtitlesProperties.Text = ov.text.text;

                        UIControls.TextStyleControl.TextProperties tp = new UIControls.TextStyleControl.TextProperties();

                        tp.BackColor = ov.text.backColor;
                        tp.Font = ov.text.font;
                        tp.TextColor = ov.text.textColor;
                        tp.Style = ov.text.font.Style;
                        tp.Animation = ov.animation;
                        tp.Outline = ov.text.outline;

                        subtitlesProperties.Style = tp;
                        subtitlesProperties.Image = ov.sourceImage;
                        subtitlesProperties.ImageSource = ov.imageReferenceName;

                        currentSubtitlesID = ov.id;
                        // ResetSubtitlesList calls this handler itself; the flag keeps a list
                        // rebuild from moving playback.
                        if(!resetting)
                        {
                            double start, end;
                            ov.GetExtentOfAppearance(out start, out end);
                            ctrl.Pause();
                            ctrl.CurrentTime = start;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Deletes only when an existing subtitle is selected; in add mode the id is -1 and
            /// nothing happens.
            /// </summary>
            void subtitlesList_ListDeleteRequested(object sender, EventArgs e)
            {
                if (currentSubtitlesID > -1)
                {
                    ctrl.DeleteOverlay(currentSubtitlesID, true);
                    ResetSubtitlesList();
                    SwitchToAddSubtitlesMode();
                    m_bHasChanged = true;
                }
            }

            /// <summary>
            /// Id -1 marks add mode: the next Apply creates a new overlay instead of replacing one.
            /// </summary>
            void SwitchToAddSubtitlesMode()
            {
                subtitlesList.ListView.SelectedIndex = -1;
                subtitlesProperties.Clear();
                currentSubtitlesID = -1;
            }

            bool resetting = false;
            /// <summary>
            /// Rebuilds the list from ctrl's subtitle overlays with trimmed text and start and end
            /// times, sorts it, then reselects currentSubtitlesID with resetting set so the
            /// selection handler does not seek.
            /// </summary>
            void ResetSubtitlesList()
            {
                resetting = true;

                try
                {
                    subtitlesList.Clear();
                    // totalDur and titleDuration are computed but not used for filtering; every subtitle overlay is
                    // listed.
                    double totalDur = ctrl.Timeline.TotalDuration;
                    totalDur -= ctrl.GetEndTitleDuration();
                    double titleDuration = ctrl.GetStartTitleDuration();
                    foreach (KeyValuePair<int, NewSolvavioEditControl.Overlay> kvp in ctrl.Overlays)
                    {
                        if (kvp.Value.subType == NewSolvavioEditControl.OverlaySubType.Subtitles)
                        {
                            string strText = kvp.Value.text.text;
                            strText = strText.Trim(new char[] { '\r', '\n', '\t', ' ' });

                            // Multi-line text shows only its first line: "Hello\nWorld" is listed
                            // as "Hello...".
                            string[] initial = strText.Split(new char[] { '\n' });
                            if (initial != null && initial.Length > 1)
                            {
                                strText = initial[0].Trim() + "...";
                            }

                            double start, end;
                            kvp.Value.GetExtentOfAppearance(out start, out end);
                            // Times are shown as text formatted with the current culture.
                            StyledControls.StyledListView.ListItem li = new StyledControls.StyledListView.ListItem(strText, start.ToString(), end.ToString());
                            li.Tag = kvp.Value.id;
                            subtitlesList.ListView.ListItems.Add(li);
                        }
                    }
                    subtitlesList.ListView.Sort();
                    subtitlesList.SetSelectionByID(currentSubtitlesID);
                    subtitlesList_SelectionChanged(null, null);
                }
                catch
                {
                }

                resetting = false;
            }

            /// <summary>
            /// The snapshot comes from ctrl before any edit on this panel; CancelSubtitles re-adds
            /// it.
            /// </summary>
            public void DeSerializeSubtitles()
            {
                try
                {
                    m_backupOverlays = ctrl.GetOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Subtitles);
                    ResetSubtitlesList();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Removes every subtitle overlay, including ones added on this visit, then adds back
            /// each snapshot overlay.
            /// </summary>
            void CancelSubtitles()
            {
                if (m_bHasChanged)
                {
                    ctrl.ClearOverlaysOfType(NewSolvavioEditControl.OverlaySubType.Subtitles);
                    foreach (NewSolvavioEditControl.Overlay ov in m_backupOverlays.Values)
                    {
                        ctrl.AddOverlay(ov, true);
                    }
                }
            }

            public void SerializeSubtitles()
            {
                ApplySubtitlesEdits();
            }

            /// <summary>
            /// Pauses playback and asks for an audio file. On XP machines a custom video dialog is
            /// tried first; dr starts as Abort, so if that branch is skipped or throws, the
            /// standard dialog is shown instead.
            /// </summary>
            public void btnAudioFile_Click(object sender, EventArgs e)
            {
                ctrl.Pause();

                DialogResult dr = DialogResult.Abort;

                string fileName = null;

                try
                {
                    if ((this.Parent.Parent as SolvavioWizardBase).IsXP)
                    {
                        VideoOpenFileDialogControl ofd = new VideoOpenFileDialogControl();
                        ofd.FileDlgFilter = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_FILTER"];
                        ofd.FileDlgFilterIndex = 1;

                        ofd.ShowSlideshowInfo = false;

                        ofd.FileDlgCaption = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_CAPTION"];

                        try
                        {
                            ofd.FileDlgInitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.AudioPath;
                        }
                        catch
                        {
                            ofd.FileDlgInitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                        }

                        dr = ofd.ShowDialog(this.Parent);

                        fileName = ofd.FileDlgFileName;
                    }
                }
                catch
                {
                }

                // A custom dialog that itself returns Abort also leads to the standard dialog.
                if (dr == DialogResult.Abort)
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Filter = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_FILTER"];
                    ofd.FilterIndex = 1;

                    ofd.Title = ApplicationDefinition.StringTable["IDS_AUDIO_FILE_CAPTION"];

                    try
                    {
                        ofd.InitialDirectory = Solvavio.Interfaces.Properties.Settings.Default.AudioPath;
                    }
                    catch
                    {
                        ofd.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    }
                    dr = ofd.ShowDialog(this.Parent);
                    fileName = ofd.FileName;
                }

                // While the choice is stored, the player and the Back and Next buttons are
                // disabled and pending messages are processed, so they cannot be used in the
                // meantime; all three are enabled again afterwards.
                if (dr == DialogResult.OK)
                {
                    // no processing events
                    (this.Parent.Parent as SolvavioWizardBase).Player.Enabled = false;
                    (this.Parent.Parent as SolvavioWizardBase).ExplicitlyEnableBackButton(false);
                    (this.Parent.Parent as SolvavioWizardBase).ExplicitlyEnableNextButton(false);
                    Application.DoEvents();

                    try
                    {
                        // The file goes into ctrl at once; CancelAudio restores the snapshot if
                        // the panel is cancelled.
                        ctrl.ReplacementAudioFile = txtAudioFile.Text = fileName;
                        
                        m_bHasChanged = true;

                        Solvavio.Interfaces.Properties.Settings.Default.AudioPath = System.IO.Path.GetDirectoryName(fileName);
                        Solvavio.Interfaces.Properties.Settings.Default.Save();
                    }
                    catch
                    {
                    }

                    //reenable message processing
                    (this.Parent.Parent as SolvavioWizardBase).Player.Enabled = true;
                    (this.Parent.Parent as SolvavioWizardBase).ExplicitlyEnableBackButton(true);
                    (this.Parent.Parent as SolvavioWizardBase).ExplicitlyEnableNextButton(true);
                    Application.DoEvents();
                }
            }
            #endregion

            #region Has this page changed?
            /// <summary>
            /// Beyond the page's own flag, on the subtitles panel it also reports unsaved input in
            /// the title editor on the first tab page.
            /// </summary>
            public bool HasChanged
            {
                get
                {
                    if (m_bHasChanged)
                        return true;
                    else if (Tab == 2)
                    {
                        return ((subtitlesProperties.GetTabPage(0).Contents as TitleSetControl).HasChanged);
                    }
                    else
                        return false;
                }
            }
            #endregion

            #region Data members
            /// <summary>
            /// Set once in Initialise from the wizard; every handler reads and writes this edit
            /// control.
            /// </summary>
            NewSolvavioEditControl ctrl = null;

            /// <summary>
            /// Forward-button callback kept from Initialise; DeSerializeBranding and
            /// SetDFaceUIState use it.
            /// </summary>
            WizardButtonEnablerCallback m_forward_enabler = null;

            /// <summary>
            /// Text settings written by ApplyBrandingEdits from the URL box, in white on a
            /// transparent back colour.
            /// </summary>
            NewSolvavioEditControl.TextProperties text = new NewSolvavioEditControl.TextProperties("", new Font("Arial", 8, FontStyle.Bold), Color.White, Color.Black, false);

            /// <summary>
            /// Id of the subtitle in the editor; -1 means a new one will be added.
            /// </summary>
            int currentSubtitlesID = -1;
            bool m_bAnimInited = false;
            #endregion

            #region Dispose
            /// <summary>
            /// Set on the first OnPostConstruction so the wiring is not repeated.
            /// </summary>
            private bool m_done_pc = false;
            #endregion

            #region Export Stuff
            /// <summary>
            /// Non-null only while an export runs; created in DoExportAudio and cleared on
            /// completion.
            /// </summary>
            BackgroundWorker export_worker = null;
            string export_filename = null;
            #endregion

            #region Backup Stuff
            /// <summary>
            /// Snapshot of ctrl's DFace state, taken in DeSerializeDFace and assigned back by
            /// CancelDFace.
            /// </summary>
            List<NewSolvavioEditControl.ObfuscationDetails> m_backupObs = null;
            SortedList<long, NewSolvavioEditControl.ObfuscationEffectiveBounds> m_backupObBounds = null;
            List<System.Drawing.Image> m_backupObImages = null;
            bool m_backupObInclude = true;

            /// <summary>
            /// Audio snapshot taken when the audio panel opens, restored by CancelAudio.
            /// </summary>
            string m_backupAudioFile = null;
            bool m_backupExcludeAudio = false;

            /// <summary>
            /// True when ctrl has no source file path; set in Deserialise.
            /// </summary>
            bool m_bSlideshow = false;
            /// <summary>
            /// True while values are put into controls in code, so the change handlers that test it
            /// skip marking the page changed.
            /// </summary>
            bool m_bIniting = false;

            /// <summary>
            /// Branding overlays as they were when the panel opened, restored by CancelBranding.
            /// </summary>
            NewSolvavioEditControl.Overlay m_backupURL = null;
            NewSolvavioEditControl.Overlay m_backupLogo = null;
            #endregion

            int m_nTab = 0;

            /// <summary>
            /// Subtitle overlays keyed by id, taken when the subtitles panel opens.
            /// </summary>
            SortedList<int, NewSolvavioEditControl.Overlay> m_backupOverlays = null;
            #endregion

            /// <summary>
            /// Set by edits on the open panel and cleared when a panel opens (set for DFace); the
            /// cancel steps read it, except audio.
            /// </summary>
            private bool m_bHasChanged = false;


        }
    }
}
