// Replacement for DentalBaseDotNet's BenchmarkToken: times a block of code and writes the time as a Trace line.
using System;
using System.Diagnostics;

namespace DentalBaseDotNet
{
    /// <summary>Use as <c>using (new BenchmarkToken("name")) { ... }</c>; on disposal a Trace line gives the time taken.</summary>
    public sealed class BenchmarkToken : IDisposable
    {
        readonly string name;
        readonly Stopwatch watch = Stopwatch.StartNew();

        public BenchmarkToken(string name) { this.name = name; }

        public void Dispose()
        {
            if (!watch.IsRunning)
                return;
            watch.Stop();
            Trace.WriteLine("Benchmark " + name + ": " + watch.ElapsedMilliseconds + " ms");
        }
    }
}
