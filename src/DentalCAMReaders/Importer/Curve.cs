/*
 * A named pair of angles, and a list of such curves that can be searched by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DentalNesting.DentalCAMReaders.Importer
{
    public class Curve
    {
        public string Name { get; set; }
        public double AngleA { get; set; }
        public double AngleB { get; set; }

        /// <summary>
        /// Basic constructor with generic parameters.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="angleA"></param>
        /// <param name="angleB"></param>
        public Curve(string name, double angleA, double angleB)
        {
            Name = name;
            AngleA = angleA;
            AngleB = angleB;
        }
    }

    [SuppressMessage("Design", "CA1010:Generic interface should also be implemented", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1035:ICollection<T> implementations should implement IsReadOnly", Justification = "<Pending>")]
    [SuppressMessage("Usage", "CA1001:Types that own disposable fields should be disposable", Justification = "<Pending>")]
    [SuppressMessage("Design", "CA1043:Use Integral Or String Argument For Indexers", Justification = "<Pending>")]
    public class CurveCollection : List<Curve>
    {
        /// <summary>
        /// Returns the first curve whose Name equals name exactly, by case-sensitive ordinal
        /// comparison, or null when none matches; the bool argument is never read, and a null name
        /// throws ArgumentNullException.
        /// </summary>
        public Curve this[string name, bool test]
        {
            get
            {
                if (name == null)
                {
                    throw new ArgumentNullException();
                }
                return this.FirstOrDefault(c => name.Equals(c.Name));
            }
        }
    }
}
