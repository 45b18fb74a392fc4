using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Janus.Debug;
using Janus.Utils;
using Janus.Timer;
using Crestron.SimplSharp;
using Janus.Comms;

namespace Janus.MessageHandler
{
    /// <summary>
    /// Message Handler provides a managed message queue for outbound messages, with timers for retry and rate management
    /// </summary>
    class MessageHandler
    {
        // Connection states
        public const int NOT_CONNECTED = 0;
        public const int CREATING_CONNECTION = 1;
        public const int CONNECTED = 2;
        /// <summary>
        /// Derived handlers may define their own states from FIRST_DERIVED_CONNECTION_STATE up to
        /// below OPERATIONAL.
        /// </summary>
        public const int FIRST_DERIVED_CONNECTION_STATE = 3;
        /// <summary>
        /// OnConnected sets OPERATIONAL. Only in this state does AddMessage send straight away.
        /// </summary>
        public const int OPERATIONAL = 32767;

        // Private members

        private List<MessageItem> _lstMessages = new List<MessageItem>();

        /// <summary>
        /// This guards _lstMessages only. _lstRetry, _currentMessage and the timers are changed
        /// without it.
        /// </summary>
        private Sync _messagesLock = new Sync();
        /// <summary>
        /// Copies of the messages sent since the last completed block (BLOCKEND or SINGLE), so a
        /// dropped link can requeue the whole unfinished block.
        /// </summary>
        private List<MessageItem> _lstRetry = new List<MessageItem>();

        private AsyncTimer _delayBetweenMessagesTimer, _deferredConnectTimer, _queueTimer;

        private MessageItem _currentMessage;
        private string _inputBuffer;
        private AsyncTimer _pingTimer, _connectingFailedTimer;

        private bool _hasSerialEcho = false;
        private bool _characterSpacing = false;
        private string _spacedData;
        private AsyncTimer _echoTimer;
        private int _spacedTimeout;
        private int _spacedRetry;
        private char _spacedChar;

        private Printer _debug;
        private CommsInterface _comms;
        private bool _commsOpen = false;
        private int _connectState = NOT_CONNECTED;

        // Public members
        /// <summary>
        /// These events/delegates are fired only if user calls either openComms or closeComms.
        /// If the comms are closed by a network failure then use onConnectStateChanged()
        /// </summary>
        public delegate void ConnectStateChangedEventHandler(int newState, int oldState);
        public event ConnectStateChangedEventHandler onConnectStateChanged;

        /// <summary>
        /// Returns debug system name
        /// </summary>
        public String DebugSystem { get { return _debug.Name; } }

        /// <summary>
        /// Returns current state of comms
        /// </summary>
        protected bool CommsOpen { get { return _commsOpen; } }

        /// <summary>
        /// Returns current connect state
        /// </summary>
        protected int ConnectState { get { return _connectState; } }

        /// <summary>
        /// Time to wait before giving up trying to connect (millisec).  "-1" means infinity
        /// </summary>
        protected int CONNECTION_TIMEOUT = 30 * 1000;

        /// <summary>
        /// If connectionTimeout is set then we will keep trying to connect this many times
        /// </summary>
        protected int CONNECTION_RETRY = 0;

        /// <summary>
        /// Heartbeat time period (millisec)
        /// </summary>
        protected int PING_TIME_PERIOD = 30 * 1000;

        /// <summary>
        /// Delay between messages (millisec)
        /// </summary>
        protected int DELAY_BETWEEN_MESSAGES = 0;

        /// <summary>
        /// Delay before re-trying failed connection (millisec)
        /// </summary>
        protected int DEFERRED_CONNECT_TIME = 3000;

        /// <summary>
        /// 0 or less disables the echo timer in character-spacing mode.
        /// </summary>
        protected int ECHO_CHAR_CONNECTION_TIMEOUT = 0;

        /// <summary>
        /// Multiple echoes, which indicate character spacing (available at present via telnet) need to be responded
        /// to.  This protocol has multiple echoes, and after 2 echoes of the last reply, another CR needs to be issued
        /// </summary>
        protected int SPACING_CHAR_CONNECTION_RETRY = 1;

        /// <summary>
        /// Constructor
        /// </summary>
        public MessageHandler()
        {
            _debug = Janus.Debug.Manager.CreatePrinter(this);
            _debug.PrintLine("Created message handler");
        }

