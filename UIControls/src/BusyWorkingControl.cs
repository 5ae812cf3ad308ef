using System;
using System.Drawing;
using System.Windows.Forms;

namespace UIControls
{
    /// <summary>
    /// "Please wait" panel that the wizard lays over its page while a long job runs
    /// (SolvavioWizardBase.SetBusyControlVisibility / SetBusyControlText): the Text centred under
    /// a row of dots that light one after another while the control is visible.
    /// </summary>
    public class BusyWorkingControl : UserControl
    {
        private const int DotCount = 5;
        private Timer m_timer = new Timer();
        private int m_lit = 0;

        public BusyWorkingControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(255, 250, 156);
            Font = new Font("Trebuchet", 10f, FontStyle.Bold);
            m_timer.Interval = 200;
            m_timer.Tick += delegate { m_lit = (m_lit + 1) % DotCount; Invalidate(); };
        }

        /// <summary>
        /// The text shown under the dots (the control's own caption, so it is browsable here).
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; Invalidate(); }
        }

        /// <summary>
        /// The dots only move while the control can be seen.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            m_timer.Enabled = Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int size = 10, gap = 6;
            int left = (Width - (DotCount * size + (DotCount - 1) * gap)) / 2;
            int top = Height / 2 - size - 4;
            for (int i = 0; i < DotCount; i++)
            {
                Brush b = (i == m_lit) ? Brushes.DarkOrange : Brushes.Silver;
                e.Graphics.FillEllipse(b, left + i * (size + gap), top, size, size);
            }
            if (!string.IsNullOrEmpty(Text))
            {
                SizeF sz = e.Graphics.MeasureString(Text, Font);
                using (SolidBrush b = new SolidBrush(ForeColor))
                    e.Graphics.DrawString(Text, Font, b, (Width - sz.Width) / 2, Height / 2 + 4);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
