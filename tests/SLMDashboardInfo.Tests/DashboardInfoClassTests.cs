/*
 * Checks the dashboard library's data and helper types without a licence server: error-text
 * lookup, the XML shape of a licence report, usage figures read from a client record,
 * GZip-plus-Base64 decoding and the trace listener's line format. Each test builds its own
 * objects, so no test depends on another or on the environment that the server-backed test classes
 * set up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using BelneLia.SLM.SLMDashboardInfo;
using Xunit;

namespace SLMDashboardInfo.Tests
{
    public class DashboardInfoClassTests
    {
        [Fact]
        public void ErrorMessagesAreFoundByCodeAndIntKeysOnly()
        {
            var messages = new SentinelErrorMessage();

            // A known code returns its own text, while 0x002E (46) has no entry and falls back to
            // the generic "Sentinel Error Code:" text with the decimal value.
            Assert.Equal("Unable to obtain licensing token for this feature.", messages.GetErrorMessage(SentinelErrorMessage.VLS_NO_LICENSE_GIVEN));
            Assert.Equal("Sentinel Error Code:46", messages.GetErrorMessage(0x002E));
            // A uint key is not found through the int lookup, even with the same bits; its int twin is.
            Assert.Equal("Sentinel Error Code:-939519986", messages.GetErrorMessage(unchecked((int)SentinelErrorMessage.LS_BUFFER_TOO_SMALL)));
            // LS_LICENSE_EXPIRED, cast the same unchecked way, does have an int entry, so its
            // message is returned instead of the fallback.
            Assert.StartsWith("The feature cannot run anymore", messages.GetErrorMessage(unchecked((int)SentinelErrorMessage.LS_LICENSE_EXPIRED)));
        }

        [Fact]
        public void LicenseInfosXmlHasRootAttributesAndOneElementALicense()
        {
            var infos = new LicenseInfos { Server = "srv", EarliestExpDays = "12", ExpiredLicenses = "1" };
            infos.LicenseInfo.Add(new LicenseInfo { LicenseName = "SLM_A", Bucket = "Default", ExpiryDate = "2027-01-01" });
            infos.LicenseInfo.Add(new LicenseInfo { LicenseName = "SLM_B", Bucket = "2025", ExpiryDate = "Perpetual" });
            var sw = new StringWriter();
            // The XmlRootAttribute override fixes the root element name; the three summary values
            // become attributes and each list item becomes one LicenseInfo element, in insertion
            // order.
            new XmlSerializer(typeof(LicenseInfos), new XmlRootAttribute { ElementName = "LicenseInfos" }).Serialize(sw, infos);

            XElement root = XElement.Parse(sw.ToString());
            Assert.Equal("LicenseInfos", root.Name.LocalName);
            Assert.Equal("srv", (string)root.Attribute("Server"));
            Assert.Equal("12", (string)root.Attribute("EarliestExpDays"));
            Assert.Equal("1", (string)root.Attribute("ExpiredLicenses"));
            Assert.Equal(new[] { "SLM_A", "SLM_B" }, root.Elements("LicenseInfo").Select(e => (string)e.Element("LicenseName")));
        }

        [Fact]
        public void UsageInfoReadsCommutedUnitsAndTimeFromClient()
        {
            var usage = new LicenseUsageInfo
            {
                ClientInfo = new VLSClientInfo { is_commuted = 2, num_units = 7 },
                StartTime = new DateTime(2026, 3, 4, 14, 5, 9)
            };
            // The setter has no visible effect, because the getter keeps returning
            // ClientInfo.num_units, which is 7.
            usage.LicensesInUse = 99;

            Assert.Equal("Yes", usage.Commuted);
            Assert.Equal(7, usage.LicensesInUse);
            // Hour 14 is written as 02, so the time uses a 12-hour clock; StartsWith leaves room
            // for whatever follows the time.
            Assert.StartsWith("2026-03-04 02:05:09", usage.TimeCheckedOut);
            Assert.Equal("No", new LicenseUsageInfo().Commuted);
        }

        [Fact]
        public void DecompressStringUndoesGZipBase64()
        {
            var buffer = new MemoryStream();
            // The GZip stream must be disposed before ToArray so that its final block and footer
            // reach the buffer; ToArray still works after the MemoryStream is closed.
            using (var zip = new GZipStream(buffer, CompressionMode.Compress))
            {
                byte[] text = Encoding.UTF8.GetBytes("OK – ünïcode");
                zip.Write(text, 0, text.Length);
            }

            Assert.Equal("OK – ünïcode", Utility.DecompressString(Convert.ToBase64String(buffer.ToArray())));
        }

        [Fact]
        public void TraceListenerStampsLinesAndNamesTheCaller()
        {
            var writer = new StringWriter();
            var listener = new LicenseTraceListener(writer);

            listener.WriteLine("hello");

            string line = writer.ToString().TrimEnd();
            // Ticks are 100 ns units, so dividing by 10,000 gives milliseconds, the unit of the
            // listener's stamp. The stamp is the last space-separated token before the message and
            // must lie within one minute before now.
            long ms = DateTime.Now.Ticks / 10000;
            string[] parts = line.Split(new[] { " hello" }, StringSplitOptions.None);
            long stamp = long.Parse(parts[0].Substring(parts[0].LastIndexOf(' ') + 1));
            Assert.InRange(ms - stamp, 0, 60000);
            Assert.Equal(": Function: SLMDashboardInfo.Tests.DashboardInfoClassTests.TraceListenerStampsLinesAndNamesTheCaller", parts[1].Trim());
        }
    }
}
