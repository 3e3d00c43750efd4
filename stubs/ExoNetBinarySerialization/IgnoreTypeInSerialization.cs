// Replacement for the maker's ExoNetBinarySerialization marker: types that carry it are left out of a binary serialization.
using System;

namespace ExoNetBinarySerialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public class IgnoreTypeInSerialization : Attribute
    {
    }
}
