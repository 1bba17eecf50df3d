/*
 * Removes an encoded login prefix from account names and defines a parameterless exception for too
 * many scan errors.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Text.RegularExpressions;

namespace SOLVEREN
{
	public static class ScanCrawlerCommon
	{

		public static string StripSPLoginPrefix(string loginWithPrefix)
		{
			string retVal = loginWithPrefix;
			string strRegEx = @"^[ic]\:0..[wsmrtcf]\|([^\|]*\|)?";
			Match match = Regex.Match(retVal, strRegEx, RegexOptions.IgnoreCase);

			// Input without this prefix is returned unchanged.
			if (match.Success)
				retVal = retVal.Substring(match.Value.Length);
			return retVal;
		}

	}


	class TooManyScanErrorsException : Exception
	{
		public TooManyScanErrorsException()
			: base()
		{
		}
	}

}
