/*
 * Marks a UI element as an open area's start or end point.
 */
namespace DentalNesting
{
    public enum HolderClampOpenAreaUIElementType
    {
        Undefined,
        StartPoint,
        EndPoint
    }
}
