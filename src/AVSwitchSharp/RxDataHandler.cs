/*
 * Collects received bytes as text and raises CompleteMessageReceived once for each frame that ends
 * with a carriage return and the character after it. Any leftover text is kept for the next call.
 */
using System;
using System.Text;
namespace AVSwitchSharp
{
	internal class RxDataHandler
	{
		public event CompleteMessageReceivedDelegate CompleteMessageReceived;
		public delegate void CompleteMessageReceivedDelegate(string data);
		private byte[] _rxBuffer;
		private string rxString;
		
		public RxDataHandler()
		{
			ClearDataBuffer();
		}
		
		public void ClearDataBuffer()
		{
			_rxBuffer = new byte[0]; 
		}
		
		public void RxData(byte[] rxData)
		{
			rxString += Encoding.Default.GetString(rxData, 0x00, rxData.Length);		
			
			// For "A\r\nB\r", "A\r\n" is raised and "B\r" waits until at least one more character
			// arrives.
			while(rxString.Contains("\r") && rxString.Length > rxString.IndexOf("\r") + 1)
			{
				int index = rxString.IndexOf("\r");
				string response = rxString.Substring(0, index + 2);
		
				if (CompleteMessageReceived != null)
					CompleteMessageReceived(response);
			
				rxString = rxString.Substring(index + 2);
			}
		}	
	}
}
