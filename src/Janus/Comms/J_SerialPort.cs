using System.Text;
using Crestron.SimplSharp; // For Basic SIMPL# Classes
using Janus.Debug;
using Janus.Utils;

namespace Janus.Comms
{
    internal class J_SerialPort : CommsInterface
    {
        #region DebugPrinter
        /// <summary>
        /// Debug printer of module name
        /// </summary>
        /// <value>
        /// The SUBSYSTEM_NAME constant
        /// </value>
        public const string SUBSYSTEM_NAME = "J_SerialPort";

        /// <summary>
        /// Debug console printer
        /// </summary>
        private Printer _debug;

        /// <summary>
        /// Creates the serial port and its debug printer
        /// </summary>
        public J_SerialPort()
        {
            _debug = Manager.CreatePrinter(this);
        }
        #endregion

        #region Comms Interface
        // Implements CommsInterface
        public event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
        public event ReceivedFromNetworkEventHandler onReceivedFromNetwork;

        /// <summary>
        /// Passes string from SIMPL to data
        /// </summary>
        /// <param name="msg"> Message to pass to Commands</param>
        public void SimplRxSerialMessage(SimplSharpString msg)
        {
            // Entry point for data arriving from SIMPL.
            dataReceived(msg.ToString());
        }

        /// <summary>
        /// Process Data request into serial feedback
        /// </summary>
        /// <param name="rx">Message (string) to pass to Commands</param>
        private void dataReceived(string rx)
        {
            // raise the event
            if (_DataRX != null)
            {
                // Each subscriber gets its own byte array, so one handler changing its bytes
                // cannot affect the other. DataRX is always raised before onReceivedFromNetwork.
                byte[] copy = Encoding.Default.GetBytes(rx);
                _DataRX(this, copy);
            }

            if (onReceivedFromNetwork != null)
            {
                byte[] copy = Encoding.Default.GetBytes(rx);
                onReceivedFromNetwork(copy);
            }
        }

        // Implements CommsInterface
        public void SendData(byte[] msg)
        {
            // Logs the byte count, not the content.
            _debug.PrintLine("Serial send: " + msg.Length);

            // send it out
            if (SerialTxDelegate != null)
            {
                // Converted back with the same Encoding.Default used on receive, since the SIMPL
                // side works with strings.
                SerialTxDelegate(Encoding.Default.GetString(msg, 0, msg.Length));
            }
            else
            {
                // Without a delegate the data is dropped and only logged.
                _debug.PrintLine("Please call SetSerialTxDelegate before sending serial message");
            }
        }

        // This could be DTR but there is no status for this in SIMPL, assume it's maintained externally as
        // a socket level event in a system with hardware such as this.
        // Implements CommsInterface
        public bool IsConnected
        {
            get { return true; }
        }

        public void Connect()
        {
            // There is no port state to change, so this only raises the event.
            if (onConnectionStatusChanged != null) onConnectionStatusChanged(true);
        }

        public void Disconnect()
        {
            if (onConnectionStatusChanged != null) onConnectionStatusChanged(false);
        }
        #endregion



        public delegate void J_SerialPortRXEventHandler(J_SerialPort j_Socket, byte[] theData);

        Sync J_SerialPortRXEventHandler_Lock = new Sync();

        private event J_SerialPortRXEventHandler _DataRX;

        public event J_SerialPortRXEventHandler DataRX
        {
            // Adding and removing handlers is serialised by the lock. Raising reads _DataRX
            // without it.
            add { try { J_SerialPortRXEventHandler_Lock.Lock(); _DataRX += value; } finally { J_SerialPortRXEventHandler_Lock.Unlock(); } }
            remove { try { J_SerialPortRXEventHandler_Lock.Lock(); _DataRX -= value; } finally { J_SerialPortRXEventHandler_Lock.Unlock(); } }
        }

        /// <summary>
        /// Must be set before SendData, or sends are dropped.
        /// </summary>
        public StringParamDelegate SerialTxDelegate { get; set; }
    }
}
