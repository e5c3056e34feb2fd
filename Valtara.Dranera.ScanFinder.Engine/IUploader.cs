/*
 * Uploads files one path at a time under an order id with a callback taking two integers, then
 * commits UploadResult values such as those returned for that order, together with a file type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valtara.Dranera.ScanFinder.Engine
{
	public interface IUploader
	{
		Task<UploadResult> UploadAsync(string path, string orderId, CancellationToken token, Action<int, int> onBlockUpload);

        Task CommitAsync(string orderId, string fileType, IEnumerable<UploadResult> items, CancellationToken token);
	}
}
