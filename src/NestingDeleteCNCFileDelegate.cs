/*
 * Callback signature to delete a reconstruction's CNC file in a nesting, returning a bool.
 */
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate bool NestingDeleteCNCFileDelegate(Nesting nesting, Reconstruction vo, string cncFileName, bool askUser);
}
