/*
 * Writes default registry values for the current user where none exist; names and values are
 * parallel arrays matched by index.
 */
using System;

namespace Solvavio.Settings
{
	internal class DefaultSettings
	{
		static private readonly string[] sm_setting_names =
		{
			"FullSplashDate",
			"TrialSplashDate",
			"License",
			"Username"
		};
		static private readonly object[] sm_setting_values =
		{
			"0",
			"0",
			"",
			""
		};

		/// <summary>
		/// Throws before writing anything if the arrays differ in length; a name that already has a
		/// value is never overwritten, even when that value is empty.
		/// </summary>
		public static void EnsurePresent()
		{
			if (sm_setting_names.Length != sm_setting_values.Length)
			{
				throw new Exception("Missing default setting values or names");
			}

			for (int ii = 0; ii < sm_setting_values.Length; ii++)
			{
				string name = sm_setting_names[ii];
				object val = sm_setting_values[ii];

				if (RegistryHelper.GetCurrentUserValue(name) == null)
				{
					RegistryHelper.SetCurrentUserValue(name, val);
				}
			}
		}
	}
}
