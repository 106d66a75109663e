/*
 * Declares the hub operations: registering a machine or refreshing its registration with its work
 * areas under a subnet key, listing the registrations, and sending messages or version queries
 * either to the hub or to the server.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.Libs.Server
{
    /// <summary>
    /// The hub methods that poHubServer invokes by name.
    /// </summary>
    public interface IHubListener
    {
        /// <summary>
        /// runsOnServer is passed on with the machine's work areas.
        /// </summary>
        Task Register(string subnetKey, string machineName, string ipAddress, WorkAreasCollection workAreas, bool runsOnServer);
        Task RefreshRegistration(string subnetKey, string machineName, string ipAddress, WorkAreasCollection workAreas, bool runsOnServer);
        List<HubRegistration> GetRegistrations();
        Task Send(HubMessage message);
        Task SendToServer(HubMessage message);
        Task AskVersionInfo(HubMessage message);
    }
}
