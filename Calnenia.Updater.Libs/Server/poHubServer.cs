/*
 * Keeps one process-wide SignalR client connection to the updater hub, registers this machine, and
 * dispatches broadcast messages to UpdaterBase.Instance. Connect records the address and sets
 * Active. Launch then builds the connection, subscribes to "Broadcast", starts it, and calls
 * Register to announce the machine name, address and work areas. Once registered, Connected
 * becomes true and a resolver thread starts. Incoming messages pass from the SignalR callback into
 * a concurrent queue that the resolver drains every 30 ms, so handlers never run on the
 * connection's thread. When the connection closes or fails to start, TryAutoLaunch retries every
 * 15 seconds while Active holds, and Disconnect clears Active to stop this.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Updater;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.Libs.Server
{
    public class poHubServer
    {
        /// <summary>
        /// The pause in milliseconds between queue polls. It is taken after every pass, whether or
        /// not a message was handled.
        /// </summary>
        private const int _AsyncResolverSleep = 30;
        /// <summary>
        /// The delay in seconds before each relaunch attempt.
        /// </summary>
        private const int _TryAutoReconnectSec = 15;
        private bool _Debug = false;
        private static poHubServer _HubServer;
        private HubConnection _HubConnection;
        private IHubProxy _HubProxy;
        /// <summary>
        /// Listen fills this from the SignalR callback, and only the current resolver thread drains
        /// it. A concurrent queue lets both run without a lock.
        /// </summary>
        private ConcurrentQueue<HubMessage> _Messages;
        /// <summary>
        /// The newest resolver thread. Older resolvers compare themselves with it and exit, so only
        /// one keeps draining after a relaunch.
        /// </summary>
        private Thread _Resolver;
        /// <summary>
        /// Set while a relaunch wait is pending, so repeated closed or failed-start events do not
        /// pile up retry threads.
        /// </summary>
        private bool _Relaunching;
        /// <summary>
        /// Passed to the hub with every registration and refresh.
        /// </summary>
        private bool _RunsOnServer;
        public const string HubName = "UpdaterHub";
        
        /// <summary>
        /// Uses double-checked locking. The unlocked test skips the lock once the instance exists.
        /// The second test inside the lock stops two threads that both saw null from creating two
        /// instances.
        /// </summary>
        public static poHubServer Instance
        {
            get
            {
                if (_HubServer == null)
                {
                    lock (_Lock)
                    {
                        if (_HubServer == null)
                        {
                            _HubServer = new poHubServer();
                        }
                    }
                }
                return _HubServer;
            }
        }

        /// <summary>
        /// Guards singleton creation, Disconnect and ConnectionStatus. Static initialization
        /// finishes before Instance first runs, even though this field is declared below it.
        /// </summary>
        private static object _Lock = new object();

        private poHubServer()
        {
            _Messages = new ConcurrentQueue<HubMessage>();
        }

        /// <summary>
        /// True from Connect until Disconnect. The relaunch thread only relaunches while it holds.
        /// </summary>
        public bool Active { get; private set; }
        /// <summary>
        /// Only Register sets this true, after a successful registration. It becomes false on
        /// Disconnect, on a closed connection, or when Connect throws. The resolver loop runs only
        /// while it is true.
        /// </summary>
        public bool Connected { get; private set; }
        public string ChannelAddress { get; private set; }

        public HubConnectionStatus ConnectionStatus
        {
            get
            {
                lock (_Lock)
                {
                    return Connected ? HubConnectionStatus.Online : HubConnectionStatus.Offline;
                }
            }
            
        }



        /// <summary>
        /// Holds the last status reported through NotifyConnectionStatus, so each handler notifies
        /// only when the status changes.
        /// </summary>
        private HubClientStatus _Status = HubClientStatus.Disconnected;

        public HubClientStatus HubClientStatus => this._Status;

        /// <summary>
        /// Returns whether this first attempt registered. If the hub is unreachable, Launch logs
        /// the error and schedules a relaunch, and this returns false while retries continue in the
        /// background.
        /// </summary>
        public bool Connect(string hubServerUrl, bool runsOnServer = false)
        {
            try
            {
                this._RunsOnServer = runsOnServer;
                if (string.IsNullOrEmpty(hubServerUrl))
                {
                    return false;
                }
                ChannelAddress = hubServerUrl;
                Active = true;
                // Passing true makes a failed start schedule TryAutoLaunch.
                Launch(hubServerUrl, true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Connected = false;
            }
            return Connected;
        }

        public void Send(HubMessage message)
        {
            if (_HubProxy==null)
            {
                return;
            }
            try
            {
                // The returned task is not awaited. Only failures thrown while issuing the call
                // are caught here, and the log line means the call was sent, not that the hub
                // handled it.
                _HubProxy.Invoke(nameof(IHubListener.Send), message);
                Logger.Info(string.Format("Send Message of kind \"{0}\": {1} to {2}", message.MessageKind,Helper.GetMessageInfo(message), message.Owner?.MachineName));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        /// <summary>
        /// Works like Send but invokes the hub's SendToServer method instead.
        /// </summary>
        public void SendToServer(HubMessage message)
        {
            if (_HubProxy == null)
            {
                return;
            }
            try
            {
                _HubProxy.Invoke(nameof(IHubListener.SendToServer), message);
                Logger.Info(string.Format("Send Message of kind \"{0}\": {1} to {2}", message.MessageKind,Helper.GetMessageInfo(message), message.Owner?.MachineName));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        /// <summary>
        /// As an async void method, its callers cannot await it or see its completion, and failures
        /// are only logged.
        /// </summary>
        public async void AskVersionInfo(HubMessage message)
        {
            if (_HubProxy == null)
            {
                return;
            }
            try
            {
                await _HubProxy.Invoke(nameof(IHubListener.AskVersionInfo), message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// With no proxy, or when the call throws, this yields an empty list instead of an
        /// exception.
        /// </summary>
        public async Task<List<HubRegistration>> GetRegistrations()
        {
            if (_HubProxy == null)
            {
                return new List<HubRegistration>();
            }
            var registrations = new List<HubRegistration>();
            try
            {
                registrations = await _HubProxy.Invoke<List<HubRegistration>>(nameof(IHubListener.GetRegistrations));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return registrations;
        }

        public void Disconnect()
        {
            if (_HubServer != null)
            {
                lock (_Lock)
                {
                    // A deliberate disconnect is not relaunched (see TryAutoLaunch).
                    this.Active = false;
                    this.Connected = false;
                    if (_HubConnection != null)
                    {
                        // The thread stops this connection, not one launched after it.
                        var hubConnection = _HubConnection;
                        // Cleared at once, so Send, Register and the other calls return
                        // immediately from now on while the old connection stops on the thread
                        // below.
                        _HubProxy = null;
                        new Thread(new ThreadStart(() => {
                            try
                            {
                                try
                                {
                                    hubConnection.Stop();
                                    hubConnection.Dispose();
                                }
                                catch (Exception e1)
                                {
                                    Logger.Error(e1);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e);
                            }
                        }))
                        { IsBackground = true }.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Every launch replaces both connection and proxy. The old connection is disposed first so
        /// its handlers and transport do not outlive it.
        /// </summary>
        private void Launch(string channelAddress, bool autoReconnect = false)
        {
            try
            {
                _HubConnection?.Dispose();
                _HubConnection = new HubConnection(channelAddress);
                _HubProxy = _HubConnection.CreateHubProxy(HubName);
                // The Broadcast handler only enqueues, which keeps the SignalR receive path short.
                // The resolver does the actual work.
                _HubProxy.On<HubMessage>("Broadcast", (message) =>
                {
                    this.Listen(message);
                });
                // Waits until the transport has started. A start failure surfaces here as an
                // exception and goes to the catch below.
                _HubConnection.Start().Wait();
                // Detaching before attaching keeps each handler attached only once to this
                // connection object.
                _HubConnection.Closed -= HubConnection_Closed;
                _HubConnection.Closed += HubConnection_Closed;

                _HubConnection.Error -= HubConnection_Error;
                _HubConnection.Error += HubConnection_Error;


                _HubConnection.ConnectionSlow -= HubConnection_ConnectionSlow;
                _HubConnection.ConnectionSlow += HubConnection_ConnectionSlow;

                _HubConnection.Reconnected -= HubConnection_Reconnected; 
                _HubConnection.Reconnected += HubConnection_Reconnected;
                // Registration happens only after the event handlers are attached.
                Register(autoReconnect);
            }
            catch (Exception ex)
            {
                // The proxy is dropped so callers find no proxy, rather than one on a connection
                // that failed to start.
                _HubProxy = null;
                Logger.Error(ex);
                if (autoReconnect)
                {
                    TryAutoLaunch();
                }
            }
        }

        /// <summary>
        /// When autoReconnect is false or Connected is false, a successful registration marks the
        /// client connected and starts a new resolver. When autoReconnect is true and Connected is
        /// already true, as for a DemandRegister message, it only re-registers and starts no second
        /// resolver.
        /// </summary>
        private void Register(bool autoReconnect)
        {
            if (_HubProxy == null)
            {
                return;
            }
            try
            {
                var password = "";
                var workAreas = UpdaterBase.Instance.WorkAreas;
                var ipAddress = !string.IsNullOrEmpty(UpdaterBase.Instance.Settings.IPAddress) ? UpdaterBase.Instance.Settings.IPAddress : Helper.GetLocalIPAddress().ToString();
                // Waits for the hub to accept the registration. An exception leaves Connected and
                // the status unchanged and is only logged.
                _HubProxy.Invoke(nameof(IHubListener.Register), password, Environment.MachineName, ipAddress, workAreas, _RunsOnServer).Wait();
                if (!autoReconnect || !Connected)
                {
                    Connected = true;
                    AsyncHubResolver();
                    if (this._Status != HubClientStatus.Connected)
                    {
                        this._Status = HubClientStatus.Connected;
                        UpdaterBase.Instance.NotifyConnectionStatus(MessageLogger.Info(Resources.sConnected));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Works like Register, but it neither waits for the hub nor changes Connected or the
        /// status, and the returned task is discarded.
        /// </summary>
        public void RefreshRegistration()
        {
            if (_HubProxy == null)
            {
                return;
            }
            try
            {
                var password = "";
                var workAreas = UpdaterBase.Instance.WorkAreas;
                var ipAddress = !string.IsNullOrEmpty(UpdaterBase.Instance.Settings.IPAddress) ? UpdaterBase.Instance.Settings.IPAddress : Helper.GetLocalIPAddress().ToString();
                _ = _HubProxy.Invoke(nameof(IHubListener.RefreshRegistration), password, Environment.MachineName, ipAddress, workAreas, _RunsOnServer);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void AsyncHubResolver()
        {
            // A background thread, so that it does not keep a stopped service's process alive.
            var resolver = new Thread(ResolverJob) { IsBackground = true };
            // Assigned before Start, so the new thread's loop check already sees itself as current
            // and any older resolver fails the check after its next pass.
            _Resolver = resolver;
            resolver.Start();
        }

        private void Listen(HubMessage message)
        {
            try
            {
                _Messages.Enqueue(message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// An example of why the thread check matters: after a close and relaunch, Register starts
        /// resolver B and stores it in _Resolver. If Connected is true again before resolver A
        /// wakes from its sleep, A still exits because _Resolver now points to B, so no message is
        /// handled twice.
        /// </summary>
        void ResolverJob(object args)
        {
            do
            {
                try
                {
                    if (_Messages.TryDequeue(out HubMessage message))
                    {
                        Console.WriteLine(message);
                        Logger.Info(string.Format("Received Message of kind \"{0}\": {1} from {2}", message.MessageKind, Helper.GetMessageInfo(message), message.Owner?.MachineName));
                        switch (message.MessageKind)
                        {
                            case MessageKindEnum.DownloadProduct:
                                // A message whose owner address equals this machine's local
                                // address is its own broadcast and is skipped. A message with no
                                // owner throws here, and the catch logs it before the loop goes
                                // on.
                                if (message.Owner.IPAddress != Helper.GetLocalIPAddress().ToString())
                                {
                                    Thread.Sleep(500);
                                    UpdaterBase.Instance.CheckDownloadFromFileServer(message.DownloadInfo,true);
                                }
                                break;
                            case MessageKindEnum.InstallProduct:
                                if (message.Owner.IPAddress != Helper.GetLocalIPAddress().ToString())
                                {
                                    var workAreaIDs = message.InstallationInfo.WorkAreaIDs;
                                    UpdaterBase.Instance.InstallProductByWorkArea(message.InstallationInfo);
                                }
                                break;
                            // Unlike the other kinds, this one is handled whatever the owner, and
                            // only when this updater is an UpdaterClient.
                            case MessageKindEnum.DownloadAndInstall:
                                {
                                    Thread.Sleep(500);
                                    if (UpdaterBase.Instance is UpdaterClient client)
                                    {
                                        client.HandleOutdatedWorkAreas(message.DownloadInfo);
                                    }
                                }
                                break;
                            case MessageKindEnum.Configuration:
                                if (message.Owner.IPAddress != Helper.GetLocalIPAddress().ToString())
                                {
                                    UpdaterBase.Instance.SaveServerConfigInfo(message.ServerConfigInfos);
                                }
                                break;
                            case MessageKindEnum.ExecuteCommand:
                                // Only the hub itself sends commands; a message relayed from a participant carries its owner.
                                if (message.Owner == null)
                                {
                                    UpdaterBase.Instance.InvokeCommand(message.CommandInfo.Command, message.CommandInfo.Arguments);
                                }
                                break;

                            case MessageKindEnum.DemandDownloadInfo:
                                {
                                    // Only an UpdaterServer answers; other updater kinds ignore
                                    // this message.
                                    if (message.Owner.IPAddress != Helper.GetLocalIPAddress().ToString())
                                    {
                                        Thread.Sleep(100);
                                        (UpdaterBase.Instance as UpdaterServer)?.SendDownloadInfo(message.InstallationInfo);
                                    }
                                }
                                break;
                            case MessageKindEnum.DemandRegister:
                                // Passes true so that, while already connected, only the
                                // registration is repeated.
                                Register(true);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
                finally
                {
                    // The sleep sits in finally, so the pause follows handled, empty and failed
                    // passes alike. This limits polling to about 33 passes per second.
                    Thread.Sleep(_AsyncResolverSleep);
                }
            } while (this.Connected && _Resolver == Thread.CurrentThread);
        }

        /// <summary>
        /// Called after a failed Launch and from HubConnection_Closed.
        /// </summary>
        private void TryAutoLaunch()
        {
            // One relaunch at a time, on a thread of its own, so that Connect returns while the hub is unreachable.
            if (_Relaunching)
            {
                return;
            }
            _Relaunching = true;
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(_TryAutoReconnectSec));
                // The flag is cleared before Launch so that a relaunch that fails again can
                // schedule the next attempt. Active is checked so a Disconnect during the wait
                // cancels the retry. Connected is checked so a connection restored in the meantime
                // is left alone.
                _Relaunching = false;
                if (Active && !Connected)
                {
                    Launch(ChannelAddress, true);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reports Connected only if the status had changed. Connected and the resolver were never
        /// cleared by Error, so nothing else needs restoring.
        /// </summary>
        private void HubConnection_Reconnected()
        {
            try
            {
                if (this._Status !=  HubClientStatus.Connected)
                {
                    this._Status = HubClientStatus.Connected;
                    UpdaterBase.Instance.NotifyConnectionStatus(MessageLogger.Info(Resources.sConnected));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void HubConnection_ConnectionSlow()
        {
        }

        /// <summary>
        /// Reports Error once per status change and resets the client's download state. It neither
        /// clears Connected nor relaunches; that is left to HubConnection_Closed.
        /// </summary>
        private void HubConnection_Error(Exception ex)
        {
            Logger.Error(ex);
            if (this._Status != HubClientStatus.Error)
            {
                this._Status = HubClientStatus.Error;
                UpdaterBase.Instance.NotifyConnectionStatus(MessageLogger.Info(Resources.sConnectionError));
                (UpdaterBase.Instance as UpdaterClient)?.ResetDownloadStatus();
            }
        }

        /// <summary>
        /// Any close clears Connected, which ends the resolver loop, and schedules a relaunch. If
        /// the close follows Disconnect, the relaunch thread finds Active false and does nothing.
        /// </summary>
        private void HubConnection_Closed()
        {
            try
            {
                this.Connected = false;
                if (this._Status != HubClientStatus.Disconnected)
                {
                    this._Status = HubClientStatus.Disconnected;
                    UpdaterBase.Instance.NotifyConnectionStatus(MessageLogger.Info(Resources.sDisconnected));
                    (UpdaterBase.Instance as UpdaterClient)?.ResetDownloadStatus();
                }
                TryAutoLaunch();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
