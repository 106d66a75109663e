/*
 * Carries messages between updater instances over the hub. MessageKind chooses which payload a
 * receiver reads: the resolver in poHubServer reads DownloadInfo for DownloadProduct,
 * InstallationInfo for InstallProduct, ServerConfigInfos for Configuration and CommandInfo for
 * ExecuteCommand. Owner identifies the sender, and receivers compare its IP address with their own
 * to skip their own broadcasts. The collection and command members start as empty instances, so a
 * freshly built message never holds null for them.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using System;
using System.Collections.Generic;

namespace Calnenia.Updater.Libs.Server
{
    public class HubMessage
    {
        /// <summary>
        /// Receivers skip a message whose owner address matches their own. An ExecuteCommand
        /// message is acted on only when Owner is null.
        /// </summary>
        public HubRegistration Owner { get; set; }
        public MessageKindEnum MessageKind { get; set; }
        public DownloadInfo DownloadInfo { get; set; }
        public List<VersionInfo> ProductVersionInfos { get; set; }=new List<VersionInfo>();
        public InstallationInfo InstallationInfo { get; set; }
        public List<ConfigurationInfo> ServerConfigInfos { get; set; } = new List<ConfigurationInfo>();
        public ExecuteCommandInfo CommandInfo { get; set; } = new ExecuteCommandInfo();
        public Dictionary<string,object> Args { get; set; } = new Dictionary<string, object>();
    }

    [Serializable()]
    public class ConfigurationInfo {
        public string WorkAreaID { get; set; }
        public string WorkAreaAlias { get; set; }
        public string ServerRepositoryAlias { get; set; }
        public TimeSettings RepTimeSettings { get; set; }
        
    }
    [Serializable()]
    public class DownloadInfo
    {
        public string ServerRepAlias { get; set; }
        public ProductClassificationEnum ProductClassification { get; set; }
        /// <summary>
        /// The work areas the download is meant for; one download can serve several of them.
        /// </summary>
        public List<string> WorkAreaIDs { get; set; }=new List<string>();
        public string ProductName { get; set; }
        public string Version { get; set; }
        public FTPConnectionInfo ConnectionInfo { get; set; }= new FTPConnectionInfo();
        public TimeSettings TimeSettings { get; set; }= new TimeSettings();
    }

    public class VersionInfo
    {
        public string WorkAreaID { get; set; }
        public string ProductName { get; set; }
        public string Version { get; set; }
        public ProductClassificationEnum? ProductClassification { get; set; }
        public DownloadInfo DownloadInfo { get; set; }
        public InstallationInfo InstallationInfo { get; set; }
    }

    public class InstallationInfo
    {
        public string ProductName { get; set; }
        public string Version { get; set; }
        public ProductClassificationEnum ProductClassification { get; set; }
        /// <summary>
        /// The work areas to install into, read by InstallProductByWorkArea.
        /// </summary>
        public List<string> WorkAreaIDs { get; set; }=new List<string>();
    }

    public class ExecuteCommandInfo
    {
        public string Command { get; set; }
        public object[] Arguments { get; set; }
    }
}
