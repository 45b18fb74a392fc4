/*
 * An abstract socket base that gives its subclasses three events (status changes, received bytes
 * and a sent byte count) and declares the connect, disconnect and send operations each subclass
 * must supply. Each event is a private delegate wrapped by a public event, and adding or removing
 * a handler goes through that event's own Sync, between Lock and Unlock. Subclasses report what
 * their underlying socket does by calling the protected Raise_ methods from its callbacks.
 */
using Janus.Utils;

namespace Janus.Comms
{
    /// <summary>
    /// Base of the library's sockets: their status, received data and sent byte count, raised as events
    /// </summary>
    internal abstract class Socket
    {
        /// <summary>
        /// Receive buffer size used when none is given
        /// </summary>
        public const int DEFAULT_BUFFERSIZE = 65535;

        /// <summary>
        /// TCPSocketClient raises NOT_CONNECTED when a connect attempt fails, and DISCONNECTED
        /// after Disconnect or when the far end closes the link.
        /// </summary>
        public enum J_SocketStatus
        {
            CONNECTED,
            NOT_CONNECTED,
            DISCONNECTED,
        }

        public delegate void J_SocketStatusChangeEventHandler(Socket j_Socket, J_SocketStatus status);

        public delegate void J_SocketRXEventHandler(Socket j_Socket, byte[] theData);

        /// <summary>
        /// numberOfBytes is 0 when a send failed or could not start.
        /// </summary>
        public delegate void J_SocketTXEventHandler(Socket j_Socket, int numberOfBytes);

        Sync J_SocketStatusChangeEventHandler_Lock = new Sync();

        private event J_SocketStatusChangeEventHandler _SocketStatusChange;

        public event J_SocketStatusChangeEventHandler SocketStatusChange
        {
            // Unlock sits in finally, so the Sync is released even if combining the delegates
            // throws.
            add { try { J_SocketStatusChangeEventHandler_Lock.Lock(); _SocketStatusChange += value; } finally { J_SocketStatusChangeEventHandler_Lock.Unlock(); } }
            remove { try { J_SocketStatusChangeEventHandler_Lock.Lock(); _SocketStatusChange -= value; } finally { J_SocketStatusChangeEventHandler_Lock.Unlock(); } }
        }

        Sync J_SocketRXEventHandler_Lock = new Sync();

        private event J_SocketRXEventHandler _DataRX;

        public event J_SocketRXEventHandler DataRX
        {
            add { try { J_SocketRXEventHandler_Lock.Lock(); _DataRX += value; } finally { J_SocketRXEventHandler_Lock.Unlock(); } }
            remove { try { J_SocketRXEventHandler_Lock.Lock(); _DataRX -= value; } finally { J_SocketRXEventHandler_Lock.Unlock(); } }
        }

        Sync J_SocketTXEventHandler_Lock = new Sync();

        private event J_SocketTXEventHandler _DataTX;

        public event J_SocketTXEventHandler DataTX
        {
            add { try { J_SocketTXEventHandler_Lock.Lock(); _DataTX += value; } finally { J_SocketTXEventHandler_Lock.Unlock(); } }
            remove { try { J_SocketTXEventHandler_Lock.Lock(); _DataTX -= value; } finally { J_SocketTXEventHandler_Lock.Unlock(); } }
        }

        protected void Raise_SocketStatusChange(Socket j_Socket, J_SocketStatus status)
        {
            // Copying the delegate to a local before the null test means a handler removed on
            // another thread between the test and the call cannot leave a null to invoke.
            J_SocketStatusChangeEventHandler handler = _SocketStatusChange;
            if (handler != null)
            {
                handler(j_Socket, status);
            }
        }

        protected void Raise_RX(Socket j_Socket, byte[] theData)
        {
            J_SocketRXEventHandler handler = _DataRX;
            if (handler != null)
            {
                handler(j_Socket, theData);
            }
        }

        protected void Raise_TX(Socket j_Socket, int numberOfBytes)
        {
            J_SocketTXEventHandler handler = _DataTX;
            if (handler != null)
            {
                handler(j_Socket, numberOfBytes);
            }
        }

        public abstract void ConnectTo(string host, int port);

        /// <summary>
        /// bufferSize sets the receive buffer size; the two-argument overload passes
        /// DEFAULT_BUFFERSIZE.
        /// </summary>
        public abstract void ConnectTo(string host, int port, int bufferSize);

        public abstract void Disconnect();

        public abstract void SendData(byte[] theData);

        /// <summary>
        /// In TCPSocketClient, SendData raises DataTX before it returns, while SendDataASync raises
        /// it from the send callback, or at once with 0 when the send cannot start.
        /// </summary>
        public abstract void SendDataASync(byte[] theData);
    }
}
