/*
 * One application-scoped, read-only setting holds the notification web service address, reached
 * through a shared synchronized instance.
 */
namespace Solvavio.Properties
{
	using System.Configuration;

	/// <summary>
	/// The program's settings: the notification service's address.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings sm_default = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return sm_default; }
		}

		/// <summary>
		/// Application scope gives this setting no setter at run time, so it changes only through
		/// the configuration file.
		/// </summary>
		[ApplicationScopedSetting, SpecialSetting(SpecialSetting.WebServiceUrl)]
		[DefaultSettingValue("http://webservices.example/SolvavioNotificationService.asmx")]
		public string Solvavio__SolvavioNotificationService_SolvavioNotificationService
		{
			get { return (string)this["Solvavio__SolvavioNotificationService_SolvavioNotificationService"]; }
		}
	}
}
