using System.Collections.Generic;
using System.Linq;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
    /// <summary>
    /// A snapshot of the drives; two snapshots are equal when they hold equal drives in the same
    /// order.
    /// </summary>
    public class LogicalDriveCollection
    {
        public IEnumerable<LogicalDrive> Drives { get; set; } = Enumerable.Empty<LogicalDrive>();

        public override bool Equals(object obj)
        {
            return obj is LogicalDriveCollection other && this.Drives.SequenceEqual(other.Drives);
        }

        public override int GetHashCode()
        {
            return this.Drives.Count();
        }
    }
}
