using System;
using System.Drawing;
using System.Windows.Forms;

namespace UIControls.StyledControls
{
    /// <summary>
    /// Thin scroll bar for StyledListView: an up arrow at the top and a down arrow at the bottom,
    /// each a square as wide as the bar. It keeps no position of its own; a click on an enabled
    /// arrow raises ScrollUp or ScrollDown and the list moves itself, then reports back through
    /// SetScrollEnabler which arrows still apply.
    /// </summary>
    public class StyledScrollBar : UserControl
    {
        private bool m_up_enabled = false;
        private bool m_down_enabled = false;

        public event EventHandler ScrollUp;
        public event EventHandler ScrollDown;

        public StyledScrollBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Repaints only when an arrow's state changes, since the list calls this on every paint.
        /// </summary>
        public void SetScrollEnabler(bool up, bool down)
        {
            if (up != m_up_enabled || down != m_down_enabled)
            {
                m_up_enabled = up;
                m_down_enabled = down;
                Invalidate();
            }
        }

        private Rectangle UpRect
        {
            get { return new Rectangle(0, 0, Width, Math.Min(Width, Height / 2)); }
        }

        private Rectangle DownRect
        {
            get { int h = Math.Min(Width, Height / 2); return new Rectangle(0, Height - h, Width, h); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawArrow(e.Graphics, UpRect, true, m_up_enabled);
            DrawArrow(e.Graphics, DownRect, false, m_down_enabled);
        }

        private void DrawArrow(Graphics g, Rectangle r, bool up, bool enabled)
        {
            int cx = r.Left + r.Width / 2;
            int half = Math.Max(2, r.Width / 4);
            int tip = up ? r.Top + r.Height / 2 - half / 2 : r.Top + r.Height / 2 + half / 2;
            int baseY = up ? tip + half : tip - half;
            Point[] pts = { new Point(cx - half, baseY), new Point(cx + half, baseY), new Point(cx, tip) };
            g.FillPolygon(enabled ? Brushes.White : Brushes.DimGray, pts);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left)
                return;
            if (UpRect.Contains(e.Location) && m_up_enabled && ScrollUp != null)
                ScrollUp(this, EventArgs.Empty);
            else if (DownRect.Contains(e.Location) && m_down_enabled && ScrollDown != null)
                ScrollDown(this, EventArgs.Empty);
        }
    }
}
