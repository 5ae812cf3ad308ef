/*
 * Draws a playback button from three bitmaps picked by Mode. Setting Mode loads the normal, hover
 * and click images from the application resources. The mouse overrides track the hover and
 * left-button state, and OnPaint picks one image from that state. Mode must be assigned at least
 * once before anything is drawn, because the constructor and the field initializer load no images.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace UIControls.StyledControls
{
    public class PlaybackButton : UserControl
    {
        /// <summary>
        /// The first eight members are numbered 0 to 7 and index the name list in CacheImages. The
        /// rest are aliases that share those values, so adding or reordering a primary member needs
        /// the same change in that list.
        /// </summary>
        public enum ButtonType
        {
            FastBack = 0,
            FastForward,
            FrameBack,
            FrameForward,
            Play,
            Pause,
            PreviewPlay,
            PreviewPause,
            BUTTON_TYPE_FF_BACKWARD = FastBack, BUTTON_TYPE_FF_FOREWARD = FastForward, BUTTON_TYPE_STEPFRAME_BACKWARD = FrameBack, BUTTON_TYPE_STEPFRAME_FOREWARD = FrameForward, BUTTON_TYPE_PAUSED = Play, BUTTON_TYPE_PLAYING = Pause, PlayPauseButton = PreviewPlay, PauseButton = PreviewPlay, PlayButton = PreviewPause
        }

        private ButtonType m_mode = ButtonType.Play;
        public ButtonType Mode
        {
            get { return m_mode; }
            set
            {
                // The images for the new mode are reloaded before invalidating, so the next paint
                // already uses the new set.
                m_mode = value;
                CacheImages();
                this.Invalidate(true);
            }
        }

        Image m_normal = null,
            m_click = null,
            m_hover = null;

        bool m_mouse_hover = false, m_mouse_down = false;

        public PlaybackButton() : base()
        {
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint, and ResizeRedraw
            // repaints after each resize. With StandardDoubleClick off the control does not raise
            // DoubleClick.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
        }

        private void CacheImages()
        {
            // If a load throws, the exception is swallowed. Images assigned before the failure
            // keep their new values, and the rest keep those of the previous mode.
            try
            {
                // The member's own name forms the resource path (the BUTTON_TYPE_ and *Button
                // aliases share its value, and ToString may give an alias, so the names are listed).
                string basepath = string.Format("Images.Buttons.Playback.{0}", new[] { "FastBack", "FastForward", "FrameBack", "FrameForward", "Play", "Pause", "PreviewPlay", "PreviewPause" }[(int)m_mode]);

                // For Mode = Play this requests Images.Buttons.Playback.Play.normal.bmp, and the
                // next two calls request the .hover.bmp and .click.bmp forms of the same path.
                m_normal = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(
                    string.Format("{0}.normal.bmp", basepath));
                
                m_hover = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(
                    string.Format("{0}.hover.bmp", basepath));
                
                m_click = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(
                    string.Format("{0}.click.bmp", basepath));
            }
            catch
            { }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);

            m_mouse_hover = true;
            this.Invalidate(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            m_mouse_hover = false;
            // Leaving also clears the pressed state, so the button falls back to its normal image
            // once the pointer is outside.
            m_mouse_down = false;
            this.Invalidate(true);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Only the left button marks a press, and not while the Help cursor is shown, so
            // help-mode clicks keep the normal or hover image.
            if (e.Button == MouseButtons.Left &&
                this.Cursor != Cursors.Help)
            {
                m_mouse_down = true;
                this.Invalidate(true);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
            {
                m_mouse_down = false;
                this.Invalidate(true);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Pressed wins over hover, and hover wins over normal. The image is drawn unscaled at
            // the origin, and a null image means nothing is drawn.
            Image img = m_normal;
            if (m_mouse_down)
            {
                img = m_click;
            }
            else if (m_mouse_hover)
            {
                img = m_hover;
            }

            if (img != null)
            {
                e.Graphics.DrawImage(img, 0, 0);
            }
        }
    }
}
