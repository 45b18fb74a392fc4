// Stand-in for Crestron.SimplSharp.CrestronSockets, the SIMPL# SDK's sockets: the members the library
// calls, handing on to .NET's sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// This stub's SocketStatus has only two values. Crestron's also has states such as
    /// SOCKET_STATUS_CONNECT_FAILED and SOCKET_STATUS_BROKEN_REMOTELY, so a failed connect or a
    /// link the far end closed, which Crestron reports with those states, reads here as
    /// SOCKET_STATUS_NO_CONNECT.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_CONNECTED,
    }

    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING,
        SOCKET_NOT_CONNECTED,
    }

    public delegate void UDPServerReceiveDataEventHandler(UDPServer myUDPServer, int numberOfBytesReceived);
    public delegate void UDPServerSendDataAsyncEventHandler(UDPServer myUDPServer, int numberOfBytesSent);

    /// <summary>
    /// A UDP socket: bound to its port on every local address, sending to the address and port it was
    /// made with and receiving from anyone
    /// </summary>
    public class UDPServer
    {
        private System.Net.Sockets.Socket _socket;

        public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize)
        {
            AddressToAcceptConnectionFrom = addressToAcceptConnectionFrom;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
            IPAddressLastMessageReceivedFrom = "0.0.0.0";
        }

        public string AddressToAcceptConnectionFrom { get; private set; }
        public int PortNumber { get; private set; }
        public string IPAddressLastMessageReceivedFrom { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ServerStatus
        {
            get { return _socket == null ? SocketStatus.SOCKET_STATUS_NO_CONNECT : SocketStatus.SOCKET_STATUS_CONNECTED; }
        }

        public SocketErrorCodes EnableUDPServer()
        {
            _socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(new IPEndPoint(IPAddress.Any, PortNumber));
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveDataEventHandler callback)
        {
            System.Net.Sockets.Socket socket = _socket;
            return Pending.Run(async () =>
            {
                SocketReceiveFromResult result = await socket.ReceiveFromAsync(
                    new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                IPAddressLastMessageReceivedFrom = ((IPEndPoint)result.RemoteEndPoint).Address.ToString();
                return result.ReceivedBytes;
            }, received => callback(this, received));
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            if (_socket == null)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            _socket.SendTo(data, length, SocketFlags.None,
                new IPEndPoint(IPAddress.Parse(AddressToAcceptConnectionFrom), PortNumber));
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, UDPServerSendDataAsyncEventHandler callback)
        {
            int sent = SendData(data, length) == SocketErrorCodes.SOCKET_OK ? length : 0;
            ThreadPool.QueueUserWorkItem(state => callback(this, sent));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }
    }

    public delegate void TCPClientConnectCallback(TCPClient myTCPClient);
    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);
    public delegate void TCPClientSendCallback(TCPClient myTCPClient, int numberOfBytesSent);

    /// <summary>
    /// A TCP client connection
    /// </summary>
    public class TCPClient
    {
        private readonly System.Net.Sockets.Socket _socket =
            new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private readonly string _addressToConnectTo;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            _addressToConnectTo = addressToConnectTo;
            PortNumber = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
            AddressClientConnectedTo = "0.0.0.0";
            LocalAddressOfClient = "0.0.0.0";
        }

        public int PortNumber { get; private set; }
        public string AddressClientConnectedTo { get; private set; }
        public string LocalAddressOfClient { get; private set; }
        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ClientStatus { get; private set; }

        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallback callback)
        {
            return Pending.Run(async () =>
            {
                await _socket.ConnectAsync(_addressToConnectTo, PortNumber);
                AddressClientConnectedTo = ((IPEndPoint)_socket.RemoteEndPoint).Address.ToString();
                LocalAddressOfClient = ((IPEndPoint)_socket.LocalEndPoint).Address.ToString();
                ClientStatus = SocketStatus.SOCKET_STATUS_CONNECTED;
                return 0;
            }, result => callback(this));
        }

        /// <summary>
        /// Receives the next block into IncomingDataBuffer; 0 bytes when the connection has closed
        /// </summary>
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            return Pending.Run(
                () => _socket.ReceiveAsync(new ArraySegment<byte>(IncomingDataBuffer), SocketFlags.None),
                received =>
                {
                    if (received == 0)
                    {
                        ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
                    }
                    callback(this, received);
                });
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            try
            {
                _socket.Send(data, 0, length, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (SocketException)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
            catch (ObjectDisposedException)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        public SocketErrorCodes SendDataAsync(byte[] data, int length, TCPClientSendCallback callback)
        {
            int sent = SendData(data, length) == SocketErrorCodes.SOCKET_OK ? length : 0;
            ThreadPool.QueueUserWorkItem(state => callback(this, sent));
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
            _socket.Close();
            return SocketErrorCodes.SOCKET_OK;
        }
    }

    /// <summary>
    /// Runs a socket operation in the background and hands its byte count, 0 when it failed, to a callback
    /// </summary>
    internal static class Pending
    {
        public static SocketErrorCodes Run(Func<Task<int>> operation, Action<int> done)
        {
            Task.Run(async () =>
            {
                int count = 0;
                try
                {
                    count = await operation();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                done(count);
            });
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }
    }
}
