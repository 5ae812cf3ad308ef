/*
 * Fakes transparency for a label by copying the part of the parent's BackgroundImage under its own
 * bounds into its own BackgroundImage. The copy is refreshed whenever the parent, the parent's
 * image, or the label's position or size changes. A nesting counter switches window redraw off and
 * on through WM_SETREDRAW. BackColor refuses Color.Transparent, because the copied background
 * supplies the see-through look.
 */
using System;
using System.Windows.Forms;
using Braderio.UIBase;
using System.Drawing;

namespace UIControls.StyledControls
{
    public class TransparentLabel : Label
    {
        protected override void OnParentBackgroundImageChanged(EventArgs e) {
            SetBackground();
            base.OnParentBackgroundImageChanged(e);
        }
        protected override void OnParentChanged(EventArgs e) {
            SetBackground();
            base.OnParentChanged(e);
        }
        protected override void OnMove(EventArgs e) {
            SetBackground();
            base.OnMove(e);
        }
        protected override void OnResize(EventArgs e) {
            SetBackground();
            base.OnResize(e);
        }
        private void SetBackground() {
            if (this.Parent == null)
                return;

            // The previous image is disposed only after the replacement is assigned, so the label
            // never holds a disposed image.
            Image old_bg = this.BackgroundImage;
            // A zero-sized Bitmap cannot be created, so an empty label, or a parent with no image,
            // just clears the background.
            if (this.Parent.BackgroundImage == null || this.Width <= 0 || this.Height <= 0) {
                this.BackgroundImage = null;
            }
            else {
                Bitmap pBitmap = new Bitmap(this.Width, this.Height);
                using (Graphics g = Graphics.FromImage(pBitmap)) {
                    Rectangle pRectDest = new Rectangle(0, 0, this.Width, this.Height);
                    // Source pixels are taken at the label's location in the parent's image; e.g.
                    // a label at (30,10) sized 100x20 copies x 30..129, y 10..29. This lines up
                    // only when the parent draws its image unscaled from its top-left corner.
                    Rectangle pRectSource = new Rectangle(this.Location.X, this.Location.Y, this.Width, this.Height);
                    g.DrawImage(this.Parent.BackgroundImage, pRectDest, pRectSource, GraphicsUnit.Pixel);
                }
                this.BackgroundImage = pBitmap;
            }

            if (old_bg != null) old_bg.Dispose();
        }

        #region Painting control
        /// <summary>
        /// Calls nest: each true increments the count, and only the first sends redraw-off. Each
        /// false decrements it, and the last one turns redraw back on and repaints the children. A
        /// true is ignored while the handle is missing or the label is hidden. An extra false at
        /// count 0 does nothing.
        /// </summary>
        protected bool FreezePainting {
            get { return m_freeze_count > 0; }
            set {
                if (value && this.IsHandleCreated && this.Visible) {
                    // Turn off redraw
                    m_freeze_count++;
                    if (m_freeze_count == 1) {
                        // Send WM_SETREDRAW message to freeze rendering
                        APICore.SendMessage(this.Handle, (int)APICore.Msgs.WM_SETREDRAW, 0, 0);
                    }
                }
                else if (!value) {
                    // Turn on redraw
                    if (m_freeze_count > 0) {
                        m_freeze_count--;
                        if (m_freeze_count == 0) {
                            // Send WM_SETREDRAW message to reset rendering
                            APICore.SendMessage(this.Handle, (int)APICore.Msgs.WM_SETREDRAW, 1, 0);
                            Invalidate(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The current nesting depth of FreezePainting; redraw is off while it is above 0.
        /// </summary>
        private int m_freeze_count = 0;

        public override System.Drawing.Color BackColor {
            get {
                return base.BackColor;
            }
            set {
                // Color.Transparent is dropped without error and the previous colour stays.
                if (value != Color.Transparent)
                    base.BackColor = value;
            }
        }
        #endregion
    }
}
