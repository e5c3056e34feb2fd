/*
 * Carries the DicomFile that DicomsOnDisc has just stored when it raises FoundNewDicom.
 */
using System;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public class FoundNewDicomEventArgs : EventArgs
    {
        public FoundNewDicomEventArgs(DicomFile dicom)
        {
            Dicom = dicom;
        }

        public DicomFile Dicom { get; private set; }
    }
}
