/*
 * Scan action flags, each a distinct bit so actions can be combined.
 */
using System;

namespace SOLVEREN
{
    [Flags]
    enum SHAREPOINT_SCAN_ACTION
    {
        /// <summary>
        /// At -1 every bit is set, so any flag test matches it.
        /// </summary>
        MALFUNCTION                 = -1,
        NOT_SCANNED                 = 0x00,
        LEAVE                       = 0x01,
        CLEAN                       = 0x02,	// disinfect
        BLOCK                       = 0x04,
	    DELETE                      = 0x08,	// delete
	    STOP_RULE_EVAL              = 0x20,
	    UNDEFINED                   = 0x40,
	    SKIP_SCAN                   = 0x80
    }
}
