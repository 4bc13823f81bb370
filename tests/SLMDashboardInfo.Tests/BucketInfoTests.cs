/*
 * Runs SLMBucketInfo calls against the licence server set up by the base class LicenseServer,
 * through its info, Server, UseLicenseLines and Traced members. Most tests pass one error string
 * through several calls and assert it is still empty at the end, so an error from any of those
 * calls fails the test. The expected numbers are tied to the server's licence data, and several
 * comments below trace where they come from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelneLia.SLM.SLMDashboardInfo;
using Xunit;

namespace SLMDashboardInfo.Tests
{
    public class BucketInfoTests : LicenseServer
    {
        /// <summary>
        /// Reads every feature of every bucket, with both filters null, and fails at once on any
        /// error, so tests built on it don't go on with a partial list.
        /// </summary>
        private List<LicenseInfo> Features()
        {
            var features = new List<LicenseInfo>();
            string error = "";
            info.GetLicInfoFromServerBucket(Server, null, null, ref features, ref error);
            Assert.Equal("", error);
            return features;
        }

        [Fact]
        public void InitAndCleanupTalkToTheLibrary()
        {
            // CleanupSentinel is called a second time after the library is already cleaned up, and
            // that second call is what puts the not-initialized message in the trace.
            string log = Traced(() =>
            {
                Assert.True(info.InitSentinel());
                info.CleanupSentinel();
                info.CleanupSentinel();
            });

            Assert.Contains("VLSinitialize Succeeded", log);
            Assert.Contains("VLScleanup Succeeded", log);
            Assert.Contains("The licensing library is not initialized.", log);
        }

        [Fact]
        public void BucketListHasDefaultFirstThenSortedVersions()
        {
            // B2026 is given before A2025, so the expected order shows the list is sorted rather
            // than kept in licence order, with Default ahead of both.
            UseLicenseLines(
                "FEATURE=SLM_Pool VERSION=B2026 BIRTH=2024-01-01 EXPIRY=never",
                "FEATURE=SLM_Pool VERSION=A2025 BIRTH=2024-01-01 EXPIRY=never");
            var buckets = new List<string>();
            string error = "";

            info.GetBucketList(Server, ref buckets, ref error);

            Assert.Equal(new[] { "Default", "A2025", "B2026" }, buckets);
            Assert.Equal("", error);
        }

        [Fact]
        public void BucketListOfAnUnknownHostGivesTheHostError()
        {
            var buckets = new List<string>();
            string error = "";

            // The .invalid top-level domain is reserved and never resolves, so this host lookup
            // always fails.
            info.GetBucketList("no-such-host.invalid", ref buckets, ref error);

            Assert.Equal("Failed to resolve the specified server host.", error);
        }

        [Fact]
        public void TokenUsageSumsThePoolOfEachBucket()
        {
            int used = 0, available = 0, total = 0;
            string error = "";
            info.GetTokenUsageDetails(Server, "2025", ref used, ref available, ref total, ref error);
            // For bucket 2025, used plus available make the total: 8 + 42 = 50.
            Assert.Equal(new[] { 8, 42, 50 }, new[] { used, available, total });

            used = 0;
            total = 0;
            info.GetTokenUsage(Server, ref used, ref total, ref error);
            // Over all buckets, used is 21 = 8 in 2025 + 13 in the Default pool (asserted in the
            // next test), and the other buckets raise the total from 50 to 150.
            Assert.Equal(new[] { 21, 150 }, new[] { used, total });
            Assert.Equal("", error);
        }

        [Fact]
        public void FeaturesAreFilteredAndReadForEachVendorInfoVersion()
        {
            // ToDictionary throws on a repeated name/bucket pair, and the key list is compared in
            // order, so together they check that no feature appears twice in a bucket and fix the
            // order GetLicInfoFromServerBucket returns.
            var features = Features().ToDictionary(f => f.LicenseName + "/" + f.Bucket);

            Assert.Equal(new[] { "SLM_Pool/Default", "SLM_Design/Default", "AEA_Analysis/Default", "SLM_LicenseProfile/Default", "SLM_Pool/2025", "AEA_Render/2025", "SLM_Viewer/2025" }, features.Keys);
            // Pool: tokens in use are the checked-out count; network lock code is cut at '$'.
            Assert.Equal(new object[] { "4", "SRV1234", 13 }, new object[] { features["SLM_Pool/Default"].LockCriteria, features["SLM_Pool/Default"].LockCode, features["SLM_Pool/Default"].TokensinUse });
            // Version 2, not shared: 3 keys, 1 commuted, 5 tokens a key, 3 a commuted key.
            Assert.Equal(new[] { 5, 13, 3 }, new[] { features["SLM_Design/Default"].Tokens, features["SLM_Design/Default"].TokensinUse, features["SLM_Design/Default"].TokensCommuted });
            // Version 3, standalone with no lock criteria: both come from the client lock info.
            Assert.Equal(new object[] { "4", "4", 2, "Perpetual" }, new object[] { features["AEA_Analysis/Default"].LockCriteria, features["AEA_Analysis/Default"].LockCode, features["AEA_Analysis/Default"].Tokens, features["AEA_Analysis/Default"].ExpiryDate });
            // Version 4, shared by 3: 5 keys, 2 commuted, make one block of 4 and 2 * 2 commuted.
            Assert.Equal(new[] { 4, 8, 4, 3 }, new[] { features["AEA_Render/2025"].Tokens, features["AEA_Render/2025"].TokensinUse, features["AEA_Render/2025"].TokensCommuted, features["AEA_Render/2025"].GlobalShare });
            Assert.Equal(new object[] { "16", "HOSTX", 1 }, new object[] { features["SLM_Viewer/2025"].LockCriteria, features["SLM_Viewer/2025"].LockCode, features["SLM_Viewer/2025"].Tokens });
        }

        [Fact]
        public void ClientsAreListedAndPairedWithThePool()
        {
            var listed = new List<LicenseUsageInfo>();
            string error = "";
            // With no feature list every client is returned, 7 of them.
            info.GetClientInfo(Server, null, null, ref listed, ref error);
            Assert.Equal(7, listed.Count);
            Assert.Equal("Yes", listed.Single(c => c.User == "carl").Commuted);

            var features = Features();
            var paired = new List<LicenseUsageInfo>();
            // Pairing with the features gives 6 entries where plain listing gave 7, and the
            // expected sequence fixes their order and token counts; a fresh list is used so
            // nothing from the first call carries over.
            info.GetClientInfo(Server, null, ref features, ref paired, ref error);
            Assert.Equal(
                new[] { "SLM_Pool anna 0", "SLM_Design anna 10", "SLM_Design carl 0", "SLM_Pool erin 0", "AEA_Render erin 8", "AEA_Render fay 0" },
                paired.Select(c => c.LicenseName + " " + c.User + " " + c.Tokens));
            Assert.Equal("ws01", paired[1].HostName);
            Assert.Equal("", error);
        }

        [Fact]
        public void ExpirationReportIsSortedAndFilteredByBucket()
        {
            string report = "", error = "";
            // With a null bucket the report covers all buckets, and its entries are expected
            // sorted by expiry date with Perpetual last.
            info.GetLicenseExpiration(Server, null, ref report, ref error);
            XElement all = XElement.Parse(report);
            Assert.Equal(
                new[] { "2025-06-30", "2029-09-30", "2030-03-31", "2031-12-31", "2031-12-31", "2032-01-01", "2033-05-31", "Perpetual" },
                all.Elements("LicenseInfo").Select(e => (string)e.Element("ExpiryDate")));
            // The earliest-expiry days come from 2029-09-30, not from 2025-06-30, the first date
            // listed; the report and this expectation read DateTime.Now separately, so the test
            // can fail if midnight passes between them.
            Assert.Equal(((new DateTime(2029, 9, 30) - DateTime.Now).Days).ToString(), (string)all.Attribute("EarliestExpDays"));

            info.GetLicenseExpiration(Server, "2025", ref report, ref error);
            XElement bucket = XElement.Parse(report);
            // Bucket 2025 holds SLM_Pool, AEA_Render and SLM_Viewer, the three expected, and none
            // of them has expired.
            Assert.Equal(3, bucket.Elements("LicenseInfo").Count());
            Assert.Equal("0", (string)bucket.Attribute("ExpiredLicenses"));
            Assert.Equal(Server, (string)bucket.Attribute("Server"));
            Assert.Equal("", error);
        }

        [Fact]
        public void ProfileGivesSystemAndCompanyName()
        {
            var features = Features();
            string systemName = "", companyName = "", count = "", error = "";

            info.GetSystemNameFromLicenseInfos(features, ref systemName, ref error);
            info.GetCompanyNameFromLicenseInfos(features, ref companyName, ref count, ref error);

            // Both lookups read the same features list, and error is still empty only if neither
            // call failed.
            Assert.Equal(new[] { "PLANT-07", "Belnelia Labs", "5", "" }, new[] { systemName, companyName, count, error });
        }

        [Fact]
        public void LicenceStringsDecodeUntilTheFirstBadOne()
        {
            // The third line has no EXPIRY, so decoding stops there and the valid fourth line is
            // never read.
            var lines = new[]
            {
                "FEATURE=SLM_Design VERSION=2025 BIRTH=2024-01-01 EXPIRY=2030-03-31 SYSTEM=PLANT-07 VENDOR=02000500",
                "FEATURE=AEA_Analysis BIRTH=2023-05-01 EXPIRY=2031-01-15",
                "FEATURE=SLM_Broken BIRTH=2024-01-01",
                "FEATURE=SLM_After BIRTH=2024-01-01 EXPIRY=2031-01-15"
            };
            var features = new List<LicenseInfo>();
            string error = "";

            // Only SLM_Design is in the name map, so it gets the family Design while AEA_Analysis
            // keeps its own name; with no VERSION or SYSTEM field, AEA_Analysis falls in Default
            // with an empty system name, hence the double space.
            info.GetLicInfoFromStrings(lines, new Dictionary<string, string> { { "SLM_Design", "Design" } }, ref features, ref error);

            Assert.Equal(new[] { "SLM_Design 2025 Design PLANT-07 2030-03-31", "AEA_Analysis Default AEA_Analysis  2031-01-15" },
                features.Select(f => string.Join(" ", f.LicenseName, f.Bucket, f.ProductFamily, f.SystemName, f.ExpiryDate)));
            Assert.Equal("The licence string has no EXPIRY field.", error);
        }

        [Fact]
        public void CheckoutIsRefusedAndSoAreRenewalAndReturn()
        {
            int handle = 0, errorNumber = 0;
            string error = "";
            // A refused checkout returns 0 and leaves its reason in error.
            Assert.Equal(0, info.CheckoutLicense(Server, "AEA_Render", 1, ref handle, ref error));
            Assert.Equal("Unable to obtain licensing token for this feature.", error);

            Assert.Equal(0, info.CheckoutLicense(Server, "SLM_Nope", 1, ref handle, ref error));
            Assert.Equal("No license code is available for the specified feature on this host.", error);

            // handle holds whatever the refused checkouts left in it; validating it reports
            // VLS_AMBIGUOUS_HANDLE while still returning 0.
            Assert.Equal(0, info.ValidateLicense(1, handle, ref error, ref errorNumber));
            Assert.Equal(SentinelErrorMessage.VLS_AMBIGUOUS_HANDLE, errorNumber);
            // CheckinLicense returns the library's code itself, here VLS_NO_KEY_TO_RETURN, instead
            // of 0.
            Assert.Equal(SentinelErrorMessage.VLS_NO_KEY_TO_RETURN, info.CheckinLicense(handle, ref error));
            Assert.Equal("Attempt to return a non-existent token by the client application.", error);
        }
    }
}
