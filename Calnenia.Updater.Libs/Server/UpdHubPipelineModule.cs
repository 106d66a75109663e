/*
 * Hooks into the SignalR hub pipeline to log each incoming call, each outgoing call to clients,
 * and each error raised while handling an incoming call; otherwise it keeps the default behaviour.
 */
namespace Calnenia.Updater.Libs.Server {
    using System;
    using Microsoft.AspNet.SignalR.Hubs;
    using Calnenia.Updater.Libs.Configuration;

    public class UpdHubPipelineModule : HubPipelineModule {

        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext) {
            Calnenia.Updater.Libs.Configuration.Logger.Error(exceptionContext.Error, "Incoming Error");
            Console.WriteLine(@"Incoming Error: " + exceptionContext.Error.Message);
            // Calling the base method after logging to the log and the console keeps SignalR's own
            // error handling.
            base.OnIncomingError(exceptionContext, invokerContext);
        }
        protected override bool OnBeforeIncoming(IHubIncomingInvokerContext context) {
            Calnenia.Updater.Libs.Configuration.Logger.Info("Invoking <" + context.MethodDescriptor.Name + "> on Service Hub <" + context.MethodDescriptor.Hub.Name + ">.");
            // Passing on the base result lets the call go ahead; returning false from this hook
            // would stop the invocation.
            return base.OnBeforeIncoming(context);
        }

        protected override bool OnBeforeOutgoing(IHubOutgoingInvokerContext context) {
            Calnenia.Updater.Libs.Configuration.Logger.Info("Invoking <" + context.Invocation.Method + "> on Client Hub <" + context.Invocation.Hub + ">.");
            return base.OnBeforeOutgoing(context);
        }
    }
}
