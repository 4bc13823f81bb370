// Stand-in for the dashboard data service, which can't be had here. It serves the library's
// IDashboardDataService over WSHttpBinding with no security at
// http://HOST:PORT/SLMUsageData/DashboardDataService/, the address that IsDashboardServiceUp forms
// for a port other than 80.
//
//   mono DashboardDataService.exe HOST [PORT] [LICENSE_SERVER]
//
// PORT defaults to 57042, LICENSE_SERVER to HOST. It runs until Enter is pressed or it is ended.
//
// Every reply is Base64 text of GZip-compressed UTF-8, which Utility.DecompressString undoes.
// Decompressed, the replies are:
//   GetStatus                 OK
//   GetLicenseExpirationData  the LicenseInfos XML that SLMBucketInfo.GetLicenseExpiration makes for
//                             LICENSE_SERVER, or its error text
//   GetDeniedData             the denials from start to end, one a line, as in the denial log
//   GetDeniedCountData        "feature count", one line a feature that was denied from start to end
//   GetWeeklyDeniedData       GetDeniedData for the last 7 days up to now
//   GetMonthlyDeniedData      GetDeniedData for the last 30 days up to now
// The denial log is the file that the environment variable DASHBOARD_DENIAL_LOG names: one denial
// a line, "time feature version user host", separated by spaces, with the time as
// yyyy-MM-ddTHH:mm:ss and the version "Default" for the Default bucket. Lines starting with # are
// skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using BelneLia.SLM.SLMDashboardInfo;

namespace DashboardDataService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DashboardDataService : IDashboardDataService
    {
        private readonly string licenseServer;
        private readonly SLMBucketInfo bucketInfo = new SLMBucketInfo();

        public DashboardDataService(string licenseServer)
        {
            this.licenseServer = licenseServer;
            bucketInfo.InitSentinel();
        }

        /// <summary>
        /// Opens a host of the service at http://host:port/SLMUsageData/DashboardDataService/.
        /// </summary>
        public static ServiceHost Start(string host, int port, string licenseServer)
        {
            var serviceHost = new ServiceHost(new DashboardDataService(licenseServer));
            serviceHost.AddServiceEndpoint(typeof(IDashboardDataService), new WSHttpBinding(SecurityMode.None),
                string.Format("http://{0}:{1}/SLMUsageData/DashboardDataService/", host, port));
            serviceHost.Open();
            return serviceHost;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DashboardDataService.exe HOST [PORT] [LICENSE_SERVER]");
                return;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 57042;
            ServiceHost serviceHost = Start(args[0], port, args.Length > 2 ? args[2] : args[0]);
            Console.WriteLine("Dashboard data service stand-in at http://{0}:{1}/SLMUsageData/DashboardDataService/. Press Enter to stop.", args[0], port);
            // With no console input (started in the background) it runs until it is ended.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            serviceHost.Close();
        }

        public string GetStatus()
        {
            return Compress("OK");
        }

        public string GetLicenseExpirationData()
        {
            string expirationInfo = "", error = "";
            bucketInfo.GetLicenseExpiration(licenseServer, null, ref expirationInfo, ref error);
            return Compress(error != "" ? error : expirationInfo);
        }

        public string GetDeniedData(DateTime startDate, DateTime endDate)
        {
            return Compress(string.Join("\n", Denials(startDate, endDate)));
        }

        public string GetDeniedCountData(DateTime startDate, DateTime endDate)
        {
            var counts = Denials(startDate, endDate).GroupBy(line => line.Split(' ')[1]).OrderBy(group => group.Key, StringComparer.Ordinal);
            return Compress(string.Join("\n", counts.Select(group => group.Key + " " + group.Count())));
        }

        public string GetWeeklyDeniedData()
        {
            return GetDeniedData(DateTime.Now.AddDays(-7), DateTime.Now);
        }

        public string GetMonthlyDeniedData()
        {
            return GetDeniedData(DateTime.Now.AddDays(-30), DateTime.Now);
        }

        /// <summary>
        /// The denial log's lines whose time lies from start to end, with their fields separated by
        /// one space.
        /// </summary>
        private static List<string> Denials(DateTime startDate, DateTime endDate)
        {
            var denials = new List<string>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("DASHBOARD_DENIAL_LOG")))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 5 && !line.StartsWith("#")
                    && DateTime.TryParseExact(fields[0], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
                    && time >= startDate && time <= endDate)
                {
                    denials.Add(string.Join(" ", fields));
                }
            }
            return denials;
        }

        private static string Compress(string text)
        {
            var buffer = new MemoryStream();
            using (var zip = new GZipStream(buffer, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                zip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(buffer.ToArray());
        }
    }
}
