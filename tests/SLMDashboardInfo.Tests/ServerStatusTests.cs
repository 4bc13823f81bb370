/*
 * Tests server-status probing and the dashboard data service against the licence file that the
 * base class selects. Status wraps GetServerStatus, whose results come back through ref
 * parameters. The data-service test starts a real WCF host on its own address and port, talks to
 * it through the generated client, and closes the host and deletes its log in a finally block.
 */
using System;
using System.IO;
using System.ServiceModel;
using BelneLia.SLM.SLMDashboardInfo;
using Xunit;

namespace SLMDashboardInfo.Tests
{
    public class ServerStatusTests : LicenseServer
    {
        private SLMBucketInfo.ServerStatus Status(string server, bool checkDashboardService, out string error)
        {
            int port = 0;
            // The status is seeded with NetworkNotPresent, so a call that never sets it shows up
            // as that value.
            var status = SLMBucketInfo.ServerStatus.NetworkNotPresent;
            error = "";
            info.GetServerStatus(server, ref port, ref status, ref error, checkDashboardService);
            return status;
        }

        [Fact]
        public void DataServiceRepliesThroughTheClient()
        {
            string log = Path.GetTempFileName();
            File.WriteAllLines(log, new[]
            {
                "2026-01-01T10:00:00 SLM_Design Default anna ws01",
                "2026-01-02T10:00:00 SLM_Design Default carl ws03",
                "2026-01-02T11:00:00 AEA_Render 2025 erin ws05",
                "2026-02-01T10:00:00 AEA_Render 2025 fay ws06"
            });
            // The service finds its denial log through this variable, so it is set before the host
            // starts.
            Environment.SetEnvironmentVariable("DASHBOARD_DENIAL_LOG", log);
            ServiceHost host = DashboardDataService.DashboardDataService.Start("127.0.0.3", 57043, Server);
            try
            {
                var client = new DashboardDataServiceClient(new WSHttpBinding(SecurityMode.None),
                    new EndpointAddress("http://127.0.0.3:57043/SLMUsageData/DashboardDataService/"));

                Assert.Equal("OK", Utility.DecompressString(client.GetStatus()));
                // Only the January entries fall in the range: SLM_Design twice and AEA_Render
                // once, because the February entry is outside. The reply gives one name-and-count
                // pair per line.
                Assert.Equal("AEA_Render 1\nSLM_Design 2", Utility.DecompressString(client.GetDeniedCountData(new DateTime(2026, 1, 1), new DateTime(2026, 1, 31))));
                client.Close();
            }
            finally
            {
                host.Close();
                File.Delete(log);
            }
        }

        [Fact]
        public void ServerIsOkAndTheDashboardProbeFailsUnderMono()
        {
            Assert.Equal(SLMBucketInfo.ServerStatus.OK, Status(Server, false, out string error));

            // Only the flag differs from the previous call, so the changed status comes from
            // probing the dashboard data service.
            Assert.Equal(SLMBucketInfo.ServerStatus.DashboardSvcDown, Status(Server, true, out error));
            Assert.Contains("Please check if the Dashboard data service is installed", error);
        }

        [Fact]
        public void HarmlessMistakesAreReported()
        {
            Assert.Equal(SLMBucketInfo.ServerStatus.ServerOffline, Status("localhost", false, out string error));
            Assert.Equal("The server localhost is offline.", error);

            // The .invalid top-level domain never resolves, so this case gives the invalid-host
            // message while the status stays ServerOffline, as it does for localhost.
            Assert.Equal(SLMBucketInfo.ServerStatus.ServerOffline, Status("no-such-host.invalid", false, out error));
            Assert.Equal("Invalid host name. Please check if your host name is specified correctly.", error);

            // This override lasts only for this test. The base constructor sets the variable again
            // for the next test, and the assembly disables test parallelization.
            Environment.SetEnvironmentVariable("LSAPI_LICENSE_FILE", "/nonexistent/licenses.txt");
            Assert.Equal(SLMBucketInfo.ServerStatus.SLMSvcDown, Status(Server, false, out error));
            Assert.Equal("Cannot talk to the license server on the specified host. The license server is not running.", error);
        }
    }
}
