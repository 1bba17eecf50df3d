/*
 * Control codes built as compile-time uint constants: each public code is the user-service base
 * plus a shared offset plus a per-command index.
 */
namespace SOLVEREN
{
    class CCI
    {
        /// <summary>
        /// The two bases are 0x10000 apart, so a service code stays below the UI range only while
        /// offset plus index stays under 0x10000.
        /// </summary>
        private const uint CCI_FIRST_USER_SERVICE_CODE = 0x30000;
        private const uint CCI_FIRST_USER_UI_CODE = 0x40000;

        private const uint ESCAN_COMMANDS_OFFSET = 50;

        /// <summary>
        /// 0x30000 is 196608, and adding 50 gives 196658 for index 0. Each later code adds its own
        /// index, so index 12 yields 196670. Changing ESCAN_COMMANDS_OFFSET moves every code by the
        /// same amount.
        /// </summary>
        public const uint SHAREPOINT_SCAN_FILE = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 0;    // 196658 
        public const uint SHAREPOINT_CLEAN_FILE = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 1;    // 196659
        public const uint SHAREPOINT_GET_SCAN_BUFFER = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 2;    // 196660
        public const uint SHAREPOINT_GET_STATISTICS = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 3;    // 196661
        public const uint SHAREPOINT_RESET_STATISTICS = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 4;    // 196662
        public const uint SHAREPOINT_AVE_SETTINGS_CALLBACK = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 5;    // 196663
        public const uint SHAREPOINT_ONDEMAND_SCAN_FILE = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 6;    // 196664
        public const uint SHAREPOINT_ONDEMAND_REPORT = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 7;    // 196665
        public const uint SHAREPOINT_SHPSVC_GET_CONFIG = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 9;    // 196667
        public const uint SHAREPOINT_SHPIO_COMMAND_REQUEST = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 11;    // 196669
        public const uint SHAREPOINT_STRUCTURE_REPORT = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 12;    // 196670
        public const uint SHAREPOINT_ONDEMAND_RULE_PRECHECK = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 17; // 196675
        public const uint SHAREPOINT_USER_COUNT_REPORT = CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 18; // 196676
    }


}
