using System;
using System.Diagnostics;
using System.IO;
using BelneLia.SLM.SLMDashboardInfo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SLMDashboardInfo.Tests
{
    /// <summary>
    /// Points the licence-server stand-in at the sample licence file, or at a test's own lines, and
    /// initializes the library, as a caller does before any other call.
    /// </summary>
    public abstract class LicenseServer : IDisposable
    {
        protected const string Server = "127.0.0.2";
        protected static readonly string SampleFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenses.txt");
        protected readonly SLMBucketInfo info = new SLMBucketInfo();
        private string ownFile;

        protected LicenseServer()
        {
            Environment.SetEnvironmentVariable("LSAPI_LICENSE_FILE", SampleFile);
            info.InitSentinel();
        }

        protected void UseLicenseLines(params string[] lines)
        {
            ownFile = Path.GetTempFileName();
            File.WriteAllLines(ownFile, lines);
            Environment.SetEnvironmentVariable("LSAPI_LICENSE_FILE", ownFile);
        }

        /// <summary>
        /// Runs the action with a LicenseTraceListener at verbose level and returns what it wrote.
        /// </summary>
        protected static string Traced(Action action)
        {
            var writer = new StringWriter();
            var listener = new LicenseTraceListener(writer);
            var level = LicenseTraceListener.TraceSwitch.Level;
            LicenseTraceListener.TraceSwitch.Level = TraceLevel.Verbose;
            Trace.Listeners.Add(listener);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                LicenseTraceListener.TraceSwitch.Level = level;
            }
            return writer.ToString();
        }

        public void Dispose()
        {
            if (ownFile != null)
            {
                File.Delete(ownFile);
            }
        }
    }
}
