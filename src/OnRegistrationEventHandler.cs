/*
 * Event signature with clicked moving parts and an optional move matrix, error and best-fit flag.
 */
using System.Collections.Generic;
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate void OnRegistrationEventHandler(List<ViewerObject> movingPartsThatWereClickedOn, Matrix4? currentMoveMatrix, double? error, bool? isBestFit);
}
