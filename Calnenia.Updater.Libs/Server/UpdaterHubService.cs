/*
 * Hosts a SignalR hub over OWIN self-hosting through which updater clients register, are tracked
 * per connection, and exchange messages scoped to their subnet. Start reads the hub address,
 * starts the web app whose startup class configures SignalR timeouts and a pipeline module, and
 * keeps the returned handle so Stop can shut the listener down. Each connection registers by
 * calling Register or RefreshRegistration, and the registration is held in a static dictionary
 * keyed by connection id that every hub instance shares. Connection lifecycle events update the
 * server's view of that registration's status. GetRegistrations, Send and SendToServer reject
 * callers without a registration, and Send narrows each message's work area ids per recipient
 * before delivering it.
 */
namespace Calnenia.Updater.Libs.Server
{
    #region Using Directives

    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Calnenia.Updater.Libs.Classes;
    using Calnenia.Updater.Libs.Configuration;
    using Calnenia.Updater.Libs.Updater;

    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;
    using Microsoft.Owin.Hosting;

    using Owin;

    #endregion

    public class UpdaterHubService
    {
        #region Fields

        /// <summary>
        /// Handle returned by WebApp.Start; disposing it stops the self-hosted listener. It is not
        /// assigned when Start returns early or WebApp.Start throws.
        /// </summary>
        private static IDisposable _HubServer;

        #endregion

        #region Methods

        /// <summary>
        /// Start needs the hub URL to be configured. On a missing URL or a failed start it only
        /// logs, so callers get no exception.
        /// </summary>
        public static void Start()
        {
            new MessageLogger(); // Instantiate for Console Output
            short sleepHubServer = 0;
            if (sleepHubServer > 0)
            {
                Logger.Info($"Sleeping {sleepHubServer} seconds until Hub Server begins...");
                Thread.Sleep(TimeSpan.FromSeconds(sleepHubServer));
            }

            // A null or empty address leaves the hub unstarted.
            var hubServerUrl = HubServerSetup.GetHubServerUrl(false);

            if (string.IsNullOrEmpty(hubServerUrl))
            {
                Logger.Error("Hub Server Address is not defined.");
                return;
            }

            try
            {
                // WebApp.Start builds the OWIN pipeline by calling UpdaterHubStartup.Configuration
                // and begins listening on the URL. The returned IDisposable is kept for Stop.
                _HubServer = WebApp.Start<UpdaterHubStartup>(hubServerUrl);
                Logger.Info("Console Hub Server Running at " + hubServerUrl);
            }
            catch (Exception ex)
            {
                // Any exception from starting is logged and not rethrown, so the process continues
                // without a hub.
                Logger.Error(ex, "Console Hub Server Failed");
            }
        }

        public static void Stop()
        {
            // The null-conditional makes Stop a no-op when the hub never started.
            _HubServer?.Dispose(); // Holds all listening servers to be terminated
        }

        #endregion

        /// <summary>
        /// OWIN startup class instantiated by WebApp.Start; its Configuration method maps SignalR
        /// into the pipeline.
        /// </summary>
        public class UpdaterHubStartup
        {
            #region Public Methods and Operators

            public void Configuration(IAppBuilder app)
            {
                // Detailed errors send exception messages to clients, and JavaScript proxies
                // expose the generated hub proxy script.
                var hubConfiguration = new HubConfiguration
                                           {
                                               EnableDetailedErrors = true,
                                               EnableJavaScriptProxies = true
                                           };

                // The module and the timeouts are set on GlobalHost, so they apply process-wide to
                // every hub, not only to this mapping.
                GlobalHost.HubPipeline.AddModule(new UpdHubPipelineModule());
                GlobalHost.Configuration.ConnectionTimeout = TimeSpan.FromSeconds(30);
                GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(30);
                // KeepAlive is set after DisconnectTimeout because setting DisconnectTimeout
                // resets KeepAlive to a third of it, and SignalR rejects a KeepAlive above that
                // third; here 30 / 3 = 10 seconds, exactly the limit.
                GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(10);
                // Maps the hub endpoints at the default /signalr path.
                app.MapSignalR(hubConfiguration);
            }

