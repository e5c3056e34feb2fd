/*
 * SignalR hub pipeline module that logs unhandled exceptions from hub method calls, naming the hub
 * type and method. Startup registers the one shared Instance and calls Initialize later to supply
 * the logger.
 */
using System;
using Microsoft.AspNetCore.SignalR.Hubs;
using Microsoft.Extensions.Logging;

namespace Valtara.Dranera.ScanFinder.Core
{
    public class ErrorHandlingModule : HubPipelineModule
    {
        private static ErrorHandlingModule instance;
        private ILogger logger;

        private ErrorHandlingModule()
        {
        }

        public static ErrorHandlingModule Instance
        {
            // Created on first access, after which the same object is returned.
            get { return instance ?? (instance = new ErrorHandlingModule()); }
        }

        public void Initialize(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger("Exception");
        }

        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            base.OnIncomingError(exceptionContext, invokerContext);
            // Before Initialize runs, logger is null and the error goes only to the base handler.
            if(logger != null) logger.LogError(0, exceptionContext.Error, "Unhandled exception in action {0}.{1}", invokerContext.Hub.GetType().Name, invokerContext.MethodDescriptor.Name);
        }
    }
}
