/*
 * Opens an assembly's embedded resource by its full manifest name as a StreamReader that the
 * caller owns.
 */
using System.Reflection;
using System.IO;

namespace Valtania.ResourceManager
{
	public class ManifestManager
	{
		public static StreamReader ResourceStream(Assembly assembly, string filename)
		{
			string[] r = assembly.GetManifestResourceNames();
            
			return new StreamReader(assembly.GetManifestResourceStream(
				filename));	
		}

	}
}
