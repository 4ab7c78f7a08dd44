// Stand-in for WinRT Windows.Web.Http (HttpClient, HttpResponseMessage, IHttpContent, HttpStringContent, HttpStatusCode);
// it hands every request on to System.Net.Http.HttpClient.
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http.Headers;
using Net = System.Net.Http;

namespace Windows.Web.Http
{
    /// <summary>
    /// Only two of WinRT's many status codes are named, so any other code cast in StatusCode is an
    /// unnamed value of this enum.
    /// </summary>
    public enum HttpStatusCode
    {
        None = 0,
        Unauthorized = 401,
    }

    public interface IHttpContent
    {
        Task<string> ReadAsStringAsync();
    }

    /// <summary>
    /// Unlike WinRT, this class does not implement IHttpContent and is accepted only by this stub's
    /// PostAsync.
    /// </summary>
    public sealed class HttpStringContent
    {
        private readonly string _content;
        private readonly string _mediaType;

        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _mediaType = mediaType;
        }

        /// <summary>The content as System.Net.Http sends it, in UTF-8 (UnicodeEncoding's one value).</summary>
        internal Net.HttpContent ToNetContent()
        {
            return new Net.StringContent(_content, new System.Text.UTF8Encoding(false), _mediaType);
        }
    }

    /// <summary>The body of a response, as System.Net.Http received it.</summary>
    internal sealed class ReceivedContent : IHttpContent
    {
        private readonly Net.HttpContent _content;

        internal ReceivedContent(Net.HttpContent content)
        {
            _content = content;
        }

        public Task<string> ReadAsStringAsync()
        {
            return _content == null ? Task.FromResult(string.Empty) : _content.ReadAsStringAsync();
        }
    }

    public sealed class HttpResponseMessage
    {
        private readonly Net.HttpResponseMessage _response;

        internal HttpResponseMessage(Net.HttpResponseMessage response)
        {
            _response = response;
            Content = new ReceivedContent(response.Content);
        }

        public HttpStatusCode StatusCode => (HttpStatusCode)(int)_response.StatusCode;

        public IHttpContent Content { get; }

        /// <summary>Throws when the status code is not 2xx.</summary>
        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            // Throws System.Net.Http's HttpRequestException, not the exception WinRT's
            // EnsureSuccessStatusCode raises.
            _response.EnsureSuccessStatusCode();
            return this;
        }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly Net.HttpClient _client = new Net.HttpClient();

        public HttpClient()
        {
            DefaultRequestHeaders = new HttpRequestHeaderCollection(_client.DefaultRequestHeaders);
        }

        public HttpRequestHeaderCollection DefaultRequestHeaders { get; }

        /// <summary>
        /// Returns a Task, where WinRT's GetAsync and PostAsync return IAsyncOperationWithProgress.
        /// </summary>
        public async Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            var response = await _client.GetAsync(uri).ConfigureAwait(false);
            return new HttpResponseMessage(response);
        }

        public async Task<HttpResponseMessage> PostAsync(Uri uri, HttpStringContent content)
        {
            var response = await _client.PostAsync(uri, content.ToNetContent()).ConfigureAwait(false);
            return new HttpResponseMessage(response);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
