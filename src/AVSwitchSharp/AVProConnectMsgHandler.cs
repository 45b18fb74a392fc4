/*
 * Turns replies from a connected device into messages for the inherited message queue, and keeps
 * the link alive with a heartbeat. Outgoing items are queued through AddMessage and sent by the
 * base class, at least 500 ms apart. When the base asks for the next poll, a fresh 10-second timer
 * is started, and when it expires the parent is asked to send a heartbeat. Incoming text is cut at
 * the first carriage return plus the character after it, and that piece goes to the parent, whose
 * answer decides whether more replies are expected.
 */
using System;
using Janus.Comms;
using Janus.MessageHandler;
using Janus.Debug;
using Janus.Timer;
using Janus.Utils;

namespace AVSwitchSharp
{
	internal class AVProConnectMsgHandler : MessageHandler
	{
		private Printer _debug;
		private AVSwitchCS _parent;

		private AsyncTimer _pollTimer;
		
		public string DebugSystem { get { return _debug.Name; } }		
		
		public AVProConnectMsgHandler (AVSwitchCS parent)
		{
			_debug = Janus.Debug.Manager.CreatePrinter(this);
			_parent = parent;
			PING_TIME_PERIOD = 0 ;
			DELAY_BETWEEN_MESSAGES = 500;
		
		}
		
		internal void SendMessage(MessageItem messageItem)
		{
			AddMessage(messageItem);
		}
		
		protected override void SendNextPoll ()
		{
			// Stopping and replacing the previous timer keeps only one poll timer pending, so
			// repeated polls push the heartbeat back instead of stacking several.
			if( _pollTimer != null )
			{
				_pollTimer.Stop();
			}
			_pollTimer = new AsyncTimer("Poll");
			_pollTimer.Callback = _pollTimeOut;
			_pollTimer.CreateTimer (10000);
		}
		
		private void _pollTimeOut (AsyncTimer firedBy)
		{
			_debug.PrintLine("_pollTimeOut()");
			if( _pollTimer != null ){
				_pollTimer.Stop();
				_pollTimer=null;
			}
			
			_parent.MessageSendHeartbeat();
		}

		protected override string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
		{
			more = false;
			async = false;
			// With no outstanding request, the reply is flagged as unsolicited through async.
			if (lastSent == null)
			{
				async = true;
			}
			bool responseStartFound = false;
				
			// Find the end of message
			int messageEnd = inputBuffer.IndexOf("\r");
			// At least one character must follow the carriage return, because the frame keeps it.
			// For "OK\r\nX", messageEnd is 2, the receipt is "OK\r\n" and "X" is returned for
			// later.
			if (messageEnd != -1 && inputBuffer.Length > messageEnd + 1)
			{
				responseStartFound = true;
				string actualReceipt = inputBuffer.Substring(0, messageEnd + 2);
			
				// more is true when the parent reports that the reply did not complete the
				// exchange.
				more = !_parent.OnCompleteMessageReceived(lastSent, actualReceipt);

				inputBuffer = inputBuffer.Substring(messageEnd + 2);
			}
			
			if (!responseStartFound)
			{
				// Without a complete frame, null is returned rather than the partial text.
				inputBuffer = null;
			}
			
			_debug.PrintLine("OnHandleInput more " + more.ToString());
			_debug.PrintLine("OnHandleInput inputBuffer" + (inputBuffer == null ? 0 : inputBuffer.Length).ToString());
			return inputBuffer;
		}
		
	}
}
