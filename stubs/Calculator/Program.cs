// Stand-in for the external CNC calculator (the program behind the InterOpPath setting that the Interop 2 and
// Interop 3 writers start with "-part:<partdef.xml>" and options). It is no CAM kernel: for each part of the part
// definition it mills the part's bounding box layer by layer with one ball tool of its own, and writes what the
// module reads back in the working folder: "<project>_progress.txt", "<project>.nc", "<part>_coll_status.txt",
// "<part>_stats.xml" and, when asked, the simulation mesh. A file "stop" in the working folder ends it without a
// result; a part definition it cannot use leaves "stlpathcalc.err".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace StlPathCalc
{
    public static class Program
    {
        const double ToolDiameter = 1.0, StepDown = 0.5, Feed = 1000.0, Rapid = 5000.0, Clearance = 2.0;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static int Main(string[] args)
        {
            string dir = Directory.GetCurrentDirectory();
            try
            {
                string partDef = null;
                var variables = new List<string>();
                foreach (string a in args)
                {
                    if (a.StartsWith("-part:", StringComparison.OrdinalIgnoreCase)) partDef = LocalPath(a.Substring(6).Trim('"'));
                    else if (a.StartsWith("-variable:", StringComparison.OrdinalIgnoreCase)) variables.Add(a.Substring(10));
                }
                if (partDef == null || !File.Exists(partDef)) throw new InvalidDataException("no part definition: " + partDef);
                dir = Path.GetDirectoryName(Path.GetFullPath(partDef));

                XElement root = XDocument.Load(partDef).Root;
                string project = Child(root, "project_name") ?? Path.GetFileNameWithoutExtension(partDef);
                var parts = root.Elements().Where(e => e.Name.LocalName.Equals("part", StringComparison.OrdinalIgnoreCase)).ToList();
                if (parts.Count == 0) throw new InvalidDataException("no part in " + partDef);

                var nc = new StringBuilder();
                nc.AppendLine("%").AppendLine("(" + project + ")");
                foreach (string v in variables) nc.AppendLine("(" + v.Replace('(', '[').Replace(')', ']') + ")");
                nc.AppendLine("T1 M6");
                for (int i = 0; i < parts.Count; i++)
                {
                    Mill(dir, parts[i], nc, i, parts.Count, project);
                }
                nc.AppendLine("M30").AppendLine("%");
                if (Stopped(dir)) return 1;
                File.WriteAllText(Path.Combine(dir, project + ".nc"), nc.ToString());
                File.WriteAllText(Path.Combine(dir, project + "_progress.txt"), "Progress: 100%");
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(dir, "stlpathcalc.err"), ex.Message);
                return 2;
            }
        }

        /// <summary>The path as given, or with the Windows separators of the module turned into this system's.</summary>
        static string LocalPath(string path) => File.Exists(path) ? path : path.Replace('\\', Path.DirectorySeparatorChar);

        static string Child(XElement e, string localName) =>
            e.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase))?.Value.Trim();

        static bool Stopped(string dir) => File.Exists(Path.Combine(dir, "stop"));

        static void Mill(string dir, XElement part, StringBuilder nc, int index, int count, string project)
        {
            string name = Child(part, "name") ?? project;
            string mesh = Child(part, "coping") ?? Child(part, "PartFile");
            string blank = Child(part, "blank");
            if (string.IsNullOrEmpty(mesh)) throw new InvalidDataException("part " + name + " names no mesh");
            Box p = Box.Of(ReadStl(Resolve(dir, mesh)));
            Box b = string.IsNullOrEmpty(blank) ? null : Box.Of(ReadStl(Resolve(dir, blank)));

            // Layers from the top of the part down to its bottom, each a closed path around the part's outline box.
            double r = ToolDiameter / 2, g0 = 0, g1 = 0;
            double x0 = p.Min[0] - r, y0 = p.Min[1] - r, x1 = p.Max[0] + r, y1 = p.Max[1] + r, safe = (b ?? p).Max[2] + Clearance;
            var layers = new List<double>();
            for (double z = p.Max[2]; z > p.Min[2]; z -= StepDown) layers.Add(z);
            layers.Add(p.Min[2]);
            nc.AppendLine("(part " + name + ")");
            nc.AppendLine(string.Format(Inv, "G0 Z{0:0.###}", safe));
            nc.AppendLine(string.Format(Inv, "G0 X{0:0.###} Y{1:0.###}", x0, y0));
            g0 += safe - layers[0];
            for (int l = 0; l < layers.Count; l++)
            {
                if (Stopped(dir)) return;
                double z = layers[l];
                nc.AppendLine(string.Format(Inv, "G1 Z{0:0.###} F{1:0}", z, Feed));
                foreach (var (x, y) in new[] { (x1, y0), (x1, y1), (x0, y1), (x0, y0) })
                    nc.AppendLine(string.Format(Inv, "G1 X{0:0.###} Y{1:0.###}", x, y));
                g1 += (l == 0 ? 0 : layers[l - 1] - z) + 2 * (x1 - x0) + 2 * (y1 - y0);
                int percentage = (int)(100.0 * (index + (l + 1.0) / layers.Count) / count);
                File.WriteAllText(Path.Combine(dir, project + "_progress.txt"), "Progress: " + Math.Min(99, percentage).ToString(Inv) + "%");
            }
            nc.AppendLine(string.Format(Inv, "G0 Z{0:0.###}", safe));
            g0 += safe - p.Min[2];

            // The milled region must stay inside the blank.
            var coll = new StringBuilder();
            if (b != null && (x0 < b.Min[0] || y0 < b.Min[1] || x1 > b.Max[0] || y1 > b.Max[1] || p.Min[2] < b.Min[2] || p.Max[2] > b.Max[2]))
            {
                coll.AppendLine("collisions=true");
                coll.AppendLine(string.Format(Inv, "x value:{0}", x0 < b.Min[0] ? x0 : x1));
                coll.AppendLine(string.Format(Inv, "y value:{0}", y0 < b.Min[1] ? y0 : y1));
                coll.AppendLine(string.Format(Inv, "zmin value:{0}", p.Min[2]));
                coll.AppendLine(string.Format(Inv, "zmax value:{0}", p.Max[2]));
            }
            else
            {
                coll.AppendLine("collisions=false");
            }
            File.WriteAllText(Path.Combine(dir, name + "_coll_status.txt"), coll.ToString());

            TimeSpan t0 = TimeSpan.FromMinutes(g0 / Rapid), t1 = TimeSpan.FromMinutes(g1 / Feed);
            double area = 2 * ((x1 - x0) + (y1 - y0)) * (p.Max[2] - p.Min[2]) + (x1 - x0) * (y1 - y0);
            var stats = new XElement("fmNcInfo",
                new XElement("statistic",
                    new XElement("toolchanges", 0),
                    new XElement("G0Time", Time(t0)), new XElement("G1Time", Time(t1)), new XElement("TotalTime", Time(t0 + t1)),
                    new XElement("G0Length", g0), new XElement("G1Length", g1), new XElement("MachinedArea", area)),
                new XElement("tools",
                    new XElement("tool", new XElement("id", 1), new XElement("type", "ball"), new XElement("name", "Ball 1.0"),
                        new XElement("diameter", ToolDiameter), new XElement("G1Length", g1), new XElement("G1Time", Time(t1)))));
            stats.Save(Path.Combine(dir, name + "_stats.xml"));

            XElement sim = part.Elements().FirstOrDefault(e => e.Name.LocalName == "simulate_to_stl");
            string simFile = sim == null ? null : Child(sim, "stl_file");
            if (!string.IsNullOrEmpty(simFile) && !string.IsNullOrEmpty(blank))
            {
                // No material removal is simulated: the simulation shows the blank it started from.
                File.Copy(Resolve(dir, Child(sim, "input_stl_file") ?? blank), Resolve(dir, simFile), true);
            }
        }

        static string Resolve(string dir, string file)
        {
            file = file.Replace('\\', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(file) ? file : Path.Combine(dir, file);
        }

        static string Time(TimeSpan t) => ((int)t.TotalMinutes).ToString(Inv) + ":" + t.Seconds.ToString("00", Inv);

        /// <summary>The vertices of a binary or ASCII STL file.</summary>
        static List<double[]> ReadStl(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            var points = new List<double[]>();
            if (data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length)
            {
                uint n = BitConverter.ToUInt32(data, 80);
                for (int t = 0; t < n; t++)
                    for (int k = 0; k < 3; k++)
                    {
                        int o = 84 + 50 * t + 12 + 12 * k;
                        points.Add(new double[] { BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8) });
                    }
                return points;
            }
            foreach (string line in Encoding.ASCII.GetString(data).Split('\n'))
            {
                string[] f = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 4 && f[0] == "vertex")
                    points.Add(f.Skip(1).Select(s => double.Parse(s, NumberStyles.Float, Inv)).ToArray());
            }
            if (points.Count == 0) throw new InvalidDataException("no triangles in " + path);
            return points;
        }

        sealed class Box
        {
            public double[] Min = { double.MaxValue, double.MaxValue, double.MaxValue };
            public double[] Max = { double.MinValue, double.MinValue, double.MinValue };

            public static Box Of(List<double[]> points)
            {
                var box = new Box();
                foreach (double[] p in points)
                    for (int k = 0; k < 3; k++)
                    {
                        box.Min[k] = Math.Min(box.Min[k], p[k]);
                        box.Max[k] = Math.Max(box.Max[k], p[k]);
                    }
                return box;
            }
        }
    }
}
