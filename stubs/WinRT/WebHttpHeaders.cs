// Stand-in for WinRT Windows.Web.Http.Headers (HttpRequestHeaderCollection): writes into System.Net.Http's request headers.
using System;
using System.Net.Http.Headers;

namespace Windows.Web.Http.Headers
{
    public sealed class HttpRequestHeaderCollection
    {
        private readonly HttpRequestHeaders _headers;

        internal HttpRequestHeaderCollection(HttpRequestHeaders headers)
        {
            _headers = headers;
        }

        /// <summary>Adds a header (User-Agent and custom ones alike) without validating its value.</summary>
        public void Add(string name, string value)
        {
            if (!_headers.TryAddWithoutValidation(name, value))
            {
                throw new ArgumentException($"The header '{name}' cannot be added to a request.", nameof(name));
            }
        }
    }
}
