using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;

namespace SOLVEREN
{
    /// <summary>
    /// Collects the farm's distinct accounts that are not domain groups, from the content
    /// databases (useSQL) or through the object model.
    /// </summary>
    internal class SPUserCounter
    {
        private bool useSQL;
        private bool diagnostic;

        public SPUserCounter(bool useSQL, bool diagnostic)
        {
            this.useSQL = useSQL;
            this.diagnostic = diagnostic;
        }

        /// <summary>
        /// Null when the farm can't be read. With diagnostic on, each counted account is printed.
        /// </summary>
        public List<AccountProps> GetAllActiveSpUsers()
        {
            List<AccountProps> accounts = useSQL ? SqlUtil.GetShpUsers() : GetSpUsersFromObjectModel();
            if (diagnostic && accounts != null)
            {
                foreach (AccountProps a in accounts)
                {
                    Console.Out.WriteLine("{0}: {1}, SID: {2}, ID: {3}", a.AccType, a.UserName, a.Sid, a.SystemUserID);
                }
            }
            return accounts;
        }

        /// <summary>
        /// Walks every web of every site as GetShpUsers walks the content databases, keeping an
        /// account only when both its SystemUserID and its Sid are new. A site that denies access
        /// is left out.
        /// </summary>
        private List<AccountProps> GetSpUsersFromObjectModel()
        {
            if (SPFarm.Local == null)
            {
                return null;
            }
            List<AccountProps> list = new List<AccountProps>();
            HashSet<string> systemIds = new HashSet<string>();
            HashSet<string> sids = new HashSet<string>();
            try
            {
                foreach (SPWebService ws in new SPWebServiceCollection(SPFarm.Local))
                {
                    foreach (SPWebApplication wa in ws.WebApplications)
                    {
                        foreach (SPSite site in wa.Sites)
                        {
                            try
                            {
                                foreach (SPWeb web in site.AllWebs)
                                {
                                    foreach (SPUser user in web.Users)
                                    {
                                        AccountProps accountProps = new AccountProps(user);
                                        if (!user.IsDomainGroup && systemIds.Add(accountProps.SystemUserID) && (string.IsNullOrEmpty(accountProps.Sid) || sids.Add(accountProps.Sid)))
                                        {
                                            list.Add(accountProps);
                                        }
                                    }
                                    web.Dispose();
                                }
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                Logger.LogError(REPORT_ERROR_CODE.NOT_AUTHORIZED, site.Url, e);
                            }
                            finally
                            {
                                site.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(REPORT_ERROR_CODE.USER_COUNTING_ERR, "User counting failed", ex);
                return null;
            }
            return list;
        }
    }
}
