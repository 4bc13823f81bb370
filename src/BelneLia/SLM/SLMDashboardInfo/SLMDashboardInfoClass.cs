/*
 * Defines the data shapes and helpers behind a license dashboard. LicenseInfos is an
 * XML-serializable root that holds a list of LicenseInfo values plus server-wide summary
 * attributes. LicenseUsageInfo pairs one LicenseInfo with one VLSClientInfo and turns their fields
 * into display values. LicenseTraceListener writes trace text with a timestamp, a millisecond
 * count and the name of the calling method. SentinelErrorMessage turns numeric Sentinel status
 * codes into readable messages, with a generic text for unknown codes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace BelneLia.SLM.SLMDashboardInfo
{

    /// <summary>
    /// XmlSerializer root for the dashboard payload: the element is named LicenseInfos, and its
    /// three string properties become attributes on that element. XmlSerializer needs the public
    /// parameterless constructor below.
    /// </summary>
    [Serializable, XmlRoot("LicenseInfos")]
    public class LicenseInfos
    {
        /// <summary>
        /// Starting with an empty list means serializing a fresh object gives a root with no
        /// children instead of failing on a null list, and deserialization can add items to it.
        /// </summary>
        public LicenseInfos()
        {
            LicenseInfo = new List<LicenseInfo>();
        }

        /// <summary>
        /// XmlElement with no wrapper name writes each list item as a repeated LicenseInfo element
        /// directly under the root, with no enclosing collection element.
        /// </summary>
        [XmlElement()]
        public List<LicenseInfo> LicenseInfo { get; set; }

        private string earliestExpDays;
        /// <summary>
        /// Held as a string, not a number, so any text can be stored; a null value leaves the
        /// attribute out of the XML.
        /// </summary>
        [XmlAttribute("EarliestExpDays")]
        public string EarliestExpDays
        {
            get { return earliestExpDays; }
            set { earliestExpDays = value; }
        }

        private string _expiredLicenses;
        [XmlAttribute("ExpiredLicenses")]
        public string ExpiredLicenses
        {
            get { return _expiredLicenses; }
            set { _expiredLicenses = value; }
        }


        string server;

        /// <summary>
        /// Like the other attributes here, a null Server is simply left out when serializing.
        /// </summary>
        [XmlAttribute("Server")]
        public string Server
        {
            get { return server; }
            set { server = value; }
        }
    }

    /// <summary>
    /// A value type, so each read from a List&lt;LicenseInfo&gt; or from
    /// LicenseUsageInfo.LicenseInfo returns a copy; editing that copy does not change the stored
    /// item. In a default instance, every string and ClientInfoList are null and every int is zero.
    /// </summary>
    public struct LicenseInfo
    {
        public string LicenseName { get; set; }
        public string Bucket { get; set; }
        public string ExpiryDate { get; set; }
        public string BirthDate { get; set; }
        public string VendorInfo { get; set; }
        public string SystemName { get; set; }
        public int Tokens { get; set; }
        public int TokensinUse { get; set; }
        public int IsRedundant { get; set; }
        public int IsStandalone { get; set; }
        public int IsCommutable { get; set; }
        public string LockCriteria { get; set; }
        public string LockCode { get; set; }
        public int TimeTamper { get; set; }
        public int NetworkShareLimit { get; set; }
        public int TimeOutValue { get; set; }
        public string Error { get; set; }
        public string ProductFamily { get; set; }
        public int TotalLicenses { get; set; }
        public int CheckedoutLicenses { get; set; }
        public int RemainingLicenses { get; set; }
        public int CommuterRemainingLicenses { get; set; }
        public int LicenseCommuted { get; set; }
        public int GlobalShare { get; set; }
        public int TokensCommuted { get; set; }

        /// <summary>
        /// Not initialized here, so it stays null unless a caller assigns it; without an XmlElement
        /// attribute, XmlSerializer nests its items inside a ClientInfoList element.
        /// </summary>
        public List<VLSClientInfo> ClientInfoList { get; set; }

    }

    /// <summary>
    /// Adds a prefix to every message before the TextWriterTraceListener base writes it to its
    /// stream, file or writer. Each constructor only passes its arguments to the matching base
    /// constructor.
    /// </summary>
    public class LicenseTraceListener : TextWriterTraceListener
    {

        public LicenseTraceListener(Stream stream, string name) : base(stream, name)
        {

        }
        public LicenseTraceListener(Stream stream) : base(stream)
        {

        }
        public LicenseTraceListener(string fileName, string name) : base(fileName, name)
        {

        }
        public LicenseTraceListener(string fileName) : base(fileName)
        {

        }
        public LicenseTraceListener(System.IO.TextWriter writer, string name) : base(writer, name)
        {

        }
        public LicenseTraceListener(System.IO.TextWriter writer) : base(writer)
        {

        }



        /// <summary>
        /// Output is local time text, a space, milliseconds since year 1, a space, then the message
        /// followed by the caller suffix. For example, "Started" becomes the timestamp and count
        /// followed by "Started: Function: Some.Type.Method ".
        /// </summary>
        public override void Write(string message)
        {
            base.Write(System.DateTime.Now.ToString());
            base.Write(" ");
            // Ticks are 100-nanosecond units, so dividing by TicksPerMillisecond (10000) gives
            // milliseconds since year 1; for example, 12,345,678 ticks give 1234. DateTime.Now is
            // read again here, so this stamp can differ slightly from the one above.
            long milliSeconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            base.Write(milliSeconds.ToString());
            base.Write(" ");
            // The caller suffix goes after the message, not before it, so the time fields stay at
            // the start of each entry.
            base.Write(message + this.getPreambleMessage());
        }

        /// <summary>
        /// Writes the same prefix as Write through base.Write, then finishes the line through
        /// base.WriteLine so the whole entry ends with one line break.
        /// </summary>
        public override void WriteLine(string message)
        {
            base.Write(System.DateTime.Now.ToString());
            base.Write(" ");
            // Ticks divided by TicksPerMillisecond give milliseconds, the same as in Write.
            long milliSeconds = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            base.Write(milliSeconds.ToString());
            base.Write(" ");
            base.WriteLine(message + this.getPreambleMessage());
        }

        /// <summary>
        /// Builds one long string with a Method, File and Line Number group for every frame on the
        /// current stack. The groups are joined with no line breaks between them.
        /// </summary>
        private string GetStackTraceMessage()
        {
            StringBuilder messageBuilder = new StringBuilder();
            // Passing true asks for file and line data. These are only filled when symbol files
            // are present; otherwise GetFileName gives null, which appends nothing, and
            // GetFileLineNumber gives 0.
            StackTrace st = new StackTrace(true);
            for (int frameCount = 0; frameCount < st.FrameCount; frameCount++)
            {
                StackFrame sf = st.GetFrame(frameCount);
                messageBuilder.Append(" Method:");
                messageBuilder.Append(sf.GetMethod());
                messageBuilder.Append(" File: ");
                messageBuilder.Append(sf.GetFileName());
                messageBuilder.Append(" Line Number: ");
                messageBuilder.Append(sf.GetFileLineNumber());
            }


            return messageBuilder.ToString();
        }
        /// <summary>
        /// NoInlining keeps this method as a frame of its own, so frame 0 of the StackTrace created
        /// inside it is always this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string getPreambleMessage()
        {
            StringBuilder builder = new StringBuilder();

            // Try to find the original calling method.

            StackTrace st = new StackTrace();
            
            // level is raised before the first read, so the first frame checked is 1, the caller
            // of this method, and frame 0 is skipped.
            int level = 0;
            MethodBase method;
            string typeName;
            do
            {
                level++;
                StackFrame frame = st.GetFrame(level);
                method = frame.GetMethod();
                System.Type type = method.ReflectedType;
                typeName = type.FullName;
            } while (typeName.StartsWith("System") || typeName.EndsWith("LicenseTraceListener"));

            // The result looks like ": Function: Namespace.Type.Method " with a trailing space.
            // Write and WriteLine put it right after the message text.
            builder.Append(": Function: ");
            builder.Append(typeName);
            builder.Append(".");
            builder.Append(method.Name);
            builder.Append(" ");
            return builder.ToString();
        }

        // STATIC
        public static readonly TraceSwitch TraceSwitch =
            new TraceSwitch("SOLVONIATraceSwitch",
            "ALC Trace Switch"); // This name will show up in .config
        //file

    }

    /// <summary>
    /// A view-model row for one client's use of one license. Most getters read through to the
    /// LicenseInfo and VLSClientInfo they hold, so those two must be set before the row is
    /// displayed.
    /// </summary>
    public class LicenseUsageInfo
    {
        /// <summary>
        /// Because LicenseInfo is a struct, this property returns a copy; changing it means
        /// assigning a whole new value.
        /// </summary>
        public LicenseInfo LicenseInfo { get; set; }

        public VLSClientInfo ClientInfo { get; set; }

        private string commuted;

        private int licenseInUse;

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string User { get; set; }

        /// <summary>
        /// When LicenseInfo was never assigned, the default struct makes this return null instead
        /// of throwing, and the same holds for LicenseName and Bucket.
        /// </summary>
        public string ProductName
        {
            get { return LicenseInfo.ProductFamily; }
        }
        public string LicenseName
        {
            get
            {
                return LicenseInfo.LicenseName;
            }
        }
        public string Bucket
        {
            get
            {
                return LicenseInfo.Bucket;
            }
        }
        public string TimeCheckedOut
        {
            // Uses a 12-hour clock with an AM/PM designator from the current culture; a StartTime
            // of 14:05:09 gives a time part of "02:05:09 PM".
            get { return string.Format("{0:yyyy-MM-dd hh:mm:ss tt}", StartTime); }
        }

        public DateTime LicenseStartTime
        {
            get { return StartTime; }
        }

        public string Commuted
        {
            get
            {
                // The text is worked out from ClientInfo each time: is_commuted equal to 0 gives
                // "No", and any other value, negatives included, gives "Yes". The setter stores
                // into commuted, which this getter does not read.
                if (ClientInfo.is_commuted == 0)
                {
                    return "No";
                }
                else
                {
                    return "Yes";
                }
            }
            set { commuted = value; }
        }

        public string HostName
        {
            get { return ClientInfo.host_name; }
        }

        public int LicensesInUse
        {
            // Each read copies ClientInfo.num_units into licenseInUse, so a value given to the
            // setter is replaced at the next read.
            get { licenseInUse = ClientInfo.num_units; return licenseInUse; }
            set { licenseInUse = value; }
        }

        public int Tokens
        {
            get;
            set;
        }


        public bool visible
        {
            get;
            set;
        }

        public string VendorDefinedId
        {
            get;
            set;
        }
        public string DisplayName
        {
            get;
            set;
        }

    }


    /// <summary>
    /// Maps Sentinel status codes to messages. The table is built once per instance in the
    /// constructor, and GetErrorMessage only reads it afterward.
    /// </summary>
    public class SentinelErrorMessage
    {

        Hashtable errorCodeMessages;

        public SentinelErrorMessage()
        {
            // Hashtable keys are boxed, so a key matches only a boxed value of the same numeric
            // type and value. Add throws ArgumentException on a duplicate key, so each constant
            // added here must be distinct within its type.
            errorCodeMessages = new Hashtable();
            errorCodeMessages.Add(LS_SUCCESS, "Successful operation.");
            errorCodeMessages.Add(VLS_NO_LICENSE_GIVEN, "Unable to obtain licensing token for this feature.");
            errorCodeMessages.Add(VLS_APP_UNNAMED, "Feature name or version cannot be NULL.");
            errorCodeMessages.Add(VLS_HOST_UNKNOWN, "Failed to resolve the specified server host.");
            errorCodeMessages.Add(VLS_NO_SERVER_FILE, "No FILE giving license server name (Application cannot figure out the license server.");
            errorCodeMessages.Add(VLS_NO_SERVER_RUNNING, "Cannot talk to the license server on the specified host. The license server is not running.");
            errorCodeMessages.Add(VLS_APP_NODE_LOCKED, "The license file was located but the lock code in the file does not match any of the LOCK CODES available, i.e. wrong license file on the machine.");
            errorCodeMessages.Add(VLS_NO_KEY_TO_RETURN, "Attempt to return a non-existent token by the client application.");
            errorCodeMessages.Add(VLS_RETURN_FAILED, "Failed to return the token issued for the specified feature.");
            errorCodeMessages.Add(VLS_NO_MORE_CLIENTS, "No more clients exists for this feature.");
            errorCodeMessages.Add(VLS_NO_MORE_FEATURES, "No more features available on license server.");
            errorCodeMessages.Add(VLS_CALLING_ERROR, "Error in calling the API function. Check the calling parameters.");
            errorCodeMessages.Add(VLS_INTERNAL_ERROR, "Internal error in SentinelLM.");
            errorCodeMessages.Add(VLS_SEVERE_INTERNAL_ERROR, "Irrecoverable Internal error in SentinelLM.");
            errorCodeMessages.Add(VLS_NO_SERVER_RESPONSE, "The license server on the specified host is not responding.");
            errorCodeMessages.Add(VLS_USER_EXCLUDED, "This user/machine has been excluded from accessing the specified feature.");
            errorCodeMessages.Add(VLS_UNKNOWN_SHARED_ID, "Unknown shared ID given for the specified feature.");
            errorCodeMessages.Add(VLS_NO_RESPONSE_TO_BROADCAST, "Probably no servers are running on this subnet.");
            errorCodeMessages.Add(VLS_NO_SUCH_FEATURE, "No license code is available for the specified feature on this host.");
            errorCodeMessages.Add(VLS_ADD_LIC_FAILED, "The given license code could not be added to the specified license server.");
            errorCodeMessages.Add(VLS_DELETE_LIC_FAILED, "Failed to delete the specified feature from the license server on host.");
            errorCodeMessages.Add(VLS_LOCAL_UPDATE, "Last update was done locally.");
            errorCodeMessages.Add(VLS_REMOTE_UPDATE, "Last update was done by the license server.");
            errorCodeMessages.Add(VLS_VENDORIDMISMATCH, "The specified feature is licensed by a different vendor.");
            errorCodeMessages.Add(VLS_MULTIPLE_VENDORID_FOUND, "The specified feature is licensed by multiple vendors other than your vendor.");
            errorCodeMessages.Add(VLS_BAD_SERVER_MESSAGE, "Could not understand the message received from the license server on the specified host. Client-server version mismatch.");
            errorCodeMessages.Add(VLS_CLK_TAMP_FOUND, "The system clock is tampered.");
            errorCodeMessages.Add(VLS_NOT_AUTHORIZED, "You are not authorized to perform the requested operation.");
            errorCodeMessages.Add(VLS_INVALID_DOMAIN, "Cannot perform this operation on the domain name specified.");
            errorCodeMessages.Add(VLS_LOG_FILE_NAME_NOT_FOUND, "The specified log filename not found on the specified license server host.");
            errorCodeMessages.Add(VLS_LOG_FILE_NAME_NOT_CHANGED, "Cannot change the specified log filename on the specified license server host.");
            errorCodeMessages.Add(VLS_FINGERPRINT_MISMATCH, "Machine's fingerprint mismatch for this feature.");
            errorCodeMessages.Add(VLS_TRIAL_LIC_EXHAUSTED, "The duration of the specified trial license is exhausted.");
            errorCodeMessages.Add(VLS_NO_UPDATES_SO_FAR, "No updates have taken place for this feature so far.");
            errorCodeMessages.Add(VLS_ALL_UNITS_RELEASED, "Returned all the tokens for this feature.");
            errorCodeMessages.Add(VLS_QUEUED_HANDLE, "The specified client handle is associated with a queued request.");
            errorCodeMessages.Add(VLS_ACTIVE_HANDLE, "The specified client handle is associated with an active request.");
            errorCodeMessages.Add(VLS_AMBIGUOUS_HANDLE, "Ambiguous client handle! The specified client handle is not associated with any request.");
            errorCodeMessages.Add(VLS_NOMORE_QUEUE_RESOURCES, "Queued request denied for this application since the queue is already full.");
            errorCodeMessages.Add(VLS_NO_SUCH_CLIENT, "Could not find the specified client for this feature.");
            errorCodeMessages.Add(VLS_CLIENT_NOT_AUTHORIZED, "Client not authorized for the specified action for this feature.");
            errorCodeMessages.Add(VLS_LEADER_NOT_PRESENT, "Processing not done because current leader is not known.");
            errorCodeMessages.Add(VLS_SERVER_ALREADY_PRESENT, "Server already exists in the redundant server pool.");
            errorCodeMessages.Add(VLS_SERVER_NOT_PRESENT, "The given server name does not exist in the redundant server pool.");
            errorCodeMessages.Add(VLS_FILE_OPEN_ERROR, "File open error.");
            errorCodeMessages.Add(VLS_LIBRARY_NOT_INITIALIZED, "The licensing library is not initialized. To initialize call VLSinitialize.");
            errorCodeMessages.Add(VLS_RESOURCE_LOCK_FAILURE, "Failed to acquire a resource lock.");

            errorCodeMessages.Add(LS_NO_NETWORK, "Unable to talk to this host.");
            errorCodeMessages.Add(LS_NORESOURCES, "Insufficient system resources are available to complete the request.");
            errorCodeMessages.Add(LS_BUFFER_TOO_SMALL, "Input buffer too small, string may be truncated.");
            errorCodeMessages.Add(LS_LICENSE_EXPIRED, "The feature cannot run anymore because the license expiration date has reached. Check your machine's date and contact your vendor.");
            errorCodeMessages.Add(LS_LICENSE_EXPIRED2, "The feature cannot run anymore because the license expiration date has reached. Check your machine's date and contact your vendor.");
            errorCodeMessages.Add(LS_LICENSE_LIMIT_REACHED, "The licensing system has licensing resources that could satisfy the request, but they are not available at the time of the request.");
        }

        /// <summary>
        /// Returns the stored message when the boxed int code is a key, and otherwise a generic
        /// text with the code in decimal. Unknown codes are never an error here.
        /// </summary>
        public string GetErrorMessage(int code)
        {
            try
            {
                string errorMessage;
                if (errorCodeMessages.ContainsKey(code))
                {
                    errorMessage = errorCodeMessages[code].ToString();
                }
                else
                {
                    // For example, code 0x21 has no entry, so the result is "Sentinel Error
                    // Code:33".
                    errorMessage = "Sentinel Error Code:" + Convert.ToString(code);
                }

                return errorMessage;
            }
            catch (Exception ex)
            {
                // Any exception is turned into returned text, so callers always get a string back
                // and never an exception from this method.
                return "Exception Error." + ex.Message;
            }
        }

        /// <summary>
        /// The values are not contiguous: codes 0x001D to 0x0021 and 0x002E have no constant, so
        /// GetErrorMessage returns the generic text for them.
        /// </summary>
        public const int LS_SUCCESS = 0x0000,
            VLS_NO_LICENSE_GIVEN = 0x0001, //Unable to obtain a licensing token.
            VLS_APP_UNNAMED = 0x0002, //The version or feature name cannot be NULL.
            VLS_HOST_UNKNOWN = 0x0003, //Cannot figure out the server host name.
            VLS_NO_SERVER_FILE = 0x0004, //No file giving the license server name.
            VLS_NO_SERVER_RUNNING = 0x0005, //The license server on the specified host is not running.
            VLS_APP_NODE_LOCKED = 0x0006, //Wrong license file on the machine
            VLS_NO_KEY_TO_RETURN = 0x0007, //Attempt to return a non existent token.
            VLS_RETURN_FAILED = 0x0008, //Failed to return the license file.
            VLS_NO_MORE_CLIENTS = 0x0009, //No more clients exists.
            VLS_NO_MORE_FEATURES = 0x000A, //No more feature codes on servers.
            VLS_CALLING_ERROR = 0x000B, //Error in call to API function. Check the calling parameters.
            VLS_INTERNAL_ERROR = 0x000C,	//Internal Error.
            VLS_SEVERE_INTERNAL_ERROR = 0x000D,	//Irrecoverable Internal Error.
            VLS_NO_SERVER_RESPONSE = 0x000E,//License Server not responding.
            VLS_USER_EXCLUDED = 0x000F, //User/machine excluded.
            VLS_UNKNOWN_SHARED_ID = 0x0010,	//Unknown Shared ID given.
            VLS_NO_RESPONSE_TO_BROADCAST = 0x0011,	//No response to broadcast. Probably No servers are running in the subnet.
            VLS_NO_SUCH_FEATURE = 0x0012,	//No feature code available on the specified host.
            VLS_ADD_LIC_FAILED = 0x0013,	//Failed to add the license information.
            VLS_DELETE_LIC_FAILED = 0x0014,	//Failed to delete the License.
            VLS_LOCAL_UPDATE = 0x0015,	//This update was done locally.
            VLS_REMOTE_UPDATE = 0x0016,	//This update was done remotely.
            VLS_VENDORIDMISMATCH = 0x0017,	//VendorID not different from yours. - Contact your vendor.
            VLS_MULTIPLE_VENDORID_FOUND = 0x0018,	//Multiple VendorIDs found. - Contact your vendor.
            VLS_BAD_SERVER_MESSAGE = 0x0019,	//Could not understand the message received from server. Client-server version mismatch.
            VLS_CLK_TAMP_FOUND = 0x001A,	//Clock Tampered
            VLS_NOT_AUTHORIZED = 0x001B, /*Not authorized to perform the requested action*/
            VLS_INVALID_DOMAIN = 0x001C,	//Cannot perform the action on domain name.
            VLS_LOG_FILE_NAME_NOT_FOUND = 0x0022,	//log file name not found in the server configuration.
            VLS_LOG_FILE_NAME_NOT_CHANGED = 0x0023,	//cannot change the log file name.
            VLS_FINGERPRINT_MISMATCH = 0x0024,	//Fingerprint mismatch for the given feature.
            VLS_TRIAL_LIC_EXHAUSTED = 0x0025,	//The duration allowed for this trial license is exhausted.
            VLS_NO_UPDATES_SO_FAR = 0x0026,	//No updates were done for this feature so far.
            VLS_ALL_UNITS_RELEASED = 0x0027,	//Returned all the tokens for this feature.
            VLS_QUEUED_HANDLE = 0x0028,	//Queued Client Handle.
            VLS_ACTIVE_HANDLE = 0x0029,	//Active Client Handle.
            VLS_AMBIGUOUS_HANDLE = 0x002A,	//Ambiguous Client Handle.
            VLS_NOMORE_QUEUE_RESOURCES = 0x002B,	//No more queued requests for this feature application.
            VLS_NO_SUCH_CLIENT = 0x002C,	//No such client exists for this feature.
            VLS_CLIENT_NOT_AUTHORIZED = 0x002D,	//Not authorized client to execute the specific actions for this feature.
            VLS_LEADER_NOT_PRESENT = 0x002F,	//Processing not done because current leader is not known.
            VLS_SERVER_ALREADY_PRESENT = 0x0030,	//Existing server.
            VLS_SERVER_NOT_PRESENT = 0x0031,	//No such server.
            VLS_FILE_OPEN_ERROR = 0x0032,	//File open Error
            VLS_LIBRARY_NOT_INITIALIZED = 0x0083,   //Library Not Initialized
            VLS_RESOURCE_LOCK_FAILURE = 0x0085; //Do not have lock on a necessary resource

        /// <summary>
        /// These hex values are above int.MaxValue, which is why they are declared uint; as int
        /// constants they would not compile without an unchecked conversion.
        /// </summary>
        public const uint LS_NO_NETWORK = 0xC8001008,
            LS_NORESOURCES = 0xC8001007,
            LS_BUFFER_TOO_SMALL = 0xC800100E,
            LS_LICENSE_EXPIRED = 0xC800100D;

        /// <summary>
        /// -939519987 is the signed 32-bit reading of 0xC800100D, the same bits as
        /// LS_LICENSE_EXPIRED, which is why both have the same message. Likewise, -939519994 is the
        /// signed reading of 0xC8001006.
        /// </summary>
        public const int LS_LICENSE_EXPIRED2 = -939519987,
            LS_LICENSE_LIMIT_REACHED  = -939519994;
                
    }
}
