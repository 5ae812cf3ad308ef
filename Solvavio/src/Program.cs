using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Solvavio.Interfaces;
using Solvavio.Licensing;
using Solvavio.Settings;
using Solvavio.WebService;

namespace Solvavio
{
	internal static class Program
	{
		/// <summary>
		/// Loads the application definition, creates the managers (each puts itself into
		/// ObjectBroker), shows the splash and runs the wizard; the program ends when the wizard
		/// closes.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			ApplicationConfiguration.ApplicationDefinition.Initialise();
			DefaultSettings.EnsurePresent();

			new LicenseManager();
			new SplashManager();
			new ErrorReportingManager();

			SplashScreen splash = new SplashScreen(Properties.Resources.splash);
			Size size = Properties.Resources.splash.Size;
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			Rectangle bounds = new Rectangle(screen.X + (screen.Width - size.Width) / 2, screen.Y + (screen.Height - size.Height) / 2, size.Width, size.Height);
			splash.ShowNoActivate(bounds);
			if (!splash.Visible)
			{
				splash.Bounds = bounds;
				splash.Show();
			}

			// The answer arrives on the web thread; it is handled on this one, whose controls the
			// licence and splash change handlers update.
			SynchronizationContext ui = new WindowsFormsSynchronizationContext();
			SolvavioNotificationService.WebResponseReceived += delegate(SolvavioWebResponse response)
			{
				ui.Post(delegate { RespondToWebService(response); }, null);
			};
			SolvavioNotificationService.PerformLicenseAndUpgradeCheck();

			object wizard;
			Wizard.Wizard.LaunchWizard(out wizard, splash, ObjectBroker.LicenseManager.ProductStatus != ProductStatus.Full);
			UIControls.HelpSystem.CustomTooltipManager.Terminate();
		}

		internal static void RespondToWebService(SolvavioWebResponse response)
		{
			(ObjectBroker.LicenseManager as LicenseManager).RespondToWebService(response);
			(ObjectBroker.SplashManager as SplashManager).RespondToWebService(response);

			Wizard.SolvavioWizardBase wizard_form = Wizard.Wizard.m_wizard_form as Wizard.SolvavioWizardBase;
			if (wizard_form != null)
			{
				if (UpdateManager.RespondToWebService(response))
				{
					wizard_form.ShowUpdateAvailable(response.UpdateURL);
				}
				if (ObjectBroker.LicenseManager.ProductStatus == ProductStatus.RevertToTrial)
				{
					wizard_form.ShowRevertReason(ObjectBroker.LicenseManager.ReasonForRevertToTrial);
				}
			}
		}
	}
}
