/*
 * Holds the updater's persisted configuration and keeps it in step with the disk. LoadSubSystems
 * merges registry work areas and adds the built-in updater repository if it is missing, and
 * RefreshRepository then scans each repository folder for its newest executable. In client mode,
 * SaveSubSystems makes one repository per work area and drops the others; in every mode it gives
 * each repository a folder. LoadClone stores a deep copy made by Copy, which FieldIsModified and
 * GetOriginalValue compare against, so it has to run before them. The remaining classes are
 * settings and record types for connections, pending installations and downloads, hub clients and
 * work areas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;

namespace Calnenia.Updater.Libs.Configuration
{
    [Serializable]
    public class UpdaterConfiguration
    {
        #region General

        [XmlElement]
        public UpdaterSettings Settings { get; set; } = new UpdaterSettings();

        [XmlArray]
        public List<ClientConnection> ClientConnections { get; set; } = new List<ClientConnection>();

        [XmlArray]
        public List<SetupRepository> Repositories { get; set; } = new List<SetupRepository>();

        /// <summary>
        /// WorkAreas and WorkAreaBindings have no setter, so code changes their contents with
        /// Clear, Add and RemoveAll instead of assigning new lists.
        /// </summary>
        [XmlArray]
        public WorkAreasCollection WorkAreas { get; } = new WorkAreasCollection();

        [XmlArray]
        public WorkAreaBindingsList WorkAreaBindings { get; } = new WorkAreaBindingsList();

        /// <summary>
        /// Returns the first connection flagged Active, or null when none is; any further active
        /// entries are ignored.
        /// </summary>
        public ClientConnection GetActiveConnection()
        {
            return ClientConnections.FirstOrDefault(x => x.Active);
        }

        /// <summary>
        /// Deep copy taken by LoadClone. It stays null until then, and FieldIsModified and
        /// GetOriginalValue both read it.
        /// </summary>
        UpdaterConfiguration _ConfigSnapshot;

        private static List<Tuple<string, string, string>> GetLastProdVersions(string path)
        {
            DirectoryInfo repPath = new DirectoryInfo(path);

            if (!repPath.Exists)
                repPath.Create();

            var allFiles =
                (from file in repPath.GetFiles("*.exe", SearchOption.AllDirectories).ToList()
                    select new Tuple<string, Version, string>(FileVersionInfo.GetVersionInfo(file.FullName).ProductName, Helper.ParseVersion(FileVersionInfo.GetVersionInfo(file.FullName)?.ProductVersion), file.FullName)).ToList();

            // The groups keep the order in which each product name first appears among the files
            // found.
            var files = allFiles.GroupBy(x => x.Item1);

            List<Tuple<string, string, string>> result = new List<Tuple<string, string, string>>();

            foreach (var productFiles in files)
            {
                List<Version> versions = productFiles.Select(x => x.Item2).ToList();
                // Sort uses Version comparison, so the last element is the highest version.
                versions.Sort();

                var lastVersion = versions.LastOrDefault().ToString();

                // The path is found by matching the version text, so when several files share the
                // highest version the first one found is taken.
                var filePath = productFiles.FirstOrDefault(x => x.Item2.ToString() == lastVersion)?.Item3;

                result.Add(new Tuple<string, string, string>(productFiles.Key, lastVersion, filePath));
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the updater repository had to be added; refreshing repositories
        /// does not count as a change. With no repository root configured it does nothing and
        /// returns false.
        /// </summary>
        public bool LoadRepositories()
        {
            if (String.IsNullOrEmpty(UpdaterConfigFactory.Instance.RepositoryRootPath))
                return false;

            var repositoriesFolder = new DirectoryInfo(UpdaterConfigFactory.Instance.RepositoryRootPath);

            if (!repositoriesFolder.Exists)
                repositoriesFolder.Create();

            var result = false;

            // The updater's own repository is recognised by its Updater classification, not by its
            // alias, so it is added at most once. Its alias matches the Self work area that
            // WorkAreasCollection.Load creates.
            if (!Repositories.Exists(x => x.Classification == ProductClassificationEnum.Updater))
            {
                Repositories.Add(new SetupRepository
                {
                    Alias = "$eUpdater",
                    LicenseKey = "000-00000-000",
                    Mode = SetupRepository.ModeEnum.DownloadAndInstall,
                    URI = UpdaterConfigFactory.Instance.UpdaterRepositoryRootPath,
                    Classification = ProductClassificationEnum.Updater,
                    ProductName = "Calnenia Updater",
                    TimeSettings = new TimeSettings()
                });

                result = true;
            }

            // This second folder is the updater repository root, which the entry added above uses
            // as its URI.
            repositoriesFolder = new DirectoryInfo(UpdaterConfigFactory.Instance.UpdaterRepositoryRootPath);

            if (!repositoriesFolder.Exists)
            {
                repositoriesFolder.Create();
                // The updater's own repository folder is hidden only when this method creates it.
                // An existing folder keeps its attributes. Refresh drops the cached "missing"
                // state, which Mono checks before setting attributes.
                repositoriesFolder.Refresh();
                repositoriesFolder.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            // Every repository, whether old or just added, is rescanned so that LastVersion and
            // LastVersionFile reflect the files on disk now.
            foreach (var rep in Repositories)
            {
                RefreshRepository(rep);
            }

            return result;
        }

        /// <summary>
        /// Discards every repository and lets LoadRepositories rebuild the list. Afterwards the
        /// list holds only the updater repository, or nothing when no repository root is set.
        /// </summary>
        public void ReloadRepositories()
        {
            Repositories.Clear();
            LoadRepositories();
        }

        /// <summary>
        /// Custom repositories get their last file from SetupRepository itself; all others take the
        /// first product group found in their folder. Only Product repositories adopt the scanned
        /// product name, and only when it is not empty. An empty folder sets LastVersion and
        /// LastVersionFile to null.
        /// </summary>
        public void RefreshRepository(SetupRepository repository)
        {
            if (repository.Classification == ProductClassificationEnum.Custom)
            {
                repository.LastVersionFile = repository.GetLastVersionFilePath();
            }
            else
            {
                var latestVersion = GetLastProdVersions(new DirectoryInfo(repository.URI).FullName).FirstOrDefault();

                if (latestVersion != null && repository.Classification == ProductClassificationEnum.Product && !String.IsNullOrEmpty(latestVersion.Item1))
                    repository.ProductName = latestVersion.Item1;

                repository.LastVersion = latestVersion?.Item2;
                repository.LastVersionFile = latestVersion?.Item3;
            }

        }

        /// <summary>
        /// The single | evaluates both sides, so repositories still load when the work-area merge
        /// has already reported a change; the result is true when either side changed something.
        /// Work-area folders are created only in client mode.
        /// </summary>
        public bool LoadSubSystems()
        {
            return WorkAreas.Load(Settings.Mode == UpdaterSettings.UpdaterModeEnum.Client) | LoadRepositories();
        }

        /// <summary>
        /// Must run before FieldIsModified or GetOriginalValue, which read the snapshot. Calling it
        /// again replaces the baseline with the current state.
        /// </summary>
        internal void LoadClone()
        {
            _ConfigSnapshot = Copy();
        }

        public void SaveSubSystems()
        {
            if (Settings.Mode == UpdaterSettings.UpdaterModeEnum.Client)
            {
                // Makes sure a repository exists for each work area alias before time settings are
                // written to it below.
                foreach (var workArea in WorkAreas)
                {
                    if (!Repositories.Exists(x => x.Alias == workArea.Alias))
                    {
                        // This binding lookup has to happen before WorkAreaBindings is cleared
                        // further down. It carries the classification of the previously bound
                        // repository over to the new one, or uses Product when there is none.
                        var prevRepAlias = WorkAreaBindings.FirstOrDefault(x => x.ClientWorkAreaID == workArea.ID)?.RepositoryAlias;
                        var previousRepository = Repositories.FirstOrDefault(x => x.Alias == prevRepAlias);

                        Repositories.Add(new SetupRepository
                        {
                            Alias = workArea.Alias,
                            Mode = SetupRepository.ModeEnum.DownloadAndInstall,
                            ProductName = workArea.ProductName,
                            Classification = previousRepository?.Classification ?? ProductClassificationEnum.Product
                        });
                    }

                    // Unless the work area overrides them, the repository takes a shallow copy of
                    // the server's repository time settings, or default settings when the server
                    // sent none.
                    if (!workArea.OverrideSrvTimeSettings && workArea.ServerConfigInfo != null)
                        Repositories.FirstOrDefault(x => x.Alias == workArea.Alias).TimeSettings = workArea.ServerConfigInfo?.RepTimeSettings?.ShallowCopy() ?? new TimeSettings();
                    
                }

                // The bindings are dropped once they have been used; nothing in this method
                // rebuilds them.
                WorkAreaBindings.Clear();

                List<string> waAliases = WorkAreas.Select(x => x.Alias).ToList();

                // Removes every repository whose alias no work area has. The updater repository is
                // kept only when a work area, such as the Self entry, shares its alias.
                Repositories.RemoveAll(x => !waAliases.Contains(x.Alias));
            }

            // In every mode, a repository without a URI gets a folder named after its alias under
            // the repository root (alias Sales becomes root\Sales), and the folder is created if
            // it is missing.
            foreach (var rep in Repositories)
            {
                if (String.IsNullOrEmpty(rep.URI))
                    rep.URI = Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, rep.Alias);

                if (!Directory.Exists(rep.URI))
                    Directory.CreateDirectory(rep.URI);
            }
        }

        /// <summary>
        /// Maps a repository to the work area of an active binding that runs on the server and has
        /// that alias. With no such binding the ID is null, and the lookup then matches only a work
        /// area whose ID is null.
        /// </summary>
        public WorkArea GetWorkAreaByRepository(SetupRepository repository)
        {
            var workAreaID = WorkAreaBindings.FirstOrDefault(x => x.RunsOnServer && x.Active && x.RepositoryAlias == repository.Alias)?.ClientWorkAreaID;

            return WorkAreas.FirstOrDefault(x => x.ID == workAreaID);
        }

        /// <summary>
        /// Creates a New UpdaterConfiguration with the same Values as the Current Object
        /// </summary>
        public UpdaterConfiguration Copy()
        {
            // A round trip through an in-memory data contract stream yields an object graph
            // separate from this one. PreserveObjectReferences keeps an object referenced from two
            // places as a single object in the copy.
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(UpdaterConfiguration), new DataContractSerializerSettings { PreserveObjectReferences = true });
                serializer.WriteObject(stream, this);
                stream.Position = 0;

                return (UpdaterConfiguration)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Finds the work area with the same ID in the snapshot and compares the named property by
        /// reflection using object.Equals. A work area absent from the snapshot counts as modified,
        /// and any graph that is not a WorkArea counts as unmodified. Example: Alias "North" in the
        /// snapshot and "South" now gives true.
        /// </summary>
        public bool FieldIsModified(object graph, string propertyName)
        {
            if (graph is WorkArea workArea)
            {
                var originalWorkArea = _ConfigSnapshot.WorkAreas.FirstOrDefault(x => x.ID == workArea.ID);

                return (originalWorkArea == null || !Equals(originalWorkArea.GetType().GetProperty(propertyName).GetValue(originalWorkArea, null), workArea.GetType().GetProperty(propertyName).GetValue(workArea, null)));
            }

            return false;
        }

        /// <summary>
        /// Reads the named property from the snapshot's work area with the same ID. A missing work
        /// area, an unknown property or a null value yields default(T). Otherwise the boxed value
        /// is cast, so T must match the property type, as in GetOriginalValue&lt;bool&gt;(workArea,
        /// "Public").
        /// </summary>
        public T GetOriginalValue<T>(object graph, string propertyName)
        {
            object originalValue = null;

            if (graph is WorkArea workArea)
            {
                var originalWorkArea = _ConfigSnapshot.WorkAreas.FirstOrDefault(x => x.ID == workArea.ID);

                originalValue = originalWorkArea?.GetType().GetProperty(propertyName)?.GetValue(originalWorkArea, null);
            }

            if (originalValue == null)
                return default(T);

            return (T)originalValue;
        }

        #endregion

    }

    [Serializable]
    public class ProcessesConfiguration
    {
        [XmlArray]
        public List<PendingInstallation> ClientPendingInstallations { get; set; } = new List<PendingInstallation>();

        [XmlArray]
        public List<PendingDownload> PendingDownloads { get; set; } = new List<PendingDownload>();
    }

    [Serializable]
    public class UpdaterSettings
    {
        /// <summary>
        /// Default server ports; 9103 to 9107 is the file server's passive port range.
        /// </summary>
        public const int HUBSERVER_DEF_PORT = 9100;
        public const int FILESERVER_DEF_PORT = 9102;
        public const int FS_PASV_DEF_FROM_PORT = 9103;
        public const int FS_PASV_DEF_TO_PORT = 9107;

        [XmlElement]
        public bool FirstRun { get; set; } = true;

        [XmlElement]
        public UpdaterModeEnum Mode { get; set; }

        [XmlElement]
        public string HubServerAddress { get; set; }

        [XmlElement]
        public string IPAddress { get; set; }

        [XmlElement]
        public string ExternalAddress { get; set; }

        [XmlElement]
        public int? HubServerPort { get; set; }

        [XmlElement]
        public int? FileServerPort { get; set; }

        /// <summary>
        /// UdpPort and ServicePort start from listener constants, and ApplyDefaultValues never
        /// changes UdpPort in any mode.
        /// </summary>
        [XmlElement]
        public int? UdpPort { get; set; } = UDPListener.LISTEN_PORT;

        [XmlElement]
        public int? ServicePort { get; set; } = Server.UpdaterServiceSetup.LISTEN_PORT;

        [XmlElement]
        public int? FileServerFromPort { get; set; }

        [XmlElement]
        public int? FileServerToPort { get; set; }

        [XmlElement]
        public bool EnableAutoDownloads { get; set; }

        /// <summary>
        /// Address of the cloud update service; empty means no cloud checks.
        /// </summary>
        [XmlElement]
        public string CloudServerUrl { get; set; }

        /// <summary>
        /// Fills in the settings that depend on the mode. Every mode except Standalone records the
        /// local IP address. Server gets fixed ports: hub 9100, service 9101, file server 9102 and
        /// the passive range 9103 to 9107. Standalone and Client clear all server ports and the
        /// external address. Undefined only sets the IP address and leaves the ports as they are.
        /// </summary>
        public void ApplyDefaultValues()
        {
            if (Mode != UpdaterModeEnum.Standalone)
                IPAddress = Helper.GetLocalIPAddress().ToString();

            if (Mode == UpdaterModeEnum.Server)
            {
                
                HubServerPort = HUBSERVER_DEF_PORT;
                ServicePort = 9101;
                FileServerPort = FILESERVER_DEF_PORT;
                FileServerFromPort = FS_PASV_DEF_FROM_PORT;
                FileServerToPort = FS_PASV_DEF_TO_PORT;
            }
            
            if (Mode == UpdaterModeEnum.Standalone || Mode == UpdaterModeEnum.Client)
            {
                HubServerPort = null;
                ServicePort = null;
                FileServerPort = null;
                FileServerFromPort = null;
                FileServerToPort = null;
                ExternalAddress = null;
            }
        }

        public enum UpdaterModeEnum
        {
            Standalone,
            Server,
            Client,
            Undefined
        }
    }

    /// <summary>
    /// A server this client can connect to; GetActiveConnection picks the first entry marked
    /// Active.
    /// </summary>
    [Serializable]
    public class ClientConnection
    {
        [XmlElement]
        public string ServerIPAddress { get; set; }

        [XmlElement]
        public string ServerMachineName { get; set; }

        [XmlElement]
        public string HubServerUrl { get; set; }

        [XmlElement]
        public bool Active { get; set; }
    }

    [Serializable]
    public class PendingInstallation
    {
        [XmlElement]
        public string WorkAreaID { get; set; }

        [XmlElement]
        public string WorkAreaAlias { get; set; }

        [XmlElement]
        public string ProductName { get; set; }

        [XmlElement]
        public string FileURL { get; set; }

        [XmlElement]
        public string Version { get; set; }

        [XmlElement]
        public ProductClassificationEnum ProductClassification { get; set; }

        [XmlElement]
        public DownloadStatusEnum DownloadStatus { get; set; }

        [XmlElement]
        public bool Published { get; set; }

        public enum DownloadStatusEnum
        {
            NotDownloaded,
            Downloading,
            Downloaded,
            DownloadError,
            WaitToDownload
        }
    }

    [Serializable]
    public class PendingDownload
    {
        [XmlElement]
        public string WorkAreaID { get; set; }

        [XmlElement]
        public string WorkAreaAlias { get; set; }

        [XmlElement]
        public string ProductName { get; set; }

        [XmlElement]
        public string Version { get; set; }

        [XmlElement]
        public string DownloadReference { get; set; }
    }

    public class HubClient
    {
        [XmlElement]
        public string IPAddress { get; set; }

        [XmlElement]
        public string MachineName { get; set; }

        [XmlElement]
        public string HubServerUrl { get; set; }
    }

    /// <summary>
    /// An installed product location. Each new instance gets a fresh GUID as its ID, and a value
    /// set later, such as one read from the registry, replaces it. Bindings, snapshot comparison
    /// and the merge in WorkAreasCollection.Load all match work areas by ID.
    /// </summary>
    [Serializable]
    public class WorkArea
    {
        [XmlElement]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [XmlElement]
        public bool Public { get; set; } = true;

        [XmlElement]
        public OriginEnum Origin { get; set; }

        [XmlElement]
        public string Alias { get; set; }

        [XmlElement]
        public string ProductName { get; set; }

        [XmlElement]
        public string Version { get; set; }

        [XmlElement]
        public bool IsCustom { get; set; }

        [XmlElement]
        public string URI { get; set; }

        /// <summary>
        /// When false, SaveSubSystems copies the server's repository time settings onto the
        /// repository for this work area.
        /// </summary>
        [XmlElement]
        public bool OverrideSrvTimeSettings { get; set; }

        /// <summary>
        /// Setup entries mirror registry keys and are removed when their key disappears. A User
        /// entry turns into Setup when a registry entry has the same URI. Self is the updater's own
        /// entry, created by Load.
        /// </summary>
        public enum OriginEnum
        {
            Setup,
            User,
            Self
        }

        /// <summary>
        /// SaveSubSystems reads RepTimeSettings from this object; when it is null, the repository's
        /// time settings are left untouched.
        /// </summary>
        public Server.ConfigurationInfo ServerConfigInfo { get; set; }
    }
}