            #endregion
        }

        /// <summary>
        /// Clients address this hub as UpdaterHub rather than by the class name. SignalR creates a
        /// new instance for each call, so per-connection state lives in the static dictionary.
        /// </summary>
        [HubName("UpdaterHub")]
        public class poHubCalls : Hub
        {
            #region Fields

            /// <summary>
            /// Shared by all hub instances, mapping each connection id to the registration sent by
            /// that connection. Entries are added or replaced in ProcessRegistration and removed in
            /// OnDisconnected.
            /// </summary>
            private static readonly ConcurrentDictionary<string, HubRegistration> _Registrations = new ConcurrentDictionary<string, HubRegistration>();

            private object _Lock = new object();

            #endregion

            #region Public Methods and Operators

            /// <summary>
            /// Builds a log label for the caller: machine name plus connection id when registered,
            /// otherwise user name plus connection id, or just the connection id when there is no
            /// identity. For example a registered machine PC01 on connection abc yields PC01.abc.
            /// </summary>
            private string GetHubRegistrationInfo(HubCallerContext context)
            {
                lock (_Lock)
                {
                    if (_Registrations.TryGetValue(context.ConnectionId, out HubRegistration hubRegistration)
                        && hubRegistration != null)
                    {
                        return hubRegistration.MachineName + "." + Context.ConnectionId;
                    }

                    if (Context.User == null
                        || Context.User.Identity == null)
                    {
                        // Falls back to an empty string only if the connection id itself is null.
                        return Context.ConnectionId ?? "";
                    }

                    return Context.User.Identity.Name + "." + Context.ConnectionId;
                }
            }

            /// <summary>
            /// Registration happens through a later Register call, so this lookup only succeeds if
            /// an entry already exists under this id; then the server marks it online.
            /// </summary>
            public override Task OnConnected()
            {
                Logger.Info("Client Connected: <" + GetHubRegistrationInfo(Context) + ">.");
                if (_Registrations.TryGetValue(Context.ConnectionId, out var registration)
                    && registration != null)
                {
                    // The cast yields null when the running updater is not an UpdaterServer, and
                    // the null-conditional call then skips the status update.
                    var updaterServer = UpdaterBase.Instance as UpdaterServer;
                    updaterServer?.SetRegistrationStatus(registration, true);
                }

                return base.OnConnected();
            }

            /// <summary>
            /// stopCalled is true when the client closed the connection itself and false when
            /// SignalR gave up after the disconnect timeout, which decides whether it is logged as
            /// a disconnect or a time-out.
            /// </summary>
            public override Task OnDisconnected(bool stopCalled)
            {
                if (stopCalled)
                {
                    Logger.Info("Client Disconnected: <" + GetHubRegistrationInfo(Context) + ">.");
                    Console.WriteLine("Client Disconnected: <" + GetHubRegistrationInfo(Context) + ">.");
                }
                else
                {
                    Logger.Info("Client Timed Out: <" + GetHubRegistrationInfo(Context) + ">.");
                    Console.WriteLine("Client Timed Out: <" + GetHubRegistrationInfo(Context) + ">.");
                }

                // The registration is marked offline before its entry is removed. After removal,
                // calls from this connection id fail ValidateCaller until it registers again.
                if (_Registrations.TryGetValue(Context.ConnectionId, out var registration)
                    && registration != null)
                {
                    var updaterServer = UpdaterBase.Instance as UpdaterServer;
                    updaterServer?.SetRegistrationStatus(registration, false);
                }

                lock (_Lock)
                {
                    _Registrations.TryRemove(Context.ConnectionId, out _);
                }
                
                return base.OnDisconnected(stopCalled);
            }

