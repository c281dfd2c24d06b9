/*
 * Logs for the shared code through Serilog's static logger. The first instance created sets the
 * logger up to write Debug and above to a shared log file of at most 2 MB in the app's data
 * folder, and later instances reuse it. Exceptions go both to that log and to Raygun. UploadLogs
 * reads the whole file back and posts it to the web service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorroLio;
using LorroLio.Services;
using Mindscape.Raygun4Net;
using Serilog;
using Xamarin.Forms;
using ZensaRen.Droid.Services;

[assembly: Dependency(typeof(LoggingService))]
namespace ZensaRen.Droid.Services
{
    /// <summary>
    /// Writes the app's log (Serilog) to a file in the app's data folder, configured once; exceptions also go to Raygun.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        private static readonly object configureLock = new object();
        private static string logFile;

        public LoggingService()
        {
            // The lock and the null check make the setup run only once, even if two instances are
            // built on different threads. The static logFile also tells UploadLogs where to read.
            lock (configureLock)
            {
                if (logFile == null)
                {
                    var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                    logFile = Path.Combine(documentsPath, "Norderio.log");
                    Log.Logger = new LoggerConfiguration()
                        .MinimumLevel.Debug()
                        .WriteTo.File(logFile, shared: true, fileSizeLimitBytes: 2 * 1024 * 1024)
                        .CreateLogger();
                }
            }
        }

        public void WriteLine(string message)
        {
            Log.Debug(message);
        }

        public void ReportException(Exception e)
        {
            ReportException(e, "");
        }

        public void ReportException(Exception e, string message)
        {
            Log.Error(e, message);
            RaygunClient.Current.Send(e);
        }

        public void LogNetworkEvent(string Method, double Milliseconds)
        {
            Log.Debug("Network call {Method} took {Milliseconds} ms", Method, Milliseconds);
        }

        /// <summary>
        /// Sends the log file to the server; runs in the background.
        /// </summary>
        public async void UploadLogs()
        {
            // As an async void method it cannot pass errors to its caller, so the catch logs them
            // instead.
            try
            {
                string text;
                // FileShare.ReadWrite lets the file open while the logger still holds it open for
                // writing.
                using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    text = await reader.ReadToEndAsync();
                }
                var payload = new Dictionary<string, object> { { "LogText", text } };
                await DorvaTia.Instance.CallWebserviceJson("XamarinUploadLogs", payload);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UploadLogs");
            }
        }
    }
}
