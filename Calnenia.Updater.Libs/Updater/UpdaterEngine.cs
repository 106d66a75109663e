using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;

namespace Calnenia.Updater.Libs.Updater
{
    /// <summary>
    /// Static factory methods that pick an UpdaterBase subclass from the saved updater mode and
    /// give it its configuration.
    /// </summary>
    public sealed class UpdaterEngine
    {
        /// <summary>
        /// Factory for the Updater classes
        /// </summary>
        /// <returns></returns>
        public static UpdaterBase Create()
        {
            UpdaterBase updater = null;
            // Both configurations are read, or created and saved if absent, before the mode
            // switch, whichever updater gets built.
            var config = UpdaterConfigFactory.Instance.GetOrCreateAndSaveConfig();
            var processesConfig = UpdaterConfigFactory.Instance.GetOrCreateAndSaveProcessConfig();

            // Settings.Mode picks the subclass; for example, Client yields an UpdaterClient.
            switch (config.Settings.Mode)
            {
                case UpdaterSettings.UpdaterModeEnum.Standalone:
                    {
                        updater = new UpdaterStandAlone();
                        break;
                    }
                case UpdaterSettings.UpdaterModeEnum.Server:
                    {
                        updater = new UpdaterServer();
                        break;
                    }
                case UpdaterSettings.UpdaterModeEnum.Client:
                    {
                        updater = new UpdaterClient();
                        break;
                    }
            }
            // Configuration is assigned after construction, so subclass constructors cannot rely
            // on it.
            updater.Configuration = config;
            updater.ProcessesConfig = processesConfig;
            return updater;
        }

        public static UpdaterBase Create(PipeServer commServer)
        {
            // The pipe server is attached only after the parameterless Create has configured the
            // updater.
            var updater = Create();
            updater.SetCommunicationServer(commServer);
            return updater;
        }
    }
}
