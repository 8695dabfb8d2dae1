// Stand-in for the Sellerix.Logger assembly: one line a message, Info to standard output and Error
// to standard error.
using System;

namespace Sellerix.Logger
{
    public static class Log
    {
        public static void Info(string message, params object[] args)
        {
            Console.WriteLine(Format(message, args));
        }

        public static void Error(string message, params object[] args)
        {
            Console.Error.WriteLine(Format(message, args));
        }

        private static string Format(string message, object[] args)
        {
            return args.Length == 0 ? message : string.Format(message, args);
        }
    }
}
