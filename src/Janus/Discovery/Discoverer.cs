namespace Janus.Discovery
{
    using Crestron.SimplSharp; // For Basic SIMPL# Classes
    using Janus.Debug;
    using Janus.Utils;

    /// <summary>
    /// Posts messages about being discovered
    /// </summary>
    /// <typeparam name="T">The type that is being discovered and raised</typeparam>
    internal abstract class Discoverer <T>
    {
        /// <summary>
        /// The event handler, holds the delegate list and attached to on event to be raised
        /// </summary>
        /// <param name="discoverer">Who is posting message</param>
        /// <param name="theDevice">Device that is now discovered</param>
        public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);
        /// <summary>
        /// The informational printer for subsystem information
        /// </summary>
        protected Printer myDebugger;

        /// <summary>
        /// Create the discoverer, indefinite discovery
        /// </summary>
        public Discoverer()
        {
            myDebugger = Manager.CreatePrinter(this);
        }

        /// <summary>
        /// Starts the discovery process
        /// </summary>
        public abstract void StartDiscovery();
        
        /// <summary>
        /// Stops the discovery process
        /// </summary>
        public abstract void StopDiscovery();

		// Gets and Sets to Discovered Event with locking
        private event DiscoveredEventHandler _DeviceDiscovered;

        /// <summary>
		/// A parameter to get for Device Discovered event, providing thread safety
		/// </summary>
        Sync DiscoveredEventHandlerLock = new Sync();
        
        /// <summary>
        /// Actual event that can be bound to be raised, have thread safety parameters, too
        /// </summary>
        public event DiscoveredEventHandler DeviceDiscovered
        {
            // Adding and removing under the lock keeps concurrent += and -= on the backing
            // delegate from losing each other's update.
            add { try { DiscoveredEventHandlerLock.Lock(); _DeviceDiscovered += value; } finally { DiscoveredEventHandlerLock.Unlock(); } }
            remove { try { DiscoveredEventHandlerLock.Lock(); _DeviceDiscovered -= value; } finally { DiscoveredEventHandlerLock.Unlock(); } }
        }

		/// <summary>
		/// Raises the discovered event for a found device
		/// </summary>
		/// <param name="found">The device that was found</param>
        protected void RaiseDiscovery(T found)
        {
            myDebugger.PrintLine("RaiseDiscovery");
            // Copying the delegate before the null check means a handler removed on another thread
            // after the check can't cause a null call. The raise itself takes no lock, so a
            // handler removed just now may still get this call, and handlers run on the caller's
            // thread.
            DiscoveredEventHandler handler = _DeviceDiscovered;
            if (handler != null)
            {
                myDebugger.PrintLine("RaiseDiscovery1");
                handler(this, found);
            }
        }
    }
}
