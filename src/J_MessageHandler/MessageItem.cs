/*
 * Wraps an outgoing payload with an optional tag and an optional send timeout. A positive timeout
 * creates a timer that StartSending arms and DoneSending stops, and if it fires first the item
 * passes itself to OnTimeout.
 */
using Janus.Debug;
using Janus.Timer;


namespace J_MessageHandler
{
    public class MessageItem
    {
        /// <summary>
        /// MessageHandler sets this to its timeout handler just before each send; if it is left
        /// null, a firing timer has no effect.
        /// </summary>
        public MessageTimedOutDelegate OnTimeout = null;

        private AsyncTimer _TimeoutTimer = null;
        private int _Timeout = -1;

        private object _message;
        public object Message
        {
            get
            {
                return this._message;
            }
            set
            {
                this._message = value;
            }
        }

        private string _tag;
        public string Tag
        {
            get
            {
                return this._tag;
            }
            set
            {
                this._tag = value;
            }
        }

        public MessageItem()
        {
        }

        public MessageItem(object message)
            : this(message, null, -1)
        {
        }

        public MessageItem(object message, string tag)
            : this(message, tag, -1)
        {
        }

        public MessageItem(object message, string tag, int timeout)
        {
            this.Message = message;
            this.Tag = tag;

            // Zero or negative timeouts, including the -1 the shorter constructors pass, create no
            // timer, so StartSending and DoneSending do nothing and the item never times out.
            if (timeout > 0)
            {
                this._TimeoutTimer = new AsyncTimer();
                this._Timeout = timeout;
            }
        }

        public void StartSending()
        {
            if (null != this._TimeoutTimer)
            {
                this._TimeoutTimer.Callback = TimeoutCallback;
                this._TimeoutTimer.CreateTimer(this._Timeout);
            }
        }

        public void DoneSending()
        {
            if (null != this._TimeoutTimer)
                this._TimeoutTimer.Stop();
        }

        private void TimeoutCallback(AsyncTimer caller)
        {
            if (null != this.OnTimeout)
                this.OnTimeout(this);
        }

    }
}
