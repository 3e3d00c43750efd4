// Replacement for the CAD's DentalConfig.Utils.ExceptionHelper: the messages of an exception and its inner exceptions.
using System;
using System.Text;

namespace DentalConfig.Utils
{
    public static class ExceptionHelper
    {
        /// <summary>The messages of exception and of each inner exception, outermost first, joined by " ---> ".</summary>
        public static string GetExceptionMessageIncludingInnerExceptions(this Exception exception)
        {
            var text = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (text.Length > 0)
                    text.Append(" ---> ");
                text.Append(e.Message);
            }
            return text.ToString();
        }
    }
}
