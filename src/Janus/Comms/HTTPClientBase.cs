/*
 * Provides the shared request logic for HTTP clients; derived classes supply the raw GET and POST
 * transport. GetRequest adds any stored session cookie, logs the request, calls DerivedGetRequest,
 * and then inspects the response headers. A Digest challenge triggers one signed retry, and a
 * session_id in Set-Cookie is stored in SessionId for later requests. Both SendData overloads
 * route into GetRequest or PostRequest and raise onReceivedFromNetwork when the reply is
 * non-empty. Initialise must run before any request, because it creates the debug printer that
 * every request logs through.
 */
namespace Janus.Comms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Net = Crestron.SimplSharp.Net;
    using Https = Crestron.SimplSharp.Net.Https;
    using Http = Crestron.SimplSharp.Net.Http;

    using MD5 = Crestron.SimplSharp.Cryptography.MD5;
    using Janus.Debug;

    // Do not abstract from this to get full 
    // You must bound this behavior to send and recieve
    // To create proper state machines (codebase required)
    // these should be bound per mime type tying queries to answers
    // this will allow threading
    abstract class HTTPClientBase : ExtendedCommsInterface
    {
        /// <summary>
        /// Raised through onHttpError with the status code, or with -1 when the exception carried
        /// no response.
        /// </summary>
        public delegate void HttpErrorEventHandler(int statusCode, string content);

        // Basic Instance variables for GetGet
        protected Debug.Printer myDebugger;

        /// <summary>
        /// Throws until Initialise has created myDebugger.
        /// </summary>
        public string DebugSystem { get { return myDebugger.Name; } }

        // Automatically process Digest whne WWW-Authenticate header detected
        public bool AutomaticallyProcessDigest { get; set; }



        protected string Username { get; private set; } // username for Digest authentication
        protected string Password { get; private set; } // password for Digest authentication

        protected string ContentType { get; private set; } // Content Type, is subsystem specific

        // Initialisation

        public void Initialise(string userName, string password)
        {
            Initialise(userName, password, null);
        }
        public void Initialise(string contentType)
        {
            Initialise(null, null, contentType);
        }

        /// <summary>
        /// Resets SessionId and turns digest handling back on, so calling this again drops any
        /// stored session; the shorter overloads pass null for the values they omit.
        /// </summary>
        public void Initialise(string userName, string password, string contentType)
        {
            this.Username = userName;
            this.Password = password;
            this.ContentType = contentType;

            AutomaticallyProcessDigest = true;
            SessionId = null;

            myDebugger = Debug.Manager.CreatePrinter(this);
        }

        // COMMON QUERIES (Nonce, methods for hasing headers, etc)

        protected string SessionId { get; set; }

        /// <summary>
        /// HA1 is the MD5 of username:realm:password, and HA2 is the MD5 of "GET:" plus the URL
        /// path, with no query string. The response is the MD5 of HA1:nonce:nc:cnonce:qop:HA2, with
        /// each hash written as lowercase hex.
        /// </summary>
        protected Dictionary<string,string> GenerateDigestHeaders(string url, string realm, string nonce, string qop)
        {
            Uri uri = new Uri(url);
            string c_uri = uri.AbsolutePath;

            var md5 = MD5.Create();

            byte[] h1 = md5.ComputeHash(Encoding.UTF8.GetBytes(Username + ":" + realm + ":" + Password));
            byte[] h2 = md5.ComputeHash(Encoding.UTF8.GetBytes("GET:" + c_uri));
            string cnonce = GenerateRandomNonce();
            // The nonce count stays fixed, while a fresh cnonce is drawn on every call.
            string nc = "00000001";
            byte[] response = md5.ComputeHash(Encoding.UTF8.GetBytes(GetHexString(h1) + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + GetHexString(h2)));
            string responseh = GetHexString(response);

            var headers = new Dictionary<string, string>();
            headers["Authorization"] = "Digest username=\"" + Username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + c_uri + "\",qop=\"" + qop + "\",nc=" + nc + ",cnonce=\"" + cnonce + "\",response=\"" + responseh + "\"";
            // Returned alongside Authorization, so the retried request carries both headers.
            headers["Xsess"] = "y";

            return headers;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff"; an empty array
        /// gives an empty string.
        /// </summary>
        protected string GetHexString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        protected string GenerateRandomNonce()
        {
            byte[] bytes = new byte[4];
            var rng = new Crestron.SimplSharp.Cryptography.RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            // Masking off the top bit leaves a value of at most 31 bits, formatted as uppercase
            // hex without padding; for example, 0x8000001F becomes 0x1F, which gives "1F".
            return (BitConverter.ToUInt32(bytes, 0) & 0x7FFFFFFF).ToString("X");
        }

        // Abstracts
        // GetRequest, PostRequest Responses use Das Abzracts

        // Provides client easy access, and standard handling
        public string GetRequest(string url, Dictionary<string, string> headers)
        {
            Dictionary<string, string> d;
            return GetRequest(url, headers, out d);
        }

        // ACTUAL WORK
        public string GetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
        {
            // Works on a copy, so the caller's dictionary never gains the cookie; Add throws if
            // the caller already supplied a Cookie key.
            headers = (headers == null) ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            if (SessionId != null){ headers.Add("Cookie", "session_id=" + SessionId); }

            myDebugger.PrintLine("To Fetch: " + url);
            if (headers.Count > 0)
            {
                myDebugger.PrintLine("Request headers:");
                foreach (KeyValuePair<string, string> entry in headers)
                {
                    // Authorization and Cookie values are masked so credentials and the session id
                    // stay out of the console log.
                    string shown = (entry.Key == "Authorization" || entry.Key == "Cookie") ? "<hidden>" : entry.Value;
                    myDebugger.PrintLine("Key=" + entry.Key + ", Value=" + shown);
                }
            }

            // The derived class must return a non-null respHeaders, since it is indexed below
            // without a check whenever AutomaticallyProcessDigest is true.
            string response = DerivedGetRequest(url, headers, out respHeaders);

            if (AutomaticallyProcessDigest)
            {
                // Requiring that the request had no Authorization header limits digest handling to
                // one retry. The recursive call carries the generated header, so a second
                // challenge returns that response instead of looping. XWWW-Authenticate is read in
                // preference when both headers are present.
                if ((respHeaders.ContainsKey("XWWW-Authenticate") || respHeaders.ContainsKey("WWW-Authenticate")) && !headers.ContainsKey("Authorization")) 
                {
                    string www_auth_header;

                    if (respHeaders.ContainsKey("XWWW-Authenticate"))
                    {
                        www_auth_header = respHeaders["XWWW-Authenticate"];
                    }
                    else
                    {
                        www_auth_header = respHeaders["WWW-Authenticate"];
                    }

                    // Get Authenticators
                    www_auth_header = www_auth_header.Replace("Digest ", ""); 
                    // Example: realm="r", nonce="n", qop="auth" yields {realm: r, nonce: n, qop:
                    // auth}. Splitting on the first '=' keeps any '=' inside a value, and a
                    // missing realm, nonce or qop throws KeyNotFoundException.
                    string[] parms = www_auth_header.Split(',');
                    var headersDict = parms.Select(value => value.Split(new[] { '=' }, 2))
                                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Replace("\"", ""));

                    // The retry sends only these digest headers plus any session cookie; headers
                    // the caller passed in are not repeated.
                    var reqHeaders = GenerateDigestHeaders(url, headersDict["realm"], headersDict["nonce"], headersDict["qop"]);

                    // Send the GET again
                    return GetRequest(url, reqHeaders, out respHeaders);
                }
                else if (respHeaders.ContainsKey("Set-Cookie"))
                {
                    string cookie = respHeaders["Set-Cookie"];
                    string[] parms = cookie.Split(';');
                    // Keys are not trimmed, so session_id matches only where no space precedes it,
                    // such as in the first attribute; a repeated key makes ToDictionary throw.
                    var kv = parms.Select(value => value.Split('='))
                                .ToDictionary(pair => pair[0], pair => pair.Length>1?pair[1].Replace(" ", ""):"");

                    if (kv.ContainsKey("session_id"))
                    {
                        SessionId = kv["session_id"];
                        myDebugger.PrintLine("Session cookie set");
                    }
                }
            }

            return response;
        }



        // CommsInterface stuff
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        
        public void Connect()
        {
            if (onConnectionStatusChanged != null) onConnectionStatusChanged(true);
        }

        public void Disconnect()
        {
            if (onConnectionStatusChanged != null) onConnectionStatusChanged(false);
        }

        /// <summary>
        /// Always reports connected, since each request is made per call with no connection held
        /// open.
        /// </summary>
        public bool IsConnected { get { return true;} }

        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public void SendData(byte[] data)
        {
            // The whole payload is taken as an ASCII URL and fetched as a GET with no caller
            // headers.
            string url = Encoding.ASCII.GetString(data, 0, data.Length);

            var rv = GetRequest(url, null);

            if (rv != null && rv.Length > 0 && onReceivedFromNetwork != null)
            {
                onReceivedFromNetwork(Encoding.ASCII.GetBytes(rv));
            }
        }

        // ExtendedCommInterface
        public event HttpErrorEventHandler onHttpError;

        /// <summary>
        /// Anything other than an HTTPMsg whose Method is exactly "GET" or "POST" is ignored
        /// without raising an event or error.
        /// </summary>
        public void SendData(object data)
        {
            // Supported Data object
            HTTPMsg msg = data as HTTPMsg;

            if (msg != null)
            {
                switch (msg.Method)
                {
                    // POST replies go straight to the event, skipping the digest and cookie
                    // handling that GetRequest applies.
                    case HTTPMsg.POST:
                        {
                            // Result
                            string resp = this.PostRequest(msg.Url, msg.Data, msg.Headers);

                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                            {
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            }
                            return;
                        }

                    case HTTPMsg.GET:
                        {
                            // Result
                            string resp = this.GetRequest(msg.Url, msg.Headers);

                            if (resp != null && resp.Length > 0 && onReceivedFromNetwork != null)
                            {
                                onReceivedFromNetwork(Encoding.ASCII.GetBytes(resp));
                            }
                            return;
                        }
                }
            }
        }

        // Abstract Internals
        // Actual overrides

        public abstract string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders);
        public abstract string PostRequest(string url, string postData);

        public abstract string PostRequest(string url, string postData, Dictionary<string, string> headers);

        // Failure handling for both Http and Https (errors sent in this form)
        protected void reportHttpError(string method, string url, Net.Http.HttpException httpe)
        {
            // Without a response object there is no status code, so -1 is reported instead.
            if (httpe.Response == null)
            {
                reportHttpError(method, url, -1, null, httpe);
                return;
            }
            reportHttpError(method, url, httpe.Response.Code, httpe.Response.ContentString, httpe);
        }
        protected void reportHttpsError(string method, string url, Net.Https.HttpsException httpe)
        {
            if (httpe.Response == null)
            {
                reportHttpError(method, url, -1, null, httpe);
                return;
            }
            reportHttpError(method, url, httpe.Response.Code, httpe.Response.ContentString, httpe);
        }
        private void reportHttpError(string method, string url, int code, string content, Exception e)
        {
            // For the -1 code, the exception text replaces content, so onHttpError subscribers
            // still receive a description.
            if (code < 0)
            {
                content = e.ToString();
                myDebugger.PrintLine("HTTP Exception: Null response sent: " + content);
            }
            else
            {
                myDebugger.PrintLine("HTTP " + code + " Exception: " + e.ToString());
            }

            if (onHttpError != null){ onHttpError(code, content); }
            myDebugger.PrintLine("...in response to: " + method + " " + url);
        }


    }

}
