// Replacement for DentalBaseDotNet's AsyncOperationWatchDog and UserBreakException: cancelling a long operation from another thread.
using System;

namespace DentalBaseDotNet
{
    /// <summary>
    /// Handed to a long operation: the operation polls CancellationPending and reports its main steps; another thread
    /// (e.g. a Cancel button) calls CancelAsync. Progress has no display here, so the progress calls only count.
    /// </summary>
    public class AsyncOperationWatchDog
    {
        volatile bool cancellationPending;
        int mainStepsToDo, mainStepsDone;

        public bool CancellationPending => cancellationPending;

        /// <summary>Asks the operation to stop; it sees CancellationPending and ends at its next check.</summary>
        public void CancelAsync() => cancellationPending = true;

        /// <summary>Starts counting anew for an operation of mainStepsToDo main steps.</summary>
        public void ResetProgress(int mainStepsToDo)
        {
            this.mainStepsToDo = mainStepsToDo;
            mainStepsDone = 0;
        }

        public void ProgressMainStepDone()
        {
            if (mainStepsDone < mainStepsToDo)
                mainStepsDone++;
        }
    }

    /// <summary>Thrown when the user cancelled an operation.</summary>
    public class UserBreakException : Exception
    {
        public UserBreakException() : base("Cancelled by the user.") { }
    }
}
