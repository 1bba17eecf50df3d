namespace SOLVEREN
{
	enum REPORT_TYPE
	{
		/// <summary>
		/// Numbering starts at one, so zero is not a valid report type.
		/// </summary>
		PROGRESS = 1,	// progress info
		ERROR,			// error info
		PAUSED			// paused
	}
}
