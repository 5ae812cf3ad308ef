/*
 * Wraps the generated SOAP proxy with a fixed endpoint, a 30-second timeout and no keep-alive, and
 * runs the status call on a new thread. The serialised request goes out, and a non-null reply is
 * parsed and raised through WebResponseReceived on that worker thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using Solvavio._SolvavioNotificationService;

namespace Solvavio.WebService
{
	public class SolvavioNotificationService : _SolvavioNotificationService.SolvavioNotificationService
	{
		public SolvavioNotificationService()
		{
			// Timeout is in milliseconds; the Url the base constructor read from settings is
			// replaced next.
			Timeout = 30000;
			Url = "http://webservices.example/SolvavioNotificationService.asmx";
		}
		
		protected override System.Net.WebRequest GetWebRequest(Uri uri)
		{
			System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)base.GetWebRequest(uri);

			// Each call opens a fresh connection instead of reusing one.
			request.KeepAlive = false;

			return request;
		}

		/// <summary>
		/// Handlers run on the worker thread, not the UI thread, so UI work in them must be
		/// marshalled.
		/// </summary>
		internal static event SolvavioWebResponseDelegate WebResponseReceived;

		private static void OnWebResponseReceived(SolvavioWebResponse response)
		{
			if (WebResponseReceived != null)
			{
				WebResponseReceived(response);
			}
		}

		public static void PerformLicenseAndUpgradeCheck()
		{
			// The thread is not marked as background, so it can keep the process alive until the
			// call completes or times out.
			Thread	t = new Thread(new ThreadStart(WebCallThread));
			t.Name = "Web Service Startup Thread";
			t.Start();
		}

		private static void WebCallThread()
		{
			// Any failure, including a timeout or an unreadable reply, is dropped silently and
			// raises no event.
			try
			{
				SolvavioWebRequest	request = new SolvavioWebRequest();
				byte[]			request_bytes = request.Serialise();
				SolvavioNotificationService	n = new SolvavioNotificationService();
				byte[]			response_bytes = n.SolvavioStatusNotification(request_bytes);
			
				if (response_bytes != null)
				{
					SolvavioWebResponse	response = new SolvavioWebResponse(response_bytes);
					OnWebResponseReceived(response);
				}
			}
			catch
			{
			}
		}
	}
}
