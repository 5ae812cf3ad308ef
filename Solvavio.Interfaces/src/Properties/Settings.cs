/*
 * Five per-user folder strings, each starting empty, are read and written through one shared
 * instance made by Synchronized. A change lasts past the current run only after Save is called, as
 * the wizard's file loader does for SourcePath right after the user picks a file.
 */
namespace Solvavio.Interfaces.Properties
{
	using System.Configuration;

	/// <summary>
	/// The user's last folders for each kind of file, kept between runs.
	/// </summary>
	public sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so that reads and writes from several threads take turns
		/// on the same object.
		/// </summary>
		private static Settings sm_default = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return sm_default; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string SourcePath
		{
			// Each value is stored under a key spelled exactly like its property, which is how the
			// attribute default on that property is found.
			get { return (string)this["SourcePath"]; }
			set { this["SourcePath"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string AudioPath
		{
			get { return (string)this["AudioPath"]; }
			set { this["AudioPath"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string ImagePath
		{
			get { return (string)this["ImagePath"]; }
			set { this["ImagePath"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string SubtitlesPath
		{
			get { return (string)this["SubtitlesPath"]; }
			set { this["SubtitlesPath"] = value; }
		}

		[UserScopedSetting, DefaultSettingValue("")]
		public string TargetPath
		{
			get { return (string)this["TargetPath"]; }
			set { this["TargetPath"] = value; }
		}
	}
}