        /// <summary>
        /// Subscribes on every call, so calling Initialize twice attaches both handlers twice.
        /// </summary>
        public virtual void Initialize(CommsInterface comms)
        {
            _debug.PrintLine("Initialized message handler");
            _comms = comms;
            _comms.onConnectionStatusChanged += OnConnectionStatusChanged;
            _comms.onReceivedFromNetwork += OnReceivedFromNetwork;
        }

        public void Initialize(CommsInterface comms, bool serialecho, bool characterSpacing)
        {
            Initialize(comms);
            _hasSerialEcho = serialecho;
            _characterSpacing = characterSpacing;
        }

        /**
         * Open the comms.  This means attempt to open the underlying comms interface.  Any error
         * will result in a call to onConnectStateChanged
         **/
        public void OpenComms()
        {
            _debug.PrintLine("openComms() " + _connectState);
            _commsOpen = true;
            // A repeat call while connecting or connected only sets the flag.
            if (_connectState == NOT_CONNECTED)
            {
                Connect();
            }
        }

        /**
         * Close the comms with the prejudice
         **/
        public void CloseComms()
        {
            _debug.PrintLine("closing connection");
            if (_commsOpen)
            {
                // Cleared first so that a disconnect notification triggered by closing does not
                // schedule a reconnect.
                _commsOpen = false;

                try
                {
                    _messagesLock.Lock();
                    _lstMessages.Clear();
                }
                finally
                {
                    _messagesLock.Unlock();
                }

                _lstRetry.Clear();
                _currentMessage = null;

                // _currentMessage is already null, so Disconnect will not move retries back onto
                // the queue.
                Disconnect(false);

                // Disconnect only sets NOT_CONNECTED when a connection exists. This call makes
                // sure a state event fires even when Disconnect did nothing.
                SetConnectState(NOT_CONNECTED);
            }
        }

        /**
         * Reconnect comms interface.  Results in close and connect.
         * Does nothing if the comms are not open
         **/
        protected virtual void Reconnect()
        {
            if (_commsOpen)
            {
                Disconnect(false);
                Connect();
            }
        }

        /// <summary>
        /// Entries are nulled rather than removed, so the list isn't changed during the foreach.
        /// SendNextMessage skips the null entries. A run begins at a matching BLOCKSTART or SINGLE
        /// and ends after BLOCKEND or SINGLE, and any non-matching entry breaks it. So a matching
        /// mid-block entry with no start before it is kept.
        /// </summary>
        private void RemoveTaggedBlocks(String tag)
        {
            //now go through the queue and remove anything with the same tag
            bool inBlock = false;
            try
            {
                _messagesLock.Lock();
                foreach (MessageItem t in _lstMessages)
                {
                    if (t.Message != null && t.Tag == tag)
                    {
                        inBlock = inBlock || t.TagBlock == BlockTagsType.BLOCKSTART ||
                             t.TagBlock == BlockTagsType.SINGLE;
                        if (inBlock)
                        {
                            _debug.PrintLine("Queue:removeTaggedBlocks(), removing: { value=" + t.Message.ToString() +
                                             ", blockState=" + t.TagBlock.ToString() + " }");
                            t.Message = null;
                        }
                        inBlock = (inBlock && (t.TagBlock != BlockTagsType.BLOCKEND) &&
                             (t.TagBlock != BlockTagsType.SINGLE));
                    }
                    else
                    {
                        inBlock = false;
                    }
                }
            }
            finally
            {
                _messagesLock.Unlock();
            }
        }


