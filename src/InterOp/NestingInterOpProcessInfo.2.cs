/*
 * Holds the state of one interop run: its result code, which starts at CNCModule_InteropInvoked,
 * and the last progress values reported. Subclasses may supply an error and release resources
 * through the dispose pattern.
 */
using System;
using DentalNesting.InterOp;

namespace DentalNesting.InterOp
{
  public class NestingInterOpProcessInfo : IDisposable
  {
    public NestingRunCNCRetVal NestingRunCNCRetVal = NestingRunCNCRetVal.CNCModule_InteropInvoked;

    public  int _lastProgressStepCount = -1;
    public  int _lastProgressStepActive = -1;
    public  int _lastProgressStepPercentage = -1;
    public  string _lastProgressString;
    public  string _lastProgressStepPercentageInfo;

    /// <summary>
    /// The base class never carries an error; subclasses override this to expose a failure.
    /// </summary>
    public virtual Exception ErrorException => null;

    public void Dispose()
    {
      this.Dispose(true);
    }

    /// <summary>
    /// Empty in the base class; subclasses override it to release their own resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }
  }
}
