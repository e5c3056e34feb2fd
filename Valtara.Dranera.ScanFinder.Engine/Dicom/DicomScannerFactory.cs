/*
 * Builds one DicomScanner per session id, giving each the same file system, parser and logger
 * factory that the factory received in its constructor.
 */
using Microsoft.Extensions.Logging;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public class DicomScannerFactory : IDicomScannerFactory
    {
        private readonly IFileSystem fileSystem;
        private readonly IDicomParser parser;
        private readonly ILoggerFactory loggerFactory;

        public DicomScannerFactory(
            IFileSystem fileSystem, 
            IDicomParser parser, 
            ILoggerFactory loggerFactory
        )
        {
            this.fileSystem = fileSystem;
            this.parser = parser;
            this.loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Each call creates a new scanner; nothing is cached per session id.
        /// </summary>
        public IDicomScanner CreateScanner(string sessionId)
        {
            return new DicomScanner(this.fileSystem, this.parser, sessionId, this.loggerFactory);
        }
    }
}
