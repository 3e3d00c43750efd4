// Compiler support type: lets records and init accessors compile for net48.
namespace System.Runtime.CompilerServices
{
    public static class IsExternalInit { }
}
