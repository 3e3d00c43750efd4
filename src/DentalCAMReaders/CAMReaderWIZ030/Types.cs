/*
 * Declares an internal enum of three single-letter names for this reader.
 */
using DentalBaseDotNet;
using System.Windows.Media.Media3D;
using DentalData;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ030
{
    enum Types
    {
        b, l, u
    }
}
