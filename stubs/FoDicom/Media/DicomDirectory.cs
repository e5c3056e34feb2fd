// Stands in for fo-dicom's Dicom.Media (DICOMDIR), which no registry here serves: own code that
// follows the directory's own record offsets, with only the members that the ScanFinder Engine
// calls.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dicom.Media
{
	/// <summary>
	/// A DICOMDIR index whose records are linked by their offsets in the file.
	/// </summary>
	public class DicomDirectory
	{
		private readonly DicomDataset dataset;
		private readonly Dictionary<int, DicomDataset> records;

		private DicomDirectory(DicomDataset dataset)
		{
			this.dataset = dataset;
			this.records = dataset.Elements.TryGetValue(DicomTag.DirectoryRecordSequence, out var sequence) && sequence.Items != null
				? sequence.Items.ToDictionary(x => x.Offset)
				: new Dictionary<int, DicomDataset>();
		}

		public IEnumerable<DicomDirectoryRecord> RootDirectoryRecordCollection => this.Records(this.dataset.Get(DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0));

		public static async Task<DicomDirectory> OpenAsync(string path)
		{
			return new DicomDirectory((await DicomFile.OpenAsync(path).ConfigureAwait(false)).Dataset);
		}

		/// <summary>
		/// The record at the offset and those that follow it through their next-record offsets.
		/// </summary>
		internal IEnumerable<DicomDirectoryRecord> Records(int offset)
		{
			while (offset != 0 && this.records.TryGetValue(offset, out var record))
			{
				yield return new DicomDirectoryRecord(this, record);
				offset = record.Get(DicomTag.OffsetOfTheNextDirectoryRecord, 0);
			}
		}
	}

	/// <summary>
	/// One record of the index (patient, study, series or image) with the records below it.
	/// </summary>
	public class DicomDirectoryRecord
	{
		private readonly DicomDirectory directory;
		private readonly DicomDataset dataset;

		internal DicomDirectoryRecord(DicomDirectory directory, DicomDataset dataset)
		{
			this.directory = directory;
			this.dataset = dataset;
		}

		public IEnumerable<DicomDirectoryRecord> LowerLevelDirectoryRecordCollection => this.directory.Records(this.dataset.Get(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, 0));

		public T Get<T>(DicomTag tag, T defaultValue)
		{
			return this.dataset.Get(tag, defaultValue);
		}
	}
}
