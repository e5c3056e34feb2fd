/*
 * Creates an uploader for a given URL string.
 */
namespace Valtara.Dranera.ScanFinder.Engine
{
    public interface IUploaderFactory
    {
        IUploader CreateUploaderForUrl(string url);
    }
}
