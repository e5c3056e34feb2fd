// Stands in for fo-dicom's DicomDataset, DicomTag, DicomPersonName and exceptions, which no
// registry here serves: own code with only the members and tags that the ScanFinder Engine calls
// or that the reader needs.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dicom
{
	/// <summary>
	/// The elements of a data set or sequence item, keyed by tag.
	/// </summary>
	public class DicomDataset
	{
		internal Dictionary<DicomTag, DicomElement> Elements { get; } = new Dictionary<DicomTag, DicomElement>();

		/// <summary>
		/// For a sequence item, the offset of its item tag in the file.
		/// </summary>
		internal int Offset { get; set; }

		/// <summary>
		/// Reads an element as string (trailing spaces and NULs trimmed), string[] (split at
		/// backslashes), int (IS text or US/UL binary), DateTime (DA) or DicomPersonName; gives the
		/// default when the element is absent or empty.
		/// </summary>
		public T Get<T>(DicomTag tag, T defaultValue)
		{
			if (!this.Elements.TryGetValue(tag, out var element) || element.Value == null || element.Value.Length == 0)
			{
				return defaultValue;
			}

			if (element.VR == "US")
			{
				return (T)(object)(int)BinaryPrimitives.ReadUInt16LittleEndian(element.Value);
			}

			if (element.VR == "UL")
			{
				return (T)(object)(int)BinaryPrimitives.ReadUInt32LittleEndian(element.Value);
			}

			var text = Encoding.Latin1.GetString(element.Value).TrimEnd(' ', '\0');
			if (text.Length == 0)
			{
				return defaultValue;
			}

			object value = typeof(T) == typeof(string[]) ? text.Split('\\')
				: typeof(T) == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture)
				: typeof(T) == typeof(DateTime) ? DateTime.ParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture)
				: typeof(T) == typeof(DicomPersonName) ? new DicomPersonName(text)
				: (object)text;
			return (T)value;
		}
	}

	/// <summary>
	/// One element: its value representation and either its value or its sequence items.
	/// </summary>
	internal class DicomElement
	{
		public string VR { get; set; }

		public byte[] Value { get; set; }

		public List<DicomDataset> Items { get; set; }
	}

	/// <summary>
	/// A (group, element) tag.
	/// </summary>
	public readonly record struct DicomTag(ushort Group, ushort Element)
	{
		public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
		public static readonly DicomTag OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity = new DicomTag(0x0004, 0x1200);
		public static readonly DicomTag DirectoryRecordSequence = new DicomTag(0x0004, 0x1220);
		public static readonly DicomTag OffsetOfTheNextDirectoryRecord = new DicomTag(0x0004, 0x1400);
		public static readonly DicomTag OffsetOfReferencedLowerLevelDirectoryEntity = new DicomTag(0x0004, 0x1420);
		public static readonly DicomTag ReferencedFileID = new DicomTag(0x0004, 0x1500);
		public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);
		public static readonly DicomTag SeriesDate = new DicomTag(0x0008, 0x0021);
		public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
		public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
		public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
		public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
		public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
		public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004);
		public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008);
		public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
		public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
		public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
		public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
		public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);

		/// <summary>
		/// The value representations that Implicit VR data leaves out, for the binary and sequence
		/// tags above; every other tag is read as text.
		/// </summary>
		private static readonly Dictionary<DicomTag, string> ImplicitVrs = new Dictionary<DicomTag, string>
		{
			{ OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, "UL" },
			{ DirectoryRecordSequence, "SQ" },
			{ OffsetOfTheNextDirectoryRecord, "UL" },
			{ OffsetOfReferencedLowerLevelDirectoryEntity, "UL" },
			{ SamplesPerPixel, "US" },
			{ Rows, "US" },
			{ Columns, "US" },
			{ BitsAllocated, "US" },
			{ PixelRepresentation, "US" },
			{ PixelData, "OW" },
		};

		internal static string ImplicitVr(DicomTag tag)
		{
			return ImplicitVrs.TryGetValue(tag, out var vr) ? vr : "UN";
		}
	}

	/// <summary>
	/// A person name (PN) as "Last^First".
	/// </summary>
	public class DicomPersonName
	{
		public DicomPersonName(string value)
		{
			var parts = value.Split('^');
			this.Last = parts[0];
			this.First = parts.Length > 1 ? parts[1] : string.Empty;
		}

		public string Last { get; }

		public string First { get; }
	}

	/// <summary>
	/// Base of the DICOM errors.
	/// </summary>
	public class DicomException : Exception
	{
		public DicomException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}

	/// <summary>
	/// A file that can't be read as DICOM.
	/// </summary>
	public class DicomFileException : DicomException
	{
		public DicomFileException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}
}
