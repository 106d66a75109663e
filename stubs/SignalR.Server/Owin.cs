// Stand-in for the server half of ASP.NET SignalR 2 and its Owin/Katana hosting, written for the
// Calnenia Updater: only WebApp.Start<T>, IAppBuilder and MapSignalR as UpdaterHubService calls them.

namespace Owin
{
    using Microsoft.AspNet.SignalR;

    public interface IAppBuilder
    {
    }

    public static class OwinExtensions
    {
        /// <summary>
        /// A null configuration becomes a default HubConfiguration in this stub, where SignalR
        /// throws ArgumentNullException; the stub also only stores the configuration on its own
        /// AppBuilder, so any other IAppBuilder fails the cast, instead of mapping middleware at
        /// /signalr.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            ((Microsoft.Owin.Hosting.AppBuilder)builder).SignalRConfiguration = configuration ?? new HubConfiguration();
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hosting;

    using global::Owin;

    public static class WebApp
    {
        /// <summary>Runs TStartup.Configuration(app) and serves the mapped hubs on url with HttpListener.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance(typeof(TStartup));
            var configure = typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) });
            if (configure == null)
            {
                throw new MissingMethodException(typeof(TStartup).FullName, "Configuration");
            }

            try
            {
                configure.Invoke(startup, new object[] { app });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }

            if (app.SignalRConfiguration == null)
            {
                throw new InvalidOperationException("MapSignalR was not called by " + typeof(TStartup).FullName);
            }

            var server = new HubServer(url, app.SignalRConfiguration, FindHubs(typeof(TStartup).Assembly));
            server.Start();
            return server;
        }

        private static IEnumerable<Type> FindHubs(Assembly startupAssembly)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic).ToList();
            if (!assemblies.Contains(startupAssembly))
            {
                assemblies.Add(startupAssembly);
            }

            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }

                foreach (var type in types)
                {
                    if (type != null && !type.IsAbstract && typeof(Hub).IsAssignableFrom(type))
                    {
                        yield return type;
                    }
                }
            }
        }
    }

    internal class AppBuilder : IAppBuilder
    {
        public HubConfiguration SignalRConfiguration { get; set; }
    }
}
