/*
 * Notifies every client connected to the file-system hub that drives have changed. It reaches the
 * hub from outside it through the injected connection manager.
 */
using System;
using Microsoft.AspNetCore.SignalR.Infrastructure;
using Valtara.Dranera.ScanFinder.Core.Hubs;

namespace Valtara.Dranera.ScanFinder.Core.Controllers
{
    interface IFileSystemHubController
    {
        void BroadcastDrivesModified();
    }

    public class FileSystemHubController : IFileSystemHubController
    {
        private readonly IConnectionManager connectionManager;

        public FileSystemHubController(IConnectionManager connectionManager)
        {
            if (null == connectionManager) throw new ArgumentNullException("connectionManager");
            this.connectionManager = connectionManager;
        }

        public void BroadcastDrivesModified()
        {
            var context = connectionManager.GetHubContext<FileSystemHub>();
            // The client method is called by name at run time, so it must match the handler that
            // clients register.
            context.Clients.All.drivesModified();
        }
    }
}
