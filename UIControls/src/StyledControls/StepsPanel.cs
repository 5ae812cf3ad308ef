/*
 * Paints a pale yellow panel with red connector lines. A horizontal line runs at y=70 out to the
 * right edge of the last label. From the centre of the label at VisibleIndex, a line drops to
 * y=90, runs across to HorizontalOffset, and drops again to y=110. Label bounds are cached from
 * child Labels whenever a control is added or removed. Each property setter repaints the panel.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using Braderio.UIBase;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Imaging;

namespace UIControls.StyledControls
{
    public class StepsPanel : Panel
    {
        private Rectangle[] m_pRectangles = null;
        private int m_nIndex = 0;
        private int m_nOffset = 0;

        public StepsPanel()
        {
            // Double-buffered user painting with a full repaint on resize, so the lines never
            // leave partial redraws.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            try
            {
                Pen redPen = new Pen(Color.FromArgb(161, 18, 18), 3);
                e.Graphics.Clear(Color.FromArgb(255, 250, 156));
                // Before any control is added, LabelBounds is null; the exception from Length is
                // absorbed by the catch, and only the cleared background shows.
                if (LabelBounds.Length > 0)
                {
                    // last label rectangle tells us how far to draw
                    int nWidth = LabelBounds[LabelBounds.Length - 1].Right;
                    e.Graphics.DrawLine(redPen, new Point(0, 70), new Point(nWidth, 70));
                    if (VisibleIndex >= 0 && LabelBounds != null && LabelBounds.Length > VisibleIndex)
                    {
                        // determine the X offset to line up with label X
                        Rectangle pRect = LabelBounds[VisibleIndex];
                        // The centre of the label, e.g. X=40 and Width=50 gives nX=65.
                        int nX = pRect.X + (int)(pRect.Width / 2.0);

                        e.Graphics.DrawLine(redPen, new Point(nX, 70), new Point(nX, 90));
                        // Runs from nX+2 to HorizontalOffset-1, e.g. nX=65 and offset 200 draws x
                        // 67..199 between the two vertical segments.
                        e.Graphics.DrawLine(redPen, new Point(nX + 2, 90), new Point(HorizontalOffset - 1, 90));
                        e.Graphics.DrawLine(redPen, new Point(HorizontalOffset, 90), new Point(HorizontalOffset, 110));
                        
                    }
                }
            }
            catch { }
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            ResetBoundsList();
        }
        protected override void OnControlRemoved(ControlEventArgs e)
        {
            base.OnControlRemoved(e);
            ResetBoundsList();
        }
        public void ResetBoundsList()
        {
            List<Rectangle> pListRects = new List<Rectangle>();
            // Only Labels are kept, in Controls order, so VisibleIndex counts labels, not
            // controls. The bounds are a snapshot: moving a label later has no effect until this
            // runs again.
            for (int i = 0; i < Controls.Count; i++)
            {
                if (Controls[i] is Label)
                    pListRects.Add(Controls[i].Bounds);
            }
            LabelBounds = pListRects.ToArray();
        }

        #region Properties
        public Rectangle[] LabelBounds
        {
            get { return m_pRectangles; }
            set {
                m_pRectangles = value;
                // Invalidate(false) repaints the panel itself but not its child labels.
                Invalidate(false);
            }
        }

        public int VisibleIndex
        {
            get { return m_nIndex; }
            set {
                m_nIndex = value;
                Invalidate(false);
            }
        }

        /// <summary>
        /// The x position of the final vertical drop from y=90 to y=110.
        /// </summary>
        public int HorizontalOffset
        {
            get { return m_nOffset; }
            set { 
                m_nOffset = value;
                Invalidate(false);
            }
        }
        #endregion
    }

}
