using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AVProSwitcher;
using Xunit;

namespace AVSwitchSharp.Tests
{
    /// <summary>
    /// AVSwitchCS with its delegates recorded, and the switcher stand-in on a free loopback port
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// The lock guards this list because the driver delegates fire on other threads.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> _events = new List<KeyValuePair<long, string>>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public readonly StringWriter SwitcherLog = new StringWriter();
        public Switcher Switcher;
        public readonly AVSwitchCS Driver = new AVSwitchCS();

        public Rig(int outputs, ushort model)
        {
            // Port 0 lets the OS choose a free port, which is then read back through
            // Switcher.Port.
            Switcher = new Switcher(0, outputs, TextWriter.Synchronized(SwitcherLog));
            Switcher.Start();
            Driver.setModule(model);
            Driver.ConnectionStatusDelegate = status => Record("status " + status);
            Driver.ConnectionStateDelegate = state => Record("state " + state);
            // For example, routing output 2 to input 5 on unit 1 records "2 5 1 VIDEO".
            Driver.OutputToInputDelegate = (output, input, unit, type) => Record(output + " " + input + " " + unit + " " + type);
        }

        public void Record(string e)
        {
            lock (_events)
            {
                _events.Add(new KeyValuePair<long, string>(_clock.ElapsedMilliseconds, e));
            }
        }

        public string[] Events
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new events
            // arrive.
            get { lock (_events) { return _events.Select(e => e.Value).ToArray(); } }
        }

        /// <summary>
        /// Milliseconds since the rig was made when the event was first recorded
        /// </summary>
        public long TimeOf(string e)
        {
            // First throws if the event was never recorded.
            lock (_events) { return _events.First(r => r.Value == e).Key; }
        }

        public void WaitFor(string e, int milliseconds = 5000)
        {
            // On failure, the message lists every recorded event to show what happened instead.
            Assert.True(SpinWait.SpinUntil(() => Events.Contains(e), milliseconds), "no \"" + e + "\" in: " + string.Join(" | ", Events));
        }

        public void ClearEvents()
        {
            lock (_events) { _events.Clear(); }
        }

        public void ConnectTcp()
        {
            Driver.CreateTCPConnection("127.0.0.1", (ushort)Switcher.Port);
            WaitFor("state 1");
        }

        public void Dispose()
        {
            Switcher.Dispose();
        }
    }
}
