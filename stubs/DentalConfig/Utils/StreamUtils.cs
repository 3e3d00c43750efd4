// Replacement for the CAD's DentalConfig.Utils.StreamUtils: reading a stream into a buffer.
using System.IO;

namespace DentalConfig.Utils
{
    public static class StreamUtils
    {
        /// <summary>Reads until count bytes are in buffer from offset on, or the stream ends; returns the number read.</summary>
        public static int ReadAtLeast(Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read <= 0)
                    break;
                total += read;
            }
            return total;
        }
    }
}
