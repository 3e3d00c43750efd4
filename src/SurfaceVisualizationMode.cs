/*
 * Surface visualization modes: undercuts on top, bottom or both, plain or by angles, and holder
 * clamp open area milling views; None is zero.
 */
namespace DentalNesting
{
    public enum SurfaceVisualizationMode
    {
        None,
        UndercutsTop,
        UndercutsBottom,
        UndercutsBoth,
        UndercutsByAnglesTop,
        UndercutsByAnglesBottom,
        UndercutsByAnglesBoth,
        HolderClampOpenAreaMilling,
        HolderClampOpenAreaMillingMarksOnReconstruction,

        /// <summary>
        /// Other names of None.
        /// </summary>
        Off = None,
        NoVisualization = None
    }
}
