// Stand-in for the host's DmcLib.Logging library, which can't be had: writes to standard error.
using System;

namespace DmcLib.Logging
{
    public static class EventLog
    {
        public static void LogError(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }
    }
}
