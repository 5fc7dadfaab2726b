// Stand-in for UnityEngine.Networking (UnityWebRequest, WWWForm, download handler): not Unity; requests are handed on to HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<(string name, string value)> fields = new List<(string, string)>();
        internal readonly List<(string name, byte[] data, string fileName, string mimeType)> files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) => fields.Add((fieldName, value ?? ""));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) => files.Add((fieldName, contents, fileName, mimeType));

        /// <summary>Fields alone go url-encoded; with files the form is multipart, as Unity sends it.</summary>
        internal HttpContent ToContent()
        {
            if (files.Count == 0) return new FormUrlEncodedContent(fields.ConvertAll(f => new KeyValuePair<string, string>(f.name, f.value)));
            var multipart = new MultipartFormDataContent();
            foreach (var (name, value) in fields) multipart.Add(new StringContent(value), name);
            foreach (var (name, data, fileName, mimeType) in files)
            {
                var part = new ByteArrayContent(data);
                part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mimeType ?? "application/octet-stream");
                multipart.Add(part, name, fileName);
            }
            return multipart;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = Array.Empty<byte>();
        /// <summary>
        /// This always decodes as UTF-8, whereas Unity's DownloadHandler.text honours a charset
        /// given in the response's Content-Type.
        /// </summary>
        public string text => System.Text.Encoding.UTF8.GetString(data);
    }

    public class UnityWebRequestAsyncOperation
    {
        internal Task<UnityWebRequest> task;
        public bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// All requests share one client with a fixed ten-minute limit; there is no timeout
        /// property as on Unity's UnityWebRequest.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public string method { get; set; }
        private WWWForm form;
        /// <summary>
        /// A download handler is created by default here, whereas Unity's two-argument constructor
        /// leaves downloadHandler null and only Get or Post attach one.
        /// </summary>
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST") { form = formData };
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = SendAsync() };

        private async Task<UnityWebRequest> SendAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (form != null) request.Content = form.ToContent();
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                long? length = response.Content.Headers.ContentLength;
                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var buffer = new MemoryStream();
                var chunk = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                {
                    buffer.Write(chunk, 0, read);
                    if (length > 0) downloadProgress = Math.Min(1f, (float)buffer.Length / length.Value);
                }
                downloadHandler.data = buffer.ToArray();
                downloadProgress = 1f;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.InnerException?.Message ?? ex.Message;
            }
            return this;
        }

        /// <summary>
        /// This does nothing, whereas Unity's Dispose releases the request's native resources and,
        /// by default, its download handler.
        /// </summary>
        public void Dispose() { }
    }
}
