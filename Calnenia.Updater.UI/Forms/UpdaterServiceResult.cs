/*
 * Plain data for one server connection: address, nullable port, machine name and hub URL.
 */
namespace Calnenia.Updater.UI.Forms
{
    internal class UpdaterServiceResult
    {
        public string IPAddress { get; set; }
        public int? Port { get; set; }
        public string MachineName { get; set; }
        public string HubUrl { get; set; }
    }
}
