using System;
using System.Collections.Generic;
using Janus.Debug;

namespace Janus.MessageHandler
{
	/// <summary>
	/// A self-describing message to be handled by a MessageHandler
	/// </summary>
	internal class MessageItem
	{   

        /// <summary>
        /// Created in every constructor path, so DebugSystem always has a printer to read.
        /// </summary>
        private Printer _debug;

        public string DebugSystem
        {
            get
            {
                return _debug.Name;
            }
        }

		/// <summary>
		/// This path sets only the printer, so Timeout and Priority stay 0 and Tag stays null,
		/// while Retries keeps its -1 initializer. The other constructors set Timeout to -1 when
		/// none is given.
		/// </summary>
		public MessageItem ()
		{
            _debug = Manager.CreatePrinter(this);
		}

		public MessageTimedOutDelegate OnTimeout;

		public bool InhibitTimer;

		public Object Message { get; set; }

		public string Tag { get; set; }

		public int Timeout { get; set; }

		public BlockTagsType TagBlock { get; set; }

		public Dictionary<string,System.Action<string>> ResponseExpectedWithFunction { get; set; }

		public int Priority { get; set; }

		/// <summary>
		/// -1 is the value every constructor uses when no retry count is given.
		/// </summary>
		public int Retries = -1;

		/// <summary>
		/// All other constructors funnel through here, so their defaults live in the argument
		/// lists: Timeout -1, Retries -1, Priority 0, TagBlock NONE, and Tag and callbacks null.
		/// The copy constructor also lands here. It shares the same callback dictionary instance
		/// rather than a new one. It does not carry over OnTimeout, InhibitTimer or the queue
		/// timestamp, so a copy starts as never queued.
		/// </summary>
		private MessageItem(Object message,string tag, BlockTagsType tagBlock, int timeout, Dictionary<string,System.Action<string>> responseExpectedWithFunction, int retries, int priority){
            _debug = Manager.CreatePrinter(this);
			Message = message;
			Tag = tag;
			TagBlock = tagBlock;
			ResponseExpectedWithFunction = responseExpectedWithFunction;
			Retries = retries;
			Priority = priority;
            Timeout = timeout;
		}

		/// <summary>
		/// Construct a copy of a messageItem
		/// </summary>
		/// <param name="messageItem">MessageItem to be copied</param>
		public MessageItem (MessageItem messageItem) : this(messageItem.Message,messageItem.Tag,messageItem.TagBlock,messageItem.Timeout,messageItem.ResponseExpectedWithFunction,messageItem.Retries,messageItem.Priority){

		}
		
		/// <summary>
		/// Construct the message item with message
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		public MessageItem (Object message) : this(message, null, BlockTagsType.NONE, -1, null, -1,0){

		}

		/// <summary>
		/// Construct the message item with message, and a timeout
		/// </summary>
		/// <param name="message">Message object to be processed</param>
		/// <param name="timeout">timeout in miliseconds</param>
		public MessageItem (Object message, int timeout) : this(message, null, BlockTagsType.NONE, timeout, null, -1,0){
		}

		/// <summary>
		/// Construct the message item with message, timeout and retries
		/// </summary>
		/// <param name="message">Message object to be processed</param>
		/// <param name="timeout">timeout in miliseconds</param>
		/// <param name="retries">number of times to retry sending the message if it times out.</param>
		public MessageItem (Object message, int timeout, int retries) :this(message, null, BlockTagsType.NONE, timeout, null, retries,0){

		}

		/// <summary>
		/// Construct the message item with message and a tag
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">Tag to be used </param>
		public MessageItem (Object message, String tag) : this(message, tag, BlockTagsType.NONE, -1, null, -1,0){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, and a timeout
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">Tag to be used </param>
		/// <param name="timeout">timeout in miliseconds</param>
		public MessageItem (Object message, String tag, int timeout) : this(message, tag, BlockTagsType.NONE, timeout, null, -1, 0){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, a timeout and a retry value
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">tag to be used </param>
		/// <param name="timeout">Timeout in miliseconds</param>
		/// <param name="retries">Number or retries</param>
		public MessageItem (Object message, String tag, int timeout, int retries) : this(message, tag, BlockTagsType.NONE, timeout, null, retries,0){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, and the tag Start or End
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">tag to be used </param>
		/// <param name="Position">Start or End {BlockTagsType.START or BlockTagsType.END}</param>
		/// <param name="timeout">Timeout in miliseconds</param>
		public MessageItem (Object message, String tag, BlockTagsType Position, int timeout) : this(message, tag, Position, timeout, null, -1,0){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, a timeout and a retry value, and the tag Start or End
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">tag to be used </param>
		/// <param name="Position">Start or End {BlockTagsType.START or BlockTagsType.END}</param>
		/// <param name="timeout">Timeout in miliseconds</param>
		/// <param name="retries">Number or retries</param>
		public MessageItem (Object message, String tag, BlockTagsType Position, int timeout, int retries) : this(message, tag, Position, timeout, null, retries,0){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, a timeout and a priority value, and the tag Start or End
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">tag to be used </param>
		/// <param name="Position">Start or End {BlockTagsType.START or BlockTagsType.END}</param>
		/// <param name="timeout">Timeout in miliseconds</param>
		/// <param name="priority">Higher values sent before lower ones, both in the queue and in the device</param>
		public MessageItem (Object message, String tag, BlockTagsType Position, int timeout, int retries, int priority) : this(message, tag, Position, timeout, null, retries,priority){

		}

		/// <summary>
		/// Construct the message item with a tag, a message, a timeout and a retry value, and the tag Start or End
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="tag">tag to be used </param>
		/// <param name="Position">Start or End {BlockTagsType.START or BlockTagsType.END}</param>
		/// <param name="timeout">Timeout in miliseconds</param>
		/// <param name="responseExpectedWithFunction">Response expected and the function to call back with.</param>
		public MessageItem (Object message, String tag, BlockTagsType Position, int timeout, Dictionary<string,System.Action<string>> responseExpectedWithFunction) : this(message, tag, Position, timeout, responseExpectedWithFunction, -1,0){

		}

		/// <summary>
		/// Construct the message item with a message and function to call back with - but no timeout.
		/// </summary>
		/// <param name="message">Message item to be processed</param>
		/// <param name="responseExpectedWithFunction">Response expected and the function to call back with.</param>
		public MessageItem (Object message, Dictionary<string,System.Action<string>> responseExpectedWithFunction) : this(message, null, BlockTagsType.NONE, -1, responseExpectedWithFunction, -1,0){

		}

        /// <summary>
        /// -1 marks an item that was never queued; getQueueAge reports 0 until markAsQueued runs.
        /// </summary>
        private long _queueTimestamp = -1;
        /// <summary>
        /// Calling this again restarts the age from now, so earlier waiting time is lost.
        /// </summary>
        public void markAsQueued() { _queueTimestamp = System.DateTime.Now.Ticks; }
        public long getQueueAge() {
            if (_queueTimestamp < 0) { return 0; } // Has not been queued
            // Integer division truncates to whole seconds: 25,000,000 ticks is 2.5 s and reports
            // 2.
            return (System.DateTime.Now.Ticks - _queueTimestamp) / TimeSpan.TicksPerSecond; // 100-nanosecond time, convert to seconds
        }

    }
}
