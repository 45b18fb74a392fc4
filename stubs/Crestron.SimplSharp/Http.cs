// Stand-in for Crestron.SimplSharp.Net.Http and Net.Https, the SIMPL# SDK's HTTP client and server:
// the members the library calls, handing on to .NET's HttpClient and HttpListener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType
    {
        Get,
        Post,
    }

    public class UrlParser
    {
        private readonly string _url;

        /// <summary>
        /// The URL is stored as given and is neither parsed nor checked, and ToString returns that
        /// same text; the SDK's UrlParser, by contrast, splits a URL into parts such as host, port
        /// and path.
        /// </summary>
        public UrlParser(string url)
        {
            _url = url;
        }

        public override string ToString()
        {
            return _url;
        }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HttpHeaders : IEnumerable<HttpHeader>
    {
        private readonly List<HttpHeader> _headers = new List<HttpHeader>();

        public string ContentType
        {
            set { SetHeaderValue("Content-Type", value); }
        }

        public void AddHeader(HttpHeader header)
        {
            _headers.Add(header);
        }

        public void SetHeaderValue(string name, string value)
        {
            _headers.RemoveAll(header => header.Name == name);
            AddHeader(new HttpHeader(name, value));
        }

        public IEnumerator<HttpHeader> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HttpClientRequest
    {
        public HttpClientRequest()
        {
            Header = new HttpHeaders();
        }

        public UrlParser Url { get; set; }
        public HttpHeaders Header { get; private set; }
        public RequestType RequestType { get; set; }
        public string ContentString { get; set; }
    }

    public class HttpClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public HttpHeaders Header { get; internal set; }
    }

    public class HttpException : Exception
    {
        public HttpException(string message, Exception inner) : base(message, inner)
        {
        }

        public HttpClientResponse Response { get; private set; }
    }

    /// <summary>
    /// Makes HTTP requests; a response comes back whatever its status
    /// </summary>
    public class HttpClient : IDisposable
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool KeepAlive { get; set; }
        public string UserAgent { get; set; }

        public HttpClientResponse Dispatch(HttpClientRequest request)
        {
            var handler = new HttpClientHandler { UseCookies = false, UseProxy = false };
            if (UserName != null)
            {
                handler.Credentials = new NetworkCredential(UserName, Password);
            }
            using (var client = new System.Net.Http.HttpClient(handler))
            using (var message = new HttpRequestMessage(
                request.RequestType == RequestType.Post ? HttpMethod.Post : HttpMethod.Get, request.Url.ToString()))
            {
                if (request.RequestType == RequestType.Post)
                {
                    message.Content = new StringContent(request.ContentString ?? "");
                }
                foreach (HttpHeader header in request.Header)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Name, header.Value) && message.Content != null)
                    {
                        message.Content.Headers.Remove(header.Name);
                        message.Content.Headers.TryAddWithoutValidation(header.Name, header.Value);
                    }
                }
                if (UserAgent != null)
                {
                    message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                }
                message.Headers.ConnectionClose = !KeepAlive;
                try
                {
                    using (HttpResponseMessage response = client.Send(message))
                    {
                        var headers = new HttpHeaders();
                        foreach (var header in response.Headers.Concat(response.Content.Headers))
                        {
                            headers.AddHeader(new HttpHeader(header.Key, string.Join(", ", header.Value)));
                        }
                        return new HttpClientResponse
                        {
                            Code = (int)response.StatusCode,
                            ContentString = response.Content.ReadAsStringAsync().Result,
                            Header = headers,
                        };
                    }
                }
                catch (HttpRequestException e)
                {
                    throw new HttpException(e.Message, e);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class HttpServerRequest
    {
        public HttpServerRequest(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class OnHttpRequestArgs : EventArgs
    {
        public OnHttpRequestArgs(HttpServerRequest request)
        {
            Request = request;
        }

        public HttpServerRequest Request { get; private set; }
    }

    public delegate void OnHttpRequestHandler(object sender, OnHttpRequestArgs e);

    /// <summary>
    /// Serves HTTP on its port, raising OnHttpRequest for each request
    /// </summary>
    public class HttpServer
    {
        private HttpListener _listener;

        public int Port { get; set; }

        public event OnHttpRequestHandler OnHttpRequest;

        public void Open()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + Port + "/");
            listener.Start();
            _listener = listener;
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    OnHttpRequestHandler handler = OnHttpRequest;
                    if (handler != null)
                    {
                        handler(this, new OnHttpRequestArgs(new HttpServerRequest(context.Request.Url.Query.TrimStart('?'))));
                    }
                    // After the handler returns, the reply goes back with no body, because
                    // OnHttpRequestArgs in this stub has no Response for the handler to fill. In
                    // the SDK, the handler can set the reply's content through the event
                    // arguments.
                    context.Response.Close();
                }
            });
        }

        public void Close()
        {
            _listener.Close();
        }
    }
}

namespace Crestron.SimplSharp.Net.Https
{
    public class HttpsException : Exception
    {
        public Http.HttpClientResponse Response { get; private set; }
    }
}
