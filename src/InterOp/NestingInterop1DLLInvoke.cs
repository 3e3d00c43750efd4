using System;

namespace DentalNesting.InterOp
{
  /// <summary>
  /// Interface to external CAM systems
  /// </summary>
  public class NestingInterop1DLLInvoke : NestingInterop1
  {
    /// <summary>
    /// interop - constructor
    /// </summary>
    /// <param name="ownerWindowHandle"></param>
    /// <param name="interopSettings"></param>
    public NestingInterop1DLLInvoke(IntPtr ownerWindowHandle, RunCNCSettings interopSettings)
      : base(ownerWindowHandle, interopSettings)
    {
    }


  }
}