            /// <summary>
            /// A SignalR reconnect keeps the same connection id, so an entry still present is
            /// marked online again.
            /// </summary>
            public override Task OnReconnected()
            {
                Logger.Info("Client Reconnected: <" + GetHubRegistrationInfo(Context) + ">.");
                Console.WriteLine("Client Reconnected: <" + GetHubRegistrationInfo(Context) + ">.");
                if (_Registrations.TryGetValue(Context.ConnectionId, out var registration)
                    && registration != null)
                {
                    var updaterServer = UpdaterBase.Instance as UpdaterServer;
                    updaterServer?.SetRegistrationStatus(registration, true);
                }

                // Fire-and-forget: after 500 ms the client is sent DemandRegister, and the method
                // returns without waiting for that send. The entry is rebuilt only when the client
                // answers by calling Register or RefreshRegistration.
                Task.Run(
                    () =>
                        {
                            Task.Delay(500).Wait();
                            var msg = new HubMessage
                                          {
                                              MessageKind =
                                                  MessageKindEnum.DemandRegister
                                          };
                            Clients.Client(Context.ConnectionId).Broadcast(msg);
                        });
                return base.OnReconnected();
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }

            /// <summary>
            /// True only when a non-null registration exists for this connection id.
            /// GetRegistrations, Send and SendToServer use it to refuse unregistered callers.
            /// </summary>
            private bool ValidateCaller(HubCallerContext context, out HubRegistration hubRegistration)
            {
                var ret = false;
                lock (_Lock)
                {
                    ret = _Registrations.TryGetValue(context.ConnectionId, out hubRegistration)
                          && hubRegistration != null;
                }

                return ret;
            } 

            /// <summary>
            /// Only work areas flagged Public are stored, and the updater version comes from the
            /// work area whose origin is Self, or is null if there is none. A new HubRegistration
            /// replaces any existing entry for the connection, and runPending is true, so
            /// non-server clients are also told to run pending installations.
            /// </summary>
            public async Task Register(
                string subnetKey,
                string machineName,
                string ipAddress,
                WorkAreasCollection workAreas,
                bool runsOnServer)
            {
                var publicWorkAreas = new WorkAreasCollection(workAreas.Where(x => x.Public).ToList());
                var updaterVersion = workAreas.FirstOrDefault(x => x.Origin == WorkArea.OriginEnum.Self)?.Version;
                
                var registration = new HubRegistration(subnetKey, Context.ConnectionId, machineName, ipAddress, updaterVersion);

                // Awaited, so the Client Registered log appears only after the delayed messages to
                // a non-server client have been sent.
                await ProcessRegistration(registration, machineName, publicWorkAreas, updaterVersion, runsOnServer, true);

                Logger.Info("Client Registered: <" + GetHubRegistrationInfo(Context) + ">.");
                Console.WriteLine("Client Registered: <" + GetHubRegistrationInfo(Context) + ">.");
                
            }

            /// <summary>
            /// Updates an existing registration in place. When the connection has no entry it
            /// behaves exactly like Register.
            /// </summary>
            public async Task RefreshRegistration(
                string subnetKey,
                string machineName,
                string ipAddress,
                WorkAreasCollection workAreas,
                bool runsOnServer)
            {
                HubRegistration hubRegistration = null;
                var publicWorkAreas = new WorkAreasCollection(workAreas.Where(x => x.Public).ToList());
                var updaterVersion = workAreas.FirstOrDefault(x => x.Origin == WorkArea.OriginEnum.Self)?.Version;

                if (!_Registrations.TryGetValue(Context.ConnectionId, out hubRegistration))
                {
                    // Passes the unfiltered work areas because Register does its own Public
                    // filtering.
                    await Register(subnetKey, machineName, ipAddress, workAreas, runsOnServer);
                    return;
                }

                // runPending is false, so a refresh repeats the version checks but not the
                // RunPendingInstallations command.
                await ProcessRegistration(hubRegistration, machineName, publicWorkAreas, updaterVersion, runsOnServer, false);

                Logger.Info("Client Re-registered: <" + GetHubRegistrationInfo(Context) + ">.");
                Console.WriteLine("Client Re-registered: <" + GetHubRegistrationInfo(Context) + ">.");
            }

