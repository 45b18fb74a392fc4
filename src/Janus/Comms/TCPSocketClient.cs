/*
 * Connects to a host over a Crestron TCPClient, sends bytes and passes received blocks on, raising
 * each outcome both as the base Socket events and as the CommsInterface events. Initialise stores
 * a host, port and buffer size for a later Connect. ConnectTo starts an asynchronous connect, and
 * on success the connect callback raises CONNECTED and starts a receive loop that requests the
 * next block after handling each one. The _client field holds the one live connection: callbacks
 * from any other TCPClient are ignored, and Disconnect, a failed connect and a close by the far
 * end all clear it.
 */
using System.Linq;
using Crestron.SimplSharp.CrestronSockets;
using Janus.Debug;

namespace Janus.Comms
{
    /// <summary>
    /// TCP client on Crestron's TCPClient: a raw Socket, and a CommsInterface for the message handler
    /// </summary>
    internal class TCPSocketClient : Socket, CommsInterface
    {
        private Printer myDebugger;

        private TCPClient _client;

        private string _host;
        private int _port;
        private int _bufferSize;

        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        public TCPSocketClient()
        {
            myDebugger = Manager.CreatePrinter(this);
        }

        /// <summary>
        /// This is false between ConnectTo and its connect callback, because the new client has not
        /// yet reported itself connected.
        /// </summary>
        public bool IsConnected { get { return _client != null && _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED; } }
        public int Port { get { return (_client == null) ? 0 : _client.PortNumber; } }
        public string RemoteAddress { get { return (_client == null) ? "0.0.0.0" : _client.AddressClientConnectedTo; } }
        public string LocalAddress { get { return (_client == null) ? "0.0.0.0" : _client.LocalAddressOfClient; } }

        /// <summary>
        /// Sets where Connect connects to
        /// </summary>
        public void Initialise(string host, int port, int bufferSize)
        {
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
        }

        public void Connect()
        {
            // Connect uses whatever Initialise last stored; before any call to Initialise, the
            // host is null and the port and buffer size are 0.
            ConnectTo(_host, _port, _bufferSize);
        }

        public override void ConnectTo(string host, int port)
        {
            ConnectTo(host, port, DEFAULT_BUFFERSIZE);
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            TCPClient previous = _client;
            // The new client is stored before the previous one is closed, so any late callback
            // from the previous client fails the _client check and reports nothing.
            _client = new TCPClient(host, port, bufferSize);
            if (previous != null)
            {
                previous.DisconnectFromServer();
            }
            _client.ConnectToServerAsync(_onCrestronSocketConnect);
        }

        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + RemoteAddress + ":" + Port);
            TCPClient client = _client;
            // _client is cleared before the close, so callbacks from the closing client are
            // ignored; DISCONNECTED is raised even when no client existed.
            _client = null;
            if (client != null)
            {
                client.DisconnectFromServer();
            }
            RaiseConnectionStatus(J_SocketStatus.DISCONNECTED);
        }

        public override void SendData(byte[] theData)
        {
            int numSent = 0;
            TCPClient client = _client;
            // With no client, the result is SOCKET_NOT_CONNECTED and DataTX carries 0. For
            // example, a 5-byte send while disconnected raises 0, not 5.
            SocketErrorCodes result = (client == null) ? SocketErrorCodes.SOCKET_NOT_CONNECTED : client.SendData(theData, theData.Length);

            if (result == SocketErrorCodes.SOCKET_OK)
            {
                numSent = theData.Length;
            }
            else
            {
                myDebugger.PrintLine("TCP Error: " + result);
            }
            myDebugger.PrintLine("Synchronous sent " + numSent + " bytes");
            Raise_TX(this, numSent);
        }

        public override void SendDataASync(byte[] theData)
        {
            myDebugger.PrintLine("Attempting asynchronous send of " + theData.Length + " bytes");
            TCPClient client = _client;
            SocketErrorCodes result = (client == null) ? SocketErrorCodes.SOCKET_NOT_CONNECTED : client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);

            // SOCKET_OPERATION_PENDING counts as started; the byte count then arrives through
            // _onCrestronSocketSend.
            if (result != SocketErrorCodes.SOCKET_OK && result != SocketErrorCodes.SOCKET_OPERATION_PENDING)
            {
                myDebugger.PrintLine("Asynchronous send failed " + result);
                Raise_TX(this, 0);
            }
        }

        private void RaiseConnectionStatus(J_SocketStatus status)
        {
            Raise_SocketStatusChange(this, status);
            // Only CONNECTED gives true here; NOT_CONNECTED and DISCONNECTED both give false.
            if (onConnectionStatusChanged != null)
            {
                onConnectionStatusChanged(status == J_SocketStatus.CONNECTED);
            }
        }

        private void _onCrestronSocketConnect(TCPClient myTCPClient)
        {
            // A client dropped by Disconnect, or replaced by a newer connect, reports nothing more
            if (myTCPClient != _client)
            {
                return;
            }
            if (myTCPClient.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                myDebugger.PrintLine("Connected to: " + RemoteAddress + ":" + Port);
                RaiseConnectionStatus(J_SocketStatus.CONNECTED);
                myTCPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
            else
            {
                myDebugger.PrintLine("Unable to connect");
                _client = null;
                RaiseConnectionStatus(J_SocketStatus.NOT_CONNECTED);
            }
        }

        private void _onCrestronSocketRecieve(TCPClient myTCPClient, int numberOfBytesReceived)
        {
            if (myTCPClient != _client)
            {
                return;
            }
            if (numberOfBytesReceived > 0)
            {
                // IncomingDataBuffer is reused for every receive, so only the bytes just received
                // are copied into a new array. For example, 12 bytes arriving in a 65535-byte
                // buffer give a 12-byte array that later receives cannot overwrite.
                byte[] buffer = (myTCPClient.IncomingDataBuffer.Take(numberOfBytesReceived)).ToArray();

                Raise_RX(this, buffer);
                if (onReceivedFromNetwork != null)
                {
                    onReceivedFromNetwork(buffer);
                }

                // The next receive is requested only after both handlers have returned, so blocks
                // are delivered one at a time and in order.
                myTCPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
            }
            else
            {
                // A receive of zero bytes means the far end closed the connection.
                myDebugger.PrintLine("Connection closed by: " + RemoteAddress + ":" + Port);
                _client = null;
                RaiseConnectionStatus(J_SocketStatus.DISCONNECTED);
            }
        }

        private void _onCrestronSocketSend(TCPClient myTCPClient, int numberOfBytesSent)
        {
            myDebugger.PrintLine("Asynchronous sent " + numberOfBytesSent + " bytes");
            Raise_TX(this, numberOfBytesSent);
        }
    }
}
