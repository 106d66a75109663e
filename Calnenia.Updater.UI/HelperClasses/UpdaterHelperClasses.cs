/*
 * Wraps the updater's WorkAreaBinding and WorkArea objects as change-tracked rows for the
 * configuration UI. Each row keeps its wrapped object in UpdaterObject and copies that object's
 * values into the row's writable properties through InitProps. Read-only properties read the
 * wrapped object directly. Setters write the new value to the wrapped object first and then record
 * it through SetField, which marks the row modified and raises a change event through the owning
 * collection. Several WorkAreaInfo properties read the row's Owner and its Parent as a
 * UIConfigurationInfo, so the row must already belong to such a collection.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Drawing;
using System.Linq;

namespace Calnenia.Updater.UI.HelperClasses
{
    #region BindWorkAreaInfoCollection

    public class BindWorkAreaInfoCollection : heCustomBaseCollection<BindWorkAreaInfo>
    {
        public BindWorkAreaInfoCollection()
        {
            
        }
    }

    public class BindWorkAreaInfo : heCustomBaseObject
    {
        private string _RepositoryAlias;
        private bool _Active;

        /// <summary>
        /// Cast of the stored object; it is null if UpdaterObject holds something other than a
        /// WorkAreaBinding.
        /// </summary>
        private WorkAreaBinding _Binding => UpdaterObject as WorkAreaBinding;

        /// <summary>
        /// UpdaterObject must be set before InitProps, because setting it also takes the snapshot
        /// used by FieldIsModified. InitProps then copies RepositoryAlias and Active from the
        /// binding through their setters.
        /// </summary>
        public BindWorkAreaInfo(string ipAddress, WorkAreaBinding binding)
        {
            IpAddress = ipAddress;
            UpdaterObject = binding;
            InitProps(_Binding);
        }

        public string IpAddress { get; }
        public string ClientWorkAreaAlias => _Binding.ClientWorkAreaAlias;

        public string ClientWorkAreaVersion { get; set; }

        public bool ClientOnline { get; set; }

        public string ClientOnlineStr => ClientOnline ? Resources.sOnline : Resources.sOffline;

        public bool ClientWorkAreaCustom => _Binding.ClientWorkAreaCustom;
        public string ProductName => _Binding.ProductName;

        public bool RunsOnServer => _Binding.RunsOnServer;

        public string MachineName => _Binding.MachineName;

        public string ClientUpdaterVersion => _Binding.ClientUpdaterVersion;

        public WorkAreaBinding.KindEnum Kind => _Binding.Kind;

        public string KindDescr
        {
            get
            {
                switch (Kind)
                {
                    case WorkAreaBinding.KindEnum.Default:
                        return Resources.sAssigned;

                    case WorkAreaBinding.KindEnum.Unknown:
                        return Resources.sUnknown;
                }

                // Kinds other than Default and Unknown have no text.
                return null;
            }
        }
        

        /// <summary>
        /// The setter writes to the binding before SetField, so the binding is updated even when
        /// the value is unchanged and no event is raised.
        /// </summary>
        public string RepositoryAlias
        {
            get { return _RepositoryAlias; }
            set
            {
                _Binding.RepositoryAlias = value;
                SetField(ref _RepositoryAlias, value, nameof(RepositoryAlias));
            }
        }
        /// <summary>
        /// The getter reads the binding, while _Active is used only by SetField to detect a change
        /// and raise the event.
        /// </summary>
        public bool Active
        {
            get { return _Binding.Active; }
            set
            {
                _Binding.Active = value;
                SetField(ref _Active, value, nameof(Active));
            }
        }
        /// <summary>
        /// Used by WorkAreaInfo to match bindings against a work area's ID.
        /// </summary>
        public WorkAreaBinding GetBinding()
        {
            return _Binding;
        }
    }

    #endregion

    #region WorkAreaInfoCollection

    public class WorkAreaInfoCollection : heCustomBaseCollection<WorkAreaInfo>
    {
        public WorkAreaInfoCollection() { }
        
    }

    public class WorkAreaInfo : heCustomBaseObject
    {
        private string _URI;
        private bool _Public;

        private WorkArea _WorkArea => UpdaterObject as WorkArea;

        /// <summary>
        /// The snapshot is taken of this new work area, so FieldIsModified compares later edits
        /// against its initial values.
        /// </summary>
        public WorkAreaInfo()
        {
            // Rows created in the UI start with User origin.
            UpdaterObject = new WorkArea() { Origin = WorkArea.OriginEnum.User };
            InitProps(_WorkArea);
        }

        public WorkAreaInfo(WorkArea workArea)
        {
            UpdaterObject = workArea;
            InitProps(_WorkArea);
        }

        public WorkArea.OriginEnum Origin => _WorkArea.Origin;
        
        public string OriginDescr
        {
            get
            {
                // Resource key is "s" plus the enum name, e.g. User gives "sUser". A
                // missing resource gives null.
                return Resources.ResourceManager.GetString("s" + Origin);
            }
        }
        public string Alias => _WorkArea.Alias;
        public string ProductName => _WorkArea.ProductName;
        public string Version => _WorkArea.Version;

        /// <summary>
        /// Only in client mode is a value produced: the LastVersion of the first repository whose
        /// alias equals this work area's alias. Other modes, a missing configuration or no match
        /// give null.
        /// </summary>
        public string LastDownloaded
        {
            get
            {
                var config = (Owner.Parent as UIConfigurationInfo);

                if (config != null && config.Mode == UpdaterSettings.UpdaterModeEnum.Client)
                {
                    var repository = config.Repositories.FirstOrDefault(x => x.Alias == Alias);

                    return repository?.LastVersion;
                }

                return null;
            }
        }
        public string URI
        {
            get { return _URI; }
            set
            {
                _WorkArea.URI = value;    
                SetField(ref _URI, value, nameof(URI));
            }
        }
        public bool Public
        {
            get { return _Public; }
            set
            {
                _WorkArea.Public = value;

                SetField(ref _Public, value, nameof(Public));
            }
        }

        /// <summary>
        /// In server mode, this is true when some active binding for this work area's ID names a
        /// repository. In client mode, it is true when the server config names a server repository.
        /// Any other mode gives false.
        /// </summary>
        public bool AttachedToServerRep
        {
            get
            {
                switch ((Owner.Parent as UIConfigurationInfo).Mode)
                {
                    case UpdaterSettings.UpdaterModeEnum.Server:
                        return (Owner.Parent as UIConfigurationInfo).Bindings.FirstOrDefault
                        (x => x.GetBinding().Active && x.GetBinding().ClientWorkAreaID == GetWorkArea().ID &&
                            !string.IsNullOrEmpty(x.GetBinding().RepositoryAlias)) != null;

                    case UpdaterSettings.UpdaterModeEnum.Client:
                        return !string.IsNullOrEmpty(_WorkArea.ServerConfigInfo?.ServerRepositoryAlias);
                }

                return false;
            }
        }
        
        /// <summary>
        /// Uses the same matching as AttachedToServerRep but returns the alias found instead of a
        /// flag. It gives null when nothing matches or in any other mode.
        /// </summary>
        public string AttachedRep
        {
            get
            {
                switch ((Owner.Parent as UIConfigurationInfo).Mode)
                {
                    case UpdaterSettings.UpdaterModeEnum.Server:
                        return (Owner.Parent as UIConfigurationInfo).Bindings.FirstOrDefault
                            (x => x.GetBinding().Active && x.GetBinding().ClientWorkAreaID == GetWorkArea().ID 
                                && !string.IsNullOrEmpty(x.GetBinding().RepositoryAlias))?.RepositoryAlias;

                    case UpdaterSettings.UpdaterModeEnum.Client:
                        return _WorkArea.ServerConfigInfo?.ServerRepositoryAlias;
                }

                return null;
            }
        }

        public Bitmap AttachedImage => AttachedToServerRep ? Resources.link16 : Resources.empty16;

        
        /// <summary>
        /// With OverrideSrvTimeSettings the repository's own settings are used; otherwise the ones
        /// received from the server are used. Immediate update gives an empty string, and so do
        /// missing settings. Times use a 12-hour clock. For example, with an English culture, 08:00
        /// to 17:00 gives the from text, 08:00 AM, the to text, 05:00 PM. With only an end time,
        /// the text starts with a space.
        /// </summary>
        public string TimeSetDescr
        {
            get
            {
                var timeSettings = _WorkArea.OverrideSrvTimeSettings ? GetRepositoryTimeSettings() : _WorkArea.ServerConfigInfo?.RepTimeSettings;
                string result = "";

                // Convert.ToBoolean returns false for a null value, so missing settings fall
                // through to the time checks.
                if (Convert.ToBoolean(timeSettings?.ImmediateUpdate))
                {
                    return result;
                } 
                
                if (timeSettings != null && timeSettings.StartTime != null)
                {
                    result = Resources.sFrom + " " + timeSettings.StartTime?.ToString("hh:mm tt");
                }

                if (timeSettings != null && timeSettings.EndTime != null)
                {
                    result = result + " " + Resources.sTo + " " + timeSettings.EndTime?.ToString("hh:mm tt");
                }

                return result;
            }
        }

        public WorkArea GetWorkArea()
        {
            return _WorkArea;
        }

        /// <summary>
        /// In client mode, this returns the repository with the same alias as the work area.
        /// Otherwise it takes the first binding for the work area's ID, then the repository named
        /// by that binding.
        /// </summary>
        private TimeSettings GetRepositoryTimeSettings()
        {
            var updaterConfiguration = (Owner.Parent as UIConfigurationInfo).GetConfiguration();

            if (updaterConfiguration.Settings.Mode == UpdaterSettings.UpdaterModeEnum.Client)
            {
                var rep = updaterConfiguration.Repositories.FirstOrDefault(x => x.Alias == _WorkArea.Alias);

                return rep?.TimeSettings;
            }
            else
            {
                var binding = updaterConfiguration.WorkAreaBindings.FirstOrDefault(x => x.ClientWorkAreaID == _WorkArea.ID);

                var repository = updaterConfiguration.Repositories.FirstOrDefault(x => x.Alias == binding?.RepositoryAlias);

                return repository?.TimeSettings;
            }
        }
    }

    #endregion
}
