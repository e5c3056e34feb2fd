namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    /// <summary>
    /// Counts the files done out of a total.
    /// </summary>
    public class ProgressStatus
    {
        private readonly int total;

        public ProgressStatus(int total)
        {
            this.total = total;
        }

        public int Done { get; set; }

        public int PercentDone => this.Done * 100 / this.total;
    }
}
