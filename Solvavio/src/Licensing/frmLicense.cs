/*
 * Shows a borderless licence-entry dialog with rounded corners and a one-pixel outline, and
 * applies the entered user name and licence key. The constructor builds two rounded region handles
 * from the form size at that moment. OnPaint fills the outer handle with the outline colour and
 * the inset one with the background, and OnClosed releases both. The nested Implementation class
 * finds its controls by name and wires the buttons once after construction. On OK it passes both
 * fields to the licence manager and closes the dialog only when that call succeeds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Braderio.UIBase;

using Solvavio.Interfaces;
using Solvavio.Licensing;

using UIControls;
using UIControls.StyledControls;

namespace Solvavio.Licensing
{
	class frmLicense : FormBase
	{
		public frmLicense() : 
				base("frmLicense",new Implementation())
		{
			FormBorderStyle = FormBorderStyle.None;

			BackColor = Color.FromArgb(255,250,156);

			// The inner region is inset by one pixel on the top and left and ends one pixel short
			// of the right and bottom. For a 300 by 200 form it spans 1,1 to 299,199, so the outer
			// region shows as a thin ring around it.
			m_region_handle = APICore.CreateRoundRectRgn(0,0,Width,Height,16,16);
			m_sub_region = APICore.CreateRoundRectRgn(1,1,Width-1,Height-1,16,16);

			// Clips the window itself to the outer rounded shape, since the border style no longer
			// draws a frame.
			Region = System.Drawing.Region.FromHrgn(m_region_handle);

			//	Create a drag-able control bar

			CustomControlBar ccb = new CustomControlBar();

			ccb.Dock = DockStyle.Top;
			ccb.MinimiseVisible = false;
			ccb.ShowBorder = true;

			ccb.Parent = this;

			Controls.Add(ccb);

			ccb.ControlText = ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LIC_DLG_TITLE"];
		}

		private IntPtr m_region_handle = IntPtr.Zero;
		private IntPtr m_sub_region = IntPtr.Zero;

		/// <summary>
		/// Both handles are freed together under one check and then zeroed, so a repeated close
		/// does nothing. Any error while freeing is ignored, so closing cannot fail here.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed (e);

			try
			{
				if(m_region_handle != IntPtr.Zero)
				{
					APICore.DeleteObject(m_region_handle);
					APICore.DeleteObject(m_sub_region);

					m_region_handle = IntPtr.Zero;
					m_sub_region = IntPtr.Zero;
				}
			}
			catch
			{
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			PaintBackgroundAndBorder(e.Graphics);
		}

		private void PaintBackgroundAndBorder(Graphics g)
		{
			SolidBrush outline_brush = new SolidBrush(Color.FromArgb(191,141,1));

			g.FillRegion(outline_brush,Region);

			using(Region r = Region.FromHrgn(m_sub_region))
			{
				g.FillRegion(new SolidBrush(BackColor),r);
			}
		}

		/// <summary>
		/// Each accessor looks the control up by name on every call and yields null when the
		/// control is missing or of another type.
		/// </summary>
		private class Implementation : Valtania.ResourceManager.UIFunctionality
		{
			protected Label Label0
			{
				get
				{
					return ControlByName("Label0") as Label;
				}
			}

			protected Label Label1
			{
				get
				{
					return ControlByName("Label1") as Label;
				}
			}

			protected Label Label2
			{
				get
				{
					return ControlByName("Label2") as Label;
				}
			}

			protected TextBox txtUsername
			{
				get
				{
					return ControlByName("txtUsername") as TextBox;
				}
			}

			protected TextBox txtLicense
			{
				get
				{
					return ControlByName("txtLicense") as TextBox;
				}
			}

			protected RoundedYellowButton cmdOK
			{
				get
				{
					return ControlByName("cmdOK") as RoundedYellowButton;
				}
			}

			protected RoundedYellowButton cmdCancel
			{
				get
				{
					return ControlByName("cmdCancel") as RoundedYellowButton;
				}
			}

			protected LinkLabel lnkPurchase
			{
				get
				{
					return ControlByName("lnkPurchase") as LinkLabel;
				}
			}

			private bool m_done_pc = false;

			public override void OnPostConstruction()
			{
				base.OnPostConstruction ();

				// The flag keeps the handlers from being attached twice, which would run each
				// click handler once per attachment.
				if(!m_done_pc)
				{
					m_done_pc = true;
				
					cmdOK.Click += new EventHandler(cmdOK_Click);
					cmdCancel.Click +=new EventHandler(cmdCancel_Click);
					lnkPurchase.Click +=new EventHandler(lnkPurchase_Click);
				}
			}

			private void lnkPurchase_Click(object sender, EventArgs e)
			{
				try
				{
					System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo("http://www.vendor-site.example/");

					System.Diagnostics.Process.Start(si);
				}
				catch
				{
				}
			}

			private void cmdCancel_Click(object sender, EventArgs e)
			{
				(Parent as Form).Close();
			}

			private void cmdOK_Click(object sender, EventArgs e)
			{
				try
				{
					// Missing input is raised as an exception so it reaches the same message box
					// as a rejected licence. On any error the dialog stays open for another try.
					if(txtLicense.Text.Length == 0 ||
						txtUsername.Text.Length == 0)
					{
						throw new Exception(ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LIC_ENTER_ALL_DETAILS"]);
					}

					(ObjectBroker.LicenseManager as LicenseManager).LicenseApplication(txtUsername.Text,txtLicense.Text);

					StyledMessageBox.Show(
						Parent,
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_LICENSE_ACCEPTED"],
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_APP_TITLE"],
						MessageBoxButtons.OK,
						MessageBoxIcon.Asterisk);

					(Parent as Form).Close();
				}
				catch(Exception exc)
				{
					StyledMessageBox.Show(
						Parent,
						exc.Message,
						ApplicationConfiguration.ApplicationDefinition.StringTable["IDS_APP_TITLE"],
						MessageBoxButtons.OK,
						MessageBoxIcon.Stop);
				}
			}
		}
	}
}
