/*
 * Serializable list of Parameter entries that adds no members of its own.
 */
using welnodor;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DentalNesting.NestingParametersXML
{
    [Serializable]
    [GenerateXmlSerializerInclude] 
    public class ParameterList : List<Parameter>
    {

    }
}
