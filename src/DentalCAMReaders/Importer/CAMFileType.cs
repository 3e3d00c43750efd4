/*
 * Kinds of imported CAM file, with Undefined as the zero default.
 */
namespace DentalNesting.DentalCAMReaders.Importer
{
    public enum CAMFileType
    {
        Undefined,
        Complete,
        Outer,
        Inner,
        ContactSurface,
        Border
    }
}
