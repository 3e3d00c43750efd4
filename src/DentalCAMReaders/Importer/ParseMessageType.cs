/*
 * Severity levels for parser messages; Warning, not Info, is the zero default.
 */
namespace DentalNesting.DentalCAMReaders.Importer
{
    public enum ParseMessageType
    {
        Warning,
        Critical,
        Error,
        Info,
    }
}
