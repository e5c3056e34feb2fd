using System;
using System.Drawing;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    /// <summary>
    /// Carries a preview image just made for a frame of a scan file.
    /// </summary>
    public class CreateNewImageEventArgs : EventArgs
    {
        public DicomFile Dicom { get; set; }

        public Image Image { get; set; }

        public int FrameNumber { get; set; }

        public int TotalNumberCreated { get; set; }
    }
}
