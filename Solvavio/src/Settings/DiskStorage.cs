/*
 * Resolves, creates if needed and caches a shared data folder under the common application data
 * directory, named from the entry assembly's company and title attributes.
 */
using System;
using System.IO;
using System.Reflection;

namespace Solvavio.Settings
{
	public class DiskStorage
	{
		private static string sm_path = null;

		private static void PopulatePath()
		{
			if(sm_path == null)
			{
				Assembly assembly = Assembly.GetEntryAssembly();

				// Both attributes must exist on the entry assembly, as indexing an empty attribute
				// array throws. A company C and title T give CommonApplicationData\C\T.
				string company = (assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute),false)[0] as AssemblyCompanyAttribute).Company;
				string title = (assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute),false)[0] as AssemblyTitleAttribute).Title;

				string path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),company);

				if(!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				path = Path.Combine(path,title);

				if(!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				sm_path = path;
			}
		}

		public static string AppDataPath
		{
			get
			{
				PopulatePath();

				return sm_path;
			}
		}
	}
}
