/*
 * Runs a listening HttpServer on a given port and routes each request either straight to a
 * caller-supplied delegate or, through a private adapter, to an IServerRequestHandler that
 * receives only the query string. Both Initialise overloads set the port, subscribe, then Open, so
 * Initialise is called once before StopListener closes the server.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Janus.Debug;

namespace Janus.Comms
{
    class HTTPServer
    {
        private IServerRequestHandler _requestHandler;
        private Printer myDebugger;
        public string DebugSystem { get { return myDebugger.Name; } }
        private HttpServer _server;
        public HTTPServer()
        {
            myDebugger = Manager.CreatePrinter(this);
            _server = new HttpServer();
        }
        public void Initialise(int portNum, OnHttpRequestHandler handler)
        {
            _server.Port = portNum;
            _server.OnHttpRequest += handler;
            _server.Open();

        }

        /// <summary>
        /// Subscribed only by the IServerRequestHandler overload; it passes the query string text
        /// alone, not the path or body, and writes nothing to the response here.
        /// </summary>
        private void OnLocalRequestHandler(object sender, OnHttpRequestArgs e)
        {
            _requestHandler.HandleResponse(e.Request.QueryString.ToString());
        }
        public void Initialise(int portNum, IServerRequestHandler handler)
        {
            _server.Port = portNum;
            // Stored before subscribing and opening, so the handler is in place when the first
            // request can arrive.
            _requestHandler = handler;
            _server.OnHttpRequest += OnLocalRequestHandler;
            _server.Open();

        }

        public void StopListener()
        {
            _server.Close();
        }
    }
}
