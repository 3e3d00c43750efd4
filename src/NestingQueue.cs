using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalNesting
{
    /// <summary>
    /// The nesting queue: the folder of parts waiting to be nested (one file per part, named
    /// after the part's save file with the queue extension appended).
    /// </summary>
    public static class NestingQueue
    {
        /// <summary>
        /// The extensions a queued part file gets: ".nest" and the configured queue and crypto
        /// extensions, lower case with the dot.
        /// </summary>
        static IEnumerable<string> NestingQueueFileNamePostfixes
        {
            get
            {
                var settings = DentalData.Config.ApplicationSettings;
                return new[] { Nesting.DefaultNestingQueueFileNameExtension(false), Nesting.DefaultNestingQueueFileNameExtension(true), settings.NestingDefaultQueueFileNameExtension, ".nest" }
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim().ToLowerInvariant())
                    .Select(e => e.StartsWith(".") ? e : "." + e)
                    .Distinct();
            }
        }

        /// <summary>
        /// The file name without the queue extension, folder kept: "C:\q\case_11.stl.nest" gives
        /// "C:\q\case_11.stl". Other names, and null, come back unchanged.
        /// </summary>
        public static string FileNameWithoutNestingQueueFilenamePostfix(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName;
            foreach (string postfix in NestingQueueFileNamePostfixes)
            {
                if (fileName.Length > postfix.Length && fileName.EndsWith(postfix, StringComparison.OrdinalIgnoreCase))
                    return fileName.Substring(0, fileName.Length - postfix.Length);
            }
            return fileName;
        }
    }
}
