namespace Janus.Debug
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Crestron.SimplSharp; // For Basic SIMPL# Classes
	using Janus.Utils;
    using System.Threading;
	
	/// <summary>
    /// Manager object makes sure single instance of each printer is present and simplifies backend calls required for the debug printer functionality
    /// </summary>
    internal class Manager
    {
		/// <summary>
        /// Used to control what messages are sent from the internal debug commands
        /// </summary>
        public enum DebugSubsystemMessages {
			/// <summary>
            /// No debug sub system at all
            /// </summary>
			NEVER,
			/// <summary>
            /// The default and current value
            /// </summary>
			ON_FIRST_INSTANCE,
			/// <summary>
            /// We print for every instance, can be v useful for problem locating but alot of debug can be very annoying
            /// </summary>
			EVERY_TIME,
		};

		// Used to hold all the values required in this system and statically we can access afterwards
		private DebugSubsystemMessages _debugSubsystemMessages = DebugSubsystemMessages.ON_FIRST_INSTANCE;
		private bool _enableDebugOnCreation = false;
		private bool _useHashCodeByDefault = false;
        
        /// <summary>
        /// Getter and Setter for _debugSubsystem
        /// </summary>
        public static DebugSubsystemMessages DebugSubMessages
        {
            get { return Instance._debugSubsystemMessages; }
            set { Instance._debugSubsystemMessages = value; }
        }

        /// <summary>
        /// Getter and Setter for _enableDebugOnCreation
        /// </summary>
        public static bool EnableDebugOnCreation
        {
            get { return Instance._enableDebugOnCreation; }
            set
            {
                Instance._debug.PrintLine("Setting EnableDebugOnCreation to - " + value);
                Instance._enableDebugOnCreation = value;
            }
        }

        /// <summary>
        /// Getter and Setter for _useHashCodeByDefault
        /// </summary>
        public static bool UseHashCodeByDefault
        {
            get { return Instance._useHashCodeByDefault; }
            set
            {
                Instance._debug.PrintLine("Setting UseHashCodeByDefault to - " + value);
                Instance._useHashCodeByDefault = value;
            }
        }

		private Dictionary<string, bool> _allPrinters;
        private Printer _debug;
        /// <summary>
        /// the object to lock for thread safety
        /// </summary>
        public Sync Lock { get; private set; }

		// We use the instance as a way of controlling the _enabled which is one of our global variables
		private static volatile Manager _instance;
		private static readonly object _instanceLock = new object();
        private bool _enabled = true;
		private Manager()
		{
			_allPrinters = new Dictionary<string,bool>();

			string myName = GetType().FullName;
			_debug = new Printer(myName);
			_allPrinters.Add(myName, false);
            Lock = new Sync();
		}

		/// <summary>
		/// The static instance that actually gets the object, we can use this to poke our variables, remember it's a boilerplate static method!
		/// </summary>
        private static Manager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new Manager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// The static access to our _enabled variable
        /// </summary>
        public static bool Enabled
        {
            get { return Instance._enabled; }
            set
            {
                Instance._debug.PrintLine("Setting All Debug to - " + value);
                Instance._enabled = value;
            }
        }

		/// <summary>
		/// Method to be used to count the number of printers, static count will quickly verify number of printers
		/// </summary>
		/// <returns>
		/// int -> _allPrinters.Count
		/// </returns>
        public int AllPrintersCount()
        {
            try
            {
                Instance.Lock.Lock();
                return _allPrinters.Count;
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

		/// <summary>
		/// The Static actual PrinterCount used regularly
		/// </summary>
		/// <returns></returns>
		public static int PrinterCount()
		{
            return Instance.AllPrintersCount();
		}

        /// <summary>
        /// Creates a printer using object as name with hashcode as the ID if that option's enabled
        /// </summary>
        /// <param name="caller">Object which identifies printer</param>
        /// <returns>Prints the output</returns>
		public static Printer CreatePrinter(object caller)
		{
			if (UseHashCodeByDefault)
			{
                return CreatePrinter(caller, string.Format("{0:X}", caller.GetHashCode()));
			}
			return CreatePrinter(caller, null);
		}

        /// <summary>
        /// Creates a printer using object as name with provided id
        /// </summary>
        /// <param name="caller">Object which identifies printer</param>
        /// <param name="identifier">Additional string to identify object, like Input 1 (set as null for no identifier)</param>
        /// <returns>Prints the output</returns>
		public static Printer CreatePrinter(object caller, string identifier)
		{
            return CreatePrinter(caller.GetType().FullName, identifier);
		}

        /// <summary>
        /// Creates a printer using callerName with provided id
        /// </summary>
        /// <param name="callerName">What name to identity printer with</param>
        /// <param name="identifier">Additional string to identify object, like Input 1 (set as null for no identifier)</param>
        /// <returns>Prints the output</returns>
        public static Printer CreatePrinter(string callerName, string identifier)
        {
            string name;
            if (identifier != null)
            {
                name = string.Format("{0}[{1}]", callerName, identifier);
            }
            else
            {
                name = callerName;
            }

            // Check for valid format of name
            if (name.Split(' ').Length != 1)
            {
                throw new PrinterNameException("The name: " + name + " is not valid as it contains space");
            }

            // create new printer object
            Printer p = new Printer(name);
            // Show if it's the first instance
            try
            {
                Instance.Lock.Lock();
                if (!Instance._allPrinters.ContainsKey(name))
                {
                    if (DebugSubMessages == DebugSubsystemMessages.ON_FIRST_INSTANCE)
                    {
                        Instance._debug.PrintLine("Creating Logger - " + name);
                    }
                    Instance._allPrinters.Add(name, EnableDebugOnCreation);
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
            

            // instant option
			if (DebugSubMessages == DebugSubsystemMessages.EVERY_TIME)
			{
                Instance._debug.PrintLine("Creating Logger - " +name);
			}

			// return Printer to method
            return p;
        }
	
		/// <summary>
		/// Remove printer when destructor is called
		/// </summary>
		/// <param name="printer">provide printer object to remove</param>
		public static void DestroyPrinter(Printer printer)
		{
		    try
            {
                Instance.Lock.Lock();
                Instance._allPrinters.Remove(printer.Name);
            }
            finally
            {
                Instance.Lock.Unlock();
            }
		}

		/// <summary>
		/// Enable the print to the console again
		/// </summary>
		/// <param name="name">name of the printer to enable</param>
		public static void EnablePrinter(string name)
		{
            try
            {
                Instance.Lock.Lock();
                if (Instance._allPrinters.ContainsKey(name))
                {
                    Instance._debug.PrintLine("Enabling - " + name);
                    Instance._allPrinters[name] = true;
                }

            }
            finally
            {
                Instance.Lock.Unlock();
            }
		}

		/// <summary>
		/// Disable the printer, use it to remove any messages you don't want at the moment
		/// </summary>
		/// <param name="name">name of the printer to disable</param>
		public static void DisablePrinter(string name)
		{
            try
            {
                Instance.Lock.Lock();
                if (Instance._allPrinters.ContainsKey(name))
                {
                    Instance._debug.PrintLine("Disabling - " + name);
                    Instance._allPrinters[name] = false;
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
		}

        /// <summary>
        /// Static protocol to all printers to allow turning them on and off
        /// </summary>
        /// <param name="command">command string to work with</param>
        public static void ConsoleCommand(string[] command)
        {
            try
            {
                Instance.Lock.Lock();
                if (command != null)
                {
                    if (command.Length == 3)
                    {
                        // JANUSDEBUG -all -on message
                        // enable all
                        if (command[1] == "-all")
                        {
                            string[] value = Instance._allPrinters.Keys.ToArray();
                            if (command[2] == "-on")
                            {
                                foreach (string key in value)
                                {
                                    EnablePrinter(key);
                                }
                                EnableDebugOnCreation = true;
                            }
                            else if (command[2] == "-off")
                            {
                                foreach (string key in value)
                                {
                                    DisablePrinter(key);
                                }
                                EnableDebugOnCreation = false;
                            }
                        }
                    }
                    else if (command.Length == 4)
                    {
                        // JANUSDEBUG -name [name] -on message
                        if (command[1] == "-name")
                        {
                            if (command[3] == "-on")
                            {
                                if (Instance._allPrinters.ContainsKey(command[2]) && !Instance._allPrinters[command[2]])
                                {
                                    EnablePrinter(command[2]);
                                }
                            }
                            else if (command[3] == "-off")
                            {
                                DisablePrinter(command[2]);
                            }
                        }
                    }
                }
            }
            finally
            {
                Instance.Lock.Unlock();
            }
        }

		/// <summary>
		/// Simple function to find specific named printer activation
		/// </summary>
		/// <param name="name">Key for dictionary to look up printer activation</param>
		/// <returns>
		///		Instance._allPrinters[name] -> if name provided exists in dictionary
		///		false -> default to be safe, so unknown printers don't print
		///	</returns>
		public static bool PrinterEnabled(string name)
		{
            try
            {
                Instance.Lock.Lock();
                if (Instance._allPrinters.ContainsKey(name))
                {
                    return Instance._allPrinters[name];
                }
                return false;
            }
            finally
            {
                Instance.Lock.Unlock();
            }
		}

        /// <summary>
        /// Creates a printer with subsystem name
        /// </summary>
        /// <param name="subsystem">Name of subsystem</param>
        /// <returns>Printer which prints subsystem name</returns>
		public static Printer CreateSubSystem(string subsystem)
		{
            return CreatePrinter(subsystem, null);
		}
    }
}
