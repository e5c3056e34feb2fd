using System.IO;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
    /// <summary>
    /// A drive by its label, type and root path; two drives are equal when all three are.
    /// </summary>
    public class LogicalDrive
    {
        public string Label { get; set; }

        public DriveType DiskType { get; set; }

        public string Path { get; set; }

        public override bool Equals(object obj)
        {
            return obj is LogicalDrive other && this.Label == other.Label && this.DiskType == other.DiskType && this.Path == other.Path;
        }

        public override int GetHashCode()
        {
            return (this.Path ?? string.Empty).GetHashCode();
        }
    }
}
