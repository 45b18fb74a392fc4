/*
 * Holds one request for HTTPClientBase.SendData(object): the URL, a GET or POST method, optional
 * headers and the POST body.
 */
namespace Janus.Comms
{
    using System.Collections.Generic;

    class HTTPMsg
    {
        // Methods to use (curr)
        public const string GET = "GET";
        public const string POST = "POST";
        
        // Information
        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string Data { get; set; }
    }
}
