// The control system's part: on a Crestron control system a SIMPL+ program creates AVSwitchCS, sets its
// delegates and calls its methods. Here each typed line names one public AVSwitchCS method and its
// arguments, separated by spaces, with double quotes around an argument that holds spaces:
//
//   dotnet run --project example -- SWITCHER_HOST SWITCHER_PORT
//   CreateTCPConnection 127.0.0.1 4999
//   SetOutputToInput 1 2 1 "AUDIO MV"
//
// The switcher's address is where the serial port goes (CreateSerialConnection).
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AVSwitchSharp;
using Crestron.SimplSharp;

namespace AVSwitchExample
{
    public static class Program
    {
        private static readonly Regex ARGUMENT = new Regex("\"([^\"]*)\"|(\\S+)");

        public static void Main(string[] args)
        {
            var avSwitch = new AVSwitchCS();
            avSwitch.ConnectionStatusDelegate = status => Console.WriteLine("ConnectionStatus: " + status);
            avSwitch.ConnectionStateDelegate = state => Console.WriteLine("ConnectionState: " + state);
            avSwitch.OutputToInputDelegate = (output, input, unit, type) =>
                Console.WriteLine("OutputToInput: output " + output + " input " + input + " unit " + unit + " " + type);
            if (args.Length == 2)
            {
                new SerialPort(avSwitch, args[0], int.Parse(args[1]));
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!Call(avSwitch, line))
                {
                    Console.WriteLine("usage: AVSWITCHCS_METHOD [ARGUMENT ...], e.g. SetOutputToInput 1 2 1 \"AUDIO MV\"");
                }
            }
        }

        // Calls the method the line names with its arguments; false where none fits
        private static bool Call(AVSwitchCS avSwitch, string line)
        {
            string[] words = ARGUMENT.Matches(line).Cast<Match>()
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).ToArray();
            foreach (MethodInfo method in typeof(AVSwitchCS).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (words.Length == 0 || method.Name != words[0] || parameters.Length != words.Length - 1)
                {
                    continue;
                }
                var values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    ushort number;
                    if (type == typeof(ushort))
                    {
                        if (!ushort.TryParse(words[i + 1], out number))
                        {
                            return false;
                        }
                        values[i] = number;
                    }
                    else
                    {
                        values[i] = type == typeof(string) ? words[i + 1] : (object)(SimplSharpString)words[i + 1];
                    }
                }
                method.Invoke(avSwitch, values);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The serial port SIMPL+ wires to the driver: TheSerialTXDelegate's text goes out to the switcher, and
    /// what the switcher sends back goes to SetSerialRx. Here the port is a TCP connection to the switcher.
    /// </summary>
    public class SerialPort
    {
        private readonly NetworkStream _stream;

        public SerialPort(AVSwitchCS avSwitch, string host, int port)
        {
            _stream = new TcpClient(host, port).GetStream();
            avSwitch.TheSerialTXDelegate = text =>
            {
                byte[] data = Encoding.ASCII.GetBytes(text.ToString());
                _stream.Write(data, 0, data.Length);
            };
            new Thread(() =>
            {
                var buffer = new byte[4096];
                int count;
                try
                {
                    while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        avSwitch.SetSerialRx(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                }
                catch (IOException)
                {
                    // the switcher dropped the link
                }
            }) { IsBackground = true }.Start();
        }
    }
}
