/*
 * Builds GDI+ outline paths for rounded rectangles and capsules and draws or fills them, and
 * provides a user-control base that looks see-through by copying the slice of its parent's
 * background image that lies behind it. DrawRoundRectangle and FillRoundRectangle go through
 * GetRoundedRect to RoundedRectangle.Create. All the Create overloads funnel into the integer
 * version with a corner mask, defaulting to radius 5 and all four corners. TransparentControlBase
 * rebuilds its background bitmap whenever its parent, position, size or the parent's background
 * image changes. It counts nested FreezePainting requests, so redraw is switched off once and
 * switched back on only when the last request is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Braderio.UIBase
{
	//
	public class AdvancedDrawingLibrary
	{
		public static void DrawRoundRectangle(Graphics g, Pen pen, Rectangle rect, int radius)
		{
			// Unlike FillRoundRectangle, this leaves the caller's SmoothingMode untouched, so the
			// outline is drawn with whatever mode g already has.
			GraphicsPath path = GetRoundedRect(rect, radius);
			
			//

			g.DrawPath(pen, path);
		}

		//---------------------------------------------------------------------

		public static void FillRoundRectangle(Graphics g, Brush brush, Rectangle rect, int radius)
		{
			GraphicsPath path = GetRoundedRect(rect, radius);
			
            // HighQuality is set on the caller's Graphics and stays set after returning, so later
            // drawing on g is smoothed too.
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.FillPath(brush, path);
		}

		//---------------------------------------------------------------------

		public static GraphicsPath GetRoundedRect(Rectangle rect, int radius)
		{
			// Rounds all four corners, because the two-argument Create passes
			// RectangleCorners.All.
			return RoundedRectangle.Create(rect, radius);
		}
        /// <summary>
        /// Returns a closed stadium shape: two semicircles whose diameter is the shorter side,
        /// joined along the longer side, or an ellipse when the sides are equal. For example, a
        /// 100x20 rectangle gets 20x20 arc boxes at x 0 and x 80, and the path's joining lines form
        /// the straight top and bottom edges.
        /// </summary>
        public static GraphicsPath GetCapsule(RectangleF baseRect)
        {
            float diameter;
            RectangleF arc;

            GraphicsPath path = new GraphicsPath();
            try
            {
                if (baseRect.Width > baseRect.Height)
                {
                    // horizontal capsule
                    diameter = baseRect.Height;
                    SizeF sizeF = new SizeF(diameter, diameter);
                    arc = new RectangleF(baseRect.Location, sizeF);
                    // The left cap starts at 90 degrees (the bottom, since GDI+ angles run
                    // clockwise from the positive x axis) and sweeps 180 degrees through the left
                    // side to the top.
                    path.AddArc(arc, 90, 180);
                    arc.X = baseRect.Right - diameter;
                    // The right cap runs from 270 (top) through 0 to 90 (bottom); AddArc joins it
                    // to the end of the left cap with a straight top edge.
                    path.AddArc(arc, 270, 180);
                }

                else if (baseRect.Width < baseRect.Height)
                {
                    // vertical capsule
                    diameter = baseRect.Width;
                    SizeF sizeF = new SizeF(diameter, diameter);
                    arc = new RectangleF(baseRect.Location, sizeF);
                    // The top cap runs from 180 (left) through 270 to 0 (right).
                    path.AddArc(arc, 180, 180);
                    arc.Y = baseRect.Bottom - diameter;
                    // The bottom cap runs from 0 (right) through 90 to 180; the line that joins it
                    // to the top cap forms the right side.
                    path.AddArc(arc, 0, 180);
                }
                else
                {
                    // equal parameters create a ellipse
                    path.AddEllipse(baseRect);
                }
            }
            // Catch any errors
            catch
            {
                // create an ellipse if the capsule is too small
                path.AddEllipse(baseRect);
            }
            // In both cases close the figure
            finally
            {
                path.CloseFigure();
            }
            // The caller owns the returned path.
            return path;
        }

		//---------------------------------------------------------------------

		public abstract class RoundedRectangle
		{
			/// <summary>
			/// Traces the outline clockwise from the top-left corner. Each corner in the mask gets
			/// a quarter arc inside a square of side 2*radius. Each corner not in the mask gets two
			/// straight segments that meet at the sharp corner, and straight edges run between
			/// corners. Example: x=0, y=0, width=100, height=40, radius=5 gives r2=10, a top-right
			/// arc box at (90,0,10,10) and a top edge from (5,0) to (95,0).
			/// </summary>
			public static GraphicsPath Create(int x, int y, int width, int height, int radius, RectangleCorners corners)
			{
				int xw = x + width;
				int yh = y + height;
				int xwr = xw - radius;
				int yhr = yh - radius;
				int xr = x + radius;
				int yr = y + radius;
				// Radius is not clamped: when 2*radius exceeds the width or height, the opposite
				// arc boxes overlap and the straight edges run backwards.
				int r2 = radius * 2;
				int xwr2 = xw - r2;
				int yhr2 = yh - r2;

				GraphicsPath p = new GraphicsPath();

                p.StartFigure();
                // A corner is rounded only when its bit is set in corners, so any combination such
                // as TopLeft | BottomRight works.
                if ((RectangleCorners.TopLeft & corners) == RectangleCorners.TopLeft)
                {
                    p.AddArc(x, y, r2, r2, 180, 90);
                }
                else
                {
                    // For a sharp corner the path goes up the left edge to the corner point, then
                    // along to where the top edge starts, so the figure stays continuous whichever
                    // branch is taken.
                    p.AddLine(x, yr, x, y);
                    p.AddLine(x, y, xr, y);
                }

				p.AddLine(xr, y, xwr, y);

                if ((RectangleCorners.TopRight & corners) == RectangleCorners.TopRight)
                {
                    p.AddArc(xwr2, y, r2, r2, 270, 90);
                }
                else
                {
                    p.AddLine(xwr, y, xw, y);
                    p.AddLine(xw, y, xw, yr);
                }

                p.AddLine(xw, yr, xw, yhr);

                if ((RectangleCorners.BottomRight & corners) == RectangleCorners.BottomRight)
                {
                    p.AddArc(xwr2, yhr2, r2, r2, 0, 90);
                }
                else
                {
                    p.AddLine(xw, yhr, xw, yh);
                    p.AddLine(xw, yh, xwr, yh);
                }

                p.AddLine(xwr, yh, xr, yh);

                if ((RectangleCorners.BottomLeft & corners) == RectangleCorners.BottomLeft)
                {
                    p.AddArc(x, yhr2, r2, r2, 90, 90);
                }
                else
                {
                    p.AddLine(xr, yh, x, yh);
                    p.AddLine(x, yh, x, yhr);
                }

                p.AddLine(x, yhr, x, yr);

				p.CloseFigure();

				//

				return p;
			}

			//---------------------------------------------------------------------

			public static GraphicsPath Create(Rectangle rect, int radius, RectangleCorners corners)
			{
				return Create(rect.X, rect.Y, rect.Width, rect.Height, radius, corners);
			}

			//---------------------------------------------------------------------


			public static GraphicsPath Create(int x, int y, int width, int height, int radius)
			{
				return Create(x, y, width, height, radius, RectangleCorners.All);
			}

			//---------------------------------------------------------------------

			public static GraphicsPath Create(Rectangle rect, int radius)
			{
				return Create(rect.X, rect.Y, rect.Width, rect.Height, radius);
			}

			//---------------------------------------------------------------------

			public static GraphicsPath Create(int x, int y, int width, int height)
			{
				// The default radius is 5 pixels.
				return Create(x, y, width, height, 5);
			}

			//---------------------------------------------------------------------

			public static GraphicsPath Create(Rectangle rect)
			{
				return Create(rect.X, rect.Y, rect.Width, rect.Height);
			}

			//---------------------------------------------------------------------

			[Flags]
			public enum RectangleCorners
			{
				None = 0,
				TopLeft = 1,
				TopRight = 2,
				BottomLeft = 4,
				BottomRight = 8,
				/// <summary>
				/// All is the union of the four bits, 1+2+4+8.
				/// </summary>
				All = 15,
			}
			/// <summary>
			/// The class is abstract with a protected constructor, so it is never instantiated
			/// directly; everything goes through the static Create overloads.
			/// </summary>
			protected RoundedRectangle() 
				{
				}
		}
	}

    /// <summary>
    /// A derived control's BackgroundImage is replaced by a copy of the part of the parent's
    /// BackgroundImage that lies behind it, so it appears see-through over an image background.
    /// </summary>
    public class TransparentControlBase : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.Container components = null;

        //---------------------------------------------------------------------

		public TransparentControlBase()
		{
			InitializeComponent();
		}

        //---------------------------------------------------------------------

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TransparentControlBase
            // 
            this.DoubleBuffered = true;
            this.Name = "TransparentControlBase";
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// This override and the next three rebuild the background copy before calling the base
        /// method, so handlers of the raised event already see the new image.
        /// </summary>
        protected override void OnParentBackgroundImageChanged(EventArgs e)
        {
            SetBackground();
            base.OnParentBackgroundImageChanged(e);
        }

        protected override void OnParentChanged(EventArgs e)
        {
            SetBackground();
            base.OnParentChanged(e);
        }

        protected override void OnMove(EventArgs e)
        {
            SetBackground();
            base.OnMove(e);
        }

        protected override void OnResize(EventArgs e)
        {
            SetBackground();
            base.OnResize(e);
        }

        private void SetBackground()
        {
            if (this.Parent == null)
                return;

            // The previous image is disposed only after the new one is assigned, so the control
            // never holds a disposed image.
            Image old_image = this.BackgroundImage;

            // Zero or negative sizes are excluded because a Bitmap cannot be created with them; in
            // that case the background is simply cleared.
            if (this.Parent.BackgroundImage == null || this.Width <= 0 || this.Height <= 0)
            {
                this.BackgroundImage = null;
            }
            else
            {
                Bitmap bitmap = new Bitmap(this.Width, this.Height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    Rectangle d_rect = new Rectangle(0, 0, this.Width, this.Height);
                    // The control's Location in the parent is used as pixel coordinates in the
                    // parent's image. For example, a 100x30 control at (40,10) copies image pixels
                    // 40 to 139 across and 10 to 39 down.
                    Rectangle s_rect = new Rectangle(this.Location.X, this.Location.Y, this.Width, this.Height);

                    g.DrawImage(this.Parent.BackgroundImage, d_rect, s_rect, GraphicsUnit.Pixel);
                }

                this.BackgroundImage = bitmap;
            }

            // The old image is disposed in both branches, whoever assigned it.
            if (old_image != null)
            {
                old_image.Dispose();
            }
        }

        //---------------------------------------------------------------------

        private int m_freeze_count = 0;

        //---------------------------------------------------------------------

        protected bool FreezePainting
        {
            get
            {
                return m_freeze_count > 0;
            }

            // Freeze requests nest. Only the first one (count 0 to 1) sends WM_SETREDRAW 0, and
            // only releasing the last one (1 to 0) sends WM_SETREDRAW 1 and invalidates the
            // control and its children, so paints skipped meanwhile are redone. A true value while
            // the handle is missing or the control is hidden is neither counted nor applied. A
            // false value at count 0 does nothing.
            set
            {
                if (value && this.IsHandleCreated && this.Visible)
                {
                    ++m_freeze_count;

                    if (m_freeze_count == 1)
                    {
                        APICore.SendMessage(this.Handle, APICore.WM_SETREDRAW, 0, 0);
                    }

                    return;
                }

                if (!value)
                {
                    if (m_freeze_count > 0)
                    {
                        --m_freeze_count;

                        if (m_freeze_count == 0)
                        {
                            APICore.SendMessage(this.Handle, APICore.WM_SETREDRAW, 1, 0);
                            this.Invalidate(true);
                        }
                    }
                }
            }
        }

        //---------------------------------------------------------------------

    }

}
