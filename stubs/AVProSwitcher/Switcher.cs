// Stand-in for an AVPro Connect matrix switcher, the device AVSwitchCS drives: it listens on a loopback
// TCP port and answers the driver's commands the way the switcher does, keeping its routes. No real
// switcher stands behind it.
//
//   dotnet run --project stubs/AVProSwitcher -- PORT [OUTPUTS]
//
// OUTPUTS is the number of outputs: 9 for the driver's OTHER model (the default), 2 for SW62, 16 for MX1616.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AVProSwitcher
{
    public class Switcher : IDisposable
    {
        private static readonly Regex COMMAND = new Regex(@"^A0(\d) ?(SET|GET) (.*)$");
        private static readonly Regex ROUTE = new Regex(@"^OUT(\d+) (VS|EAS|AS|MAS)(?: IN(\d+))?");

        private readonly TcpListener _listener;
        private readonly int _outputs;
        // input routed to each "unit type output"; 1 until set
        private readonly Dictionary<string, int> _routes = new Dictionary<string, int>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly TextWriter _log;
        private bool _stopped;

        /// <param name="log">Where it prints what it receives and what it answers</param>
        public Switcher(int port, int outputs, TextWriter log)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _outputs = outputs;
            _log = log;
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            using (var switcher = new Switcher(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 9, Console.Out))
            {
                switcher.Start();
                Console.WriteLine("AVPro switcher stand-in with " + switcher._outputs + " outputs on 127.0.0.1:" + switcher.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        lock (_clients)
                        {
                            if (_stopped)
                            {
                                client.Close();
                                return;
                            }
                            _clients.Add(client);
                        }
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    // stopped, perhaps before the first accept
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening and drops every connection
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _stopped = true;
                _clients.ForEach(client => client.Close());
            }
        }

        private void Serve(TcpClient client)
        {
            var buffer = new byte[4096];
            string received = "";
            try
            {
                NetworkStream stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received += Encoding.ASCII.GetString(buffer, 0, count);
                    string[] lines = received.Split('\r');
                    received = lines[lines.Length - 1];
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        string answer = Answer(lines[i].Replace("\n", ""));
                        if (answer != null)
                        {
                            byte[] data = Encoding.ASCII.GetBytes(answer);
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // connection dropped, perhaps before it was served
            }
            client.Close();
        }

        /// <summary>
        /// The switcher's answer to one received line, or null where it gives none
        /// </summary>
        public string Answer(string line)
        {
            _log.WriteLine("received: " + line);
            string answer;
            Match command = COMMAND.Match(line);
            if (!line.StartsWith("A0"))
            {
                // data passed through to an output's serial port
                answer = null;
            }
            else if (!command.Success)
            {
                answer = "CMDERR\r\n";
            }
            else
            {
                string unit = command.Groups[1].Value;
                string body = command.Groups[3].Value;
                Match route = ROUTE.Match(body);
                if (command.Groups[2].Value == "GET")
                {
                    answer = route.Success ? Routes(unit, route, false) : "CMDERR\r\n";
                }
                else
                {
                    answer = route.Success && route.Groups[3].Success ? Routes(unit, route, true) : body + "\r\n";
                }
            }
            _log.WriteLine("answered: " + (answer == null ? "nothing" : answer.TrimEnd()));
            return answer;
        }

        // GET: one line for the output, or for every output when it is 0. SET: stores the input, then
        // answers with the route as set
        private string Routes(string unit, Match route, bool set)
        {
            int output = int.Parse(route.Groups[1].Value);
            string type = route.Groups[2].Value;
            var answer = new StringBuilder();
            lock (_routes)
            {
                for (int o = 1; o <= _outputs; o++)
                {
                    if (output == 0 || output == o)
                    {
                        string key = unit + " " + type + " " + o;
                        if (set)
                        {
                            _routes[key] = int.Parse(route.Groups[3].Value);
                        }
                        else
                        {
                            int input;
                            answer.Append("OUT" + o + " " + type + " IN" + (_routes.TryGetValue(key, out input) ? input : 1) + "\r\n");
                        }
                    }
                }
            }
            return set ? "OUT" + output + " " + type + " IN" + route.Groups[3].Value + "\r\n" : answer.ToString();
        }
    }
}
