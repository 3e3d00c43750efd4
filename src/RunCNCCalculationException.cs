/*
 * Exception for CNC calculation failures that can carry CNC file information. When an instance has
 * none set, the information is taken from the nearest RunCNCCalculationException in the
 * inner-exception chain. ToString wraps the base text in a labelled prefix.
 */
using System;
using System.Collections.Generic;

namespace DentalNesting
{
    public class RunCNCCalculationException : Exception
    {
        DentalNesting.CNCFileInformation.Information _CNCFileInformation;
        /// <summary>
        /// Falls im InnerException Stack der Exceptioninformation zu finden sind (sowie der RunCNCCalcExc nicht einmedial geworfen wurde,
        /// wird diese gelesen.
        /// Ist _CNCFileInformation explizit aufgelöst, dann wir die explizite bevorzugt.
        /// </summary>
        public DentalNesting.CNCFileInformation.Information CNCFileInformation
        {
            get
            {
                // An explicitly set value wins. Otherwise the walk stops at the first nested
                // RunCNCCalculationException and returns what that one resolves, recursively.
                if (_CNCFileInformation != null) return _CNCFileInformation;

                for (Exception cur = InnerException; cur != null; cur = cur.InnerException)
                {
                    if (cur is RunCNCCalculationException)
                    {
                        return ((RunCNCCalculationException)cur).CNCFileInformation;
                    }

                    // An exception that is its own inner exception is reported, and the walk ends
                    // with null instead of looping forever.
                    if (cur == cur.InnerException)
                    {
                        DentalConfig.ErrorReporting.HandleException(new Exception("InnerException loop"), false);
                        break;
                    }
                }

                return null;
            }
            set { _CNCFileInformation = value; }
        }

        public RunCNCCalculationException(string str, Exception exc, DentalNesting.CNCFileInformation.Information CNCFileInformation) : base(str, exc)
        {
            this.CNCFileInformation = CNCFileInformation;
        }

        public RunCNCCalculationException(string str, DentalNesting.CNCFileInformation.Information CNCFileInformation) : base(str)
        {
            this.CNCFileInformation = CNCFileInformation;
        }

        /// <summary>
        /// Constructors without information leave the field null, so the getter falls back to the
        /// inner exceptions.
        /// </summary>
        public RunCNCCalculationException(string str, Exception exc) : base(str, exc)
        {
        }

        public RunCNCCalculationException(string str) : base(str)
        {
        }

        public override string ToString()
        {
            return "CNCCalculationException( " + base.ToString() + " )";
        }
    }
}
