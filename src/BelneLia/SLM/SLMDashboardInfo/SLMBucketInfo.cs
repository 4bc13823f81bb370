/*
 * Wraps a native license-server API (the SLM calls) for a usage dashboard. It points that API at a
 * server and lists its buckets (feature versions), features and client sessions. From these it
 * builds token totals, license lists, expiry XML, and pairings of feature sessions with pool
 * sessions. InitSentinel must run first, because it creates the static error translator that every
 * failure path uses. Each query begins with VLSsetContactServer, and later calls that name no
 * server depend on that setting. CheckoutLicense, ValidateLicense and CheckinLicense keep a
 * license handle alive through a per-handle timer held in g_tmr. GetServerStatus checks the
 * network, name resolution, the license service and a WCF dashboard service, in that order.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.IO;
using System;
using System.Runtime.InteropServices;
using System.Data.Common;
using System.Xml.Linq;
using System.Diagnostics;
using BelneLia.SLM.SLMDashboardInfo.SentinelWCFServiceReference;
using System.Linq;
using BelneLia.SLM.SLMDashboardInfo.SlmLicenseDecoderSvcReference;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceModel.Channels;
using BelneLia.SLM.SLMDashboardInfo.DashboardDataServiceInfo;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using SlmLicSummaryUtil;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace BelneLia.SLM.SLMDashboardInfo
{
    public class SLMBucketInfo
    {
        //License profile version (Version ID is thie first two character of Vendor 25 bytes).
        private const int VERSION_2 = 2;
        private const int VERSION_3 = 3;
        private const int VERSION_4 = 4;
        /// <summary>
        /// Feature names whose vendor info GetSystemNameFromLicenseInfos and
        /// GetCompanyNameFromLicenseInfos parse for a system name, company name and system count;
        /// the match is exact and case-sensitive.
        /// </summary>
        private const string SLM_LICENSEPROFILE = "SLM_LicenseProfile";
        private const string AEA_LICENSEPROFILE = "AEA_LicenseProfile";
        private const string AET_LICENSEPROFILE = "AET_LicenseProfile";
        /// <summary>
        /// One challenge value for the whole process: CheckoutLicense passes it by ref to LSRequest
        /// and ValidateLicense passes it by ref to LSUpdate, so every handle checked out here reads
        /// and writes the same value.
        /// </summary>
        private static CHALLENGE lschallenge;
        /// <summary>
        /// Feature name of the token pool. GetTokenUsageDetails sums its usage per bucket,
        /// GetServerStatus probes it to decide whether the license service is usable, and
        /// GetClientInfo keeps it apart from the per-feature sessions it pairs.
        /// </summary>
        private const string UNIFIED_POOL_LICENSE_NAME = "SLM_Pool";
        /// <summary>
        /// Dashboard port that GetServerStatus probes in parallel with port 80 when the caller
        /// passes 0 or 80 as the port.
        /// </summary>
        private const int PREDEFINED_PORT_NUM = 57042;
        /// <summary>
        /// Assigned only in InitSentinel, so InitSentinel must run before any method that turns a
        /// nonzero return code into text.
        /// </summary>
        private static volatile SentinelErrorMessage SentinelErrorMsg;
        /// <summary>
        /// Shared by bg_DoWork and bg_RunWorkerCompleted: the first stores its argument here and
        /// the second replaces it with the worker's result.
        /// </summary>
        private UserArgs myUserArgs;
        /// <summary>
        /// Maps each handle returned by CheckoutLicense to the timer that renews it. CheckinLicense
        /// removes and disposes its entry, and the finalizer disposes whatever is left.
        /// </summary>
        private Dictionary<int, System.Threading.Timer> g_tmr = new Dictionary<int, System.Threading.Timer>();
        /// <summary>
        /// Result of GetServerStatus; the first failing check decides the value, and OK means every
        /// requested check passed.
        /// </summary>
        public enum ServerStatus
        {
            NetworkNotPresent,
            ServerOffline,
            SLMSvcDown,
            DashboardSvcDown,
            OK
        }

        /// <summary>
        /// Stops the renewal timers of handles never checked in, so their callbacks no longer fire;
        /// any exception is swallowed so finalization cannot throw.
        /// </summary>
        ~SLMBucketInfo()
        {
            try
            {
                foreach (var lshandle in g_tmr.Keys)
                {
                    g_tmr[lshandle].Dispose();
                }
                g_tmr.Clear();
            }
            catch (System.Exception )
            {

            }
        }

        public bool InitSentinel()
        {
            try
            {
                // The translator is created before VLSinitialize so that a failed initialization
                // can already be described in the trace.
                SentinelErrorMsg = new SentinelErrorMessage();
                // A nonzero code is only traced: the method returns false only when one of these
                // calls throws, so a true result does not prove initialization succeeded.
                int nReturn = SLM.VLSinitialize();
                if (nReturn != 0)
                {
                    var errorMsg = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, errorMsg, "ERROR");
                }
                else
                {
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "VLSinitialize Succeeded", "INFO");
                    // These two setup calls run only after a successful initialize.
                    SLM.VLSerrorHandle(0);
                    SLM.VLSdisableLocalRenewal();
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Counterpart to InitSentinel; a failure code or exception is traced only, and the caller
        /// gets no result.
        /// </summary>
        public void CleanupSentinel()
        {
            try
            {
                int nReturn = SLM.VLScleanup();
                if (nReturn != 0)
                {
                    var errorMsg = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, errorMsg, "ERROR");
                }
                else
                {
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "VLScleanup Succeeded", "INFO");
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
        }

        /// <summary>
        /// Adds each bucket's pool counts to usedToken, availableToken and totalToken rather than
        /// assigning them, so callers must pass zeros to get plain totals. For example, a bucket
        /// with 100 licenses, 30 taken from the free pool and 10 from reserve adds 40 used, 60
        /// available and 100 total.
        /// </summary>
        public void GetTokenUsageDetails(string server, string bucket, ref int usedToken, ref int availableToken, ref int totalToken, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "server:" + server, "VERBOSE");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "bucket:" + bucket, "VERBOSE");

                // A failed contact returns at once, leaving the three counters unchanged and error
                // set.
                int nReturn = SLM.VLSsetContactServer(server);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }
                List<string> buckets = new List<string>();
                // A null or empty bucket means every bucket GetBucketList reports, including the
                // "Default" entry it always puts first.
                if(string.IsNullOrEmpty(bucket))
                {
                    GetBucketList(server, ref buckets, ref error);
                }
                else
                {
                    buckets.Add(bucket);
                }
                foreach (string bucketItem in buckets)
                {
                    string iBucket;
                    int totalT = 0, availT = 0, inUseT = 0;
                    // "Default", in any letter case, is sent as the empty string, which is how
                    // this class addresses the unnamed bucket in every feature and client query.
                    if (string.Compare("Default", bucketItem, true) == 0)
                        iBucket = "";
                    else
                        iBucket = bucketItem;
                    VLSFeatureInfo fInfo = new VLSFeatureInfo();
                    // Every VLSgetFeatureInfo call in this class sets structSz to the marshaled
                    // size of the struct before passing it.
                    fInfo.structSz = Marshal.SizeOf(fInfo);
                    // Index 0 with the pool feature name and a bucket asks for that one feature's
                    // record in that bucket.
                    nReturn = SLM.VLSgetFeatureInfo(UNIFIED_POOL_LICENSE_NAME, iBucket, 0, "", ref fInfo);
                    if (nReturn == 0)
                    {
                        totalT = fInfo.num_licenses;
                        // Checked-out count is free-pool plus reserved grants, and available is
                        // what remains of num_licenses, e.g. 100 - (30 + 10) = 60.
                        inUseT = fInfo.lic_from_free_pool + fInfo.lic_from_resv;
                        availT = totalT - inUseT;
                        usedToken = usedToken + inUseT;
                        availableToken = availableToken + availT;
                        totalToken = totalToken + totalT;
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, string.Format("DEBUG In GetTokenUsageDetails ver:{0}, inuse:{1}", bucketItem, inUseT), "INFO");
                    }
                    else
                    {
                        // A failing bucket does not stop the loop: totals from the other buckets
                        // are still added, and error holds the message of the last failure.
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "usedToken:" + usedToken.ToString(), "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "availableToken:" + availableToken.ToString(), "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "totalToken:" + totalToken.ToString(), "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Same token totals over all buckets, through GetTokenUsageDetails with a null bucket; the
        /// available count is computed but not returned. usedToken and totalToken are added to, so
        /// callers should pass zeros.
        /// </summary>
        public void GetTokenUsage(string server, ref int usedToken, ref int totalToken, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "server:" + server, "VERBOSE");

                int availableToken = 0;
                string bucket = null;
                GetTokenUsageDetails(server, bucket, ref usedToken, ref availableToken, ref totalToken, ref error);
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "usedToken:" + usedToken.ToString(), "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "totalToken:" + totalToken.ToString(), "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Appends bucket names to the caller's list, sorted, with "Default" inserted in front, so
        /// a versions reply of "B A" yields ["Default", "A", "B"]. "Default" is inserted even when
        /// the server cannot be contacted; error then holds the contact failure.
        /// </summary>
        public void GetBucketList(string server, ref List<string> buckets, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                int inx = 0;
                string version;
                string defBktName = "Default";
                int nReturn = SLM.VLSsetContactServer(server);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                }
                else
                {
                    StringBuilder verstr = new StringBuilder(100);
                    StringBuilder statusStr = new StringBuilder(100);
                    // First asks for the pool feature's versions as one space-separated string in
                    // a buffer of 100 characters.
                    nReturn = SLM.VLSgetVersions(UNIFIED_POOL_LICENSE_NAME, 100, verstr, statusStr.ToString());
                    if (nReturn == 0)
                    {
                        // Empty pieces come from repeated or trailing spaces and are dropped, so
                        // "B  A " gives "B" and "A"; duplicates are not removed on this path.
                        foreach (string verItem in verstr.ToString().Split(' '))
                        {
                            if (!string.IsNullOrEmpty(verItem))
                            {
                                buckets.Add(verItem);
                            }
                        }
                    }
                    else
                    {
                        // If the versions query fails, every feature on the server is walked by
                        // index instead, and each distinct non-empty version is collected.
                        nReturn = 0;
                        while (nReturn == 0)
                        {
                            VLSFeatureInfo fInfo = new VLSFeatureInfo();
                            fInfo.structSz = Marshal.SizeOf(fInfo);
                            // A null name and null version with an increasing index walk the
                            // server's feature table in order, starting at 0.
                            nReturn = SLM.VLSgetFeatureInfo(null, null, inx++, "", ref fInfo);
                            if (nReturn == 0)
                            {
                                version = fInfo.version;
                                // An empty version is the unnamed bucket; it is skipped here
                                // because "Default" is inserted after sorting.
                                if (string.IsNullOrEmpty(version))
                                {
                                    defBktName = "Default";
                                    continue;
                                }
                                if (!buckets.Contains(version))
                                    buckets.Add(version);
                            }
                            else if (nReturn == SentinelErrorMessage.VLS_NO_MORE_FEATURES)
                            {//tex - loop condition is bit messy, did this to exit loop with no error
                                break;
                            }
                            else
                            {
                                // Any other code sets error, and the loop then ends because
                                // nReturn is no longer 0; versions found so far are kept.
                                error = SentinelErrorMsg.GetErrorMessage(nReturn);
                            }
                        }
                    }
                }
                // Sorting happens before the insert so that "Default" stays first whatever the
                // other names are.
                buckets.Sort();
                buckets.Insert(0, defBktName);
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Walks every feature on the server by index and keeps only those whose name starts with
        /// SLM_, AEA_ or AET_ and whose lock data can be split as shown below. For each kept
        /// feature it fills dates, lock data and token counts derived from vendor_info. Every
        /// LicenseInfo gets an empty ClientInfoList, which the second GetClientInfo overload relies
        /// on. An unexpected return code or parse exception ends the walk, keeps the features
        /// gathered so far and sets error.
        /// </summary>
        public void GetLicInfoFromServerBucket(string server, string bucket, Dictionary<string, string> productKeyMaps, ref List<LicenseInfo> licInfoLst, ref string error)
        {
            // Cleared first so that callers such as GetTotalClients can treat an empty error as
            // success.
            error = "";
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                int nReturn = SLM.VLSsetContactServer(server);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }

                // The caller's list is replaced, not appended to; on a contact failure it is left
                // as passed in.
                licInfoLst = new List<LicenseInfo>();

                int inx = 0;
                while (nReturn == 0)
                {
                    bool isValid = true;
                    VLSFeatureInfo fInfo = new VLSFeatureInfo();
                    fInfo.structSz = Marshal.SizeOf(fInfo);
                    nReturn = SLM.VLSgetFeatureInfo(null, null, inx++, "", ref fInfo);
                    if (nReturn == 0)
                    {
                        LicenseInfo lInfo = new LicenseInfo();
                        lInfo.LicenseName = fInfo.feature_name;
                        // A feature name found in productKeyMaps gets the mapped family;
                        // otherwise, or when the map is null, the family is the feature name
                        // itself.
                        if (productKeyMaps != null && productKeyMaps.ContainsKey(lInfo.LicenseName))
                        {
                            lInfo.ProductFamily = productKeyMaps[lInfo.LicenseName];
                        }
                        else
                        {
                            lInfo.ProductFamily = lInfo.LicenseName;
                        }

                        if (string.IsNullOrEmpty(fInfo.version))
                        {
                            lInfo.Bucket = "Default";

                        }
                        else
                        {
                            lInfo.Bucket = fInfo.version;

                        }
                        // A time_t of 0 or less means no date and becomes "Perpetual"; otherwise
                        // it becomes a local yyyy-MM-dd date.
                        lInfo.ExpiryDate = (fInfo.death_day64 > 0) ? GetLocalTimeFromTimeT(fInfo.death_day64.ToString()).ToString("yyyy-MM-dd") : "Perpetual";
                        lInfo.BirthDate = (fInfo.birth_day64 > 0) ? GetLocalTimeFromTimeT(fInfo.birth_day64.ToString()).ToString("yyyy-MM-dd") : "Perpetual";
                        lInfo.TotalLicenses = fInfo.num_licenses;
                        lInfo.IsCommutable = fInfo.isCommuter;
                        lInfo.LockCode = fInfo.cl_lock_info;
                        lInfo.IsStandalone = fInfo.is_standalone;
                        lInfo.NetworkShareLimit = fInfo.sharing_limit;
                        lInfo.IsRedundant = fInfo.isRedundant;
                        lInfo.TimeTamper = fInfo.check_time_tamper;
                        lInfo.CommuterRemainingLicenses = fInfo.commuter_keys_left;
                        lInfo.LicenseCommuted = fInfo.commuted_keys;
                        lInfo.TimeOutValue = fInfo.key_life_time;
                        lInfo.CheckedoutLicenses = fInfo.lic_from_free_pool + fInfo.lic_from_resv;

                        // The prefix test ignores case, so "slm_x" is kept as well as "SLM_x".
                        if (string.IsNullOrEmpty(lInfo.LicenseName) || !(lInfo.LicenseName.StartsWith("SLM_", StringComparison.InvariantCultureIgnoreCase) ||
                                lInfo.LicenseName.StartsWith("AEA_", StringComparison.InvariantCultureIgnoreCase) || lInfo.LicenseName.StartsWith("AET_", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            isValid = false;
                        }
                        if (isValid)
                        {
                            // Standalone features use locking_crit as the lock criteria when it is
                            // nonzero, otherwise the text of cl_lock_info before its first '-'.
                            // Network features use the part of server_locking_info before its
                            // first '-', and a feature whose first part is empty is dropped.
                            if (lInfo.IsStandalone == 1)
                            {
                                int hostID = fInfo.locking_crit;
                                if (hostID != 0)
                                {
                                    lInfo.LockCriteria = hostID.ToString();
                                }
                                else
                                {
                                    // For example, locking_crit 0 with cl_lock_info "4-ABCD" gives
                                    // lock criteria "4"; an empty first part leaves LockCriteria
                                    // unset but keeps the feature.
                                    var lockCodes = fInfo.cl_lock_info.Split('-');
                                    if (lockCodes[0].Length > 0)
                                    {
                                        lInfo.LockCriteria = lockCodes[0];
                                    }
                                }
                            }
                            else
                            {
                                var lockCodes = fInfo.server_locking_info.Split('-');
                                if (lockCodes[0].Length > 0)
                                {
                                    lInfo.LockCriteria = lockCodes[0];
                                }
                                else
                                {
                                    isValid = false;
                                }
                            }
                        }
                        if (isValid)
                        {
                            if (lInfo.IsStandalone == 1)
                            {
                                // A one-character first segment is itself the standalone lock
                                // code; otherwise the second segment is used. So "4-ABCD" gives
                                // "4" and "12-ABCD" gives "ABCD", while "12" alone has no second
                                // segment and drops the feature.
                                var lockCodes = fInfo.cl_lock_info?.Split('-');
                                if (lockCodes != null && lockCodes.ElementAtOrDefault(0) != null && lockCodes[0].Length == 1)
                                {
                                    lInfo.LockCode = lockCodes[0];
                                }
                                else if (lockCodes != null && lockCodes.ElementAtOrDefault(1) != null)
                                {
                                    lInfo.LockCode = lockCodes[1];
                                }
                                else
                                {
                                    isValid = false;
                                }
                            }
                            else
                            {
                                // For network features the lock code is the second '-' segment cut
                                // at its first '$', so "X-Y$Z" gives "Y". Without a second segment
                                // the feature is dropped.
                                var lockCodes = fInfo.server_locking_info.Split('-');
                                if (lockCodes[0].Length > 0)
                                {
                                    if (lockCodes.ElementAtOrDefault(1) != null)
                                    {
                                        int pos = lockCodes[1].IndexOf('$');
                                        lInfo.LockCode = (pos != -1) ? lockCodes[1]?.Remove(pos) : lockCodes[1];
                                    }
                                    else
                                    {
                                        isValid = false;
                                    }
                                }
                            }
                        }
                        if (isValid)
                        {
                            // Fixed positions in vendor_info give the share limit (characters
                            // 30-31), a commuter multiplier (15-17) and a layout version (0-1). A
                            // failed parse leaves 0. A vendor_info shorter than 32 characters
                            // throws here, which ends the whole walk through the catch.
                            int.TryParse(fInfo.vendor_info.Substring(30, 2), out int vendorMaxShares);
                            lInfo.GlobalShare = vendorMaxShares;

                            int.TryParse(fInfo.vendor_info.Substring(15, 3), out int commNum);

                            int.TryParse(fInfo.vendor_info.Substring(0, 2), out int inisVersion);
                            int numLics = 0;
                            // Where the per-license token count sits depends on the layout
                            // version: characters 4-5 for versions 2 and 3, characters 9-11 for
                            // version 4. Any other version leaves the count at 0 without an error.
                            // A failed parse sets Error but the feature is still added.
                            if (Utility.VERSION_2 == inisVersion || Utility.VERSION_3 == inisVersion)
                            {
                                if (!int.TryParse(fInfo.vendor_info.Substring(4, 2), out numLics))
                                {
                                    lInfo.Error = "ErrorParsingNumTokens";
                                }
                            }
                            else if (Utility.VERSION_4 == inisVersion)
                            {
                                if (!int.TryParse(fInfo.vendor_info.Substring(9, 3), out numLics))
                                {
                                    lInfo.Error = "ErrorParsingNumTokens";
                                }
                            }
                            lInfo.Tokens = numLics;

                            int TokensinUse;
                            // Pool features report their raw checked-out count as tokens in use,
                            // with no per-license multiplier.
                            if (UNIFIED_POOL_LICENSE_NAME.Equals(lInfo.LicenseName) || "AEA__Token".Equals(lInfo.LicenseName) || "AEA_Pool".Equals(lInfo.LicenseName))
                            {
                                TokensinUse = fInfo.lic_from_free_pool + fInfo.lic_from_resv;
                                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, string.Format("DEBUG In GetLicInfoFromServerBucket ver:{0}, inuse:{1}", lInfo.Bucket, TokensinUse), "INFO");
                            }
                            else if (vendorMaxShares > 1)
                            {
                                int remKeys = (fInfo.lic_from_free_pool + fInfo.lic_from_resv) - fInfo.commuted_keys;
                                int remainderKeys = remKeys % vendorMaxShares;
                                int blockCount = remKeys / vendorMaxShares;
                                if (remainderKeys >= 1) blockCount++;
                                TokensinUse = blockCount * numLics + fInfo.commuted_keys * commNum;
                                lInfo.TokensCommuted = fInfo.commuted_keys * commNum;
                            }
                            else
                            {
                                // Without sharing, each non-commuted license costs numLics tokens
                                // and each commuted one costs commNum. For example, 4 checked out,
                                // 1 commuted, numLics 5 and commNum 2 give 4*5 - 1*5 + 1*2 = 17.
                                TokensinUse = (fInfo.lic_from_free_pool + fInfo.lic_from_resv) * numLics - fInfo.commuted_keys * numLics + fInfo.commuted_keys * commNum;
                                lInfo.TokensCommuted = fInfo.commuted_keys * commNum;
                            }
                            lInfo.TokensinUse = TokensinUse;
                            lInfo.VendorInfo = fInfo.vendor_info;
                            // Starts empty; the second GetClientInfo overload clears and fills
                            // this list, so it must not be null.
                            lInfo.ClientInfoList = new List<VLSClientInfo>();
                            licInfoLst.Add(lInfo);
                        }
                    }
                    else if (nReturn == SentinelErrorMessage.VLS_NO_MORE_FEATURES)
                    {//tex - loop condition is bit messy, did this to exit loop with no error
                        break;
                    }
                    else
                    {
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        // Throwing leaves the loop through the catch below, which keeps the
                        // features collected so far.
                        throw new Exception(error);
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }

            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Returns one flat usage record per client session of every kept feature, via
        /// GetClientInfoList; it does no pool pairing and no per-bucket grouping.
        /// </summary>
        public void GetClientInfo(string server, string bucket, Dictionary<string, string> productKeyMaps, ref List<LicenseUsageInfo> clientInfoList, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                List<LicenseInfo> licInfoLst = null;
                GetLicInfoFromServerBucket(server, null, productKeyMaps, ref licInfoLst, ref error);
                GetClientInfoList(server, bucket, licInfoLst, ref clientInfoList, ref error);
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Refills each given feature's ClientInfoList from the server. Then, bucket by bucket, it
        /// pairs each non-pool session with at most one pool session by the same user on the same
        /// host. Pooled tokens are credited to the feature session, and a pool usage record is
        /// emitted beside it. Each bucket's pool CheckedoutLicenses is then corrected to the paired
        /// total, and unpaired pool sessions are traced. licInfoLst must come from
        /// GetLicInfoFromServerBucket so that every ClientInfoList exists.
        /// </summary>
        public void GetClientInfo(string server, string bucket, ref List<LicenseInfo> licInfoLst, ref List<LicenseUsageInfo> clientInfoList, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                // A null or empty feature list returns with an error before anything is queried.
                if (licInfoLst == null || (licInfoLst != null && licInfoLst.Count <= 0))
                {
                    error = "Invalid SLM Features!";
                    return;
                }

                int nReturn = SLM.VLSsetContactServer(server);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }


                List<string> buckets = new List<string>();
                // The bucket list drives the grouping pass below; features whose bucket is not in
                // it produce no usage records.
                GetBucketList(server, ref buckets, ref error);
                string hostId = "";
                var allLicUsages = new List<LicenseUsageInfo>();
                foreach (var licenseInfo in licInfoLst)
                {
                    // First pass: each feature's sessions are read by index from 0 until
                    // VLS_NO_MORE_CLIENTS, replacing whatever the list held.
                    var clientInfos = licenseInfo.ClientInfoList;
                    clientInfos.Clear();
                    nReturn = 0;
                    int loop = 0;
                    while (nReturn == 0)
                    {
                        VLSClientInfo cInfo = new VLSClientInfo();
                        // "Default" is sent as the empty string, matching the other client and
                        // feature queries.
                        nReturn = SLM.VLSgetClientInfo(licenseInfo.LicenseName, licenseInfo.Bucket != "Default"? licenseInfo.Bucket: "", loop, hostId, ref cInfo);
                        if (nReturn == 0)
                        {
                            LicenseUsageInfo lInfo = new LicenseUsageInfo();
                            lInfo.ClientInfo = cInfo;
                            lInfo.LicenseInfo = licenseInfo;
                            lInfo.StartTime = GetLocalTimeFromTimeT(cInfo.start_time.ToString());
                            lInfo.EndTime = GetLocalTimeFromTimeT(cInfo.end_time.ToString());
                            lInfo.User = cInfo.user_name;
                            lInfo.VendorDefinedId = cInfo.shared_id_name;
                            lInfo.DisplayName = cInfo.x_display_name;
                            allLicUsages.Add(lInfo);
                            clientInfos.Add(cInfo);
                            loop++;
                        }
                        else if (nReturn == SentinelErrorMessage.VLS_NO_MORE_CLIENTS)
                        {//tex - loop condition is bit messy, did this to exit loop with no error
                            break;
                        }
                        else
                        {
                            error = SentinelErrorMsg.GetErrorMessage(nReturn);
                            // Any other code aborts the whole call through the catch, and
                            // clientInfoList is not assigned.
                            throw new Exception(error);
                        }
                    }
                }

                // Second pass: the result contains non-pool sessions, plus one pool record for
                // each pairing; pool sessions left unpaired appear only in the trace.
                clientInfoList = new List<LicenseUsageInfo>();
                foreach (string bucketItem in buckets)
                {
                    var bucketGroup = licInfoLst.FindAll(item => { return item.Bucket == bucketItem; });
                    if (bucketGroup.Count > 0)
                    {
                        int unifiedPoolChecked = 0;
                        // When a bucket has no pool feature, the LicenseName test below sees null
                        // and leaves unifiedClients null, so every session in that bucket is
                        // listed without pairing.
                        var unifiedLIC = bucketGroup.Find(item => { return item.LicenseName == UNIFIED_POOL_LICENSE_NAME; });
                        var nonPoolFeatures = bucketGroup.FindAll(item => { return item.LicenseName != UNIFIED_POOL_LICENSE_NAME; });
                        var unifiedClients = unifiedLIC.LicenseName != null ? unifiedLIC.ClientInfoList : null;
                        List<VLSClientInfo> unifiedProcessed = new List<VLSClientInfo>();
                        // A working copy from which paired pool sessions are removed, so no pool
                        // session is credited to two features.
                        List<VLSClientInfo> unifiedUnpaired = unifiedClients?.ToList();
                        foreach (var licenseInfo in nonPoolFeatures)
                        {
                            // Features with no sessions add nothing and are skipped.
                            if (licenseInfo.ClientInfoList == null || (licenseInfo.ClientInfoList != null && licenseInfo.ClientInfoList.Count == 0))
                            {
                                continue;
                            }

                            // Only pool clients not yet paired whose shared id names this feature,
                            // or the default sharing id, can be paired with this feature's clients.
                            var clusterUserClients = unifiedUnpaired?.FindAll(item => { return item.shared_id_name == licenseInfo.LicenseName || item.shared_id_name == "default-sharing-ID"; });

                            foreach (var cInfo in licenseInfo.ClientInfoList)
                            {
                                LicenseUsageInfo lInfo = new LicenseUsageInfo();
                                lInfo.ClientInfo = cInfo;
                                lInfo.LicenseInfo = licenseInfo;
                                lInfo.StartTime = GetLocalTimeFromTimeT(cInfo.start_time.ToString());
                                lInfo.EndTime = GetLocalTimeFromTimeT(cInfo.end_time.ToString());
                                lInfo.User = cInfo.user_name;
                                lInfo.VendorDefinedId = cInfo.shared_id_name;
                                lInfo.DisplayName = cInfo.x_display_name;
                                if (clusterUserClients != null)
                                {
                                    // The search runs from the end, so when several pool sessions
                                    // qualify, the last one in the list is paired; going backward
                                    // also keeps RemoveAt(i) from disturbing entries not yet
                                    // visited.
                                    for(int i = clusterUserClients.Count -1; i >= 0; i--)
                                    {
                                        var unfdItem = clusterUserClients[i];
                                        if (unfdItem.host_name == cInfo.host_name && unfdItem.user_name == cInfo.user_name)
                                        {
                                            // The feature session is credited with the pool
                                            // session's units. The pool record reuses the feature
                                            // session's times, user, shared id and display name,
                                            // not the pool session's own.
                                            lInfo.Tokens = unfdItem.num_units;
                                            LicenseUsageInfo unfdLInfo = new LicenseUsageInfo();
                                            unfdLInfo.ClientInfo = unfdItem;
                                            unfdLInfo.LicenseInfo = unifiedLIC;
                                            unfdLInfo.StartTime = GetLocalTimeFromTimeT(cInfo.start_time.ToString());
                                            unfdLInfo.EndTime = GetLocalTimeFromTimeT(cInfo.end_time.ToString());
                                            unfdLInfo.User = cInfo.user_name;
                                            unfdLInfo.VendorDefinedId = cInfo.shared_id_name;
                                            unfdLInfo.DisplayName = cInfo.x_display_name;
                                            clientInfoList.Add(unfdLInfo);
                                            // Removing the match from both lists and recording it
                                            // as processed ensures it is paired once across all
                                            // features of the bucket.
                                            clusterUserClients.RemoveAt(i);
                                            unifiedUnpaired.Remove(unfdItem);
                                            unifiedProcessed.Add(unfdItem);
                                            // Running sum of pooled tokens actually paired in this
                                            // bucket, used to correct the pool's checked-out
                                            // count.
                                            unifiedPoolChecked = unifiedPoolChecked + lInfo.Tokens;
                                            break;
                                        }
                                    }
                                }
                                clientInfoList.Add(lInfo);
                            }
                        }
                        // The pool's reported count is replaced by the paired sum, so a pool
                        // showing 10 checked out with 8 tokens paired ends at 8.
                        if(unifiedLIC.CheckedoutLicenses != unifiedPoolChecked)
                        {
                            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceWarning, string.Format("Pool License token value is updating to actual tokens consumption for all features to Bucket:{0}. Pool:{1}, Calculated:{2}", 
                                        bucketItem, unifiedLIC.CheckedoutLicenses, unifiedPoolChecked), "Warning");
                            unifiedLIC.CheckedoutLicenses = unifiedPoolChecked;
                            // The updated value is written back at the pool feature's index in
                            // licInfoLst. That keeps the list in step even when Find returned a
                            // copy rather than a reference.
                            licInfoLst[licInfoLst.FindIndex(item => { return item.Bucket == bucketItem && item.LicenseName == UNIFIED_POOL_LICENSE_NAME; })] = unifiedLIC;
                        }
                        // When the paired count differs from the pool client count, entries
                        // present in both lists (same start time, user and host) are removed from
                        // a copy of the larger one. Whatever is left is logged as unmatched.
                        if(unifiedClients != null && unifiedProcessed.Count != unifiedClients.Count)
                        {
                            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceWarning, string.Format("Pool Items count mismatched for Bucket:{0}. Processed:{1}, Listed:{2}",
                                        bucketItem, unifiedProcessed.Count, unifiedClients.Count), "Warning"); 
                            List<VLSClientInfo> large = null;
                            List<VLSClientInfo> small = null;
                            if (unifiedClients.Count > unifiedProcessed.Count)
                            {
                                large = new List<VLSClientInfo>(unifiedClients);
                                small = unifiedProcessed;
                            }
                            else
                            {
                                large = unifiedProcessed;
                                small = unifiedClients;
                            }
                            // Each entry of the smaller list removes at most one matching entry
                            // (same start time, user and host) from the larger, e.g. 5 pool
                            // sessions with 3 paired leave 2 to log.
                            for (int i=small.Count-1;i>=0;i--)
                            {
                                var smItem = small[i];
                                for(int j=large.Count-1;j>=0;j--)
                                {
                                    var lgItem = large[j];
                                    if(smItem.start_time == lgItem.start_time
                                        && smItem.user_name == lgItem.user_name
                                        && smItem.host_name == lgItem.host_name)
                                    {
                                        large.RemoveAt(j);
                                        break;
                                    }
                                }
                            }
                            // Each leftover is traced as user, host, bucket, shared id, units and
                            // local start time, separated by commas.
                            for (int j = large.Count - 1; j >= 0; j--)
                            {
                                var lgItem = large[j];
                                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceWarning, string.Format("{0},{1},{2},{3},{4},{5}",
                                                    lgItem.user_name, lgItem.host_name, bucketItem, lgItem.shared_id_name, lgItem.num_units,
                                                    GetLocalTimeFromTimeT(lgItem.start_time.ToString())), "Warning");
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Counts every client session of every kept feature on the server, with no pairing;
        /// total_users is set only when error is still empty after both steps.
        /// </summary>
        public void GetTotalClients(string server, string bucket, ref int total_users, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                List<LicenseUsageInfo> clientInfoList = null;
                List<LicenseInfo> licInfoLst = null;
                GetLicInfoFromServerBucket(server, null, null, ref licInfoLst, ref error);
                GetClientInfoList(server, bucket, licInfoLst, ref clientInfoList, ref error);
                if (error == "")
                {
                    total_users = clientInfoList.Count;
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Reads every session of each feature in licInfoLst into new usage records. It does not
        /// catch: an unexpected return code throws, and a null feature list fails in the foreach,
        /// so callers must wrap it in a try. A contact failure returns with error set and leaves
        /// clientInfoList as passed in.
        /// </summary>
        private void GetClientInfoList(string server, string bucket, List<LicenseInfo> licInfoLst, ref List<LicenseUsageInfo> clientInfoList, ref string error)
        {
            int nReturn = SLM.VLSsetContactServer(server);
            if (nReturn != 0)
            {
                error = SentinelErrorMsg.GetErrorMessage(nReturn);
                return;
            }

            string hostId = "";
            clientInfoList = new List<LicenseUsageInfo>();
            foreach (var licenseInfo in licInfoLst)
            {
                nReturn = 0;
                int loop = 0;
                while (nReturn == 0)
                {
                    VLSClientInfo cInfo = new VLSClientInfo();
                    nReturn = SLM.VLSgetClientInfo(licenseInfo.LicenseName, licenseInfo.Bucket != "Default"? licenseInfo.Bucket: "", loop, hostId, ref cInfo);
                    if (nReturn == 0)
                    {
                        LicenseUsageInfo lInfo = new LicenseUsageInfo();
                        lInfo.ClientInfo = cInfo;
                        lInfo.LicenseInfo = licenseInfo;
                        lInfo.StartTime = GetLocalTimeFromTimeT(cInfo.start_time.ToString());
                        lInfo.EndTime = GetLocalTimeFromTimeT(cInfo.end_time.ToString());
                        lInfo.User = cInfo.user_name;
                        lInfo.VendorDefinedId = cInfo.shared_id_name;
                        lInfo.DisplayName = cInfo.x_display_name;
                        clientInfoList.Add(lInfo);
                        loop++;
                    }
                    else if (nReturn == SentinelErrorMessage.VLS_NO_MORE_CLIENTS)
                    {//tex - loop condition is bit messy, did this to exit loop with no error
                        break;
                    }
                    else
                    {
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        throw new Exception(error);
                    }
                }
            }
        }


        /// <summary>
        /// Treats the text as whole seconds after 1970-01-01 UTC and converts to local time, so
        /// "86400" is 1970-01-02 00:00 UTC shown in the machine's zone. Non-numeric text throws
        /// from long.Parse.
        /// </summary>
        private static DateTime GetLocalTimeFromTimeT(string time_t)
        {
            long secs = long.Parse(time_t);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(secs).ToLocalTime();
        }

        /// <summary>
        /// The result is "days,expiredCount": whole days until the earliest expiry still on or
        /// after today, plus how many dates fall before today. "Perpetual" does not parse and is
        /// neither expired nor the earliest expiry. If no date is on or after today, days is empty.
        /// </summary>
        private string GetEarliestExpDays(List<LicenseInfo> licInfoLst)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                List<DateTime> licLst = new List<DateTime>();
                List<DateTime> expLicLst = new List<DateTime>();
                foreach (var licinfo in licInfoLst)
                {
                    // Expiry strings are yyyy-MM-dd, so they parse to midnight of that date.
                    if (!DateTime.TryParse(licinfo.ExpiryDate, out DateTime expDate))
                    {
                        continue;
                    }
                    if (expDate >= DateTime.Today)
                    {
                        licLst.Add(expDate);
                    }
                    else if (expDate < DateTime.Today)
                    {
                        expLicLst.Add(expDate);
                    }
                }
                var expiredLicCount = expLicLst.Count;
                // Days are measured from the current time, not from midnight, and TimeSpan.Days
                // truncates. An expiry tomorrow seen at 15:00 today is 9 hours away, so it reports
                // 0, and an expiry today also reports 0.
                string earliestDays = licLst.Any() ? (licLst.Min() - DateTime.Now).Days.ToString() : "";
                string result = string.Format("{0},{1}", earliestDays, expiredLicCount);
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                return result;
            }
            catch(Exception e)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, e.Message, "ERROR");
                // Returning null makes the caller's Split throw, which GetLicenseExpiration's
                // outer catch turns into an error message.
                return null;
            }
        }

        /// <summary>
        /// Reads every feature's name, bucket and expiry, optionally keeps one bucket, and sorts by
        /// expiry string. It then serializes the list as XML rooted at "LicenseInfos", together
        /// with the server name, days to the earliest future expiry and the count of expired
        /// features. Unlike GetLicInfoFromServerBucket it applies no prefix filter. The result goes
        /// to expirationInfo, and any exception leaves the caller's value unchanged with error set.
        /// </summary>
        public void GetLicenseExpiration(string server, string bucket, ref string expirationInfo, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "server:" + server, "INFO");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "bucket:" + bucket, "INFO");
                int nReturn = SLM.VLSsetContactServer(server);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "Sentinel Error:" + error, "ERROR");
                    return;
                }

                List<LicenseInfo> licInfoLst = new List<LicenseInfo>();
               
                int inx = 0;
               
                while (nReturn == 0)
                {
                    VLSFeatureInfo fInfo = new VLSFeatureInfo();
                    fInfo.structSz = Marshal.SizeOf(fInfo);
                    nReturn = SLM.VLSgetFeatureInfo(null, null, inx++, "", ref fInfo);
                    if (nReturn == 0)
                    {
                        LicenseInfo lInfo = new LicenseInfo();
                        lInfo.LicenseName = fInfo.feature_name;
                        
                        if (string.IsNullOrEmpty(fInfo.version))
                        {
                            lInfo.Bucket = "Default";
                          
                        }
                        else
                        {
                            lInfo.Bucket = fInfo.version;
                        }
                        lInfo.ExpiryDate = (fInfo.death_day64 > 0) ? GetLocalTimeFromTimeT(fInfo.death_day64.ToString()).ToString("yyyy-MM-dd") : "Perpetual";

                        licInfoLst.Add(lInfo);
                    }
                    else if (nReturn == SentinelErrorMessage.VLS_NO_MORE_FEATURES)
                    {//tex - loop condition is bit messy, did this to exit loop with no error
                        break;
                    }
                    else
                    {
                        // An unexpected code sets error and ends the loop, since nReturn is no
                        // longer 0, but the features read so far are still filtered and
                        // serialized.
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    }
                }

                // The bucket match ignores case, so "default" selects features of the unnamed
                // bucket.
                if (!string.IsNullOrEmpty(bucket))
                {
                    licInfoLst = licInfoLst.Where(l => { return string.Compare(l.Bucket, bucket, true) == 0; }).ToList();
                }

                try
                {
                    // yyyy-MM-dd strings sort chronologically as text, and digits sort before
                    // letters, so "Perpetual" entries come after all dated ones. A sort failure is
                    // only traced, and the list is used as it stands.
                    licInfoLst.Sort(delegate (LicenseInfo lic1, LicenseInfo lic2)
                    {
                        return lic1.ExpiryDate.CompareTo(lic2.ExpiryDate);
                    });
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
                }

                using (var sw = new StringWriter(new StringBuilder()))
                {
                    XmlRootAttribute xRoot = new XmlRootAttribute();
                    xRoot.ElementName = "LicenseInfos";
                    string earliestExpDays = GetEarliestExpDays(licInfoLst);
                    // GetEarliestExpDays yields "days,count", so "12,3" gives EarliestExpDays "12"
                    // and ExpiredLicenses "3", and ",2" gives "" and "2".
                    LicenseInfos slmLicenseInfos = new LicenseInfos
                    {
                        Server = server,
                        EarliestExpDays = earliestExpDays.Split(',')[0],
                        ExpiredLicenses = earliestExpDays.Split(',')[1],
                        LicenseInfo = licInfoLst
                    };
                    XmlSerializer serializer = new XmlSerializer(typeof(LicenseInfos), xRoot);
                    serializer.Serialize(sw, slmLicenseInfos);
                    expirationInfo = sw.ToString();
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceInfo, "expirationInfo:" + expirationInfo, "INFO");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Scans the given features for the first profile feature (SLM_, AEA_ or AET_
        /// LicenseProfile) with non-empty vendor info whose parsed system name is not empty. It
        /// first calls VLSsetContactServer with "no_net", and a failure there returns with error
        /// set before any parsing.
        /// </summary>
        public void GetSystemNameFromLicenseInfos(List<LicenseInfo> licInfoLst, ref string systemName, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                int nReturn = SLM.VLSsetContactServer("no_net");
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }
                foreach (var licinfo in licInfoLst)
                {
                    string lname = licinfo.LicenseName;
                    if (SLM_LICENSEPROFILE.Equals(lname)
                        || AEA_LICENSEPROFILE.Equals(lname)
                        || AET_LICENSEPROFILE.Equals(lname))
                    {
                        // Features without vendor info are skipped; a parse exception in the
                        // helper aborts the scan through the catch.
                        if (licinfo.VendorInfo != null && licinfo.VendorInfo != "")
                        {
                            GetSystemNameFromVendorInfo(licinfo.VendorInfo, ref systemName);
                            if (systemName != "")
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Same scan as GetSystemNameFromLicenseInfos, but it stops at the first profile feature
        /// that yields a non-empty company name, returning that name and its system count.
        /// </summary>
        public void GetCompanyNameFromLicenseInfos(List<LicenseInfo> licInfoLst, ref string companyName, ref string systemCount, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
                int nReturn = SLM.VLSsetContactServer("no_net");
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }
                foreach (var licinfo in licInfoLst)
                {
                    string lname = licinfo.LicenseName;
                    if (SLM_LICENSEPROFILE.Equals(lname)
                        || AEA_LICENSEPROFILE.Equals(lname)
                        || AET_LICENSEPROFILE.Equals(lname))
                    {
                        if (licinfo.VendorInfo != null && licinfo.VendorInfo != "")
                        {
                            GetCompanyNameFromVendorInfo(licinfo.VendorInfo, ref companyName, ref systemCount);
                            if (companyName != "")
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Decodes raw license strings into LicenseInfo records: name, product family, bucket,
        /// system name, raw vendor info and birth and expiry dates. It first calls
        /// VLSsetContactServer with "no_net"; the list is replaced before that call, so a contact
        /// failure returns an empty list.
        /// </summary>
        public void GetLicInfoFromStrings(string[] licenseLines, Dictionary<string, string> productKeyMaps, ref List<LicenseInfo> licInfoLst, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                licInfoLst = new List<LicenseInfo>();

                LicenseInfo lInfo;
                LicenseSummaryInfo licInfo = null;
                SlmLicenseDecoder decoder = new SlmLicenseDecoder();

                int nReturn = SLM.VLSsetContactServer("no_net");
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return;
                }

                foreach (var licStr in licenseLines)
                {
                    lInfo = new LicenseInfo();
                    licInfo = new LicenseSummaryInfo();

                    // The first string that fails to decode stops the loop and sets error from the
                    // decoder's message; records decoded before it stay in the list.
                    bool retVal = decoder.GetLicInfo(licStr, ref licInfo);
                    if (retVal == false)
                    {
                        error = licInfo.ErrorMsg;
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, licInfo.ErrorMsg, "ERROR");
                        break;
                    }

                    lInfo.LicenseName = licInfo.FeatureName;

                    if (productKeyMaps != null && productKeyMaps.ContainsKey(lInfo.LicenseName))
                    {
                        lInfo.ProductFamily = productKeyMaps[lInfo.LicenseName];
                    }
                    else
                    {
                        lInfo.ProductFamily = lInfo.LicenseName;
                    }
                    if (string.IsNullOrEmpty(licInfo.FeatureVersion))
                    {
                        lInfo.Bucket = "Default";
                    }
                    else
                    {
                        lInfo.Bucket = licInfo.FeatureVersion;
                    }

                    lInfo.SystemName = licInfo.SystemName;
                    lInfo.VendorInfo = licInfo.VendorInfoRawString;
                    // Both dates are always formatted, so these records never carry "Perpetual",
                    // unlike those read from a server.
                    lInfo.BirthDate = licInfo.DateBorn.ToString("yyyy-MM-dd");
                    lInfo.ExpiryDate = licInfo.DateExp.ToString("yyyy-MM-dd");
                    licInfoLst.Add(lInfo);
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure. No network gives
        /// NetworkNotPresent. A host whose first resolved address is loopback gives ServerOffline.
        /// A failed contact, versions query or pool lookup gives SLMSvcDown. Unless
        /// checkDashboardService is false, the dashboard service is then probed on two ports at
        /// once. Any exception, such as a failed name lookup, ends as ServerOffline with an
        /// invalid-host message.
        /// </summary>
        public void GetServerStatus(string serverName, ref int portNumber, ref ServerStatus serverStatus, ref string error, bool checkDashboardService = true)
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    serverStatus = ServerStatus.NetworkNotPresent;
                    error = "Your machine " + Environment.MachineName + " is not connected to network.";
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "ServerStatus.NetworkNotPresent", "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    return;
                }
                // Only the first address returned by DNS is compared, and only against the IPv4
                // loopback text.
                if(Dns.GetHostAddresses(serverName)[0].ToString() == IPAddress.Loopback.ToString())
                {
                    serverStatus = ServerStatus.ServerOffline;
                    error = "The server " + serverName + " is offline.";
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "ServerStatus.ServerOffline", "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    return;
                }
                int nReturn = SLM.VLSsetContactServer(serverName);
                if (nReturn != 0)
                {
                    serverStatus = ServerStatus.SLMSvcDown;
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "ServerStatus.SLMSvcDown", "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    return;
                }


                StringBuilder verstr = new StringBuilder(1000);
                // A failing versions query marks the license service as down even though the
                // contact succeeded.
                nReturn = SLM.VLSgetVersions(UNIFIED_POOL_LICENSE_NAME, 1000, verstr, "");
                string[] versions = verstr.ToString().Split(' ');

                if (nReturn != 0)
                {
                    serverStatus = ServerStatus.SLMSvcDown;
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "ServerStatus.SLMSvcDown", "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    return;
                }
                else
                {
                    VLSFeatureInfo fInfo = new VLSFeatureInfo();
                    fInfo.structSz = Marshal.SizeOf(fInfo);

                    // The pool feature is looked up in the unnamed bucket first, then in each
                    // listed version until one succeeds. Split always returns at least one
                    // element, so the fallback loop runs whenever the first lookup fails.
                    nReturn = SLM.VLSgetFeatureInfo(UNIFIED_POOL_LICENSE_NAME, "", 0, "", ref fInfo);
                    if(nReturn != 0 && versions.Any())
                    {
                        foreach (var bucket in versions)
                        {
                            nReturn = SLM.VLSgetFeatureInfo(UNIFIED_POOL_LICENSE_NAME, bucket, 0, "", ref fInfo);
                            if(nReturn == 0)
                            {
                                break;
                            }
                        }
                    }

                    if (nReturn != 0)
                    {
                        serverStatus = ServerStatus.SLMSvcDown;
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "ServerStatus.SLMSvcDown", "ERROR");
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                        return;
                    }
                }

                if (checkDashboardService)
                {
                    int port = 80;
                    ServerStatus svrStatus1 = ServerStatus.NetworkNotPresent;
                    string errorMsg = "";
                    // Probe on port 80; on success it writes port 80 into the shared port
                    // variable.
                    var t1 = Task.Factory.StartNew(() =>
                    {
                        string sname = serverName;
                        string outerror = "";
                        int tmpPort = 80;
                        if (IsDashboardServiceUp(sname, ref tmpPort, ref outerror))
                        {    
                            svrStatus1 = ServerStatus.OK;
                            port = tmpPort;
                        }
                        else
                        {
                            svrStatus1 = ServerStatus.DashboardSvcDown;
                            errorMsg = outerror;
                        }
                    });
                
                    // The second probe uses the caller's port unless it is 0 or 80, in which case
                    // it uses PREDEFINED_PORT_NUM; so 8080 probes 8080 and 0 probes 57042.
                    if (portNumber != 0 && portNumber != 80)
                    {
                        port = portNumber;
                    }
                    else
                    {
                        port = PREDEFINED_PORT_NUM;
                    }

                    ServerStatus svrStatus2 = ServerStatus.NetworkNotPresent;
                    var t2 = Task.Factory.StartNew(() =>
                    {
                        string sname = serverName;
                        int tmpPort = port;
                        string outerror = "";
                        if (IsDashboardServiceUp(sname, ref tmpPort, ref outerror))
                        {
                            svrStatus2 = ServerStatus.OK;
                            errorMsg = "";
                            port = tmpPort;
                        }
                        else
                        {
                            svrStatus2 = ServerStatus.DashboardSvcDown;
                            errorMsg = outerror;
                        }
                    });
                    var tasks = new Task[] { t1, t2 };
                    // Waits only for the first probe to finish. If either status is already OK,
                    // the result is reported at once, with portNumber taken from the shared port
                    // variable.
                    Task.WaitAny(tasks);
                    if (svrStatus1 == ServerStatus.OK || svrStatus2 == ServerStatus.OK)
                    {
                        Console.WriteLine("Result1  = {0}", "ok");
                        portNumber = port;
                        serverStatus = ServerStatus.OK;
                    }
                    else
                    {
                        // If the first finished probe failed, both are awaited before deciding, so
                        // one success is still enough for OK.
                        Task.WaitAll(tasks);
                        if (svrStatus1 == ServerStatus.OK || svrStatus2 == ServerStatus.OK)
                        {
                            Console.WriteLine("Result2  = {0}", "ok");
                            portNumber = port;
                            serverStatus = ServerStatus.OK;
                            errorMsg = "";
                        }
                        else
                        {
                            // On failure portNumber still receives the shared port value, and
                            // error takes the last message a probe wrote.
                            portNumber = port;
                            serverStatus = ServerStatus.DashboardSvcDown;
                            error = errorMsg;
                            Console.WriteLine("Result3  = {0}", serverStatus);
                        }
                    }
                    return;
                }
                else
                {
                    // With the dashboard check skipped, passing the license checks alone gives OK.
                    serverStatus = ServerStatus.OK;
                }
                   
            }
            catch (System.Exception ex)
            {
                serverStatus = ServerStatus.ServerOffline;
                error = "Invalid host name. Please check if your host name is specified correctly.";
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }

        /// <summary>
        /// BackgroundWorker completion handler: stores the worker's UserArgs and writes its error
        /// text to the console and trace.
        /// </summary>
        private void bg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            myUserArgs = (UserArgs)e.Result;
            Console.WriteLine(" ErrorMsg Value Of = " + myUserArgs.ErrorMsg.ToString());
            Console.WriteLine("Done now...");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "bg_RunWorkerCompleted done now; errorMsg=:" + myUserArgs.ErrorMsg.ToString(), "VERBOSE");
        }

        /// <summary>
        /// Carries server, port, status and error text between bg_DoWork and bg_RunWorkerCompleted.
        /// </summary>
        internal class UserArgs
        {
            internal string ServerName { get; set; }
            internal int PortNumber { get; set; }
            internal ServerStatus SvrStatus { get; set; }
            internal string ErrorMsg { get; set; }
        }


        /// <summary>
        /// BackgroundWorker body: probes the dashboard service for the server and port in the
        /// UserArgs argument. On failure it sets DashboardSvcDown and the message, and on success
        /// it leaves the status as given. Exceptions are swallowed, and Result is then not set.
        /// </summary>
        private void bg_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                myUserArgs = (UserArgs)e.Argument;
                string sn = myUserArgs.ServerName;
                int rp = myUserArgs.PortNumber;
                string error = "";
                if (!IsDashboardServiceUp(sn, ref rp, ref error))
                {
                    myUserArgs.SvrStatus = ServerStatus.DashboardSvcDown;
                    myUserArgs.ErrorMsg = error;
                }
                e.Result = myUserArgs;
            }
            catch (System.Exception )
            {
            }
        }

        /// <summary>
        /// Calls GetStatus on the dashboard WCF service and returns true only if the decompressed
        /// reply equals "OK", ignoring case. Every failure, whether a non-OK reply, a missing
        /// endpoint, a fault or any other exception, returns false with a message naming the server
        /// and port.
        /// </summary>
        private bool IsDashboardServiceUp(string serverName, ref int portNumber, ref string error)
        {
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "serverName:" + serverName, "VERBOSE");
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "portNumber:" + portNumber.ToString(), "VERBOSE");

            error = "";
            bool isSvcUp = false;
            DashboardDataServiceClient client = null;
            
            try
            {
                // The binding is built from the named configuration entry, then its send and
                // receive timeouts are set to 60 seconds.
                WSHttpBinding binding = new WSHttpBinding("WSHttpBinding_IDashboardDataService");
                TimeSpan t = new TimeSpan(0, 0, 60);
                binding.SendTimeout = t;
                binding.ReceiveTimeout = t;
                string endPoint;
                if (portNumber != 80)//Custom port specified
                {
                    endPoint = string.Format("http://{0}:{1}/SLMUsageData/DashboardDataService/", serverName, portNumber);
                }
                else //default port
                {
                    endPoint = string.Format("http://{0}:{1}/SLMUsageData/DashboardDataService.svc", serverName, 80);
                }
               
                EndpointAddress endPointAddr = new EndpointAddress(endPoint);
                client = new DashboardDataServiceClient(binding, endPointAddr);
                string svcResult = client.GetStatus();
                client.Close();
                // The reply is compressed text, which Utility.DecompressString restores before the
                // comparison.
                string statusResult = Utility.DecompressString(svcResult);
                if (string.Compare(statusResult, "OK",true) == 0)
                {
                    isSvcUp = true;
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "INFO:isSvcUp = true", "INFO");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                    return isSvcUp;
                }
                else
                {
                    isSvcUp = false;
                    error = "The server " + serverName + " at port number " + portNumber.ToString() + " is unable to accept the message. Please check if the Dashboard data service is up and the port is open.";
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, error, "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                    return isSvcUp;
                }
            }
            catch (System.ServiceModel.EndpointNotFoundException endfex)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "System.ServiceModel.EndpointNotFoundException:" + endfex.Message, "ERROR");
                error = "The server " + serverName + " at port number " + portNumber.ToString() + " is unable to accept the message. Please check if the Dashboard data service is installed and the port is open.";
                return isSvcUp;
            }
            catch (System.ServiceModel.FaultException fex)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "System.ServiceModel.FaultException:" + fex.Message, "ERROR");
                error = "The server " + serverName + " at port number " + portNumber.ToString() + " is unable to accept the message. Please check if the Dashboard data service is installed and the port is open.";
                return isSvcUp;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
                error = "The server " + serverName + " at port number " + portNumber.ToString() + " is unable to accept the message. Please check if the Dashboard data service is installed and the port is open.";
                return isSvcUp;
            }
            finally
            {
                // A client that was not closed, because the call threw or Close failed, is aborted
                // so its channel is not left open.
                if (client != null && client.State != CommunicationState.Closed)
                {
                    client.Abort();
                }
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
            }
        }

        /// <summary>
        /// Skips a prefix of vendorInfo whose length depends on the two-digit layout version: 9
        /// characters for version 2, 12 for version 3 and 33 for version 4. The system name is then
        /// the 30 characters before the last '.', with leading zeros trimmed. Any other version
        /// leaves data empty, and the Substring below then throws for the caller to catch.
        /// </summary>
        private void GetSystemNameFromVendorInfo(string vendorInfo, ref string systemName)
        {
            string version = vendorInfo.Substring(0,2);
            string data = "";
            switch(int.Parse(version))
            {
                case VERSION_2:
                {
                    data = vendorInfo.Substring(VERSION_2 * 3 + 3);
                    break;
                }
                case VERSION_3:
                    {
                        data = vendorInfo.Substring(VERSION_3 * 3 + 3);
                        break;
                    }
                case VERSION_4:
                    {
                        data = vendorInfo.Substring(VERSION_4 * 8 + 1);
                        break;
                    }
            }
            // For example, if those 30 characters are zero padding followed by "MYSYS", the result
            // is "MYSYS".
            int lineIndex = data.LastIndexOf('.');
            string rawText = data.Substring(lineIndex - 30);
            systemName = rawText.Substring(0, rawText.LastIndexOf('.')).TrimStart('0');
        }

        /// <summary>
        /// Uses the same version-dependent prefix skip, then reads the text after the last '.'. The
        /// first three characters, with leading zeros trimmed, give systemCount. The rest, with all
        /// digits and hyphens removed and underscores turned into spaces, gives companyName. For
        /// example, "005-Big_Shop" gives systemCount "5" and companyName "Big Shop".
        /// </summary>
        private void  GetCompanyNameFromVendorInfo(string vendorInfo, ref string companyName, ref string systemCount)
        {
            string version = vendorInfo.Substring(0, 2);
            string data = "";
            switch (int.Parse(version))
            {
                case VERSION_2:
                    {
                        data = vendorInfo.Substring(VERSION_2 * 3 + 3);
                        break;
                    }
                case VERSION_3:
                    {
                        data = vendorInfo.Substring(VERSION_3 * 3 + 3);
                        break;
                    }
                case VERSION_4:
                    {
                        data = vendorInfo.Substring(VERSION_4 * 8 + 1);
                        break;
                    }
            }
            int lineIndex = data.LastIndexOf('.');
            string rawText = data.Substring(lineIndex + 1);
            string name = rawText;
            rawText = Regex.Replace(rawText, @"[\d-]", string.Empty);
            systemCount = name.Replace(rawText, "");

            systemCount = name.Substring(0, 3);
            systemCount = systemCount.TrimStart('0');
            companyName = rawText.Replace('_', ' ');
        }

        /// <summary>
        /// Returns 1 once a license is granted and a renewal timer is registered, otherwise 0 with
        /// error set. The feature is looked up in the unnamed bucket first, then in each named
        /// bucket, and the request goes to the bucket where it was found. The returned handle must
        /// later be passed to CheckinLicense to release it and stop its timer.
        /// </summary>
        public int CheckoutLicense(string serverName, string licenseName, uint unitsReqd, ref int lshandle, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                int nReturn = 0;
                bool found = false;
                VLSFeatureInfo fInfo = new VLSFeatureInfo();
                fInfo.structSz = Marshal.SizeOf(fInfo);

                nReturn = SLM.VLSdisableLocalRenewal();
                nReturn = SLM.VLSsetContactServer(serverName);
                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    return 0;
                }

                string bucket = "";
                List<string> buckets = new List<string>();

                // Looking the feature up first tells which bucket to request from and supplies
                // key_life_time for the timer.
                nReturn = SLM.VLSgetFeatureInfo(licenseName, bucket, 0, "", ref fInfo);
                if (nReturn != 0)
                {
                    GetBucketList(serverName, ref buckets, ref error);
                    foreach (var bucketItem in buckets)
                    {
                        // "Default" is skipped because the unnamed bucket was already tried with
                        // the empty name.
                        if (string.Compare(bucketItem, "Default", true) != 0)
                        {
                            nReturn = SLM.VLSgetFeatureInfo(licenseName, bucketItem, 0, "", ref fInfo);
                            if (nReturn == 0)
                            {
                                found = true;
                                bucket = bucketItem.ToString();
                                break;
                            }
                        }
                    }
                }
                else
                {
                    found = true;
                }

                if (found)
                {
                    // The timer period is 80% of key_life_time, rounded, times 1000 for
                    // milliseconds; a key life of 300 gives 240000 ms, and 301 gives 241 * 1000.
                    int timerHrs = Convert.ToInt32((fInfo.key_life_time * 0.8)) * 1000;
                    // unitsReqd is passed by ref, and the timer's Updater is built afterwards, so
                    // it receives whatever value the request left there.
                    nReturn = SLM.LSRequest("", "SLM - Belnelia", licenseName, bucket, ref unitsReqd, "Dashboard", ref lschallenge, ref lshandle);
                    if (nReturn != 0)
                    {
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                        return 0;
                    }

                    // A failure here is recorded in error but does not stop the checkout, so the
                    // method can return 1 with error set.
                    nReturn = SLM.VLSdisableAutoTimer(lshandle, 0);
                    if (nReturn != 0)
                    {
                        error = SentinelErrorMsg.GetErrorMessage(nReturn);
                        Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    }
                    // The timer first fires after one period and then every period, passing the
                    // handle as text to Updater.CallUpdate.
                    var timer = new System.Threading.Timer(new TimerCallback(new Updater(lshandle, unitsReqd, lschallenge).CallUpdate), lshandle.ToString(), timerHrs, timerHrs);
                    // Dictionary.Add throws for a handle already present; the catch then returns 0
                    // even though the license was granted.
                    g_tmr.Add(lshandle, timer);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                    return 1;
                }
                else
                {
                    // Not found in any bucket: the message comes from the last lookup's return
                    // code.
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, error, "ERROR");
                    Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                    return 0;
                }
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                return 0;
            }
        }

        /// <summary>
        /// Calls LSUpdate for the handle with the shared challenge. Returns 1 on success, or 0 with
        /// the message and raw status set. It has no try block, so exceptions reach the caller, and
        /// InitSentinel must have run for the message lookup.
        /// </summary>
        public int ValidateLicense(uint unitsReqd, int lshandle, ref string error, ref int errorNumber)
        {
            int status = 0;
            int scale = 0;

            status = SLM.LSUpdate(lshandle, unitsReqd, ref scale, "", ref lschallenge);

            if (status != 0)
            {
                error = SentinelErrorMsg.GetErrorMessage(status);
                errorNumber = status;
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Releases the handle through LSRelease, passing uint.MaxValue as the unit count. Unlike
        /// CheckoutLicense it returns the raw code, so 0 means success, though an exception also
        /// returns 0 with error set.
        /// </summary>
        public int CheckinLicense(int lshandle, ref string error)
        {
            try
            {
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");

                int nReturn = 0;
                nReturn = SLM.LSRelease(lshandle, uint.MaxValue, "Dashboard");

                if (nReturn != 0)
                {
                    error = SentinelErrorMsg.GetErrorMessage(nReturn);
                }
                // The timer is disposed and removed whether or not the release succeeded, so no
                // renewals fire for this handle afterwards.
                if(g_tmr.ContainsKey(lshandle))
                {
                    g_tmr[lshandle].Dispose();
                }
                g_tmr.Remove(lshandle);

                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
                return nReturn;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, ex.Message, "ERROR");
                return 0;
            }
        }
    }
}
