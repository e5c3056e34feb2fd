namespace Valtara.Dranera.ScanFinder.Engine
{
    /// <summary>
    /// Creates uploaders for the MyDranera upload service.
    /// </summary>
    public class MyDraneraServiceUploaderFactory : IUploaderFactory
    {
        public IUploader CreateUploaderForUrl(string url)
        {
            return new MyDraneraServiceUploader(url);
        }
    }
}
