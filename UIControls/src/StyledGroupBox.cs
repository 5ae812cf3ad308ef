/*
 * Group box that can paint a framed background built from eight edge and corner bitmaps. The
 * constructor loads the bitmaps once. When DrawBorder is on, OnPaint draws a cached full-size
 * bitmap and rebuilds it through CacheBackground whenever the control's size differs from it.
 * OnPaint does not call the base painting, so the cached bitmap is the only thing it draws, and it
 * draws nothing while DrawBorder is off. Any exception while painting is swallowed.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UIControls
{
    public class StyledGroupBox : GroupBox
    {
        /// <summary>
        /// Holds the four corner images and the edge tiles from the resources, plus m_bg, the
        /// cached background. This class creates m_bg and replaces it whenever the size changes.
        /// </summary>
        private System.Drawing.Image
            m_TL_image = null,
            m_TR_image = null,
            m_BR_image = null,
            m_BL_image = null,
            m_T_image = null,
            m_B_image = null,
            m_L_image = null,
            m_R_image = null,
            m_bg = null;

        bool m_border = false;

        private System.ComponentModel.IContainer components = null;

        public StyledGroupBox()
            : base()
        {
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint. ResizeRedraw
            // repaints after each resize, and that repaint is what triggers the size check there.
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);


            InitializeComponent();

            // A load that throws is ignored, and it leaves the remaining image fields null.
            CacheImages();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Exceptions from rebuilding or drawing, such as a null frame image, are swallowed
            // here so that painting never throws.
            try
            {
                if (DrawBorder)
                {
                    // Make sure that the background is still the correct size
                    if (m_bg == null || m_bg.Size != this.Size)
                    {
                        CacheBackground();
                    }

                    if (m_bg != null)
                    {
                        e.Graphics.DrawImageUnscaled(m_bg, 0, 0);
                    }
                }
            }
            catch { }
        }

        private void CacheImages()
        {
            try
            {
                m_TL_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.TL-8x8.bmp");
                m_TR_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.TR-8x8.bmp");
                m_BR_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.BR-8x8.bmp");
                m_BL_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.BL-8x8.bmp");
                
                m_T_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.T-1x5.bmp");
                m_B_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.B-1x5.bmp");
                m_L_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.L-5x1.bmp");
                m_R_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.BoundingBox.R-5x1.bmp");
            }
            catch { }
        }

        /// <summary>
        /// Renders the frame at the current size. It fills the background, anchors each corner at
        /// its own corner, and then steps the edge tiles one pixel at a time between the corners.
        /// </summary>
        private void CacheBackground()
        {
            // Each rebuild disposes the previous bitmap and creates a new one.
            if (m_bg != null)
            {
                m_bg.Dispose();
            }
            // A zero width or height makes the Bitmap constructor throw, and the catch in OnPaint
            // absorbs it.
            m_bg = new Bitmap(this.Width, this.Height);

            using (Graphics g = Graphics.FromImage(m_bg))
            {
                // A fixed fill colour for the interior, drawn before the frame pieces go on top.
                g.Clear(Color.FromArgb(255, 250, 156));

                // Draw the four corners
                g.DrawImageUnscaled(m_TL_image, 0, 0);
                g.DrawImageUnscaled(m_BL_image, 0, this.Height - m_BL_image.Height);
                g.DrawImageUnscaled(m_TR_image, this.Width - m_TR_image.Width, 0);
                g.DrawImageUnscaled(m_BR_image, this.Width - m_BR_image.Width, this.Height - m_BR_image.Height);

                // Draw the top and bottom
                for (int i = m_TL_image.Width; i < this.Width - m_TR_image.Width; ++i)
                {
                    g.DrawImageUnscaled(m_T_image, i, 0);
                    g.DrawImageUnscaled(m_B_image, i, this.Height - m_B_image.Height);
                }

                // Draw the sides
                for (int i = m_TL_image.Height; i < this.Height - m_BL_image.Height; ++i)
                {
                    g.DrawImageUnscaled(m_L_image, 0, i);
                    g.DrawImageUnscaled(m_R_image, this.Width - m_R_image.Width, i);
                }
            }
        }

        public bool DrawBorder
        {
            get { return m_border; }
            set
            {
                m_border = value;

                // Since the background isn't re-draw every time, we need to force the
                // teext to redraw for one invalidate
                this.Invalidate(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
