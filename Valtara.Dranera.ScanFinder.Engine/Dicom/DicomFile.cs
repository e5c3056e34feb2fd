namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    /// <summary>
    /// One scan file found by a search, with the fields shown for its series.
    /// </summary>
    public class DicomFile
    {
        public int Index { get; set; }

        public string SeriesId { get; set; }

        public string PatientName { get; set; }

        public string PatientBirthDate { get; set; }

        public string CreationDate { get; set; }

        public bool IsOutDated { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Every file holds at least one frame; a file read through DICOMDIR keeps this default.
        /// </summary>
        public int NumberOfFrames { get; set; } = 1;
    }
}
