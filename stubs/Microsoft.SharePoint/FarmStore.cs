// Stand-in for SharePoint's server object model (no real farm here): the farm is one XML file,
// named by the environment variable SHAREPOINT_FARM. This file holds the process-wide copy of that
// document, the lock around it, and helpers that read and write its elements.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// One farm document per process. Every read and every change runs under Sync; a change saves
    /// the whole document before the lock is released, so no thread's change is lost. The document
    /// is loaded again only when the file on disk changed from outside (time or length differ).
    /// </summary>
    internal static class FarmStore
    {
        internal const string PathVariable = "SHAREPOINT_FARM";

        internal static readonly object Sync = new object();

        private static string loadedPath;
        private static DateTime loadedWriteTime;
        private static long loadedLength;
        private static XDocument document;
        private static Dictionary<Guid, XElement> elementsById = new Dictionary<Guid, XElement>();
        private static int generation;

        internal static XDocument Document
        {
            get { return document; }
        }

        /// <summary>
        /// Raised at each load, so objects holding elements of an older document look them up again.
        /// </summary>
        internal static int Generation
        {
            get { return generation; }
        }

        private static string ConfiguredPath()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
        }

        /// <summary>
        /// False while the variable is unset or its file is missing; otherwise the document is
        /// current when this returns true.
        /// </summary>
        internal static bool IsPresent()
        {
            lock (Sync)
            {
                string path = ConfiguredPath();
                if (path == null || !File.Exists(path))
                {
                    return false;
                }
                Refresh(path);
                return true;
            }
        }

        internal static T Read<T>(Func<T> read)
        {
            lock (Sync)
            {
                Open();
                return read();
            }
        }

        /// <summary>
        /// Runs the change on the current document and saves it. A change that throws leaves the
        /// file as it was, and the document is loaded again from it at the next access.
        /// </summary>
        internal static void Change(Action change)
        {
            lock (Sync)
            {
                Open();
                try
                {
                    change();
                }
                catch
                {
                    document = null;
                    throw;
                }
                Save();
            }
        }

        internal static XElement FindById(Guid id)
        {
            XElement element;
            if (elementsById.TryGetValue(id, out element) && element.Document == document)
            {
                return element;
            }
            return null;
        }

        private static void Open()
        {
            string path = ConfiguredPath();
            if (path == null)
            {
                throw new FileNotFoundException("There is no SharePoint farm: the environment variable " + PathVariable + " is not set.");
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("There is no SharePoint farm: the farm file " + path + " does not exist.", path);
            }
            Refresh(path);
        }

        private static void Refresh(string path)
        {
            FileInfo info = new FileInfo(path);
            if (document != null && path == loadedPath && info.LastWriteTimeUtc == loadedWriteTime && info.Length == loadedLength)
            {
                return;
            }

            XDocument loaded;
            try
            {
                loaded = XDocument.Load(path);
            }
            catch (XmlException e)
            {
                throw new SPException("The farm file " + path + " is not valid XML: " + e.Message, e);
            }
            if (loaded.Root == null || loaded.Root.Name.LocalName != "Farm")
            {
                throw new SPException("The farm file " + path + " has no Farm root element.");
            }

            Dictionary<Guid, XElement> ids = new Dictionary<Guid, XElement>();
            foreach (XElement element in loaded.Descendants())
            {
                Guid id;
                XAttribute attribute = element.Attribute("Id");
                if (attribute != null && Guid.TryParse(attribute.Value, out id) && !ids.ContainsKey(id))
                {
                    ids.Add(id, element);
                }
            }

            document = loaded;
            elementsById = ids;
            loadedPath = path;
            loadedWriteTime = info.LastWriteTimeUtc;
            loadedLength = info.Length;
            generation++;
        }

        /// <summary>
        /// Writes a temporary file beside the farm file and puts it in place, so another reader
        /// never sees half a farm.
        /// </summary>
        private static void Save()
        {
            string temp = loadedPath + "." + Process.GetCurrentProcess().Id + ".tmp";
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineHandling = NewLineHandling.Entitize,
                Encoding = new UTF8Encoding(false),
            };
            using (XmlWriter writer = XmlWriter.Create(temp, settings))
            {
                document.Save(writer);
            }
            File.Replace(temp, loadedPath, null);

            FileInfo info = new FileInfo(loadedPath);
            loadedWriteTime = info.LastWriteTimeUtc;
            loadedLength = info.Length;
        }
    }

    /// <summary>
    /// An element of the farm document held by an object of the model. After a reload it is looked
    /// up again in the new document; once removed, the last element seen is still there to read.
    /// Use only under FarmStore.Sync.
    /// </summary>
    internal sealed class FarmElement
    {
        private readonly Func<XElement> locate;
        private XElement element;
        private int generation;

        internal FarmElement(XElement element, Func<XElement> locate)
        {
            this.element = element;
            this.locate = locate;
            generation = FarmStore.Generation;
        }

        internal static FarmElement ById(XElement element)
        {
            Guid id = FarmXml.IdOf(element);
            return new FarmElement(element, () => FarmStore.FindById(id));
        }

        internal XElement Element
        {
            get
            {
                if (generation != FarmStore.Generation)
                {
                    XElement found = locate();
                    if (found != null)
                    {
                        element = found;
                    }
                    generation = FarmStore.Generation;
                }
                return element;
            }
        }

        internal bool Exists
        {
            get
            {
                XElement current = Element;
                return current != null && current.Document == FarmStore.Document;
            }
        }
    }

    /// <summary>
    /// Reading and writing the farm document's attributes, contents and URLs.
    /// </summary>
    internal static class FarmXml
    {
        internal const int MaxMinorVersion = 512;

        internal static string Text(XElement element, string name, string fallback = "")
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? fallback : attribute.Value;
        }

        internal static bool Flag(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute != null && XmlConvert.ToBoolean(attribute.Value.Trim().ToLowerInvariant());
        }

        internal static int Number(XElement element, string name, int fallback = 0)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? fallback : int.Parse(attribute.Value, CultureInfo.InvariantCulture);
        }

        internal static Guid IdOf(XElement element)
        {
            Guid id;
            string text = Text(element, "Id", null);
            if (text == null || !Guid.TryParse(text, out id))
            {
                throw new SPException("The farm file's " + element.Name.LocalName + " element " + Text(element, "Url", Text(element, "Name")) + " has no valid Id.");
            }
            return id;
        }

        /// <summary>
        /// Times are kept in UTC, written as 2024-03-01T09:30:00Z.
        /// </summary>
        internal static DateTime Time(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null)
            {
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }
            return DateTime.Parse(attribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        internal static string FormatTime(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        internal static string Now()
        {
            return FormatTime(DateTime.UtcNow);
        }

        /// <summary>
        /// A content element holds UTF-8 text, or base64 when its Encoding attribute says so. A
        /// missing element is empty content.
        /// </summary>
        internal static byte[] ReadContent(XElement owner, string name)
        {
            XElement content = owner.Element(name);
            if (content == null)
            {
                return new byte[0];
            }
            if (Text(content, "Encoding").Equals("base64", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.FromBase64String(content.Value);
            }
            return Encoding.UTF8.GetBytes(content.Value);
        }

        internal static long ContentLength(XElement owner, string name)
        {
            XElement content = owner.Element(name);
            if (content == null)
            {
                return 0;
            }
            if (Text(content, "Encoding").Equals("base64", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.FromBase64String(content.Value).Length;
            }
            return Encoding.UTF8.GetByteCount(content.Value);
        }

        /// <summary>
        /// Bytes that are valid UTF-8 text the XML can carry are kept as text, others as base64.
        /// </summary>
        internal static void WriteContent(XElement owner, string name, byte[] data)
        {
            XElement content = new XElement(name);
            string text = AsXmlText(data);
            if (text != null)
            {
                content.Value = text;
            }
            else
            {
                content.SetAttributeValue("Encoding", "base64");
                content.Value = Convert.ToBase64String(data);
            }

            XElement old = owner.Element(name);
            if (old != null)
            {
                old.ReplaceWith(content);
            }
            else
            {
                owner.AddFirst(content);
            }
        }

        private static string AsXmlText(byte[] data)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(data);
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (text.Length > 0 && (text[0] == '\uFEFF' || text.Trim().Length == 0))
            {
                return null;
            }
            try
            {
                XmlConvert.VerifyXmlChars(text);
            }
            catch (XmlException)
            {
                return null;
            }
            return text;
        }

        internal static int VersionId(string label)
        {
            int major;
            int minor;
            string[] parts = (label ?? "").Split('.');
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)
                || minor >= MaxMinorVersion)
            {
                return -1;
            }
            return major * MaxMinorVersion + minor;
        }

        internal static string VersionLabel(int id)
        {
            return (id / MaxMinorVersion).ToString(CultureInfo.InvariantCulture) + "." + (id % MaxMinorVersion).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// scheme://authority/decoded/path without a trailing slash; throws UriFormatException for
        /// a URL that is not absolute.
        /// </summary>
        internal static string UrlKey(string url)
        {
            Uri uri = new Uri(url, UriKind.Absolute);
            return uri.Scheme + "://" + uri.Authority + Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        }

        /// <summary>
        /// True when the URL is the base or lies below it, compared without case on path-segment
        /// boundaries.
        /// </summary>
        internal static bool IsWithin(string urlKey, string baseKey)
        {
            return urlKey.Equals(baseKey, StringComparison.OrdinalIgnoreCase)
                || urlKey.StartsWith(baseKey + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static string UrlOf(XElement element)
        {
            return Text(element, "Url").TrimEnd('/');
        }

        internal static XElement WebOf(XElement element)
        {
            return element.AncestorsAndSelf("Web").FirstOrDefault();
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when the web or site, or a web above it, is marked
        /// Denied.
        /// </summary>
        internal static void CheckAccess(XElement webOrSite)
        {
            foreach (XElement element in webOrSite.AncestorsAndSelf())
            {
                if ((element.Name == "Web" || element.Name == "Site") && Flag(element, "Denied"))
                {
                    throw new UnauthorizedAccessException("Access denied to " + UrlOf(webOrSite) + ".");
                }
            }
        }

        /// <summary>
        /// Web-relative path: the folder names below the web and the file's or folder's name.
        /// </summary>
        internal static string RelativePath(XElement element)
        {
            List<string> names = new List<string>();
            for (XElement current = element; current != null && current.Name != "Web"; current = current.Parent)
            {
                names.Insert(0, Text(current, "Name"));
            }
            return string.Join("/", names);
        }

        internal static XElement FindFolder(XElement web, string relativePath)
        {
            XElement current = web;
            foreach (string name in relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (current == null)
                {
                    return null;
                }
                current = Named(current.Elements("Folder"), name);
            }
            return current;
        }

        internal static XElement FindFile(XElement web, string relativePath)
        {
            string[] names = relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0)
            {
                return null;
            }
            XElement folder = FindFolder(web, string.Join("/", names, 0, names.Length - 1));
            return folder == null ? null : Named(folder.Elements("File"), names[names.Length - 1]);
        }

        private static XElement Named(IEnumerable<XElement> elements, string name)
        {
            return elements.FirstOrDefault(e => Text(e, "Name").Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The user with this login on the web or a web above it. A login that names nobody throws
        /// SPException, as SharePoint does for a user it no longer knows.
        /// </summary>
        internal static SPUser FindUser(XElement from, string login)
        {
            foreach (XElement web in from.AncestorsAndSelf("Web"))
            {
                foreach (XElement user in web.Elements("User"))
                {
                    if (Text(user, "LoginName").Equals(login, StringComparison.OrdinalIgnoreCase))
                    {
                        return new SPUser(user);
                    }
                }
            }
            throw new SPException("User cannot be found: " + login);
        }

        /// <summary>
        /// BinaryId as hex, else BinaryIdText as UTF-8 text, else the binary form of the Sid.
        /// </summary>
        internal static byte[] BinaryId(XElement user)
        {
            string hex = Text(user, "BinaryId", null);
            if (hex != null)
            {
                hex = hex.Replace("-", "").Replace(" ", "");
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                return bytes;
            }
            string text = Text(user, "BinaryIdText", null);
            if (text != null)
            {
                return Encoding.UTF8.GetBytes(text);
            }
            string sid = Text(user, "Sid");
            if (sid.Length > 0)
            {
                SecurityIdentifier identifier = new SecurityIdentifier(sid);
                byte[] bytes = new byte[identifier.BinaryLength];
                identifier.GetBinaryForm(bytes, 0);
                return bytes;
            }
            return new byte[0];
        }
    }
}
