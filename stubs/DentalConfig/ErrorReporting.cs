// Replacement for the CAD's DentalConfig.ErrorReporting: reports go to standard error, meta data is a plain table.
using System;
using DentalConfig.Utils;
using System.Collections.Generic;

namespace DentalConfig
{
    public static class ErrorReporting
    {
        static readonly Dictionary<string, string> metaData = new Dictionary<string, string>();

        public static void HandleException(Exception exception, bool showToUser = true)
        {
            Console.Error.WriteLine("ErrorReporting: " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception));
        }

        /// <summary>Reports the exception with extra text that says where it happened.</summary>
        public static void HandleException(Exception exception, bool showToUser, string additionalInformation)
        {
            Console.Error.WriteLine("ErrorReporting: " + additionalInformation + ": " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exception));
        }

        public static void AddSessionEvent(string sessionEvent)
        {
            System.Diagnostics.Trace.WriteLine("SessionEvent: " + sessionEvent);
        }

        /// <summary>The meta data stored under key (assembly versions added below), or null.</summary>
        public static string GetMetaData(string key)
        {
            lock (metaData)
                return key != null && metaData.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Stores the version of the assembly of type under the assembly's name.</summary>
        public static void AddMetaDataAssemblyInfo(Type type)
        {
            var name = type.Assembly.GetName();
            lock (metaData)
                metaData[name.Name] = name.Version?.ToString();
        }
    }
}
