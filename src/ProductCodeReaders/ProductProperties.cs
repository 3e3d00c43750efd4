/*
 * Fields that can be read from a product code, from encryption version and OEM ID through
 * material, size, scale factor and use-before date, numbered implicitly from zero.
 */
using DentalBaseDotNet;
using GalaSoft.MvvmLight.Messaging;

namespace DentalNesting.ProductCodeReaders
{
    public enum ProductProperties
    {
        EncryptionVersion,
        OEMID,
        Articlenumber,
        Lotnumber,
        RollingNumberInCharge,
        Name,
        MaterialShortName,
        MaterialId,
        Height,
        Area,
        Color,
        ShapeId,
        ScaleFactor,
        UseBefore,
    }
}
