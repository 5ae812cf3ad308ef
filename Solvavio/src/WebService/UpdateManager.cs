/*
 * Reports whether a server response offers an update: true when UpdateURL is non-empty.
 */
using System.Windows.Forms;

using Solvavio.Settings;

namespace Solvavio.WebService
{
	internal class UpdateManager
	{
		public static bool RespondToWebService(SolvavioWebResponse response)
		{
			return (response.UpdateURL.Length > 0);
		}
	}
}
