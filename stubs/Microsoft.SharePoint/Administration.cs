// Stand-in for SharePoint's server object model (no real farm here): the farm, its content
// service with the antivirus settings, and its web applications, as kept in the XML file named by
// SHAREPOINT_FARM. Only the members that SHPIO calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPUpdatedConcurrencyException : SPException
    {
        public SPUpdatedConcurrencyException(string message) : base(message)
        {
        }
    }

    public enum SPObjectStatus
    {
        Online,
        Disabled,
        Offline,
        Unprovisioning,
        Provisioning,
        Upgrading,
    }

    public enum SPUrlZone
    {
        Default = 0,
    }

    /// <summary>
    /// The farm of the file named by SHAREPOINT_FARM.
    /// </summary>
    public class SPFarm
    {
        private readonly Guid id;

        private SPFarm(Guid id)
        {
            this.id = id;
        }

        /// <summary>
        /// Looked at afresh at each access: null while SHAREPOINT_FARM is unset or its file is
        /// missing.
        /// </summary>
        public static SPFarm Local
        {
            get
            {
                lock (FarmStore.Sync)
                {
                    if (!FarmStore.IsPresent())
                    {
                        return null;
                    }
                    return new SPFarm(FarmXml.IdOf(FarmStore.Document.Root));
                }
            }
        }

        public Guid Id
        {
            get { return id; }
        }
    }

    /// <summary>
    /// The farm's one web service, the content service.
    /// </summary>
    public class SPWebServiceCollection : IEnumerable<SPWebService>
    {
        public SPWebServiceCollection(SPFarm farm)
        {
            if (farm == null)
            {
                throw new ArgumentNullException(nameof(farm));
            }
        }

        public IEnumerator<SPWebService> GetEnumerator()
        {
            yield return new SPWebService();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPWebService
    {
        private SPAntivirusSettings antivirusSettings;

        internal SPWebService()
        {
        }

        /// <summary>
        /// Null when there is no farm.
        /// </summary>
        public static SPWebService ContentService
        {
            get { return SPFarm.Local == null ? null : new SPWebService(); }
        }

        public string TypeName
        {
            get { return "Microsoft SharePoint Foundation Web Application"; }
        }

        public string Name
        {
            get { return ""; }
        }

        public string DisplayName
        {
            get { return "SharePoint Web Services"; }
        }

        public SPWebApplicationCollection WebApplications
        {
            get
            {
                return FarmStore.Read(() => new SPWebApplicationCollection(
                    FarmStore.Document.Root.Elements("WebApplication").Select(w => new SPWebApplication(w)).ToList()));
            }
        }

        /// <summary>
        /// Read once per SPWebService; changes to it are saved by Update.
        /// </summary>
        public SPAntivirusSettings AntivirusSettings
        {
            get
            {
                if (antivirusSettings == null)
                {
                    antivirusSettings = FarmStore.Read(() => new SPAntivirusSettings(FarmStore.Document.Root.Element("AntivirusSettings")));
                }
                return antivirusSettings;
            }
        }

        /// <summary>
        /// Writes the antivirus settings to the farm file. When the file's settings changed since
        /// they were read here, throws SPUpdatedConcurrencyException and writes nothing.
        /// </summary>
        public void Update()
        {
            if (antivirusSettings == null)
            {
                return;
            }
            FarmStore.Change(() =>
            {
                XElement root = FarmStore.Document.Root;
                XElement element = root.Element("AntivirusSettings");
                if (new SPAntivirusSettings(element).Signature() != antivirusSettings.ReadSignature)
                {
                    throw new SPUpdatedConcurrencyException("An update conflict has occurred, and you must retry this action. The antivirus settings were changed by another process.");
                }
                if (element == null)
                {
                    element = new XElement("AntivirusSettings");
                    root.AddFirst(element);
                }
                antivirusSettings.WriteTo(element);
            });
            antivirusSettings.Saved();
        }
    }

    /// <summary>
    /// The farm's antivirus settings: Timeout is kept in the file in seconds, and the vendor update
    /// count as VendorUpdateCount.
    /// </summary>
    public class SPAntivirusSettings
    {
        private bool allowDownload;
        private bool cleaningEnabled;
        private bool downloadScanEnabled;
        private bool uploadScanEnabled;
        private bool skipSearchCrawl;
        private int numberOfThreads;
        private TimeSpan timeout;
        private int vendorId;
        private int vendorUpdateCount;

        internal SPAntivirusSettings(XElement element)
        {
            numberOfThreads = 5;
            timeout = TimeSpan.FromSeconds(300);
            if (element != null)
            {
                allowDownload = FarmXml.Flag(element, "AllowDownload");
                cleaningEnabled = FarmXml.Flag(element, "CleaningEnabled");
                downloadScanEnabled = FarmXml.Flag(element, "DownloadScanEnabled");
                uploadScanEnabled = FarmXml.Flag(element, "UploadScanEnabled");
                skipSearchCrawl = FarmXml.Flag(element, "SkipSearchCrawl");
                numberOfThreads = FarmXml.Number(element, "NumberOfThreads", numberOfThreads);
                timeout = TimeSpan.FromSeconds(double.Parse(FarmXml.Text(element, "Timeout", "300"), CultureInfo.InvariantCulture));
                vendorId = FarmXml.Number(element, "VendorId");
                vendorUpdateCount = FarmXml.Number(element, "VendorUpdateCount");
            }
            ReadSignature = Signature();
        }

        /// <summary>
        /// The settings as last read from or saved to the file.
        /// </summary>
        internal string ReadSignature { get; private set; }

        public bool AllowDownload
        {
            get { return allowDownload; }
            set { allowDownload = value; }
        }

        public bool CleaningEnabled
        {
            get { return cleaningEnabled; }
            set { cleaningEnabled = value; }
        }

        public bool DownloadScanEnabled
        {
            get { return downloadScanEnabled; }
            set { downloadScanEnabled = value; }
        }

        public bool UploadScanEnabled
        {
            get { return uploadScanEnabled; }
            set { uploadScanEnabled = value; }
        }

        public bool SkipSearchCrawl
        {
            get { return skipSearchCrawl; }
            set { skipSearchCrawl = value; }
        }

        public int NumberOfThreads
        {
            get { return numberOfThreads; }
            set { numberOfThreads = value; }
        }

        public TimeSpan Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public int VendorId
        {
            get { return vendorId; }
            set { vendorId = value; }
        }

        public void IncrementVendorUpdateCount()
        {
            vendorUpdateCount++;
        }

        internal void WriteTo(XElement element)
        {
            element.SetAttributeValue("AllowDownload", Text(allowDownload));
            element.SetAttributeValue("CleaningEnabled", Text(cleaningEnabled));
            element.SetAttributeValue("DownloadScanEnabled", Text(downloadScanEnabled));
            element.SetAttributeValue("UploadScanEnabled", Text(uploadScanEnabled));
            element.SetAttributeValue("SkipSearchCrawl", Text(skipSearchCrawl));
            element.SetAttributeValue("NumberOfThreads", numberOfThreads.ToString(CultureInfo.InvariantCulture));
            element.SetAttributeValue("Timeout", timeout.TotalSeconds.ToString("R", CultureInfo.InvariantCulture));
            element.SetAttributeValue("VendorId", vendorId.ToString(CultureInfo.InvariantCulture));
            element.SetAttributeValue("VendorUpdateCount", vendorUpdateCount.ToString(CultureInfo.InvariantCulture));
        }

        internal string Signature()
        {
            XElement element = new XElement("AntivirusSettings");
            WriteTo(element);
            return element.ToString();
        }

        internal void Saved()
        {
            ReadSignature = Signature();
        }

        private static string Text(bool value)
        {
            return value ? "true" : "false";
        }
    }

    public class SPWebApplicationCollection : SPBaseCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(List<SPWebApplication> webApplications) : base(webApplications)
        {
        }
    }

    public class SPWebApplication
    {
        private readonly FarmElement webApplication;

        internal SPWebApplication(XElement element)
        {
            webApplication = FarmElement.ById(element);
        }

        public Guid Id
        {
            get { return FarmStore.Read(() => FarmXml.IdOf(webApplication.Element)); }
        }

        public string Name
        {
            get { return FarmStore.Read(() => FarmXml.Text(webApplication.Element, "Name")); }
        }

        public string DisplayName
        {
            get { return FarmStore.Read(() => FarmXml.Text(webApplication.Element, "DisplayName", FarmXml.Text(webApplication.Element, "Name"))); }
        }

        public SPObjectStatus Status
        {
            get { return FarmStore.Read(() => (SPObjectStatus)Enum.Parse(typeof(SPObjectStatus), FarmXml.Text(webApplication.Element, "Status", "Online"), true)); }
        }

        public string OfficialFileName
        {
            get { return FarmStore.Read(() => FarmXml.Text(webApplication.Element, "OfficialFileName")); }
        }

        public string OfficialFileUrl
        {
            get { return FarmStore.Read(() => FarmXml.Text(webApplication.Element, "OfficialFileUrl")); }
        }

        public SPSiteCollection Sites
        {
            get { return FarmStore.Read(() => new SPSiteCollection(webApplication.Element.Elements("Site").Select(FarmElement.ById).ToList())); }
        }

        public SPContentDatabaseCollection ContentDatabases
        {
            get
            {
                return FarmStore.Read(() => new SPContentDatabaseCollection(
                    webApplication.Element.Elements("ContentDatabase").Select(d => new SPContentDatabase(d)).ToList()));
            }
        }

        /// <summary>
        /// The URL the zone answers on, with a trailing slash.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            return new Uri(FarmStore.Read(() => FarmXml.UrlOf(webApplication.Element)) + "/");
        }
    }

    /// <summary>
    /// A web application's site collections; each enumeration opens a fresh SPSite per site, to be
    /// disposed by the caller.
    /// </summary>
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly List<FarmElement> sites;

        internal SPSiteCollection(List<FarmElement> sites)
        {
            this.sites = sites;
        }

        public int Count
        {
            get { return sites.Count; }
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return FarmStore.Read(() => sites.Where(s => s.Exists).Select(s => new SPSite(s.Element)).ToList()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPContentDatabaseCollection : SPBaseCollection<SPContentDatabase>
    {
        internal SPContentDatabaseCollection(List<SPContentDatabase> databases) : base(databases)
        {
        }
    }

    public class SPContentDatabase
    {
        private readonly Guid id;
        private readonly string connectionString;

        internal SPContentDatabase(XElement element)
        {
            id = FarmXml.IdOf(element);
            connectionString = FarmXml.Text(element, "ConnectionString");
        }

        public Guid Id
        {
            get { return id; }
        }

        public string DatabaseConnectionString
        {
            get { return connectionString; }
        }
    }
}
