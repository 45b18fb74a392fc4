/*
 * Declares what a transport provides: connect and disconnect, a connected flag, sending bytes, and
 * events for connection changes and received bytes. The extended form can also send an arbitrary
 * object.
 */
using Crestron.SimplSharp;

namespace Janus.Comms
{	
	internal interface CommsInterface
	{
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendData (byte[] data);
		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}
	
	internal interface ExtendedCommsInterface : CommsInterface
	{
		void SendData (object msg);		
	}
	
	/// <summary>
	/// Carries the new connection state.
	/// </summary>
	internal delegate void ConnectionStatusChangedEventHandler(bool isConnected);

	internal delegate void ReceivedFromNetworkEventHandler(byte[] data);

	internal delegate void StringParamDelegate(SimplSharpString str);
}
