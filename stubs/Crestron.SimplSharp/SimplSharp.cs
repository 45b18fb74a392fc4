// Stand-in for Crestron.SimplSharp, the SIMPL# SDK's basic classes: the members the library calls,
// handing on to .NET. On a control system these come from Crestron's own assemblies.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string passed between SIMPL+ and SIMPL#
    /// </summary>
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public static implicit operator SimplSharpString(string value)
        {
            return new SimplSharpString(value);
        }

        public override string ToString()
        {
            return _value;
        }
    }

    /// <summary>
    /// The control system's console, here standard output
    /// </summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void Print(string message)
        {
            Console.Write(message);
        }

        /// <summary>
        /// Runs a command of the control system's own console. No control system stands behind this
        /// stand-in: it knows no command and answers with nothing.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = "";
            return false;
        }
    }

    public static class CrestronEnvironment
    {
        public static int TickCount
        {
            get { return Environment.TickCount; }
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>
    /// A one-shot or repeating timer
    /// </summary>
    public class CTimer : IDisposable
    {
        private readonly System.Threading.Timer _timer;

        public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
            : this(callbackFunction, null, dueTime, Timeout.Infinite)
        {
        }

        public CTimer(CTimerCallbackFunction callbackFunction, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new System.Threading.Timer(state => callbackFunction(state), userSpecific, dueTime, repeatPeriod);
        }

        public void Reset(long dueTime)
        {
            Reset(dueTime, Timeout.Infinite);
        }

        public void Reset(long dueTime, long repeatPeriod)
        {
            _timer.Change(dueTime, repeatPeriod);
        }

        public void Stop()
        {
            Reset(Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    /// <summary>
    /// A re-entrant lock
    /// </summary>
    public class CCriticalSection
    {
        private readonly object _lock = new object();

        public void Enter()
        {
            Monitor.Enter(_lock);
        }

        public void Leave()
        {
            Monitor.Exit(_lock);
        }
    }
}
