/*
 * The test plays the server for the WebSocket client, using a TcpListener on a free loopback port.
 * It reads the HTTP upgrade request, answers with the RFC 6455 accept hash, and appends a text
 * frame to that same write. It then checks masked client frames, receiving data, a ping answered
 * by a pong, and disconnection after a close frame from the server. ReadFrame handles only the
 * 7-bit length form, so payloads must stay within 125 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Janus.Comms;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // The WebSocket client against a loopback WebSocket server
    public class WebSocketTests
    {
        // Reads one frame: its first byte, whether it was masked, and the unmasked payload
        private static byte[] ReadFrame(Stream stream, out int first, out bool masked)
        {
            // The first byte holds the FIN bit and opcode; for example, 0x81 is a final text
            // frame.
            first = stream.ReadByte();
            int second = stream.ReadByte();
            // The high bit of the second byte is the mask flag, and its low seven bits are the
            // payload length.
            masked = (second & 0x80) != 0;
            var mask = new byte[4];
            var payload = new byte[second & 0x7F];
            if (masked)
            {
                stream.ReadExactly(mask, 0, 4);
            }
            stream.ReadExactly(payload, 0, payload.Length);
            // Each payload byte is XORed with the mask byte at index i % 4.
            return payload.Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray();
        }

        [Fact]
        public void ConnectUpgradesSendsAndReceivesFramesPingsAndClosesWhenTheServerDoes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var socket = new WebSocket();
            var status = new List<bool>();
            var received = new List<string>();
            var pong = new ManualResetEventSlim();
            socket.onConnectionStatusChanged += connected => status.Add(connected);
            socket.onReceivedFromNetwork += data => received.Add(Encoding.ASCII.GetString(data));
            socket.OnPong += from => pong.Set();
            socket.Initialise("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 4096, "/events");
            socket.Connect();

            using (TcpClient server = listener.AcceptTcpClient())
            {
                NetworkStream stream = server.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string upgrade = "", line;
                // Headers are read up to the empty line that ends the request.
                while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    upgrade += line + "\n";
                }
                Assert.StartsWith("GET /events HTTP/1.1\n", upgrade);
                Assert.Contains("Upgrade: websocket\n", upgrade);
                string key = Regex.Match(upgrade, "Sec-WebSocket-Key: (.+)\n").Groups[1].Value;
                // The accept value is the base64 of the SHA-1 of the key joined to the fixed
                // WebSocket GUID, as RFC 6455 defines.
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                // The frame 0x81, length 5, "first" follows the 101 response in the same write, so
                // the client must find data right after the headers.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Accept: " + accept + "\r\n\r\n").Concat(new byte[] { 0x81, 5 }).Concat(Encoding.ASCII.GetBytes("first")).ToArray();
                stream.Write(answer, 0, answer.Length);
                Assert.True(SpinWait.SpinUntil(() => status.Contains(true), 5000));
                Assert.True(SpinWait.SpinUntil(() => received.Contains("first"), 5000));

                int first;
                bool masked;
                socket.SendData(Encoding.ASCII.GetBytes("hello"));
                Assert.Equal("hello", Encoding.ASCII.GetString(ReadFrame(stream, out first, out masked)));
                Assert.Equal(0x81, first);
                // The client masks its frames, as RFC 6455 requires of clients.
                Assert.True(masked);

                stream.Write(new byte[] { 0x81, 5 }.Concat(Encoding.ASCII.GetBytes("world")).ToArray(), 0, 7);
                Assert.True(SpinWait.SpinUntil(() => received.Contains("world"), 5000));

                socket.SendPing();
                ReadFrame(stream, out first, out masked);
                // 0x89 is a ping, and the server answers it with an empty pong, 0x8A.
                Assert.Equal(0x89, first);
                stream.Write(new byte[] { 0x8A, 0 }, 0, 2);
                Assert.True(pong.Wait(5000));

                // 0x88 with no payload is a close frame, after which the client must report that
                // it is disconnected.
                stream.Write(new byte[] { 0x88, 0 }, 0, 2);
                Assert.True(SpinWait.SpinUntil(() => status.Contains(false), 5000));
                Assert.False(socket.IsConnected);
            }
            listener.Stop();
        }
    }
}
