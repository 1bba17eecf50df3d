namespace SOLVEREN
{
    // object for between process communication which represents modified document in OnDemand 
    // objekt pro komunikaci jednotlivych prvku (webu ci site+doc+version), ktere byly v OnDemand modifikovany a je treba to ulozit na disk
    internal class FileMetadata
    {
        /// <summary>
        /// Absolute URL of the web; fileURL is relative to it.
        /// </summary>
        public string webURL; // targeted Web // cilovy web
        public string fileURL; // relative from web // relativne k webu

        public FileMetadata(string webURL, string fileURL)
        {
            this.webURL = webURL;
            this.fileURL = fileURL;
        }

    }

}
