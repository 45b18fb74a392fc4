/*
 * Wraps a Crestron UDPServer as a Socket and reports status, sent byte counts and received data
 * through the base class's raise methods. ConnectTo creates and enables the server, starts an
 * asynchronous receive and reports CONNECTED straight away, without waiting for anything from the
 * peer. Each receive callback passes the bytes on and then starts the next receive. Sends report
 * their byte count through Raise_TX, with 0 when a send fails.
 */
using System.Linq;

using Janus.Debug;

using Janus.Comms;

using Crestron.SimplSharp.CrestronSockets;



namespace Janus.Comms
{
	internal class UDP : Socket
	{
		private Printer myDebugger;
		
		private UDPServer _client;
		
		public string DebugSystem { get { return myDebugger.Name;}}
		
		public UDP ()
		{
			myDebugger = Manager.CreatePrinter(this);
		}
		
		public bool IsConnected{ get{ return _client != null && _client.ServerStatus == SocketStatus.SOCKET_STATUS_CONNECTED; } }
		public int Port { get { return (_client==null) ? 0:_client.PortNumber; } }
		public string RemoteAddress { get { return (_client==null) ? "0.0.0.0":_client.AddressToAcceptConnectionFrom; } }
		/// <summary>
		/// Gives the address the last datagram came from.
		/// </summary>
		public string LocalAddress { get { return (_client==null) ? "0.0.0.0":_client.IPAddressLastMessageReceivedFrom; } }

		private void SetLocalEndPoint()
		{
			
		}
		
		public override void ConnectTo(string host, int port, int bufferSize){
			myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			_client = new UDPServer(host, port, bufferSize);
	
			_client.EnableUDPServer();
			_client.ReceiveDataAsync(_onCrestronSocketRecieve);
			Raise_SocketStatusChange(this, Socket.J_SocketStatus.CONNECTED);			
		}
		
		public override void ConnectTo(string host, int port){
			ConnectTo(host, port, DEFAULT_BUFFERSIZE);
		}
		
		public override void Disconnect()
		{
			myDebugger.PrintLine("Disconnecting: " + RemoteAddress + ":" + Port);
			// Must follow ConnectTo, because _client is used here without a null check.
			_client.DisableUDPServer();
			Raise_SocketStatusChange(this, Socket.J_SocketStatus.DISCONNECTED);
		}
		
		public override void SendData(byte[] theData){
			int numSent = 0;
			// A non-OK result leaves numSent at 0, so Raise_TX reports zero bytes.
			SocketErrorCodes result = _client.SendData(theData, theData.Length);

			if(result == SocketErrorCodes.SOCKET_OK){
				numSent = theData.Length;
				
			}
			else{
				myDebugger.PrintLine("UDP Error: " + result);
			}
			myDebugger.PrintLine("Synchronous sent " + numSent + " bytes");
			Raise_TX(this, numSent);	
		}
		
		public override void SendDataASync(byte[] theData){
			bool success = true;
			myDebugger.PrintLine("Attempting asynchronous send of " + theData.Length + " bytes");
			SocketErrorCodes result = _client.SendDataAsync(theData, theData.Length, _onCrestronSocketSend);

			// A pending result counts as success, because its byte count arrives later through
			// _onCrestronSocketSend.
			if (result != SocketErrorCodes.SOCKET_OK && result!=SocketErrorCodes.SOCKET_OPERATION_PENDING ){
				success=false;
				myDebugger.PrintLine("Asynchronous send failed " + result);
			}
			
			if(!success){
				myDebugger.PrintLine("Asynchronous send failed");
				Raise_TX(this, 0);
				
			}
			
		}
		
		private void _onCrestronSocketRecieve(UDPServer myUDPClient, int numberOfBytesReceived) {
			// A zero-byte callback does not start another receive, so receiving stops there.
			if (numberOfBytesReceived>0) {
				
				// Copies only the bytes received this time out of the server's incoming buffer
				// before raising RX.
				byte[] buffer = (myUDPClient.IncomingDataBuffer.Take(numberOfBytesReceived)).ToArray();
				
				Raise_RX(this, buffer);
				
				// Starts the next receive only after RX has been raised.
				myUDPClient.ReceiveDataAsync(_onCrestronSocketRecieve);
			}	
		}
		
		private void _onCrestronSocketSend(UDPServer myUDPClient, int numberOfBytesSent) {
			myDebugger.PrintLine("Asynchronous sent " + numberOfBytesSent + " bytes");
			Raise_TX(this, numberOfBytesSent);
		}
		
		public override string ToString()
		{
			if (IsConnected)
			{
				return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
			}
			
			return "Not Connected";
		}
	}
}
