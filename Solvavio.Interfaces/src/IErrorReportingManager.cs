/*
 * Contract for reporting an exception, optionally with the related video file's information.
 */
namespace Solvavio.Interfaces
{
	using System;

	public interface IErrorReportingManager
	{
		void ReportError(Exception exc);
        void ReportError(Exception exc, VideoFileInformation vfi);
	}
}
