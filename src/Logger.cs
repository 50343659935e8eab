using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    /// <summary>
    /// Writes log messages to standard output
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Write a debug message as one line, with the time of day
        /// </summary>
        /// <param name="message">Message to write</param>
        public static void Debug(string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} DEBUG {message}");
        }
    }
}
