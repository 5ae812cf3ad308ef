/*
 * Implements an owner-drawn push button that renders its face into one of two cached bitmaps, one
 * for the released look and one for the pressed look, and copies the matching bitmap to the screen
 * on each paint. Mouse down flips the pressed state, Click flips it back for ordinary buttons, and
 * Mouse up flips it back only when no Click came in between; a flag records which case applies. A
 * persistent button keeps the flip, so each click latches it the other way. A DialogResult other
 * than None is set on the parent form, which is then closed. Size, text or enabled changes drop
 * both bitmaps so they are redrawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace Braderio.UIBase
{
	/// <summary>
	/// Summary description for Button.
	/// </summary>
	public class ButtonControl : System.Windows.Forms.UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		//---------------------------------------------------------------------

		private System.Drawing.Bitmap m_default_image = null;
		/// <summary>
		/// Together with m_default_image, caches the pressed-state face; null means it is redrawn
		/// at the next paint that needs it.
		/// </summary>
		private System.Drawing.Bitmap m_clicked_image = null;
		/// <summary>
		/// Set by Click and cleared by MouseDown, so MouseUp can tell whether Click already handled
		/// this press.
		/// </summary>
		private bool m_mouse_down_flag = false;
		/// <summary>
		/// When true, the Click handler keeps MouseDown's toggle, and the ButtonState setter may
		/// change the state.
		/// </summary>
		private bool m_is_persistent_button = false;
		private bool m_is_pressed = false;
		/// <summary>
		/// Any value other than None makes a click close the parent form with this result.
		/// </summary>
		private DialogResult m_dialog_result = DialogResult.None;

		//---------------------------------------------------------------------

		public ButtonControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			//

			this.SetStyle(System.Windows.Forms.ControlStyles.DoubleBuffer, true);
			this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
			this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
			// With StandardDoubleClick off, no DoubleClick event is raised for quick repeated
			// presses.
			this.SetStyle(System.Windows.Forms.ControlStyles.StandardDoubleClick, false);
		}

		//---------------------------------------------------------------------

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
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

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// ButtonControl
			// 
			this.Name = "ButtonControl";
			this.Size = new System.Drawing.Size(144, 32);
			this.Click += new System.EventHandler(this.ButtonControl_Click);
			this.SizeChanged += new System.EventHandler(this.ButtonControl_SizeChanged);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ButtonControl_MouseUp);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ButtonControl_MouseDown);

		}
		#endregion


		//---------------------------------------------------------------------

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

            // g stays null when the bitmap for the current state already exists, so most paints
            // just copy a cached image.
            Graphics g = null;

			//

			if (m_default_image == null && !ButtonState)
			{
				m_default_image = new Bitmap(Width, Height);
				g = Graphics.FromImage(m_default_image);
			}
			else if (m_clicked_image == null && ButtonState)
			{
				m_clicked_image = new Bitmap(Width, Height);
				g = Graphics.FromImage(m_clicked_image);
			}

			//

			if (g != null)
			{
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

				//

				Color outline_color = Color.Black;
				// Colours are chosen from m_is_pressed, which ButtonState returns, so each cached
				// bitmap gets the colours of its own state.
				Color gradient_color = m_is_pressed ? Color.Red : Color.White;
            
				Brush text_brush_down = m_is_pressed ? Brushes.Yellow : (Enabled ? Brushes.Black : Brushes.Gray);
				Brush text_brush_up = Brushes.Gray;
				int i_width = 1;

				//

				Rectangle rect = new Rectangle(0, 0, Size.Width - 1, Size.Height - 1);

				//

                Pen outline_pen = new Pen(outline_color, i_width);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;   //with high quality smoothing on when writing to frame buffer (for CBA) there are alpha blending
                                                                                    //  issues that generate halos when blending
                g.DrawRectangle(outline_pen, rect);

				//
				rect = Rectangle.Inflate(rect, -i_width, -i_width);
				// Inflating by -1 trims 1 pixel from each side; adding 1 back to width and height
				// makes the box reach the outline's right and bottom line. For a 144x32 control,
				// rect (0,0,143,31) becomes (1,1,141,29), then (1,1,142,30).
				rect.Width += i_width;
				rect.Height += i_width;

				//

				using (System.Drawing.Drawing2D.LinearGradientBrush pgb = new System.Drawing.Drawing2D.LinearGradientBrush(rect, gradient_color, outline_color, System.Drawing.Drawing2D.LinearGradientMode.ForwardDiagonal))
				{
                    g.FillRectangle(pgb, rect);

					//

					using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
					{
						// Inflating by its own size makes the ellipse three times the inner box;
						// it is then shifted left by a third of the control width. For 144 wide:
						// (1,1,142,30) becomes (-141,-29,426,90), then X is -189, which puts the
						// centre colour at x 24.
						Rectangle r_to_use = Rectangle.Inflate(rect, rect.Width, rect.Height);
						r_to_use.X -= (Bounds.Width / 3);

						//

						path.AddEllipse(r_to_use);

						//

						using (System.Drawing.Drawing2D.PathGradientBrush pthgrb = new System.Drawing.Drawing2D.PathGradientBrush(path))
						{
							pthgrb.CenterColor = gradient_color;
							pthgrb.SurroundColors = new Color[] { outline_color };

							//
							int delta = 3;

							// Only the inner box, shrunk by 3 on each side, gets the path
							// gradient, leaving a 3-pixel rim of the linear gradient.
							rect = Rectangle.Inflate(rect, -delta, -delta);

                            g.FillRectangle(pthgrb, rect);
						}
					}
				}

				//

				using (Font f = new Font("Verdana", 10.0f, FontStyle.Bold)) 
				{
					SizeF wh = g.MeasureString(Text, f);

					StringFormat sf = new StringFormat();
					sf.Alignment = StringAlignment.Center;

					// The measured text is centred, then drawn twice: gray offset by (1,1) as a
					// shadow, then in the state colour at the centred spot.
					RectangleF text_rect = new RectangleF((this.Size.Width - wh.Width) / 2, (this.Size.Height - wh.Height) / 2, wh.Width, wh.Height);
					
					//

					text_rect.X = text_rect.X + 1;
					text_rect.Y = text_rect.Y + 1;
						
					//Colour up
					g.DrawString(Text, f, text_brush_up, text_rect, sf);

					text_rect.X = text_rect.X - 1;
					text_rect.Y = text_rect.Y - 1;

					g.DrawString(Text, f, text_brush_down, text_rect, sf);
				}
			}

			//

			if (!ButtonState)
				e.Graphics.DrawImageUnscaled(m_default_image, this.ClientRectangle);
			else
				e.Graphics.DrawImageUnscaled(m_clicked_image, this.ClientRectangle);
		}

		//---------------------------------------------------------------------

		public bool PersistentButton
		{
			get
			{
				return m_is_persistent_button;
			}

			set 
			{
				lock (this)
				{
					m_is_persistent_button = value;
				}
			}
		}

		//---------------------------------------------------------------------

		public bool ButtonState
		{
			// Ignored for non-persistent buttons, whose state follows the mouse only; Refresh runs
			// either way.
			set
			{
				lock (this)
				{
					if (PersistentButton)
					{
						m_is_pressed = value;
					}
				}

				//

				Refresh();
			}

			get
			{
				return m_is_pressed;
			}
		}

		//---------------------------------------------------------------------

		private void ButtonControl_Click(object sender, EventArgs e)
		{
			// WinForms raises Click before MouseUp, so the MouseUp that follows sees this flag and
			// does not toggle again.
			m_mouse_down_flag = true;

			//

			if (!PersistentButton)
            {
				// Undoes MouseDown's toggle so an ordinary button returns to released; a
				// persistent button keeps the new state.
				m_is_pressed = !m_is_pressed;
				Refresh();
			}

			//

			if (DialogResult != DialogResult.None)
			{
				try
				{
					// When the button is not on a form, ParentForm is null; the empty catch
					// absorbs that, and any exception from Close.
					ParentForm.DialogResult = DialogResult;
					ParentForm.Close();
				}
				catch
				{
				}
			}
		}

		//---------------------------------------------------------------------

		private void ButtonControl_MouseDown(object sender, MouseEventArgs e)
		{
			// Clears the flag for this new press and shows the other face at once.
			m_mouse_down_flag = false;

			//

			m_is_pressed = !m_is_pressed;
			Refresh();
		}

		//---------------------------------------------------------------------

		private void ButtonControl_MouseUp(object sender, MouseEventArgs e)
		{
			// A release with no Click before it, such as releasing outside the button, flips the
			// state back.
			if (!m_mouse_down_flag)
			{
				m_is_pressed = !m_is_pressed;
				Refresh();
			}
		}

		//---------------------------------------------------------------------
		private void ButtonControl_SizeChanged(object sender, EventArgs e)
		{
			// The cached faces have the old Width and Height, so both are dropped and redrawn at
			// the new size.
			m_default_image = m_clicked_image = null;
			Refresh();
		}

		//---------------------------------------------------------------------

		public DialogResult DialogResult
		{
			set { m_dialog_result = value; }
			get { return m_dialog_result; }
		}

		//---------------------------------------------------------------------

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged (e);

			//

			m_default_image = m_clicked_image = null;
			// The text is baked into both cached faces, so they are discarded.
			Refresh();
		}

		//---------------------------------------------------------------------

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged (e);

			//

			m_default_image = m_clicked_image = null;
			// Enabled picks the black or gray text brush inside the cached faces, so they are
			// rebuilt.
			Refresh();
		}
	}
}
