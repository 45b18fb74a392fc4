using System;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;

using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
	internal class WebSocket : Socket, CommsInterface
	{
        private Printer myDebugger;
        public string DebugSystem
        {
            get
            {
                return myDebugger.Name;
            }
        }
		/// <summary>
		/// Event fired when the websocket is connected or disconnected.
		/// </summary>
		public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

        private event J_WebSocketOnPongEventHandler _OnPong;
        private Sync J_WebSocketOnPongEventHandler_Lock = new Sync();
		public event J_WebSocketOnPongEventHandler OnPong
		{
			add
			{
				try
				{
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_OnPong += value;
				} finally
				{
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}
			} remove
			{
				try
				{
					J_WebSocketOnPongEventHandler_Lock.Lock();
					_OnPong -= value;
				} finally
				{
					J_WebSocketOnPongEventHandler_Lock.Unlock();
				}
			}
		}

		/// <summary>
		/// Event fired when a complete data frame has been received.
		/// </summary>
		public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

		public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);

		private TCPSocketClient tcpClient;
		
		private byte[] RXBuffer;

		private byte[] secondaryBuffer;
		
		private byte[] fullyParsedData;

		private int posInBuffer;
		private int posInSecondaryBuffer;

		private string pre_negotiated_buffer = "";

		private string _host;
		private string _path;
		private int _port;
		private int _bufferSize;

		private String Path = "";

		public WebSocket()
		{
			myDebugger = Manager.CreatePrinter(this);
		}

        public bool IsConnected
        {
            get
            {
                return tcpClient != null && tcpClient.IsConnected;
            }
        }

        public int Port
        {
            get
            {
                if (tcpClient != null)
                {
                    return tcpClient.Port;
                }
                return 0;
            }
        }

        public string RemoteAddress
        {
            get
            {
                if (tcpClient != null)
                {
                    return tcpClient.RemoteAddress;
                }
                return "0.0.0.0";
            }
        }

        public string LocalAddress
        {
            get
            {
                if (tcpClient != null)
                {
                    return tcpClient.LocalAddress;
                }
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Prepares the WebSocket object to connect to a socket server
        /// </summary>
        /// <param name="host">Host URL or IP Address</param>
        /// <param name="port">Target server port</param>
        /// <param name="bufferSize">The desired size of the internal data buffer in bytes</param>
        /// <param name="Path">Path to use when upgrading the websocket</param>
		public void Initialise (String host, int port, int bufferSize, String Path)
		{
            myDebugger.PrintLine("Initialise ip = " + host + " port = " + port.ToString());
            _host = host;
            _port = port;
            _bufferSize = bufferSize;
			_path = Path;
		}

		private byte[] headerBytes = new byte[36];

		#region Callbacks and event handlers

		/// <summary>
		/// Event handler for connection status change
		/// </summary>
		/// <param name="clientSocketStatus">Client socket status.</param>
		private void pre_negotiated_ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
		{
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
			
			if (J_SocketStatus.CONNECTED == clientSocketStatus){
				// Here we should upgrade the WebSocket
				string value = "GET " + Path + " HTTP/1.1\r\n";
				value += "Host: " + RemoteAddress + ":" + Port + "\r\n";
				value += "Upgrade: websocket\r\n";
				value += "Connection: Upgrade\r\n";
				byte[] array = new byte[16];
				Random random = new Random();
				for (int i = 0; i < 16; i++)
				{
					array[i] = (byte)random.Next(0, 256);
				}
				value = value + "Sec-WebSocket-Key: " + Convert.ToBase64String(array) + "\r\n";
				value += "Origin: http://example.com\r\n";
				value += "Sec-WebSocket-Version: 13\r\n";
				value += "\r\n";
				
				myDebugger.PrintLine("Upgrade Request: \r\n" + value);
				
				Array.Clear(RXBuffer, 0, RXBuffer.Length);
				tcpClient.SendData(ASCIIEncoding.ASCII.GetBytes(value));
			} else {
				Raise_SocketStatusChange(this, clientSocketStatus);
				if (onConnectionStatusChanged != null && clientSocketStatus == J_SocketStatus.DISCONNECTED) {
					onConnectionStatusChanged(false);
				}
			}
		}

		private void pre_negotiated_RX(Socket j_Socket, byte[] theData)
		{
			pre_negotiated_buffer += ASCIIEncoding.ASCII.GetString(theData, 0, theData.Length);

			if (pre_negotiated_buffer.Contains("\r\n\r\n"))
			{
				myDebugger.PrintLine("Upgrade Response: \r\n" + pre_negotiated_buffer);

				if (pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols") == 0)
				{
				    //it worked! 
					tcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
					tcpClient.DataRX -= pre_negotiated_RX;
					tcpClient.DataTX -= pre_negotiated_TX;
					
					tcpClient.SocketStatusChange += ConnectionChange;
					tcpClient.DataRX += RX;
					tcpClient.DataTX += TX;

                    Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
					if (onConnectionStatusChanged != null) { 
						onConnectionStatusChanged (true);
					}

					// frames that came in the same read as the upgrade response
					byte[] rest = new byte[pre_negotiated_buffer.Length - pre_negotiated_buffer.IndexOf("\r\n\r\n") - 4];
					Array.Copy(theData, theData.Length - rest.Length, rest, 0, rest.Length);
					RX(this, rest);
				}
				else
				{
				    //disconnect
					tcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
					tcpClient.Disconnect();
                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
					if (onConnectionStatusChanged != null) { 
						onConnectionStatusChanged (false);
					}
				}

				pre_negotiated_buffer = "";
			}
		}

		private void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
		{
            myDebugger.PrintLine("Sent: " + (numberOfBytes));
		}

		/// <summary>
		/// Event handler for connection status change
		/// </summary>
		/// <param name="clientSocketStatus">Client socket status.</param>
		private void ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
		{
            myDebugger.PrintLine("ConnectionChange: " + (clientSocketStatus));

		    Raise_SocketStatusChange(this,clientSocketStatus);
			if (onConnectionStatusChanged != null && clientSocketStatus == J_SocketStatus.DISCONNECTED) { 
				onConnectionStatusChanged (false);
			}
		}

		/// <summary>
		/// Event handler for receiving data rx.
		/// </summary>
		/// <param name="theData">New data.</param>
		private void RX(Socket j_Socket, byte[] theData)
		{
			if (theData.Length > 0)
			{
				myDebugger.PrintLine("Received: " + theData.Length + " bytes");
				
				try
				{
					Array.Copy(theData, 0, RXBuffer, posInBuffer, theData.Length);
					posInBuffer+=theData.Length;
					AddDataToSecondBuffer();
					myDebugger.PrintLine("Bytes in buffer: " + posInBuffer);
				}
				catch (Exception e)
				{
					myDebugger.PrintLine("Exception doing copy: " + e.ToString());
					tcpClient.Disconnect();
				}
			}
		}
		
		/// <summary>
		/// Event handler for transmitting data to the device.
		/// </summary>
		/// <param name="numberOfBytes">number of bytes sent in the last transmission.</param>
		private void TX(Socket j_Socket, int numberOfBytes)
		{
            myDebugger.PrintLine("Sent: " + (numberOfBytes) + " bytes");
			Raise_TX(this, numberOfBytes);
		}
		
		/// <summary>
		/// data and return bytes holding a websocket packet.
		/// </summary>
		/// <returns>The data to encode as a web socket packet.</returns>
		/// <param name="theData">T he data.</param>
		private byte[] ToWebSocketPacket(byte[] theData)
		{
			byte[] packetLen;
			byte[] packetData;
			byte[] mask = new byte[4];
			
			if (theData.Length < 126)
			{
				packetLen = new byte[1];
				packetLen[0] = (byte)(0x80 | theData.Length);
			}
			else if (theData.Length <= 0xFFFF)
			{
				packetLen = new byte[3];
				packetLen[0] = 0xFE;
				packetLen[1] = (byte)(theData.Length >> 8);
				packetLen[2] = (byte)(theData.Length & 0xFF);
			}
			else
			{
				return new byte[0];
			}
			
			Random randomGen = new Random();
			for (int i = 0; i < 4; i++)
			{
				mask[i] = (byte)randomGen.Next(0, 256);
			}
			
			packetData = new byte[1 + packetLen.Length + mask.Length + theData.Length];
			
			packetData[0] = 0x81;

			
			int posInPacket = 1;
			
			for (int i = 0; i < packetLen.Length; i++)
			{
				packetData[posInPacket] = packetLen[i];
				posInPacket++;
			}	
			
			for (int i = 0; i < mask.Length; i++)
			{
				packetData[posInPacket] = mask[i];
				posInPacket++;
			}	
			
			for (int i = 0; i < theData.Length; i++)
			{
				packetData[posInPacket] = (byte)(theData[i] ^ mask[i % 4]);
				posInPacket++;
			}
			
			return packetData;
		}

		#endregion

		private void AddDataToSecondBuffer()
		{
			byte[] tmpBuffer = new byte[0];
			
			byte[] mask;
			
			bool isMasked = false;
			
			bool doOuterWhile = false;
			
			int payloadLen = -1;
			
			int maskStartOffset = 0;
			
			do {
				doOuterWhile = false;
				isMasked = false;
				
				
				//how much is there in the array
				if (0 != posInBuffer)
				{
					if (RXBuffer[0] >> 4 != 0 && ((RXBuffer[0] >> 4) != 0x8))
					{
						tcpClient.Disconnect();
					}

					if (posInBuffer >= 2)
					{
						if (0x80 == (RXBuffer[1] & 0x80))
						{
							isMasked = true;
						}
						payloadLen = RXBuffer[1] & 0x7F;
						if (payloadLen < 126)
						{
							maskStartOffset = 2;
						}
						else if (0x7E == payloadLen)
						{
							if (posInBuffer >= 4)
							{
								payloadLen = RXBuffer[2] << 8;
								payloadLen += RXBuffer[3];
								maskStartOffset = 4;
							}
						}
						else if (0x7F == payloadLen && posInBuffer >= 10)
						{
							long extendedLen = 0;
							for (int b = 2; b < 10; b++)
							{
								extendedLen = (extendedLen << 8) | RXBuffer[b];
							}
							if (extendedLen < 0 || extendedLen > RXBuffer.Length)
							{
								// frame can never fit in the receive buffer
								tcpClient.Disconnect();
								posInBuffer = 0;
								return;
							}
							payloadLen = (int)extendedLen;
							maskStartOffset = 10;
						}
					}
					
					if (isMasked)
					{
						maskStartOffset += 4;
					}
					
					if (-1 != payloadLen && posInBuffer >= payloadLen + maskStartOffset)
					{
						mask = new byte[4];
						
						if (isMasked)
						{
							mask[0] = RXBuffer[maskStartOffset - 4];
							mask[1] = RXBuffer[maskStartOffset - 3];
							mask[2] = RXBuffer[maskStartOffset - 2];
							mask[3] = RXBuffer[maskStartOffset - 1];
						}
						switch (RXBuffer[0] & 0x0F)
						{
							case 0:
							case 1:
							case 2:
							{
								
								long count = 0;
								
								if (RXBuffer[0] > 127)
								{
									//this is the final packet in the chain
									tmpBuffer = new byte[posInSecondaryBuffer + payloadLen];
									
									if (posInSecondaryBuffer != 0)
									{
										for (count = 0; count < posInSecondaryBuffer; count++)
										{
											tmpBuffer[count] = secondaryBuffer[count];
										}
									}
									
									for (long i = maskStartOffset, index = count, mi = 0; i < payloadLen + maskStartOffset; i++, index++, mi++)
									{
										tmpBuffer[index] = RXBuffer[i];
										if (isMasked)
										{
											tmpBuffer[index] = (byte)(tmpBuffer[index] ^ mask[mi % 4]);
											
										}
									}
									
									//now clear the second buffer
									if (posInSecondaryBuffer != 0)
									{
										posInSecondaryBuffer = 0;
									}
									
								}
								else
								{
									//addmore data to second buffer
									for (long i = maskStartOffset, mi = 0; i < payloadLen + maskStartOffset && posInSecondaryBuffer < secondaryBuffer.Length; i++, mi++)
									{
										secondaryBuffer[posInSecondaryBuffer] = RXBuffer[i];
										if (isMasked)
										{
											secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ mask[mi % 4]);
										}
										posInSecondaryBuffer++;
									}
								}

								break;
							}
							
							case 8:
							{
								tcpClient.Disconnect();
								tmpBuffer = new byte[0];
								break;
							}
							
							case 9:
							{
								byte[] tmp;
								// the pong carries the ping's data
								tmpBuffer = new byte[payloadLen];
								for (int i = 0; i < payloadLen; i++)
								{
									tmpBuffer[i] = (byte)(RXBuffer[maskStartOffset + i] ^ mask[i % 4]);
								}
								tmp = ToWebSocketPacket(tmpBuffer);
								tmp[0] = 138;
								tcpClient.SendDataASync(tmp);
								tmpBuffer = new byte[0];
								break;
							}
							case 10:
							{
								try {
									J_WebSocketOnPongEventHandler_Lock.Lock();
									if (_OnPong != null) {
										_OnPong(this);
									}
								} finally {
									J_WebSocketOnPongEventHandler_Lock.Unlock();
								}
								tmpBuffer = new byte[0];
								break;
							}
						}
						
						
						
						// trim the data we have processed.						
						int totalBytes = payloadLen + maskStartOffset;
						
						Array.Copy(RXBuffer, totalBytes, RXBuffer, 0, posInBuffer - totalBytes);
						
						posInBuffer -= totalBytes;
						
						if (posInBuffer != 0)
						{
							doOuterWhile = true;
						}
					}
				}
				
				if (tmpBuffer.Length != 0)
				{
					Raise_RX(this, tmpBuffer);
					if (onReceivedFromNetwork != null) {
						onReceivedFromNetwork(tmpBuffer);
					}
					
					fullyParsedData = new byte[0];
				}
				
				tmpBuffer = new byte[0];
				
			} while (doOuterWhile);
		}

		#region methods for the comms interface

		/// <summary>
		/// Connect this instance.
		/// Must initialise first
		/// </summary>
		public void Connect()
		{
            ConnectTo(_host, _port, _bufferSize, _path);         
		}
		
		/// <summary>
		/// Connect to the specified host, port and bufferSize.
		/// </summary>
		/// <param name="host">Host address (ip or url).</param>
		/// <param name="port">Target server port.</param>
		/// <param name="bufferSize">Desired size of the internal receive buffer in bytes.</param>
		public void ConnectTo (String host, int port, int bufferSize, String path)
		{
			Path = path;
			myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
			RXBuffer = new Byte[bufferSize];
			secondaryBuffer = new Byte[bufferSize];
			posInSecondaryBuffer = posInBuffer = 0;
			tcpClient = new TCPSocketClient();
			tcpClient.SocketStatusChange += pre_negotiated_ConnectionChange;
			tcpClient.DataRX += pre_negotiated_RX;
			tcpClient.DataTX += pre_negotiated_TX;
			tcpClient.ConnectTo(host, port, bufferSize);
		}
		
		/// <summary>
		/// Connect to the specified host, port and bufferSize.
		/// </summary>
		/// <param name="host">Host address (ip or url).</param>
		/// <param name="port">Target server port.</param>
		public void ConnectTo (String host, int port, String path)
		{
            ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
		}
		
		/// <summary>
		/// Connect the specified host and port.
		/// </summary>
		/// <param name="host">Host address (ip or url).</param>
		/// <param name="port">Target server port.</param>
		public override void ConnectTo(String host, int port)
		{
			throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
		}
		
		/// <summary>
		/// Connect to the specified host, port and bufferSize.
		/// </summary>
		/// <param name="host">Host address (ip or url).</param>
		/// <param name="port">Target server port.</param>
		/// <param name="bufferSize">Desired size of the internal receive buffer in bytes.</param>
		public override void ConnectTo(String host, int port, int bufferSize)
		{
			throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
		}
		
		/// <summary>
		/// Disconnects the WebSocket connection.
		/// </summary>
		public override void Disconnect()
		{
            myDebugger.PrintLine("Disconnecting: " + RemoteAddress + ":" + Port);
			pre_negotiated_buffer = "";
			tcpClient.Disconnect();
		}

		/// <summary>
		/// Sends data to the server. Be sure to check whether the connection status is connected or not before sending.
		/// </summary>
		/// <param name="theData">Data to send.</param>
		public override void SendData(byte[] theData)
		{
            myDebugger.PrintLine("To Send:" + ASCIIEncoding.ASCII.GetString(theData, 0, theData.Length));
			tcpClient.SendDataASync(ToWebSocketPacket(theData));
		}

		/// <summary>
		/// Sends data to the server. Be sure to check whether the connection status is connected or not before sending.
		/// </summary>
		/// <param name="theData">Data to send.</param>
		public override void SendDataASync(byte[] theData)
		{
			tcpClient.SendDataASync(ToWebSocketPacket(theData));
		}
		
		/// <summary>
		/// Sends a web socket ping command.
		/// </summary>
		public void SendPing()
		{
			byte[] tmp;
			tmp = ToWebSocketPacket(ASCIIEncoding.ASCII.GetBytes("PING"));
			tmp[0] = 137;
			tcpClient.SendDataASync(tmp);
		}
		
		/// <summary>
		/// Returns a string containing the address to which the tooled is connected and the address from which we are connecting (local address of the device).
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString()
		{
            if (IsConnected)
			{
				return (LocalAddress + " is connected to " + RemoteAddress + ":" + Port);
			}
			else
			{
				return "Not Connected";
			}
		}
		
		#endregion
	}
}
