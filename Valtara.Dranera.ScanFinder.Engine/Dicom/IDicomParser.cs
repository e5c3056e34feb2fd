/*
 * Reads single DICOM files and DICOMDIR indexes into DicomFile values, and renders one frame of a
 * file as an image at a requested size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public interface IDicomParser
    {
        Task<DicomFile> TryParseAsync(string path);

        Task<Image> TryCreateImageAsync(DicomFile dicomFile, int frameNumber, Size imageSize);

        Task<IEnumerable<DicomFile>> ParseDicomDirAsync(string path);
    }
}
