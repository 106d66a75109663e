using Calnenia.Updater.Libs.Configuration;
using System.Net;
using System.Net.Sockets;

namespace Calnenia.Updater.Libs.Server
{    
    public class HubServerSetup
    {


        public static string GetHubServerUrl(bool useExternalIP=false)
        {
            UpdaterSettings settings = UpdaterConfigFactory.Instance.GetConfiguration()?.Settings;
            if (settings == null)
            {
                return null;
            }
            // The configured IPAddress wins, and the local address is the fallback.
            var serverAddress = !string.IsNullOrEmpty(settings.IPAddress) ? settings.IPAddress : Classes.Helper.GetLocalIPAddress()?.ToString();
            // With useExternalIP set, a non-empty ExternalAddress replaces either choice. With
            // HubServerPort 8080, the result ends in ":8080".
            if (useExternalIP &&!string.IsNullOrEmpty(settings.ExternalAddress))
            {
                serverAddress = settings.ExternalAddress;
            }
            if (string.IsNullOrEmpty(serverAddress))
            {
                return null;
            }
            return $"http://{serverAddress}:{settings.HubServerPort}";
        }
    }
}
