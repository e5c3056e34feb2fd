/*
 * Builds a scanner bound to a session id; SessionManager calls it once for each new session.
 */
namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public interface IDicomScannerFactory
    {
        IDicomScanner CreateScanner(string sessionId);
    }
}
