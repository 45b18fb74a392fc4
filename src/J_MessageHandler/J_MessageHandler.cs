/*
 * Serialises outgoing messages so that only one is in flight at a time. Callers queue
 * MessageItems, a MessageReadyEvent subscriber transmits each one, and that subscriber must call
 * MessageProcessed when it completes so the next queued item is sent. A per-item timeout goes
 * through ReduceList, which deduplicates the queue by tag, counts retries and resends. When the
 * queue drains, an optional heartbeat message is sent on a timer. The list and the in-flight
 * message are guarded by a lock on the list itself.
 */
using System.Collections.Generic;
using System.Linq;

using Janus.Debug;
using Janus.Timer;

namespace J_MessageHandler
{
    public delegate void MessageReadyDelegate(MessageItem msgReady);
    public delegate void MessageRetryMaxDelegate();
    public delegate void MessageTimedOutDelegate(MessageItem msg);

    public class MessageHandler
    {
        public const string DebugSystem = "MessageHandler";

        private event MessageReadyDelegate _MessageReadyEvent;
        public event MessageReadyDelegate MessageReadyEvent { add { this._MessageReadyEvent += value; } remove { this._MessageReadyEvent -= value; } }
        private event MessageRetryMaxDelegate _messageRetryMaxEvent;
        public event MessageRetryMaxDelegate messageRetryMaxEvent { add { this._messageRetryMaxEvent += value; } remove { this._messageRetryMaxEvent -= value; } }

        private event MessageTimedOutDelegate _MessageTimedOutEvent;
        public event MessageTimedOutDelegate MessageTimedOutEvent { add { this._MessageTimedOutEvent += value; } remove { this._MessageTimedOutEvent -= value; } }

        /// <summary>
        /// Counts timeouts since the last RemoveNextMessage; ReduceList raises the retry-max event
        /// once this exceeds 3, that is on the fourth timeout and on every one after it.
        /// </summary>
        private int _retryCmd = 0;
        private Printer _debug = Manager.CreateSubSystem(DebugSystem);


        /// <summary>
        /// The message handed to MessageReadyEvent that is awaiting MessageProcessed or a timeout;
        /// null means idle, and SendNextMessage sends nothing while it is set.
        /// </summary>
        private MessageItem _currentMessage;

        private List<MessageItem> _lstMessages = new List<MessageItem>();

        private MessageItem _heartbeatMessage;
        private AsyncTimer _PollingTimer = null;
        private int _PollTime;


        public MessageHandler()
        {
        }

        public void AddMessage(MessageItem msgItm)
        {
            // Queued traffic takes over from the heartbeat, so the poll timer is cancelled here;
            // MessageProcessed restarts it once the list empties.
            if (null != this._PollingTimer)
            {
                _PollingTimer.Stop();
                this._PollingTimer = null;
            }

            lock (_lstMessages)
            {

                // New ones of the same message cancel the previous ones.
                if (null != msgItm.Tag)
                    _lstMessages.RemoveAll(x => x.Tag == msgItm.Tag);

                this._lstMessages.Add(msgItm);
            }

            this._debug.PrintLine("Message Added to queue: " + msgItm.Tag);
            // The item just added is passed, not the head of the list, so when idle it goes out
            // ahead of older entries; when busy it waits for MessageProcessed.
            SendNextMessage(msgItm);
        }


        public void SetHeartbeat(MessageItem msgItm, int milliseconds)
        {
            this._PollTime = milliseconds;
            this._heartbeatMessage = msgItm;
            // The old timer is stopped but not cleared, then replaced by a new one with the new
            // interval.
            if (null != this._PollingTimer)
                this._PollingTimer.Stop();
            
            StartNewPollTimer();
        }