        /**
         * AddMessage
         * @param {MessageItem} item to add to the queue
         */
        public void AddMessage(MessageItem msgItm)
        {
            if (msgItm == null || msgItm.Message == null)
            {
                _debug.PrintLine("AddMessage called with null item!");
                return;
            }
            if (msgItm.Tag != null)
            {
                // A new block start or a plain tagged message replaces the earlier queued items
                // with its tag. Continuation and end items don't clear, so they can't wipe their
                // own block.
                if (msgItm.TagBlock == BlockTagsType.BLOCKSTART ||
                    msgItm.TagBlock == BlockTagsType.NONE)
                {
                    _debug.PrintLine("Adding: " + msgItm.Message.ToString() +
                                     " and removing all previous with tag: " + msgItm.Tag.ToString());
                    RemoveTaggedBlocks(msgItm.Tag);
                }
            }
            if (msgItm.TagBlock == BlockTagsType.NONE)
            {
                // NONE becomes SINGLE so that tag removal and retry clearing treat it as a
                // complete one-message block.
                msgItm.TagBlock = BlockTagsType.SINGLE;
            }
            // Use a fairly simple reverse priority sort.  We insert from the
            // tail towards the HEAD until we encounter a message with higher or
            // equal priority.

            long firstQueueAge;
            try
            {
                _debug.PrintLine("Locking queue to add message");
                _messagesLock.Lock();
                // A new item built from msgItm is queued, so the caller's instance is not the one
                // held in the list.
                var insertHere = new MessageItem(msgItm);
                var insertPriority = insertHere.Priority;
                int idx = _lstMessages.Count;

                // Walks from the tail past lower-priority items, so higher numbers sit nearer the
                // head and equal priorities keep FIFO order. With priorities [5,3,3], a new 3 goes
                // to index 3 and a new 4 to index 1.
                while (idx > 0 && insertPriority > _lstMessages.ElementAt(idx - 1).Priority)
                {
                    idx--;
                }
                insertHere.markAsQueued();
                _lstMessages.Insert(idx, insertHere);
                firstQueueAge = _lstMessages.First().getQueueAge();
                _debug.PrintLine("Message added to queue: " + msgItm.Tag + " at " + idx + " of " + _lstMessages.Count);
            }
            finally
            {
                _messagesLock.Unlock();
                _debug.PrintLine("Unlocked queue after add message");
            }
            _debug.PrintLine("_connectState  " + _connectState + "   _commsOpen " + _commsOpen);
            // If the head has been queued longer than 120 while a reply is still awaited, the wait
            // is abandoned so the queue can move.
            if (_currentMessage != null && firstQueueAge > 120)
            {
                _debug.PrintLine("Queue has been blocked for 2 minutes. Cancelling wait for response to " +
                                 _currentMessage.Message.ToString());
                _currentMessage = null; // Give up waiting
            }
            if (_connectState == OPERATIONAL && _currentMessage == null)
            {
                SendNextMessage();
            }
            else
            {
                if (_commsOpen)
                {
                    // Connect does nothing unless the state is NOT_CONNECTED, so this is harmless
                    // while connecting.
                    Connect();
                }
            }
        }

        // Optional overrides, if not implemented the standard actions are performed

        /// <summary>
        /// Deal with input that has to be parsed before the normal input handling
        /// </summary>
        /// <param name="inputBuffer">the buffer</param>
        /// <param name="lastSent">last message sent</param>
        /// <returns>A string with the remaining unprocessed data, or null to stop processing</returns>
        protected virtual string OnHandleSpecialCaseInput(string inputBuffer, MessageItem lastSent)
        {
            // null means no special handling, and the buffer is left as is.
            return null;
        }

        /// <summary>
        /// Not needed unless special processing is required
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="lastSent"></param>
        /// <param name="more"></param>
        /// <param name="async"></param>
        /// <returns></returns>
        protected virtual string OnHandleInput(string inputBuffer, MessageItem lastSent, out bool more, out bool async)
        {
            // The default consumes the whole buffer and reports a complete, non-async response, so
            // the next queued message is sent. Returning null stops processing and leaves the
            // buffer untouched.
            more = false;
            async = false;
            return "";
        }

        /// <summary>
        /// Not needed unless special processing required
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="lastSent"></param>
        /// <param name="retryLastSent"></param>
        /// <returns></returns>
        protected virtual string OnHandleInputOnClose(string inputBuffer, MessageItem lastSent, out bool retryLastSent)
        {
            // Returning null makes the caller retry the pending message and keep the buffer.
            retryLastSent = false;
            return null;
        }

