using System;
using System.Windows;

using DentalBaseDotNet;
using DentalData;

using DentalConfig.Utils;


namespace DentalNesting.InterOp
{
  /// <summary>
  /// Interface to external CAM systems
  /// </summary>
  public class NestingInterop3DLLInvoke : NestingInterop3
  {
    /// <summary>
    /// interop - constructor
    /// </summary>
    /// <param name="ownerWindowHandle"></param>
    /// <param name="interopSettings"></param>
    public NestingInterop3DLLInvoke(IntPtr ownerWindowHandle, RunCNCSettings interopSettings)
      : base(ownerWindowHandle, interopSettings)
    {
    }


  }
}
