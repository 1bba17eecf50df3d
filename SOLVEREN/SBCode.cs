namespace SOLVEREN
{
    /// <summary>
    /// Values sit in the top byte of an attribute code, so they must stay within 1..255.
    /// </summary>
    internal enum SBT // SBAttr type ids
    {
        BYTES = 1,
        STRING = 2,
        WIDESTRING = 3,
        STRLIST = 4,
        DWORD = 5,
        LONGLONG = 6,
        BOOL = 7,
        BINARY = 8,
    }

    internal class SBCode
    {

        /// <summary>
        /// Packs the type into bits 24-31 and the id into bits 0-23; ids above 0xFFFFFF lose their
        /// high bits. Example: STRING (2) with id 2 gives 0x02000002.
        /// </summary>
        public static uint MakeCode(SBT type, uint id)
        {
            return (uint)((int)type << 24) | (0xffffff & id);
        }

        public static SBT GetCodeType(uint code)
        {
            // Reverses MakeCode for the type only; the id in the low 24 bits is ignored.
            return (SBT)((0xff000000 & code) >> 24);
        }
    }

    /// <summary>
    /// Attribute codes whose type byte tells the reader how to decode the value, so changing a type
    /// here changes the wire format.
    /// </summary>
    internal class SBC
    {

        /// <summary>
        /// Ids must stay unique within this set; the type byte alone does not tell two attributes
        /// apart.
        /// </summary>
        public static readonly uint FILE_SIZE = SBCode.MakeCode(SBT.LONGLONG, 1);
        public static readonly uint FILE_NAME = SBCode.MakeCode(SBT.STRING, 2);
        public static readonly uint FILE_DISPLAYNAME = SBCode.MakeCode(SBT.STRING, 3);
        public static readonly uint FILE_ENCODED = SBCode.MakeCode(SBT.DWORD, 4);
        public static readonly uint FILE_CRC = SBCode.MakeCode(SBT.DWORD, 5);
        public static readonly uint FILE_FLAGS = SBCode.MakeCode(SBT.DWORD, 6);
        public static readonly uint FILE_VERSION = SBCode.MakeCode(SBT.STRING, 7);
        /// <summary>
        /// Id 8 is not used here.
        /// </summary>
        public static readonly uint FILE_TIME_MODIFIED = SBCode.MakeCode(SBT.LONGLONG, 9);
        public static readonly uint FILE_MODIFIED_BY_USER_LOGIN = SBCode.MakeCode(SBT.STRING, 10);
        public static readonly uint FILE_NAME_ONLY = SBCode.MakeCode(SBT.STRING, 11);
        public static readonly uint FILE_DOWNLOAD_TIME = SBCode.MakeCode(SBT.LONGLONG, 12);
        public static readonly uint FILE_RULECHECK_TIME = SBCode.MakeCode(SBT.LONGLONG, 13);
        public static readonly uint IS_RULE_PRECHECK = SBCode.MakeCode(SBT.DWORD, 30);
        public static readonly uint PRECHECK_DONE = SBCode.MakeCode(SBT.DWORD, 31);
        /// <summary>
        /// Ids are grouped by purpose in hundreds: file data, results, on-demand reports, commands,
        /// streams and structure reports.
        /// </summary>
        public static readonly uint RULES_STATE = SBCode.MakeCode(SBT.BINARY, 32);

        public static readonly uint RESULT_BUFFER_ID = SBCode.MakeCode(SBT.DWORD, 100);
        public static readonly uint RESULT_BUFFER_SIZE = SBCode.MakeCode(SBT.DWORD, 101);
        public static readonly uint RESULT_ACTION = SBCode.MakeCode(SBT.DWORD, 102);
        public static readonly uint RESULT_MAJORSTATUS = SBCode.MakeCode(SBT.DWORD, 103);
        public static readonly uint RESULT_MINORSTATUS = SBCode.MakeCode(SBT.DWORD, 104);
        public static readonly uint RESULT_VIRUSNAME = SBCode.MakeCode(SBT.STRING, 105);
        public static readonly uint RESULT_VIRUSLOG = SBCode.MakeCode(SBT.STRING, 106);
        public static readonly uint RESULT_DETECTION_TYPE = SBCode.MakeCode(SBT.DWORD, 108);

        public static readonly uint ONDEMAND_REPORT_TYPE = SBCode.MakeCode(SBT.DWORD, 300);
        public static readonly uint ONDEMAND_REPORT_PROGRESS = SBCode.MakeCode(SBT.DWORD, 301);
        public static readonly uint ONDEMAND_REPORT_PROGRESS_TARGET = SBCode.MakeCode(SBT.STRING, 302);
        public static readonly uint ONDEMAND_REPORT_ERROR_CODE = SBCode.MakeCode(SBT.DWORD, 303);
        public static readonly uint ONDEMAND_REPORT_ERROR_OBJECT = SBCode.MakeCode(SBT.STRING, 304);
        public static readonly uint ONDEMAND_COMMAND = SBCode.MakeCode(SBT.DWORD, 305);

        public static readonly uint SHPIO_COMMAND = SBCode.MakeCode(SBT.DWORD, 400);
        public static readonly uint SHP_AVE_CONFIG_STRUCT = SBCode.MakeCode(SBT.BINARY, 500);
        public static readonly uint VENDOR_ID = SBCode.MakeCode(SBT.DWORD, 501);
        public static readonly uint WAIT_SECONDS = SBCode.MakeCode(SBT.DWORD, 502);
        public static readonly uint SBC_COMMAND_ADDITIONAL_DATA = SBCode.MakeCode(SBT.DWORD, 503);

        public static readonly uint STREAM_SHMEM_SIZE = SBCode.MakeCode(SBT.DWORD, 600);
        public static readonly uint STREAM_SHMEM_DATA_SIZE = SBCode.MakeCode(SBT.DWORD, 601);
        public static readonly uint STREAM_FILE_NAME = SBCode.MakeCode(SBT.STRING, 602);
        public static readonly uint STREAM_SHMEM_NAME = SBCode.MakeCode(SBT.STRING, 603);
        public static readonly uint STREAM_SHMEM_ATTRS = SBCode.MakeCode(SBT.STRING, 604);

        public static readonly uint PROCESSED_SITES = SBCode.MakeCode(SBT.DWORD, 700);
        public static readonly uint PROCESSED_WEBS = SBCode.MakeCode(SBT.DWORD, 701);
        /// <summary>
        /// The misspelled name is used as it stands; callers refer to it by this name.
        /// </summary>
        public static readonly uint UNATHORIZED_SITES = SBCode.MakeCode(SBT.DWORD, 702);
        public static readonly uint UNATHORIZED_WEBS = SBCode.MakeCode(SBT.DWORD, 703);
        public static readonly uint STRUCTURE_DATA = SBCode.MakeCode(SBT.BINARY, 704);
        public static readonly uint UNAUTHORIZED_SITES_DATA = SBCode.MakeCode(SBT.BINARY, 705);
    }
}
