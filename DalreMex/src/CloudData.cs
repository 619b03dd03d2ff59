/*
 * Holds one cloud file's listing fields (signature, MD5, name, size) together with the local
 * download state that CloudHelper2 updates as it downloads and unpacks the file.
 */
namespace DalreMex
{
    public class CloudData
    {
        public string Signature { get; set; }
        public string MD5 { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public long DownloadedBites { get; set; }
        public string LocalTempFile { get; set; }
        public bool Downloaded { get; set; }
        public bool Unzipped { get; set; }
    }
}
