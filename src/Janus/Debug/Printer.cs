namespace Janus.Debug
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Crestron.SimplSharp;

	/// <summary>
    /// Printer object to be used by system to output feedback to console
    /// </summary>
    internal class Printer
    {
        /// <summary>
        /// Set the name of the printer (used to identify debugging info)
        /// </summary>
        private string _name;
        
        /// <summary>
        /// Getter for name of printer as we want this to be readonly academically
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Constructor for printer, this is called from CreatePrinter function in Manager (avoids problem of debug messages not passing to manager appropriately)
        /// </summary>
        /// <param name="name">the name of the printer</param>
        public Printer(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Destructor is used to call destroy Printer to make sure Dictionary only keeps info when call is still in instance
        /// </summary>
        ~Printer()
        {
            // Runs on the finalizer thread whenever the collector reclaims this printer, so the
            // Manager is reached at an unpredictable time.
            Manager.DestroyPrinter(this);
        }

        /// <summary>
        /// Simple method to enable printing internally, without going through the console to enable this object of this printer
        /// </summary>
        public void Enable()
        {
            Manager.EnablePrinter(_name);
        }

        /// <summary>
        /// Enable internal short emable for using String.Format
        /// </summary>
        /// <param name="format">string to format (and print with)</param>
        /// <param name="args">formatter params</param>
        public void PrintLine(string format, params object[] args)
        {
            // Calls with no arguments bind to the single-string overload, so their braces print
            // literally; here unbalanced braces throw FormatException.
            PrintLine(string.Format(format, args));
        }

        /// <summary>
        /// Print a line
        /// </summary>
        /// <param name="toPrint">What to print</param>
        public void PrintLine(string toPrint)
        {
            // Built before the enabled check, so formatting cost is paid even when nothing is
            // printed.
            string toSend = DateTime.Now.ToString() + " " + _name + " (" + CrestronEnvironment.TickCount + "): " + toPrint;

            // Only echoes to console if our flags sets correct
            if (Manager.Enabled && Manager.PrinterEnabled(_name))
            {
                CrestronConsole.PrintLine(toSend);
            }
        }

        /// <summary>
        /// Print without carriage return or line end
        /// </summary>
        /// <param name="toPrint">What to print</param>
        public void Print(string toPrint)
        {
            // Unlike PrintLine, this prefix carries no tick count.
            string toSend = DateTime.Now.ToString() + " " + _name + ": " + toPrint;

            // Only echoes to console if our flags sets correct
            if (Manager.Enabled && Manager.PrinterEnabled(_name))
            {
                CrestronConsole.Print(toSend);
            }
        }
    }
}
