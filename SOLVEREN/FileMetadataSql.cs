/*
 * Describes one stored file by its Guid and the metadata from its row. An object built from only
 * an Id can be completed later with FillData. The version list is loaded lazily through
 * SqlUtil.LoadFileVersions. GetSPFile opens a SharePoint file from path and Id and caches it. The
 * SPSite and SPWeb that GetSPFile opens stay open until Dispose.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint;

namespace SOLVEREN
{
    class FileMetadataSql : IDisposable
    {
        /// <summary>
        /// uiVersion packs major and minor as major*512 + minor. FileVersionMetadataSql uses the
        /// same value and the same formula.
        /// </summary>
        static readonly int MAX_MINORVERSION = 512;

        SPFile spFile = null;
        SPSite spSite = null;
        SPWeb spWeb = null;

        public Guid Id;
        public Guid dbId;
        public string path;
        public string name;
        public int uiVersion;
        public int internalVersion;
        public long size;
        public long flags;
        public DateTime timeLastModified;
        public byte setupPathVersion;
        public string setupPath;
        public string modifiedBy;

        List<FileVersionMetadataSql> versions = null;
        public List<FileVersionMetadataSql> Versions
        {
            get
            {
                // The getter returns whatever the field holds after the call. If the loader does
                // not assign it through the setter, the result is null and every later read calls
                // the loader again.
                if (versions == null)
                    SqlUtil.LoadFileVersions(this);
                return versions;
            }
            set
            {
                versions = value;
            }
        }

        public FileMetadataSql(Guid Id)
        {
            this.Id = Id;
        }

        public FileMetadataSql(Guid Id, Guid dbId, string path, string name, int uiVersion, int internalVersion, long size, long flags, DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
        {
            this.Id = Id;
            this.dbId = dbId;
            this.path = path;
            this.name = name;
            this.uiVersion = uiVersion;
            this.internalVersion = internalVersion;
            this.size = size;
            this.flags = flags;
            this.timeLastModified = timeLastModified;
            this.setupPathVersion = setupPathVersion;
            this.setupPath = setupPath;
            this.modifiedBy = modifiedBy;
        }

        public void FillData(Guid dbId, string path, string name, int uiVersion, int internalVersion, long size, long flags, DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
        {
            this.dbId = dbId;
            this.path = path;
            this.name = name;
            this.uiVersion = uiVersion;
            this.internalVersion = internalVersion;
            this.size = size;
            this.flags = flags;
            this.timeLastModified = timeLastModified;
            this.setupPathVersion = setupPathVersion;
            this.setupPath = setupPath;
            this.modifiedBy = modifiedBy;
        }

        public string VersionLabel()
        {
            // For example, uiVersion 1025 gives 1025/512 = 2 and 1025%512 = 1, so the label is
            // "2.1"; 512 gives "1.0".
            return (uiVersion / MAX_MINORVERSION).ToString() + "." + (uiVersion % MAX_MINORVERSION).ToString();
        }

        /// <summary>
        /// Opens the site from path, takes its web with OpenWeb(), then looks the file up by Id.
        /// Path must therefore be a URL that SPSite accepts.
        /// </summary>
        public Microsoft.SharePoint.SPFile GetSPFile()
        {
            // The site and web stay open as long as the cached SPFile, until Dispose.
            if (spFile == null)
            {
                // The ?? keeps a site or web already opened by an earlier call that failed
                // partway, so a retry reuses it and Dispose still releases it.
                spSite = spSite ?? new SPSite(path);
                spWeb = spWeb ?? spSite.OpenWeb();
                spFile = spWeb.GetFile(Id);
            }
            return spFile;
        }

        /// <summary>
        /// The web is disposed before the site that opened it. Either may be null if GetSPFile
        /// never ran.
        /// </summary>
        public void Dispose()
        {
            spWeb?.Dispose();
            spSite?.Dispose();
        }
    }
}
