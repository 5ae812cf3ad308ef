/*
 * Derives machine-specific values: an integer from processor IDs read through WMI, and a list of
 * the host's IP addresses. Every lookup catches its own failures and falls back to a fixed result,
 * so callers always get a value.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Management;

namespace Solvavio.WebService
{
	internal class MachineHelper
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern bool GetVolumeInformation(
			string			lpRootPathName,
			StringBuilder	lpVolumeNameBuffer,
			[MarshalAs(UnmanagedType.U4)] int nVolumeNameSize,
			[MarshalAs(UnmanagedType.U4)] ref int lpVolumeSerialNumber,
			[MarshalAs(UnmanagedType.U4)] ref int lpMaximumComponentLength,
			[MarshalAs(UnmanagedType.U4)] ref int lpFileSystemFlags,
			StringBuilder	lpFileSystemNameBuffer,
			[MarshalAs(UnmanagedType.U4)] int nFileSystemNameSize);

		public static int GetSerialNumber()
		{
			return GetCPUID();
		}

		/// <summary>
		/// Processor IDs of all processors are concatenated and the string's hash is XORed into a
		/// fixed starting value; a processor whose ProcessorId is null is skipped by the inner
		/// catch, and if WMI fails entirely the starting value is returned unchanged.
		/// </summary>
		private static int GetCPUID()
		{
			int id = 131134133;
			try
			{
				string s = "";
				ManagementClass mc = new ManagementClass("Win32_Processor" );
				ManagementObjectCollection moc = mc.GetInstances();
				foreach(ManagementObject mo in moc)
				{
					try
					{
						string ProcessorID = (string) mo.Properties["ProcessorId"].Value.ToString();
						s += ProcessorID;
					}
					catch {}
				}
				id ^= s.GetHashCode();
			}
			catch {}

			return id;
		}
		
		/// <summary>
		/// Each character of each adapter's MAC string is shifted left by its index mod 25 and
		/// XORed in; adapters without a MAC address give null, throw on ToString and are skipped.
		/// Example: a character '0' (48) at index 1 contributes 96.
		/// </summary>
		private static int GetMACAddress()
		{
			ManagementObjectSearcher OS = null;
			ManagementObjectCollection MOC = null;
			int id = 131134133;
			
			try
			{
				OS = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
				MOC = OS.Get();
				
				foreach (ManagementObject MO in MOC)
				{
					try
					{
						string	s = MO["MacAddress"].ToString();
						
						for (int ni = 0; ni < s.Length; ni++)
						{
							id ^= s[ni] << (ni % 25);
						}
					}
					catch {}
				}
			}
			catch {}

			return id;
		}
		
		/// <summary>
		/// Each address is followed by ';', so two addresses give "A;B;"; any DNS failure yields
		/// the literal "Unresolvable".
		/// </summary>
		public static string GetIPAddress()
		{
			try
			{
				string		strHostName = Dns.GetHostName();
				IPHostEntry	ipHostEntry = Dns.GetHostEntry(strHostName);
				StringBuilder ipAddresses = new StringBuilder();
			
				IPAddress[] ipAddressList = ipHostEntry.AddressList;
				for (int lp = 0; lp < ipAddressList.Length; lp++)
				{
					ipAddresses.AppendFormat("{0};", ipAddressList[lp].ToString());
				}

				return ipAddresses.ToString();
			}
			catch
			{
				return "Unresolvable";
			}
		}
	}
}
