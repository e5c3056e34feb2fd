/*
 * Raises an event when the set of drives changes.
 */
using System;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
	public interface IDriveWatcher
	{
		event EventHandler<DrivesChangedEventArgs> OnDrivesChanged;
	}
}
