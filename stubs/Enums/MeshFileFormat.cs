// Replacement for DentalBaseDotNet's MeshFileFormat enum (the maker's library): the values the module uses.
namespace DentalBaseDotNet
{
    // 0 = take the format from the file name's extension: the module passes default(MeshFileFormat),
    // Undetermined and FORMAT_UNKNOWN in that sense.
    public enum MeshFileFormat
    {
        Undetermined = 0,
        FORMAT_UNKNOWN = 0,

        STL = 1,
        STL_BINARY = 2,
        STLBinaryFormat = 3,
        MF_Binary_STL = 4,
        MeshSTL = 5,
        STLTextFormatEncrypted = 6,
        ENCRYPTED = 7,
        OBJ = 8,
        Eoff = 9,
        DXF = 10,
        Hak = 11,
    }
}
