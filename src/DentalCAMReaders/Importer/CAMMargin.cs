/*
 * One margin curve as an ordered list of points with its type, name, tooth id and optional axes,
 * which it can dump to a plain text point file.
 */
using DentalBaseDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DentalNesting.DentalCAMReaders.Importer
{
    public class CAMMargin
    {
        public MarginType Type { get; set; }
        public string Name { get; set; }
        public List<Vec3> Points { get; set; }
        public int ToothId { get; set; }
        public List<Axis> Axes { get; set; }
        public ImplantAxes ImplantAxes;

        public override string ToString()
        {
            return Name + " (" + Type.ToString() + ") " + (Points == null ? 0 : Points.Count).ToString();
        }

        public void WriteToFile(string directory)
        {
            StringBuilder sb = new StringBuilder();
            if (Points != null)
            {
                foreach (Vec3 point in this.Points)
                {
                    sb.AppendLine(point.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + point.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + point.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            // Writes one x y z line per point with invariant-culture numbers to
            // directory\Name.xyz, overwriting any file of that name; with null Points the file is
            // written empty.
            System.IO.File.WriteAllText(directory + "\\" + Name + ".xyz", sb.ToString());
        }
    }
}
