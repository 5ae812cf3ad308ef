using System;
using System.Drawing;
using System.Windows.Forms;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
	public class ControlBarButton : UserControl
	{
		public enum ButtonType { Minimise, Close }

		public ButtonType Mode 
		{ 
			get { return m_mode;}
			set
			{
				m_mode = value; 
				CacheImages();
				this.Invalidate(true);
			}
		}
		private ButtonType m_mode = ButtonType.Minimise;

		#region Cached Images
		private Image m_normal = null;
		private Image m_click = null;
		private Image m_hover = null;
		private Image m_disabled = null;
		#endregion

		private bool m_mouse_hover = false;		//used to determine if the mouse is hovering over the button
		private bool m_mouse_down = false;		//used to know if the mouse is held "down" over the button

		public ControlBarButton()
		{
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			this.SetStyle(ControlStyles.ResizeRedraw, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.StandardDoubleClick, false);
		}

		private void CacheImages()
		{
			try
			{
				string basepath = string.Format("Images.Buttons.ControlBar.{0}", this.m_mode);
				m_normal	= Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(string.Format("{0}.normal.bmp", basepath));
				m_hover		= Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(string.Format("{0}.hover.bmp", basepath));
				m_click		= Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(string.Format("{0}.click.bmp", basepath));
				m_disabled	= Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(string.Format("{0}.disabled.bmp", basepath));
			}
			catch {}
		}

		#region Events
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
			m_mouse_down  = false;
			this.Invalidate(true);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			if (e.Button == MouseButtons.Left && this.Cursor != Cursors.Help)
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
		#endregion

		#region Overloading Functions
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Image background = null;
			if (this.Enabled)
			{
				if (m_mouse_down)
				{
					background = m_click;
				}
				else if (m_mouse_hover)
				{
					background = m_hover;
				}
				else
				{
					background = m_normal;
				}
			}
			else
			{
				background = m_disabled;
			}

			if (background != null)
			{
				e.Graphics.DrawImage(background, 0, 0);
			}
	
		}
		#endregion
	}

}
