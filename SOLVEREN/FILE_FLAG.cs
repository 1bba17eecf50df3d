using System;

namespace SOLVEREN
{
	[Flags]
	enum FILE_FLAG
	{
		/// <summary>
		/// Flags enum, so further flags must use distinct powers of two.
		/// </summary>
		OLDVERSION = 1	// file is old version of a versioned file
	}
}
