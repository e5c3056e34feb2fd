/*
 * Exposes to SignalR clients the machine's logical drives, the assembly's version and a list of
 * platform features. Drives are read from the injected file system when the hub is constructed,
 * and these methods only return them and never refresh them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;

namespace Valtara.Dranera.ScanFinder.Core.Hubs
{
    public class FileSystemHub : Hub
    {
        private readonly ILogger logger;
        private readonly LogicalDriveCollection drives;

        public FileSystemHub(IFileSystem fileSystem, ILoggerFactory loggerFactory)
        {
            if (null == fileSystem) throw new ArgumentNullException("fileSystem");
            if (null == loggerFactory) throw new ArgumentNullException("loggerFactory");

            drives = fileSystem.GetLogicalDrives();
            logger = loggerFactory.CreateLogger<FileSystemHub>();
        }

        public IEnumerable<LogicalDrive> GetDiscDrives()
        {
            logger.LogInformation("GetDiscDrives returning {0} drives", drives.Drives.Count());
            return drives.Drives;
        }

        public string GetVersion()
        {
            // Reports the version of the assembly that holds the hub's runtime type.
            return this.GetType().GetTypeInfo().Assembly.GetName().Version.ToString();
        }

        public string[] GetFeatures()
        {
            // Only Windows advertises the Usb feature; other platforms get an empty array rather
            // than null.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) 
            {
                return new string[] { "Usb" };
            }
            else
            {
                return new string[] { };
            }
        }
    }
}
