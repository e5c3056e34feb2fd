/*
 * Registers the application's services with the dependency injection container, called from
 * Startup.ConfigureServices. Session, connection, drive watcher and file system hub controller are
 * singletons, so Startup.Configure resolves the same watcher and controller that the rest of the
 * app uses. Each resolution of the uploader factory, scanner factory, parser or file system gets a
 * new instance.
 */
using Valtara.Dranera.ScanFinder.Core.Controllers;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.Dicom;
using Valtara.Dranera.ScanFinder.Engine.Dicom.Session;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;
using Microsoft.AspNetCore.SignalR.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Valtara.Dranera.ScanFinder.Core
{
    internal static class DependencyInjectionServiceExtension
    {
        public static void AddDependencyInjection(this IServiceCollection services)
        {
            services.AddSingleton<ISessionManager, SessionManager>();
            services.AddSingleton<IConnectionManager, ConnectionManager>();
            services.AddSingleton<IDriveWatcher, DriveWatcher>();
            services.AddSingleton<IFileSystemHubController, FileSystemHubController>();
            services.AddTransient<IUploaderFactory, MyDraneraServiceUploaderFactory>();
            services.AddTransient<IDicomScannerFactory, DicomScannerFactory>();
            services.AddTransient<IDicomParser, DicomParser>();
            services.AddTransient<IFileSystem, DefaultFileSystem>();
        }
    }
}
