/*
 * Two-tab overlay properties panel on StyledTabControl: the first tab edits content (text, image,
 * scale) and the second edits text style. The child controls are created in code by
 * InitialiseTabs. Apply and Clear button clicks are passed on as the ApplyClicked and ClearClicked
 * events. The public properties read and write the child controls, and captions come from the
 * application string table by key.
 */
using System;
using System.Windows.Forms;

using UIControls.StyledControls;

namespace UIControls
{
    public partial class OverlayPropsControl : StyledTabControl
    {
        public OverlayPropsControl() : base()
        {
            // Must come before the subscription to titleSetControl1 below, because this is where
            // the child controls are created.
            InitialiseTabs();

            btnApply.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_APPLY_BUTTON"];
            btnApply.Click += new EventHandler(btnApply_Click);

            btnClear.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_CLEAR_ALL_BUTTON"];
            btnClear.Click += new EventHandler(btnClear_Click);

            // Keeps the style tab's simplified mode in step with the content tab's selected type.
            titleSetControl1.SelectedTypeChanged += new EventHandler(titleSetControl1_SelectedTypeChanged);

            BackColor = System.Drawing.Color.Transparent;
        }

        private void titleSetControl1_SelectedTypeChanged(object sender, EventArgs e)
        {
            textStyleControl1.StyleSimplified = titleSetControl1.ImageType;
        }

        /// <summary>
        /// Private backing event; the custom accessors let outside code subscribe but not raise it.
        /// btnClear_Click raises it with the button as sender.
        /// </summary>
        private event EventHandler clearClicked;
        public event EventHandler ClearClicked
        {
            add { clearClicked += value; }
            remove { clearClicked -= value; }
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            // A null delegate means no subscribers, and then the click does nothing.
            if (clearClicked != null)
            {
                clearClicked(sender, e);
            }
        }

        private event EventHandler applyClicked;
        public event EventHandler ApplyClicked
        {
            add { applyClicked += value; }
            remove { applyClicked -= value; }
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            if (applyClicked != null)
            {
                applyClicked(sender, e);
            }
        }

        private void InitialiseTabs()
        {
            titleSetControl1 = new TitleSetControl();
            textStyleControl1 = new TextStyleControl();

            titleSetControl1.AllowDrop = true;
            titleSetControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            titleSetControl1.Image = null;
            titleSetControl1.MinimumSize = new System.Drawing.Size(120, 120);
            titleSetControl1.Name = "titleSetControl1";
            titleSetControl1.Size = new System.Drawing.Size(186, 138);
            titleSetControl1.TabIndex = 0;

            textStyleControl1.Anchor = AnchorStyles.Top;
            textStyleControl1.Location = new System.Drawing.Point(-2, 3);
            textStyleControl1.TabIndex = 0;
            textStyleControl1.Dock = System.Windows.Forms.DockStyle.Fill;

            // Tabs are added in order, giving index 0 to content and 1 to style; StyleVisible and
            // SetFocusToTextEntry depend on these indexes.
            AddTabPage(new StyledTabControl.TabPage("IDS_CONTENT_TAB_TITLE", titleSetControl1));
            AddTabPage(new StyledTabControl.TabPage("IDS_STYLE_TAB_TITLE", textStyleControl1));

            TabPageIndex = 0;
        }

        #region Public attributes

        public System.Drawing.Image Image
        {
            get { return titleSetControl1.Image; }
            set { titleSetControl1.Image = value; }
        }

        public string ImageSource
        {
            get { return titleSetControl1.ImageSource; }
            set { titleSetControl1.ImageSource = value; }
        }

        /// <summary>
        /// Text stands for the content tab's text, not the panel's own; setting it also resets the
        /// apply caption, undoing the add caption that Clear sets.
        /// </summary>
        public override string Text
        {
            get { return titleSetControl1.Text; }
            set
            {
                btnApply.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_APPLY_BUTTON"];
                titleSetControl1.Text = value;
            }
        }

        public TextStyleControl.TextProperties Style
        {
            get { return textStyleControl1.Value; }
            set { textStyleControl1.Value = value; }
        }

        public bool ImageType
        {
            get { return titleSetControl1.ImageType; }
        }

        public float ImageScale
        {
            get { return titleSetControl1.ImageScale; }
            set { titleSetControl1.ImageScale = value; }
        }

        public bool ImageVisible
        {
            get { return titleSetControl1.ImageVisible; }
            set { titleSetControl1.ImageVisible = value; }
        }

        /// <summary>
        /// Index 1 is the style tab added second in InitialiseTabs.
        /// </summary>
        public bool StyleVisible
        {
            get { return GetTabPage(1).Visible; }
            set { GetTabPage(1).Visible = value; }
        }

        public bool StyleSimplified
        {
            get { return textStyleControl1.StyleSimplified; }
            set { textStyleControl1.StyleSimplified = value; }
        }

        public bool ClearVisible
        {
            get { return btnClear.Visible; }
            set { btnClear.Visible = value; }
        }

        public TextStyleControl TextStyleControl
        {
            get { return textStyleControl1; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Resets the props to default and resets the Add/Apply button aswell.
        /// </summary>
        public void Clear()
        {
            // Any exception is swallowed, so a failure partway leaves the remaining steps undone.
            try
            {
                Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ADD_TEXT_HERE"];
                Image = null;
                ImageScale = 1.0f;
                // Must follow the Text assignment, whose setter rewrites this caption to the apply
                // string; in this order the button ends up with the add caption.
                btnApply.Text = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_ADD_BUTTON"];
                SetFocusToTextEntry();
            }
            catch
            {
            }
        }

        public void InitializeAnimationList(string[] list)
        {
            textStyleControl1.InitializeAnimationList(list);
        }

        public void SetFocusToTextEntry()
        {
            // Switches to the content tab first; the type check skips the focus call when that tab
            // holds something other than a TitleSetControl.
            TabPageIndex = 0;
            Control contents = GetTabPage(0).Contents;

            if (contents is TitleSetControl)
            {
                (contents as TitleSetControl).FocusOnText();
            }
        }
        #endregion


    }
}
