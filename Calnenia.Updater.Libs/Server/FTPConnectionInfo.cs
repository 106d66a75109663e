using System;

namespace Calnenia.Updater.Libs.Server
{
    /// <summary>
    /// Where a client fetches a published file: the server's file server and the file's path on it.
    /// </summary>
    [Serializable]
    public class FTPConnectionInfo
    {
        public string Host { get; set; }
        public int? Port { get; set; }
        public string SecretKey { get; set; }
        public string DownloadUrl { get; set; }
    }
}
