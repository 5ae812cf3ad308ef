/*
 * A borderless tooltip window sizes itself to wrapped text and can show a link that opens a help
 * topic. SetTooltip stores the text, help URL and owning control, then resizes the window and
 * clips it to a rounded region. OnPaint draws the fill, the border and the text within the same
 * width used for measuring. A timer that runs from construction polls the pointer and moves the
 * window below the cursor while the cursor stays over the owner; otherwise it closes the window.
 * Because the tick reads the owner, SetTooltip has to supply it first. Each path that closes the
 * window calls CustomTooltipManager.NotifyTooltipWindowClosed with the owner.
 */
using System;
using System.Windows.Forms;
using Braderio.UIBase;
using System.Drawing;
using Braderio.SharedCore;

namespace UIControls.HelpSystem
{
    #region frmCustomTooltip

    public class frmCustomTooltip : Form
    {
        private string m_tooltip = "";
        private string m_help_url = "";
        private int m_text_gap = 2;
        private int m_max_width = 200;
        private Control m_parent = null;
        /// <summary>
        /// True while the pointer is over the window or its link; when a help URL is set, this
        /// stops the timer from moving or closing the window, so the user can reach the link.
        /// </summary>
        private bool m_mouse_in = false;
        /// <summary>
        /// GDI region handle behind the current window shape, kept so it can be deleted when
        /// SetTooltip replaces it and in Dispose.
        /// </summary>
        private IntPtr m_region_handle = IntPtr.Zero;

        public frmCustomTooltip()
        {
            InitializeComponent();
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            cmdMore.Text = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_TOOLTIP_MORE_LINK"];
            cmdMore.Font = new Font("Trebuchet", 10.0f, FontStyle.Bold);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
        }

        private void frmCustomTooltip_MouseEnter(object sender, EventArgs e)
        {
            m_mouse_in = true;
        }

        private void frmCustomTooltip_MouseLeave(object sender, EventArgs e)
        {
            m_mouse_in = false;
        }

        public void SetTooltip(Control parent, string txt, string help_url)
        {
            m_tooltip = txt;
            m_help_url = help_url;
            m_parent = parent;
            Font f = new Font("Trebuchet", 10);
            Rectangle r = new Rectangle(new Point(0, 0), new Size(Math.Min(ClientRectangle.Width - m_text_gap * 2, m_max_width), 1000));
            Graphics g = Graphics.FromHwnd(Handle);
            try {
                // Text wraps at m_max_width, and the gap is then added on each side; for example,
                // a 180x32 measure becomes 184x36, and with the link (14 high) the height becomes
                // 36+14+4 = 54.
                SizeF sz = g.MeasureString(m_tooltip, f, m_max_width);
                sz.Width += m_text_gap * 2;
                sz.Height += m_text_gap * 2;
                if (m_help_url.Length > 0) {
                    cmdMore.Visible = true;
                    sz.Height += cmdMore.Height;
                    sz.Height += 4.0f;
                } else {
                    cmdMore.Visible = false;
                }
                Size = new Size((int)Math.Ceiling(sz.Width), (int)Math.Ceiling(sz.Height));
                // The old region handle is deleted before a new one is created, so repeated
                // SetTooltip calls do not pile up GDI objects.
                if (m_region_handle != IntPtr.Zero) {
                    APICore.DeleteObject(m_region_handle);
                }
                m_region_handle = APICore.CreateRoundRectRgn(0, 0, Size.Width, Size.Height, 4, 4);
                Region = Region.FromHrgn(m_region_handle);
            } finally {
                g.Dispose();
            }
            Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(Brushes.SkyBlue, ClientRectangle);
            // The border rectangle is 2 pixels smaller than the client area so its right and
            // bottom edges stay visible inside the clipped region.
            AdvancedDrawingLibrary.DrawRoundRectangle(e.Graphics, Pens.Black, new Rectangle(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width - 2, ClientRectangle.Height - 2), 4);
            Font f = new Font("Trebuchet", 10);
            e.Graphics.DrawString(m_tooltip, f, Brushes.Black, new RectangleF(m_text_gap, m_text_gap, m_max_width, 1000));
        }

