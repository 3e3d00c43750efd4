/*
 * Models configurable custom product-code fields read from XML and evaluates their conditions
 * against blank info. Each field has an optional applicability condition, a validation pattern and
 * mandatory-when conditions. Conditions form a tree: numeric comparisons are the leaves, and
 * aggregates combine their children with and or with any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DentalNesting
{
    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class ProductCodeSettings
    {
        [XmlArrayItem("CustomField")]
        public List<ProductCodeCustomField> CustomFields { get; set; }

        /// <summary>
        /// True only for a non-null, non-empty list.
        /// </summary>
        public bool HasCustomFields { get { return CustomFields != null && CustomFields.Count > 0; } }
    }

    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class ProductCodeCustomField
    {
        [XmlAttribute]
        public string Id { get; set; }

        /// <summary>
        /// Either element name deserializes into the abstract property, choosing the matching
        /// concrete type.
        /// </summary>
        [XmlElement(ElementName = "NumCondition", Type = typeof(NumCondition))]
        [XmlElement(ElementName = "AggregateCondition", Type = typeof(AggregateCondition))]
        public AbstractCondition Condition { get; set; }

        public string ValidationRegex { get; set; }

        [XmlArray(ElementName = "MandatoryWhen")]
        [XmlArrayItem(ElementName = "NumCondition", Type = typeof(NumCondition))]
        [XmlArrayItem(ElementName = "AggregateCondition", Type = typeof(AggregateCondition))]
        public List<AbstractCondition> MandatoryWhen { get; set; }

        /// <summary>
        /// A field without a condition applies to every blank.
        /// </summary>
        public bool IsApplicable(ProductCodeReaders.BlankInfo blankInfo)
        {
            return Condition == null || Condition.IsApplicable(blankInfo);
        }

        /// <summary>
        /// Only the first MandatoryWhen entry is evaluated; a null or empty list means not
        /// mandatory.
        /// </summary>
        public bool IsMandatory(ProductCodeReaders.BlankInfo blankInfo)
        {
            if (MandatoryWhen == null || MandatoryWhen.Count == 0) return false;
            return MandatoryWhen[0].IsApplicable(blankInfo);
        }

    }

    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public abstract class AbstractCondition
    {
        public abstract bool IsApplicable(ProductCodeReaders.BlankInfo blankInfo);
    }

    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class NumCondition : AbstractCondition
    {
        /// <summary>
        /// Operator names are keyed in lowercase and Exp is lowercased before lookup, so "GE"
        /// works; eq uses exact double equality.
        /// </summary>
        static Dictionary<string, Func<double, double, bool>> _operators = new Dictionary<string, Func<double, double, bool>>() {
            {"gt", (a,b)=> a > b},
            {"ge", (a,b)=> a >= b},
            {"lt", (a,b)=> a < b},
            {"le", (a,b)=> a <= b},
            {"eq", (a,b)=> a == b}
        };


        [XmlAttribute("Field")]
        public string Field { get; set; }

        [XmlAttribute("Exp")]
        public string Exp { get; set; }

        [XmlAttribute("Value")]
        public double Value { get; set; }

        /// <summary>
        /// False for missing info, a missing field or operator, an unknown operator, or any field
        /// other than "V" (case-sensitive). "V" reads PackagingQuantity; e.g. V ge 10 with a
        /// quantity of 12 evaluates 12 &gt;= 10, which is true.
        /// </summary>
        public override bool IsApplicable(ProductCodeReaders.BlankInfo blankInfo)
        {
            if (blankInfo == null) return false;
            if (string.IsNullOrEmpty(Field)) return false;
            if (string.IsNullOrEmpty(Exp)) return false;

            Func<double, double, bool> op;
            if (!_operators.TryGetValue(Exp.ToLowerInvariant(), out op))
            {
                return false;
            }

            Func<double> left = null;
            if (Field == "V")
            {
                left = () => blankInfo.PackagingQuantity;
            }
            else
            {
                return false;
            }



            return op(left(), Value);
        }
    }

    [Serializable]
    [welnodor.GenerateXmlSerializerInclude]
    public class AggregateCondition : AbstractCondition
    {
        [XmlElement(ElementName = "NumCondition", Type = typeof(NumCondition))]
        [XmlElement(ElementName = "AggregateCondition", Type = typeof(AggregateCondition))]
        public List<AbstractCondition> Conditions { get; set; }

        [XmlAttribute(AttributeName = "Op")]
        public string Operator { get; set; }

        /// <summary>
        /// No children gives false, and a single child decides alone whatever Op says. Otherwise
        /// "and" in any letter case requires every child, and any other Op, including null, needs
        /// just one.
        /// </summary>
        public override bool IsApplicable(ProductCodeReaders.BlankInfo blankInfo)
        {
            if (Conditions == null || Conditions.Count == 0) return false;

            if (Conditions.Count == 1)
                return Conditions[0].IsApplicable(blankInfo);

            if (string.Equals("and", Operator, StringComparison.InvariantCultureIgnoreCase))
            {
                return Conditions.All(c => c.IsApplicable(blankInfo));
            }
            else
            {
                return Conditions.Any(c => c.IsApplicable(blankInfo));
            }
        }
    }
}
