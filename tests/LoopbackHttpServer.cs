/*
 * Serves HTTP to the tests one connection at a time. A background task accepts clients on a
 * system-chosen port, reads the request head up to its blank line and then Content-Length
 * characters of body, and stores the request. It then writes back the answer with Content-Length
 * and Connection: close added. Stopping the listener ends the accept loop through its
 * SocketException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AVSwitchSharp.Tests
{
    /// <summary>
    /// An HTTP server on a loopback address for the tests: it keeps each request (head and body) and
    /// answers 200 with what the answer function gives: header lines each ending in CRLF, CRLF, the body
    /// </summary>
    internal sealed class LoopbackHttpServer : IDisposable
    {
        private readonly TcpListener _listener;

        public readonly List<string> Requests = new List<string>();

        public LoopbackHttpServer(IPAddress address, Func<string, string> answer)
        {
            // Port 0 lets the system pick the port, and Url reads it back.
            _listener = new TcpListener(address, 0);
            _listener.Start();
            Task.Run(() =>
            {
                try
                {
                    // Clients are served one after another on this task, one request per
                    // connection, and each connection is closed after its answer.
                    while (true)
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        {
                            Serve(client.GetStream(), answer);
                        }
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            });
        }

        public string Url(string path)
        {
            var endPoint = (IPEndPoint)_listener.LocalEndpoint;
            return "http://" + endPoint.Address + ":" + endPoint.Port + path;
        }

        private void Serve(NetworkStream stream, Func<string, string> answer)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string request = "", line;
            int length = 0;
            // An empty line ends the head, and so does a closed stream, where ReadLine gives null.
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
                request += line + "\r\n";
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // 15 is the length of "Content-Length:".
                    length = int.Parse(line.Substring(15).Trim());
                }
            }
            var body = new char[length];
            // Read may return fewer characters than asked for, so it loops until the whole body is
            // in.
            for (int read = 0; read < length; )
            {
                read += reader.Read(body, read, length - read);
            }
            request += "\r\n" + new string(body);
            // Locked because tests read Requests from another thread.
            lock (Requests)
            {
                Requests.Add(request);
            }
            // The extra leading CRLF keeps the blank line findable even with no header lines. For
            // "\r\nstatus ok", split is 0 and the headers are empty. For "Set-Cookie:
            // x\r\n\r\nwelcome", split is 15 and Substring(2, 15) gives the header line with its
            // CRLF.
            string response = "\r\n" + answer(request);
            int split = response.IndexOf("\r\n\r\n");
            string content = response.Substring(split + 4);
            // Content-Length counts characters, which equal bytes here because the text is ASCII.
            byte[] data = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n" + response.Substring(2, split) +
                "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n" + content);
            stream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            // Stopping makes the blocked AcceptTcpClient throw SocketException, which ends the
            // background task.
            _listener.Stop();
        }
    }
}
