/*
 * One stored version of a file, holding a back reference to its FileMetadataSql and the version's
 * own metadata.
 */
using System;

namespace SOLVEREN
{
    class FileVersionMetadataSql
    {
        static internal readonly int MAX_MINORVERSION = 512;

        public FileMetadataSql file;
        public int uiVersion;
        public int internalVersion;
        public DateTime timeCreated;
        public long flags;
        public long size;
        public string createdBy;

        public FileVersionMetadataSql(FileMetadataSql file, int uiVersion, int internalVersion, DateTime timeCreated, long flags, long size, string createdBy)
        {
            this.file = file;
            this.uiVersion = uiVersion;
            this.internalVersion = internalVersion;
            this.timeCreated = timeCreated;
            this.flags = flags;
            this.size = size;
            this.createdBy = createdBy;
        }

        public string VersionLabel()
        {
            // Uses the same split as the parent file: 513 gives "1.1".
            return (uiVersion / MAX_MINORVERSION).ToString() + "." + (uiVersion % MAX_MINORVERSION).ToString();
        }

        public Microsoft.SharePoint.SPFileVersion GetSPFileVersion()
        {
            // This goes through the parent's cached SPFile, so it opens the parent's site and web
            // if they are not open yet. They stay open until the parent is disposed. uiVersion is
            // passed as the version ID.
            return file.GetSPFile().Versions.GetVersionFromID(uiVersion);
        }
    }
}
