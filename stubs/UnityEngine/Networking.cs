// Stand-in for the Unity engine's UnityWebRequest, not Unity itself: real HTTP through
// System.Net.Http, sent on a background task and read by the coroutine once it is done.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        private string address;
        private string verb = "GET";
        private bool sent;

        // As in Unity, a request is sent once: after that its url and method can't change and it
        // can't be sent again.
        public string url
        {
            get { return address; }
            set { CheckUnsent(); address = value; }
        }

        public string method
        {
            get { return verb; }
            set { CheckUnsent(); verb = value; }
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Post(string url, WWWForm form)
        {
            return new UnityWebRequest(url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(form.data) { contentType = "application/x-www-form-urlencoded" },
                downloadHandler = new DownloadHandlerBuffer()
            };
        }

        public static UnityWebRequest Post(string url, Dictionary<string, string> formFields)
        {
            var form = new WWWForm();
            foreach (var field in formFields)
            {
                form.AddField(field.Key, field.Value);
            }
            return Post(url, form);
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        private void CheckUnsent()
        {
            if (sent)
            {
                throw new InvalidOperationException("This UnityWebRequest has already been sent");
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            CheckUnsent();
            sent = true;
            var operation = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            Task.Run(async () =>
            {
                try
                {
                    var message = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        if (uploadHandler.contentType != null)
                        {
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                        }
                    }
                    foreach (var header in headers)
                    {
                        // Content headers such as Content-Type go with the body, when there is one.
                        if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                        {
                            message.Content.Headers.Remove(header.Key);
                            message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using (var response = await client.SendAsync(message))
                    {
                        downloadHandler?.Receive(await response.Content.ReadAsByteArrayAsync(), null);
                        result = (int)response.StatusCode >= 400 ? Result.ProtocolError : Result.Success;
                    }
                }
                catch (Exception e)
                {
                    downloadHandler?.Receive(new byte[0], e.Message);
                    result = Result.ConnectionError;
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, which frees the request and, by
        /// default, its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UploadHandler
    {
        public byte[] data;
        public string contentType;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; } = new byte[0];
        public string error { get; private set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(data); }
        }

        internal void Receive(byte[] body, string failure)
        {
            data = body;
            error = failure;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    // Fields without files, sent url-encoded.
    public class WWWForm
    {
        private readonly List<string> fields = new List<string>();

        public byte[] data
        {
            get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); }
        }

        public void AddField(string fieldName, string value)
        {
            fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));
        }
    }
}