        private void frmCustomTooltip_FormClosed(object sender, FormClosedEventArgs e)
        {
            CustomTooltipManager.NotifyTooltipWindowClosed(m_parent);
        }

        private void cmdMore_MouseEnter(object sender, EventArgs e)
        {
            m_mouse_in = true;
        }

        private void cmdMore_MouseLeave(object sender, EventArgs e)
        {
            m_mouse_in = false;
        }

        /// <summary>
        /// Opens the help topic, then closes the window; any exception from Close is swallowed so
        /// the manager is still notified.
        /// </summary>
        private void cmdMore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            HelpFileIntegration.ShowHelpTopic(sender, m_help_url);
            try {
                Close();
            } catch { 
            }
            CustomTooltipManager.NotifyTooltipWindowClosed(m_parent);
        }

        private void tmrMove_Tick(object sender, EventArgs e)
        {
            // The window is repositioned or closed only when the pointer is outside it or no link
            // is shown.
            if (!m_mouse_in || m_help_url.Length == 0) {
                Control tlc = m_parent.TopLevelControl;
                Point pt = Control.MousePosition;
                // The owner's Location is relative to its own parent, so that parent converts it
                // to screen coordinates for the hit test against MousePosition.
                Point pp = m_parent.Parent.PointToScreen(m_parent.Location);
                Rectangle r = new Rectangle(pp.X, pp.Y, m_parent.Width, m_parent.Height);
                if (!r.Contains(pt)) {
                    try {
                        Close();
                    } catch {
                    }
                    CustomTooltipManager.NotifyTooltipWindowClosed(m_parent);
                } else {
                    // Places the tooltip below the cursor, one cursor height down, so it
                    // does not sit under the pointer.
                    pt.Offset(1, Cursor.Size.Height);
                    Location = pt;
                }
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private LinkLabel cmdMore;
        private Timer tmrMove;

        // This form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
            // The handle is reset to zero after deletion, so a second Dispose call does not delete
            // it again.
            try {
                if (m_region_handle != IntPtr.Zero) {
                    APICore.DeleteObject(m_region_handle);
                    m_region_handle = IntPtr.Zero;
                }
            } catch {
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cmdMore = new System.Windows.Forms.LinkLabel();
            this.tmrMove = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // cmdMore
            // 
            this.cmdMore.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.cmdMore.Font = new System.Drawing.Font("Trebuchet MS", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmdMore.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.cmdMore.LinkColor = System.Drawing.Color.Navy;
            this.cmdMore.Location = new System.Drawing.Point(147, 68);
            this.cmdMore.Name = "cmdMore";
            this.cmdMore.Size = new System.Drawing.Size(100, 14);
            this.cmdMore.TabIndex = 1;
            this.cmdMore.TabStop = true;
            this.cmdMore.Text = "More info...";
            this.cmdMore.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            this.cmdMore.VisitedLinkColor = System.Drawing.Color.Navy;
            this.cmdMore.MouseLeave += new System.EventHandler(this.cmdMore_MouseLeave);
            this.cmdMore.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.cmdMore_LinkClicked);
            this.cmdMore.MouseEnter += new System.EventHandler(this.cmdMore_MouseEnter);
            // 
            // tmrMove
            // 
            this.tmrMove.Enabled = true;
            this.tmrMove.Tick += new System.EventHandler(this.tmrMove_Tick);
            // 
            // frmCustomTooltip
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.SkyBlue;
            this.ClientSize = new System.Drawing.Size(249, 86);
            this.ControlBox = false;
            this.Controls.Add(this.cmdMore);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frmCustomTooltip";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.MouseEnter += new System.EventHandler(this.frmCustomTooltip_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.frmCustomTooltip_MouseLeave);
            this.ResumeLayout(false);

        }
        #endregion
    }

    #endregion
}
