// Replacement for the CAD's DentalConfig.ErrorReporting: reports go to standard error.
using System;

namespace DentalConfig
{
    public static class ErrorReporting
    {
        public static void HandleException(Exception exception, bool showToUser = true)
        {
            Console.Error.WriteLine("ErrorReporting: " + exception);
        }

        public static void AddSessionEvent(string sessionEvent)
        {
            Console.Error.WriteLine("SessionEvent: " + sessionEvent);
        }
    }
}