        /// <summary>
        /// Override this to deal with any actions after connection
        /// </summary>
        protected virtual void OnConnected()
        {
            // This send happens while the state is still CONNECTED. An AddMessage arriving in
            // between only calls Connect, which does nothing in that state.
            if (_lstMessages.Count > 0)
            {
                SendNextMessage();
            }
            SetConnectState(OPERATIONAL);
            // A PING_TIME_PERIOD of 0 or less disables the heartbeat.
            if (PING_TIME_PERIOD > 0)
            {
                // Start our 'ping' timer for heart beat
                _pingTimer = new AsyncTimer("PingTimer");
                _pingTimer.Callback += _onSendHeartbeat;
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }

        /// <summary>
        /// A reconnectTime of 0 or less means DEFERRED_CONNECT_TIME is used. The outputs are only
        /// acted on after a drop reported by the network.
        /// </summary>
        protected virtual void OnDisconnected(out bool keepDisconnected, out int reconnectTime)
        {
            keepDisconnected = false;
            reconnectTime = 0;
        }

        /// <summary>
        /// Empty heartbeat function, used to send a heartbeat if required
        /// </summary>
        protected virtual void OnSendHeartbeat()
        {
            // The default sends nothing and only rearms the ping timer, so it keeps firing every
            // PING_TIME_PERIOD.
            HeartbeatReceived();
        }

        /// <summary>
        /// Write the message out to the device, override to do special coding
        /// </summary>
        protected virtual void OnSendMessageNow(MessageItem msg)
        {
            SendToNetwork(msg);
        }

        /// <summary>
        /// Override sendnextpoll to do special polling
        /// </summary>
        protected virtual void SendNextPoll()
        {
            
        }

        /// <summary>
        /// Same as above but with a flag that says whether or not we're sending an imemdiate poll.  Usually the flag is
        /// false when this method is called, however onHandleInput calls this method with the flags as true.  This gives an
        /// opportunity to devices that use the message handler to take special action based on the flag
        /// </summary>
        /// <param name="immediatePoll">The flag stating that we are to send an immediate poll</param>
        protected virtual void SendNextPoll(bool immediatePoll)
        {
            SendNextPoll();
        }


        // Private/Protected internal class methods

        /**
         * Send a message now
         * @param the message to send 
         */
        protected void SendImmediateMessage(MessageItem msg)
        {
            _debug.PrintLine("Sending: " + msg.Message);
            if (_currentMessage != null)
            {
                // The retry list resets only after a message that ended a block. Mid-block sends
                // accumulate, so the whole block can be requeued.
                if (_currentMessage.TagBlock == BlockTagsType.BLOCKEND ||
                    _currentMessage.TagBlock == BlockTagsType.SINGLE ||
                    _currentMessage.TagBlock == BlockTagsType.NONE)
                {
                    // A whole response completed and we have now sent another command
                    // so the retries are discarded - or sendImmediateMessage was called by a timer funciton
                    _lstRetry.Clear();
                }
            }
            // A copy goes to the retry list. The original becomes _currentMessage, which
            // QueueTimeOut resends and whose Retries it counts down.
            _lstRetry.Add(new MessageItem(msg));
            _currentMessage = msg;
            OnSendMessageNow(msg);
        }

        /**
         * Set connecting state and fire an event
         * @param {Number} connectState The new state
         */
        protected void SetConnectState(int connectState)
        {
            var oldConnectState = _connectState;
            _connectState = connectState;
            // Raised synchronously, and handlers see _connectState already updated.
            if (onConnectStateChanged != null)
            {
                onConnectStateChanged(connectState, oldConnectState);
            }
        }

        /**
         * Automatically called to indicate heartbeat recieved from network
         */
        protected void HeartbeatReceived()
        {
            _debug.PrintLine("heartbeatReceived");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }
            if (PING_TIME_PERIOD > 0)
            {
                // Reset our 'ping' timer for heart beat
                _pingTimer = new AsyncTimer("PingTimer");
                _pingTimer.Callback += _onSendHeartbeat;
                _pingTimer.CreateTimer(PING_TIME_PERIOD);
            }
        }

        /**
         * Actually sends message out on network
         **/

        protected void SendToNetwork(MessageItem msg)
        {
            // In spacing mode the queue timer is started in the spaced branch instead, whatever
            // InhibitTimer holds.
            if (msg.InhibitTimer == false && _characterSpacing == false)
            {
                StartQueueTimer(msg.Timeout, msg.Retries);
            }

            // This Encoding class is critical for making the strings usable by crestron built-ins.  Do not modify
            // unless you know what you're doing
            Encoding enc = Encoding.UTF8;
            // byte[] and HTTPMsg payloads are sent unchanged, ahead of the spacing check. Anything
            // else is sent as the UTF-8 of ToString().
            if (msg.Message.GetType() == typeof(byte[]))
            {
                //the Message parameter is actually bytes that can be sent directly
                _comms.SendData((byte [])msg.Message);
                return;
            }
            if (msg.Message is HTTPMsg)
            {
                //the Message parameter is a JSon messsage that needs to be sent to the correct SendData()
                var comms=_comms as ExtendedCommsInterface;
                comms.SendData(msg.Message);
                return;
            }
            if (!_characterSpacing)
            {
                byte[] bytes = enc.GetBytes(msg.Message.ToString().ToCharArray());
                _comms.SendData(bytes);
            }
            else
            {
                // Send a character now and start echo timer

                // Create a copy of the data
                var data = msg.Message.ToString();
                StartQueueTimer(msg.Timeout, msg.Retries);
                StartEchoTimer();
                // Only the first character goes out now. Each later receive with serial echo and
                // spacing enabled sends the next one from _spacedData.
                _spacedChar = data[0];
                byte[] bytes = enc.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(bytes);
                _spacedData = data.Substring(1);
                _spacedTimeout = msg.Timeout;
                _spacedRetry = msg.Retries;
            }
        }

