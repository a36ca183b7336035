// Stand-in for Unity's networking module (UnityWebRequest, WWWForm, WWW) over HttpClient.
// Requests for the platform's hosts go to the URL in CODINGBLOCK_PLATFORM when it is set.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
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
            DataProcessingError,
        }

        static readonly string[] platformHosts = { "auth.platform.example", "auth.platform-us.example", "api.portal.example", "storage.portal.example" };
        static CookieContainer cookies = new CookieContainer();
        static HttpClient client = NewClient();

        static UnityWebRequest()
        {
            Engine.OnReset += () =>
            {
                cookies = new CookieContainer();
                client = NewClient();
            };
        }

        static HttpClient NewClient()
        {
            var handler = new HttpClientHandler { CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = true };
            // A request that runs past 15 seconds ends as a ConnectionError here, and there is no
            // timeout property to change that; Unity's timeout defaults to 0, which means no
            // limit.
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        readonly string url;
        readonly HttpMethod method;
        readonly HttpContent content;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        HttpResponseMessage response;
        volatile bool done;

        public DownloadHandler downloadHandler { get; } = new DownloadHandler();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => done;
        public long responseCode { get; private set; }

        UnityWebRequest(string url, HttpMethod method, HttpContent content = null)
        {
            this.url = url;
            this.method = method;
            this.content = content;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, HttpMethod.Get);

        /// <summary>
        /// This request gets a downloadHandler like every other one here, whereas Unity's Delete
        /// comes with none, so its downloadHandler is null there.
        /// </summary>
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, HttpMethod.Delete);

        public static UnityWebRequest Post(string uri, WWWForm formData) => PostWwwForm(uri, formData.Encode());

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            return new UnityWebRequest(uri, HttpMethod.Post, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded"));
        }

        /// <summary>
        /// Adding a header after SendWebRequest is not checked here; Unity throws
        /// InvalidOperationException once the request has been sent.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetResponseHeader(string name)
        {
            if (response == null)
            {
                return null;
            }
            if (response.Headers.TryGetValues(name, out var values) || response.Content.Headers.TryGetValues(name, out values))
            {
                return string.Join(", ", values);
            }
            return null;
        }

        /// <summary>
        /// Calling this a second time starts a second send of the same object here, whereas Unity
        /// throws InvalidOperationException when a request is sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            Task.Run(Send);
            return op;
        }

        async Task Send()
        {
            try
            {
                var request = new HttpRequestMessage(method, Route(url)) { Content = content };
                foreach (var h in headers)
                {
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (content != null)
                        {
                            content.Headers.Remove(h.Key);
                            content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    else
                    {
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (" + e.GetBaseException().Message + ")";
            }
            done = true;
        }

        /// <summary>Points a request for one of the platform's hosts at CODINGBLOCK_PLATFORM (scheme, host, port), keeping path and query.</summary>
        internal static Uri Route(string url)
        {
            var uri = new Uri(url);
            string platform = Environment.GetEnvironmentVariable("CODINGBLOCK_PLATFORM");
            if (string.IsNullOrEmpty(platform) || Array.IndexOf(platformHosts, uri.Host) < 0)
            {
                return uri;
            }
            var target = new Uri(platform);
            return new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
        }

        public void Dispose()
        {
            response?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler
    {
        internal byte[] data = new byte[0];

        public string text => Encoding.UTF8.GetString(data);
    }
}

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }

        internal string Encode()
        {
            var parts = new List<string>();
            foreach (var f in fields)
            {
                parts.Add(Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? ""));
            }
            return string.Join("&", parts);
        }
    }

    /// <summary>Stand-in for Unity's old WWW download: a GET on the thread pool, waited on by a coroutine.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest request;

        public WWW(string url)
        {
            request = Networking.UnityWebRequest.Get(url);
            request.SendWebRequest();
        }

        public override bool keepWaiting => !request.isDone;
        public string error => request.isDone ? request.error : null;
        public byte[] bytes => request.downloadHandler.data;
        public int bytesDownloaded => request.downloadHandler.data.Length;
        public string text => request.downloadHandler.text;

        public void Dispose()
        {
            request.Dispose();
        }
    }
}
