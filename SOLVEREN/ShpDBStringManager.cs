using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System;

namespace SOLVEREN
{
    /// <summary>
    /// Finds the connection strings of the farm's databases: a content database's through the
    /// object model, the configuration database's where SharePoint keeps it on its server.
    /// </summary>
    internal static class ShpDBStringManager
    {
        private const string WEB_SERVER_EXTENSIONS_REG_KEY = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions";

        public static string GetDBConnectionString(SPSite site)
        {
            return site.ContentDatabase.DatabaseConnectionString;
        }

        /// <summary>
        /// Null when no web application of the farm has the content database.
        /// </summary>
        public static string GetDBConnectionString(Guid contentDatabaseId)
        {
            foreach (SPWebService ws in new SPWebServiceCollection(SPFarm.Local))
            {
                foreach (SPWebApplication wa in ws.WebApplications)
                {
                    string connectionString = GetDBConnectionString(wa, contentDatabaseId);
                    if (connectionString != null)
                    {
                        return connectionString;
                    }
                }
            }
            return null;
        }

        public static string GetDBConnectionString(SPWebApplication webApplication, Guid contentDatabaseId)
        {
            foreach (SPContentDatabase contentDatabase in webApplication.ContentDatabases)
            {
                if (contentDatabase.Id == contentDatabaseId)
                {
                    return contentDatabase.DatabaseConnectionString;
                }
            }
            return null;
        }

        /// <summary>
        /// The 'dsn' value of Web Server Extensions\&lt;version&gt;\Secure\ConfigDB under HKLM, of
        /// the first version that has one; null when none has.
        /// </summary>
        public static string GetConfigDBConnectionString()
        {
            using (RegistryKey extensionsKey = Registry.LocalMachine.OpenSubKey(WEB_SERVER_EXTENSIONS_REG_KEY))
            {
                if (extensionsKey != null)
                {
                    foreach (string version in extensionsKey.GetSubKeyNames())
                    {
                        using (RegistryKey configDBKey = extensionsKey.OpenSubKey(version + @"\Secure\ConfigDB"))
                        {
                            if (configDBKey?.GetValue("dsn") is string dsn)
                            {
                                return dsn;
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
