// Stand-in for DentalBaseDotNet's HourGlassHolder (the wait cursor while a block runs): shows nothing.
using System;

namespace DentalBaseDotNet
{
    /// <summary>Use as <c>using (new HourGlassHolder()) { ... }</c>. The CAD shows a wait cursor meanwhile; this stand-in does nothing.</summary>
    public sealed class HourGlassHolder : IDisposable
    {
        public void Dispose() { }
    }
}
