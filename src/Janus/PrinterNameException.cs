namespace Janus
{
    using System;

	/// <summary>
	/// Used to check for mistakes which may make name collisions in the constructor of the printing mechanism
	/// </summary>
    internal class PrinterNameException : Exception
    {
		/// <summary>
		/// A simple constructor to give adequate printing
		/// </summary>
		/// <param name="message"></param>
        public PrinterNameException(string message) :
            base(message)
        {

        }
    }
}
