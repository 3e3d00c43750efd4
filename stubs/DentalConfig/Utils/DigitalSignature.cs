// Stand-in for the CAD's DentalConfig.Utils.DigitalSignature: the signature check of a file, which here never accepts.
using System;

namespace DentalConfig.Utils
{
    public static class DigitalSignature
    {
        /// <summary>Refuses every file: reports that the signature of fileName could not be verified and returns false.</summary>
        public static bool CheckDigitalSignatureOfFileWithErrorMessage(string fileName, string publicKeyXml, string caption)
        {
            Console.Error.WriteLine(caption + ": the digital signature of " + fileName + " is not valid.");
            return false;
        }
    }
}
