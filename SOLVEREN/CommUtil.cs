using System;

namespace SOLVEREN
{
    internal class CommUtil
    {
        // Communicate scan progress to Solveren Kernel
        // Komunikace postupu skenovani do Ekrn
        public static void ReportScanProgress(uint percent, string target = null)
        {
            // Report type is always added first, followed by the progress attributes.
            var attrs = new RawPacket();

            attrs.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.PROGRESS);
            attrs.AddAttributeDword(SBC.ONDEMAND_REPORT_PROGRESS, percent);
            if (target != null)
            {
                attrs.AddAttributeWideString(SBC.ONDEMAND_REPORT_PROGRESS_TARGET, target);
            }
            uint returned = 0;

            var data = attrs.Serialize();
            // Return code is ignored: progress reports never throw on a failed kernel call.
            Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_ONDEMAND_REPORT, data, (uint)data.Length, null, 0, out returned);
        }

        // Communicate error report to Solveren Kernel
        // Komunikace hlasky o neuspesnem skenovani do Ekrn
        public static void ReportError(REPORT_ERROR_CODE error, string errorObject, bool throwOnCommError, RawPacket rawAdditionalData = null)
        {
            var attrs = new RawPacket();

            if (rawAdditionalData != null)
            {
                // Extra attributes are copied before the standard ones, so the error type, code
                // and object always follow them.
                attrs.AddAllAttributesFrom(rawAdditionalData);
            }

            attrs.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.ERROR);
            attrs.AddAttributeDword(SBC.ONDEMAND_REPORT_ERROR_CODE, (uint)error);
            if (errorObject != null)
            {
                attrs.AddAttributeWideString(SBC.ONDEMAND_REPORT_ERROR_OBJECT, errorObject);
            }

            uint returned = 0;
            uint result = 1;
            var data = attrs.Serialize();
            // The initial value of 1 is always overwritten by this call.
            result = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_ONDEMAND_REPORT, data, (uint)data.Length, null, 0, out returned);

            // With throwOnCommError false, a failed kernel call is silently dropped.
            if (throwOnCommError)
                HandleNODPROTResult(result);
        }

        /// <summary>
        /// Short form that never throws on a communication failure.
        /// </summary>
        public static void ReportError(REPORT_ERROR_CODE error, string errorObject)
        {
            ReportError(error, errorObject, false, null);
        }

        // Communicate report about scan pause to Solveren Kernel
        // Komunikace reportu o pozastaveni skenovani do Ekrn
        public static ONDEMAND_COMMAND_CODE ReportScanPaused()
        {
            var attrs = new RawPacket();
            attrs.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.PAUSED);
            uint returned = 0;
            uint result = 1;
            var data = attrs.Serialize();
            byte[] outbuff = new byte[128];
            // The reply is read into a 128-byte buffer; a longer reply comes back as an error
            // code.
            result = Interop.Request(PLUGIN_ID.ESHAREPOINT, CCI.SHAREPOINT_ONDEMAND_REPORT, data, (uint)data.Length, outbuff, (uint)outbuff.Length, out returned);

            // Throws on any non-zero result, so the result == 0 check below always holds once
            // reached.
            HandleNODPROTResult(result);

            if (result == 0)
            {
                if (0 < returned)
                {
                    var reply = new RawPacket(outbuff, 0, (int)returned);
                    object command = reply.GetAttribute(SBC.ONDEMAND_COMMAND);
                    if (command != null)
                        return (ONDEMAND_COMMAND_CODE)Convert.ToInt32(command);
                }
            }

            // An empty reply or one without a command attribute also keeps the scan paused.
            return ONDEMAND_COMMAND_CODE.PAUSE; // default pause on error
        }

        // Monitor status of a kernel opertaion
        // Sleduje stav operace v Ekrn
        public static void HandleNODPROTResult(uint callResult)
        {
            // Zero is success; any other value always throws CommException, with text for the
            // codes known here.
            if (callResult != 0)
            {
                switch (callResult)
                {
                    case 3:
                        throw new CommException("Failed to create communication client.");
                    case 5:
                        throw new CommException("Kernel request failed: Insufficient buffer.");
                    case 12:
                        throw new CommException("Communication with kernel failed.");
                    case 14:
                        throw new CommException("Kernel command reported failure.");
                    default:
                        throw new CommException(string.Format("Kernel request failed ({0}).", callResult));
                }
            }
        }
    }
}
