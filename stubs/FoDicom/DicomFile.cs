// Stands in for fo-dicom's DicomFile, which no registry here serves: own code that reads DICOM
// Part 10 files (the meta group, then the data set in Explicit or Implicit VR Little Endian), with
// only the members that the ScanFinder Engine calls.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Dicom
{
	/// <summary>
	/// A DICOM Part 10 file whose data set is read whole when it is opened.
	/// </summary>
	public class DicomFile
	{
		private const string ImplicitVrLittleEndian = "1.2.840.10008.1.2";
		private const uint UndefinedLength = 0xFFFFFFFF;
		private static readonly DicomTag ItemDelimitation = new DicomTag(0xFFFE, 0xE00D);
		private static readonly DicomTag SequenceDelimitation = new DicomTag(0xFFFE, 0xE0DD);
		private static readonly HashSet<string> VrsWithLongLength = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

		private byte[] bytes;
		private int position;
		private bool implicitVr;

		public DicomDataset Dataset { get; private set; }

		/// <summary>
		/// Throws DicomFileException for a file that is missing, has no "DICM" after its preamble
		/// or is cut short.
		/// </summary>
		public static async Task<DicomFile> OpenAsync(string path)
		{
			var file = new DicomFile();
			try
			{
				file.bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
				if (file.bytes.Length < 132 || Encoding.ASCII.GetString(file.bytes, 128, 4) != "DICM")
				{
					throw new DicomFileException($"{path} is not a DICOM file");
				}

				file.position = 132;
				var meta = file.ReadDataset(file.bytes.Length, 0x0002);
				file.implicitVr = meta.Get(DicomTag.TransferSyntaxUID, string.Empty) == ImplicitVrLittleEndian;
				file.Dataset = file.ReadDataset(file.bytes.Length, null);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				throw new DicomFileException($"Cannot read {path} as a DICOM file: {e.Message}", e);
			}

			return file;
		}

		/// <summary>
		/// Reads elements up to the end, an item delimitation or, with onlyGroup, the first element
		/// of another group.
		/// </summary>
		private DicomDataset ReadDataset(long end, ushort? onlyGroup)
		{
			var dataset = new DicomDataset();
			while (this.position < end)
			{
				var tag = this.PeekTag();
				if (onlyGroup.HasValue && tag.Group != onlyGroup.Value)
				{
					break;
				}

				this.position += 4;
				if (tag == ItemDelimitation)
				{
					this.position += 4;
					break;
				}

				var element = new DicomElement();
				uint length;
				if (this.implicitVr)
				{
					element.VR = DicomTag.ImplicitVr(tag);
					length = this.ReadUInt32();
				}
				else
				{
					element.VR = Encoding.ASCII.GetString(this.bytes, this.position, 2);
					this.position += 2;
					if (VrsWithLongLength.Contains(element.VR))
					{
						this.position += 2;
						length = this.ReadUInt32();
					}
					else
					{
						length = this.ReadUInt16(this.position);
						this.position += 2;
					}
				}

				if (length == UndefinedLength && tag == DicomTag.PixelData)
				{
					// Encapsulated (compressed) pixel data: the fragments are skipped, so the frames
					// can't be rendered.
					this.ReadItems(long.MaxValue, true);
				}
				else if (element.VR == "SQ" || length == UndefinedLength)
				{
					element.Items = this.ReadItems(length == UndefinedLength ? long.MaxValue : this.position + length, false);
				}
				else
				{
					element.Value = this.bytes.AsSpan(this.position, checked((int)length)).ToArray();
					this.position += (int)length;
				}

				dataset.Elements[tag] = element;
			}

			return dataset;
		}

		/// <summary>
		/// Reads the items of a sequence, each remembering its offset in the file.
		/// </summary>
		private List<DicomDataset> ReadItems(long end, bool skipFragments)
		{
			var items = new List<DicomDataset>();
			while (this.position < end)
			{
				var offset = this.position;
				var tag = this.PeekTag();
				this.position += 4;
				var length = this.ReadUInt32();
				if (tag == SequenceDelimitation)
				{
					break;
				}

				if (skipFragments)
				{
					this.position += checked((int)length);
					continue;
				}

				var item = this.ReadDataset(length == UndefinedLength ? long.MaxValue : this.position + length, null);
				item.Offset = offset;
				items.Add(item);
			}

			return items;
		}

		private DicomTag PeekTag()
		{
			return new DicomTag(this.ReadUInt16(this.position), this.ReadUInt16(this.position + 2));
		}

		private ushort ReadUInt16(int at)
		{
			return BinaryPrimitives.ReadUInt16LittleEndian(this.bytes.AsSpan(at));
		}

		private uint ReadUInt32()
		{
			this.position += 4;
			return BinaryPrimitives.ReadUInt32LittleEndian(this.bytes.AsSpan(this.position - 4));
		}
	}
}
