/*
 * Event signature passing a nesting and its current machine descriptor after a change.
 */
using DentalHelperLib;

namespace DentalNesting
{
    public delegate void NestingMachineChangedEventHandler(Nesting nesting, MachineDescriptor currentMachine);
}
