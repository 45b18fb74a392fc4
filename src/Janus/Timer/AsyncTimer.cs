using System;
using Janus.Debug;
using Crestron.SimplSharp;
using Janus.Utils;

namespace Janus.Timer
{
	/// <summary>
	/// Wraps a single CTimer that is created on first start and reused for later starts, guarded by
	/// _timerLock.
	/// </summary>
	internal class AsyncTimer
	{   
        private Printer myDebugger;

        public string DebugSystem
        {
            get
            {
                return myDebugger.Name;
            }
        }
		
		public TimerCallback Callback { get; set; }

		private int _StartDelay;

		/// <summary>
		/// Gets the delay before the timer starts
		/// </summary>
		public int StartDelay
		{
			get
			{
				return _StartDelay;
			}
		}

		private int _Repeat;

		/// <summary>
		/// Gets the period, in milliseconds, between timer invocations
		/// </summary>
		public int Repeat
		{
			get
			{
				return _Repeat;
			}
		}

        /// <summary>
        /// Optional name for diag.
        /// </summary>
        public string Name { get; set; }

		public AsyncTimer() : this(null)
		{
		}

        /// <summary>
		/// Creates a new AsyncTimer with an optional name
        /// </summary>
		/// <param name="name">A friendly name for logging. May be null.</param>
        public AsyncTimer(string name)
		{			
            myDebugger = Manager.CreatePrinter(this);
            Name = name;
		}

		~AsyncTimer()
		{
			if (timer != null)
			{
				timer.Stop ();
				timer.Dispose();
				timer = null;
			}
		}

		private CTimer timer;
		private Sync _timerLock = new Sync();

		/// <summary>
		/// Start the timer
		/// </summary>
		/// <param name="time">A delay in milliseconds before invoking the timer's callback.</param>
		public void Start(int time)
		{
			// Same as CreateTimer: a one-shot timer with no repeat.
			CreateTimer(time);
		}

		/// <summary>
		/// Starts a timer that repeatedly calls its callback after each duration has elapsed.
		/// </summary>
		/// <param name="time">Duration in milliseconds before first callback invocation after timer start</param>
		/// <param name="repeat">Duration in milliseconds between successive timer callback invocations after first callback invocation from elapsed delay timer</param>
		public void CreateTimerWithRepeat(int time, int repeat)
		{
			TimerCreation(time, repeat);
		}

		/// <summary>
		/// Start the timer
		/// </summary>
		/// <param name="time">A delay in milliseconds before invoking the timer's callback.</param>
		public void CreateTimer(int time)
		{
			TimerCreation(time, 0);
		}

		/// <summary>
		/// Stop running the timer.
		/// </summary>
		public void Stop()
		{
			myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Locking to stop timer");
			try
			{
				_timerLock.Lock();
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Stopping timer");
				// Stop leaves the CTimer allocated, so a later Start or CreateTimerWithRepeat
				// resets this same instance.
				if (timer != null)
				{
					timer.Stop();
				}
			}
			finally
			{
				_timerLock.Unlock();
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Unlocked timer for stop");
			}
		}
		

		/// <summary>
		/// Event handler for the timer callback
		/// </summary>
		/// <param name="state">Timer state.  Ignored.</param>
		private void TimerCallback(Object state) 
		{
			if (Callback != null)
			{
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Calling timer callback ");
				// Exceptions from Callback are logged and not rethrown, so one failing invocation
				// does not end a repeating timer.
				try {
					Callback(this);
				} catch (Exception exc) {
					myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Callback threw exception: "+exc);
				}
			}
			else
			{
				// If Callback was cleared after the timer started, the timer stops itself rather
				// than firing with nothing to call.
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": null callback - ending timer");
				Stop();
			}
		}

		private void TimerCreation(int time, int repeat)
		{
			// Throws before StartDelay and Repeat are stored, so after a failed call they keep
			// their previous values.
			if (Callback == null)
			{
				throw new Exception ("Callback is null. Can not start a timer with a null value in Callback.");
			}

			_StartDelay = time;
			_Repeat = repeat;

			// A repeat of 0 selects the one-shot path; any other value, negative included, goes to
			// the repeating constructor or Reset overload.
			if (_Repeat == 0)
			{
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Locking to create timer with delay of: "+time+"ms");
				try
				{
					_timerLock.Lock();
					// Once a CTimer exists it is never replaced here, only reset, because Stop
					// does not dispose or clear it.
					if (timer == null)
					{
						myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Creating timer with delay of: "+time+"ms");
						timer = new CTimer(TimerCallback, time);
					}
					else
					{
						myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Resetting timer to delay of: "+time+"ms");
						timer.Reset(time);
					}
				}
				finally
				{
					_timerLock.Unlock();
					myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Unlocked timer for create");
				}
			}
			else
			{
				myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Locking to create timer with delay of: "+time+"ms and repeating every "+repeat+"ms");
				try
				{
					_timerLock.Lock();
					if (timer == null)
					{
						myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Creating timer with delay of: "+time+"ms and repeating every "+repeat+"ms");
						timer = new CTimer(TimerCallback, null, time, repeat);
					}
					else
					{
						myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Resetting timer to delay of: "+time+"ms and repeating every "+repeat+"ms");
						timer.Reset(time, repeat);
					}
				}
				finally
				{
					_timerLock.Unlock();
					myDebugger.PrintLine(""+GetHashCode()+":"+(Name == null ? "null" : Name)+": Unlocked timer for create");
				}
			}
		}
	}
}
