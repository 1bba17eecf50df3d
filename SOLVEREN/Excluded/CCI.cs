using System.Linq;

namespace SOLVEREN
{
    // Supported control codes
    // NOTE: Synch with CCI.h in SHPIO project *******
    // Podporovane control kody
    // POZNAMKA: Synch s CCI.h v projektu SHPIO *******
    internal class CCI
    {
        /// <summary>
        /// Both sides compute codes from these bases, so the values must match the native header
        /// named above.
        /// </summary>
        private const uint CCI_FIRST_USER_SERVICE_CODE = 0x00030000;
        private const uint CCI_FIRST_USER_UI_CODE = 0x00040000;
        private const uint ESCAN_COMMANDS_OFFSET = 50;

        // Control code for on-access scanning of a file
        // Control code pro on-access skenovani souboru
        public const uint SHAREPOINT_SCAN_FILE = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET);

        // Control code for receiving information about the cleaned file
        // Control code pro zjisteni informaci o isceni souboru
        public const uint SHAREPOINT_CLEAN_FILE = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 1);

        // Control code for receiving buffer to scan SUBMIT plugin
        // Control code pro zjisteni bufferu pro SUBMIT plugin tickle
        public const uint SHAREPOINT_GET_SCAN_BUFFER = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 2);

        // Control code for get statistics information
        // Control code pro ziskani statistickych informaci
        public const uint SHAREPOINT_GET_STATISTICS = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 3);

        // Control code for reset statistics information
        // Control code pro resetovani statistickych informaci
        public const uint SHAREPOINT_RESET_STATISTICS = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 4);

        // Control code fo ave settings via callback
        // Control code pro ave nastaveni via callback
        public const uint SHAREPOINT_AVE_SETTINGS_CALLBACK = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 5);

        // Control code for on-demand scanning a file
        // Control code pro on_demand skenovani uloziste
        public const uint SHAREPOINT_ONDEMAND_SCAN_FILE = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 6);

        // Control code for sending on-demand report
        // Control code pro odesilani on-demand reportu
        public const uint SHAREPOINT_ONDEMAND_REPORT = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 7);

        // Control code to get configuration from ShpSvc plugin
        // Control code pro ziskani konfigurace od ShpSvc pluginu
        public const uint SHAREPOINT_SHPSVC_GET_CONFIG = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 9);

        // Control code to query command from SHPSVC
        // Control code pro dotazani prikazu od SHPSVC
        public const uint SHAREPOINT_SHPIO_COMMAND_REQUEST = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 11);

        // Contorl code for sending progress
        // Control code for sozdelani a poslani structury
        public const uint SHAREPOINT_STRUCTURE_REPORT = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 12);

        // Control code to rule pre check scanning of a file
        // Control code pro skenovani souboru typu rule pre check
        public const uint SHAREPOINT_ONDEMAND_RULE_PRECHECK = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 17);

        // Control code for sending count of user per site and per web
        // Control for posilani poctu uzivatelu na site a subsite
        public const uint SHAREPOINT_USER_COUNT_REPORT = (CCI_FIRST_USER_SERVICE_CODE + ESCAN_COMMANDS_OFFSET + 18);

    }

    internal class PLUGIN_ID
    {
        /// <summary>
        /// The numeric form of PLUGIN_ID_ESHAREPOINT; the two must name the same plugin.
        /// </summary>
        public const uint ESHAREPOINT = 0x01004200;
    }

    internal class SHP
    {
        /// <summary>
        /// Hex digits of the same id as PLUGIN_ID.ESHAREPOINT, used inside the registry path below.
        /// </summary>
        public const string PLUGIN_ID_ESHAREPOINT = "01004200";

        public const string PRODUCT_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion";
        public const string PRODUCT_INFO_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Info";
        /// <summary>
        /// Built at compile time by concatenating the string id into the path.
        /// </summary>
        public const string PLUGIN_ESHAREPOINT_REG_KEY = @"SOFTWARE\SOLVEREN\SOLVEREN Security\CurrentVersion\Plugins\" + PLUGIN_ID_ESHAREPOINT + @"\settings\AVExt";
    }
}
