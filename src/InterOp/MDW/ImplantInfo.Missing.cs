namespace DentalNesting.InterOp.MDW
{
    #region Imports
    using System;
    #endregion

    public partial class ImplantInfo
    {
        /// <summary>
        /// Name of the part folder (e.g. "Reco_2") the implant was written with, set when the
        /// implant is added to the calculation's construction information.
        /// </summary>
        public String RecoName;

        /// <summary>
        /// Nesting ID of the reconstruction holding the implant.
        /// </summary>
        public int? NID;
    }
}
