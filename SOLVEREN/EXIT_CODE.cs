namespace SOLVEREN
{
	enum EXIT_CODE
	{
		/// <summary>
		/// Members take implicit values from zero upward, so inserting one shifts every later code.
		/// </summary>
		OK,
		INVALID_PARAM_SPEC,			// param specification wrong or not found
		UNKNOWN_COMMAND,			// command not recognized
		INTERNAL_ERROR,
		KERNEL_COMM_ERROR,
		ADMIN_OBJECTS_INACCESSIBLE,	// configuration can't be operated on because administration objects cannot be accessed
		CONCURRENT_UPDATE_FAILED,
		WAIT_TIMEOUT,				// timeout when waiting for suspend
		DATABASE_ERROR,				// used when a SP database error occurs(eg SQL access denied)
	}
}
