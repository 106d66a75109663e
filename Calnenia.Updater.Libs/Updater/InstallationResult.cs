using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;

namespace Calnenia.Updater.Libs.Updater
{
    /// <summary>
    /// Result of the install worker: its messages, and the repository and version it installed.
    /// </summary>
    public class InstallationResult
    {
        public MessageLogger Logger { get; set; }
        public SetupRepository Repository { get; set; }
        public string Version { get; set; }
    }
}
