using System;

namespace SOLVEREN
{
	[Flags]
	enum SITE_FLAGS
	{
        /// <summary>
        /// Zero means no flag set, so check LOCKED with a bitwise test.
        /// </summary>
        NONE = 0,   
		LOCKED = 1      // SP site is locked
	}
}
