/*
 * Gives a serializable pair of a NestingParam kind and a numeric value, plus a list type for XML
 * serialization of such pairs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DentalNesting.NestingParametersXML
{
  [System.Serializable]
  public class Parameter
  {
    public NestingParam Type;
    public double Value;

    /// <summary>
    /// New entries start as UnknownParameter with value 0 until set or deserialized.
    /// </summary>
    public Parameter()
    {
      this.Type = NestingParam.UnknownParameter;
      this.Value = 0;
    }

  }
  [System.Serializable]
  [welnodor.GenerateXmlSerializerInclude]
  public class ParameterList : List<Parameter>
  {
    public ParameterList()
    {
    }
  }
}
