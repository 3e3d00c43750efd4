// Replacement for DentalBaseDotNet's Vertex and Triangle (the maker's mesh library): handles that read and write one element of a ViewerObject's mesh.
using System;
using System.Collections.Generic;

namespace DentalBaseDotNet
{
    /// <summary>A vertex of a mesh. Positions and normals are in the mesh's local coordinates. The default value is the null vertex.</summary>
    [Serializable]
    public struct Vertex
    {
        public readonly ViewerObject Mesh;
        public readonly int Index;

        public Vertex(ViewerObject mesh, int index) { Mesh = mesh; Index = index; }

        public bool IsNull => Mesh == null || Index < 0 || Index >= Mesh.VertexCount;

        public Vec3 Position
        {
            get => Mesh.pos[Index];
            set { Mesh.pos[Index] = value; Mesh.Touch(true, false); }
        }
        /// <summary>Area-weighted normal of the triangles around the vertex.</summary>
        public Vec3 Normal => Mesh.VertexNormal(Index);
        public Vec3 TextureCoord { get => Mesh.vTex[Index]; set => Mesh.vTex[Index] = value; }
        /// <summary>A free number per vertex (-1 unless set, e.g. by SetMeshVertexNumbers); not the index.</summary>
        public int Number { get => Mesh.vNumber[Index]; set => Mesh.vNumber[Index] = value; }
        public SurfaceType SurfaceType { get => (SurfaceType)Mesh.vSurface[Index]; set => Mesh.vSurface[Index] = (int)value; }
        public FeatureLabel FeatureLabels { get => (FeatureLabel)Mesh.vLabel[Index]; set => Mesh.vLabel[Index] = (long)value; }

        public void ActivateFeatureLabel(FeatureLabel label) => Mesh.vLabel[Index] |= (long)label;
        public void DeactivateFeatureLabel(FeatureLabel label) => Mesh.vLabel[Index] &= ~(long)label;
        /// <summary>True when the vertex carries every bit of label.</summary>
        public bool FeatureLabelExists(FeatureLabel label) => (Mesh.vLabel[Index] & (long)label) == (long)label;

        public int TriangleCount => Mesh.TrianglesOfVertex(Index).Count;
        public Triangle GetTriangleAt(int k) => new Triangle(Mesh, Mesh.TrianglesOfVertex(Index)[k]);

        public int NeighborCount => Mesh.NeighboursOf(Index).Count;
        public Vertex GetNeighborAt(int k) => new Vertex(Mesh, Mesh.NeighboursOf(Index)[k]);
        /// <summary>The vertices within rings edges and radius (local units) of this one, itself excluded, nearest rings first.</summary>
        public List<Vertex> GetNeighborhood(int rings = 1, double radius = double.MaxValue)
        {
            ViewerObject m = Mesh;
            var res = new List<Vertex>();
            var seen = new HashSet<int> { Index };
            var front = new List<int> { Index };
            for (int r = 0; r < rings && front.Count > 0; r++)
            {
                var next = new List<int>();
                foreach (int v in front)
                    foreach (int n in m.NeighboursOf(v))
                        if (seen.Add(n) && m.pos[n].distanceTo(m.pos[Index]) <= radius) { next.Add(n); res.Add(new Vertex(m, n)); }
                front = next;
            }
            return res;
        }

        public override string ToString() => IsNull ? "Vertex(null)" : "Vertex " + Index + " at " + Position;
    }

    /// <summary>A triangle of a mesh with its 32-bit feature word (the module keeps a part id in the upper 16 bits).</summary>
    [Serializable]
    public struct Triangle
    {
        public readonly ViewerObject Mesh;
        public readonly int Index;

        public Triangle(ViewerObject mesh, int index) { Mesh = mesh; Index = index; }

        public bool IsNull => Mesh == null || Index < 0 || Index >= Mesh.TriangleCount;
        public int Feature { get => (int)Mesh.tFeature[Index]; set => Mesh.tFeature[Index] = (uint)value; }
        public byte FeatureLowByte
        {
            get => (byte)(Mesh.tFeature[Index] & 0xFF);
            set => Mesh.tFeature[Index] = (Mesh.tFeature[Index] & 0xFFFFFF00u) | value;
        }
        /// <summary>Corner k (0..2), counter-clockwise seen from outside.</summary>
        public Vertex GetVertex(int k) => new Vertex(Mesh, Mesh.tri[3 * Index + k]);
        public Vec3 Normal => Mesh.TriangleNormal(Index);
    }
}
