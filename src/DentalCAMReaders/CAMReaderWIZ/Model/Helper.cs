/*
 * Extension helpers that pick a margin collection from a list by STL type, turn it into CAMMargin
 * objects and map an STL type to a margin type; the job descriptor chains these calls once per
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using DentalNesting.DentalCAMReaders.Importer;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model
{
  public static class Helper
  {
    /// <summary>
    /// Returns the first collection with the given type, or null when the list is null or holds no
    /// match, so callers must check for null.
    /// </summary>
    public static MarginCollection GetOfType(this List<MarginCollection> list, STLType stlType)
    {
      if (list == null)
        return null;

      return list.FirstOrDefault(a => a.STLType == stlType);
    }

    public static List<CAMMargin> ToMarginList(this MarginCollection marginCollection)
    {
      if (marginCollection == null)
        return new List<CAMMargin>();

      List<CAMMargin> lst = new List<CAMMargin>();
      foreach (Margin m in marginCollection)
        lst.Add(new CAMMargin() { Name = m.Id, Type = marginCollection.STLType.ToCAMMarginType(), Points = m.Points, ToothId = m.Number });
      return lst;
    }

    /// <summary>
    /// Types A and E, and any other type not listed, map to Undefined.
    /// </summary>
    public static MarginType ToCAMMarginType(this STLType type)
    {
      switch(type)
      {
        case STLType.B: return MarginType.CrownBorder;
        case STLType.C: return MarginType.Preparation;
        case STLType.D: return MarginType.CementGap;
        case STLType.I: return MarginType.ImplantGeometry;
        default: return MarginType.Undefined;
      }
    }
  }
}
