/*
 * Pairs two URL strings, web and file, in public fields that the constructor sets without checking
 * for null.
 */
using System;

namespace SOLVEREN
{
    internal class FileMetadata
    {
        public String webURL;
        public String fileURL;

        public FileMetadata(String webURL, String fileURL)
        {
            this.webURL = webURL;
            this.fileURL = fileURL;
        }
    }
}
