using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace Calnenia.Updater.UI.HelperClasses
{
    #region UIConfigurationInfo

    /// <summary>
    /// Wraps the UpdaterConfiguration. Its work areas and bindings are loaded into the detail
    /// collections and accepted, so only later edits count as changes.
    /// </summary>
    public class UIConfigurationInfo : heCustomBaseObject
    {
        private UpdaterConfiguration _Configuration => UpdaterObject as UpdaterConfiguration;

        public UIConfigurationInfo(UpdaterConfiguration configuration)
        {
            UpdaterObject = configuration;

            WorkAreas.AddRange(configuration.WorkAreas.Select(x => new WorkAreaInfo(x)));
            // The configuration does not keep the clients' addresses.
            Bindings.AddRange(configuration.WorkAreaBindings.Select(x => new BindWorkAreaInfo(null, x)));
            WorkAreas.AcceptChanges();
            Bindings.AcceptChanges();
        }

        public UpdaterSettings.UpdaterModeEnum Mode => _Configuration.Settings.Mode;

        public List<SetupRepository> Repositories => _Configuration.Repositories;

        public BindWorkAreaInfoCollection Bindings { get; private set; }

        public WorkAreaInfoCollection WorkAreas { get; private set; }

        public UpdaterConfiguration GetConfiguration()
        {
            return _Configuration;
        }
    }

    #endregion
}
