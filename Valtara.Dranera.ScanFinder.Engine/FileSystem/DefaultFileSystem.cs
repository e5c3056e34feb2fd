using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
    /// <summary>
    /// The machine's own drives and files.
    /// </summary>
    public class DefaultFileSystem : IFileSystem
    {
        /// <summary>
        /// The drives that are ready, in the order the system gives them.
        /// </summary>
        public LogicalDriveCollection GetLogicalDrives()
        {
            return new LogicalDriveCollection
            {
                Drives = DriveInfo.GetDrives()
                    .Where(x => x.IsReady)
                    .Select(x => new LogicalDrive { Label = x.VolumeLabel, DiskType = x.DriveType, Path = x.RootDirectory.FullName })
                    .ToArray()
            };
        }

        public IEnumerable<string> GetAllFiles(string path, bool recursive)
        {
            return Directory.EnumerateFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }
    }
}
