using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DentalBaseDotNet;

namespace DentalNesting.DentalCAMReaders.CAMReaderWIZ.Model
{
  public class Margin
  {
    /// <summary>
    /// Returns the ID of the STL-Type from which this Margin comes with (for WIZ that could be A-E or M).
    /// </summary>
    public STLType STLType { get; set; }

    /// <summary>
    /// Returns the STL-Type as string (e.g. "A", "B", ...)
    /// </summary>
    public string STLTypeString { get; set; }

    /// <summary>
    /// This property contains the name (tooth name representation) of this margin.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// This property contains the tooth id.
    /// </summary>
    public int Number { get; set; }

    /// <summary>
    /// This property contains all points of this margin.
    /// </summary>
    public List<Vec3> Points { get; set; }

    public override string ToString()
    {
      return this.Id;
    }

    /// <summary>
    /// dirName is joined to Id directly, so it must already end with a separator. A null Points
    /// throws.
    /// </summary>
    internal void WriteToFile(string dirName)
    {
      StringBuilder sb = new StringBuilder();
      foreach (Vec3 v in Points)
        sb.AppendLine($"{v.x.ToString(CultureInfo.InvariantCulture)} {v.y.ToString(CultureInfo.InvariantCulture)} {v.z.ToString(CultureInfo.InvariantCulture)}");

      File.WriteAllText(dirName + this.Id + ".xyz", sb.ToString());
    }
  }
}
