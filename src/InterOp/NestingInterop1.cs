using System;

namespace DentalNesting.InterOp
{
  /// <summary>
  /// calvezaInterop1<br/>
  /// 
  /// First generation interop: the CAM module is a library loaded into this process
  /// (see NestingInterop1DLLInvoke). It offers no tool path run of its own, so it stays
  /// unavailable and the base class refuses CNC runs.
  /// </summary>
  public class NestingInterop1 : NestingInteropInterface
  {
    /// <summary>
    /// The module is a library called in-process, so this interop is DLL-based. The base
    /// constructor copies this value into the interop settings to pick the matching path.
    /// </summary>
    public override bool InterOpIsDllBased
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Default display string of this interop.
    /// </summary>
    protected override string InteropDisplayStringDefault
    {
      get
      {
        return "Interop1";
      }
    }

    /// <summary>
    /// interop - constructor
    /// </summary>
    /// <param name="ownerWindowHandle"></param>
    /// <param name="interopSettings"></param>
    public NestingInterop1(IntPtr ownerWindowHandle, RunCNCSettings interopSettings)
      : base(ownerWindowHandle, interopSettings)
    {
    }
  }
}
