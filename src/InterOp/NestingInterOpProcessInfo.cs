/*
 * Holds the latest progress text, step counters (initialized to -1) and a result code starting at
 * CNCModule_InteropInvoked; ErrorException and Dispose are virtual hooks that return null or do
 * nothing here.
 */
using System;
using System.Runtime.CompilerServices;

namespace DentalNesting.InterOp
{
    public class NestingInterOpProcessInfo : IDisposable
    {
        public string _lastProgressString;
        public string _lastProgressStepPercentageInfo;
        public NestingRunCNCRetVal NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_InteropInvoked;
        public int _lastProgressStepCount = -1;
        public int _lastProgressStepActive = -1;
        public int _lastProgressStepPercentage = -1;

        public virtual Exception ErrorException
        {
            get
            {
                return null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {

        }
    }
}
