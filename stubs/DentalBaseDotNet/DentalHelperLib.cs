// Replacement for DentalBaseDotNet's DentalHelperLib helper class (imported with `using static`; no member of it is called yet).
namespace DentalBaseDotNet
{
    public static partial class DentalHelperLib
    {
    }
}
