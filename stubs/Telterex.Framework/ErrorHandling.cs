// Replaces the maker's framework library (Telterex.Framework); written from its callers in src/.
using System;

namespace Telterex.Framework
{
    public enum ErrorLevel
    {
        debug,
        warning,
        severe
    }

    /// <summary>
    /// Reports an error with its level on standard error.
    /// </summary>
    public static class ErrorHandling
    {
        public static void Error(Exception e, ErrorLevel eLevel)
        {
            Error(e, e.Message, eLevel);
        }

        public static void Error(Exception e, string sMessage, ErrorLevel eLevel)
        {
            Console.Error.WriteLine("[" + eLevel + "] " + sMessage + "\n" + e);
        }
    }
}
