namespace Valtara.Dranera.ScanFinder.Engine
{
    /// <summary>
    /// An uploaded file as the commit names it: its id, its name and how many blocks it took.
    /// </summary>
    public class UploadResult
    {
        public string FileId { get; set; }

        public string FileName { get; set; }

        public int BlockCount { get; set; }
    }
}
