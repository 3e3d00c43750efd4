// Replacement for the maker's DentalConfig.Utils.Benchmarks helpers: the number of free processor threads and a parallel loop over objects.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DentalConfig.Utils.Benchmarks
{
    public static class ThreadPowerAcquiration
    {
        /// <summary>Threads that can work next to the calling one: the processor count less one, at least 1.</summary>
        public static int NumberOfFreeThreads => Math.Max(1, Environment.ProcessorCount - 1);
    }

    public static class IProcessor
    {
        /// <summary>
        /// Runs action on every object, in parallel on up to maxThreadCount threads (below 1: as many as there are
        /// processors), and returns when all are done. An exception of an action is rethrown (as AggregateException).
        /// </summary>
        public static void RunOnObjects<T>(IList<T> objects, Action<T> action, int maxThreadCount = -1)
        {
            if (objects == null || objects.Count == 0)
                return;
            var options = new ParallelOptions { MaxDegreeOfParallelism = maxThreadCount >= 1 ? maxThreadCount : Environment.ProcessorCount };
            Parallel.ForEach(objects, options, action);
        }
    }
}
