/*
 * Runs the library's licence queries against the sample licence file or against lines that a test
 * writes with UseLicenseLines. GetLicInfoFromServerBucket fills the feature list first, and that
 * list is then passed to GetClientInfo, which pairs clients with features and rewrites checked-out
 * figures in the same list. Results and errors come back through ref parameters, and an empty
 * error string means success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelneLia.SLM.SLMDashboardInfo;
using Xunit;

namespace SLMDashboardInfo.Tests
{
    public class SlipTests : LicenseServer
    {
        [Fact]
        public void TotalClientsCountsTheClientsOfEveryFeature()
        {
            int total = 0;
            string error = "";

            info.GetTotalClients(Server, null, ref total, ref error);

            Assert.Equal("", error);
            // Seven is the client count across all features in the sample licence file.
            Assert.Equal(7, total);
        }

        [Fact]
        public void ServerStatusReadsVersionsLongerThanTheDefaultBuffer()
        {
            // Two entries for one feature that differ only in long version strings; the status
            // call has to read both and still report OK.
            UseLicenseLines(
                "FEATURE=SLM_Pool VERSION=Bucket_Alpha_2025 BIRTH=2024-01-01 EXPIRY=never",
                "FEATURE=SLM_Pool VERSION=Bucket_Beta_2026 BIRTH=2024-01-01 EXPIRY=never");
            int port = 0;
            var status = SLMBucketInfo.ServerStatus.NetworkNotPresent;
            string error = "";

            info.GetServerStatus(Server, ref port, ref status, ref error, false);

            Assert.Equal(SLMBucketInfo.ServerStatus.OK, status);
        }

        [Fact]
        public void PairingReplacesThePoolFigureInTheCallersList()
        {
            var features = new List<LicenseInfo>();
            var paired = new List<LicenseUsageInfo>();
            string error = "";
            info.GetLicInfoFromServerBucket(Server, null, null, ref features, ref error);

            info.GetClientInfo(Server, null, ref features, ref paired, ref error);

            // Pairing overwrites CheckedoutLicenses in the caller's SLM_Pool entries in place: 10
            // for the Default bucket and 8 for the 2025 bucket of the sample file.
            Assert.Equal(10, features.Single(f => f.LicenseName == "SLM_Pool" && f.Bucket == "Default").CheckedoutLicenses);
            Assert.Equal(8, features.Single(f => f.LicenseName == "SLM_Pool" && f.Bucket == "2025").CheckedoutLicenses);
            // The unpaired pool client (dave) is only logged; the caller's pool clients stay.
            Assert.Equal(2, features.Single(f => f.LicenseName == "SLM_Pool" && f.Bucket == "Default").ClientInfoList.Count);
        }

        [Fact]
        public void PoolClientWithTheDefaultSharingIdPairsWithOneFeatureOnly()
        {
            // Shared tail of every client line; only FEATURE, UNITS and SHAREDID differ between
            // the three clients below.
            const string client = " VERSION= USER=bob HOST=ws02 START=2026-12-01T08:00:00 END=2026-12-31T18:00:00 COMMUTED=0 DISPLAY=ws02:0";
            const string feature = " BIRTH=2024-01-01 EXPIRY=never LOCKINFO=4-SRV1 VENDOR=02000000000000000000000000000000";
            UseLicenseLines(
                "FEATURE=SLM_Pool" + feature,
                "FEATURE=SLM_Design" + feature,
                "FEATURE=SLM_Viewer" + feature,
                "CLIENT FEATURE=SLM_Pool UNITS=6 SHAREDID=default-sharing-ID" + client,
                "CLIENT FEATURE=SLM_Design UNITS=1 SHAREDID=SLM_Design" + client,
                "CLIENT FEATURE=SLM_Viewer UNITS=1 SHAREDID=SLM_Viewer" + client);
            var features = new List<LicenseInfo>();
            var paired = new List<LicenseUsageInfo>();
            string error = "";
            info.GetLicInfoFromServerBucket(Server, null, null, ref features, ref error);

            info.GetClientInfo(Server, null, ref features, ref paired, ref error);

            Assert.Equal("", error);
            // The pool client with the default sharing ID is paired with SLM_Design alone, which
            // shows its 6 units, while SLM_Pool and SLM_Viewer show 0. The paired list follows the
            // order of the client lines.
            Assert.Equal(new[] { "SLM_Pool 0", "SLM_Design 6", "SLM_Viewer 0" }, paired.Select(c => c.LicenseName + " " + c.Tokens));
            // The pool feature's checked-out figure still takes the 6 units of its own client.
            Assert.Equal(6, features.Single(f => f.LicenseName == "SLM_Pool").CheckedoutLicenses);
        }

        [Fact]
        public void PerpetualLicencesAreNotCountedAsExpired()
        {
            string report = "", error = "";

            info.GetLicenseExpiration(Server, "default", ref report, ref error);

            // The sample file's default bucket gives one expired licence, and perpetual entries
            // must not add to that count.
            Assert.Equal("1", (string)XElement.Parse(report).Attribute("ExpiredLicenses"));
        }

        [Fact]
        public void ReportIsMadeWhenNoLicenceExpiresLater()
        {
            UseLicenseLines(
                "FEATURE=SLM_Old BIRTH=2020-01-01 EXPIRY=2021-01-01",
                "FEATURE=SLM_Forever BIRTH=2020-01-01 EXPIRY=never");
            string report = "", error = "";

            info.GetLicenseExpiration(Server, null, ref report, ref error);

            Assert.Equal("", error);
            XElement root = XElement.Parse(report);
            // Nothing expires in the future, so EarliestExpDays is left empty. The report is still
            // built, counts the 2021 licence as expired and lists both features.
            Assert.Equal(new[] { "", "1" }, new[] { (string)root.Attribute("EarliestExpDays"), (string)root.Attribute("ExpiredLicenses") });
            Assert.Equal(2, root.Elements("LicenseInfo").Count());
        }
    }
}
