/*
 * Error codes numbered implicitly from zero, so OK is 0 and inserting a member shifts every later
 * value.
 */
namespace SOLVEREN
{
	enum REPORT_ERROR_CODE
	{
		OK,                       
		NOT_AUTHORIZED,
		OBJECT_SCAN_FAILED,
		UNKNOWN_TARGET,
		DELETE_FAILED,
		CLEAN_FAILED,
		INTERNAL_ERROR,
		EXPORT_TO_TEMP_FAILED,
		KERNEL_COMM_ERROR,
		ADMIN_OBJECTS_INACCESSIBLE,
        SITE_LOCKED,
		CONCURRENT_UPDATE_FAILED,
		WAIT_TIMEOUT,
		SHARED_MEM_ERROR,
		USER_COUNTING_ERR,
		DIRECT_SQL_ACCESS,
        ACCESS_DENIED
    }
}
