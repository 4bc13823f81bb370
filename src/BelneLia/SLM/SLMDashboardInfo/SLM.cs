/*
 * Declares the native entry points of lsapiw32.dll and the structs they fill, with no managed
 * logic between caller and library. String parameters go out as ANSI, and each struct is laid out
 * in declaration order with its strings held inline in fixed-size buffers. The order, types and
 * SizeConst values must therefore match the native layout, or every field after a mismatch reads
 * wrong. The order the calls need (initialize first, cleanup last, request before update and
 * release on the same handle) is kept by their callers.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BelneLia.SLM.SLMDashboardInfo
{
    /// <summary>
    /// The Sentinel client library functions that SLMBucketInfo calls. Every function returns 0
    /// on success or one of the codes listed in SentinelErrorMessage.
    /// </summary>
    public static class SLM
    {
        [DllImport("lsapiw32.dll")]
        public static extern int VLSinitialize();

        [DllImport("lsapiw32.dll")]
        public static extern int VLSerrorHandle(int flag);

        [DllImport("lsapiw32.dll")]
        public static extern int VLSdisableLocalRenewal();

        [DllImport("lsapiw32.dll")]
        public static extern int VLScleanup();

        [DllImport("lsapiw32.dll")]
        public static extern int VLSsetContactServer(string serverName);

        /// <summary>
        /// bufferSize gives the capacity of the versions StringBuilder that the library writes
        /// into.
        /// </summary>
        [DllImport("lsapiw32.dll")]
        public static extern int VLSgetVersions(string featureName, int bufferSize, StringBuilder versions, string status);

        /// <summary>
        /// index picks which entry is returned; featureInfo is passed by reference and filled in
        /// place.
        /// </summary>
        [DllImport("lsapiw32.dll")]
        public static extern int VLSgetFeatureInfo(string featureName, string version, int index, string unitId, ref VLSFeatureInfo featureInfo);

        [DllImport("lsapiw32.dll")]
        public static extern int VLSgetClientInfo(string featureName, string version, int index, string hostId, ref VLSClientInfo clientInfo);

        /// <summary>
        /// unitsReqd and lshandle are passed by reference: the library may change the units and
        /// writes the new handle, which LSUpdate and LSRelease then take by value.
        /// </summary>
        [DllImport("lsapiw32.dll")]
        public static extern int LSRequest(string licenseSystem, string publisher, string featureName, string version, ref uint unitsReqd, string logComment, ref CHALLENGE challenge, ref int lshandle);

        [DllImport("lsapiw32.dll")]
        public static extern int VLSdisableAutoTimer(int lshandle, int state);

        [DllImport("lsapiw32.dll")]
        public static extern int LSUpdate(int lshandle, uint unitsConsumed, ref int newUnitsConsumed, string logComment, ref CHALLENGE challenge);

        [DllImport("lsapiw32.dll")]
        public static extern int LSRelease(int lshandle, uint unitsConsumed, string logComment);
    }

    /// <summary>
    /// One feature of the licence server. structSz must hold Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VLSFeatureInfo
    {
        public int structSz;
        /// <summary>
        /// ByValTStr with SizeConst 64 is an inline 64-byte ANSI buffer; the marshaller keeps at
        /// most 63 characters plus the terminator, so longer text is cut.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string feature_name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string version;
        public int num_licenses;
        public int lic_from_free_pool;
        public int lic_from_resv;
        public int is_standalone;
        public int locking_crit;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string cl_lock_info;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string server_locking_info;
        public int sharing_limit;
        public int isCommuter;
        public int commuted_keys;
        public int commuter_keys_left;
        public int isRedundant;
        public int check_time_tamper;
        public int key_life_time;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string vendor_info;
        /// <summary>
        /// C# long is always 64 bits, so these two fields take the native 64-bit values whole.
        /// </summary>
        public long birth_day64;
        public long death_day64;
    }

    /// <summary>
    /// One client that holds tokens of a feature. Times are seconds since the Unix epoch, UTC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct VLSClientInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string user_name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string host_name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string x_display_name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string shared_id_name;
        public int num_units;
        public int is_commuted;
        /// <summary>
        /// int is 32 bits, so these epoch-second times reach no further than early 2038.
        /// </summary>
        public int start_time;
        public int end_time;
    }

    /// <summary>
    /// The challenge passed by reference to LSRequest and LSUpdate. None of its members is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CHALLENGE
    {
    }
}