            /// <summary>
            /// Stores the registration, has the server rebind and redistribute configuration, and
            /// sends follow-up messages to non-server clients. UpdaterBase.Instance must be an
            /// UpdaterServer, since the server section calls it without a null check.
            /// </summary>
            private async Task ProcessRegistration(
                HubRegistration hubRegistration,
                string machineName,
                WorkAreasCollection workAreas,
                string updaterVersion,
                bool runsOnServer,
                bool runPending)
            {
                hubRegistration.ClientWorkAreas = workAreas;
                hubRegistration.Server = runsOnServer;
                
                SpinWait.SpinUntil(() => _Registrations != null);
                lock (_Registrations)
                {
                    // The indexer adds or overwrites, so repeated registration from one connection
                    // keeps a single entry.
                    _Registrations[Context.ConnectionId] = hubRegistration;
                }

                /* Server Section */
                {
                    // Configuration is refreshed before the caller's work areas are bound, and
                    // clients receive configuration only after both steps.
                    var updaterServer = UpdaterBase.Instance as UpdaterServer;
                    updaterServer.RefreshConfiguration();
                    updaterServer.TryBindWorkAreas(workAreas, machineName, updaterVersion, runsOnServer);
                    updaterServer.SendConfigurationToClients(!runsOnServer, machineName);
                }
                
                // Connections that report runsOnServer skip these follow-ups.
                if (!runsOnServer)
                {
                    await Task.Run(
                        () =>
                            {
                                // Timeline for a new client: 300 ms, then the
                                // RunPendingInstallations command, another 300 ms, then each
                                // version message 100 ms apart. With three messages the caller
                                // waits at least 300 + 300 + 3 × 100 = 900 ms.
                                Task.Delay(300).Wait();
                                if (runPending)
                                {
                                    var msg = new HubMessage
                                                  {
                                                      MessageKind = MessageKindEnum.ExecuteCommand,
                                                      CommandInfo = new ExecuteCommandInfo
                                                                        {
                                                                            Command =
                                                                                "RunPendingInstallations",
                                                                            Arguments =
                                                                                new object[] { true, true }
                                                                        }
                                                  };
                                    Clients.Caller.Broadcast(msg);
                                }

                                Task.Delay(300).Wait();
                                // The server builds version messages for this machine and its
                                // public work areas, and they go only to the caller.
                                var updateMessages =
                                    (UpdaterBase.Instance as UpdaterServer).CheckRemoteWAProductVersions(machineName, workAreas);
                                if (updateMessages.Count > 0)
                                {
                                    foreach (var updateMessage in updateMessages)
                                    {
                                        Clients.Caller.Broadcast(updateMessage);
                                        Task.Delay(100).Wait();
                                    }
                                }
                                
                            });
                }
               
            }

            /// <summary>
            /// Returns the registrations in the caller's subnet, the caller included, as a new
            /// list. An unregistered caller gets a HubException that is logged before being thrown.
            /// Send calls this too, which repeats the check and the log line.
            /// </summary>
            public List<HubRegistration> GetRegistrations()
            {
                HubRegistration owner;

                if (!ValidateCaller(Context, out owner))
                {
                    var ex = new HubException(
                        Resources.sInvalidHubServerUsage,
                        GetHubRegistrationInfo(Context));
                    Logger.Error(ex, GetHubRegistrationInfo(Context));
                    throw ex;
                }

                var registrations = new List<HubRegistration>();
                lock (_Lock)
                {
                    // Matching on SubnetKey keeps clients of one subnet from seeing or reaching
                    // another.
                    foreach (var p in _Registrations.Where(p => p.Value.SubnetKey == owner.SubnetKey))
                    {
                        registrations.Add(p.Value);
                    }
                }

                Logger.Info("Get Registrations: <" + GetHubRegistrationInfo(Context) + ">");
                return registrations;
            }

