/*
 * Draws its own tab strip: titles of visible pages along the top, with dividers and a rule at
 * y=24. Page contents are hosted in pnlTabs, and only the selected page is shown. The background
 * is rendered once into a cached bitmap, a flat yellow fill under a black-to-dark-gray rounded
 * gradient. The slice under pnlTabs is copied to the panel and to every page's contents. The cache
 * is dropped on resize or when a page is added, and the next paint rebuilds it. Clicks are
 * hit-tested against title rectangles recorded during the last paint, selecting that page. Apply
 * and Clear buttons are created as protected fields for derived controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Text;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
    public class StyledTabControl : UserControl
    {
        private Panel pnlTabs;
        protected RoundedYellowButton btnApply;
        protected RoundedYellowButton btnClear;

        #region TabPage implementation

        /// <summary>
        /// The title is resolved from the string table once, at construction. Visible decides
        /// whether the title appears in the strip; the contents' own visibility is set by
        /// TabPageIndex.
        /// </summary>
        public class TabPage
        {
            #region Properties
            private string m_title = "";
            private Control m_contents = null;
            private bool m_visible = true;

            public string Title
            {
                get { return m_title; }
            }
            public Control Contents
            {
                get { return m_contents; }
            }
            public bool Visible
            {
                get { return m_visible; }
                set { m_visible = value; }
            }
            #endregion

            #region Construction
            public TabPage(string title_id, Control contents)
            {
                m_title = ApplicationConfiguration.ApplicationDefinition.StringTable[title_id];
                m_contents = contents;
            }
            #endregion
        }
        #endregion

        #region Construction
        public StyledTabControl()
        {
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            InitializeComponent();
            InitializeButtons();
        }

        private void InitializeComponent()
        {
            this.pnlTabs = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // pnlTabs
            // 
            this.pnlTabs.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.pnlTabs.Location = new System.Drawing.Point(0, 32);
            this.pnlTabs.Name = "pnlTabs";
            this.pnlTabs.Size = new System.Drawing.Size(321, 110);
            this.pnlTabs.TabIndex = 0;
            // 
            // StyledTabControl
            // 
            this.Controls.Add(this.pnlTabs);
            this.Name = "StyledTabControl";
            this.Size = new System.Drawing.Size(329, 178);
            this.ResumeLayout(false);
        }
        #endregion

        #region Methods
        private void InitializeButtons()
        {
            btnApply = new RoundedYellowButton();
            this.btnApply.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            // Placed for the 329x178 design size: 246+75 leaves an 8 pixel right margin, matching
            // the Clear button's left margin. The anchor keeps that margin when the control
            // resizes.
            this.btnApply.Location = new System.Drawing.Point(246, 148);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(75, 23);
            this.btnApply.TabIndex = 1;
            this.btnApply.BackColor = Color.Black;

            btnClear = new RoundedYellowButton();
            this.btnClear.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.btnClear.Location = new System.Drawing.Point(8 , 148);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(75, 23);
            this.btnClear.TabIndex = 1;
            this.btnClear.BackColor = Color.Black;

            this.Controls.Add(btnClear);
            this.Controls.Add(btnApply);
        }

        #region Background
        private void DrawBackground(Graphics g)
        {
            // Only do this once until the Size changes

            if (Width == 0 || Height == 0)
                return;

            // Rebuilt only when the cache is null, which OnResize and AddTabPage arrange.
            // Otherwise every paint reuses the same bitmaps.
            if (m_bg_image == null)
            {
                // fill background
                m_bg_image = new Bitmap(this.Width, this.Height);
                using (Graphics g2 = Graphics.FromImage(m_bg_image))
                {
                    // Fill TabControl background using same gradient / rounded rectangle
                    using (LinearGradientBrush gb = new LinearGradientBrush(
                        new Rectangle(0, 0, this.Width, this.Height),
                        Color.Black, Color.DarkGray, LinearGradientMode.Vertical))
                    {
                        using (SolidBrush flat_brush = new SolidBrush(Color.FromArgb(255, 250, 156)))
                        {
                            // The flat fill goes down first, so the corners outside the rounded
                            // rectangle keep the yellow.
                            g2.FillRectangle(flat_brush, 0, 0, this.Width, this.Height);
                        }
                        // Width-1 and Height-1 keep the right and bottom edges inside the bitmap.
                        AdvancedDrawingLibrary.FillRoundRectangle(g2, gb,
                            new Rectangle(0, 0, this.Width - 1, this.Height - 1), 4);
                    }
                }
                this.BackgroundImage = m_bg_image;

                // Copy the tabpages' backgrounds off the control background
                Image bg_pages = new Bitmap(pnlTabs.Width, pnlTabs.Height);
                using (Graphics g2 = Graphics.FromImage(bg_pages))
                {
                    // Drawing at the panel's negated position copies the part under pnlTabs: with
                    // the panel at (0,32), the image is drawn at (0,-32), so source row 32 lands
                    // on row 0.
                    g2.DrawImage(m_bg_image, new Point(-pnlTabs.Left, -pnlTabs.Top));
                }
                pnlTabs.BackgroundImage = bg_pages;
                // Every page, hidden or not, shares this bitmap, so switching tabs shows a
                // continuous background.
                foreach (StyledTabControl.TabPage pg in m_tab_pages)
                    pg.Contents.BackgroundImage = bg_pages;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Drops the cache so the next paint rebuilds it at the new size; Invalidate(true) also
            // repaints the children.
            m_bg_image = null;
            Invalidate(true);
        }

        private Image m_bg_image = null;
        #endregion
        #region Pages
        public void AddTabPage(TabPage pg)
        {
            // The new page's contents need the copied background, so the cache is dropped to force
            // a rebuild.
            m_bg_image = null;
            m_tab_pages.Add(pg);
            pnlTabs.Controls.Add(pg.Contents);
            pg.Contents.Location = new Point(0, 0);
            // Contents start hidden, and only the TabPageIndex setter shows them, so even page 0
            // stays hidden until TabPageIndex is assigned.
            pg.Contents.Visible = false;

            Invalidate(true);
        }
        public TabPage GetTabPage(int idx)
        {
            // The list indexer throws ArgumentOutOfRangeException when idx is outside the added
            // pages.
            return m_tab_pages[idx];
        }
        public int TabPageIndex
        {
            get { return m_tab_index; }
            set
            {
                // No range check: an index matching no page, e.g. 5 with three pages, hides every
                // page's contents.
                m_tab_index = value;
                for (int i = 0; i < m_tab_pages.Count; i++)
                    m_tab_pages[i].Contents.Visible = (i == m_tab_index);
                Invalidate(true);
            }
        }

        private List<TabPage> m_tab_pages = new List<TabPage>();
        private int m_tab_index = 0;

        /// <summary>
        /// Filled during each paint with one entry per page, in page order, and read by HitTestTab.
        /// </summary>
        private List<Rectangle> m_tab_rects = new List<Rectangle>();

        #endregion
        #endregion

        #region Painting methods
        private static readonly int sm_title_left = 8;
        private static readonly int sm_title_top = 4;
        private static readonly int sm_title_gap = 8;

        private static readonly int sm_divider_top = 6;
        private static readonly int sm_divider_bottom = 18;

        private static readonly int sm_rule_top = 24;
        private static readonly int sm_rule_left = 8;

        private static readonly Color sm_active_tab_color = Color.White;
        private static readonly Color sm_inactive_tab_color = Color.FromArgb(176, 176, 176);
        private static readonly Color sm_divider_color = Color.LightGray;
        private static readonly Color sm_rule_color = Color.DarkGray;


        private static readonly Font sm_title_font = new Font("Trebuchet", 10, FontStyle.Bold);

        protected override void OnPaint(PaintEventArgs e)
        {
            // DrawBackground only assigns BackgroundImage properties. The titles and the rule are
            // drawn directly on the Graphics after it.
            base.OnPaint(e);
            DrawBackground(e.Graphics);
            DrawTabTitles(e.Graphics);
            DrawRule(e.Graphics);
        }
        private void DrawTabTitles(Graphics g)
        {
            m_tab_rects.Clear();

            // The first title starts at x=16, the left margin plus one gap.
            int x = sm_title_left + sm_title_gap;
            for (int i = 0; i < m_tab_pages.Count; i++)
            {
                if (m_tab_pages[i].Visible)
                {
                    // A divider follows a title only when the next page exists and is visible.
                    bool draw_divider = (i < m_tab_pages.Count - 1 && m_tab_pages[i + 1].Visible);
                    string txt = m_tab_pages[i].Title;
                    SizeF sz = g.MeasureString(txt, sm_title_font);
                    // The selected page's title is white and the others are grey.
                    Brush b = new SolidBrush(i == m_tab_index ? sm_active_tab_color : sm_inactive_tab_color);

                    g.DrawString(txt, sm_title_font, b, x, sm_title_top);
                    // Hidden pages get an empty rectangle, so a hit index always equals the page
                    // index.
                    m_tab_rects.Add(new Rectangle(x, sm_title_top, (int)Math.Ceiling(sz.Width), (int)Math.Ceiling(sz.Height)));
                    // Example: a title measuring 40.3 wide gets width 41 at x=16, so x becomes 57.
                    // With a divider, x moves to 69 for a line from y=6 to 18, and the next title
                    // starts at 77.
                    x += (int)Math.Ceiling(sz.Width);
                    if (draw_divider)
                    {
                        x += sm_title_gap + 4;
                        Pen p = new Pen(sm_divider_color, 2);
                        g.DrawLine(p, new Point(x, sm_divider_top), new Point(x, sm_divider_bottom));
                        x += sm_title_gap;
                    }

                }
                else
                    m_tab_rects.Add(Rectangle.Empty);
            }
        }

        private void DrawRule(Graphics g)
        {
            Pen p = new Pen(sm_rule_color, 2);
            // A 2 pixel rule at y=24, inset 8 pixels from both sides.
            g.DrawLine(p, new Point(sm_rule_left, sm_rule_top), new Point(Width - sm_rule_left, sm_rule_top));
        }
        #endregion

        #region Override painting methods
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = HitTestTab(e.X, e.Y);
            // The hand cursor shows only over the title of a page that is not already selected.
            this.Cursor = (i == -1 || i == m_tab_index) ? System.Windows.Forms.Cursors.Default : System.Windows.Forms.Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            this.Cursor = System.Windows.Forms.Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            this.Cursor = System.Windows.Forms.Cursors.Default;
        }
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // Click events carry no coordinates, so the current mouse position is converted to
            // client coordinates.
            Point pt = this.PointToClient(Control.MousePosition);
            int i = HitTestTab(pt.X, pt.Y);
            // Clicking the selected title assigns the same index again, which just reapplies
            // visibility and repaints.
            if (i > -1)
                TabPageIndex = i;
        }
        /// <summary>
        /// Returns the first recorded rectangle containing the point, or -1. Empty rectangles of
        /// hidden pages never contain a point, and before the first paint the list is empty.
        /// </summary>
        private int HitTestTab(int x, int y)
        {
            int nRet = -1;
            for (int i = 0; i < m_tab_rects.Count; i++)
            {
                if (m_tab_rects[i].Contains(x, y))
                {
                    nRet = i;
                    break;
                }
            }
            return nRet;
        }
        #endregion
    }
}