        public void MessageProcessed()
        {
            if (null != this._currentMessage)
                lock (_lstMessages)
                {

                    this._currentMessage.DoneSending();

                    _lstMessages.Remove(_currentMessage);
                    _currentMessage = null;

                    // Runs while holding the lock; SendNextMessage takes the same lock again,
                    // which Monitor allows on the same thread.
                    if (_lstMessages.Count != 0)
                        SendNextMessage(_lstMessages.First());
                    else if (null != this._heartbeatMessage)
                        StartNewPollTimer();

                    this._debug.PrintLine("Message processed");
                }
        }

        public void ClearMessageList()
        {
            this._lstMessages.Clear();
        }

        private void SendNextMessage(MessageItem msgItmToSend)
        {
            lock (_lstMessages)
                if (this._currentMessage == null && null != this._MessageReadyEvent)
                {
                    _currentMessage = msgItmToSend;
                    _currentMessage.OnTimeout = MessageTimedOut;
                    _currentMessage.StartSending();
                    this._debug.PrintLine("Message ready to send: " + this._currentMessage.Tag);
                    this._MessageReadyEvent.Invoke(this._currentMessage);
                }
                else
                {
                    this._debug.PrintLine("SendNextMessage: " + (null != _currentMessage ? _currentMessage.Tag : null));
                    this._debug.PrintLine("Busy");
                }
        }

        /// <summary>
        /// Runs from the item's timeout timer; subscribers see the item before ReduceList drops the
        /// in-flight state and resends.
        /// </summary>
        private void MessageTimedOut(MessageItem msg)
        {
            this._debug.PrintLine("TimedOut: " + msg.Tag);

            if (null != this._MessageTimedOutEvent)
                _MessageTimedOutEvent.Invoke(msg);

            ReduceList();
        }

        private void StartNewPollTimer()
        {
            this._PollingTimer = new AsyncTimer();
            this._PollingTimer.Callback = TimerCalledBack;
            this._PollingTimer.CreateTimer(this._PollTime);
        }

        /// <summary>
        /// Sends the heartbeat only when idle; it is not put in the list here, so a later
        /// MessageProcessed leaves the list unchanged unless ReduceList inserted it.
        /// </summary>
        private void TimerCalledBack(AsyncTimer from)
        {
            this._debug.PrintLine("Heartbeat sent");
            SendNextMessage(this._heartbeatMessage);
        }

        public void ReduceList()
        {
            lock (_lstMessages)
            {
                // Keeps one item per tag, the latest added, in the order each tag first appeared:
                // for tags [A1, B, A2] the list becomes [A2, B]. Untagged items share the null key
                // and also collapse to one.
                var lstQuery = _lstMessages.GroupBy(x => x.Tag)
                                           .Select(y => y.Last())
                                           .ToList();

                this._lstMessages.Clear();
                this._lstMessages.AddRange(lstQuery);

                _retryCmd++;
                // Clearing the in-flight message lets the resend below pass the idle check in
                // SendNextMessage.
                this._currentMessage = null;
                if (this._retryCmd > 3)
                {
                    // Retry max reached.
                    if (null != this._messageRetryMaxEvent)
                        this._messageRetryMaxEvent.Invoke();
                }

                // With a heartbeat configured it is resent first, and the queued head waits until
                // MessageProcessed removes the heartbeat.
                if (null != this._heartbeatMessage)
                {
                    // We need to resend the heartbeat message so put it back on the top of the list and send it
                    _lstMessages.Insert(0, _heartbeatMessage);
                    SendNextMessage(_heartbeatMessage);
                }
                else
                    if (this._lstMessages.Count > 0)
                    {
                        SendNextMessage(_lstMessages.First());
                    }
            }
        }

        public string GetCurrentTag()
        {
            // Requires a message in flight; when idle the field is null and this throws
            // NullReferenceException.
            return this._currentMessage.Tag;
        }

        public void RemoveNextMessage()
        {
            lock (_lstMessages)
                _lstMessages.Remove(_lstMessages.FirstOrDefault(x => null == this._heartbeatMessage || x.Tag != this._heartbeatMessage.Tag));

            // Done this stop the retry messages from being removed to soon.
            this._retryCmd = 0;
        }
    }
}
