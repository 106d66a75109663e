/*
 * Validates the wizard's network settings field by field, with the rules chosen by Mode. In server
 * mode the hub and file ports must be set, non-zero and different, and the file port may not be
 * the hub port plus one. In client mode the server address and port are required. Properties
 * without a case here, such as UdpPort and ServerMachineName, never report errors.
 */
using Calnenia.Updater.Libs.Configuration;
using System.Linq;
using static Calnenia.Updater.Libs.Configuration.UpdaterSettings;

namespace Calnenia.Updater.UI.HelperClasses
{
    /// <summary>
    /// Holds information for secondary configuration dataentry through the
    /// new profile wizard
    /// </summary>
    internal class WizConfigurationInfo : WizardObject
    {


        public UpdaterModeEnum Mode { get; set; }


        public string IPAddress { get; set; }


        public int? UdpPort { get; set; }


        public int? HubServerPort { get; set; }


        public int? FileServerPort { get; set; }


        public string ServerAddress { get; set; }


        public string ServerMachineName { get; set; }


        public int? ServerPort { get; set; }

        protected override string GetColumnError(string columnName)
        {
            switch (columnName)
            {
                case nameof(HubServerPort):
                    // For example, hub 8000 with file 8000 makes both the hub column and the file
                    // column report sFileAndHubNotSame.
                    if (Mode == UpdaterModeEnum.Server)
                    {
                        // Zero counts as missing, the same as null.
                        if ((HubServerPort == null) || (HubServerPort == 0))
                        {
                            return Resources.sRequired;
                        }
                        if (HubServerPort == FileServerPort)
                        {
                            return Resources.sFileAndHubNotSame;
                        }
                    }
                    break;
                case nameof(FileServerPort):
                    // when file server was chosen
                    if (Mode == UpdaterModeEnum.Server)
                    {
                        if ((FileServerPort == null) || (FileServerPort == 0))
                        {
                            return Resources.sRequired;
                        }
                        // file port should be different from hub port
                        if (FileServerPort == HubServerPort)
                        {
                            return Resources.sFileAndHubNotSame;
                        }
                        // file server port 1 above hub port is reserved
                        if (FileServerPort == HubServerPort + 1)
                        {
                            return string.Format(Resources.sPortReservedByHub, HubServerPort, HubServerPort + 1);
                        }
                    }
                    break;
                case nameof(ServerAddress):
                    if (Mode == UpdaterModeEnum.Client)
                    {
                        if (string.IsNullOrEmpty(ServerAddress)) return Resources.sRequired;
                    }
                    break;
                case nameof(ServerPort):
                    if (Mode == UpdaterModeEnum.Client)
                    {
                        // Only null counts as missing here, so a zero server port passes.
                        if (ServerPort == null) return Resources.sRequired;
                    }
                    break;
            }
            return null;
        }
    }
}
