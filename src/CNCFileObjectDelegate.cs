/*
 * Callback signature reporting that a nesting's CNC file object changed, with the old and new
 * objects.
 */
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate void CNCObjectFileChangedEventHandler(Nesting nesting, CNCFileObject oldCNCFileObject, CNCFileObject newCNCFileObject);
}
