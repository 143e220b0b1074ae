using System;

namespace Lib.Log
{
    public class LogWrapper
    {
        private readonly string _name;

        /// <param name="name">Leads every line.</param>
        /// <param name="isWriteFile">There is no log file in this library: every line goes to the console.</param>
        public LogWrapper(string name, bool isWriteFile)
        {
            _name = name;
        }

        public void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} INFO {_name} {message}");

        public void Error(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} ERROR {_name} {message}");
    }
}
