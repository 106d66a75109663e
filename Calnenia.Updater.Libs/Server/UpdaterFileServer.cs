/*
 * Hosts the file server that serves the updater repository root. Start launches a worker thread
 * that builds a FileServer on the configured IP address and file-server port, then runs it. Stop
 * stops the server and aborts the worker. Nothing starts unless an IP address is configured. When
 * an external address is set, passive-mode settings with that address and the configured port
 * range are applied before Run.
 */
using Calnenia.Updater.Libs.Configuration;
using Microsoft.Owin.Hosting;
using System;
using System.Threading;
using Calnenia.FileServer;
using System.Net.NetworkInformation;


namespace Calnenia.Updater.Libs.Server
{
    public class UpdaterFileServer
    {
        internal const string FILESERVERKEY = "{00000000-0000-0000-0000-000000000000}";
        private Thread _Worker;
        private FileServer.FileServer _FileServer; 
        private UpdaterSettings _Settings;
        public UpdaterFileServer(UpdaterSettings settings)
        {
            _Settings = settings;
        }

        public void Start()
        {
            // Without an IP address, _Worker and _FileServer stay null, and Stop then has nothing
            // to act on.
            if (string.IsNullOrEmpty(_Settings.IPAddress))
            {
                return;
            }
            _Worker = new Thread(new ThreadStart(ExecuteFileServer));
            _Worker.Start();
        }

        public void Stop()
        {
            // The null checks cover the cases where Start returned early or the worker has not yet
            // reached InitServer.
            _FileServer?.Stop();
            _Worker?.Abort();
        }


        void ExecuteFileServer()
        {
            // Building and running the server both happen on the worker, so a failure in either is
            // logged instead of reaching Start's caller.
            try
            {
               
                InitServer();
                _FileServer.Run();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        void InitServer()
        {        
           _FileServer = new FileServer.FileServer(_Settings.IPAddress, _Settings.FileServerPort, UpdaterConfigFactory.Instance.RepositoryRootPath, FILESERVERKEY);
            if (!string.IsNullOrEmpty(_Settings.ExternalAddress))
            {
                // Applied only with an external address, before Run is called.
                _FileServer.SetPassiveModeSettings(_Settings.ExternalAddress, (ushort?)_Settings.FileServerFromPort, (ushort?)_Settings.FileServerToPort);
            }
        }
    }
}
