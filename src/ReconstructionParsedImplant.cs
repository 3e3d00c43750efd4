/*
 * Value record of one parsed implant: sub-object index, descriptor, library flags and keywords,
 * tooth and bridge position, with nullable fields that may stay unset; as a struct, it is copied
 * on assignment.
 */
using System;

namespace DentalNesting
{
    [Serializable]
    public struct ReconstructionParsedImplant
    {
        public int iSubObject;
        public string ImplantDescriptor;
        public bool? ImplantLibraryEntryWithInterface;
        public string ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords;
        public bool? ImplantLibraryEntryWithPremillAbutment;
        public int? ToothNumber;
        public int? ElementIndexInBridge;
    }
}
