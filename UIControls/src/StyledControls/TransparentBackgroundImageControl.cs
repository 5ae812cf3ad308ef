/*
 * Imitates transparency by copying the part of the parent's background image under the control
 * into a bitmap and drawing that as the background. When the parent has no image, the parent's
 * back colour is used instead. The copy is redone when the parent, its background image or its
 * back colour changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UIControls.StyledControls
{
    public class TransparentBackgroundImageControl : BackgroundImageControl
    {
        private Image m_background_image = null;

        protected override void DrawBackground( Graphics g )
        {
            if ( m_background_image != null )
            {
                g.DrawImageUnscaledAndClipped( m_background_image, this.ClientRectangle );
            }
        }

        protected override void OnParentBackgroundImageChanged( EventArgs e )
        {
            base.OnParentBackgroundImageChanged( e );
            CacheBackgroundImage();
        }

        protected override void OnParentBackColorChanged( EventArgs e )
        {
            base.OnParentBackColorChanged( e );
            CacheBackgroundImage();
        }

        protected override void OnParentChanged( EventArgs e )
        {
            base.OnParentChanged( e );
            CacheBackgroundImage();
        }

        private void CacheBackgroundImage()
        {
            // Without a parent or with zero size nothing is recomputed, and any earlier copy is
            // kept.
            if ( this.Parent == null || this.Width == 0 || this.Height == 0 ) return;

            Image parent_image = this.Parent.BackgroundImage;

            if ( parent_image != null )
            {
                m_background_image = new Bitmap( this.Width, this.Height );

                using ( Graphics g = Graphics.FromImage( m_background_image ) )
                {
                    // Drawing the parent image offset by minus the control's location puts the
                    // pixels under the control at 0,0; e.g. a control at (30, 40) draws it at
                    // (-30, -40).
                    g.DrawImage( parent_image, -this.Left, -this.Top, parent_image.Width, parent_image.Height );
                }

                m_solid_background = false;
            }
            else
            {
                m_solid_background = true;
                this.BackColor = this.Parent.BackColor;
            }
        }
    }
}
