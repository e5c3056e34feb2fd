/*
 * Abstracts drive listing, file enumeration under a path (optionally recursive) and existence
 * checks.
 */
using System.Collections.Generic;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;

namespace Valtara.Dranera.ScanFinder.Engine
{
    public interface IFileSystem
    {
        LogicalDriveCollection GetLogicalDrives();

        IEnumerable<string> GetAllFiles(string path, bool recursive);

        bool Exists(string path);
    }
}
