/*
 * Wizard intro page that builds its base page under the name "wizPage1" and puts the page's
 * behaviour in the nested Implementation class, which finds controls by name. When
 * OnPostConstruction first runs, Implementation shows the entry assembly's version, shows the
 * trial label unless the product is registered, sets the logo and splash image, and wires the
 * license, splash, mouse and button handlers. A one-second timer polls the enclosing wizard,
 * reached as Parent.Parent, until it offers an update link. Clicks on the splash image are turned
 * into link targets by the splash manager.
 */
namespace Wizard
{
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Reflection;
	
	using Valtania.ResourceManager;
	using Braderio.UIBase.ApplicationConfiguration;
	using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
	using UIControls.StyledControls;
	using Solvavio.Interfaces;
	using UIControls.HelpSystem;

	/// <summary>
	/// Solvavio wizard page 1
	/// </summary>
	public class wizPage1_Intro : 
		WizardBase.IntroPage
	{
		public wizPage1_Intro() : base("wizPage1", new Implementation())
		{
			InitializeComponent();
		}

		public override void Deserialise(IDictionary vars)
		{
			base.Deserialise (vars);
		}

		/// <summary>
		/// Reads as false and ignores writes, so this page never keeps a "don't show this again"
		/// choice for the current session.
		/// </summary>
		protected override bool CurrentDontShowThisAgain
		{
			get { return false; }
			set {}
		}

		/// <summary>
		/// Reads as false and ignores writes, so the choice is never persisted either.
		/// </summary>
		protected override bool PersistentDontShowThisAgain
		{
			get { return false; }
			set {}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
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
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}
		#endregion

		/// <summary>
		/// Each control property casts with "as", so it returns null when no control has that name
		/// or the control has another type.
		/// </summary>
		private class Implementation : UIFunctionality
		{
			/// <summary>
			/// This is the Windows Forms timer, so Tick runs on the UI thread and may touch the
			/// controls directly.
			/// </summary>
			private Timer tmrUpdate;

			protected Label lblTrial
			{
				get { return ControlByName("lblTrial") as Label; }
			}
			protected PictureBox picInfo
			{
				get { return ControlByName("picInfo") as PictureBox; }
			}
			protected PictureBox picLogo
			{
				get { return ControlByName("picLogo") as PictureBox; }
			}
            protected RoundedYellowButton cmdP1Next
            {
                get { return ControlByName("cmdP1Next") as RoundedYellowButton; }
            }
            protected RoundedYellowButton cmdP1Next2
            {
                get { return ControlByName("cmdP1Next2") as RoundedYellowButton; }
            }
            protected Label lblVersion
			{
				get { return ControlByName("lblVersion") as Label; }
			}
			protected Label lblUpdateAlert
			{
				get { return ControlByName("lblUpdateAlert") as Label; }
			}
			protected LinkLabel lnkUpdateDownload
			{
				get { return ControlByName("lnkUpdateDownload") as LinkLabel; }
			}
		
            /// <summary>
            /// Guards OnPostConstruction so that a repeat call does not create a second timer or
            /// subscribe every handler twice.
            /// </summary>
            private bool m_done_pc = false;
			/// <summary>
			/// Stays null until the timer finds an update value on the wizard, and from then on
			/// holds the target the download link launches.
			/// </summary>
			private String m_show_update_available = null;

			public override void OnPostConstruction() 
			{
				base.OnPostConstruction ();

                if (!m_done_pc)
                {
                    tmrUpdate = new Timer();
                    tmrUpdate.Interval = 1000;
                    tmrUpdate.Enabled = true;
                    tmrUpdate.Tick += new EventHandler(tmrUpdate_Tick);

                    try
                    {
                        Version assembly_version = Assembly.GetEntryAssembly().GetName().Version;
                        lblVersion.Text = "v" + assembly_version.ToString();
                    }
                    catch
                    {
                        // Suppress
                    }

                    // Any status other than Registered, such as a trial, shows the label.
                    lblTrial.Visible = (ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Registered);

                    picLogo.Image = ApplicationDefinition.Resources.GetResourceImage("Images.Logos.page1_logo.jpg");
                    picInfo.SizeMode = PictureBoxSizeMode.CenterImage;

                    m_done_pc = true;

                    ObjectBroker.SplashManager.SplashScreenChanged += new SplashScreenChangedDelegate(SplashManager_SplashScreenChanged);
                    ObjectBroker.LicenseManager.LicenseChanged += new LicenseChangedDelegate(LicenseManager_LicenseChanged);

                    picInfo.MouseMove += new MouseEventHandler(picInfo_MouseMove);
                    picInfo.MouseClick += new MouseEventHandler(picInfo_MouseClick);
                    picInfo.MouseEnter += new EventHandler(picInfo_MouseEnter);
                    cmdP1Next.Click += new EventHandler(cmdP1Next_Click);
                    cmdP1Next2.Click += new EventHandler(cmdP1Next2_Click);

                    OnScreenHelpManager.InitialiseTooltipsOnPage("wizPage1_Intro", new OnScreenHelpManager.ControlLookupDelegate(this.ControlByName));
                    // The tooltip key follows the trial label's visibility;
                    // LicenseManager_LicenseChanged repeats this choice so both stay in step after
                    // a license change.
                    OnScreenHelpManager.ExplicitlySetTooltip("wizPage1_Intro", picInfo, lblTrial.Visible ? "picInfo" : "picInfo_Registered");

                    lnkUpdateDownload.LinkClicked += new LinkLabelLinkClickedEventHandler(lnkUpdateDownload_LinkClicked);

                    LoadSplashScreen();
                }
			}

			private void lnkUpdateDownload_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
			{
				try
				{
					// The stored value is started as a process, and any launch error is swallowed.
					ProcessStartInfo psi = new ProcessStartInfo(m_show_update_available);
					Process.Start(psi);
				}
				catch
				{
					// Swallow launch error
				}
			}

			/// <summary>
			/// False and true tell the wizard which of the two next buttons was pressed; the
			/// parent's parent must be a SolvavioWizardBase.
			/// </summary>
			private void cmdP1Next_Click(object sender, EventArgs e)
			{
				(Parent.Parent as SolvavioWizardBase).ExplicitNextFromIntroPage(false);
			}

			/// <summary>
			/// Passes true, where the first button passes false, so the wizard can tell the two
			/// apart.
			/// </summary>
			private void cmdP1Next2_Click(object sender, EventArgs e)
			{
                (Parent.Parent as SolvavioWizardBase).ExplicitNextFromIntroPage(true);
			}

			private void SplashManager_SplashScreenChanged()
			{
				// Reload it
				LoadSplashScreen();
			}

			private void tmrUpdate_Tick(object sender, EventArgs e)
			{
				// Copies the wizard's field on each tick. The first non-null value stops the
				// timer, so the alert is shown once and the value is fixed from then on.
				m_show_update_available = (Parent.Parent as SolvavioWizardBase).m_show_update_available;
				if (m_show_update_available != null)
				{
					// Stop checking
					tmrUpdate.Enabled = false;

					lnkUpdateDownload.Visible = true;
					lblUpdateAlert.Visible = true;
				}
			}
		
			private void LicenseManager_LicenseChanged(ILicenseManager license_manager)
			{
				LoadSplashScreen ();
				// Takes the status from the manager passed in with the event, not from
				// ObjectBroker.
				lblTrial.Visible = (license_manager.ProductStatus != ProductStatus.Registered);
				OnScreenHelpManager.ExplicitlySetTooltip ("wizPage1_Intro", this.picInfo, lblTrial.Visible ? "picInfo" : "picInfo_Registered");
			}

			private void LoadSplashScreen()
			{
				Image splash_image = ObjectBroker.SplashManager.SplashImage;

				// A null splash image leaves the current picture in place.
				if (splash_image != null)
				{
					picInfo.Image = splash_image;
				}
			}

			private void picInfo_MouseClick(object sender, MouseEventArgs e)
			{
				// An empty string means no link lies under the clicked point, so nothing happens.
				String link_target = ObjectBroker.SplashManager.LookupURL(e.X, e.Y);
				if (link_target.Length > 0)
				{
					// Convention _ENTER_LICENSE_ means enter license
					if (link_target == "_ENTER_LICENSE_")
					{
						// Parent is passed to the licensing dialog, which the reserved token opens
						// in place of a URL launch.
						ObjectBroker.LicenseManager.ShowLicensingDialog(Parent);
					}

					// Anything else is a URL
					else
					{
						try
						{
							ProcessStartInfo psi = new ProcessStartInfo(link_target);
							System.Diagnostics.Process.Start(psi);
						}
						catch
						{
							// Swallow launch error
						}
					}
				}
			}
			private void picInfo_MouseMove(object sender, MouseEventArgs e)
			{
				// Shows the hand cursor only while the pointer is over a linked region of the
				// splash image.
				String link_target = ObjectBroker.SplashManager.LookupURL(e.X, e.Y);
				if (link_target.Length > 0)
				{
					picInfo.Cursor = Cursors.Hand;
				}
				else
				{
					picInfo.Cursor = Cursors.Default;
				}
			}
			private void picInfo_MouseEnter(object sender, EventArgs e)
			{
				// Resets the cursor on entry; the next MouseMove then sets it from the pointer's
				// position.
				picInfo.Cursor = Cursors.Default;
			}
		}
	}
}
