// Stand-in for WinRT Windows.Web.Http (HttpClient, HttpResponseMessage, IHttpContent, HttpStringContent, HttpStatusCode);
// it hands every request on to System.Net.Http.HttpClient.
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Web.Http.Headers;
using Net = System.Net.Http;

namespace Windows.Web.Http
{
    public enum HttpStatusCode
    {
        None = 0,
        Ok = 200,
        Created = 201,
        Accepted = 202,
        NoContent = 204,
        MovedPermanently = 301,
        Found = 302,
        NotModified = 304,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500,
        BadGateway = 502,
        ServiceUnavailable = 503,
    }

    public interface IHttpContent
    {
        Task<string> ReadAsStringAsync();
    }

    /// <summary>Content that can be handed on to System.Net.Http.</summary>
    internal interface INetContent
    {
        Net.HttpContent ToNetContent();
    }

    public sealed class HttpStringContent : IHttpContent, INetContent
    {
        private readonly string _content;
        private readonly UnicodeEncoding _encoding;
        private readonly string _mediaType;

        public HttpStringContent(string content, UnicodeEncoding encoding, string mediaType)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _encoding = encoding;
            _mediaType = mediaType;
        }

        public Task<string> ReadAsStringAsync()
        {
            return Task.FromResult(_content);
        }

        Net.HttpContent INetContent.ToNetContent()
        {
            switch (_encoding)
            {
                case UnicodeEncoding.Utf8:
                    return new Net.StringContent(_content, new System.Text.UTF8Encoding(false), _mediaType);
                default:
                    throw new ArgumentOutOfRangeException(nameof(_encoding));
            }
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

        public async Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            var response = await _client.GetAsync(uri).ConfigureAwait(false);
            return new HttpResponseMessage(response);
        }

        public async Task<HttpResponseMessage> PostAsync(Uri uri, IHttpContent content)
        {
            var netContent = content as INetContent
                ?? throw new ArgumentException("This stand-in sends only the content types it defines.", nameof(content));
            var response = await _client.PostAsync(uri, netContent.ToNetContent()).ConfigureAwait(false);
            return new HttpResponseMessage(response);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