            /// <summary>
            /// Branches are tested in order by flag, so a message with several kinds takes the
            /// first matching branch. In the first three branches the same message object is
            /// narrowed for each recipient to the work areas that recipient holds, and recipients
            /// holding none are skipped.
            /// </summary>
            public async Task Send(HubMessage message)
            {
                HubRegistration owner;

                if (!ValidateCaller(Context, out owner))
                {
                    var ex = new HubException(
                        Resources.sInvalidHubServerUsage,
                        GetHubRegistrationInfo(Context));
                    Logger.Error(ex, GetHubRegistrationInfo(Context));
                    throw ex;
                }

                // Owner is set from the server-side registration, replacing whatever the sender
                // put there.
                message.Owner = owner;
                if (message.MessageKind.HasFlag(MessageKindEnum.DemandDownloadInfo) ||
                    message.MessageKind.HasFlag(MessageKindEnum.DownloadAndInstall))
                {
                    // Copied up front because WorkAreaIDs is cleared and refilled per recipient,
                    // so intersections always use the original selection. Example: selection
                    // {1,2,3}; client A holds {1,4} and gets {1}; client B holds {2,3} and gets
                    // {2,3}.
                    var selectedWA = message.DownloadInfo.WorkAreaIDs.ToList();
                    var registrations = GetRegistrations();
                    foreach (var registration in registrations)
                    {
                        // Verify if item is public hosted
                        var allowedWA = registration.ClientWorkAreas.Select(x => x.ID).Intersect(selectedWA).ToList();
                        if (allowedWA.Count == 0) 
                            continue;
                        
                        {
                            // Logs the list as it stands before narrowing for this recipient.
                            // After the first recipient, that is the previous recipient's subset.
                            Logger.Info($"Available WorkAreaIDs on Message : {string.Join(",",message.DownloadInfo.WorkAreaIDs)}");
                            // Try to send to client
                            message.DownloadInfo.WorkAreaIDs.Clear();
                            message.DownloadInfo.WorkAreaIDs.AddRange(allowedWA);
                            
                        }


                        // Each download-related send is preceded by a blocking 500 ms pause, so n
                        // matching recipients delay the call by at least n × 500 ms.
                        Thread.Sleep(TimeSpan.FromMilliseconds(500));
                        await Clients.Client(registration.ConnectionID).BroadCast(message);
                        
                        Logger.Info(
                            string.Format(
                                "Send Message of kind \"{0}\": {1} to:<{2}.{3}>",
                                message.MessageKind,
                                message.GetMessageInfo(),
                                registration.MachineName,
                                registration.ConnectionID));
                    }
                }
                else if (message.MessageKind.HasFlag(MessageKindEnum.InstallProduct))
                {
                    // Same per-recipient narrowing as above, applied to InstallationInfo and
                    // without the pause.
                    var selectedWA = message.InstallationInfo.WorkAreaIDs.ToList();
                    var registrations = GetRegistrations();
                    foreach (var registration in registrations)
                    {
                        // Verify if item is public hosted
                        var allowedWA = registration.ClientWorkAreas.Select(x => x.ID).Intersect(selectedWA).ToList();
                        if (allowedWA.Count == 0) 
                            continue;
                        
                        // Try to send to client
                        message.InstallationInfo.WorkAreaIDs.Clear();
                        message.InstallationInfo.WorkAreaIDs.AddRange(allowedWA);
                        
                        await Clients.Client(registration.ConnectionID).BroadCast(message);
                        
                        Logger.Info(
                            string.Format(
                                "Send Message of kind \"{0}\": {1} to <{2}.{3}>",
                                message.MessageKind,
                                message.GetMessageInfo(),
                                registration.MachineName,
                                registration.ConnectionID));
                    }
                }
                else if (message.MessageKind.HasFlag(MessageKindEnum.Configuration))
                {
                    // Snapshot of all config entries, needed because ServerConfigInfos is
                    // rewritten for each recipient.
                    var serverConfigInfos = message.ServerConfigInfos.ToList();
                    var selectedWA = serverConfigInfos.Select(x => x.WorkAreaID).ToList();
                
                    var registrations = GetRegistrations();
                    foreach (var registration in registrations)
                    {
                        // Verify if items are restricted to specific clients
                        var clientWaIDs = registration.ClientWorkAreas.Select(x => x.ID).Intersect(selectedWA).ToList();
                        if (clientWaIDs.Count == 0) 
                            continue;
                        
                        // Try to send to client
                        message.ServerConfigInfos.Clear();
                        // Each recipient receives only the config entries whose WorkAreaID it
                        // holds.
                        message.ServerConfigInfos.AddRange(serverConfigInfos.Where(x => clientWaIDs.Contains(x.WorkAreaID)));
                        
                        await Clients.Client(registration.ConnectionID).BroadCast(message);
                        
                        Logger.Info(
                            string.Format(
                                "Send Message of kind \"{0}\": {1} to <{2}.{3}>",
                                message.MessageKind,
                                message.GetMessageInfo(),
                                registration.MachineName,
                                registration.ConnectionID));
                    }
                }
                else
                {
                    // Other kinds go unchanged to every registration in the subnet, the sender
                    // included, with one log line for the whole batch.
                    foreach (var registration in GetRegistrations())
                    {
                        await Clients.Client(registration.ConnectionID).BroadCast(message);
                    }
                    Logger.Info(
                        string.Format(
                            "Send Message of kind \"{0}\": {1} to <All Clients of the Subnet>",
                            message.MessageKind,
                            message.GetMessageInfo()));

                }

            }