        /**
         * This is automatically called when a response from the device is received
         */
        protected void NetworkResponseReceived()
        {
            StopQueueTimer();
        }

        /**
         * Try and open the network connection
         **/
        private void Connect()
        {
            _debug.PrintLine("Connect() " + _connectState);
            if (_connectState == NOT_CONNECTED)
            {
                _debug.PrintLine("_connect()");
                // A pending message and partial input from an earlier connection are dropped
                // before reconnecting.
                _currentMessage = null;
                _inputBuffer = "";
                SetConnectState(CREATING_CONNECTION);
                _comms.Connect();
                // 0 or less, including -1, waits for the connection without limit.
                if (CONNECTION_TIMEOUT > 0)
                {
                    if (_connectingFailedTimer != null)
                    {
                        _connectingFailedTimer.Stop();
                    }
                    _connectingFailedTimer = new AsyncTimer("ConnectingFailedTimer");
                    _connectingFailedTimer.Callback += OnConnectingFailedCallback;
                    _connectingFailedTimer.Start(CONNECTION_TIMEOUT);
                }
            }
        }

        /**
         * Called when the connect timed out
         * @param {Number} timerId The Id of the timer this has come from
         **/
        private void OnConnectingFailedCallback(AsyncTimer timer)
        {
            _debug.PrintLine("Failed to connect after trying to " + CONNECTION_TIMEOUT + "ms.  Disconnecting");
            _connectingFailedTimer = null;
            // The timeout is ignored if the connection came up or was closed in the meantime.
            if (_connectState == CREATING_CONNECTION)
            {
                Disconnect(true);
            }

        }

        /**
         * Disconnect from network
         */
        private void Disconnect(bool discardRetryQueue)
        {
            _debug.PrintLine("Disconnect()");
            if (_connectState > NOT_CONNECTED)
            {
                // Unanswered messages of the current block go back onto the queue unless
                // discardRetryQueue is set. They are appended at the tail, not placed by priority.
                if (_connectState == OPERATIONAL && _currentMessage != null)
                {

                    while (_lstRetry.Count > 0)
                    {
                        var msg = _lstRetry.First();
                        var msgtext = msg.Message as byte[];
                        if (msgtext != null)
                        {
                            _debug.PrintLine(System.Text.Encoding.UTF8.GetString(msgtext,0, msgtext.Length));
                        }
                        _lstRetry.RemoveAt(0);
                        if (!discardRetryQueue)
                        {
                            try
                            {
                                _messagesLock.Lock();
                                msg.markAsQueued();
                                _lstMessages.Add(msg);
                            }
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }
                _comms.Disconnect();
                // The state is NOT_CONNECTED before OnDisconnected runs. Its outputs are ignored
                // here, so this path never schedules a reconnect.
                SetConnectState(NOT_CONNECTED);
                bool keepDisconnected;
                int reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);
                StopQueueTimer();
                if (_pingTimer != null)
                {
                    _pingTimer.Stop();
                }
                if (_echoTimer != null)
                {
                    _echoTimer.Stop();
                }
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }
                if (_delayBetweenMessagesTimer != null)
                {
                    _delayBetweenMessagesTimer.Stop();
                    _delayBetweenMessagesTimer = null;
                }
            }
        }

