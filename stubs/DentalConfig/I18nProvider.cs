// Replacement for the CAD's DentalConfig.I18nProvider: tooth numbering conversion.
namespace DentalConfig
{
    public static class I18nProvider
    {
        /// <summary>
        /// FDI number of a permanent tooth given in the Universal Numbering System (1 = upper right third molar = 18,
        /// 16 = 28, 17 = 38, 32 = 48); 0 for a number outside 1..32.
        /// </summary>
        public static int GetToothNumberFDI(int unn)
        {
            if (unn >= 1 && unn <= 8) return 19 - unn;
            if (unn >= 9 && unn <= 16) return 12 + unn;
            if (unn >= 17 && unn <= 24) return 55 - unn;
            if (unn >= 25 && unn <= 32) return 16 + unn;
            return 0;
        }
    }
}
