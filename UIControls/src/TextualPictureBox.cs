/*
 * Picture box that, when it has no background image, draws its Text centred in the client area in
 * a font shrunk to fit. GetAppropriateFont scales the font by the tighter of the width and height
 * ratios between the layout size and the measured text. It then clamps the size and hands the new
 * font back through its ref parameter.
 */
using System;
using System.Drawing;

namespace UIControls
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class TextualPictureBox : System.Windows.Forms.PictureBox
    {
        private System.ComponentModel.IContainer components = null;

        #region Constructor/IDisposable Members

        public TextualPictureBox()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Constructor/IDisposable Members

        #region Private Member Functions

        /// <summary>
        /// A 12-point font measuring 200x20 in a 150x40 area gives ratios 2 and 0.75, so 9 points.
        /// In a 100x40 area the ratio is 0.5, giving 6 points, the minimum. The size is capped at
        /// the original and floored at 6, with the floor checked first, so a 5-point font comes
        /// back as 6.
        /// </summary>
        public static SizeF GetAppropriateFont(string text,
            Graphics g, Size layoutSize, ref Font f)
        {
            const int minFontSize = 6;
            float originalFontSize = f.Size;
            SizeF textSize = g.MeasureString(text, f);
            float heightRatio = layoutSize.Height / textSize.Height;
            float widthRatio = layoutSize.Width / textSize.Width;
            float ratio = heightRatio > widthRatio ? widthRatio : heightRatio;
            float newFontSize = f.Size * ratio;
            if (newFontSize < minFontSize) newFontSize = minFontSize;
            else if (newFontSize > originalFontSize) newFontSize = originalFontSize;

            // f now refers to a new Font owned by the caller, and the font passed in is not
            // disposed here.
            f = new Font(f.FontFamily, newFontSize, f.Style);

            textSize = g.MeasureString(text, f);

            return textSize;
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion Private Member Functions

        #region Overriden Public/Protected Member Functions

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);

            // Draws only when Text is non-null and BackgroundImage is unset. The returned size is
            // ignored; only the fitted font is used.
            if (Text != null && this.BackgroundImage == null)
            {
                StringFormat sf = new StringFormat();
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;

                Font f = Font;
                GetAppropriateFont(Text, pe.Graphics,
                    ClientSize, ref f);

                pe.Graphics.DrawString(Text,
                    f,
                    new SolidBrush(ForeColor),
                    ClientRectangle, sf);
            }
        }

        #endregion Overriden Public/Protected Member Functions
    }
}
