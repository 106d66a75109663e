/*
 * Records the service's UI callbacks as strings for tests to assert on. Each entry is the method
 * name followed by the arguments a test matches, such as "NotifyBeginInstall ShopWA" or
 * "ReportInstallationProgress 100". Product names are left out of the entries. Loggers appear
 * through their ToString.
 */
using System.Collections.Concurrent;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Server;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// Owner of the test's pipe client: records each callback the service invokes on the UI.
    /// </summary>
    public class UiRecorder : ICommunicationService
    {
        /// <summary>
        /// Tests poll this queue with WaitFor on their own thread while callbacks are enqueued on
        /// another. Enumerating a ConcurrentQueue works on a snapshot, so reading it while entries
        /// are added does not throw.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        void Record(string call) => Calls.Enqueue(call);

        public void NotifyConnectionStatus(bool connected, MessageLogger logger) => Record($"NotifyConnectionStatus {connected} {logger}");
        /// <summary>
        /// Only the registration's machine name is recorded.
        /// </summary>
        public void RefreshRegistrationStatus(HubRegistration registration, bool online) => Record($"RefreshRegistrationStatus {registration.MachineName} {online}");
        public void NotifyBeginDownload(string workAreaAlias, string productName) => Record($"NotifyBeginDownload {workAreaAlias}");
        public void ReportDownloadProgress(int progress, string productName) => Record($"ReportDownloadProgress {progress}");
        public void NotifyBeginInstall(string workAreaAlias, string productName) => Record($"NotifyBeginInstall {workAreaAlias}");
        public void ReportInstallationProgress(int progress, string productName, string workAreaURI) => Record($"ReportInstallationProgress {progress}");
        public void ShowLoggerMessages(MessageLogger logger) => Record($"ShowLoggerMessages {logger}");
        public void RefreshClientDatasources() => Record("RefreshClientDatasources");
        public void NotifyNewVersionExists(string repositoryAlias, string productName) => Record($"NotifyNewVersionExists {repositoryAlias}");
        public void NotifyNewVersionDownloaded(string repositoryAlias, string productName) => Record($"NotifyNewVersionDownloaded {repositoryAlias}");
    }
}
