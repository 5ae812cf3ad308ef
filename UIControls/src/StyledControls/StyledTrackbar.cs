/*
 * Image-based horizontal slider: a tiled bar bitmap plus a thumb image. The thumb's position maps
 * linearly between Minimum and Maximum over the width minus one thumb width. A drag starts only on
 * the thumb, and paint shows the thumb at the mouse while dragging. A 500 ms timer and mouse-up
 * both commit the mouse position into Value and raise ValueChanged. A click away from the thumb
 * jumps there. When StartMarking and EndMarking are both non-negative, they shade a translucent
 * red band.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Braderio.UIBase.ApplicationConfiguration;

namespace UIControls.StyledControls
{
    public class StyledTrackbar : UserControl
    {
        public int Minimum
        {
            get { return m_minimum; }
            set
            {
                m_minimum = value;
                this.Invalidate( true );
            }
        }

        public int Maximum
        {
            get { return m_maximum; }
            set
            {
                m_maximum = value;
                this.Invalidate( true );
            }
        }

        /// <summary>
        /// Stored as given, without clamping and without raising ValueChanged; only mouse input
        /// raises that event.
        /// </summary>
        public int Value
        {
            get { return m_value; }
            set
            {
                m_value = value;
                this.Invalidate( true );
            }
        }

        private int m_minimum = 0;
        private int m_maximum = 1000;
        private int m_value = 0;

        private Image m_bar_image = null;
        private Image m_slider_image = null;

        private Image m_background = null;

        private bool m_mouse_down = false;
        private int m_mouse_pos = 0;
        /// <summary>
        /// Thumb bounds from the last paint, used for hit-testing presses and clicks; a 1x1
        /// placeholder until then.
        /// </summary>
        private Rectangle m_slider_rect = new Rectangle( 0, 0, 1, 1 );
        private DateTime lastScrub = DateTime.Now;


        private System.Windows.Forms.Timer timerScrub;
        private System.ComponentModel.IContainer components;

        public StyledTrackbar()
        {
            InitializeComponent();

            this.SetStyle( ControlStyles.OptimizedDoubleBuffer, true );
            this.SetStyle( ControlStyles.AllPaintingInWmPaint, true );
            this.SetStyle( ControlStyles.UserPaint, true );
            this.SetStyle( ControlStyles.ResizeRedraw, true );

            this.BackColor = Color.Black;

            // If loading fails the images stay null; OnPaint then catches the resulting exception
            // and draws nothing.
            CacheImages();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerScrub = new System.Windows.Forms.Timer( this.components );
            this.SuspendLayout();
            // 
            // timerScrub
            // 
            this.timerScrub.Enabled = true;
            this.timerScrub.Interval = 500;
            this.timerScrub.Tick += new System.EventHandler( this.timerScrub_Tick );
            // 
            // StyledTrackbar
            // 
            this.Name = "StyledTrackbar";
            this.ResumeLayout( false );

        }

        private void CacheImages()
        {
            try
            {
                m_bar_image = ApplicationDefinition.Resources.GetResourceImage(
                                "Images.SliderBar.bar.bmp" );

                m_slider_image = ApplicationDefinition.Resources.GetResourceImage(
                                "Images.SliderBar.slider.bmp" );
            }
            catch { }
        }

        private void DrawBackground( Graphics g )
        {
            if ( this.Width > 0 && this.Height > 0 )
            {
                // The bar bitmap is rebuilt only when the width changes; a change in height alone
                // keeps the old one.
                if ( m_background == null || m_background.Width != this.Width )
                {
                    CacheBackground();
                }

                g.FillRectangle( new SolidBrush( this.BackColor ), this.ClientRectangle );
                g.DrawImageUnscaled( m_background, this.ClientRectangle );
            }
        }

        private void CacheBackground()
        {
            m_background = new Bitmap( this.Width, this.Height );
            // Tiles the bar from half a thumb width in, then draws one last tile ending exactly at
            // r. E.g. width 200, thumb 20 and bar tile 50: tiles at 10, 60, 110 and 160, then one
            // at 140.
            int x = m_slider_image.Width / 2;
            int r = this.Width - x;

            using ( Graphics g = Graphics.FromImage( m_background ) )
            {
                while ( x < r )
                {
                    g.DrawImageUnscaled( m_bar_image, x, 0 );
                    x += m_bar_image.Width;
                }
                g.DrawImageUnscaled( m_bar_image, r - m_bar_image.Width, 0 );
            }

        }

        protected override void OnPaint( PaintEventArgs e )
        {
            base.OnPaint( e );

            try
            {
                DrawBackground( e.Graphics );
                PaintSlider( e.Graphics );
            }
            catch { }
        }

        protected void PaintSlider( Graphics g )
        {
            int v = Value;

            int slider_center = m_slider_image.Width / 2;
            int slider_center_right = this.Width - slider_center;

            // While dragging, the thumb follows the mouse using the same mapping as
            // SetValueFromMouse, without changing Value.
            if ( m_mouse_down )
            {
                if ( m_mouse_pos <= slider_center )
                {
                    v = Minimum;
                }
                else if ( m_mouse_pos >= slider_center_right )
                {
                    v = Maximum;
                }
                else
                {
                    // E.g. Minimum 0, Maximum 1000, width 220 and thumb 20 give a centre range of
                    // 10 to 210, so mouse x 60 gives (60 - 10) / 200 * 1000 = 250.
                    double total = Maximum - Minimum;
                    double available = slider_center_right - slider_center;
                    double offset_from_center = m_mouse_pos - ( m_slider_image.Width / 2 );

                    double prop = offset_from_center / available;

                    double value = prop * total;

                    v = Math.Max( Minimum, Math.Min( Maximum, Minimum + (int)Math.Round( value, 0 ) ) );
                }
            }

            // Maps the value back to pixels, e.g. (220 - 20) / 1000 = 0.2 pixels per unit, so 250
            // puts the centre at 10 + 50 = 60 and the left edge at 50.
            double value_offset_from_min = v - Minimum;
            double available_space = this.Width - m_slider_image.Width;
            double pixels_per_unit = available_space / ( Maximum - Minimum );
            double total_offset = pixels_per_unit * value_offset_from_min;

            int x = slider_center + (int)Math.Round( total_offset, 0 );
            int slider_left = x - ( m_slider_image.Width / 2 );

            if ( StartMarking >= 0 && EndMarking >= 0 )
            {
                double start_x = slider_center + pixels_per_unit * StartMarking;
                double end_x = slider_center + pixels_per_unit * EndMarking;
                // Band 4 pixels tall at y = 6, spanning the two marking values scaled by
                // pixels_per_unit.
                Rectangle marking_rect = new Rectangle( (int)start_x, 6, (int)( end_x - start_x ), 4 );

                g.FillRectangle( new SolidBrush( Color.FromArgb( 80, Color.Red ) ), marking_rect );
            }

            // Drawn after the band so the thumb sits on top.
            g.DrawImageUnscaled( m_slider_image, slider_left, 0 );

            // Recorded for hit-testing in OnMouseDown and OnClick.
            m_slider_rect = new Rectangle( slider_left, 0, m_slider_image.Width, m_slider_image.Height );
        }

        protected override void OnMouseDown( MouseEventArgs e )
        {
            base.OnMouseDown( e );

            // Only a left press on the thumb starts a drag; presses elsewhere are left to OnClick.
            if ( e.Button == MouseButtons.Left && m_slider_rect.Contains( e.X, e.Y ) )
            {
                m_mouse_down = true;
                m_mouse_pos = e.X;

                Invalidate( true );
            }
        }

        protected override void OnMouseUp( MouseEventArgs e )
        {
            base.OnMouseUp( e );

            if ( e.Button == MouseButtons.Left && m_mouse_down )
            {
                m_mouse_down = false;

                // Commits the release position and raises ValueChanged.
                SetValueFromMouse( e.X );
            }
        }

        protected override void OnMouseMove( MouseEventArgs e )
        {
            base.OnMouseMove( e );

            if ( m_mouse_down )
            {
                m_mouse_pos = e.X;
                Invalidate( true );
            }
        }

        protected override void OnClick( EventArgs e )
        {
            base.OnClick( e );

            // Click carries no coordinates, so the current cursor position is used.
            Point p = this.PointToClient( MousePosition );

            if ( !m_slider_rect.Contains( p ) )
            {
                SetValueFromMouse( p.X );
            }
        }

        /// <summary>
        /// Same clamped mapping as the drag preview in PaintSlider. ValueChanged is raised on every
        /// call, even if the value did not change.
        /// </summary>
        private void SetValueFromMouse( int x )
        {
            int slider_center = m_slider_image.Width / 2;
            int slider_center_right = this.Width - slider_center;

            if ( x <= slider_center )
            {
                Value = Minimum;
            }
            else if ( x >= slider_center_right )
            {
                Value = Maximum;
            }
            else
            {
                double total = Maximum - Minimum;
                double available = slider_center_right - slider_center;
                double offset_from_center = x - ( m_slider_image.Width / 2 );

                double prop = offset_from_center / available;

                double value = prop * total;

                this.Value = Math.Max( Minimum, Math.Min( Maximum, Minimum + (int)Math.Round( value, 0 ) ) );
            }

            OnValueChanged();
        }

        public event System.EventHandler ValueChanged;

        private void OnValueChanged()
        {
            if ( ValueChanged != null ) ValueChanged( this, new EventArgs() );
        }

        /// <summary>
        /// Every 500 ms during a drag, commits the current mouse position, so listeners get
        /// ValueChanged while dragging, not only on release.
        /// </summary>
        private void timerScrub_Tick( object sender, EventArgs e )
        {
            if ( m_mouse_down )
            {
                SetValueFromMouse( m_mouse_pos );
            }
        }

        /// <summary>
        /// -1 means unset; the band shows only when both markings are non-negative.
        /// </summary>
        private int m_nStartMarking = -1;

        public int StartMarking
        {
            get { return m_nStartMarking; }
            set 
            { 
                m_nStartMarking = value;
                Invalidate();
            }
        }
        
        private int m_nEndMarking = -1;

        public int EndMarking
        {
            get { return m_nEndMarking; }
            set
            {
                m_nEndMarking = value;
                Invalidate();
            }
        }
    }
}