        /**
         * Called when the network connection is changed
         * @param {Boolean} connected true if connection is established
         **/
        private void OnConnectionStatusChanged(bool connected)
        {
            _debug.PrintLine("OnConnectionStatusChanged(" + connected + ")");
            if (connected)
            {
                // CONNECTED is set first and OnConnected then moves to OPERATIONAL, so listeners
                // see both transitions.
                SetConnectState(CONNECTED);
                OnConnected();
                // When connected reset the disconnet timer
                if (_deferredConnectTimer != null)
                {
                    _deferredConnectTimer.Stop();
                }

            }
            else
            {
                // Disconnected by network
                var msgLastSent = _currentMessage;
                bool retryLast;
                var nextInputBuffer = OnHandleInputOnClose(_inputBuffer, msgLastSent, out retryLast);
                // A null result forces a retry of the pending message and leaves _inputBuffer
                // unchanged.
                if (nextInputBuffer == null)
                {
                    retryLast = true;
                }
                else
                {
                    _inputBuffer = nextInputBuffer;
                }

                // Retries are requeued only when a reply was being awaited.
                if (_currentMessage != null)
                {
                    _currentMessage = null;
                    if (retryLast)
                    {
                        // Move retry messages back on the queue
                        while (_lstRetry.Count > 0)
                        {
                            var m = _lstRetry.First();
                            _lstRetry.RemoveAt(0);
                            try
                            {
                                _messagesLock.Lock();
                                m.markAsQueued();
                                _lstMessages.Add(m);
                            } 
                            finally
                            {
                                _messagesLock.Unlock();
                            }
                        }
                    }
                }

                bool keepDisconnected;
                int reconnectTime;
                OnDisconnected(out keepDisconnected, out reconnectTime);
                SetConnectState(NOT_CONNECTED);
                // For example, a reconnectTime of 0 falls back to the 3000 ms default.
                if (_commsOpen && !keepDisconnected)
                {
                    reconnectTime = (reconnectTime > 0) ? reconnectTime : DEFERRED_CONNECT_TIME;
                    if (_deferredConnectTimer != null)
                    {
                        _deferredConnectTimer.Stop();
                    }
                    _deferredConnectTimer = new AsyncTimer("DeferredConnectTimer");
                    _deferredConnectTimer.Callback += DeferredConnect;
                    _deferredConnectTimer.CreateTimer(reconnectTime);
                }
            }
        }

        /**
        * Called when the reconnect timer times out
        * @param {Number} timerId The Id of the timer this has come from
        **/
        private void DeferredConnect(AsyncTimer from)
        {
            _debug.PrintLine("DeferredConnect timeout");
            if (_deferredConnectTimer != null)
            {
                _deferredConnectTimer.Stop();
            }
            Connect();
        }

        /**
         * Called when the network interacm has received a string of data
         * @parm {String} rxString The data reeived from teh network
         **/
        protected void OnReceivedFromNetwork(byte[] rxData)
        {
            var msgLastSent = _currentMessage;
            // Input builds up across reads until the handlers consume it.
            _inputBuffer += Encoding.UTF8.GetString(rxData, 0, rxData.Length);

            _debug.PrintLine("OnReceivedFromNetwork inputBuffer = " + _inputBuffer);

            // Any received data counts as the echo of the last spaced character.
            if (_hasSerialEcho && _characterSpacing)
            {
                StopEchoTimer();
                SendNextSpacedChar();
            }
            // A non-null result replaces the buffer before normal handling. null leaves it as is.
            var nextInputBuffer = OnHandleSpecialCaseInput(_inputBuffer, msgLastSent);
            if (nextInputBuffer != null)
            {
                //extra input, not defined in hte spec that needs to be parsed first
                _inputBuffer = nextInputBuffer;

                _debug.PrintLine("_onReceivedFromNetwork special case, inputBuffer = " + _inputBuffer);
            }
            if (_inputBuffer.Length > 0)
            {
                var lastSent = _currentMessage;
                var didHandleInput = false;
                var allOk = true;
                //process all the input in the buffer
                nextInputBuffer = _inputBuffer;
                while (!string.IsNullOrEmpty(nextInputBuffer))
                {
                    bool more = false;
                    bool isAsync = false;
                    try
                    {
                        nextInputBuffer = OnHandleInput(_inputBuffer, msgLastSent, out more, out isAsync);
                        if (nextInputBuffer == null)
                        {
                            _debug.PrintLine("_onReceivedFromNetwork nothing more to process (handled = " + didHandleInput +
                                             ", moreComing = " + more + ")");
                        }
                        else
                        {
                            // The first complete (more == false), non-async response marks the
                            // pending message answered. Async input never does.
                            if (!isAsync && !didHandleInput)
                            {
                                didHandleInput = !more;
                            }
                            _inputBuffer = nextInputBuffer;
                            _debug.PrintLine("_onReceivedFromNetwork complete message, handled = " + didHandleInput +
                                             " more = " + more + " async = " + isAsync + " input len = " +
                                             ((_inputBuffer == null) ? 0 : _inputBuffer.Length) + " inputBuffer = " +
                                             _inputBuffer);
                        }
                    }
                    catch (Exception e)
                    {
                        _debug.PrintLine("Exception in OnReceivedFromNetwork: " + e);
                        // The queue still advances (allOk false), so one bad reply does not stall
                        // it.
                        _inputBuffer=""; // Nothing we can do with this data so discard
                        nextInputBuffer = null;
                        allOk = false;
                    }
                }
                //if we've processed the thing that we're actually waiting to be handled(not async and we've then senta new single
                if (!allOk || (didHandleInput && _currentMessage == lastSent))
                {
                    // After every successful single response wait this amount of time before sending the next in the queue
                    if (DELAY_BETWEEN_MESSAGES > 0)
                    {
                        if (_delayBetweenMessagesTimer != null)
                        {
                            _delayBetweenMessagesTimer.Stop();
                        }
                        _delayBetweenMessagesTimer = new AsyncTimer("DelayBetweenMessagesTimer");
                        _delayBetweenMessagesTimer.Callback += DelayBetweenMessagesTimeOut;
                        _delayBetweenMessagesTimer.CreateTimer(DELAY_BETWEEN_MESSAGES);
                    }
                    else
                    {
                        SendNextMessage();
                    }
                }
            }
        }

