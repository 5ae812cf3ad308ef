/*
 * Provides a caption strip holding minimise and close buttons, with a tiled background image
 * loaded from the application resources, an optional border and optional text. Pressing the left
 * button on the strip and dragging moves the top-level control. OnMouseDown stores the press point
 * in m_mouse_offset and sets m_moving, OnMouseMove reads both, and OnMouseUp clears m_moving. Both
 * button handlers and the drag act on TopLevelControl, so the bar is meant to sit inside a form.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
	public class CustomControlBar : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Holds the negated press point in this bar's client coordinates, so adding it to the
		/// screen cursor position gives the new top-left corner. For example, a press at (10,4)
		/// with the cursor at screen (500,300) puts the top-level control at (490,296).
		/// </summary>
		protected System.Drawing.Point m_mouse_offset = new System.Drawing.Point(0,0);
		protected bool m_moving = false;
		protected bool m_show_border = false;
		protected string m_control_text = "";

		public CustomControlBar()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			this.BackgroundImage = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage("Images.ControlBar.background.bmp");
			this.BackgroundImageLayout = ImageLayout.Tile;
		}
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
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
			this.cmdMinimise = new ControlBarButton();
			this.cmdClose = new ControlBarButton();
			this.SuspendLayout();
			// 
			// cmdMinimise
			// 
			this.cmdMinimise.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
			this.cmdMinimise.Location = new System.Drawing.Point(0, 0);
			this.cmdMinimise.Mode = ControlBarButton.ButtonType.Minimise;
			this.cmdMinimise.Name = "cmdMinimise";
			this.cmdMinimise.Size = new System.Drawing.Size(28, 15);
			this.cmdMinimise.TabIndex = 0;
			this.cmdMinimise.Click += new System.EventHandler(this.cmdMinimise_Click);
			// 
			// cmdClose
			// 
			this.cmdClose.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right));
			this.cmdClose.Location = new System.Drawing.Point(30, 0);
			this.cmdClose.Mode = ControlBarButton.ButtonType.Close;
			this.cmdClose.Name = "cmdClose";
			this.cmdClose.Size = new System.Drawing.Size(28, 15);
			this.cmdClose.TabIndex = 1;
			this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
			// 
			// CustomControlBar
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.cmdClose);
			this.Controls.Add(this.cmdMinimise);
			this.Name = "CustomControlBar";
			this.Size = new System.Drawing.Size(64, 16);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// TopLevelControl is cast to Form, so the bar has to be hosted in a Form for this handler
		/// and cmdClose_Click to act.
		/// </summary>
		private void cmdMinimise_Click(object sender, System.EventArgs e)
		{
			(this.TopLevelControl as Form).WindowState = FormWindowState.Minimized;
		}

		private void cmdClose_Click(object sender, System.EventArgs e)
		{
			(this.TopLevelControl as Form).Close();
		}

		public string ControlText
		{
			get
			{
				return m_control_text;
			}
			set
			{
				m_control_text = value;
				this.Invalidate(true);
			}
		}

		public bool ShowBorder
		{
			get
			{
				return m_show_border;
			}
			set
			{
				m_show_border = value;
				this.Invalidate(true);
			}
		}

		#region Events
		protected override void OnPaint(PaintEventArgs e)
		{
			// The base call paints the tiled background image first, so the border and text below
			// are drawn over it.
			base.OnPaint(e);

			if (m_show_border)
			{
				Pen borderPen = new Pen(Color.FromArgb(191, 141, 1), 1);
				e.Graphics.DrawLine(borderPen, new Point(0, 0), new Point(0, this.Height));
				// The right border line is drawn at Width - 2 rather than Width - 1.
				e.Graphics.DrawLine(borderPen, new Point(this.Width - 2, 0), new Point(this.Width - 2, this.Height));
			}

			if (m_control_text.Length > 0)
			{
				Font sysFont = new Font("Trebuchet", 10, FontStyle.Regular);
				// The text is drawn at (8,0) in a fixed font, whatever font the control has.
				e.Graphics.DrawString(m_control_text, sysFont, new SolidBrush(Color.FromArgb(149, 105, 1)), new PointF(8, 0));
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			if (e.Button == MouseButtons.Left)
			{
				int nDeltaX = -e.X;
				int nDeltaY = -e.Y;
				m_mouse_offset = new Point(nDeltaX, nDeltaY);
				m_moving = true;
			}			
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
			if (m_moving)
			{
				// MousePosition is in screen coordinates, the same space a top-level control's
				// Location uses.
				Point pt = System.Windows.Forms.Control.MousePosition;
				pt.Offset(m_mouse_offset.X, m_mouse_offset.Y);
				this.TopLevelControl.Location = pt;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp (e);
			// Any button release ends the drag, not just the left button.
			m_moving = false;
		}
		#endregion

		/// <summary>
		/// These pass straight to the child buttons, which InitializeComponent creates during
		/// construction.
		/// </summary>
		public bool CloseEnabled
		{
			get { return cmdClose.Enabled; }
			set { cmdClose.Enabled = value; }
		}

		public bool CloseVisible
		{
			get { return cmdClose.Visible; }
			set { cmdClose.Visible = value; }
		}

		public bool MinimiseVisible
		{
			get { return cmdMinimise.Visible; }
			set { cmdMinimise.Visible = value; }
		}

		private ControlBarButton cmdMinimise;
		private ControlBarButton cmdClose;
	}
}
