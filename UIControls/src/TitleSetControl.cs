/*
 * Provides a title editor where the user chooses between a text title and an image title. The
 * outer control only forwards its public members to a private Implementation, which wires event
 * handlers once after construction, swaps the text and image panels when a radio button becomes
 * checked, and raises the outer SelectedTypeChanged event through its Parent. A HasChanged flag
 * records user edits: typing, moving the size track or picking an image file set it, while the
 * Text, Image, ImageSource and ImageScale setters clear it. Callers should therefore load values
 * through the setters first and read HasChanged afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting;
using System.Windows.Forms;
using UIControls.StyledControls;
using ResID = UIControls.Properties.Resources;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using Braderio.UIBase;
using Valtania.ResourceManager;
using Solvavio.Interfaces.Properties;

namespace UIControls
{
    /// <summary>
    /// Title editor that offers text or an image. The child controls are looked up by name through
    /// the Implementation class.
    /// </summary>
    public class TitleSetControl : ControlBase
    {
        public TitleSetControl() : base("ctlTitleSetControl", new Implementation())
        {
            // Together these three styles make the control do all its painting itself, inside
            // WM_PAINT, into an off-screen buffer, which reduces flicker when the panels swap.
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
        }

        /// <summary>
        /// The as cast yields null if Functionality holds another type, and every forwarding member
        /// below would then throw a NullReferenceException.
        /// </summary>
        private Implementation Impl
        {
            get { return this.Functionality as Implementation; }
        }

        /// <summary>
        /// Text is the text box contents, not the control's own caption. A non-empty value also
        /// switches the editor to text mode.
        /// </summary>
        public override string Text
        {
            set { Impl.Text = value; }
            get { return Impl.Text; }
        }

        public Image Image
        {
            get { return Impl.Image; }
            set { Impl.Image = value; }
        }

        /// <summary>
        /// ImageSource is stored apart from Image, so setting Image does not change it. Only a file
        /// picked through the picture box or this setter updates it.
        /// </summary>
        public string ImageSource
        {
            get { return Impl.ImageSource; }
            set { Impl.ImageSource = value; }
        }

        public bool ImageVisible
        {
            get { return Impl.ImageVisible; }
            set { Impl.ImageVisible = value; }
        }

        /// <summary>
        /// A fraction from 0.01 to 1.0 backed by the size track bar. Out-of-range values are
        /// clamped by the Implementation setter.
        /// </summary>
        public float ImageScale
        {
            get { return Impl.ImageScale; }
            set { Impl.ImageScale = value; }
        }

        /// <summary>
        /// Reuses the focus handler, which ignores its arguments, so passing nulls is fine. It
        /// focuses the text box and selects all of its text.
        /// </summary>
        public void FocusOnText()
        {
            Impl.TitleSetControl_GotFocus(null, null);
        }

        public bool HasChanged
        {
            get { return Impl.HasChanged; }
        }

        /// <summary>
        /// True when the image radio button is checked, and false in text mode.
        /// </summary>
        public bool ImageType
        {
            get { return Impl.ImageType; }
        }

        /// <summary>
        /// Declared here but raised from inside Implementation. A nested class may invoke the
        /// containing class's event field directly, which is how the radio handlers reach it.
        /// </summary>
        public event EventHandler SelectedTypeChanged;

        /// <summary>
        /// Each child accessor runs a name lookup on every access and caches nothing. A missing
        /// name or a different control type gives null.
        /// </summary>
        private class Implementation : UIFunctionality
        {
            protected RadioButton rbTextType
            {
                get { return this.ControlByName("rbTextType") as RadioButton; }
            }

            protected RadioButton rbImageType
            {
                get { return this.ControlByName("rbImageType") as RadioButton; }
            }

            protected DoubleBufferedPanel textPanel
            {
                get { return this.ControlByName("textPanel") as DoubleBufferedPanel; }
            }

            protected DoubleBufferedPanel vistaPanel
            {
                get { return this.ControlByName("vistaPanel") as DoubleBufferedPanel; }
            }

            protected System.Windows.Forms.TextBox textBox1
            {
                get { return this.ControlByName("textBox1") as System.Windows.Forms.TextBox; }
            }

            protected System.Windows.Forms.Panel imagePanel
            {
                get { return this.ControlByName("imagePanel") as System.Windows.Forms.Panel; }
            }

            protected TextualPictureBox pictureBox1
            {
                get { return this.ControlByName("pictureBox1") as TextualPictureBox; }
            }

            protected UIControls.StyledControls.TransparentLabel label4
            {
                get { return this.ControlByName("label4") as UIControls.StyledControls.TransparentLabel; }
            }

            protected TrackBar trackSize
            {
                get { return this.ControlByName("trackSize") as TrackBar; }
            }

            protected Label lblPercent
            {
                get { return this.ControlByName("lblPercent") as Label; }
            }

            bool m_done_pc = false;
            public override void OnPostConstruction()
            {
                // The guard keeps handlers from being attached twice if post-construction runs
                // again.
                base.OnPostConstruction();

                if (!m_done_pc)
                {
                    m_done_pc = true;

                    this.pictureBox1.Click += new EventHandler(pictureBox1_Click);

                    // Parent is the outer TitleSetControl, as the radio handlers' casts rely on.
                    // When that control gets focus, focus moves into the text box with its text
                    // selected.
                    this.Parent.GotFocus += new EventHandler(this.TitleSetControl_GotFocus);

                    trackSize.ValueChanged += new EventHandler(this.trackSize_ValueChanged);

                    rbTextType.CheckedChanged += new EventHandler(rbTextType_CheckedChanged);
                    rbImageType.CheckedChanged += new EventHandler(rbImageType_CheckedChanged);
                }
            }

            void rbImageType_CheckedChanged(object sender, EventArgs e)
            {
                if (rbImageType.Checked)
                {
                    this.textPanel.Visible = false;
                    this.imagePanel.Visible = true;

                    // SelectedTypeChanged is raised with null sender and args. Both radio handlers
                    // raise it only for the button that became checked.
                    if ((this.Parent as TitleSetControl).SelectedTypeChanged != null)
                        (this.Parent as TitleSetControl).SelectedTypeChanged(null, null);
                }
            }

            /// <summary>
            /// Besides swapping the panels, text mode moves focus to the text box so the user can
            /// type at once.
            /// </summary>
            void rbTextType_CheckedChanged(object sender, EventArgs e)
            {
                if (rbTextType.Checked)
                {
                    this.textPanel.Visible = true;
                    this.imagePanel.Visible = false;

                    if ((this.Parent as TitleSetControl).SelectedTypeChanged != null)
                        (this.Parent as TitleSetControl).SelectedTypeChanged(null, null);

                    textBox1.Focus();
                }
            }

            public bool ImageType
            {
                get { return rbImageType.Checked; }
            }

            void pictureBox1_Click(object sender, EventArgs e)
            {
                var dialog = new OpenFileDialog();
                try
                {
                    // If the stored path cannot be read, the dialog falls back to the user's
                    // Documents folder.
                    dialog.InitialDirectory = Settings.Default.ImagePath;
                }
                catch
                {
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }

                dialog.Filter = ApplicationDefinition.StringTable["IDS_IMAGE_FILE_FILTER"];
                dialog.FilterIndex = 0;

                // The dialog is modal and owned by the parent control. Any result other than OK
                // leaves the image, the source name and the change flag untouched.
                var result = dialog.ShowDialog(this.Parent);
                if (result == DialogResult.OK)
                {
                    try
                    {
                        // The flag is set before loading, so a file that fails to load still marks
                        // the control as changed.
                        this.m_bHasChanged = true;
                        pictureBox1.BackgroundImage = Image.FromFile(dialog.FileName);
                        // Loading a new image resets the scale to 100%. The ImageScale setter
                        // clears the change flag, so the flag is set again after it.
                        this.ImageScale = 1;
                        this.m_bHasChanged = true;

                        // Only the bare file name is kept as the image source. The folder and
                        // extension are dropped.
                        m_imgSource = Path.GetFileNameWithoutExtension(dialog.FileName);

                        // The folder is saved for the next dialog. If loading the image throws,
                        // these lines are skipped, so neither the source name nor the saved folder
                        // changes, and the error is swallowed.
                        Settings.Default.ImagePath = Path.GetDirectoryName(dialog.FileName);
                        Settings.Default.Save();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Unlike the click path, a drop replaces the image without resetting the scale,
            /// updating ImageSource or setting HasChanged. Any failure while reading or casting the
            /// dropped data leaves the current image in place.
            /// </summary>
            void pictureBox1_DragDrop(object sender, DragEventArgs e)
            {
                try
                {

                    Image image = (Image)e.Data.GetData(typeof(Image));
                    pictureBox1.BackgroundImage = image;
                }
                catch
                {
                }
            }

            void Implementation_DragDrop(object sender, DragEventArgs e)
            {
                try
                {

                    Image image = (Image)e.Data.GetData(typeof(Image));
                    pictureBox1.BackgroundImage = image;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Holds the file name without its folder or extension. It stays null until a file is
            /// picked or the ImageSource setter runs.
            /// </summary>
            string m_imgSource = null;

            public void TitleSetControl_GotFocus(object sender, EventArgs e)
            {
                // This method is public so FocusOnText can call it. Sender and arguments are not
                // used.
                this.textBox1.Focus();
                this.textBox1.SelectAll();
                this.textBox1.Invalidate();
            }

            public string Text
            {
                get
                {
                    return this.textBox1.Text;
                }
                set
                {
                    // Setting the Text, Image, ImageSource or ImageScale property counts as
                    // loading a value, so each clears HasChanged. Only user edits set it.
                    this.textBox1.Text = value;

                    // An empty or null text leaves the current text or image choice unchanged.
                    if (value != null && value.Length > 0)
                    {
                        rbImageType.Checked = false;
                        rbTextType.Checked = true;
                    }
                    this.m_bHasChanged = false;
                }
            }

            /// <summary>
            /// A null value clears the picture but keeps the current mode. A non-null value
            /// switches to image mode. Both buttons are set explicitly, so the result doesn't
            /// depend on whether they share a container.
            /// </summary>
            public Image Image
            {
                get
                {
                    return this.pictureBox1.BackgroundImage;
                }
                set
                {
                    this.pictureBox1.BackgroundImage = value;

                    if (value != null)
                    {
                        // Checking the image button runs rbImageType_CheckedChanged, which swaps
                        // the panels and raises SelectedTypeChanged before the flag is cleared
                        // below.
                        rbImageType.Checked = true;
                        rbTextType.Checked = false;
                    }
                    this.m_bHasChanged = false;
                }
            }

            public string ImageSource
            {
                get { return m_imgSource; }
                // This setter changes only the stored name. The displayed image stays as it is.
                set
                {
                    m_imgSource = value;
                    this.m_bHasChanged = false;
                }
            }

            public float ImageScale
            {
                get
                {
                    // The track value 1..100 maps to a scale of 0.01..1.0. For example, 45 gives
                    // 0.45.
                    return (float)this.trackSize.Value / 100F;
                }
                set
                {
                    // Values are clamped to the track's range. For example, 0.005 gives 1%, 2.0
                    // gives 100%, and 0.456 rounds to 46%.
                    if (value < 0.01)
                    {
                        this.trackSize.Value = 1;
                    }
                    else if (value > 1)
                    {
                        this.trackSize.Value = 100;
                    }
                    else
                    {
                        this.trackSize.Value = (int)Math.Round(value * 100.0F);
                    }
                    this.m_bHasChanged = false;
                }
            }

            public bool ImageVisible
            {
                get
                {
                    // Control.Visible reads false whenever a parent is hidden, so this can return
                    // false even after it was set to true.
                    return pictureBox1.Visible;
                }
                set
                {
                    // The scale label, the track, its percent label, the picture and the image
                    // radio button are all shown or hidden together.
                    label4.Visible = value;
                    trackSize.Visible = value;

                    pictureBox1.Visible = value;
                    rbImageType.Visible = value;
                    lblPercent.Visible = value;

                    // Hiding the image controls forces text mode, so the image type can't stay
                    // selected while it is invisible.
                    if (!value)
                    {
                        rbTextType.Checked = true;
                    }
                }
            }

            public bool HasChanged
            {
                get
                {
                    return m_bHasChanged;
                }
            }

            /// <summary>
            /// Starts false. The text, track and numeric handlers and a successful file pick set
            /// it. The value setters clear it. ImageVisible leaves it as it is.
            /// </summary>
            bool m_bHasChanged = false;

            public void trackSize_ValueChanged(object sender, EventArgs e)
            {
                try
                {
                    // The label shows the raw track value. For example, 45 gives "45%".
                    lblPercent.Text = (trackSize.Value) + "%";
                }
                catch
                {
                }

                // Any track movement marks the control changed, including moves made by the
                // ImageScale setter. That setter then clears the flag.
                this.m_bHasChanged = true;
            }

            public void textBox1_TextChanged(object sender, EventArgs e)
            {
                this.m_bHasChanged = true;
            }

            /// <summary>
            /// Like the text handler, this counts any value change as a user edit.
            /// </summary>
            public void numericUpDown01_ValueChanged(object sender, EventArgs e)
            {
                this.m_bHasChanged = true;
            }
        }
	}
}
