/*
 * Logging contract for messages, exceptions with an optional message, network call timings in
 * milliseconds, and log upload.
 */
using System;
namespace LorroLio.Services
{
    public interface ILoggingService
    {
        void WriteLine(string message);
        void ReportException(Exception e);
		void ReportException(Exception e, string message);
        void LogNetworkEvent(string Method, double Milliseconds);
        void UploadLogs();
    }
}
