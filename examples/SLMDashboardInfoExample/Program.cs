// Example: runs the library's jobs against a licence server and prints what each call hands back.
//   mono SLMDashboardInfoExample.exe SERVER [BUCKET] [LICENSE_STRINGS_FILE] [DATA_SERVICE_ADDRESS]
// Give "" for an argument to leave it out and still give the ones after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BelneLia.SLM.SLMDashboardInfo;

namespace SLMDashboardInfoExample
{
    /// <summary>
    /// Runs the public calls of SLMBucketInfo against one server, each once and in order, sharing
    /// one error string that Print shows and clears after every call.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: SLMDashboardInfoExample.exe SERVER [BUCKET] [LICENSE_STRINGS_FILE] [DATA_SERVICE_ADDRESS]");
                return;
            }
            string server = args[0];
            // An empty argument becomes null, the same as one left off, so "" can skip BUCKET
            // while still giving the arguments after it; a null bucket is printed as "(all)"
            // below.
            string bucket = args.Length > 1 && args[1] != "" ? args[1] : null;
            string licenseStringsFile = args.Length > 2 && args[2] != "" ? args[2] : null;
            string dataService = args.Length > 3 && args[3] != "" ? args[3] : null;
            // Library calls write failures into this shared string by reference, and Print shows
            // and then clears it, so each call is followed by Print.
            string error = "";
            var info = new SLMBucketInfo();
            Console.WriteLine("InitSentinel: " + info.InitSentinel());

            int port = 0;
            var status = SLMBucketInfo.ServerStatus.NetworkNotPresent;
            // The last argument is true only when a data service address was given.
            info.GetServerStatus(server, ref port, ref status, ref error, dataService != null);
            Print("GetServerStatus", status + ", port " + port, ref error);

            var buckets = new List<string>();
            info.GetBucketList(server, ref buckets, ref error);
            Print("GetBucketList", string.Join(", ", buckets), ref error);

            int used = 0, available = 0, total = 0;
            info.GetTokenUsage(server, ref used, ref total, ref error);
            Print("GetTokenUsage", string.Format("used {0} of {1}", used, total), ref error);
            // Reset so that GetTokenUsageDetails starts from zero instead of from the values
            // GetTokenUsage just wrote.
            used = 0;
            total = 0;
            info.GetTokenUsageDetails(server, bucket, ref used, ref available, ref total, ref error);
            Print("GetTokenUsageDetails", string.Format("bucket {0}: used {1}, available {2}, total {3}", bucket ?? "(all)", used, available, total), ref error);

            var features = new List<LicenseInfo>();
            // features is kept: the second GetClientInfo call and both name lookups below read it.
            info.GetLicInfoFromServerBucket(server, bucket, null, ref features, ref error);
            Print("GetLicInfoFromServerBucket", features.Count + " features" + string.Concat(features.Select(f => string.Format(
                "\n  {0} [{1}] expires {2}, tokens {3}, in use {4}, checked out {5}, lock {6}/{7}",
                f.LicenseName, f.Bucket, f.ExpiryDate, f.Tokens, f.TokensinUse, f.CheckedoutLicenses, f.LockCriteria, f.LockCode))), ref error);

            var clients = new List<LicenseUsageInfo>();
            // The first call passes null for the feature list and the second passes the features
            // read above, so the two printouts show clients with and without pairing to the pool.
            info.GetClientInfo(server, bucket, null, ref clients, ref error);
            Print("GetClientInfo", Clients(clients), ref error);
            info.GetClientInfo(server, bucket, ref features, ref clients, ref error);
            Print("GetClientInfo (paired with the pool)", Clients(clients), ref error);
            int totalClients = 0;
            info.GetTotalClients(server, bucket, ref totalClients, ref error);
            Print("GetTotalClients", totalClients, ref error);

            string expirationInfo = "";
            info.GetLicenseExpiration(server, bucket, ref expirationInfo, ref error);
            Print("GetLicenseExpiration", expirationInfo, ref error);

            string systemName = "", companyName = "", systemCount = "";
            info.GetSystemNameFromLicenseInfos(features, ref systemName, ref error);
            Print("GetSystemNameFromLicenseInfos", systemName, ref error);
            info.GetCompanyNameFromLicenseInfos(features, ref companyName, ref systemCount, ref error);
            Print("GetCompanyNameFromLicenseInfos", companyName + ", systems " + systemCount, ref error);

            if (licenseStringsFile != null)
            {
                var decoded = new List<LicenseInfo>();
                // Each line of the file is handed over as one licence string; null is given for
                // the name dictionary, so no names are supplied.
                info.GetLicInfoFromStrings(File.ReadAllLines(licenseStringsFile), null, ref decoded, ref error);
                Print("GetLicInfoFromStrings", string.Join(", ", decoded.Select(f => f.LicenseName + " [" + f.Bucket + "] " + f.BirthDate + " to " + f.ExpiryDate + " on " + f.SystemName)), ref error);
            }

            int handle = 0, errorNumber = 0;
            // C# evaluates the concatenation left to right, so CheckoutLicense has already filled
            // handle and error before they are read for Print.
            Print("CheckoutLicense", info.CheckoutLicense(server, "SLM_Pool", 1, ref handle, ref error) + ", handle " + handle, ref error);
            // If the checkout above was refused, handle is whatever it held, and the error number
            // shows the library's code for it.
            Print("ValidateLicense", info.ValidateLicense(1, handle, ref error, ref errorNumber) + ", error number " + errorNumber, ref error);
            Print("CheckinLicense", info.CheckinLicense(handle, ref error), ref error);

            if (dataService != null)
            {
                // The binding has no security, matching the one DashboardDataService.Start opens,
                // and dataService must be a full endpoint address.
                var client = new DashboardDataServiceClient(new WSHttpBinding(SecurityMode.None), new EndpointAddress(dataService));
                // Each reply goes through DecompressString; a reply that is not valid Base64 makes
                // Convert.FromBase64String throw and ends the run here.
                Print("GetStatus", Utility.DecompressString(client.GetStatus()), ref error);
                // DateTime.Now is read twice, so the end of the window is a little later than the
                // start plus 90 days.
                Print("GetDeniedData (last 90 days)", Utility.DecompressString(client.GetDeniedData(DateTime.Now.AddDays(-90), DateTime.Now)), ref error);
                Print("GetDeniedCountData (last 90 days)", Utility.DecompressString(client.GetDeniedCountData(DateTime.Now.AddDays(-90), DateTime.Now)), ref error);
                Print("GetWeeklyDeniedData", Utility.DecompressString(client.GetWeeklyDeniedData()), ref error);
                Print("GetMonthlyDeniedData", Utility.DecompressString(client.GetMonthlyDeniedData()), ref error);
                Print("GetLicenseExpirationData", Utility.DecompressString(client.GetLicenseExpirationData()), ref error);
                client.Close();
            }

            // Runs last, after every call that uses the library, as the counterpart of
            // InitSentinel at the start.
            info.CleanupSentinel();
            Console.WriteLine("CleanupSentinel: done");
        }

        /// <summary>
        /// Formats one line per client after the count, with the same fields for both GetClientInfo
        /// printouts.
        /// </summary>
        static string Clients(List<LicenseUsageInfo> clients)
        {
            return clients.Count + " clients" + string.Concat(clients.Select(c => string.Format(
                "\n  {0} [{1}] {2}@{3}, units {4}, tokens {5}, commuted {6}, since {7}",
                c.LicenseName, c.Bucket, c.User, c.HostName, c.LicensesInUse, c.Tokens, c.Commuted, c.TimeCheckedOut)));
        }

        /// <summary>
        /// result is an object, so numbers and strings print through ToString; the error line
        /// appears only when error is non-empty, and clearing it afterwards keeps it from being
        /// shown again under the next call.
        /// </summary>
        static void Print(string call, object result, ref string error)
        {
            Console.WriteLine("{0}: {1}{2}", call, result, string.IsNullOrEmpty(error) ? "" : "\n  error: " + error);
            error = "";
        }
    }
}
