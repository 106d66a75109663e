/*
 * Declares enums only: the online or offline status of the hub, the connection state of a client,
 * and the kinds of messages exchanged, such as downloads, installs, configuration, commands and
 * version requests.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http;

namespace Calnenia.Updater.Libs.Server
{
    public enum HubConnectionStatus { Offline, Online }

    public enum HubClientStatus { Connected, Error, Disconnected }

    #region Enumerations

    /// <summary>
    /// Members take default values counting up from 0, so adding a member in the middle renumbers
    /// every member after it if they are stored or sent as numbers.
    /// </summary>
    public enum MessageKindEnum
    {
        DownloadProduct,
        InstallProduct,
        Configuration,
        ExecuteCommand,
        DownloadAndInstall,
        DemandDownloadInfo,
        DemandVersionInfo,
        ProductVersionInfo,
        DemandRegister
    }

    #endregion
}
