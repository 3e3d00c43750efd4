namespace DentalNesting.DentalCAMReaders.Importer
{
    /// <summary>
    /// Values are numbered by position, so Undefined stays at 0 as the default. New types go at the
    /// end to keep existing numbers.
    /// </summary>
    public enum MarginType
    {
        Undefined,                  //standard undefined value
        Preparation,                //Margin towards/inside preparation 
        CrownBorder,                //Margin facing away from preparation
        CementGap,                  //Optional lines/polyline in z=0, if available at import - useful for visualization only
        ImplantGeometry,            //Margin Type for Implant Geometry
        ProstheticAlveolarRidge,    //Margin Type for ProstheticAlveolarRidge
        ProstheticBasePlate,        //Margin Type for ProstheticBasePlate
        ProstheticTeethShell        //Margin Type for ProstheticTeethShell
    }
}
