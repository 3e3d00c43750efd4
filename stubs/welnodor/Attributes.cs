// Replacement for the maker's welnodor marker attributes (they mark types for a serializer generator; nothing reads them here).
using System;

namespace welnodor
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class GenerateXmlSerializerIncludeAttribute : Attribute
    {
        public GenerateXmlSerializerIncludeAttribute() { }
        public GenerateXmlSerializerIncludeAttribute(params Type[] types) { }

        /// <summary>Other root element names the generated serializer also accepts.</summary>
        public string[] KnownAliases { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class GenerateXmlSerializerIgnoreAttribute : Attribute
    {
    }
}
