/*
 * Configures the ASP.NET Core app. It builds configuration, registers CORS, logging, application
 * services and SignalR, and then maps the SignalR endpoint and links drive changes to hub
 * broadcasts. ConfigureServices runs before Configure. ErrorHandlingModule is added in
 * ConfigureServices but only gets its logger in Configure, so hub errors before that point are not
 * logged by it.
 */
using System;
using System.Reflection;
using Valtara.Dranera.ScanFinder.Core.Controllers;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using NLog.Web;

namespace Valtara.Dranera.ScanFinder.Core
{
    public class Startup
    {
        public Startup(IHostingEnvironment env)
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", true, true)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", true)
                .AddEnvironmentVariables();
            Configuration = builder.Build();
        }

        public IConfigurationRoot Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Origins accepted by the AllowCosm policy, which also allows credentials on
            // cross-origin requests.
            var cosmUrls = new []
            {
                "https://planning-service.example",
                "https://planning-service-staging.example",
                "https://planning-service-test.example",
                "https://planning-service-dev.example",
                "https://planning-service-local.example:25583",
                "https://127.0.0.1:25583"
            };

            services.AddCors(
                options => options.AddPolicy("AllowCosm",
                    policy => policy
                        .WithOrigins(cosmUrls)
                        .AllowCredentials()));

            services.AddLogging(logging => logging
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddDebug()
                .AddNLogWeb(new NLogAspNetCoreOptions { RemoveLoggerFactoryFilter = false }));

            services.AddDependencyInjection();
            services.AddSignalR(options => options.Hubs.PipelineModules.Add(ErrorHandlingModule.Instance));
        }
        
        public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
        {
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(System.IO.Path.Combine(env.ContentRootPath, "NLog.config"));

            ErrorHandlingModule.Instance.Initialize(loggerFactory);

            var logger = loggerFactory.CreateLogger("Init");
            logger.LogInformation("Starting service, version = {0}", Assembly.GetEntryAssembly().GetName().Version.ToString());

            // CORS is applied before the /signalr branch so that SignalR requests also receive the
            // policy's headers.
            app.UseCors("AllowCosm");
            app.Map("/signalr", map => { map.RunSignalR(); });

            var driveWatcher = app.ApplicationServices.GetService<IDriveWatcher>();
            var fileSystemHubController = app.ApplicationServices.GetService<IFileSystemHubController>();
            // The watcher and controller are singletons, so this subscription lasts for the app's
            // lifetime. Each drive change causes one broadcast.
            driveWatcher.OnDrivesChanged += (s, e) => { fileSystemHubController.BroadcastDrivesModified(); };
        }
    }
}
