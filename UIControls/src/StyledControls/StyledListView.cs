/*
 * An owner-drawn list shows string cells under fixed-width column headers, with alternating row
 * styles, a selection highlight and scrolling driven by an attached StyledScrollBar. OnPaint draws
 * the cached background, then the headers (which return the y where rows start), the vertical grid
 * and the rows from m_first_item_index. Drawing the rows records each row's vertical span and how
 * many rows fit. Mouse clicks, ScrollDown and the scroll-bar enablers read these values, so they
 * reflect the last paint. The final list item is not part of the scrolled run: it is always drawn
 * after the visible rows, is never highlighted, and can be selected only through an empty-area
 * click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
    public class StyledListView : UserControl
    {
        #region Classes

        /// <summary>
        /// Pairs a font with a text colour; neither can change after construction.
        /// </summary>
        public class ListStyle
        {
            private Font m_font = new Font("Trebuchet", 8.0f, FontStyle.Regular);
            private Color m_color = Color.White;

            public ListStyle(Font f, Color c)
            {
                m_font = f;
                m_color = c;
            }

            public Font Font { get { return m_font; } }
            public Color Color { get { return m_color; } }
        }

        /// <summary>
        /// Looks up the display text in the string table by id when constructed; Width in pixels
        /// sets where headers, cells and grid lines fall.
        /// </summary>
        public class ColumnHeader
        {
            private string m_text = "";
            private int m_width = 10;
            private ListStyle m_style = new ListStyle(new Font("Trebuchet", 8.0f, FontStyle.Bold), Color.Yellow);

            public ColumnHeader(string text_id, int width)
            {
                m_text = ApplicationConfiguration.ApplicationDefinition.StringTable[text_id];
                m_width = width;
            }

            public ColumnHeader(string text_id, int width, ListStyle style)
            {
                m_text = ApplicationConfiguration.ApplicationDefinition.StringTable[text_id];
                m_width = width;
                m_style = style;
            }

            public string Text { get { return m_text; } }
            public int Width { get { return m_width; } }
            public ListStyle Style { get { return m_style; } }
        }

        public class ListItem
        {
            private List<string> m_data = new List<string>();
            public List<string> Data { get { return m_data; } }
            /// <summary>
            /// Per-cell styles keyed by column index; key -1 applies to every column without its
            /// own entry, and the selection style overrides both.
            /// </summary>
            private Dictionary<int, ListStyle> m_styles = new Dictionary<int, ListStyle>();
            public Dictionary<int, ListStyle> Styles { get { return m_styles; } }
            private object m_tag = null;
            public object Tag { get { return m_tag; } set { m_tag = value; } }

            public ListItem()
            {
            }

            public ListItem(string text)
            {
                m_data.Add(text);
            }

            public ListItem(string text, string subitem)
            {
                m_data.Add(text);
                m_data.Add(subitem);
            }

            public ListItem(string text, string subitem, string subitem2)
            {
                m_data.Add(text);
                m_data.Add(subitem);
                m_data.Add(subitem2);
            }

            public ListItem(string text, string subitem, string subitem2, string subitem3)
            {
                m_data.Add(text);
                m_data.Add(subitem);
                m_data.Add(subitem2);
                m_data.Add(subitem3);
            }
        }

        #endregion

        #region Properties

        private List<ListItem> m_list_items = new List<ListItem>();
        public List<ListItem> ListItems { get { return m_list_items; } }

        private List<ColumnHeader> m_column_headers = new List<ColumnHeader>();
        public List<ColumnHeader> ColumnHeaders { get { return m_column_headers; } }

        private ListStyle m_normal_style = new ListStyle(new Font("Trebuchet", 8.0f, FontStyle.Regular), Color.White);
        public ListStyle NormalRowStyle { get { return m_normal_style; } }

        private ListStyle m_alternate_style = new ListStyle(new Font("Trebuchet", 8.0f, FontStyle.Regular), Color.LightGray);
        public ListStyle AlternateRowStyle { get { return m_alternate_style; } }

        /// <summary>
        /// Cached background bitmap; it is cleared on resize and when a scroll bar is attached, and
        /// rebuilt on the next paint.
        /// </summary>
        private Image m_bg_image = null;
        private int m_left_margin = 2;
        public int LeftMargin { get { return m_left_margin; } set { m_left_margin = value; } }

        private int m_right_margin = 2;
        public int RightMargin { get { return m_right_margin; } set { m_right_margin = value; } }

        private int m_top_margin = 2;
        public int TopMargin { get { return m_top_margin; } set { m_top_margin = value; } }

        private int m_bottom_margin = 2;
        public int BottomMargin { get { return m_bottom_margin; } set { m_bottom_margin = value; } }

        private bool m_draw_grid_lines = true;
        public bool DrawGridLines { get { return m_draw_grid_lines; } set { m_draw_grid_lines = value; } }

        private Color m_header_separator_color = Color.White;
        public Color HeaderSeparatorColor { get { return m_header_separator_color; } set { m_header_separator_color = value; } }

        private Color m_vertical_gridline_color = Color.LightGray;
        public Color VerticalGridLineColor { get { return m_vertical_gridline_color; } set { m_vertical_gridline_color = value; } }

        private Color m_horizontal_gridline_color = Color.LightGray;
        public Color HorizontalGridLineColor { get { return m_horizontal_gridline_color; } set { m_horizontal_gridline_color = value; } }

        /// <summary>
        /// Index of the list item shown in the first scrolled row.
        /// </summary>
        private int m_first_item_index = 0;
        /// <summary>
        /// Number of scrolled rows drawn in the last paint, not counting the final pinned item.
        /// </summary>
        private int m_rows_in_view = 0;

        private StyledScrollBar m_scroll_bar = null;

        private int m_selected_index = -1;
        public int SelectedIndex { get { return m_selected_index; } set { m_selected_index = value; Invalidate(true); } }

        private ListStyle m_selection_style = new ListStyle(new Font("Trebuchet", 8.0f, FontStyle.Bold), Color.Black);
        public ListStyle SelectionStyle { get { return m_selection_style; } set { m_selection_style = value; } }

        private bool m_clear_selection_on_empty_click = false;
        public bool ClearSelectionOnEmptyClick { get { return m_clear_selection_on_empty_click; } set { m_clear_selection_on_empty_click = value; } }

        public event EventHandler SelectionChanged;

        public ListItem SelectedItem {
            get {
                if (m_selected_index < 0 || m_selected_index >= m_list_items.Count) return null;
                return m_list_items[m_selected_index];
            }
        }

        /// <summary>
        /// One entry per scrolled row drawn in the last paint: X holds the row's top y and Y its
        /// bottom y, and entry i stands for item m_first_item_index + i.
        /// </summary>
        private List<Point> m_row_positions = new List<Point>();

        private IComparer<ListItem> m_list_item_sorter = null;
        public IComparer<ListItem> ItemSorter { get { return m_list_item_sorter; } set { m_list_item_sorter = value; } }

        #endregion

        public StyledListView()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        private void DrawBackground(Graphics g)
        {
            // Drawing is skipped at zero size because a Bitmap cannot be created with a zero
            // dimension.
            if (Width == 0 || Height == 0) return;
            if (m_bg_image == null) {
                m_bg_image = new Bitmap(Width, Height);
                using (Graphics gb = Graphics.FromImage(m_bg_image)) {
                    using (Brush gradient_brush = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Color.Black, Color.DarkGray, LinearGradientMode.Vertical)) {
                        using (Brush fill_brush = new SolidBrush(Color.FromArgb(255, 250, 156))) {
                            gb.FillRectangle(fill_brush, 0, 0, Width, Height);
                        }
                        // With a scroll bar attached, the rounded fill extends past the right
                        // edge, so its right-hand rounded corners fall outside the bitmap.
                        int w = m_scroll_bar == null ? Width - 1 : Width+20;
                        AdvancedDrawingLibrary.FillRoundRectangle(gb, gradient_brush, new Rectangle(0, 0, w, Height - 1), 4);
                    }
                }
                BackgroundImage = m_bg_image;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            m_bg_image = null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawBackground(e.Graphics);
            // The order matters: rows start below the header separator, and SetScrollEnablers runs
            // last because it reads the row count that DrawListItems sets.
            int hdr_b = DrawColumnHeaders(e.Graphics);
            DrawVerticalGrid(e.Graphics);
            DrawListItems(e.Graphics, hdr_b);
            SetScrollEnablers();
        }

        private void DrawListItems(Graphics g, int top)
        {
            m_rows_in_view = 0;
            m_row_positions.Clear();
            int row_height = 0;
            // The loop stops before the final item; for example, with 5 items and first index 0 it
            // draws items 0 to 3 as scrolled rows, then draws item 4 below them.
            if (m_list_items.Count > 1) {
                for (int i = m_first_item_index; i < m_list_items.Count - 1; i++) {
                    int row_bottom = DrawListItem(g, i - m_first_item_index, m_list_items[i], top, i, false);
                    // row_height is the height of the row just drawn, used as the estimate for whether the
                    // next one fits.
                    row_height = row_bottom - top;
                    top = row_bottom;
                    m_rows_in_view = i - m_first_item_index+1;
                    // Stops once the space left is smaller than the row just drawn; for example,
                    // with Height 200, a row height of 18 and top at 190, 190 > 182 ends the loop.
                    if (top > Height - row_height) {
                        break;
                    }
                }
            }
            if (m_list_items.Count > 0) {
                // The pinned final item is passed idx -1, and since -1 % 2 is -1 it gets the
                // alternate style; list_index -1 keeps it from being highlighted, and dontAdd
                // leaves it out of the hit-test spans.
                DrawListItem(g, -1, m_list_items[m_list_items.Count - 1], top, -1, true);
            }
        }

        private int DrawListItem(Graphics g, int idx, ListItem item, int top, int list_index, bool dontAdd)
        {
            int col_left = 0;
            top += m_top_margin;
            // idx is the on-screen row position, so striping follows screen rows; scrolling by one
            // swaps the stripe colour of every item.
            ListStyle ls = idx % 2 == 0 ? m_normal_style : m_alternate_style;
            int col = 0;
            int h = 0;
            foreach (var hdr in m_column_headers) {
                // Missing, null or empty cells draw nothing, but the column still advances.
                if (col < item.Data.Count && item.Data[col] != null && item.Data[col].Length > 0) {
                    string item_text = item.Data[col];
                    // col_left holds the running left x of the current column.
                    int l = col_left + m_left_margin;
                    int r = col_left + hdr.Width - m_right_margin;
                    ListStyle this_style = ls;
                    if (list_index >= 0 && list_index == m_selected_index) {
                        this_style = m_selection_style;
                    } else {
                        // Style precedence: selection first, then the cell's own style, then the
                        // item-wide (-1) style, then the row stripe.
                        if (item.Styles.ContainsKey(col)) {
                            this_style = item.Styles[col];
                        } else if (item.Styles.ContainsKey(-1)) {
                            this_style = item.Styles[-1];
                        }
                    }
                    SizeF item_size = g.MeasureString(item_text, this_style.Font);
                    // Characters are removed until the text fits, then the last three are replaced
                    // with "..."; for example, if only "Photogr" of "Photograph" fits, it shows
                    // "Phot...". Text of three characters or fewer is cut without an ellipsis.
                    if (l + item_size.Width > r) {
                        while (l + item_size.Width > r) {
                            item_text = item_text.Substring(0, item_text.Length - 1);
                            item_size = g.MeasureString(item_text, this_style.Font);
                        }
                        if (item_text.Length > 3) {
                            item_text = item_text.Substring(0, item_text.Length - 3);
                            item_text += "...";
                        }
                    }
                    float item_r = l + item_size.Width > r ? r : l + item_size.Width;
                    if (list_index >= 0 && list_index == m_selected_index) {
                        // The selection highlight runs from the cell's left edge to the full
                        // control width.
                        g.FillRectangle(Brushes.Orange, new RectangleF(l, top, Width, item_size.Height));
                    }
                    g.DrawString(item_text, this_style.Font, new SolidBrush(this_style.Color), new RectangleF(l, top, Width, item_size.Height));
                    // The row height is the tallest drawn cell; a row whose cells are all empty
                    // keeps h at 0 and gets no grid line.
                    h = Math.Max(h, (int)item_size.Height);
                }
                col_left += hdr.Width;
                col++;
            }
            // top already includes the top margin; for example, a row starting at 30 with 2-pixel
            // margins and h 15 draws text at 32 and returns 49.
            int max_h = top + h + m_bottom_margin;
            if (h > 0 && m_draw_grid_lines) {
                Pen p = new Pen(m_horizontal_gridline_color, 1.0f);
                g.DrawLine(p, 0, max_h, Width, max_h);
            }
            // The span starts after the top margin, so clicks in the margin gap between rows hit
            // no row.
            if (!dontAdd) m_row_positions.Add(new Point(top, max_h));
            return max_h;
        }

        /// <summary>
        /// Returns the y where rows start: the separator sits at the tallest header height plus the
        /// top and bottom margins, and rows begin one more bottom margin below it. For example,
        /// headers 14 high give a separator at 18 and rows at 20.
        /// </summary>
        private int DrawColumnHeaders(Graphics g)
        {
            int l = 0;
            int t = m_top_margin;
            int v = 0;
            foreach (var hdr in m_column_headers) {
                int x = l + m_left_margin;
                g.DrawString(hdr.Text, hdr.Style.Font, new SolidBrush(hdr.Style.Color), x, t);
                SizeF size = g.MeasureString(hdr.Text, hdr.Style.Font);
                v = Math.Max(v, (int)size.Height);
                l += hdr.Width;
            }
            v += m_top_margin;
            v += m_bottom_margin;
            g.DrawLine(new Pen(m_header_separator_color, 2.0f), 0, v, Width, v);
            return v+m_bottom_margin;
        }

        /// <summary>
        /// A grid line is drawn at each column's right edge, running the full height through the
        /// header.
        /// </summary>
        private void DrawVerticalGrid(Graphics g)
        {
            Pen p = new Pen(m_vertical_gridline_color, 1.0f);
            int l = 0;
            foreach (var hdr in m_column_headers) {
                l += hdr.Width;
                g.DrawLine(p, l, 0, l, Height);
            }
        }

        #region Scrolling

        private void SetScrollEnablers()
        {
            if (m_scroll_bar != null) {
                bool up = m_first_item_index > 0;
                // Down stays enabled while scrolled rows remain below the view, not counting the
                // pinned final item.
                bool down = m_first_item_index + m_rows_in_view < m_list_items.Count - 1;
                m_scroll_bar.SetScrollEnabler(up, down);
            }
        }

        /// <summary>
        /// Attaches the bar's scroll events and drops the cached background, because the background
        /// shape depends on whether a bar is present.
        /// </summary>
        public void SetScrollBar(StyledScrollBar bar)
        {
            m_scroll_bar = bar;
            m_scroll_bar.ScrollUp += new EventHandler(m_scroll_bar_ScrollUp);
            m_scroll_bar.ScrollDown += new EventHandler(m_scroll_bar_ScrollDown);
            m_bg_image = null;
            Invalidate(true);
        }

        void m_scroll_bar_ScrollDown(object sender, EventArgs e)
        {
            ScrollDown();
        }

        void m_scroll_bar_ScrollUp(object sender, EventArgs e)
        {
            ScrollUp();
        }

        public void ScrollUp()
        {
            if (m_first_item_index > 0) {
                m_first_item_index--;
                Invalidate(true);
            }
        }

        public void ScrollDown()
        {
            if (m_rows_in_view == -1) return;
            // For example, with 10 items, first index 0 and 6 rows in view, last_index is 6; since
            // 6 < 9, the view scrolls.
            int last_index = m_first_item_index + m_rows_in_view;
            if (last_index < m_list_items.Count - 1) {
                m_first_item_index++;
                Invalidate(true);
            }
        }

        #endregion

        private void OnSelectionChanged()
        {
            if (SelectionChanged != null) {
                SelectionChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Hit-tests the click against the row spans from the last paint. Strict comparisons mean
        /// boundary pixels miss. A row whose bottom lies below the control scrolls the view by one.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int list_idx = -1;
            bool scroll = false;
            for (int i = 0; i < m_row_positions.Count; i++) {
                if (e.Y > m_row_positions[i].X && e.Y < m_row_positions[i].Y) {
                    list_idx = i;
                    scroll = m_row_positions[i].Y > Height;
                    break;
                }
            }
            int prev = SelectedIndex;
            if (list_idx > -1) {
                int first_visible_index = m_first_item_index;
                if (scroll) {
                    m_first_item_index++;
                }
                // Uses the first index captured before any scroll, so the selection lands on the
                // clicked item.
                SelectedIndex = first_visible_index + list_idx;
            } else if (m_clear_selection_on_empty_click) {
                SelectedIndex = -1;
            } else {
                // A click outside every row selects the pinned final item when clearing is off.
                if (m_list_items.Count >= 1) {
                    SelectedIndex = m_list_items.Count-1;
                }
            }
            // The SelectedIndex setter only repaints; SelectionChanged is raised here, and only
            // when the index actually changed.
            if (prev != m_selected_index) {
                OnSelectionChanged();
            }
        }

        /// <summary>
        /// Reorders the items in place; SelectedIndex is not adjusted, so it then refers to
        /// whatever item sits at that position.
        /// </summary>
        public void Sort()
        {
            if (m_list_item_sorter != null) {
                m_list_items.Sort(m_list_item_sorter);
                Invalidate(true);
            }
        }
    }
}
