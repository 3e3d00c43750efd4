using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    /// <summary>
    /// One blank file of the blank library: what its metadata says about the blank (type, height,
    /// ID, lot, scale factor, ...) and its thumbnail "&lt;file&gt;.png". Also the thumbnail
    /// maker for blank, nesting, queue and CNC files, and the hidden nesting used to read files.
    /// </summary>
    public class MaterialBlockLibraryEntry
    {
        #region Hidden nesting for reading files

        private static readonly object _TempNestingSync = new object();
        private static Nesting _TempNesting;

        /// <summary>
        /// A hidden nesting, made on first use, in which blank and part files are read without
        /// showing them.
        /// </summary>
        public static Nesting tempNesting
        {
            get
            {
                lock (_TempNestingSync)
                {
                    if (_TempNesting == null)
                        _TempNesting = new Nesting(true, null);
                    return _TempNesting;
                }
            }
        }

        /// <summary>
        /// The scene of tempNesting.
        /// </summary>
        public static Scene tempViewer
        {
            get { return tempNesting.Scene; }
        }

        /// <summary>
        /// Set to read the metadata of library and queue files again instead of from their caches.
        /// </summary>
        public static bool NestingResetMetaData = false;

        #endregion

        /// <summary>
        /// Reads the entry of the blank file fileName from loadMetaDataFromThisObject (a blank or
        /// the file's mesh) or, without one, from the file's metadata, and makes its thumbnail.
        /// </summary>
        /// <param name="mainDirectory">The library folder the file belongs to; may be null (not used
        /// for blank files, whose metadata is their own).</param>
        /// <param name="refreshThumbnail">Makes the thumbnail again even when it is current.</param>
        public MaterialBlockLibraryEntry(string mainDirectory, string fileName, bool refreshThumbnail, ViewerObject loadMetaDataFromThisObject)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException(nameof(fileName));
            FileName = fileName;
            CreateThumbnail(true, refreshThumbnail, fileName, true, false, loadMetaDataFromThisObject);

            MaterialBlock block = loadMetaDataFromThisObject as MaterialBlock;
            bool ownBlock = false;
            if (block == null)
            {
                ownBlock = true;
                block = loadMetaDataFromThisObject != null
                    ? new MaterialBlock(tempNesting, loadMetaDataFromThisObject, false, false, true)
                    : new MaterialBlock(tempNesting, fileName, false, true);
            }
            try
            {
                MaterialBlockID = block.MaterialBlockID;
                MaterialDescriptor = block.MaterialDescriptor;
                MaterialColor = block.MaterialColor;
                MaterialBlockLotNr = block.MaterialBlockLotNr;
                MaterialBlockLabelSN = block.MaterialBlockLabelSN;
                MachineLongDescriptorNameOnWrite = block.MachineLongDescriptorNameOnWrite;
                ScaleFactor = block.ScaleFactorCurrently > 0 ? block.ScaleFactorCurrently : 1.0;
                Height = block.Height;
            }
            finally
            {
                if (ownBlock)
                    block.Dispose();
            }

            MaterialBlockTypeDescriptor desc = Nesting.MaterialBlockTypeProvider?.GetMaterialDescriptorByName(MaterialDescriptor);
            if (desc != null)
            {
                if (double.IsNaN(Height) || Height <= 0)
                    Height = desc.Height;
                ProductCodeColorId = desc.FindColorByColorName(MaterialColor)?.ColorId ?? desc.ProductCodeColorId;
                MandrelID = desc.MandrelID;
            }
        }

        /// <summary>
        /// An empty entry, for the XML serializer of the queue entries' metadata caches, which also
        /// needs the public setters.
        /// </summary>
        public MaterialBlockLibraryEntry()
        {
        }

        private readonly string MaterialColor;
        private readonly string MachineLongDescriptorNameOnWrite;

        public string FileName { get; set; }
        public string MaterialBlockID { get; set; }
        public string MaterialDescriptor { get; set; }
        public string MaterialBlockLotNr { get; set; }
        public string MaterialBlockLabelSN { get; set; }

        /// <summary>
        /// The scale factor the blank is used with (1 for unscaled blanks).
        /// </summary>
        public double ScaleFactor { get; set; }

        /// <summary>
        /// The blank height in mm; from the blank type when the file does not say. NaN when unknown.
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// The product code colour ID of the blank's colour, else of its blank type.
        /// </summary>
        public string ProductCodeColorId { get; set; }

        public string MandrelID { get; set; }

        /// <summary>
        /// True when the machine the blank was nested for can produce it (it has a production
        /// program or queue).
        /// </summary>
        public bool ShowProductionButton
        {
            get
            {
                if (string.IsNullOrEmpty(MachineLongDescriptorNameOnWrite))
                    return false;
                MachineDescriptor machine = RunCNCProcess.GetMachineDescriptorByLongDescriptorName(MachineLongDescriptorNameOnWrite);
                return machine != null && (machine.HasProductionExecutable || machine.HasProductionQueue);
            }
        }

        #region Thumbnails

        /// <summary>
        /// Edge length of thumbnails in pixels.
        /// </summary>
        const int ThumbnailSize = 256;

        /// <summary>
        /// The thumbnail file of a file: "&lt;file&gt;.png".
        /// </summary>
        static string ThumbnailFileNameFor(string fileName)
        {
            return fileName + ".png";
        }

        /// <summary>
        /// The image of a thumbnail file; null when it is missing or cannot be read.
        /// </summary>
        public static System.Windows.Media.ImageSource LoadThumbnail(string thumbnailFileName)
        {
            if (string.IsNullOrEmpty(thumbnailFileName) || !File.Exists(thumbnailFileName))
                return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(Path.GetFullPath(thumbnailFileName), UriKind.Absolute);
                image.EndInit();
                return image;
            }
            catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is UriFormatException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes the thumbnail "&lt;fileName&gt;.png" of obj, or of the file when obj is null, and
        /// returns its name; null when there is none. A thumbnail whose write time equals the
        /// file's counts as current and is kept unless overwriteExisting is set; a new one gets
        /// the file's write time.
        /// </summary>
        /// <param name="createIfMissing">Makes a missing or old thumbnail; otherwise only an
        /// existing one is returned.</param>
        /// <param name="viewFromTop">Looks down the Z axis (blanks); otherwise at an angle from
        /// the front (parts).</param>
        /// <param name="shaded">Shades the triangles by their slope; otherwise flat colours.</param>
        public static string CreateThumbnail(bool createIfMissing, bool overwriteExisting, string fileName, bool viewFromTop, bool shaded, ViewerObject obj)
        {
            return CreateThumbnailWithRemoveDistanceMarks(createIfMissing, overwriteExisting, fileName, viewFromTop, shaded, obj, null);
        }

        /// <summary>
        /// Like CreateThumbnail. The distance marks are left out of the picture, or, with
        /// drawDistanceMarksAsOutlines, drawn as red outlines on top. furtherObjects (for example
        /// the parts of a CNC file on its blank) are drawn too, as outlines with
        /// furtherObjectsAsOutlines.
        /// </summary>
        public static string CreateThumbnailWithRemoveDistanceMarks(bool createIfMissing, bool overwriteExisting, string fileName, bool viewFromTop, bool shaded,
                                                                    ViewerObject obj, List<ViewerObject> distanceMarks, bool drawDistanceMarksAsOutlines = false,
                                                                    List<ViewerObject> furtherObjects = null, bool furtherObjectsAsOutlines = false)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            string thumbnail = ThumbnailFileNameFor(fileName);
            try
            {
                bool fileExists = File.Exists(fileName);
                bool current = File.Exists(thumbnail) && (!fileExists || File.GetLastWriteTimeUtc(thumbnail) == File.GetLastWriteTimeUtc(fileName));
                if (current && !overwriteExisting)
                    return thumbnail;
                if (!createIfMissing)
                    return File.Exists(thumbnail) ? thumbnail : null;

                ViewerObject loaded = null;
                if (obj == null)
                {
                    if (!fileExists)
                        return null;
                    obj = loaded = GreenBody.LoadFromFile(tempViewer, fileName, false, false);
                }
                try
                {
                    var items = new List<ThumbnailItem>();
                    if (obj != null)
                        items.Add(new ThumbnailItem(obj, false, null));
                    if (furtherObjects != null)
                        items.AddRange(furtherObjects.Where(o => o != null && !ReferenceEquals(o, obj)).Select(o => new ThumbnailItem(o, furtherObjectsAsOutlines, null)));
                    if (distanceMarks != null && drawDistanceMarksAsOutlines)
                        items.AddRange(distanceMarks.Where(o => o != null).Select(o => new ThumbnailItem(o, true, Color.Red)));
                    if (!RenderThumbnail(items, viewFromTop, shaded, thumbnail))
                        return null;
                }
                finally
                {
                    loaded?.Dispose();
                }
                if (fileExists)
                    File.SetLastWriteTimeUtc(thumbnail, File.GetLastWriteTimeUtc(fileName));
                return thumbnail;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is ExternalException)
            {
                DentalConfig.ErrorReporting.HandleException(new Exception("Thumbnail could not be written: " + thumbnail, ex), false);
                return null;
            }
        }

        /// <summary>
        /// The pictures of a CNC calculation: collisionThumbNail shows the blank with the
        /// containment curves of the parts, drawn red where two overlap or one leaves the blank
        /// (collisionsDetected; written only then, otherwise collisionThumbNail becomes null);
        /// the part thumbnail "&lt;projectName&gt;.png" in outputFolder shows the blank with the
        /// calculated parts, supports and stabilizers. With disposeContainmentCurves the curves are
        /// disposed afterwards and the list set to null.
        /// </summary>
        public static void CreateThumbnailWithRemoveDistanceMarks_ExportRecoThumbnail(out bool collisionsDetected, out bool recoThumbnailCreated, out string recoThumbnailFileName,
                                                                                        ref string collisionThumbNail, ref List<ViewerObject> containmentCurveViewerObjects,
                                                                                        string resultFileName, MaterialBlock materialBlock, List<ViewerObject> viewerObjects,
                                                                                        string outputFolder, string projectName, bool disposeContainmentCurves)
        {
            collisionsDetected = false;
            recoThumbnailCreated = false;
            recoThumbnailFileName = null;
            try
            {
                List<ViewerObject> curves = containmentCurveViewerObjects?.Where(c => c != null && !c.IsDisposedViewerObject && c.TriangleCount > 0).ToList() ?? new List<ViewerObject>();
                HashSet<ViewerObject> colliding = FindCollidingContainmentCurves(curves, materialBlock);
                collisionsDetected = colliding.Count > 0;
                if (collisionsDetected && !string.IsNullOrEmpty(collisionThumbNail))
                {
                    var items = new List<ThumbnailItem>();
                    if (materialBlock != null)
                        items.Add(new ThumbnailItem(materialBlock, false, null));
                    items.AddRange(curves.Select(c => new ThumbnailItem(c, true, colliding.Contains(c) ? Color.Red : Color.Green)));
                    if (!RenderThumbnail(items, true, false, collisionThumbNail))
                        collisionsDetected = false;
                }
                if (!collisionsDetected)
                    collisionThumbNail = null;

                if (!string.IsNullOrEmpty(outputFolder) && Directory.Exists(outputFolder) && viewerObjects != null && viewerObjects.Count > 0)
                {
                    string name = string.IsNullOrWhiteSpace(projectName) ? Path.GetFileNameWithoutExtension(resultFileName) : projectName;
                    foreach (char c in Path.GetInvalidFileNameChars())
                        name = name.Replace(c, '_');
                    string fileName = Path.Combine(outputFolder, name + ".png");
                    var items = new List<ThumbnailItem>();
                    if (materialBlock != null)
                        items.Add(new ThumbnailItem(materialBlock, false, null));
                    items.AddRange(viewerObjects.Where(o => o != null && !o.IsDisposedViewerObject).Select(o => new ThumbnailItem(o, false, null)));
                    if (RenderThumbnail(items, true, true, fileName))
                    {
                        recoThumbnailCreated = true;
                        recoThumbnailFileName = fileName;
                    }
                }
            }
            finally
            {
                if (disposeContainmentCurves && containmentCurveViewerObjects != null)
                {
                    foreach (ViewerObject c in containmentCurveViewerObjects)
                        c?.Dispose();
                    containmentCurveViewerObjects = null;
                }
            }
        }

        /// <summary>
        /// The containment curves (flat outline meshes) that overlap another one in the XY plane,
        /// or that reach outside the blank seen from above.
        /// </summary>
        static HashSet<ViewerObject> FindCollidingContainmentCurves(List<ViewerObject> curves, MaterialBlock materialBlock)
        {
            var colliding = new HashSet<ViewerObject>();
            var triangles = curves.Select(c => WorldTriangles(c).Select(t => new[] { Flat(t[0]), Flat(t[1]), Flat(t[2]) }).ToList()).ToList();
            var bounds = triangles.Select(ts => ts.Count == 0 ? (minX: 0.0, minY: 0.0, maxX: -1.0, maxY: -1.0)
                : (minX: ts.Min(t => t.Min(p => p.x)), minY: ts.Min(t => t.Min(p => p.y)), maxX: ts.Max(t => t.Max(p => p.x)), maxY: ts.Max(t => t.Max(p => p.y)))).ToList();
            for (int i = 0; i < curves.Count; i++)
            {
                for (int j = i + 1; j < curves.Count; j++)
                {
                    if (bounds[i].maxX < bounds[j].minX || bounds[j].maxX < bounds[i].minX || bounds[i].maxY < bounds[j].minY || bounds[j].maxY < bounds[i].minY)
                        continue;
                    if (triangles[i].Any(a => triangles[j].Any(b => TrianglesOverlap2D(a, b))))
                    {
                        colliding.Add(curves[i]);
                        colliding.Add(curves[j]);
                    }
                }
            }
            if (materialBlock != null && materialBlock.TriangleCount > 0)
            {
                ABox3 box = materialBlock.BoundingBox;
                double above = box.Max.z + 1, depth = box.Max.z - box.Min.z + 2;
                for (int i = 0; i < curves.Count; i++)
                {
                    foreach (Vec3[] t in triangles[i])
                    {
                        if (t.Any(p => materialBlock.findRayIntersection(new Ray(new Vec3(p.x, p.y, above), -Vec3.AxisZ), 0, depth) == null))
                        {
                            colliding.Add(curves[i]);
                            break;
                        }
                    }
                }
            }
            return colliding;
        }

        static Vec3 Flat(Vec3 p)
        {
            return new Vec3(p.x, p.y, 0);
        }

        static bool TrianglesOverlap2D(Vec3[] a, Vec3[] b)
        {
            // Separating axis test with the edge normals of both triangles.
            foreach (Vec3[] t in new[] { a, b })
            {
                for (int k = 0; k < 3; k++)
                {
                    Vec3 edge = t[(k + 1) % 3] - t[k];
                    var axis = new Vec3(-edge.y, edge.x, 0);
                    if (axis.isZeroVector)
                        continue;
                    double aMin = a.Min(p => p.Dot(axis)), aMax = a.Max(p => p.Dot(axis));
                    double bMin = b.Min(p => p.Dot(axis)), bMax = b.Max(p => p.Dot(axis));
                    double tolerance = 1e-9 * axis.GetLength();
                    if (aMax <= bMin + tolerance || bMax <= aMin + tolerance)
                        return false;
                }
            }
            return true;
        }

        sealed class ThumbnailItem
        {
            public ThumbnailItem(ViewerObject obj, bool outline, Color? color)
            {
                Object = obj;
                Outline = outline;
                Color = color;
            }
            public readonly ViewerObject Object;
            public readonly bool Outline;
            public readonly Color? Color;
        }

        static IEnumerable<Vec3[]> WorldTriangles(ViewerObject obj)
        {
            Matrix4 toWorld = obj.MatrixToWorld;
            for (int t = 0; t < obj.TriangleCount; t++)
            {
                Triangle tri = obj.GetTriangleAt(t);
                yield return new[] { toWorld * tri.GetVertex(0).Position, toWorld * tri.GetVertex(1).Position, toWorld * tri.GetVertex(2).Position };
            }
        }

        /// <summary>
        /// Draws the items, fitted into the image, in an orthographic view (painter's order) and
        /// writes the PNG file. False when there is nothing to draw.
        /// </summary>
        static bool RenderThumbnail(List<ThumbnailItem> items, bool viewFromTop, bool shaded, string pngFileName)
        {
            Vec3 viewDirection = viewFromTop ? -Vec3.AxisZ : new Vec3(0, 1, -1).GetNormalized();
            Vec3 right = Vec3.AxisX;
            Vec3 up = (-viewDirection).Cross(right).GetNormalized();

            var faces = new List<(PointF[] points, double depth, Color color)>();
            var outlines = new List<(PointF a, PointF b, Color color)>();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            var projected = new List<(ThumbnailItem item, List<(Vec3[] tri, Vec3 normal)> triangles)>();
            foreach (ThumbnailItem item in items)
            {
                if (item.Object == null || item.Object.IsDisposedViewerObject || !item.Object.Visible && !item.Outline)
                    continue;
                var triangles = new List<(Vec3[] tri, Vec3 normal)>();
                foreach (Vec3[] t in WorldTriangles(item.Object))
                {
                    Vec3 normal = (t[1] - t[0]).Cross(t[2] - t[0]);
                    if (t.Any(p => p.isNaN_Or_Infinity))
                        continue;
                    var s = t.Select(p => new Vec3(p.Dot(right), p.Dot(up), -p.Dot(viewDirection))).ToArray();
                    foreach (Vec3 p in s)
                    {
                        minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                        minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
                    }
                    triangles.Add((s, normal.isZeroVector ? normal : normal.GetNormalized()));
                }
                projected.Add((item, triangles));
            }
            if (minX > maxX || minY > maxY)
                return false;

            int size = ThumbnailSize;
            double extent = Math.Max(maxX - minX, maxY - minY);
            double scale = extent > 0 ? size * 0.92 / extent : 1;
            double centerX = (minX + maxX) / 2, centerY = (minY + maxY) / 2;
            PointF ToImage(Vec3 p) => new PointF((float)(size / 2 + (p.x - centerX) * scale), (float)(size / 2 - (p.y - centerY) * scale));

            foreach (var (item, triangles) in projected)
            {
                Color baseColor = item.Color ?? ObjectColor(item.Object);
                if (item.Outline)
                {
                    foreach ((Vec3 a, Vec3 b) edge in BoundaryEdges(triangles.Select(t => t.tri).ToList()))
                        outlines.Add((ToImage(edge.a), ToImage(edge.b), baseColor));
                    continue;
                }
                foreach (var (tri, normal) in triangles)
                {
                    Color color = baseColor;
                    if (shaded)
                    {
                        double light = 0.35 + 0.65 * Math.Abs(normal.Dot(viewDirection));
                        color = Color.FromArgb(baseColor.A, (int)(baseColor.R * light), (int)(baseColor.G * light), (int)(baseColor.B * light));
                    }
                    faces.Add((tri.Select(ToImage).ToArray(), (tri[0].z + tri[1].z + tri[2].z) / 3, color));
                }
            }

            using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    foreach (var face in faces.OrderBy(f => f.depth))
                    {
                        using (var brush = new SolidBrush(face.color))
                            g.FillPolygon(brush, face.points);
                    }
                    foreach (var line in outlines)
                    {
                        using (var pen = new Pen(line.color, 1.5f))
                            g.DrawLine(pen, line.a, line.b);
                    }
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(pngFileName));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    return false;
                bitmap.Save(pngFileName, ImageFormat.Png);
            }
            return true;
        }

        static Color ObjectColor(ViewerObject obj)
        {
            if (obj is MaterialBlock)
                return Color.FromArgb(255, 235, 225, 200);
            Color c = obj.ColorDiffuse;
            if (c.A == 0 || (c.R == 0 && c.G == 0 && c.B == 0))
                return Color.LightGray;
            return Color.FromArgb(255, c.R, c.G, c.B);
        }

        /// <summary>
        /// The edges used by one triangle only (the outline of a flat mesh).
        /// </summary>
        static IEnumerable<(Vec3 a, Vec3 b)> BoundaryEdges(List<Vec3[]> triangles)
        {
            var count = new Dictionary<(Vec3, Vec3), int>();
            var edges = new List<(Vec3, Vec3)>();
            foreach (Vec3[] t in triangles)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vec3 a = t[k], b = t[(k + 1) % 3];
                    var key = Key(a, b);
                    count.TryGetValue(key, out int n);
                    count[key] = n + 1;
                    edges.Add((a, b));
                }
            }
            return edges.Where(e => count[Key(e.Item1, e.Item2)] == 1);
        }

        static (Vec3, Vec3) Key(Vec3 a, Vec3 b)
        {
            bool aFirst = a.x < b.x || a.x == b.x && (a.y < b.y || a.y == b.y && a.z <= b.z);
            return aFirst ? (a, b) : (b, a);
        }

        #endregion
    }
}
