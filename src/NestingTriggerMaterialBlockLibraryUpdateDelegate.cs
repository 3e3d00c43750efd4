/*
 * Signature requesting a library update for one block or all sharing its ID.
 */
namespace DentalNesting
{
    public delegate void NestingTriggerMaterialBlockLibraryUpdateDelegate(Nesting nesting, MaterialBlock mb, bool allOfSameBlockID);
}
