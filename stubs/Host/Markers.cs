// Stand-in for DentalBaseDotNet's viewer marker objects (arrows, angles, spheres, texts, property visualizers): viewer objects that keep what the module sets; only the sphere has a mesh.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DentalBaseDotNet
{
    /// <summary>An arrow from Start to End (no mesh of its own).</summary>
    [Serializable]
    public class ArrowObject : ViewerObject
    {
        public ArrowObject(Viewer viewer, LineSegment lineSegment) : base(viewer) { LineSegment = lineSegment; }

        public LineSegment LineSegment { get; set; }
        public Vec3 Start { get => LineSegment.Start; set => LineSegment = new LineSegment(value, LineSegment.End); }
        public Vec3 End { get => LineSegment.End; set => LineSegment = new LineSegment(LineSegment.Start, value); }
    }

    /// <summary>A text shown at Location.</summary>
    [Serializable]
    public class TextObject : ViewerObject
    {
        public TextObject(Viewer viewer, string text, double size) : base(viewer) { Text = text; Size = size; }

        public string Text { get; set; }
        /// <summary>Height of the letters in scene units.</summary>
        public double Size { get; set; }
    }

    /// <summary>A sphere around a center, as a mesh (so it can be picked).</summary>
    [Serializable]
    public class SphereObject : ViewerObject
    {
        const int Rings = 8, Segments = 12;

        /// <summary>radiusRelativeToView: the radius is meant in screen size (the viewer would rescale it on zoom; kept only).</summary>
        public SphereObject(Viewer viewer, Vec3 center, double radius, bool radiusRelativeToView = false) : base(viewer)
        {
            Radius = radius;
            RadiusRelativeToView = radiusRelativeToView;
            int top = AddVertex(Vec3.AxisZ * radius), bottom = AddVertex(-Vec3.AxisZ * radius);
            for (int r = 1; r < Rings; r++)
            {
                double theta = Math.PI * r / Rings;
                for (int s = 0; s < Segments; s++)
                {
                    double phi = 2 * Math.PI * s / Segments;
                    AddVertex(new Vec3(Math.Sin(theta) * Math.Cos(phi), Math.Sin(theta) * Math.Sin(phi), Math.Cos(theta)) * radius);
                }
            }
            int V(int ring, int s) => 2 + (ring - 1) * Segments + s % Segments;
            for (int s = 0; s < Segments; s++)
            {
                AddTriangle(top, V(1, s), V(1, s + 1));
                AddTriangle(bottom, V(Rings - 1, s + 1), V(Rings - 1, s));
                for (int r = 1; r < Rings - 1; r++)
                {
                    AddTriangle(V(r, s), V(r + 1, s), V(r + 1, s + 1));
                    AddTriangle(V(r, s), V(r + 1, s + 1), V(r, s + 1));
                }
            }
            Touch(true, false, true);
            Location = center;
        }

        public double Radius { get; }
        public bool RadiusRelativeToView { get; }
    }

    /// <summary>
    /// An angle indicator at Location: an arrow along the reference direction, one along TestDirection and the angle
    /// between them as text. Only its settings are kept.
    /// </summary>
    [Serializable]
    public class AngleObject : ViewerObject
    {
        public AngleObject(Viewer viewer) : base(viewer) { }

        public Vec3 Direction { get; private set; } = Vec3.AxisZ;
        public Vec3 PlaneDirection { get; private set; } = Vec3.AxisX;
        public Vec3 TestDirection { get; set; } = Vec3.AxisZ;

        public Color _ColorText = Color.White;
        public Color _ColorArrow1 = Color.White;
        public Color _ColorArrow2 = Color.White;
        public Color _ColorArrowTestDir = Color.White;
        public double _ArrowLength = 10;
        public double _TextSize = 1;
        /// <summary>Bits of the parts left out of the drawing.</summary>
        public int _HideFlag;
        public bool _TestDirectionInverted;
        /// <summary>Plane the test arrow ends on (null or an empty plane: none).</summary>
        public CPlane _pointPlane;

        /// <summary>Sets the reference direction and the direction that fixes the plane of the angle.</summary>
        public void SetOrientation(Vec3 direction, Vec3 planeDirection)
        {
            Direction = direction;
            PlaneDirection = planeDirection;
        }

        /// <summary>The viewer would rebuild the arrows and text from the settings; nothing is drawn here.</summary>
        public void UpdateGUI() { }
    }

    /// <summary>Shows properties of an object as arrows with values (start, end, value, label); only the list is kept.</summary>
    [Serializable]
    public class ObjectPropertyVisualizationObject : ViewerObject
    {
        public ObjectPropertyVisualizationObject(Viewer viewer) : base(viewer) { }

        public List<Tuple<Vec3, Vec3, double, string>> ArrowProperty { get; set; } = new List<Tuple<Vec3, Vec3, double, string>>();
    }
}
