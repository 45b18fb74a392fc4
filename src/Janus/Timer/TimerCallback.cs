/*
 * Callback signature for AsyncTimer, which receives the timer that fired.
 */
using Crestron.SimplSharp;


namespace Janus.Timer
{
	internal delegate void TimerCallback(AsyncTimer firedBy);
	
}
