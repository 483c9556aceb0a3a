// Stand-in for the TusDotNetClient fork the service was built against (not served). Only the
// members the service calls; speaks tus 1.0.0 (creation-with-upload, PATCH, HEAD) over HttpClient.
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace TusDotNetClient
{
    public delegate void ProgressDelegate(long bytesTransferred, long bytesTotal);

    /// <summary>An upload step; started when awaited, so that Progressed handlers can be attached first.</summary>
    public class TusOperation<T>
    {
        private readonly Func<ProgressDelegate, Task<T>> operation;
        private Task<T> task;

        public event ProgressDelegate Progressed;

        internal TusOperation(Func<ProgressDelegate, Task<T>> operation)
        {
            this.operation = operation;
        }

        public Task<T> Operation => task ??= operation((transferred, total) => Progressed?.Invoke(transferred, total));

        public TaskAwaiter<T> GetAwaiter() => Operation.GetAwaiter();
    }

    public class TusUploadResult
    {
        public string Url { get; internal set; }
        public FileInfo File { get; internal set; }
        public long Offset { get; internal set; }
        public long Length { get; internal set; }
        public double ChunkSize { get; internal set; }
        public bool IsComplete => Offset >= Length;
    }

    public class TusException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public TusException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    public class TusClient
    {
        private const string TusVersion = "1.0.0";
        private readonly HttpClient httpClient;

        public Dictionary<string, string> AdditionalHeaders { get; } = new Dictionary<string, string>();
        public bool SendChecksum { get; set; }

        public TusClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>POST with the first chunk in the body (creation-with-upload).</summary>
        public TusOperation<TusUploadResult> CreateWithUploadAsync(string url, FileInfo file, double chunkSize, params (string key, string value)[] metadata)
        {
            return new TusOperation<TusUploadResult>(async progress =>
            {
                var chunk = ChunkBytes(chunkSize);
                var length = file.Length;
                var first = await ReadChunk(file, 0, (int)Math.Min(chunk, length));
                using var request = NewRequest(HttpMethod.Post, url);
                request.Headers.Add("Upload-Length", length.ToString());
                if (metadata.Length > 0)
                {
                    request.Headers.Add("Upload-Metadata", string.Join(",", metadata.Select(m => $"{m.key} {Convert.ToBase64String(Encoding.UTF8.GetBytes(m.value ?? string.Empty))}")));
                }
                request.Content = ChunkContent(first);

                using var response = await httpClient.SendAsync(request);
                await EnsureSuccess(response);
                var location = response.Headers.Location ?? throw new TusException("Missing Location header", response.StatusCode);
                var result = new TusUploadResult
                {
                    Url = new Uri(new Uri(url), location).ToString(),
                    File = file,
                    Length = length,
                    ChunkSize = chunkSize,
                    Offset = ReadOffset(response) ?? first.Length
                };
                progress(result.Offset, length);
                return result;
            });
        }

        /// <summary>Sends the rest of an upload created by CreateWithUploadAsync.</summary>
        public TusOperation<TusUploadResult> UploadAsync(TusUploadResult result)
        {
            return new TusOperation<TusUploadResult>(async progress =>
            {
                await Patch(result, progress);
                return result;
            });
        }

        /// <summary>Resumes an upload at its URL: HEAD for the offset, then PATCH the rest.</summary>
        public TusOperation<TusUploadResult> UploadAsync(string url, FileInfo file, double chunkSize)
        {
            return new TusOperation<TusUploadResult>(async progress =>
            {
                using var head = NewRequest(HttpMethod.Head, url);
                using var response = await httpClient.SendAsync(head);
                await EnsureSuccess(response);
                var result = new TusUploadResult
                {
                    Url = url,
                    File = file,
                    Length = file.Length,
                    ChunkSize = chunkSize,
                    Offset = ReadOffset(response) ?? 0
                };
                await Patch(result, progress);
                return result;
            });
        }

        private async Task Patch(TusUploadResult result, ProgressDelegate progress)
        {
            var chunk = ChunkBytes(result.ChunkSize);
            while (!result.IsComplete)
            {
                var bytes = await ReadChunk(result.File, result.Offset, (int)Math.Min(chunk, result.Length - result.Offset));
                using var request = NewRequest(HttpMethod.Patch, result.Url);
                request.Headers.Add("Upload-Offset", result.Offset.ToString());
                request.Content = ChunkContent(bytes);
                using var response = await httpClient.SendAsync(request);
                await EnsureSuccess(response);
                result.Offset = ReadOffset(response) ?? result.Offset + bytes.Length;
                progress(result.Offset, result.Length);
            }
        }

        private HttpRequestMessage NewRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("Tus-Resumable", TusVersion);
            foreach (var header in AdditionalHeaders)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return request;
        }

        private ByteArrayContent ChunkContent(byte[] bytes)
        {
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
            if (SendChecksum)
            {
                content.Headers.TryAddWithoutValidation("Upload-Checksum", "sha1 " + Convert.ToBase64String(SHA1.HashData(bytes)));
            }
            return content;
        }

        private static long ChunkBytes(double chunkSizeMb) => Math.Max(1, (long)(chunkSizeMb * 1024 * 1024));

        private static async Task<byte[]> ReadChunk(FileInfo file, long offset, int count)
        {
            var buffer = new byte[count];
            await using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            stream.Seek(offset, SeekOrigin.Begin);
            await stream.ReadExactlyAsync(buffer, 0, count);
            return buffer;
        }

        private static long? ReadOffset(HttpResponseMessage response)
        {
            return response.Headers.TryGetValues("Upload-Offset", out var values) && long.TryParse(values.FirstOrDefault(), out var offset)
                ? offset
                : null;
        }

        private static async Task EnsureSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
                throw new TusException($"tus request failed: {(int)response.StatusCode} {response.ReasonPhrase} {body}", response.StatusCode);
            }
        }
    }
}
