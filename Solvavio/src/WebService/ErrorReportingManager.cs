/*
 * Registers itself as the one error reporter in ObjectBroker and sends exceptions, with optional
 * video file details, to the notification web service as serialised bytes. Any failure while
 * reporting is ignored.
 */
using System;

using Solvavio.Interfaces;

namespace Solvavio.WebService
{
	class ErrorReportingManager : IErrorReportingManager
	{
		/// <summary>
		/// A second instance throws because the broker slot is already filled.
		/// </summary>
		public ErrorReportingManager()
		{
			if(ObjectBroker.ErrorReportingManager != null)
			{
				throw new Exception("Cannot instantiate >1 ErrorReportingManager");
			}

			ObjectBroker.ErrorReportingManager = this;
		}

		public void ReportError(Exception exc)
		{
			ReportError(exc,null);
		}

		public void ReportError(Exception exc,VideoFileInformation vfi)
		{
			try
			{
				SolvavioErrorNotification notification = new SolvavioErrorNotification(exc,vfi);

				byte[] data = notification.SerialiseForTransport();

				SolvavioNotificationService service = new SolvavioNotificationService();

				service.SolvavioErrorNotification(data);
			}
			catch
			{
			}
		}
	}
}
