/*
 * Shows a borderless, topmost modal dialog that takes the standard MessageBoxButtons,
 * MessageBoxIcon and MessageBoxDefaultButton values and draws its own text, title bar and icon.
 * The Show overloads fill in defaults and all reach the six-argument Show, which splits the
 * message into lines and builds the form. The constructor must run CacheIcon, then CalculateSize,
 * then AddButtons. The size needs the icon width and the final button width, and the buttons are
 * placed from the finished form size. Button captions come from a string table read once in the
 * static constructor, and each ButtonControl closes the form with its own DialogResult.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Braderio.UIBase
{
	/// <summary>
	/// Summary description for MessageBox.
	/// </summary>
	public class StyledMessageBox : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblTitle;

		//---------------------------------------------------------------------

		private System.ComponentModel.Container components = null;

		//---------------------------------------------------------------------

		private static System.Collections.Hashtable sm_button_text;

		//---------------------------------------------------------------------

		private string[] m_lines = null;
		private MessageBoxButtons m_buttons = MessageBoxButtons.OK;
		private MessageBoxIcon m_icon = MessageBoxIcon.None;
		/// <summary>
		/// Height of one text line; CalculateSize sets it from the tallest measured line, and
		/// OnPaint uses it.
		/// </summary>
		private int m_row_height = 10;
		/// <summary>
		/// Starts at 80 as the minimum; CalculateButtonSize may widen it to fit the longest
		/// caption, rounded up to a multiple of 8.
		/// </summary>
		private int m_button_width = 80;

		//---------------------------------------------------------------------

		private Icon m_cached_icon = null;

		//---------------------------------------------------------------------

		private StyledMessageBox(string[] lines, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//

			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.UserPaint, true);

			//

			this.Text = caption;
			// The caption goes to both the form's Text and the drawn title label, because the
			// borderless form shows no title of its own.
			this.lblTitle.Text = caption;

			m_lines = lines;
			m_buttons = buttons;
			m_icon = icon;

			//

			CacheIcon();
			CalculateSize();
			AddButtons();
		}

		//---------------------------------------------------------------------


		static StyledMessageBox()
		{
			//

			sm_button_text = new System.Collections.Hashtable();

			//

			sm_button_text[DialogResult.Abort] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_ABORT"];
			// These lookups run once, the first time the type is used, so the captions reflect the
			// string table at that moment.
			sm_button_text[DialogResult.Cancel] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_CANCEL"];
			sm_button_text[DialogResult.Ignore] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_IGNORE"];
			sm_button_text[DialogResult.No] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_NO"];
			sm_button_text[DialogResult.OK] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_OK"];
			sm_button_text[DialogResult.Retry] =ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_RETRY"];
			sm_button_text[DialogResult.Yes] = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_MSGBOX_YES"];
		}

		//---------------------------------------------------------------------

		private void CacheIcon()
		{
			// Hand, Question, Exclamation and Asterisk map to system icons; the Error, Stop,
			// Warning and Information values share those numbers. None, or any other value, leaves
			// m_cached_icon null, which means no icon column in layout or paint.
			switch (m_icon)
			{
				case MessageBoxIcon.Hand : 
					m_cached_icon = SystemIcons.Error;
					break;

				case MessageBoxIcon.Question : 
					m_cached_icon = SystemIcons.Question;
					break;

				case MessageBoxIcon.Exclamation : 
					m_cached_icon = SystemIcons.Exclamation;
					break;

				case MessageBoxIcon.Asterisk : 
					m_cached_icon = SystemIcons.Asterisk;
					break;
			}
		}

		//---------------------------------------------------------------------

		private void AddButtons()
		{
			int button_count = this.ButtonCount;
			int total_button_width = this.TotalButtonWidth;

			//

			int x_start = (this.Width - total_button_width) / 2;
			// Buttons sit 42 pixels above the bottom edge, the space CalculateSize reserves for
			// them, and x_start centres the row. Example: a 400-wide form with three 80-wide
			// buttons has a total of 256, so x_start is 72.
			int y_start = this.Height - 42;

			//

			for (int iter = 0; iter < button_count; ++iter)
			{
				DialogResult d_res = this.GetButton(iter);

				//

				ButtonControl ctl = new ButtonControl();
				
				ctl.Text = sm_button_text[d_res].ToString();
				ctl.Size = new Size(m_button_width, 32);
				ctl.Location = new Point(x_start, y_start);
				ctl.Parent = this;

				// Clicking this button sets the form's DialogResult and closes it, which ends
				// ShowDialog with this value.
				ctl.DialogResult = d_res;

				this.Controls.Add(ctl);

				//
			
				x_start += (ctl.Width + 8);
			}
		}

		//---------------------------------------------------------------------

		int ButtonCount
		{
			// Three for YesNoCancel and AbortRetryIgnore, one for OK, and two for every other
			// value, including OKCancel, YesNo and RetryCancel.
			get
			{
				switch (m_buttons)
				{
					case MessageBoxButtons.YesNoCancel : 
					case MessageBoxButtons.AbortRetryIgnore : 
						return 3;

					case MessageBoxButtons.OK : 
						return 1;
				}

				return 2;
			}
		}

		//---------------------------------------------------------------------

		int TotalButtonWidth
		{
			get
			{
				int count = ButtonCount;
				// Buttons plus the 8-pixel gaps between them: three buttons 80 wide give 240 + 16
				// = 256.
				return (count * m_button_width) + ((count - 1) * 8);
			}
		}

		//---------------------------------------------------------------------

		DialogResult GetButton(int idx)
		{
			// Maps a left-to-right index to its result for m_buttons. An index past the last
			// button of the set falls out of the switch and throws; AddButtons and
			// CalculateButtonSize stop at ButtonCount, so they never pass such an index.
			switch (idx)
			{
				case 0 : 
						{
							switch (m_buttons)
							{
								case MessageBoxButtons.AbortRetryIgnore : 
									return DialogResult.Abort;

								case MessageBoxButtons.OK : 
								case MessageBoxButtons.OKCancel : 
									return DialogResult.OK;

								case MessageBoxButtons.RetryCancel : 
									return DialogResult.Retry;

								case MessageBoxButtons.YesNoCancel : 
								case MessageBoxButtons.YesNo : 
									return DialogResult.Yes;
							}

						} break;

				case 1 : 
						{

							switch (m_buttons)
							{
								case MessageBoxButtons.AbortRetryIgnore : 
									return DialogResult.Retry;

								case MessageBoxButtons.YesNoCancel : 
								case MessageBoxButtons.YesNo : 
									return DialogResult.No;

                                case MessageBoxButtons.OKCancel:
                                case MessageBoxButtons.RetryCancel:
                                    return DialogResult.Cancel;

							}

						} break;

				case 2 : 
						{
							switch (m_buttons)
							{
								case MessageBoxButtons.AbortRetryIgnore : 
									return DialogResult.Ignore;

								case MessageBoxButtons.YesNoCancel : 
									return DialogResult.Cancel;
							}

						} break;
			}

			//

			throw new Exception("Unknown button");
		}

		//---------------------------------------------------------------------

		private void CalculateButtonSize()
		{
			// Starting at MinValue lets the first measured caption win; the result is then raised
			// to at least the current m_button_width.
			float max_len = Single.MinValue;

			using (Bitmap b = new Bitmap(1, 1))
			{
				using (Graphics g = Graphics.FromImage(b))
				{
					using (Font f = new Font("Verdana", 10.0f, FontStyle.Bold)) 
					{
						for(int iter = 0; iter < ButtonCount; ++iter)
						{
							string text = sm_button_text[GetButton(iter)].ToString();
	
							SizeF wh = g.MeasureString(text, f);
							max_len = Math.Max(max_len, wh.Width);
						}
					}
				}
			}
			
			//
			
			int n_max_len = Math.Max((int) max_len, m_button_width);

			// Rounds up to a multiple of 8: for example, a 91-pixel caption gives 96.
			while ((n_max_len % 8) != 0)
				++n_max_len;

			//

			m_button_width = n_max_len;
		}

		//---------------------------------------------------------------------

		private void CalculateSize()
		{
			// The button width must be final before TotalButtonWidth is used below.
			CalculateButtonSize();

			//

			float    max_height = Single.MinValue;
			float    max_width = Single.MinValue;

			//

			using (Bitmap b = new Bitmap(1, 1))
			{
				using (Graphics g = Graphics.FromImage(b))
				{
					using (Font f = new Font("Verdana", 10.0f, FontStyle.Bold)) 
					{
						foreach (string str in m_lines)
						{
							SizeF line_wh = g.MeasureString(str, f);

							//

							max_height = Math.Max(max_height, line_wh.Height);
							max_width = Math.Max(max_width, line_wh.Width);
						}
					}

					//

					m_row_height = (int) max_height;

					//

					SizeF wh = g.MeasureString(lblTitle.Text, lblTitle.Font);
						
					//

					max_height = Math.Max(max_height, wh.Height);
					// The title counts toward both maxima, so a title taller than the text also
					// raises the per-line height used in the total.
					max_width = Math.Max(max_width, wh.Width);

					//

					max_width = Math.Max(max_width, (float) TotalButtonWidth);
				}

				//padding

				max_width += 30;

				//

				max_height *= m_lines.Length;

				//title

				max_height += (lblTitle.Height + (m_lines.Length * 5) + 5);

				//

				max_height += 42;

				//

				max_height = Math.Max(max_height, 128);

				//

				if (m_cached_icon != null)
				{
					// The icon column is 20 pixels wider than the icon, the same delta_x that
					// OnPaint shifts the text by.
					max_width += (m_cached_icon.Width + 20);
				}

				//

				this.Size = new Size((int) max_width, (int) max_height);
			}
		}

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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblTitle = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblTitle
			// 
			this.lblTitle.BackColor = System.Drawing.Color.Black;
			this.lblTitle.Dock = System.Windows.Forms.DockStyle.Top;
			this.lblTitle.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblTitle.ForeColor = System.Drawing.Color.Red;
			this.lblTitle.Location = new System.Drawing.Point(0, 0);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new System.Drawing.Size(400, 16);
			this.lblTitle.TabIndex = 0;
			this.lblTitle.Text = "[Title]";
			this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// frmMessageBox
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(400, 149);
			this.ControlBox = false;
			this.Controls.Add(this.lblTitle);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "frmMessageBox";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "frmMessageBox";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		//---------------------------------------------------------------------

		public static DialogResult Show(IWin32Window parent, string msg, string caption)
		{
			return Show(parent, msg, caption, MessageBoxButtons.OK);
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(IWin32Window parent, string msg)
		{
			return Show(parent, msg, null);
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(string msg)
		{
			return Show(null, msg);
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(IWin32Window parent, string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return Show(parent, msg, caption, buttons, icon, MessageBoxDefaultButton.Button1);
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return Show(null, msg, caption, buttons, icon);
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(IWin32Window parent, string msg, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton default_button)
		{
			if (null == caption)
			{
				// Only a null caption is replaced; an empty string is kept.
				caption = ApplicationConfiguration.ApplicationDefinition.Features["LogoName"].SimpleData;
			}

			// A null msg throws here. The two-character sequence backslash-n becomes a real
			// newline, so text with a literal \n escape still breaks into lines.
			msg = msg.Replace(@"\n", "\n");

			// Splits on '\n' only, so a '\r' before it stays at the end of that line's text.
			string[] lines = msg.Split("\n".ToCharArray());

			//

			StyledMessageBox msgBox = new StyledMessageBox(lines, caption, buttons, icon);
			
			//

			if (null == parent)
			{
				// With no owner, CenterParent has nothing to centre on, so the screen is used
				// instead.
				msgBox.StartPosition = FormStartPosition.CenterScreen;
			}

			// The buttons were added last, in order; Button2 and Button3 count 256 and 512.
			msgBox.ActiveControl = msgBox.Controls[msgBox.Controls.Count - msgBox.ButtonCount + (int)default_button / 256];

			// ShowDialog returns the DialogResult set by the clicked ButtonControl before it
			// closes the form.
			return (msgBox.ShowDialog(parent));
		}

		//---------------------------------------------------------------------

		public static DialogResult Show(IWin32Window parent, string msg, string caption, MessageBoxButtons buttons)
		{
			return Show(parent, msg, caption, buttons, MessageBoxIcon.None);
		}

		//---------------------------------------------------------------------

		protected override void OnPaint(PaintEventArgs e)
		{
			// The border is drawn by hand because FormBorderStyle is None.
			base.OnPaint (e);
			
			//

			e.Graphics.DrawRectangle(Pens.Black, 0, 0, Width - 1, Height - 1);

			//

			int t_height = this.Height - 47 - (lblTitle.Height + 5);

			// The block height used for centring is n rows plus n-1 row-sized gaps: three lines of
			// 16 give 48 + 32 = 80. t_dif is half the leftover text-area height, and a negative
			// value counts as 0, so the text starts just below the title.
			int total_height = (m_row_height * m_lines.Length) + ((m_lines.Length - 1) * m_row_height);
			int t_dif = (t_height - total_height) / 2;
			
			//
			int y_start = lblTitle.Height + 5 + (t_dif > 0 ? t_dif : 0);

			//

			int total_width = this.Width;

			int delta_x = 0;

			if (m_cached_icon != null)
			{
				// For a 128-high form with a 16-high title and a 32-pixel icon: 128 - 11 = 117,
				// and (117 - 32) / 2 = 42, so the icon is drawn at (10, 42).
				int icon_y_start = this.Height - (lblTitle.Height - 5);
				int t_iy_dif = (icon_y_start - m_cached_icon.Height) / 2;

				//

				e.Graphics.DrawIcon(m_cached_icon, 10, t_iy_dif);

				//

				delta_x = m_cached_icon.Width + 20;
				// Text is centred within the width to the right of the icon column, then shifted
				// right by the column width.
				total_width -= delta_x;
			}

			//

			using (Font f = new Font("Verdana", 10.0f, FontStyle.Bold)) 
			{
				foreach (string txt in m_lines)
				{
					SizeF wh = e.Graphics.MeasureString(txt, f);

					//
					int x_start = (total_width - (int) wh.Width) / 2;
					x_start += delta_x;
	
					//
                    e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    e.Graphics.DrawString(txt, f, Brushes.Black, x_start, y_start, StringFormat.GenericDefault);

					//

					y_start += (int) wh.Height;
					// Each line moves down by its own measured height plus 1 pixel.
					++y_start;
				}
			}
		}

		//---------------------------------------------------------------------
	}
	
}
