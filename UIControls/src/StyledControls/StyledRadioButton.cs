/*
 * Radio button drawn from four resource bitmaps (checked, unchecked and their disabled forms),
 * with an optional caption and picture. Checking one, by code or by a click, unchecks every other
 * StyledRadioButton directly under the same parent, and each change raises CheckedChanged. OnPaint
 * places the glyph at the left, or at the right when RightToLeft is Yes. It lays the text beside
 * the glyph or, when Image is set, below a framed picture.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace UIControls.StyledControls
{
    public class StyledRadioButton : TransparentBackgroundImageControl
    {
        bool m_checked = false;

        public bool Checked
        {
            get { return m_checked; }
            // CheckedChanged is raised on every assignment, even when the value is unchanged.
            // Siblings are reset before this control's event, so their events fire first.
            set
            {
                m_checked = value;

                if (value == true)
                {
                    ResetOtherRadioButtons();
                }

                OnCheckedChanged();
                this.Invalidate(true);
            }
        }

        /// <summary>
        /// Siblings are reset by assigning false, which does not call this method, so there is no
        /// recursion. Radio buttons nested inside other containers under the same parent are not
        /// visited.
        /// </summary>
        private void ResetOtherRadioButtons()
        {
            if (this.Parent == null) return;

            foreach (Control ctl in this.Parent.Controls)
            {
                if (ctl == this)
                    continue;

                if (ctl is StyledRadioButton)
                    (ctl as StyledRadioButton).Checked = false;
            }
        }

        /// <summary>
        /// Backing delegate for the explicit event accessors; it is null while no handler is
        /// attached.
        /// </summary>
        EventHandler CheckedChangedEvent = null;

        public event EventHandler CheckedChanged
        {
            add { CheckedChangedEvent += value; }
            remove { CheckedChangedEvent -= value; }
        }

        private void OnCheckedChanged()
        {
            if (CheckedChangedEvent != null)
            {
                CheckedChangedEvent(this, new EventArgs());
            }
        }

        Image m_checked_image = null,
            m_unchecked_image = null,
            m_disabled_image = null,
            m_disabled_checked_image = null;

        /// <summary>
        /// Pixels added to the vertically centred text position when no Image is set. The image
        /// layout overwrites the vertical position and ignores this value.
        /// </summary>
        int m_text_vertical_offset = 3;

        Image m_image = null;

        public StyledRadioButton() : base()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);

            this.Font = new System.Drawing.Font("Trebuchet", 10.0f);

            // These are loaded once per instance. OnPaint uses the matching image without a null
            // check, so all four resources must load.
            m_checked_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.RadioButton.checked.bmp");
            m_unchecked_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.RadioButton.unchecked.bmp");
            m_disabled_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.RadioButton.disabled.bmp");
            m_disabled_checked_image = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.RadioButton.disabledchecked.bmp");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Enabled decides between the normal and the disabled pair, and Checked picks within
            // the pair.
            Image btn = this.Enabled ? (Checked ? m_checked_image : m_unchecked_image) : (Checked ? m_disabled_checked_image : m_disabled_image);

            // Centres the glyph vertically; for example, Height 24 and a 16-pixel glyph give yoff
            // 4.
            int yoff = (this.Height - btn.Height) / 2;
            if (this.RightToLeft == RightToLeft.Yes)
            {
                // Right-to-left puts the glyph flush with the right edge and ends the text 4
                // pixels to its left. For example, Width 120 and a 16-pixel glyph give xoff 104,
                // and 50-pixel-wide text then starts at x 50.
                int xoff = this.Width - btn.Width;

                e.Graphics.DrawImageUnscaled(btn, xoff, yoff);

                if (Text != null && Text.Length > 0)
                {
                    System.Drawing.SolidBrush br = new SolidBrush(ForeColor);

                    SizeF fontSize = e.Graphics.MeasureString(Text, Font);
                    int textXOff = (int)(xoff - 4 - fontSize.Width);
                    int textYOff = (int)((this.Height - fontSize.Height) / 2.0f) + m_text_vertical_offset;

                    if (m_image != null)
                    {
                        // With an Image, the picture, a 2-pixel gap and the caption form a block
                        // centred vertically. The picture is centred in the space left of the
                        // glyph, and the caption is centred over a picture-wide span measured from
                        // the left edge.
                        int imageX = System.Math.Max(0, (xoff - m_image.Width) / 2);
                        int blockHeight = m_image.Height + (int)fontSize.Height + 2;
                        int imageY = (this.Height - blockHeight) / 2;

                        textYOff = imageY + m_image.Height + 2;

                        Rectangle rect = new Rectangle(imageX, imageY, m_image.Width, m_image.Height);

                        e.Graphics.DrawImage(m_image, rect);
                        e.Graphics.DrawRectangle(Pens.Black, rect);

                        textXOff = System.Math.Max(0, (m_image.Width - (int)fontSize.Width) / 2);
                    }

                    e.Graphics.DrawString(Text, Font, br, textXOff, textYOff);
                }
            }
            else
            {
                e.Graphics.DrawImageUnscaled(btn, 0, yoff);

                if (Text != null && Text.Length > 0)
                {
                    System.Drawing.SolidBrush br = new SolidBrush(ForeColor);

                    SizeF fontSize = e.Graphics.MeasureString(Text, Font);
                    // Left-to-right puts the glyph at x 0 and the text 4 pixels past it.
                    int textXOff = btn.Width + 4;
                    int textYOff = (int)((this.Height - fontSize.Height) / 2.0f) + m_text_vertical_offset;

                    if (m_image != null)
                    {
                        int origTextXOff = textXOff;

                        // The picture is centred in the whole control but never starts left of the
                        // text column. With a 16-pixel glyph (column 20), Width 100 and a 40-pixel
                        // image, imageX is max(20, 30) = 30. With Height 80 and 14-pixel text,
                        // blockHeight is 56, imageY is 12 and the caption goes at y 54.
                        int imageX = System.Math.Max(origTextXOff, (this.Width - m_image.Width) / 2);
                        int blockHeight = m_image.Height + (int)fontSize.Height + 2;
                        int imageY = (this.Height - blockHeight) / 2;

                        textYOff = imageY + m_image.Height + 2;

                        Rectangle rect = new Rectangle(imageX, imageY, m_image.Width, m_image.Height);

                        e.Graphics.DrawImage(m_image, rect);
                        e.Graphics.DrawRectangle(Pens.Black, rect);

                        // The caption is centred over a picture-wide span that starts at the text
                        // column. For example, 30-pixel text over a 40-pixel image gives max(20, 5
                        // + 20) = 25.
                        textXOff = System.Math.Max(origTextXOff, (int)((m_image.Width - fontSize.Width) / 2.0f) + origTextXOff);
                    }

                    e.Graphics.DrawString(Text, Font, br, textXOff, textYOff);
                }
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // Clicking a button that is already checked does nothing: it is not unchecked and no
            // event is raised.
            if(!m_checked)
            {
                Checked = true;
            }
        }

        public int TextVerticalOffset
        {
            get { return m_text_vertical_offset; }
            set
            {
                m_text_vertical_offset = value;
                this.Invalidate(true);
            }
        }

        /// <summary>
        /// The picture is drawn only when Text is non-empty, because its layout sits inside the
        /// text branches of OnPaint; null returns to the plain layout.
        /// </summary>
        public Image Image
        {
            get { return m_image; }
            set
            {
                m_image = value;
                this.Invalidate(true);
            }
        }
    }
}
