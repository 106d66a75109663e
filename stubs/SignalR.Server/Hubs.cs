// Stand-in for the server half of ASP.NET SignalR 2 and its Owin/Katana hosting, written for the
// Calnenia Updater: the hub, configuration and pipeline types that UpdaterHubService and
// UpdHubPipelineModule use, with only the members they call.

namespace Microsoft.AspNet.SignalR
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Microsoft.AspNet.SignalR.Hubs;

    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }

        public HubConnectionContext Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.CompletedTask;
        }

        public virtual Task OnReconnected()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class HubException : Exception
    {
        public HubException(string message, object errorData)
            : base(message)
        {
            ErrorData = errorData;
        }

        public object ErrorData { get; private set; }
    }

    /// <summary>
    /// HubConfiguration here leaves EnableJavaScriptProxies false by default, while SignalR's
    /// constructor sets it to true.
    /// </summary>
    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }

        public bool EnableJavaScriptProxies { get; set; }
    }

    public interface IConfigurationManager
    {
        TimeSpan ConnectionTimeout { get; set; }

        TimeSpan DisconnectTimeout { get; set; }

        TimeSpan KeepAlive { get; set; }
    }

    public class HubPipeline
    {
        private readonly List<HubPipelineModule> _Modules = new List<HubPipelineModule>();

        internal HubPipelineModule[] Modules
        {
            get
            {
                lock (_Modules)
                {
                    return _Modules.ToArray();
                }
            }
        }

        public HubPipeline AddModule(HubPipelineModule module)
        {
            lock (_Modules)
            {
                _Modules.Add(module);
            }

            return this;
        }
    }

    public static class GlobalHost
    {
        public static IConfigurationManager Configuration { get; } = new ConfigurationManager();

        public static HubPipeline HubPipeline { get; } = new HubPipeline();

        private class ConfigurationManager : IConfigurationManager
        {
            public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(110);

            /// <summary>
            /// Setting DisconnectTimeout here checks nothing and leaves KeepAlive as it was, unlike
            /// SignalR, which rejects values under six seconds and sets KeepAlive to a third of the
            /// new timeout.
            /// </summary>
            public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

            public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(10);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    using System;
    using System.Dynamic;
    using System.Security.Principal;
    using System.Threading.Tasks;

    using Microsoft.AspNet.SignalR.Hosting;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    public class HubCallerContext
    {
        internal HubCallerContext(string connectionId, IPrincipal user)
        {
            ConnectionId = connectionId;
            User = user;
        }

        public string ConnectionId { get; private set; }

        public IPrincipal User { get; private set; }
    }

    /// <summary>Hub.Clients: dynamic proxies whose every method call becomes a client invocation.</summary>
    public class HubConnectionContext
    {
        private readonly HubServer _Server;

        private readonly string _HubName;

        private readonly string _CallerId;

        internal HubConnectionContext(HubServer server, string hubName, string callerId)
        {
            _Server = server;
            _HubName = hubName;
            _CallerId = callerId;
        }

        public dynamic All
        {
            get
            {
                return new ClientProxy(_Server, _HubName, null);
            }
        }

        public dynamic Caller
        {
            get
            {
                return new ClientProxy(_Server, _HubName, _CallerId);
            }
        }

        public dynamic Client(string connectionId)
        {
            if (string.IsNullOrEmpty(connectionId))
            {
                throw new ArgumentException("Argument cannot be null or empty", nameof(connectionId));
            }

            return new ClientProxy(_Server, _HubName, connectionId);
        }

        private class ClientProxy : DynamicObject
        {
            private readonly HubServer _Server;

            private readonly string _HubName;

            private readonly string _ConnectionId;

            public ClientProxy(HubServer server, string hubName, string connectionId)
            {
                _Server = server;
                _HubName = hubName;
                _ConnectionId = connectionId;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                _Server.InvokeClients(_ConnectionId, new ClientHubInvocation(_HubName, binder.Name, args));
                result = Task.CompletedTask;
                return true;
            }
        }
    }

    public class HubDescriptor
    {
        internal HubDescriptor(string name, Type hubType)
        {
            Name = name;
            HubType = hubType;
        }

        public string Name { get; private set; }

        public Type HubType { get; private set; }
    }

    public class MethodDescriptor
    {
        internal MethodDescriptor(string name, HubDescriptor hub)
        {
            Name = name;
            Hub = hub;
        }

        public string Name { get; private set; }

        public HubDescriptor Hub { get; private set; }
    }

    public class ClientHubInvocation
    {
        internal ClientHubInvocation(string hub, string method, object[] args)
        {
            Hub = hub;
            Method = method;
            Args = args;
        }

        public string Hub { get; private set; }

        public string Method { get; private set; }

        public object[] Args { get; private set; }
    }

    public class ExceptionContext
    {
        internal ExceptionContext(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }

    public interface IHubIncomingInvokerContext
    {
        MethodDescriptor MethodDescriptor { get; }
    }

    public interface IHubOutgoingInvokerContext
    {
        ClientHubInvocation Invocation { get; }
    }

    public abstract class HubPipelineModule
    {
        internal bool RunBeforeIncoming(IHubIncomingInvokerContext context)
        {
            return OnBeforeIncoming(context);
        }

        internal bool RunBeforeOutgoing(IHubOutgoingInvokerContext context)
        {
            return OnBeforeOutgoing(context);
        }

        internal void RunIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            OnIncomingError(exceptionContext, invokerContext);
        }

        protected virtual bool OnBeforeIncoming(IHubIncomingInvokerContext context)
        {
            return true;
        }

        protected virtual bool OnBeforeOutgoing(IHubOutgoingInvokerContext context)
        {
            return true;
        }

        protected virtual void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
        }
    }
}
