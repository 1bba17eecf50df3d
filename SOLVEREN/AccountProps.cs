/*
 * Builds an account record from a platform user, or from a login and a binary ID, holding the
 * login, the binary ID as hex text, a lowercase SID string and an account kind. The SID comes from
 * the user's own SID, from the text after the first '|' of the UTF-8-decoded ID for encoded claim
 * logins, or from the ID bytes read as a binary SID. Parse failures are swallowed and leave the
 * SID null.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration.Claims;


namespace SOLVEREN
{
	/// <summary>
	/// Contains instead of SPUser.
	/// </summary>
	internal class AccountProps
	{
		string userName;
		string systemUserID;
		string sid;
		/// <summary>
		/// Stays at the enum's default value when no branch below assigns it.
		/// </summary>
		AccountType accType;

		/// <summary>
		/// User name.
		/// </summary>
		public string UserName
		{
			get { return userName; }
		}

		/// <summary>
		/// System ID.
		/// </summary>
		public string SystemUserID
		{
			get { return systemUserID; }
		}

		/// <summary>
		/// User SID.
		/// </summary>
		public string Sid
		{
			get { return sid; }
		}

		/// <summary>
		/// Enum account type.
		/// </summary>
		public AccountType AccType
		{
			get { return accType; }
		}

		/// <summary>
		/// Constructor for SPUser with authModel=Claims
		/// </summary>
		/// <param name="spUser">User from SharePoint context.</param>
		public AccountProps(SPUser spUser)
		{
			userName = spUser.LoginName;
			systemUserID = ConvertByteToStr(spUser.GetBinaryId());
			if (string.IsNullOrEmpty(spUser.Sid) == false)
			{
				sid = spUser.Sid.ToLower();
				accType = AccountType.AdUser;
			}
			// for claims user without sid (user is in other TD)
			else if (SPClaimProviderManager.IsEncodedClaim(spUser.LoginName) == true)
			{
				// Starts as NotAdUser and becomes AdUser only when the text after the first '|'
				// parses as a SID.
				accType = AccountType.NotAdUser;
				string str = System.Text.Encoding.UTF8.GetString(spUser.GetBinaryId());
				if ((string.IsNullOrEmpty(str) == false) && (str.IndexOf('|') != -1))
				{
					try
					{
						SecurityIdentifier si = new SecurityIdentifier(str.Substring(str.IndexOf('|') + 1));
						sid = si.Value.ToLower();
						accType = AccountType.AdUser;
					}
					catch (Exception)
					{
					}
				}
			}

			// Applied last, so a domain group is reported as Group even when a SID has already set
			// AdUser.
			if (spUser.IsDomainGroup == true)
			{
				accType = AccountType.Group;
			}
		}

		/// <summary>
		/// Constructor for SPUser with authModel=Windows
		/// </summary>
		/// <param name="login">Login.</param>
		/// <param name="systemId">System Id.</param>
		public AccountProps(string login, byte[] systemId)
		{
			userName = login;
			systemUserID = ConvertByteToStr(systemId);
			if (SPClaimProviderManager.IsEncodedClaim(userName) == true)
			{
				accType = AccountType.NotAdUser;
				string str = System.Text.Encoding.UTF8.GetString(systemId);
				if ((string.IsNullOrEmpty(str) == false) && (str.IndexOf('|') != -1))
				{
					try
					{
						SecurityIdentifier si = new SecurityIdentifier(str.Substring(str.IndexOf('|') + 1));
						sid = si.Value.ToLower();
						accType = AccountType.AdUser;
					}
					catch (Exception)
					{
					}
				}
			}
			else
			{
				try
				{
					// For logins that are not encoded claims, the ID bytes are read as a binary
					// SID starting at offset 0.
					SecurityIdentifier si = new SecurityIdentifier(systemId, 0);
					if (string.IsNullOrEmpty(si.Value) == false)
					{
						sid = si.Value.ToLower();
						accType = AccountType.AdUser;
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Convert byte array to string.
		/// </summary>
		/// <param name="byArray">Array to convert.</param>
		private static string ConvertByteToStr(byte[] byArray)
		{
			if (byArray == null)
			{
				return string.Empty;
			}
			// For example, the bytes 0x0A and 0xFF give "0AFF"; a null array gives an empty
			// string.
			return BitConverter.ToString(byArray).Replace("-", "");
		}
	}
}
