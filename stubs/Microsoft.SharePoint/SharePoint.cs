// Stand-in for SharePoint's server object model (no real farm here): site collections, webs,
// folders, files, versions and users of the farm kept in the XML file named by SHAREPOINT_FARM.
// Only the members that SHPIO calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public enum SPOpenBinaryOptions
    {
        SkipVirusScan = 4,
    }

    /// <summary>
    /// The site collection whose URL is the longest prefix of the URL it was opened with.
    /// </summary>
    public class SPSite : IDisposable
    {
        private readonly FarmElement site;
        private readonly string openedUrl;

        public SPSite(string requestUrl)
        {
            if (requestUrl == null)
            {
                throw new ArgumentNullException(nameof(requestUrl));
            }
            string key = FarmXml.UrlKey(requestUrl);
            XElement found = FarmStore.Read(() =>
            {
                XElement best = null;
                int bestLength = -1;
                foreach (XElement candidate in FarmStore.Document.Root.Elements("WebApplication").Elements("Site"))
                {
                    string siteKey = FarmXml.UrlKey(FarmXml.UrlOf(candidate));
                    if (siteKey.Length > bestLength && FarmXml.IsWithin(key, siteKey))
                    {
                        best = candidate;
                        bestLength = siteKey.Length;
                    }
                }
                return best;
            });
            if (found == null)
            {
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found. Verify that you have typed the URL correctly.");
            }
            site = FarmStore.Read(() => FarmElement.ById(found));
            openedUrl = requestUrl;
        }

        internal SPSite(XElement siteElement)
        {
            site = FarmElement.ById(siteElement);
            openedUrl = FarmXml.UrlOf(siteElement);
        }

        public Guid ID
        {
            get { return FarmStore.Read(() => FarmXml.IdOf(site.Element)); }
        }

        public string Url
        {
            get { return FarmStore.Read(() => FarmXml.UrlOf(site.Element)); }
        }

        /// <summary>
        /// Every web of the site collection, the root web first, then depth-first.
        /// </summary>
        public SPWebCollection AllWebs
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    FarmXml.CheckAccess(site.Element);
                    return new SPWebCollection(site.Element.Descendants("Web").Select(w => new SPWeb(w)).ToList());
                });
            }
        }

        /// <summary>
        /// The deepest web whose URL is a prefix of the URL the site was opened with.
        /// </summary>
        public SPWeb OpenWeb()
        {
            string key = FarmXml.UrlKey(openedUrl);
            return FarmStore.Read(() =>
            {
                FarmXml.CheckAccess(site.Element);
                XElement best = null;
                int bestLength = -1;
                foreach (XElement web in site.Element.Descendants("Web"))
                {
                    string webKey = FarmXml.UrlKey(FarmXml.UrlOf(web));
                    if (webKey.Length > bestLength && FarmXml.IsWithin(key, webKey))
                    {
                        best = web;
                        bestLength = webKey.Length;
                    }
                }
                if (best == null)
                {
                    throw new FileNotFoundException("There is no web at " + openedUrl + ".");
                }
                FarmXml.CheckAccess(best);
                return new SPWeb(best);
            });
        }

        public bool IsReadLocked
        {
            get { return FarmStore.Read(() => FarmXml.Flag(site.Element, "IsReadLocked")); }
        }

        public bool ReadLocked
        {
            get { return FarmStore.Read(() => FarmXml.Flag(site.Element, "ReadLocked")); }
        }

        public bool WriteLocked
        {
            get { return FarmStore.Read(() => FarmXml.Flag(site.Element, "WriteLocked")); }
        }

        public bool HostHeaderIsSiteName
        {
            get { return FarmStore.Read(() => FarmXml.Flag(site.Element, "HostHeaderIsSiteName")); }
        }

        public Uri PrimaryUri
        {
            get { return new Uri(Url); }
        }

        public SPWebApplication WebApplication
        {
            get { return FarmStore.Read(() => new SPWebApplication(site.Element.Parent)); }
        }

        /// <summary>
        /// The web application's content database named by the site's ContentDatabase attribute,
        /// or its first one when the site names none.
        /// </summary>
        public SPContentDatabase ContentDatabase
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    string id = FarmXml.Text(site.Element, "ContentDatabase", null);
                    foreach (XElement database in site.Element.Parent.Elements("ContentDatabase"))
                    {
                        if (id == null || FarmXml.IdOf(database) == Guid.Parse(id))
                        {
                            return new SPContentDatabase(database);
                        }
                    }
                    throw new SPException("The site " + FarmXml.UrlOf(site.Element) + " has no content database.");
                });
            }
        }

        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly FarmElement web;

        internal SPWeb(XElement webElement)
        {
            web = FarmElement.ById(webElement);
        }

        public Guid ID
        {
            get { return FarmStore.Read(() => FarmXml.IdOf(web.Element)); }
        }

        public string Title
        {
            get { return FarmStore.Read(() => FarmXml.Text(web.Element, "Title")); }
        }

        /// <summary>
        /// Absolute, with no trailing slash.
        /// </summary>
        public string Url
        {
            get { return FarmStore.Read(() => FarmXml.UrlOf(web.Element)); }
        }

        public DateTime LastItemModifiedDate
        {
            get { return FarmStore.Read(() => FarmXml.Time(web.Element, "LastItemModifiedDate")); }
        }

        /// <summary>
        /// The direct sub-webs.
        /// </summary>
        public SPWebCollection Webs
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    FarmXml.CheckAccess(web.Element);
                    return new SPWebCollection(web.Element.Elements("Web").Select(w => new SPWeb(w)).ToList());
                });
            }
        }

        public SPFolder RootFolder
        {
            get { return FarmStore.Read(() => new SPFolder(web.Element)); }
        }

        public SPFileCollection Files
        {
            get { return RootFolder.Files; }
        }

        public SPFolderCollection Folders
        {
            get { return RootFolder.SubFolders; }
        }

        public SPUserCollection Users
        {
            get { return FarmStore.Read(() => new SPUserCollection(web.Element.Elements("User").Select(u => new SPUser(u)).ToList())); }
        }

        /// <summary>
        /// Takes a web-relative URL such as "Shared Documents/a.txt", or a server-relative or
        /// absolute one below this web. A file that isn't there gives an SPFile whose reads throw
        /// FileNotFoundException.
        /// </summary>
        public SPFile GetFile(string strUrl)
        {
            if (strUrl == null)
            {
                throw new ArgumentNullException(nameof(strUrl));
            }
            return FarmStore.Read(() =>
            {
                XElement webElement = web.Element;
                FarmXml.CheckAccess(webElement);
                string webUrl = FarmXml.UrlOf(webElement);
                string relative = strUrl;
                if (strUrl.Contains("://"))
                {
                    string key = FarmXml.UrlKey(strUrl);
                    string webKey = FarmXml.UrlKey(webUrl);
                    relative = FarmXml.IsWithin(key, webKey) ? key.Substring(webKey.Length) : "";
                }
                else if (strUrl.StartsWith("/"))
                {
                    string webPath = Uri.UnescapeDataString(new Uri(webUrl).AbsolutePath).TrimEnd('/');
                    relative = strUrl.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase) ? strUrl.Substring(webPath.Length) : "";
                }
                relative = relative.Trim('/');

                XElement file = FarmXml.FindFile(webElement, relative);
                if (file == null && relative.Contains("%"))
                {
                    file = FarmXml.FindFile(webElement, Uri.UnescapeDataString(relative));
                }
                return file != null ? new SPFile(file) : SPFile.Missing(relative);
            });
        }

        /// <summary>
        /// The file with this id in the web's site collection.
        /// </summary>
        public SPFile GetFile(Guid uniqueId)
        {
            return FarmStore.Read(() =>
            {
                FarmXml.CheckAccess(web.Element);
                XElement file = FarmStore.FindById(uniqueId);
                XElement site = web.Element.Ancestors("Site").FirstOrDefault();
                if (file != null && file.Name == "File" && file.Ancestors("Site").FirstOrDefault() == site)
                {
                    return new SPFile(file);
                }
                return SPFile.Missing(uniqueId.ToString("B"));
            });
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A list of objects read from the farm, the shape that the collections below share.
    /// </summary>
    public class SPBaseCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        internal SPBaseCollection(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPWebCollection : SPBaseCollection<SPWeb>
    {
        internal SPWebCollection(List<SPWeb> webs) : base(webs)
        {
        }
    }

    /// <summary>
    /// A folder of a web, found again by the web's id and its path; the web itself is its root
    /// folder.
    /// </summary>
    public class SPFolder
    {
        private readonly FarmElement folder;

        internal SPFolder(XElement folderOrWeb)
        {
            XElement webElement = FarmXml.WebOf(folderOrWeb);
            Guid webId = FarmXml.IdOf(webElement);
            string path = folderOrWeb.Name == "Web" ? "" : FarmXml.RelativePath(folderOrWeb);
            folder = new FarmElement(folderOrWeb, () =>
            {
                XElement found = FarmStore.FindById(webId);
                return found == null ? null : FarmXml.FindFolder(found, path);
            });
        }

        public SPFileCollection Files
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    FarmXml.CheckAccess(FarmXml.WebOf(folder.Element));
                    return new SPFileCollection(folder.Element.Elements("File").Select(f => new SPFile(f)).ToList());
                });
            }
        }

        public SPFolderCollection SubFolders
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    FarmXml.CheckAccess(FarmXml.WebOf(folder.Element));
                    return new SPFolderCollection(folder.Element.Elements("Folder").Select(f => new SPFolder(f)).ToList());
                });
            }
        }
    }

    public class SPFolderCollection : SPBaseCollection<SPFolder>
    {
        internal SPFolderCollection(List<SPFolder> folders) : base(folders)
        {
        }
    }

    public class SPFileCollection : SPBaseCollection<SPFile>
    {
        internal SPFileCollection(List<SPFile> files) : base(files)
        {
        }
    }

    /// <summary>
    /// A file of a versioned library. The current content is the File's Content element; while
    /// the file is checked out, what was saved since CheckOut waits in a Draft element. A check-in
    /// of changed content moves the previous content into a Version element under its label
    /// ("major.minor") and raises the minor version.
    /// </summary>
    public class SPFile
    {
        private readonly FarmElement file;
        private readonly string url;
        private readonly string name;

        internal SPFile(XElement fileElement)
        {
            file = FarmElement.ById(fileElement);
            url = FarmXml.RelativePath(fileElement);
            name = FarmXml.Text(fileElement, "Name");
        }

        private SPFile(string url)
        {
            file = new FarmElement(null, () => null);
            this.url = url;
            name = url.Substring(url.LastIndexOf('/') + 1);
        }

        internal static SPFile Missing(string url)
        {
            return new SPFile(url);
        }

        /// <summary>
        /// Web-relative, for example "Shared Documents/a.txt".
        /// </summary>
        public string Url
        {
            get { return url; }
        }

        public string Name
        {
            get { return name; }
        }

        public long Length
        {
            get { return FarmStore.Read(() => FarmXml.ContentLength(ForRead(), CurrentContentName(ForRead()))); }
        }

        public DateTime TimeLastModified
        {
            get { return FarmStore.Read(() => FarmXml.Time(ForRead(), "TimeLastModified")); }
        }

        /// <summary>
        /// Null when the file names no modifier; SPException when it names a user the webs don't
        /// have.
        /// </summary>
        public SPUser ModifiedBy
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    XElement element = ForRead();
                    string login = FarmXml.Text(element, "ModifiedBy", null);
                    return string.IsNullOrEmpty(login) ? null : FarmXml.FindUser(element, login);
                });
            }
        }

        public int MajorVersion
        {
            get { return FarmStore.Read(() => FarmXml.Number(ForRead(), "MajorVersion", 1)); }
        }

        public int MinorVersion
        {
            get { return FarmStore.Read(() => FarmXml.Number(ForRead(), "MinorVersion", 0)); }
        }

        public string UIVersionLabel
        {
            get { return FarmStore.Read(() => CurrentLabel(ForRead())); }
        }

        /// <summary>
        /// The old versions, oldest first; the current version is not among them.
        /// </summary>
        public SPFileVersionCollection Versions
        {
            get { return new SPFileVersionCollection(this); }
        }

        public byte[] OpenBinary()
        {
            return FarmStore.Read(() => FarmXml.ReadContent(ForRead(), CurrentContentName(ForRead())));
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        public Stream OpenBinaryStream(SPOpenBinaryOptions openOptions)
        {
            return OpenBinaryStream();
        }

        public void CheckOut()
        {
            FarmStore.Change(() => ForChange().SetAttributeValue("CheckedOut", "true"));
        }

        /// <summary>
        /// Content saved since CheckOut that differs from the current content becomes the new minor
        /// version; the comment is recorded either way.
        /// </summary>
        public void CheckIn(string comment)
        {
            FarmStore.Change(() =>
            {
                XElement element = ForChange();
                if (!FarmXml.Flag(element, "CheckedOut"))
                {
                    throw new SPException("The file \"" + url + "\" is not checked out. You must first check out this document before making changes.");
                }
                if (element.Element("Draft") != null && !FarmXml.ReadContent(element, "Draft").SequenceEqual(FarmXml.ReadContent(element, "Content")))
                {
                    Commit(element, FarmXml.ReadContent(element, "Draft"));
                }
                if (element.Element("Draft") != null)
                {
                    element.Element("Draft").Remove();
                }
                element.SetAttributeValue("CheckedOut", null);
                element.SetAttributeValue("CheckInComment", comment ?? "");
            });
        }

        /// <summary>
        /// Drops what was saved since CheckOut.
        /// </summary>
        public void UndoCheckOut()
        {
            FarmStore.Change(() =>
            {
                XElement element = ForChange();
                element.Element("Draft")?.Remove();
                element.SetAttributeValue("CheckedOut", null);
            });
        }

        public void SaveBinary(byte[] content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            byte[] data = (byte[])content.Clone();
            FarmStore.Change(() => SetContent(ForChange(), data));
        }

        /// <summary>
        /// Saves what the stream holds from its current position to its end.
        /// </summary>
        public void SaveBinary(Stream content)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            using (MemoryStream buffer = new MemoryStream())
            {
                content.CopyTo(buffer);
                SaveBinary(buffer.ToArray());
            }
        }

        public void Recycle()
        {
            FarmStore.Change(() =>
            {
                XElement element = ForChange();
                XElement web = FarmXml.WebOf(element);
                element.Remove();
                web.SetAttributeValue("LastItemModifiedDate", FarmXml.Now());
            });
        }

        /// <summary>
        /// The file's element, or the last one seen once it was removed. Under FarmStore.Sync.
        /// </summary>
        internal XElement ForRead()
        {
            XElement element = file.Element;
            if (element == null)
            {
                throw new FileNotFoundException("The file " + url + " does not exist.");
            }
            return element;
        }

        /// <summary>
        /// The file's element in the current document. Under FarmStore.Sync.
        /// </summary>
        internal XElement ForChange()
        {
            if (!file.Exists)
            {
                throw new FileNotFoundException("The file " + url + " does not exist.");
            }
            return file.Element;
        }

        internal static string CurrentLabel(XElement element)
        {
            return FarmXml.Number(element, "MajorVersion", 1) + "." + FarmXml.Number(element, "MinorVersion", 0);
        }

        private static string CurrentContentName(XElement element)
        {
            return element.Element("Draft") != null ? "Draft" : "Content";
        }

        /// <summary>
        /// New content of a checked-out file waits for CheckIn; otherwise it is a new version at once.
        /// </summary>
        internal static void SetContent(XElement element, byte[] data)
        {
            if (FarmXml.Flag(element, "CheckedOut"))
            {
                FarmXml.WriteContent(element, "Draft", data);
            }
            else
            {
                Commit(element, data);
            }
        }

        private static void Commit(XElement element, byte[] data)
        {
            int currentId = FarmXml.VersionId(CurrentLabel(element));
            XElement old = new XElement("Version",
                new XAttribute("Label", CurrentLabel(element)),
                new XAttribute("Created", FarmXml.FormatTime(FarmXml.Time(element, "TimeLastModified"))));
            string modifiedBy = FarmXml.Text(element, "ModifiedBy", null);
            if (modifiedBy != null)
            {
                old.SetAttributeValue("CreatedBy", modifiedBy);
            }
            FarmXml.WriteContent(old, "Content", FarmXml.ReadContent(element, "Content"));

            XElement before = element.Elements("Version").FirstOrDefault(v => FarmXml.VersionId(FarmXml.Text(v, "Label")) > currentId);
            if (before != null)
            {
                before.AddBeforeSelf(old);
            }
            else
            {
                element.Add(old);
            }

            FarmXml.WriteContent(element, "Content", data);
            element.SetAttributeValue("MinorVersion", FarmXml.Number(element, "MinorVersion", 0) + 1);
            string now = FarmXml.Now();
            element.SetAttributeValue("TimeLastModified", now);
            FarmXml.WebOf(element).SetAttributeValue("LastItemModifiedDate", now);
        }
    }

    /// <summary>
    /// A file's old versions, read afresh at each call, oldest first.
    /// </summary>
    public class SPFileVersionCollection : IEnumerable<SPFileVersion>
    {
        private readonly SPFile file;

        internal SPFileVersionCollection(SPFile file)
        {
            this.file = file;
        }

        public int Count
        {
            get { return FarmStore.Read(() => Elements().Count); }
        }

        public SPFileVersion this[int index]
        {
            get { return FarmStore.Read(() => new SPFileVersion(file, Elements()[index])); }
        }

        public SPFileVersion GetVersionFromID(int versionId)
        {
            return FarmStore.Read(() =>
            {
                XElement version = Find(versionId);
                return version == null ? null : new SPFileVersion(file, version);
            });
        }

        public SPFileVersion GetVersionFromLabel(string versionLabel)
        {
            int id = FarmXml.VersionId(versionLabel);
            return id < 0 ? null : GetVersionFromID(id);
        }

        /// <summary>
        /// Puts the version's content in place as SaveBinary does.
        /// </summary>
        public void RestoreByID(int id)
        {
            FarmStore.Change(() =>
            {
                XElement version = Find(id);
                if (version == null)
                {
                    throw new SPException("Version " + FarmXml.VersionLabel(id) + " of " + file.Url + " does not exist.");
                }
                SPFile.SetContent(file.ForChange(), FarmXml.ReadContent(version, "Content"));
            });
        }

        public IEnumerator<SPFileVersion> GetEnumerator()
        {
            return FarmStore.Read(() => Elements().Select(v => new SPFileVersion(file, v)).ToList()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private List<XElement> Elements()
        {
            return file.ForRead().Elements("Version").OrderBy(v => FarmXml.VersionId(FarmXml.Text(v, "Label"))).ToList();
        }

        private XElement Find(int id)
        {
            return file.ForRead().Elements("Version").FirstOrDefault(v => FarmXml.VersionId(FarmXml.Text(v, "Label")) == id);
        }
    }

    public class SPFileVersion
    {
        private readonly SPFile file;
        private readonly FarmElement version;
        private readonly int id;

        internal SPFileVersion(SPFile file, XElement versionElement)
        {
            this.file = file;
            id = FarmXml.VersionId(FarmXml.Text(versionElement, "Label"));
            version = new FarmElement(versionElement, () =>
            {
                try
                {
                    return file.ForChange().Elements("Version").FirstOrDefault(v => FarmXml.VersionId(FarmXml.Text(v, "Label")) == id);
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// major × 512 + minor.
        /// </summary>
        public int ID
        {
            get { return id; }
        }

        public string VersionLabel
        {
            get { return FarmXml.VersionLabel(id); }
        }

        public int Size
        {
            get { return FarmStore.Read(() => (int)FarmXml.ContentLength(version.Element, "Content")); }
        }

        public DateTime Created
        {
            get { return FarmStore.Read(() => FarmXml.Time(version.Element, "Created")); }
        }

        /// <summary>
        /// Null when the version names no author; SPException when it names a user the webs don't
        /// have.
        /// </summary>
        public SPUser CreatedBy
        {
            get
            {
                return FarmStore.Read(() =>
                {
                    string login = FarmXml.Text(version.Element, "CreatedBy", null);
                    return string.IsNullOrEmpty(login) ? null : FarmXml.FindUser(file.ForRead(), login);
                });
            }
        }

        public byte[] OpenBinary()
        {
            return FarmStore.Read(() => FarmXml.ReadContent(version.Element, "Content"));
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        public void Recycle()
        {
            FarmStore.Change(() =>
            {
                if (!version.Exists)
                {
                    throw new SPException("Version " + VersionLabel + " of " + file.Url + " does not exist.");
                }
                version.Element.Remove();
            });
        }
    }

    /// <summary>
    /// A user of a web, as read when it was asked for.
    /// </summary>
    public class SPUser
    {
        private readonly string loginName;
        private readonly string sid;
        private readonly string email;
        private readonly bool isDomainGroup;
        private readonly byte[] binaryId;

        internal SPUser(XElement user)
        {
            loginName = FarmXml.Text(user, "LoginName");
            sid = FarmXml.Text(user, "Sid");
            email = FarmXml.Text(user, "Email");
            isDomainGroup = FarmXml.Flag(user, "IsDomainGroup");
            binaryId = FarmXml.BinaryId(user);
        }

        public string LoginName
        {
            get { return loginName; }
        }

        /// <summary>
        /// Empty for a user without a Windows SID.
        /// </summary>
        public string Sid
        {
            get { return sid; }
        }

        public string Email
        {
            get { return email; }
        }

        public bool IsDomainGroup
        {
            get { return isDomainGroup; }
        }

        public byte[] GetBinaryId()
        {
            return (byte[])binaryId.Clone();
        }
    }

    public class SPUserCollection : SPBaseCollection<SPUser>
    {
        internal SPUserCollection(List<SPUser> users) : base(users)
        {
        }
    }
}
