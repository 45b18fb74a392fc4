/*
 * Defines tags for where a message sits within a block, and the callback type used when a message
 * times out.
 */
using Janus.Comms;
using Janus.MessageHandler;

using Janus.Debug;
using Janus.Timer;

namespace Janus.MessageHandler
{	
	internal enum BlockTagsType 
	{ 
		SINGLE = 0, 
		BLOCKSTART = 1, 
		BLOCKEND = 2, 
		INBLOCK = 3, 
		NONE = 4 
	}	

	internal delegate void MessageTimedOutDelegate (MessageItem msg);
}
