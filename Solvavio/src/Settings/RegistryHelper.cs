/*
 * Reads and writes values under Software\company\title in HKEY_CURRENT_USER or HKEY_LOCAL_MACHINE,
 * taking company and title from the entry assembly's attributes. The path is built once and cached
 * in sm_key, while each access opens or creates the key again. Reads swallow every exception and
 * return the caller's default; writes let exceptions through.
 */
using Microsoft.Win32;
using System.Reflection;

namespace Solvavio.Settings
{
	/// <summary>
	/// Provides some handly static functions for accessing the registry
	/// </summary>
	public class RegistryHelper
	{
		private static void PopulateKey()
		{
			if (sm_key == null)
			{
				Assembly	assembly = Assembly.GetEntryAssembly();
				// Throws if the entry assembly lacks either attribute; inside a getter that turns
				// into the default value, inside a setter it reaches the caller.
				string		company = (assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0] as AssemblyCompanyAttribute).Company;
				string		product = (assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute).Title;
				sm_key = string.Format("Software\\{0}\\{1}", company, product);
			}
		}

		private static RegistryKey LocalMachineKey
		{
			get
			{
				PopulateKey();
			
				// CreateSubKey opens the key writable and creates it if missing, so even a read
				// can create the key.
				return Registry.LocalMachine.CreateSubKey(sm_key);
			}
		}

		private static RegistryKey CurrentUserKey
		{
			get
			{
				PopulateKey();

				return Registry.CurrentUser.CreateSubKey(sm_key);
			}
		}

		public static void SetLocalMachineValue(string name, object value)
		{
			LocalMachineKey.SetValue(name, value);
		}

		public static void SetCurrentUserValue(string name, object value)
		{
			CurrentUserKey.SetValue(name, value);
		}

		public static object GetLocalMachineValue(string name, object default_value)
		{
			try
			{
				return LocalMachineKey.GetValue(name, default_value);
			}
			catch
			{
				return default_value;
			}
		}
		
		public static object GetLocalMachineValue(string name)
		{
			return GetLocalMachineValue(name, null);
		}

		public static object GetCurrentUserValue(string name, object default_value)
		{
			try
			{
				return CurrentUserKey.GetValue(name, default_value);
			}
			catch
			{
				return default_value;
			}
		}

		public static object GetCurrentUserValue(string name)
		{
			return GetCurrentUserValue(name, null);
		}


		private static string		sm_key = null;
	}
}
