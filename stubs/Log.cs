// Stand-in for the maker's logging library: one line per entry, with time and level, to standard output.
using System;

namespace Calbevex.BELVIZA.Utilities
{
    public static class Log
    {
        public static void WriteInformation(string message)
        {
            Write("INFO", message);
        }

        public static void WriteWarning(string message)
        {
            Write("WARN", message);
        }

        public static void WriteError(string message)
        {
            Write("ERROR", message);
        }

        public static void WriteError(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
        }
    }
}
