using Calnenia.Updater.Libs.Server;

namespace Calnenia.Updater.Libs.Classes
{
    /// <summary>
    /// The callbacks the engine invokes by name, through the pipe, on the UI that owns the pipe
    /// client.
    /// </summary>
    public interface ICommunicationService
    {
        void NotifyConnectionStatus(bool connected, MessageLogger logger);
        void RefreshRegistrationStatus(HubRegistration registration, bool online);
        void NotifyBeginDownload(string workAreaAlias, string productName);
        void ReportDownloadProgress(int progress, string productName);
        void NotifyBeginInstall(string workAreaAlias, string productName);
        void ReportInstallationProgress(int progress, string productName, string workAreaURI);
        void ShowLoggerMessages(MessageLogger logger);
        void RefreshClientDatasources();
        void NotifyNewVersionExists(string repositoryAlias, string productName);
        void NotifyNewVersionDownloaded(string repositoryAlias, string productName);
    }
}
