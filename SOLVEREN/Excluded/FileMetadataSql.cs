using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace SOLVEREN
{
    /* Contains metadata of files from SP databases */
    class FileMetadataSql
    {
        SPFile spFile;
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

        /// <summary>
        /// Null means not loaded yet; the getter fills it on first access.
        /// </summary>
        List<FileVersionMetadataSql> versions;
        public List<FileVersionMetadataSql> Versions
        {
            set { this.versions = value; }
            get
            {
                // Relies on SqlUtil.LoadFileVersions to set Versions; if it leaves the list null,
                // every access reloads it.
                if (this.versions == null)
                {
                    SqlUtil.LoadFileVersions(this);
                }
                return this.versions;
            }
        }

        /// <summary>
        /// Only the Id is set; FillData supplies the rest later.
        /// </summary>
        public FileMetadataSql(Guid Id)
        {
            this.Id = Id;
        }

        public FileMetadataSql(Guid Id, Guid dbId, string path, string name, int uiVersion, int internalVersion, long size,
            long flags, DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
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

        public void FillData(Guid dbId, string path, string name, int uiVersion, int internalVersion, long size,
            long flags, DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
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

        /// <summary>
        /// The UI version stores major * 512 + minor. Example: 1027 gives "2.3".
        /// </summary>
        private static readonly int MAX_MINORVERSION = 512;
        public string VersionLabel()
        {
            return (uiVersion / MAX_MINORVERSION).ToString() + "." + (uiVersion % MAX_MINORVERSION).ToString();
        }
        public SPFile GetSPFile()
        {
            // The SPFile is cached after the first call, while site and web are disposed once this
            // method returns.
            if (spFile == null)
            {
                using (SPSite site = new SPSite(this.path))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        this.spFile = web.GetFile(this.Id);
                    }
                }
            }
            return this.spFile;
        }
    }

}
