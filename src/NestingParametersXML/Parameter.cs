/*
 * XML-serializable pair of a nesting parameter kind and value, defaulting to UnknownParameter and
 * zero.
 */
using System;
using System.Xml.Serialization;

namespace DentalNesting.NestingParametersXML
{
    [Serializable]
    public class Parameter
    {
        public NestingParam Type;
        public double Value;

        public Parameter()
        {
            Type = NestingParam.UnknownParameter;
            Value = 0;
        }
    }
}