        void _onSendHeartbeat(AsyncTimer firedBy)
        {
            _debug.PrintLine("_onSendHeartbeat() called");
            if (_pingTimer != null)
            {
                _pingTimer.Stop();
            }
            OnSendHeartbeat();
        }

        /**
         * Send the next message in the queue
         */
        private void SendNextMessage()
        {
            SendNextMessage(false);
        }

        /// <summary>
        /// Same as the other sendNextMessage, but this allows the extending class to know whether
        /// or not we are asking for an immediate poll
        /// </summary>
        /// <param name="immediatePoll">Flag to state we are sending an immediate poll</param>
        private void SendNextMessage(bool immediatePoll)
        {
            // The reference is nulled only by its timeout and by Disconnect, so a non-null value
            // means a pause is in progress.
            if (_delayBetweenMessagesTimer != null)
            {
                // A re-entrant call to sendNextMessage
                _debug.PrintLine("SendNextMessage() - delaying between Messages");
                return;
            }
            
            _debug.PrintLine("SendNextMsg()");
            _debug.PrintLine("Number in QUEUE " + _lstMessages.Count);
            // An empty queue clears the retry list and the queue timer, then hands over to
            // polling.
            if (_lstMessages.Count == 0)
            {
                _debug.PrintLine("No more messages to send");
                _currentMessage = null;
                _lstRetry.Clear();
                StopQueueTimer();

                // when you are done with the queue send next poll
                SendNextPoll(immediatePoll);
                return;
            }

            var theMsgItm = new MessageItem();
            try
            {
                _debug.PrintLine("Locking queue to remove message");
                _messagesLock.Lock();
                // Skips entries nulled by RemoveTaggedBlocks.
                while (theMsgItm.Message == null && _lstMessages.Count > 0)
                {
                    // Walk through the list and send the first item that still has data
                    theMsgItm = _lstMessages.First();
                    _lstMessages.RemoveAt(0);
                }
            }
            finally
            {
                _messagesLock.Unlock();
                _debug.PrintLine("Unlocked queue, removed message: " + theMsgItm.Message + " remaining: " + _lstMessages.Count);
            }
            // If every remaining entry was nulled, the next call finds the queue empty and moves
            // on to polling.
            if (theMsgItm.Message == null)
            {
                // References to null messages - see removeTaggedBlocks
                SendNextMessage(); // Try again
            }
            else
            {
                SendImmediateMessage(theMsgItm);
            }
        }


        /**
         * Deal with delay in sending between messages
         * @param {Number} timerId
         */
        private void DelayBetweenMessagesTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_delayBetweenMessagesTimeOut()");
            if (_delayBetweenMessagesTimer != null)
            {
                _delayBetweenMessagesTimer.Stop();
                _delayBetweenMessagesTimer = null;
            }
            SendNextMessage();
        }

