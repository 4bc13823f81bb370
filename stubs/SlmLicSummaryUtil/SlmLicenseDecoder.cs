// Stand-in for the maker's licence-string decoder, which can't be had here. It does not decode
// real licence codes: it reads this project's own plain licence-string form, written down below.
// The licence-server stand-in (stubs/lsapi/lsapi.c) reads the same form.
//
// A licence string is one line of KEY=value fields separated by spaces. Values hold no spaces; a
// value may be empty. Fields may come in any order, and fields that this decoder does not use
// are skipped.
//   FEATURE=SLM_Pool       feature name (required)
//   VERSION=2025           version, which is the bucket; empty or absent for the Default bucket
//   BIRTH=2024-01-01       the day the licence starts, yyyy-MM-dd (required)
//   EXPIRY=2027-06-30      the day it ends, yyyy-MM-dd, or "never" for a perpetual licence
//                          (required)
//   VENDOR=0400...         vendor info, in the layout that SLMBucketInfo parses
//   SYSTEM=name            the system the licence is for
// Read by the licence-server stand-in only:
//   LICENSES=n             number of licences
//   MODE=standalone|network
//   LOCKCRIT=n             lock criteria
//   LOCKINFO=text          lock info: the client's for standalone, the server's for network
//   SHARE=n                sharing limit
//   COMMUTER=0|1  REDUNDANT=0|1  TAMPER=0|1  (commuter, redundant, time-tamper check)
//   LIFETIME=seconds       key lifetime
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SlmLicSummaryUtil
{
    public class LicenseSummaryInfo
    {
        public string FeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public string SystemName { get; set; }
        public string VendorInfoRawString { get; set; }
        public DateTime DateBorn { get; set; }
        /// <summary>
        /// DateTime.MaxValue for a perpetual licence.
        /// </summary>
        public DateTime DateExp { get; set; }
        public string ErrorMsg { get; set; }
    }

    public class SlmLicenseDecoder
    {
        /// <summary>
        /// Fills info from the licence string and returns true, or sets info.ErrorMsg and returns
        /// false when the string does not decode.
        /// </summary>
        public bool GetLicInfo(string licenseString, ref LicenseSummaryInfo info)
        {
            if (string.IsNullOrWhiteSpace(licenseString))
            {
                info.ErrorMsg = "The licence string is empty.";
                return false;
            }
            var fields = new Dictionary<string, string>();
            foreach (string field in licenseString.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int pos = field.IndexOf('=');
                if (pos <= 0)
                {
                    info.ErrorMsg = "Malformed field in licence string: " + field;
                    return false;
                }
                fields[field.Substring(0, pos)] = field.Substring(pos + 1);
            }
            foreach (string required in new[] { "FEATURE", "BIRTH", "EXPIRY" })
            {
                if (!fields.ContainsKey(required) || fields[required].Length == 0)
                {
                    info.ErrorMsg = "The licence string has no " + required + " field.";
                    return false;
                }
            }
            DateTime born, exp = DateTime.MaxValue;
            if (!ParseDay(fields["BIRTH"], out born) || (fields["EXPIRY"] != "never" && !ParseDay(fields["EXPIRY"], out exp)))
            {
                info.ErrorMsg = "Malformed date in licence string: BIRTH=" + fields["BIRTH"] + " EXPIRY=" + fields["EXPIRY"];
                return false;
            }
            info.FeatureName = fields["FEATURE"];
            info.FeatureVersion = Field(fields, "VERSION");
            info.SystemName = Field(fields, "SYSTEM");
            info.VendorInfoRawString = Field(fields, "VENDOR");
            info.DateBorn = born;
            info.DateExp = exp;
            return true;
        }

        private static bool ParseDay(string text, out DateTime day)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
        }

        private static string Field(Dictionary<string, string> fields, string key)
        {
            return fields.ContainsKey(key) ? fields[key] : "";
        }
    }
}
