/*
 * Builds the address of the updater HTTP service and implements its contract, handing out the hub
 * URL and the machine name. Because of PerCall, WCF creates a new object for every call, so
 * instances hold no state between calls even though calls may run concurrently.
 */
namespace Calnenia.Updater.Libs.Server {
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Xml.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using Calnenia.FileServer;
    using Calnenia.Updater.Libs.Configuration;
    using Calnenia.Updater.Libs.Classes;
    using System.ServiceModel.Channels;

    public class UpdaterServiceSetup {

        public const String USERNAME = "<updater-service-username>";
        public const String PASSWORD = "<updater-service-password>";
        /// <summary>
        /// Port used when neither the caller nor the stored settings supply one.
        /// </summary>
        public const Int32 LISTEN_PORT = 11001;

        public static String GetUpdaterServiceUrl(IPAddress ipAddress, Int32? port) {
            return GetUpdaterServiceUrl(ipAddress.ToString(), port);
        }
        /// <summary>
        /// A nonzero port passed in wins; null or 0 falls back to Settings.ServicePort, and to
        /// LISTEN_PORT when no configuration loads. For example, port null with ServicePort 12000
        /// gives ":12000/UpdaterHost". The configuration file is read, under its mutex, on every
        /// call.
        /// </summary>
        public static String GetUpdaterServiceUrl(String ipAddress, Int32? port) {
            var config = UpdaterConfigFactory.Instance.GetConfiguration()?.Settings;
            return $@"http://{ipAddress}:{(port == null || port == 0 ? config?.ServicePort ?? LISTEN_PORT : port)}/UpdaterHost";
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class UpdaterServiceHost : IUpdaterService {

        public string GetHubUrl() {
            return HubServerSetup.GetHubServerUrl(true);
        }

        public string GetServerMachineName() {
            return Environment.MachineName;
        }

        /// <summary>
        /// Needs a current OperationContext, so it only works during a service call. It prefers the
        /// X-Forwarded-For header sent by a proxy over the socket's remote address, and returns the
        /// header value as it is.
        /// </summary>
        private String GetCallerIPAddress() {
           var properties = OperationContext.Current.IncomingMessageProperties;
            var endpoint = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            String ip = String.Empty;
            if (properties.Keys.Contains(HttpRequestMessageProperty.Name)) {
                HttpRequestMessageProperty httpInfo = properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                if (httpInfo != null && httpInfo.Headers["X-Forwarded-For"] != null) {
                    ip = httpInfo.Headers["X-Forwarded-For"];
                }
            }
            if (string.IsNullOrEmpty(ip))
                ip = endpoint.Address;
            return ip;
        }
    }
}
