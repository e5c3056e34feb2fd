// Stands in for fo-dicom's Dicom.Imaging renderer, which no registry here serves: a plain
// renderer of uncompressed monochrome pixel data, own code with only the members that the
// ScanFinder Engine calls.
using System;
using System.Buffers.Binary;
using System.Linq;

namespace Dicom.Imaging
{
	/// <summary>
	/// Renders frames of 8- or 16-bit MONOCHROME1/MONOCHROME2 pixel data; anything else throws.
	/// </summary>
	public class DicomImage
	{
		private readonly DicomDataset dataset;

		public DicomImage(DicomDataset dataset, int frame)
		{
			this.dataset = dataset ?? throw new ArgumentNullException(nameof(dataset));
		}

		public int Width => this.dataset.Get(DicomTag.Columns, 0);

		public int Height => this.dataset.Get(DicomTag.Rows, 0);

		/// <summary>
		/// Maps the frame linearly from its lowest to its highest value onto 0-255 grey (inverted
		/// for MONOCHROME1) as B, G, R, A bytes.
		/// </summary>
		public RenderedImage RenderImage(int frame)
		{
			var photometric = this.dataset.Get(DicomTag.PhotometricInterpretation, string.Empty);
			var bits = this.dataset.Get(DicomTag.BitsAllocated, 0);
			var pixelData = this.dataset.Elements.TryGetValue(DicomTag.PixelData, out var element) ? element.Value : null;
			if ((photometric != "MONOCHROME1" && photometric != "MONOCHROME2") || (bits != 8 && bits != 16) || pixelData == null || this.dataset.Get(DicomTag.SamplesPerPixel, 1) != 1)
			{
				throw new NotSupportedException($"Cannot render {photometric} pixel data of {bits} bits");
			}

			var count = this.Width * this.Height;
			var signed = this.dataset.Get(DicomTag.PixelRepresentation, 0) == 1;
			var frameLength = count * bits / 8;
			var data = pixelData.AsSpan(frame * frameLength, frameLength);
			var values = new int[count];
			for (var i = 0; i < count; i++)
			{
				values[i] = bits == 8 ? data[i] : signed ? BinaryPrimitives.ReadInt16LittleEndian(data.Slice(2 * i)) : BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2 * i));
			}

			int min = values.Min(), max = values.Max();
			var bytes = new byte[count * 4];
			for (var i = 0; i < count; i++)
			{
				var grey = max == min ? 0 : (values[i] - min) * 255 / (max - min);
				bytes[4 * i] = bytes[4 * i + 1] = bytes[4 * i + 2] = (byte)(photometric == "MONOCHROME1" ? 255 - grey : grey);
				bytes[4 * i + 3] = 255;
			}

			return new RenderedImage(bytes);
		}
	}

	/// <summary>
	/// A rendered frame as 32-bit B, G, R, A pixels.
	/// </summary>
	public class RenderedImage
	{
		private readonly byte[] bytes;

		public RenderedImage(byte[] bytes)
		{
			this.bytes = bytes;
		}

		public byte[] AsBytes()
		{
			return this.bytes;
		}
	}
}
