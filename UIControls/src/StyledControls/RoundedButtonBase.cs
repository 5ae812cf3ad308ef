/*
 * Draws a button from three resource images per state: a left end, a tiled middle and a right end.
 * Text is centred over them with a one-pixel drop shadow. Each resize rebuilds the normal, hover
 * and click bitmaps at the control's size, under the resource root given by the subclass. Painting
 * picks one of them from the mouse flags set by the enter, leave, down and up handlers. When the
 * control is disabled, the normal image and the disabled colours are used. Pure green in the
 * composed bitmaps is made transparent.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Braderio.UIBase.ApplicationConfiguration;

namespace UIControls.StyledControls
{
    public abstract class RoundedButtonBase : TransparentBackgroundImageControl
    {
        /// <summary>
        /// Resource name prefix, e.g. "Images.Buttons.YellowButton" with the Normal state gives
        /// "Images.Buttons.YellowButton.Normal.left.bmp".
        /// </summary>
        string m_resource_root = null;

        bool m_mouse_down = false;
        bool m_mouse_in = false;

        /// <summary>
        /// Protected so subclasses can replace these colours in their constructors.
        /// </summary>
        protected Color m_enabled_fore_color = Color.FromArgb( 96, 96, 96 );
        protected Color m_enabled_fore_shadow = Color.LightGray;
        protected Color m_disabled_fore_color = Color.Gray;
        protected Color m_disabled_fore_shadow = Color.DarkGray;

        Image m_normal_bg = null;
        Image m_hover_bg = null;
        Image m_click_bg = null;

        protected RoundedButtonBase( string resource_root )
        {
            m_resource_root = resource_root;

            this.SetStyle( ControlStyles.AllPaintingInWmPaint, true );
            this.SetStyle( ControlStyles.OptimizedDoubleBuffer, true );
            this.SetStyle( ControlStyles.ResizeRedraw, true );
            this.SetStyle( ControlStyles.UserPaint, true );
            this.SetStyle( ControlStyles.StandardDoubleClick, false );
        }

        protected override void OnMouseEnter( EventArgs e )
        {
            base.OnMouseEnter( e );
            m_mouse_in = true;
            this.Invalidate( true );
        }

        protected override void OnMouseLeave( EventArgs e )
        {
            base.OnMouseLeave( e );
            m_mouse_in = false;
            // Leaving also clears the pressed flag, so returning with the button still held shows
            // the hover image, not the click image.
            m_mouse_down = false;
            this.Invalidate( true );
        }

        protected override void OnMouseDown( MouseEventArgs e )
        {
            base.OnMouseDown( e );
            m_mouse_down = true;
            this.Invalidate( true );
        }

        protected override void OnMouseUp( MouseEventArgs e )
        {
            base.OnMouseUp( e );
            m_mouse_down = false;
            this.Invalidate( true );
        }

        protected override void OnPaint( PaintEventArgs e )
        {
            base.OnPaint( e );

            // Before the first non-zero resize all three images are null; DrawImage then throws,
            // the catch absorbs it, and nothing is drawn.
            Image background = m_normal_bg;

            try
            {
                Color fore_color = m_enabled_fore_color;
                Color fore_shadow_color = m_enabled_fore_shadow;

                if ( this.Enabled )
                {
                    // Pressed takes precedence over hover.
                    if ( m_mouse_down )
                    {
                        background = m_click_bg;
                    }
                    else if ( m_mouse_in )
                    {
                        background = m_hover_bg;
                    }
                }
                else
                {
                    fore_color = m_disabled_fore_color;
                    fore_shadow_color = m_disabled_fore_shadow;
                }

                e.Graphics.DrawImage( background, 0, 0 );

                if ( this.Text.Length == 0 ) return;

                Font f = this.Font;

                SizeF s = e.Graphics.MeasureString( this.Text, f );

                // Centres the measured text, e.g. a control 80 wide with text 50 wide gives x =
                // 15.
                float x = ( this.Width - s.Width ) / 2;
                float y = ( this.Height - s.Height ) / 2;

                SolidBrush text_brush = new SolidBrush( fore_color );
                SolidBrush shadow_brush = new SolidBrush( fore_shadow_color );

                // Shadow first, one pixel lower, then the text over it.
                e.Graphics.DrawString( this.Text, f, shadow_brush, x, y + 1 );
                e.Graphics.DrawString( this.Text, f, text_brush, x, y );
            }
            catch { }
        }

        protected override void OnEnabledChanged( EventArgs e )
        {
            base.OnEnabledChanged( e );
            this.Invalidate( true );
        }

        protected override void OnResize( EventArgs e )
        {
            base.OnResize( e );
            CacheImages();
        }

        protected override void OnTextChanged( EventArgs e )
        {
            base.OnTextChanged( e );
            this.Invalidate( true );
        }

        private void CacheImages()
        {
            // A bitmap with zero width or height can't be created, so the previous images are
            // kept.
            if ( this.Width == 0 || this.Height == 0 ) return;

            m_normal_bg = CacheImage( "Normal" );
            m_click_bg = CacheImage( "Click" );
            m_hover_bg = CacheImage( "Hover" );
        }

        private Image CacheImage( string root )
        {
            Bitmap local_buffer = new Bitmap( this.Width, this.Height );

            using ( Graphics g = Graphics.FromImage( local_buffer ) )
            {
                Image left_end = ApplicationDefinition.Resources.GetResourceImage(
                            string.Format( "{1}.{0}.left.bmp", root, m_resource_root ) );

                Image right_end = ApplicationDefinition.Resources.GetResourceImage(
                        string.Format( "{1}.{0}.right.bmp", root, m_resource_root ) );

                Image main = ApplicationDefinition.Resources.GetResourceImage(
                        string.Format( "{1}.{0}.main.bmp", root, m_resource_root ) );

                // Tiles the middle image from x = 0 across the width, e.g. width 100 with a
                // 30-pixel tile draws at 0, 30, 60 and 90. The two ends are then drawn over the
                // outer edges.
                for ( int x = 0; x < this.Width; x += main.Width )
                {
                    g.DrawImage( main, x, 0 );
                }

                g.DrawImage( left_end, 0, 0 );
                g.DrawImage( right_end, this.Width - right_end.Width, 0 );
            }

            // Pure green pixels become transparent, so they don't cover what lies beneath when the
            // bitmap is drawn.
            local_buffer.MakeTransparent( Color.FromArgb( 0, 255, 0 ) );
            return local_buffer;
        }
    }
}