            /// <summary>
            /// Forwards a message from a registered client to the connection registered with
            /// runsOnServer, searching all registrations regardless of subnet.
            /// </summary>
            public async Task SendToServer(HubMessage message)
            {
                HubRegistration owner;

                if (!ValidateCaller(Context, out owner))
                {
                    var ex = new HubException(
                        Resources.sInvalidHubServerUsage,
                        GetHubRegistrationInfo(Context));
                    Logger.Error(ex, GetHubRegistrationInfo(Context));
                    throw ex;
                }

                message.Owner = owner;
                // FirstOrDefault returns a default pair with null key and value when no server has
                // registered, which the comparisons below test for.
                var serverRegistration =
                    _Registrations.FirstOrDefault(x => x.Value.Server);
                
                // Waits up to 30 seconds for the server's own connection to register.
                var timeout = DateTime.Now.AddSeconds(30);
                // Polls every 100 ms, blocking this call and logging each attempt, so a missing
                // server produces about 300 log lines before the deadline.
                while (serverRegistration.Equals(default(KeyValuePair<string, HubRegistration>)) && DateTime.Now < timeout)
                {
                    Logger.Info($"Client Call. Server not registered: {message.MessageKind} {owner?.MachineName} {owner?.ConnectionID}");
                    Thread.Sleep(100);
                    serverRegistration =
                        _Registrations.FirstOrDefault(x => x.Value.Server);
                }
                if (!serverRegistration.Equals(default(KeyValuePair<string, HubRegistration>)))
                {
                    Logger.Info($"Client Call. Server registered: {message.MessageKind} {owner?.MachineName} {owner?.ConnectionID}");
                    await Clients.Client(serverRegistration.Value.ConnectionID).BroadCast(message);
                }

                // Written whether or not a server was found, so this line alone does not show
                // delivery.
                Logger.Info(
                    string.Format(
                        "Send Message of kind \"{0}\": {1} to <{2}>",
                        message.MessageKind,
                        message.GetMessageInfo(),
                        GetHubRegistrationInfo(Context)));

            }

            #endregion
        }
    }
}
