/*
 * Loads and saves two XML files kept in the application's base directory: one holds an
 * UpdaterConfiguration and the other a ProcessesConfiguration. A single shared instance is created
 * lazily, and its constructor writes a default file for whichever of the two is missing. Every
 * read and write runs inside a system-wide named mutex keyed on this class's full name, so
 * separate processes using this class take turns on both files. The public methods call each other
 * inside that mutex; a thread can acquire a mutex it already owns again, so these nested calls do
 * not block. Loading an UpdaterConfiguration also loads its subsystems and may write the file
 * straight back.
 */
namespace Calnenia.Updater.Libs.Configuration {
    using System;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    public class UpdaterConfigFactory {

        private const String _FILENAME = "eb9eb5a1-33a8-4cc3-bd71-da4de845510e";
        private const String _PROCESSESFILENAME = "749b2fc3-1dd3-4f37-b14c-e6aa41852733";
        /// <summary>
        /// Guards only the creation of the shared instance, not access to the files.
        /// </summary>
        private static Object _Lock = new object();
        private static UpdaterConfigFactory _Instance;

        public const String UPDATER_FOLDER = @"$eUpdater";
        public const String UPDATER_PRODUCT = "Calnenia Updater";
        public const String UPDATER_LICENSEKEY = "000-00000-000";

        public string Root {
            get {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }
        public string RepositoryRootPath {
            get {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repositories");
            }
        }

        public string UpdaterRepositoryRootPath {
            get {
                return Path.Combine(this.RepositoryRootPath, UPDATER_FOLDER);
            }
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from building two instances, since each
        /// construction may write files.
        /// </summary>
        public static UpdaterConfigFactory Instance {
            get {
                if (_Instance == null) {
                    lock (_Lock) {
                        if (_Instance == null) {
                            _Instance = new UpdaterConfigFactory();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Root is the base directory, so it normally exists already; writing the missing defaults
        /// here means later loads find a file from the first use on.
        /// </summary>
        public UpdaterConfigFactory() {
            if (!Directory.Exists(this.Root)) {
                Directory.CreateDirectory(this.Root);
            }
            if (!File.Exists(this.GetFileName())) {
                this.CreateAndSaveConfiguration();
            }
            if (!File.Exists(this.GetProcessesFileName())) {
                this.CreateAndSaveProcessConfig();
            }
        }

        protected String GetFileName() {
            return Path.Combine(this.Root, $"{_FILENAME}.xml");
        }
        protected String GetProcessesFileName() {
            return Path.Combine(this.Root, $"{_PROCESSESFILENAME}.xml");
        }

        /// <summary>
        /// Returns null both when the file is missing and when reading it throws; only the second
        /// case is logged.
        /// </summary>
        public UpdaterConfiguration GetConfiguration() {
            return InterprocessLock<UpdaterConfiguration>(this.GetType().FullName, delegate () {
                UpdaterConfiguration config;
                try {
                    String serializedFile = this.GetFileName();

                    if (File.Exists(serializedFile)) {
                        XmlSerializer serializer = new XmlSerializer(typeof(UpdaterConfiguration));
                        Boolean save = false;
                        using (StreamReader reader = new StreamReader(serializedFile)) {
                            config = (UpdaterConfiguration)serializer.Deserialize(reader);
                            // When LoadSubSystems reports true, the configuration is written back
                            // right after loading.
                            save = config.LoadSubSystems();
                            config.LoadClone();
                        }
                        // The save runs after the using block so the reader has closed the file
                        // before SaveConfiguration opens it for writing.
                        if (save) {
                            this.SaveConfiguration(config);
                        }
                        return config;
                    }
                } catch (Exception ex) {
                    Logger.Error(ex);
                    return null;
                }
                return null;
            });
        }

        /// <summary>
        /// Unlike GetConfiguration, read failures are not logged; a missing file and an unreadable
        /// one both give null.
        /// </summary>
        public ProcessesConfiguration GetProcessesConfig() {
            return InterprocessLock<ProcessesConfiguration>(this.GetType().FullName, delegate () {
                ProcessesConfiguration config;
                try {
                    String serializedFile = this.GetProcessesFileName();

                    if (File.Exists(serializedFile)) {
                        XmlSerializer serializer = new XmlSerializer(typeof(ProcessesConfiguration));
                        using (StreamReader reader = new StreamReader(serializedFile)) {
                            config = (ProcessesConfiguration)serializer.Deserialize(reader);
                        }
                        return config;
                    }
                } catch (Exception ex) {
                    return null;
                }
                return null;
            });
        }
        /// <summary>
        /// Overwrites any existing file with a fresh default UpdaterConfiguration.
        /// </summary>
        public void CreateAndSaveConfiguration() {
            InterprocessLock(this.GetType().FullName, delegate () {
                this.SaveConfiguration(new UpdaterConfiguration());
            });
        }

        public void CreateAndSaveProcessConfig() {
            InterprocessLock(this.GetType().FullName, delegate () {
                this.SaveProcessConfig(new ProcessesConfiguration());
            });
        }

        /// <summary>
        /// Only the main configuration file is removed; the processes file stays.
        /// </summary>
        public void DeleteConfiguration() {
            InterprocessLock(this.GetType().FullName, delegate () {
                String serializedFile = this.GetFileName();
                if (File.Exists(serializedFile)) {
                    File.Delete(serializedFile);
                }
            });
        }
        /// <summary>
        /// Returns defaults without writing them, both when the file is missing and when it can't
        /// be read.
        /// </summary>
        public UpdaterConfiguration GetOrCreateConfiguration() {
            return InterprocessLock(this.GetType().FullName, delegate () {
                return this.GetConfiguration() ?? new UpdaterConfiguration();
            });
        }

        public ProcessesConfiguration GetOrCreateProcessConfig() {
            return InterprocessLock(this.GetType().FullName, delegate () {
                return this.GetProcessesConfig() ?? new ProcessesConfiguration();
            });
        }

        /// <summary>
        /// Three outcomes: a loaded configuration is returned; a missing file gets defaults that
        /// are saved and returned; an existing file that failed to load raises InvalidDataException
        /// carrying its path.
        /// </summary>
        public UpdaterConfiguration GetOrCreateAndSaveConfig() {
            return InterprocessLock<UpdaterConfiguration>(this.GetType().FullName, delegate () {
                UpdaterConfiguration configuration = this.GetConfiguration();
                if (configuration != null) {
                    return configuration;
                }
                if (File.Exists(this.GetFileName())) {
                    // An existing file that can't be read is kept, not replaced with defaults
                    throw new InvalidDataException(this.GetFileName());
                }
                configuration = new UpdaterConfiguration();
                this.SaveConfiguration(configuration);
                return configuration;
            });
        }

        /// <summary>
        /// Unlike the UpdaterConfiguration version, an unreadable processes file is overwritten
        /// with defaults here.
        /// </summary>
        public ProcessesConfiguration GetOrCreateAndSaveProcessConfig() {
            return InterprocessLock(this.GetType().FullName, delegate () {
                ProcessesConfiguration configuration = this.GetProcessesConfig();
                if (configuration != null) {
                    return configuration;
                }
                configuration = new ProcessesConfiguration();
                this.SaveProcessConfig(configuration);
                return configuration;
            });
        }

        /// <summary>
        /// SaveSubSystems runs before serializing so subsystem state reaches graph first, and
        /// LoadClone runs after the write. Exceptions are not caught here and reach the caller.
        /// </summary>
        public void SaveConfiguration(UpdaterConfiguration graph) {
            InterprocessLock(this.GetType().FullName, delegate () {
                String saveTo = this.GetFileName();
                graph.SaveSubSystems();
                XmlSerializer serializer = new XmlSerializer(typeof(UpdaterConfiguration));
                using (StreamWriter writer = new StreamWriter(saveTo)) {
                    serializer.Serialize(writer, graph);
                }
                graph.LoadClone();
            });
        }

        public void SaveProcessConfig(ProcessesConfiguration graph) {
            InterprocessLock(this.GetType().FullName, delegate () {
                String saveTo = this.GetProcessesFileName();
                XmlSerializer serializer = new XmlSerializer(typeof(ProcessesConfiguration));
                using (StreamWriter writer = new StreamWriter(saveTo)) {
                    serializer.Serialize(writer, graph);
                }
            });
        }

        /// <summary>
        /// The mutex name, prefixed with "UpdaterEngine.Mutex.", is shared by every process on the
        /// machine. It is created unowned, so ownership comes only from WaitOne, which has no
        /// timeout. Releasing it in finally keeps a throwing callBack from leaving it held.
        /// </summary>
        internal static void InterprocessLock(string key, Action callBack) {
            using (Mutex mutex = new Mutex(false, "UpdaterEngine.Mutex." + key)) {
                mutex.WaitOne();
                try {
                    callBack.Invoke();
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Same as the Action overload, but passes back the callback's value.
        /// </summary>
        internal static T InterprocessLock<T>(string key, Func<T> callBack) {
            using (Mutex mutex = new Mutex(false, "UpdaterEngine.Mutex." + key)) {
                mutex.WaitOne();
                try {
                    return callBack.Invoke();
                } finally {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