        /**
         * Start the Queue Timeout - essentially this is a timeout. If its triggered its usually because the network
         * communication has broken down
         */
        private void StartQueueTimer(int timeout, int retry)
        {
            StopQueueTimer();
            // -1 selects the handler defaults. For example, a Timeout of -1 gives 30000 ms.
            timeout = (timeout != -1) ? timeout : CONNECTION_TIMEOUT;
            retry = (retry != -1) ? retry : CONNECTION_RETRY;
            if (timeout > 0)
            {
                _debug.PrintLine("_startQueueTimer  " + timeout);
            }
            else
            {
                // A timeout of 0 or less becomes 1 ms, so QueueTimeOut runs almost at once and
                // decides what follows.
                timeout = 1;
                _debug.PrintLine("_startQueueTimer - to pace ");
            }
            if (_currentMessage != null)
            {
                // The count stored here is the one QueueTimeOut counts down. A resend passes the
                // already reduced count back in.
                _currentMessage.Retries = retry;
                _debug.PrintLine("_startQueueTimer retry num = " + retry);
            }
            _queueTimer = new AsyncTimer("QueueTimeOut");
            _queueTimer.Callback += QueueTimeOut;
            _queueTimer.CreateTimer(timeout);
        }

        /**
         * Called if we haven't recieved a network response after the 'protocol' timeout period
         */
        private void QueueTimeOut(AsyncTimer firedBy)
        {
            _debug.PrintLine("_queueTimeOut timer timeout  " + _currentMessage);
            if (_currentMessage != null)
            {
                if (_currentMessage.Retries > 0)
                {
                    // Each resend goes through OnSendMessageNow, which restarts this timer.
                    // Retries of 2 gives up to 3 sends before a reconnect.
                    _currentMessage.Retries = _currentMessage.Retries - 1;
                    _debug.PrintLine("retry (" + _currentMessage.Retries + ") " + _currentMessage);
                    OnSendMessageNow(_currentMessage);
                }
                else
                {
                    StopQueueTimer();
                    // A negative count means no reply is required, so the queue moves on instead
                    // of reconnecting.
                    if (_currentMessage.Retries < 0)
                    {
                        SendNextMessage();
                    }
                    else
                    {
                        // With retries used up and no reply, reconnect. Disconnect(false) puts the
                        // unfinished block back on the queue.
                        Reconnect();
                    }
                }
            }
            else
            {
                // A timeout with nothing pending is treated as a broken link.
                Reconnect();
            }
        }

        private void StopQueueTimer()
        {
            _debug.PrintLine("Stopping queue timer");
            if (_queueTimer != null)
            {
                _queueTimer.Stop();
                _queueTimer = null;
            }
        }

        /**
         * StartEchoTimer
         */
        private void StartEchoTimer()
        {
            if (ECHO_CHAR_CONNECTION_TIMEOUT > 0)
            {
                StopEchoTimer();
                _echoTimer = new AsyncTimer("EchoTimer");
                _echoTimer.Callback += EchoTimeOut;
                _echoTimer.CreateTimer(ECHO_CHAR_CONNECTION_TIMEOUT);
            }
        }

        /**
         * Dummy echo timer that just sends whatever character we think shouldve been echo'ed back.
         */
        private void EchoTimeOut(AsyncTimer firedBy)
        {
            // Rearmed first, so the character is resent every ECHO_CHAR_CONNECTION_TIMEOUT until
            // an echo arrives.
            StartEchoTimer();

            

            // This Encoding class is critical for making the strings usable by crestron built-ins.  Do not modify
            // unless you know what you're doing
            Encoding enc = System.Text.Encoding.UTF8;
            byte[] bytes = enc.GetBytes(_spacedChar.ToString().ToCharArray());
            _comms.SendData(bytes);
        }

        private void StopEchoTimer()
        {
            if (_echoTimer != null)
            {
                _echoTimer.Stop();
            }
        }

        private void SendNextSpacedChar()
        {
            _debug.PrintLine("_sendNextSpacedChar ");
            if (_spacedData != null && _spacedData.Length > 0)
            {
                // Send a character now and start echo timer
                _spacedChar = _spacedData[0];
                _spacedData = _spacedData.Substring(1);
                // No echo timer follows the last character. The queue timer still covers the
                // reply.
                if (_spacedData != "")
                {
                    StartEchoTimer();
                }


                // This Encoding class is critical for making the strings usable by crestron built-ins.  Do not modify
                // unless you know what you're doing
                Encoding enc = Encoding.UTF8;
                
                byte[] bytes = enc.GetBytes(_spacedChar.ToString().ToCharArray());
                _comms.SendData(bytes);
            }
        }
    };
}
