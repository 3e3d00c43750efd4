// Replacement for the maker's DentalHelperLib.PartialInfoFileReader: reads a .partialInfo file, which has the XML form of a construction-info file.
using ConstructionInfoFileXML;

namespace DentalHelperLib
{
    public static class PartialInfoFileReader
    {
        /// <summary>The construction info in the file; null if it is missing or unreadable (reported when catchExceptions, else thrown).</summary>
        public static ConstuctionInfo LoadExistingConstructionInfo(string fileName, bool catchExceptions) =>
            DentalData.ConstructionInfoFileWriter.LoadExistingConstructionInfo(fileName, catchExceptions);
    }
}
