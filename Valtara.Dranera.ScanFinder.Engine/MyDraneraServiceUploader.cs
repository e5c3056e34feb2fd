/*
 * Uploads files to an order of the upload service, then commits them. UploadAsync is called once
 * per file with an order id. It sends that file block by block under a fresh file id and returns
 * an UploadResult. CommitAsync then posts the results gathered for the same order, with a file
 * type, as one JSON body. Every request goes through SendAsync on one static HttpClient shared by
 * all instances, which turns an unreachable server or a failed status into UploadFailedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valtara.Dranera.ScanFinder.Engine
{
    /// <summary>
    /// Uploads files to an order of the MyDranera upload service in blocks of a fixed size, each
    /// file under a new id, then commits them in one call.
    /// </summary>
    public class MyDraneraServiceUploader : IUploader
    {
        private const int BlockSize = 1024 * 1024;

        private static readonly HttpClient Client = new HttpClient();

        private readonly string url;

        public MyDraneraServiceUploader(string url)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            this.url = url.TrimEnd('/');
        }

        /// <summary>
        /// Sends block n (from 1) as PUT orders/{orderId}/files/{fileId}/blocks/{n} and reports
        /// (n, blockCount) after each block.
        /// </summary>
        public async Task<UploadResult> UploadAsync(string path, string orderId, CancellationToken token, Action<int, int> onBlockUpload)
        {
            using (var file = File.OpenRead(path))
            {
                var result = new UploadResult
                {
                    FileId = Guid.NewGuid().ToString("N"),
                    FileName = Path.GetFileName(path),
                    BlockCount = (int)((file.Length + BlockSize - 1) / BlockSize),
                };
                var buffer = new byte[BlockSize];

                for (var n = 1; n <= result.BlockCount; n++)
                {
                    token.ThrowIfCancellationRequested();
                    // With throwOnEndOfStream false, the last block comes back shorter instead of
                    // throwing, and the content sent is cut to the bytes read.
                    var length = await file.ReadAtLeastAsync(buffer, BlockSize, false, token);
                    await this.SendAsync(HttpMethod.Put, $"orders/{orderId}/files/{result.FileId}/blocks/{n}", new ByteArrayContent(buffer, 0, length), token);
                    onBlockUpload?.Invoke(n, result.BlockCount);
                }

                return result;
            }
        }

        public Task CommitAsync(string orderId, string fileType, IEnumerable<UploadResult> items, CancellationToken token)
        {
            var body = JsonSerializer.Serialize(new { fileType, files = items });
            return this.SendAsync(HttpMethod.Post, $"orders/{orderId}/commit", new StringContent(body, Encoding.UTF8, "application/json"), token);
        }

        /// <summary>
        /// A failed status, or a server that can't be reached, becomes UploadFailedException.
        /// </summary>
        private async Task SendAsync(HttpMethod method, string path, HttpContent content, CancellationToken token)
        {
            HttpResponseMessage response;
            try
            {
                response = await Client.SendAsync(new HttpRequestMessage(method, $"{this.url}/{path}") { Content = content }, token);
            }
            catch (HttpRequestException e)
            {
                throw new UploadFailedException($"Cannot reach {this.url}: {e.Message}", e);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The body is read while the response is still undisposed so the error message
                    // can carry the server's answer.
                    var answer = await response.Content.ReadAsStringAsync();
                    throw new UploadFailedException($"{method} {path} failed with status {(int)response.StatusCode} {response.ReasonPhrase}: {answer}");
                }
            }
        }
    }
}
