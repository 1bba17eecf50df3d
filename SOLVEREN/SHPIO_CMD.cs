namespace SOLVEREN
{
	enum SHPIO_CMD
	{
		/// <summary>
		/// Zero means no command; other values are implicit, so member order fixes each command's
		/// code.
		/// </summary>
		NONE = 0,				//kStatusInvalidCommand	
		TERMINATE,
		EXPORT_AV_SETTINGS,		//kStatusSpAvSettingsExportSucceed
		IMPORT_AV_SETTINGS,		//kStatusSpAvSettingsImportSucceed
		INCREMENT_UPDATE_COUNT,	//kStatusSpAvSettingsIncrementUpdateCntSucceed
		INCREMENT_VENDOR_ID,	//kStatusSpAvSettingsIncrementVendorIdSucceed
		SET_VENDOR_ID,			//kStatusSpAvSettingsSetVendorIdSucceed
		REPORT_STRUCTURE,		//kStatusSpHierarchyReportSucceed
		WAIT_FOR_SP				// wait for inet/spadmin to complete app startup for svcHost
	}
}
