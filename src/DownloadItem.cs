namespace PerceptionInstaller
{
    /// <summary>
    /// One file fetched from the CDN. Size 0 and a null SHA-256 mean the source pins neither, so
    /// the downloader checks the length the server announced instead.
    /// </summary>
    internal sealed class DownloadItem
    {
        internal readonly string Name;
        internal readonly string FileName;
        internal readonly string Address;
        internal readonly long Size;
        internal readonly string Sha256;

        internal DownloadItem(string name, string fileName, string address, long size, string sha256)
        {
            Name = name;
            FileName = fileName;
            Address = address;
            Size = size;
            Sha256 = sha256;
        }
    }
}
