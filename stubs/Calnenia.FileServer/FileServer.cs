// Stand-in for the maker's own library Calnenia.FileServer (not available): it has only the members
// the updater calls and hands the real work on to the FubarDev.FtpServer package. It serves one
// folder read-only over FTP; a login must give the server's key as its password (any user name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.DotNet;
using FubarDev.FtpServer.FileSystem.Error;
using Microsoft.Extensions.DependencyInjection;

namespace Calnenia.FileServer
{
    public class FileServer
    {
        private readonly object _Lock = new object();
        private readonly ManualResetEvent _Stopped = new ManualResetEvent(false);
        private readonly string _IPAddress;
        private readonly int _Port;
        private readonly string _RootPath;
        private readonly string _Key;
        private string _ExternalAddress;
        private ushort? _FromPort;
        private ushort? _ToPort;
        private ServiceProvider _Services;
        private IFtpServerHost _Host;

        public FileServer(string ipAddress, int? port, string rootPath, string key)
        {
            _IPAddress = ipAddress;
            _Port = port ?? 21;
            _RootPath = rootPath;
            _Key = key;
        }

        public void SetPassiveModeSettings(string externalAddress, ushort? fromPort, ushort? toPort)
        {
            _ExternalAddress = externalAddress;
            _FromPort = fromPort;
            _ToPort = toPort;
        }

        // Serves until Stop is called.
        public void Run()
        {
            lock (_Lock)
            {
                ServiceCollection services = new ServiceCollection();
                services.AddFtpServer(builder => { });
                services.AddSingleton<IMembershipProvider>(new KeyMembershipProvider(_Key));
                services.AddSingleton<IFileSystemClassFactory>(new ReadOnlyFileSystemFactory(_RootPath));
                services.Configure<FtpServerOptions>(options =>
                {
                    options.ServerAddress = _IPAddress;
                    options.Port = _Port;
                });
                if (!string.IsNullOrEmpty(_ExternalAddress))
                {
                    services.Configure<SimplePasvOptions>(options =>
                    {
                        options.PublicAddress = IPAddress.Parse(_ExternalAddress);
                        options.PasvMinPort = _FromPort;
                        options.PasvMaxPort = _ToPort;
                    });
                }
                _Stopped.Reset();
                _Services = services.BuildServiceProvider();
                _Host = _Services.GetRequiredService<IFtpServerHost>();
                IFtpServer server = _Services.GetRequiredService<IFtpServer>();
                ManualResetEvent listening = new ManualResetEvent(false);
                server.ListenerStarted += (sender, e) => listening.Set();
                try
                {
                    _Host.StartAsync(CancellationToken.None).Wait();
                    WaitUntilListening(server, listening);
                }
                catch
                {
                    Shutdown();
                    throw;
                }
            }
            _Stopped.WaitOne();
        }

        public void Stop()
        {
            lock (_Lock)
            {
                Shutdown();
            }
        }

        // The server listens on a background task and stops quietly when it cannot; say so here.
        private void WaitUntilListening(IFtpServer server, WaitHandle listening)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!listening.WaitOne(50))
            {
                if (server.Status == FtpServiceStatus.Stopped || DateTime.UtcNow > deadline)
                {
                    throw new InvalidOperationException(string.Format("The file server cannot listen on {0}:{1}.", _IPAddress, _Port));
                }
            }
        }

        private void Shutdown()
        {
            if (_Services == null)
            {
                return;
            }
            // Under Mono the server may throw here when a client has just quit.
            try
            {
                _Host.StopAsync(CancellationToken.None).Wait();
            }
            catch (Exception)
            {
            }
            try
            {
                _Services.Dispose();
            }
            catch (Exception)
            {
            }
            _Host = null;
            _Services = null;
            _Stopped.Set();
        }

        private class KeyMembershipProvider : IMembershipProvider
        {
            private readonly string _Key;

            public KeyMembershipProvider(string key)
            {
                _Key = key;
            }

            public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
            {
                if (password != _Key)
                {
                    return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                }
                ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, "key");
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
            }
        }

        private class ReadOnlyFileSystemFactory : IFileSystemClassFactory
        {
            private readonly string _RootPath;

            public ReadOnlyFileSystemFactory(string rootPath)
            {
                _RootPath = rootPath;
            }

            public Task<IUnixFileSystem> Create(IAccountInformation accountInformation)
            {
                return Task.FromResult<IUnixFileSystem>(new ReadOnlyFileSystem(new DotNetFileSystem(_RootPath, false)));
            }
        }

        // Lists and reads through the DotNet file system; every change is refused.
        private class ReadOnlyFileSystem : IUnixFileSystem
        {
            private readonly IUnixFileSystem _Inner;

            public ReadOnlyFileSystem(IUnixFileSystem inner)
            {
                _Inner = inner;
            }

            public bool SupportsAppend
            {
                get { return false; }
            }

            public bool SupportsNonEmptyDirectoryDelete
            {
                get { return false; }
            }

            public StringComparer FileSystemEntryComparer
            {
                get { return _Inner.FileSystemEntryComparer; }
            }

            public IUnixDirectoryEntry Root
            {
                get { return _Inner.Root; }
            }

            public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken)
            {
                return _Inner.GetEntriesAsync(directoryEntry, cancellationToken);
            }

            public Task<IUnixFileSystemEntry> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken)
            {
                return _Inner.GetEntryByNameAsync(directoryEntry, name, cancellationToken);
            }

            public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken)
            {
                return _Inner.OpenReadAsync(fileEntry, startPosition, cancellationToken);
            }

            public Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task<IBackgroundTransfer> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task<IBackgroundTransfer> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task<IBackgroundTransfer> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken)
            {
                throw Refused();
            }

            private static Exception Refused()
            {
                return new FileUnavailableException("The file server is read-only.");
            }
        }
    }
}
