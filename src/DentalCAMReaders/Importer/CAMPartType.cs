namespace DentalNesting.DentalCAMReaders.Importer
{
    /// <summary>
    /// Undefined must stay first: it is value 0, which default(CAMPartType) and unset fields yield.
    /// Values are numbered by position.
    /// </summary>
    public enum CAMPartType
    {
        Undefined,                  //standard undefined value
        Mixed,                      //Everything, not separated by anything
        Pontic,                     //Pontic preform/cube
        Coping,                     //Coping Preform/Cube
        Connector,                  //Connector Preform/Cube
        Inlay,                      //Inlay preform /Cube
        ImplantGeometry,            //Implant Geometry preform
        PreformBlankDenture         //Denture Blank preform

    }
}
