using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Braderio.UIBase;

namespace UIControls.StyledControls
{
	public class BackgroundImageControl : System.Windows.Forms.UserControl
	{
		protected bool m_solid_background = true;

		private string m_left_cap   = "";
		private string m_right_cap  = "";
		private string m_top_cap    = "";
		private string m_bottom_cap = "";
		private string m_main_image = "";

		private Image m_left_img	= null;
		private Image m_right_img   = null;
		private Image m_top_img		= null;
		private Image m_bottom_img  = null;
		private Image m_main_img    = null;

		private System.ComponentModel.IContainer components = null;

		public BackgroundImageControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		#region Override Events
		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// The bitmap is only rebuilt when its size no longer matches the control.
			if (this.BackgroundImage == null || this.BackgroundImage.Width != this.Width || this.BackgroundImage.Height != this.Height)
			{
				ForceRepaint();
			}
		}

		private void ForceRepaint()
		{
            // Bitmap cannot be created with a zero dimension, so a collapsed control keeps its old
            // background.
            if (this.Width == 0 || this.Height == 0) return;

			Bitmap tmpbtm = new Bitmap(this.Width, this.Height);

			using (Graphics grph = Graphics.FromImage(tmpbtm))
			{
				PaintBackground(grph);
			}
			// Each rebuild replaces the previous bitmap as the background image.
			Image old_btm = this.BackgroundImage;
			this.BackgroundImage = tmpbtm;
			if (old_btm != null) old_btm.Dispose();
		}

		protected virtual void DrawBackground(Graphics g)
		{ }

		/// <summary>
		/// Paint the background and the image caps
		/// </summary>
		protected void PaintBackground(Graphics g)
		{
			try
			{
				SolidBrush background_brush = new SolidBrush(this.BackColor);
				if ( m_solid_background )
				{
					g.FillRectangle(background_brush, this.ClientRectangle);
				}
				else
				{
					DrawBackground(g);
				}


				// Reading these properties loads and caches any image not yet loaded.
				Image main_img = this.MainImage;
				Image left_img = this.LeftImage;
				Image right_img = this.RightImage;
				Image top_img = this.TopImage;
				Image bottom_img = this.BottomImage;
				
				if (main_img != null)
				{
					int curr_left_side = (left_img != null)?left_img.Width:0;
					// Tiles fill between the caps; without a right cap they run to the full width.
					int curr_right_side = (right_img != null)?this.Width - right_img.Width:this.Width;
					while (curr_left_side < curr_right_side) 
					{
						g.DrawImageUnscaledAndClipped(main_img, new Rectangle(curr_left_side, 0, main_img.Width, main_img.Height));
						curr_left_side += main_img.Width;
					}
					if (right_img != null)
					{
						// One more tile is drawn flush against the right cap so the last gap is
						// covered. With width 100, right cap 10 and tile 30, it sits at 60.
						int last_tile_left = this.Width - right_img.Width - main_img.Width;
						g.DrawImageUnscaledAndClipped(main_img, new Rectangle(last_tile_left, 0, main_img.Width, main_img.Height));						
					}
				}

				Rectangle side_region;

				if (left_img != null)
				{
					side_region = new Rectangle(0, 0, left_img.Width, left_img.Height);
					// On a solid background the cap area is refilled first so tiles beneath it do
					// not show through transparent cap pixels.
					if ( m_solid_background )
					{
						g.FillRectangle(background_brush, side_region);
					}
					g.DrawImageUnscaledAndClipped(left_img, side_region);
				}

				if (right_img != null)
				{
					side_region = new Rectangle(this.Width - right_img.Width, 0, right_img.Width, right_img.Height);
					if ( m_solid_background )
					{
						g.FillRectangle(background_brush, side_region);
					}
					g.DrawImageUnscaledAndClipped(right_img, side_region);
				}

				if (top_img != null)
				{
					g.DrawImageUnscaledAndClipped(top_img, new Rectangle(0, 0, top_img.Width, top_img.Height));
				}

				if (bottom_img != null)
				{
					g.DrawImageUnscaledAndClipped(bottom_img, new Rectangle(0, this.Height - bottom_img.Height, bottom_img.Width, bottom_img.Height));
				}
			}
			catch {}
		}

		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged (e);

			ForceRepaint();
		}
		#endregion

		#region Image Composition File Properties
		/// <summary>
		/// The resource name of the image to use for the left cap
		/// </summary>
		public string LeftCapFile
		{	
			get {return m_left_cap; }
			set { m_left_cap = value; m_left_img = null; ForceRepaint(); }
		}

		/// <summary>
		/// The resource name of the image to use for the right cap
		/// </summary>
		public string RightCapFile
		{	
			get {return m_right_cap; }
			set { m_right_cap = value; m_right_img = null; ForceRepaint(); }
		}

		/// <summary>
		/// The resource name of the image to use for the top cap
		/// </summary>
		public string TopCapFile
		{
			get {return m_top_cap; }
			set { m_top_cap = value; m_top_img = null; ForceRepaint(); }
		}

		/// <summary>
		/// The resource name of the image to use for the bottom cap
		/// </summary>
		public string BottomCapFile
		{	
			get {return m_bottom_cap; }
			set { m_bottom_cap = value; m_bottom_img = null; ForceRepaint(); }
		}

		/// <summary>
		/// The resource name of the image to use for the main rendering spot
		/// </summary>
		public string MainImageFile
		{			
			get {return m_main_image;	}
			// Like the cap setters this rebuilds the cached background bitmap.
			set { m_main_image = value; m_main_img = null; ForceRepaint();}
		}

		private Image LeftImage
		{
			get
			{
				m_left_img = CacheImage(m_left_img, m_left_cap);
				return m_left_img;
			}
		}

		private Image RightImage
		{
			get
			{
				m_right_img = CacheImage(m_right_img, m_right_cap);
				return m_right_img;
			}
		}

		private Image TopImage
		{
			get
			{
				m_top_img = CacheImage(m_top_img, m_top_cap);
				return m_top_img;
			}
		}

		private Image BottomImage
		{
			get
			{
				m_bottom_img = CacheImage(m_bottom_img, m_bottom_cap);
				return m_bottom_img;
			}
		}

		private Image MainImage
		{			
			get
			{
				m_main_img = CacheImage(m_main_img, m_main_image);
				return m_main_img;
			}
		}

		private Image CacheImage(Image img, string file)
		{
			// An empty name or failed load leaves the result null, and a load is retried on each
			// later read.
			if (img == null && file.Length > 0)
			{
				try
				{
					Image tmpimg = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition.Resources.GetResourceImage(file);
					if (tmpimg != null)
					{
						Bitmap tmpbtm = new Bitmap(tmpimg);
						// Pure green pixels in the resource become transparent.
						tmpbtm.MakeTransparent(Color.FromArgb(0,255,0));	//this might not be the correct rendering context...
						img = tmpbtm;
					}
				}
				catch {}
			}
			return img;
		}
		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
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
            this.components = new System.ComponentModel.Container();
        }
		#endregion
	}
}
