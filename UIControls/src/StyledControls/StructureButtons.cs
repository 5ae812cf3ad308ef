/*
 * Two image buttons paint one resource bitmap at the top-left corner, chosen by mouse and value
 * state. SubStructureButton builds resource names from its MainStructure and SubStructure strings
 * and picks a normal or rollover image. MainStructureButton builds names from its Mode and picks a
 * normal, hover or click image. Images are loaded only in the property setters, so a button draws
 * nothing until its properties are assigned. Mouse enter and leave flip a hover flag and repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
    public class SubStructureButton : UserControl
    {
        /// <summary>
        /// Each setter reloads the images and repaints; the images load only once both names are
        /// set.
        /// </summary>
        public string MainStructure { get { return m_main_structure; } set { m_main_structure = value; Recache(); Invalidate(); } }
        public string SubStructure { get { return m_sub_structure; } set { m_sub_structure = value; Recache(); Invalidate(); } }

        private string m_main_structure = "";
        private string m_sub_structure = "";
        private Image m_normal = null;
        private Image m_hover = null;

        private bool m_mouse_hover = false;

        public SubStructureButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        private void Recache()
        {
            // If either name is empty, the images from the previous load stay in place.
            if (m_main_structure.Length > 0 && m_sub_structure.Length > 0) {
                string id = String.Format("Images.Buttons.Structure.Sub.{0}.{1}", m_main_structure, m_sub_structure);
                m_normal = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(String.Format("{0}.normal.bmp",id));
                m_hover = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(String.Format("{0}.rollover.bmp", id));
            }
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            m_mouse_hover = true;
            Invalidate(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            m_mouse_hover = false;
            Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Image img = m_normal;
            if (m_mouse_hover) {
                img = m_hover;
            }
            if (img != null) {
                // The image is drawn unscaled at the origin, so it is not stretched to the
                // control's size.
                e.Graphics.DrawImage(img, 0, 0);
            }
        }
    }

    public class MainStructureButton : UserControl
    {
        #region Properties

        private ButtonType m_mode = ButtonType.Mode;
        /// <summary>
        /// Assigning Mode reloads all three images, even when the value does not change; until the
        /// first assignment the images stay null and nothing is drawn.
        /// </summary>
        public ButtonType Mode { get { return m_mode; } set { m_mode = value; CacheImages(); Invalidate(true); } }

        public bool m_value = false;
        public bool Value { get { return m_value; } set { m_value = value; Invalidate(true); } }

        private Image m_normal = null;
        private Image m_click = null;
        private Image m_hover = null;

        private bool m_mouse_hover = false;

        #endregion

        public MainStructureButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        private void CacheImages()
        {
            string id = String.Format("Images.Buttons.Structure.Main.{0}", m_mode.ToString());
            m_normal = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(String.Format("{0}.normal.bmp", id));
            m_hover = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(String.Format("{0}.hover.bmp", id));
            m_click = ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(String.Format("{0}.click.bmp", id));
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            m_mouse_hover = true;
            Invalidate(true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            m_mouse_hover = false;
            Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Image img = m_normal;
            // A true Value shows the click image and wins over hover.
            if (m_value) {
                img = m_click;
            } else if (m_mouse_hover) {
                img = m_hover;
            }
            if (img != null) {
                e.Graphics.DrawImage(img, 0, 0);
            }
        }

        /// <summary>
        /// The last five members are aliases holding the same values as the first five, so
        /// comparisons treat each pair as equal.
        /// </summary>
        public enum ButtonType
        {
            Mode,
            Fix,
            Style,
            SFX,
            Publish,
            Tick = Mode,
            SpaceTop = Fix,
            Frequency = Style,
            FaceDetect = SFX,
            MoreInfo = Publish
        }
    }
}
