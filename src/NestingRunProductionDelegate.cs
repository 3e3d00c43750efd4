/*
 * Signature running production for a reconstruction, taking and returning nullable booleans.
 */
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate bool? NestingRunProductionDelegate(Nesting nesting, Reconstruction rec, bool? enqueueOrProduce);
}
