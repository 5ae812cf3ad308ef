/*
 * A user control that paints a vertical list of video thumbnails with titles, showing either a
 * most-recently-used (MRU) list or a featured list fetched on a worker thread. The constructor
 * loads the MRU list at once, chooses MRU mode when it has entries, and starts the worker, while a
 * 500 ms timer polls until the worker has stored its list and then repaints. Each paint rebuilds
 * the state the mouse handlers read: the mode-switch label rectangle, one hit rectangle per
 * visible video, the scroll button rectangles and their enabled flags. Mouse moves set the cursor,
 * tooltips and scroll hover images; left clicks open a video, switch modes or scroll by one; right
 * clicks open a context menu for the video.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UIControls
{
    public class UploadedVideoList : UserControl
    {

        #region Private Data Structures

        /// <summary>
        /// Selects which list OnPaint, the hit test and the click handlers index into: m_videos for
        /// FeaturedVideos, m_mru_list for MRU.
        /// </summary>
        private enum Mode
        {
            FeaturedVideos,
            MRU
        }

        #endregion

        #region Private Data

        /// <summary>
        /// Polls every 500 ms from construction until the worker thread has stored m_videos.
        /// </summary>
        private Timer tmrRedrawOnFind;


        private Mode m_mode = Mode.FeaturedVideos;

        /// <summary>
        /// Stays null until FindVideoThread assigns it, so null means the featured fetch is still
        /// pending; the timer and PaintBackground both test for that.
        /// </summary>
        private List<Solvavio.VideoFinder.IFoundVideo> m_videos = null;
        private List<Solvavio.VideoFinder.IFoundVideo> m_mru_list = null;
        private Image m_background_image = null;

        /// <summary>
        /// Recomputed on every paint by PaintVideos and read by the scroll button drawing and the
        /// mouse handlers.
        /// </summary>
        bool m_scroll_up_enabled = false;
        bool m_scroll_down_enabled = false;
        bool m_scroll_up_mouseover = false;
        bool m_scroll_down_mouseover = false;
        /// <summary>
        /// Size of the scroll button images, used to centre them and to build their hit rectangles.
        /// </summary>
        private int m_scroll_width = 197;
        private int m_scroll_height = 19;
        private Image m_default_up = null;
        private Image m_default_down = null;
        private Image m_disabled_up = null;
        private Image m_disabled_down = null;
        private Image m_hover_up = null;
        private Image m_hover_down = null;

        /// <summary>
        /// Start as 1x1 placeholders and are replaced with the real button bounds on the first
        /// paint that draws the buttons.
        /// </summary>
        private Rectangle m_scroll_up_ht_rect = new Rectangle(0, 0, 1, 1);
        private Rectangle m_scroll_down_ht_rect = new Rectangle(0, 0, 1, 1);

        /// <summary>
        /// Starts as a value that differs from the empty string, so the first SetToolTip call is
        /// always processed.
        /// </summary>
        private string m_last_tooltip = "#######";

        /// <summary>
        /// One rectangle per visible video, in drawing order; index i matches video
        /// m_first_video_in_view + i of the active list.
        /// </summary>
        private List<Rectangle> m_hit_rects = new List<Rectangle>();

        /// <summary>
        /// Index in the active list of the top visible video; scrolling moves it by one and
        /// switching modes resets it to 0.
        /// </summary>
        private int m_first_video_in_view = 0;
        private int m_videos_in_view = 0;

        /// <summary>
        /// Kept outside the client area whenever the mode selector is not drawn, so mouse tests
        /// against it do not match.
        /// </summary>
        Rectangle m_mode_switch_rect = new Rectangle(-2, -2, 1, 1);

        #endregion

        public UploadedVideoList()
        {
            InitializeComponent();
            
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);

            // Loaded on the calling thread before the worker starts; a non-empty MRU list makes
            // MRU the starting mode.
            m_mru_list = Solvavio.VideoFinder.VideoFinderManager.MRUVideoFinder.GetVideosForUser("", -1);
            if (m_mru_list.Count > 0)
            {
                m_mode = Mode.MRU;
            }

            // Starts the featured fetch; the timer enabled in InitializeComponent picks up the
            // result.
            FindVideo();
        }

        #region Video Finding Routines

        /// <summary>
        /// Called in background thread
        /// Fetches the featured videos
        /// </summary>
        private void FindVideoThread()
        {
            // Requests 10 featured videos; assigning a non-null list is the signal the timer's
            // tick waits for.
            m_videos = Solvavio.VideoFinder.VideoFinderManager.SelectedVideoFinder.GetTubeWizFeaturedVideos(10);
        }

        /// <summary>
        /// called to kick off thread
        /// </summary>
        private void FindVideo()
        {
            // A plain thread is used, so the constructor returns at once and the control can paint
            // while the fetch runs.
            System.Threading.Thread worker_thread = new System.Threading.Thread(FindVideoThread);
            worker_thread.Name = "Video Finder Thread";
            worker_thread.Start();
        }

        #endregion

        #region redraw on find

        /// <summary>
        /// Called on main thread when looking for a featured video
        /// need to see a random set of videos when we first start
        /// </summary>
        private void tmrRedrawOnFind_Tick(object sender, EventArgs e)
        {
            // A null list means the worker has not finished, so the timer keeps ticking and
            // nothing is repainted yet.
            if (m_videos != null)
            {
                //stop polling
                tmrRedrawOnFind.Enabled = false;

                // An empty featured result switches to MRU mode so the control does not open on an
                // empty list.
                if (m_videos.Count == 0)
                {
                    //slam to mru view
                    m_mode = Mode.MRU;
                }

                Invalidate(true);
            }
        }

        #endregion


        #region Painting Routines

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Picks the list once, before the paint steps, so the videos drawn here are the list
            // the hit rectangles refer to.
            List<Solvavio.VideoFinder.IFoundVideo> active_video_list = m_mode == Mode.MRU ? m_mru_list : m_videos;
            // Resets the switch rectangle so a paint that skips the selector leaves no stale
            // clickable label behind.
            m_mode_switch_rect = new Rectangle(-2, -2, 1, 1);

            // The selector, videos and scroll buttons are drawn only when PaintBackground reports
            // that a list has data; otherwise only the solid fill shows.
            if (PaintBackground(e.Graphics))
            {
                PaintModeSelector(e.Graphics);

                PaintVideos(e.Graphics, active_video_list);

                PaintScrollButtons(e.Graphics);
            }
        }

        /// <summary>
        /// Right now there are two modes of displaying uploaded videos.  
        /// Featured Videos and MRU.  We let the user select between the two
        /// modes.
        /// </summary>
        private void PaintModeSelector(Graphics g)
        {
            string fv_string = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_FEATURED_VIDEOS"];
            string mru_string = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MRU_VIDEOS"];

            Font normal_font = new Font("Trebuchet", 10f, FontStyle.Bold);
            Font hilite_font = new Font("Trebuchet", 10f, FontStyle.Bold | FontStyle.Underline);

            SizeF fv_size = g.MeasureString(fv_string, normal_font);
            SizeF mru_size = g.MeasureString(mru_string, normal_font);

            int internal_space = 10;
            int line_width = 2;

            // Width of both labels plus a 10-pixel gap on each side of a 2-pixel divider; used
            // only to centre the pair.
            int total_width = (int)fv_size.Width + internal_space * 2 + line_width + (int)mru_size.Width;
            int total_height_int = (int)Math.Ceiling(Math.Max(fv_size.Height, mru_size.Height));

            int left = ((this.Width - total_width) / 2) - 2; //2 seems to give the proper result

            Color selected_color = Color.White;
            Color unselected_color = Color.FromArgb(102, 102, 102);

            // The label for the mode not on show is drawn white and underlined as a link; the
            // current mode's label is gray.
            Brush fv_brush = (m_mode == Mode.MRU) ? new SolidBrush(selected_color) : new SolidBrush(unselected_color);
            Brush mru_brush = (m_mode == Mode.FeaturedVideos) ? new SolidBrush(selected_color) : new SolidBrush(unselected_color);

            Font fv_font = (m_mode == Mode.MRU) ? hilite_font : normal_font;
            Font mru_font = (m_mode == Mode.FeaturedVideos) ? hilite_font : normal_font;

            int top = 4;

            // Featured text uses its own font and brush, which are keyed to the other mode.
            g.DrawString(fv_string, fv_font, fv_brush, left, top);
            // Only the label for the other mode becomes clickable: its measured bounds are stored
            // as the switch rectangle that OnMouseMove and OnMouseUp test.
            if (m_mode == Mode.MRU)
            {
                m_mode_switch_rect = new Rectangle(left, top, (int)fv_size.Width, (int)fv_size.Height);
            }

            // Moves past the first label, the gap and the divider width, then draws the divider at
            // that x before adding the second gap.
            left += (int)fv_size.Width;
            left += internal_space;

            left += line_width;

            Pen line_pen = new Pen(unselected_color);
            g.DrawLine(line_pen, left, top, left, top + total_height_int);

            left += internal_space;

            g.DrawString(mru_string, mru_font, mru_brush, left, top);
            if (m_mode == Mode.FeaturedVideos)
            {
                m_mode_switch_rect = new Rectangle(left, top, (int)mru_size.Width, (int)mru_size.Height);
            }
            
        }

        private bool PaintBackground(Graphics g)
        {
            // Despite the flag's name, the image background is drawn and true is returned as soon
            // as either list has data: a non-empty MRU list or any fetched featured list, even an
            // empty one.
            bool show_background = true;

            if (m_mru_list.Count > 0)
            {
                show_background = false;
            }
            else if (m_videos != null)
            {
                show_background = false;
            }

            //paint a background color 
            SolidBrush b_brush = new SolidBrush(Color.FromArgb(255, 250, 156));
            // The solid fill is always drawn, so a waiting control with no data still shows a
            // plain colored area.
            g.FillRectangle(b_brush, ClientRectangle);

            if (!show_background)
            {
                if (m_background_image == null)
                {
                    // Loaded on first use and cached for later paints.
                    m_background_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.UploadedVideoControl.background.bmp");
                }

                g.DrawImageUnscaled(m_background_image, 0, 0);
            }

            // True when the image was drawn, which tells OnPaint to draw the rest of the control.
            return !show_background;
        }

        private void PaintVideos(Graphics g, List<Solvavio.VideoFinder.IFoundVideo> videos)
        {
            // Hit rectangles and scroll flags are cleared first, so an empty or null list leaves
            // no clickable videos and both scroll buttons disabled.
            m_videos_in_view = 0;
            m_hit_rects.Clear();

            m_scroll_up_enabled = false;
            m_scroll_down_enabled = false;

            if (videos == null || videos.Count == 0)
            {
                return;
            }

            // Videos start 54 pixels down, below the mode selector and the up scroll button at y
            // 30.
            int top = 54; 

            // Draws at most three videos from m_first_video_in_view; each PaintVideo call returns
            // the y where the next one starts.
            for (int i = m_first_video_in_view; i < videos.Count && m_videos_in_view < 3; i++)
            {
                top = PaintVideo(g, videos[i], top);
                ++m_videos_in_view;
            }


            // For example, 5 videos with first index 2 draws videos 2, 3 and 4: up is enabled
            // because 2 > 0, down is disabled because 2 + 3 is not below 5.
            m_scroll_up_enabled = (m_first_video_in_view > 0);
            m_scroll_down_enabled = (m_first_video_in_view + m_videos_in_view) < videos.Count;
        }

        private int PaintVideo(Graphics g, Solvavio.VideoFinder.IFoundVideo video, int top)
        {
            //calc width of thumbnail
            int desired_width = this.Width * 7 / 9;
            // Thumbnail width is 7/9 of the control width, with a 4:3 default height; at the
            // default width of 118 that is 91 by 68 pixels.
            int height = (desired_width * 3) / 4;
            if (video.Thumbnail != null)
            {
                // With a thumbnail the height follows its aspect ratio instead: a 120x90 image
                // gives a ratio of 0.75 and, at width 91, a height of 68.
                double w_h_ratio = (double)video.Thumbnail.Height / (double)video.Thumbnail.Width;
                height = (int)(desired_width * w_h_ratio);
            }

            //create new bitmap
            Bitmap thumbnail = new Bitmap(desired_width, height);
            using (Graphics gr = Graphics.FromImage(thumbnail))
            {
                if (video.Thumbnail != null)
                {
                    // The image is scaled into the new bitmap so it fits the computed width and
                    // height.
                    gr.DrawImage(video.Thumbnail, 0, 0, desired_width, height);
                }
                else
                {
                    //draw the empty box
                    gr.FillRectangle(Brushes.Silver, 0, 0, desired_width, height);
                    // Without a thumbnail a silver box with a border and a centred question mark
                    // is drawn instead.
                    gr.DrawRectangle(Pens.Black, 0, 0, desired_width - 1, height - 1);

                    string text = "?";
                    Font placeholder_font = new Font("Trebuchet", 18f, FontStyle.Bold);
                    SizeF text_size = gr.MeasureString(text, placeholder_font);
                    int offset_y = (height - (int)text_size.Height) / 2;
                    int offset_x = (desired_width - (int)text_size.Width) / 2;

                    gr.DrawString(text, placeholder_font, Brushes.Black, offset_x, offset_y);
                }
            }
            
            // Centres the thumbnail horizontally; at width 118 the left edge is (118 - 91) / 2 =
            // 13.
            int left = (this.Width - desired_width) / 2;

            g.DrawImage(thumbnail, left, top);
            // The rectangle covers only the thumbnail, so the title text below it is not
            // clickable.
            m_hit_rects.Add(new Rectangle(left, top, desired_width, height));

            top += height;

            //draw description for this video
            string desc = video.Title;
            Font desc_f = new Font("Trebuchet", 10f, FontStyle.Regular);

            SizeF desc_size = g.MeasureString(desc, desc_f);
            // Drops one character at a time from the end of the title until it fits within the
            // control width less 8 pixels.
            while (desc_size.Width > (this.Width - 8))
            {
                desc = desc.Substring(0, desc.Length - 1);
                desc_size = g.MeasureString(desc, desc_f);
            }

            int desc_x = (this.Width - (int)desc_size.Width) / 2;
            Brush desc_brush = new SolidBrush(Color.FromArgb(102, 102, 102));
            g.DrawString(desc, desc_f, desc_brush, desc_x, top);

            // Returns the y just below the title plus a 4-pixel gap, where the next video starts.
            top += (int)desc_size.Height;
            top += 4;

            return top;
        }

        private void PaintScrollButtons(Graphics g)
        {
            // All six button images are loaded together on the first paint; checking one field is
            // enough because they are set as a group.
            if (m_default_up == null)
            {
                m_default_up = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Up.normal.bmp");
                m_disabled_up = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Up.disabled.bmp");
                m_hover_up = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Up.hover.bmp");

                m_default_down = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Down.normal.bmp");
                m_disabled_down = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Down.disabled.bmp");
                m_hover_down = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.Buttons.ScrollButtons.UploadedVideoList.Down.hover.bmp");
            }

            // A disabled button always shows the disabled image; an enabled one shows the hover
            // image only while the mouse is over it.
            Image up_img = (m_scroll_up_enabled) ? (m_scroll_up_mouseover) ? m_hover_up : m_default_up : m_disabled_up;
            Image down_img = (m_scroll_down_enabled) ? (m_scroll_down_mouseover) ? m_hover_down : m_default_down : m_disabled_down;

            // Centres the 197-pixel images; at the default width of 118, (118 - 197) / 2 gives
            // -39, so they overhang both edges equally.
            int left = (this.Width - m_scroll_width) / 2;

            g.DrawImageUnscaled(up_img, left, 30);

            // The down button sits 4 pixels above the bottom edge; at height 154 its top is 154 -
            // 4 - 19 = 131.
            int down_top = this.Height - 4 - m_scroll_height;
            g.DrawImageUnscaled(down_img, left, down_top);

            // These rectangles are the only bounds the mouse handlers use for the buttons, so they
            // are refreshed on every paint.
            m_scroll_up_ht_rect = new Rectangle(left, 30, m_scroll_width, m_scroll_height);
            m_scroll_down_ht_rect = new Rectangle(left, down_top, m_scroll_width, m_scroll_height);
        }

        private void SetToolTip(string desc)
        {
            // Skips work when the text equals the last shown tooltip, so repeated mouse moves over
            // one item do not re-show it.
            if (string.Compare(m_last_tooltip, desc, false) != 0)
            {
                //if we have no description, default to the vboxes
                bool show_tooltip = true;
                // An empty description is replaced by help text looked up for the current mode,
                // keyed as community for featured videos and personal for MRU.
                if (desc.Length == 0)
                {
                    string desired_context = (m_mode == Mode.FeaturedVideos) ? "community" : "personal";
                    desc = UIControls.HelpSystem.OnScreenHelpManager.LookupTooltip("videobox", desired_context);

                    // The looked-up text may equal the tooltip already showing, in which case it
                    // is not shown again.
                    show_tooltip = (string.Compare(desc, m_last_tooltip, false) != 0);
                }

                if (show_tooltip)
                {
                    m_last_tooltip = desc;
                    UIControls.HelpSystem.CustomTooltipManager.ImmediateShowTooltip(this, desc, "");
                }
            }
        }

        #endregion

        #region Mouse Interaction

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            bool scroll_up_mouseover = false;
            bool scroll_down_mouseover = false;

            // Videos are tested first, so a video that overlaps another region takes priority.
            int video_hit = HitTestVideo(e.X, e.Y);

            if (video_hit > -1)
            {
                Cursor = Cursors.Hand;

                // The hit index is into the active list, which is why the list is chosen by mode
                // here.
                switch (m_mode)
                {
                    case Mode.FeaturedVideos:
                        SetToolTip(m_videos[video_hit].Description);
                        break;
                    case Mode.MRU:
                        SetToolTip(m_mru_list[video_hit].Description);
                        break;
                }
            } 
            
            else if (m_mode_switch_rect.Contains(e.X, e.Y))
            {
                Cursor = Cursors.Hand;
                SetToolTip("");
            }
            else if (m_scroll_up_ht_rect.Contains(e.X, e.Y))
            {
                // Hovering a disabled button gets the default cursor and no hover state.
                if (m_scroll_up_enabled)
                {
                    scroll_up_mouseover = true;
                    Cursor = Cursors.Hand;
                }
                else
                {
                    Cursor = Cursors.Default;
                }
            }
            else if (m_scroll_down_ht_rect.Contains(e.X, e.Y))
            {
                if (m_scroll_down_enabled)
                {
                    scroll_down_mouseover = true;
                    Cursor = Cursors.Hand;
                }
                else
                {
                    Cursor = Cursors.Default;
                }
            }
            else
            {
                Cursor = Cursors.Default;
                SetToolTip("");
            }
            
            // Repaints only when a hover flag changes, not on every mouse move, so the hover image
            // switches without constant redraws.
            if (scroll_down_mouseover != m_scroll_down_mouseover ||
                scroll_up_mouseover != m_scroll_up_mouseover)
            {
                m_scroll_down_mouseover = scroll_down_mouseover;
                m_scroll_up_mouseover = scroll_up_mouseover;
                Invalidate(true);
            }
        }


        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Entering or leaving the control resets the cursor, which OnMouseMove may have left
            // as a hand.
            Cursor = Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
        }

        private int HitTestVideo(int x, int y)
        {
            int hit = -1;

            for (int i = 0; i < m_hit_rects.Count; i++)
            {
                if (m_hit_rects[i].Contains(x, y))
                {
                    // Converts the position among visible videos to an index in the active list;
                    // with first index 2, a hit in the second rectangle returns 3.
                    hit = i + m_first_video_in_view;
                    break;
                }
            }

            return hit;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Right)
            {
                //check for a video hit
                int hit_video = HitTestVideo(e.X, e.Y);

                if (hit_video > -1)
                {
                    //it was over a video
                    StyledControls.AdvancedContextMenu mnu = new StyledControls.AdvancedContextMenu("VideoListPopupMenu");
                    // The video is stored in the menu's Tag so the popup and click handlers can
                    // retrieve it.
                    mnu.Tag = (m_mode == Mode.MRU) ? m_mru_list[hit_video] : m_videos[hit_video];
                    mnu.AdvancedPopup += new StyledControls.AdvancedContextMenuDelegate(mnu_AdvancedPopup);
                    mnu.AdvancedClick += new StyledControls.AdvancedContextMenuDelegate(mnu_AdvancedClick);
                    mnu.Show(Cursor.Position.X, Cursor.Position.Y);
                }
            }
            else if (e.Button == MouseButtons.Left)
            {
                //check the video hit test one more time
                Point mouse_loc = PointToClient(Cursor.Position);
                // The hit test uses the current cursor position converted to client coordinates
                // rather than the event coordinates.
                int hit_video = HitTestVideo(mouse_loc.X, mouse_loc.Y);

                if (hit_video > -1)
                {
                    //it was over a video
                    Solvavio.VideoFinder.IFoundVideo video = (m_mode == Mode.FeaturedVideos) ? m_videos[hit_video] : m_mru_list[hit_video];

                    //we launch the local path with priority over the url
                    System.Diagnostics.ProcessStartInfo psi = null;

                    // The local path takes priority: a non-empty Path is the only one tried, so
                    // the URL is used only when Path is empty, and nothing launches if the chosen
                    // value fails its check.
                    if (video.Path.Length > 0)
                    {
                        if (IsLocalFile(video.Path))
                        {
                            psi = new System.Diagnostics.ProcessStartInfo(video.Path);
                        }
                    }
                    else if (video.URL.Length > 0)
                    {
                        if (IsWebUrl(video.URL))
                        {
                            psi = new System.Diagnostics.ProcessStartInfo(video.URL);
                        }
                    }

                    if (psi != null)
                    {
                        try
                        {
                            // Any exception from starting the process is swallowed, so a failed
                            // launch has no visible effect.
                            System.Diagnostics.Process.Start(psi);
                        }
                        catch { }
                    }
                }
                else if (m_mode_switch_rect.Contains(e.X, e.Y))
                {
                    // Switching modes resets the scroll offset to 0, since the other list may have
                    // fewer videos than the current offset.
                    m_mode = (m_mode == Mode.MRU) ? Mode.FeaturedVideos : Mode.MRU;
                    m_first_video_in_view = 0;
                    Invalidate(true);
                }
                else if (m_scroll_up_ht_rect.Contains(e.X, e.Y) && m_scroll_up_enabled)
                {
                    // The scroll flags allow these clicks only when the last paint showed more
                    // videos in that direction, so the offset stays within the list.
                    m_first_video_in_view = Math.Max(0, m_first_video_in_view - 1);
                    Invalidate(true);
                }
                else if (m_scroll_down_ht_rect.Contains(e.X, e.Y) && m_scroll_down_enabled)
                {
                    ++m_first_video_in_view;
                    Invalidate(true);
                }
            }
        }

        private void mnu_AdvancedClick(object sender, ToolStripMenuItem ui_item, Valtania.ResourceManager.MenuItem item)
        {
            StyledControls.AdvancedContextMenu mnu = sender as StyledControls.AdvancedContextMenu;
            Solvavio.VideoFinder.IFoundVideo ifv = mnu.Tag as Solvavio.VideoFinder.IFoundVideo;
            
            System.Diagnostics.ProcessStartInfo psi;
            // The clicked item's ID picks the action; for either ID the value is checked before it
            // is launched, and errors are swallowed.
            switch (item.ID)
            {
                case "LAUNCH_REMOTE":
                    try
                    {
                        if (IsWebUrl(ifv.URL))
                        {
                            psi = new System.Diagnostics.ProcessStartInfo(ifv.URL);
                            System.Diagnostics.Process.Start(psi);
                        }
                    }
                    catch { }
                    break;
                case "LAUNCH_LOCAL":
                    try
                    {
                        if (IsLocalFile(ifv.Path))
                        {
                            psi = new System.Diagnostics.ProcessStartInfo(ifv.Path);
                            System.Diagnostics.Process.Start(psi);
                        }
                    }
                    catch { }
                    break;
            }
        }

        private static bool IsWebUrl(string url)
        {
            Uri uri;
            // Accepts only absolute http and https URIs; a relative value such as one with no
            // scheme fails TryCreate as absolute and returns false.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static bool IsLocalFile(string path)
        {
            try
            {
                // The path must be rooted and must exist; any exception from these checks is
                // treated as not a local file.
                return System.IO.Path.IsPathRooted(path) && System.IO.File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private void mnu_AdvancedPopup(object sender, ToolStripMenuItem ui_item, Valtania.ResourceManager.MenuItem item)
        {
            StyledControls.AdvancedContextMenu mnu = sender as StyledControls.AdvancedContextMenu;
            Solvavio.VideoFinder.IFoundVideo ifv = mnu.Tag as Solvavio.VideoFinder.IFoundVideo;

            // Items are enabled only by whether the field is non-empty; the stricter URL and file
            // checks happen when an item is clicked.
            mnu.ChildByID("LAUNCH_LOCAL").Enabled = (ifv.Path.Length > 0);
            mnu.ChildByID("LAUNCH_REMOTE").Enabled = (ifv.URL.Length > 0);
        }

        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The components container owns the timer, so disposing it also disposes the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Enables the polling timer and sets the default size of 118 by 154 that the layout
        /// numbers in the paint methods assume.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tmrRedrawOnFind = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tmrRedrawOnFind
            // 
            this.tmrRedrawOnFind.Enabled = true;
            this.tmrRedrawOnFind.Interval = 500;
            this.tmrRedrawOnFind.Tick += new System.EventHandler(this.tmrRedrawOnFind_Tick);
            // 
            // UploadedVideoList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "UploadedVideoList";
            this.Size = new System.Drawing.Size(118, 154);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
