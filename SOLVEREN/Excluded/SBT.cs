namespace SOLVEREN
{
	enum SBT
	{
		/// <summary>
		/// Zero marks an invalid type; the others give the stored data's layout.
		/// </summary>
		UNKNOWN = 0,	// invalid type..
		DWORD,			// 4B
		LONGLONG,		// 8B
		STRING,			// null terminated unicode string
		BINARY			// unspecified binary data
	}
}
