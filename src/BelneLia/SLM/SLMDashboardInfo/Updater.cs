/*
 * Keeps the handle, units and challenge of one checkout and hands them to LSUpdate each time the
 * renewal timer fires. A failure goes only to the trace, never back to the caller.
 */
using System.Diagnostics;

namespace BelneLia.SLM.SLMDashboardInfo
{
    /// <summary>
    /// Renews one checked-out licence handle. CheckoutLicense makes one for each handle and calls
    /// CallUpdate from that handle's renewal timer.
    /// </summary>
    internal class Updater
    {
        private int lshandle;
        private uint unitsReqd;
        private CHALLENGE challenge;

        public Updater(int lshandle, uint unitsReqd, CHALLENGE challenge)
        {
            this.lshandle = lshandle;
            this.unitsReqd = unitsReqd;
            this.challenge = challenge;
        }

        public void CallUpdate(object state)
        {
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Enter", "VERBOSE");
            int scale = 0;
            // The challenge field itself is passed by reference, so anything LSUpdate writes into
            // it carries over to the next renewal.
            int nReturn = SLM.LSUpdate(lshandle, unitsReqd, ref scale, "", ref challenge);
            if (nReturn != 0)
            {
                var errorMsg = new SentinelErrorMessage().GetErrorMessage(nReturn);
                // state is used only in this message.
                Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceError, "LSUpdate of handle " + state + ": " + errorMsg, "ERROR");
            }
            Trace.WriteLineIf(LicenseTraceListener.TraceSwitch.TraceVerbose, "Exit", "VERBOSE");
        }
    }
}
