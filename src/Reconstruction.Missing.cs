using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalNesting.DentalCAMReaders.CAMReader3OX;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        /// <summary>
        /// The texture slot of the missing-material highlight; slot 0 holds the surface
        /// visualizations.
        /// </summary>
        const int texCoordIdx1 = 1;

        /// <summary>
        /// Loads the reconstruction from the file, the format taken from the file name.
        /// </summary>
        public Reconstruction(Nesting nesting, string fileName, bool addToViewer)
            : this(nesting, fileName, addToViewer, MeshFileFormat.Undetermined)
        {
        }

        #region Data import information

        /// <summary>
        /// The import type the parts were read with ("ConstructionInfo", "3OXImport",
        /// "DentalCAMReader.D3S", "RawSTLImport", ...); null for parts designed in the CAD itself.
        /// </summary>
        public string NestingDataImportType
        {
            get { return _NestingDataImportType; }
        }

        public string NestingDataImportInfo
        {
            get { return _NestingDataImportInfo; }
        }

        public string NestingDataImportWarningString
        {
            get { return _NestingDataImportWarningString; }
        }

        /// <summary>
        /// True for parts read from the construction info files of the CAD.
        /// </summary>
        public bool NestingDataImportIsFromWelnodor
        {
            get { return string.Equals(_NestingDataImportType, "ConstructionInfo", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Parts read with the CAD's construction info come from the CAD's own design, so this is
        /// the same source as NestingDataImportIsFromWelnodor.
        /// </summary>
        public bool NestingDataImportIsFromExocad
        {
            get { return NestingDataImportIsFromWelnodor; }
        }

        /// <summary>
        /// True for parts read from a 3OX order.
        /// </summary>
        public bool NestingDataImportIsFrom3OX
        {
            get { return string.Equals(_NestingDataImportType, ConstructionInfoImportFrom3OX.XmlLoaderConstructionInfoImportType, StringComparison.OrdinalIgnoreCase); }
        }

        #endregion

        /// <summary>
        /// Number of this part's supports that are marked invalid.
        /// </summary>
        public int InvalidSupportCount
        {
            get
            {
                if (m_Supports == null)
                    return 0;
                return m_Supports.Count(s => s != null && !s.IsDisposedViewerObject && s.IsInvalid);
            }
        }

        /// <summary>
        /// Lets the supports' drag arrows and break-off marks follow the part after it moved. The
        /// supports' own geometry is rebuilt by the support update queue.
        /// </summary>
        public void UpdateSupportMovement()
        {
            if (m_Supports == null || this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting)
                return;
            foreach (Support support in new List<Support>(m_Supports))
            {
                if (support == null || support.IsDisposedViewerObject)
                    continue;
                support.UpdateFreeformFlag();
                support.UpdateDisconnectVisualizer();
            }
        }

        #region Visualizers

        /// <summary>
        /// Refreshes the axis angle marks and the feature lines of a part that is shown in the
        /// nesting, and removes them from a part that is not.
        /// </summary>
        public void UpdateVisualizers()
        {
            if (this.Nesting == null || this.Nesting.IsTemporaryHiddenNesting || this.Nesting.IsLoadingMaterialBlockUpdateVisualsLocked)
                return;

            if (IsDisposedViewerObjectOrIsDisposalInProgress || !Visible || !IsAddedToViewer || !IsAddedToNesting)
            {
                DeleteAxisVisualizers();
                DeleteHeightVisualizer();
                ClearFeatureLineVisualizer();
                return;
            }
            UpdateAxisVisualizers();
            UpdateFeatureLineVisualizer(false);
        }

        public void DeleteAxisVisualizers()
        {
            if (_AngleObjects == null)
                return;
            foreach (AngleObject angleObject in _AngleObjects)
            {
                if (angleObject != null && !angleObject.IsDisposedViewerObject)
                    angleObject.Dispose();
            }
            _AngleObjects.Clear();
        }

        public void DeleteHeightVisualizer()
        {
            if (m_ObjectPropertyVisualizer == null)
                return;
            if (!m_ObjectPropertyVisualizer.IsDisposedViewerObject)
                m_ObjectPropertyVisualizer.Dispose();
            m_ObjectPropertyVisualizer = null;
        }

        /// <summary>
        /// A changed mesh changes the parts, so the part marks are drawn again.
        /// </summary>
        void UpdatePartVisualizers_OnMeshChangedEvent(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            if (!MeshCoordinateSystemTransformationChanged && !VertexPositionDataChanged && !TriangleIndexDataChanged)
                return;
            if (IsDisposedViewerObjectOrIsDisposalInProgress || !VisualizeParts)
                return;
            UpdatePartVisualizers();
        }

        /// <summary>
        /// A thin tube along the points stored under the key (world coordinates). A curve whose
        /// ends lie close together, compared to its segments, is closed. Null for fewer than two
        /// points.
        /// </summary>
        protected ViewerObject CreateMeshObject_MetaDataVisualizer_PointList(string metaDataName)
        {
            List<Vec3> points = GetMeshData_PointArray(metaDataName, true);
            if (points == null)
                return null;
            points = points.Where(p => !p.isNaN_Or_Infinity).ToList();
            if (points.Count < 2)
                return null;

            double length = 0;
            for (int i = 1; i < points.Count; i++)
                length += points[i].distanceTo(points[i - 1]);
            double averageSegment = length / (points.Count - 1);
            if (points.Count > 2 && points[0].distanceTo(points[points.Count - 1]) < 3 * averageSegment)
                points.Add(points[0]);

            var segments = new List<ViewerObject>();
            try
            {
                for (int i = 1; i < points.Count; i++)
                {
                    Vec3 axis = points[i] - points[i - 1];
                    double segmentLength = axis.GetLength();
                    if (segmentLength <= 0)
                        continue;
                    segments.Add(MeshFactoryDotNet.CreateCylinder(Viewer, points[i - 1], axis.GetNormalized(), (float)MetaDataVisualizerLineRadius, (float)segmentLength, 6, 1, 0));
                }
                return CreateMetaDataVisualizerFrom(segments);
            }
            finally
            {
                foreach (ViewerObject segment in segments)
                    segment.Dispose();
            }
        }

        /// <summary>
        /// A cylinder of the given length along the direction stored under directionName, starting
        /// offset along it from the centre of the points stored under pointListName (world
        /// coordinates). Its radius is the mean distance of the points from their centre. Null
        /// when either value is missing.
        /// </summary>
        protected ViewerObject CreateMeshObject_MetaDataVisualizer_ScrewChannelByPointListAndDirection(string pointListName, string directionName, double length, double offset)
        {
            List<Vec3> points = GetMeshData_PointArray(pointListName, true);
            Vec3? direction = GetMeshData_Direction(directionName, true);
            if (points == null || direction == null || direction.Value.isNaN_Or_Infinity || direction.Value.isZeroVector || length <= 0)
                return null;
            points = points.Where(p => !p.isNaN_Or_Infinity).ToList();
            if (points.Count == 0)
                return null;

            Vec3 center = Vec3.Zero;
            foreach (Vec3 p in points)
                center += p;
            center /= points.Count;
            double radius = points.Average(p => p.distanceTo(center));
            if (!(radius > 0))
                radius = MetaDataVisualizerLineRadius;

            Vec3 axis = direction.Value.GetNormalized();
            var segments = new List<ViewerObject> { MeshFactoryDotNet.CreateCylinder(Viewer, center + axis * offset, axis, (float)radius, (float)length, 24, 1, 0) };
            try
            {
                return CreateMetaDataVisualizerFrom(segments);
            }
            finally
            {
                segments[0].Dispose();
            }
        }

        const double MetaDataVisualizerLineRadius = 0.025;

        ViewerObject CreateMetaDataVisualizerFrom(List<ViewerObject> parts)
        {
            if (parts.Count == 0)
                return null;
            var visualizer = new ViewerObject(Viewer);
            visualizer.SetMeshByMerging(parts);
            if (visualizer.TriangleCount == 0)
            {
                visualizer.Dispose();
                return null;
            }
            visualizer.SerializationDisabled = true;
            visualizer.IsMouseCollider = MouseColliderState.Disabled;
            visualizer.Visible = Visible;
            visualizer.IsAddedToViewer = IsAddedToViewer;
            return visualizer;
        }

        #endregion

        #region Distance marker placement

        /// <summary>
        /// Three points (origin, +X, +Y) kept in the local coordinates of both this part and its
        /// distance marker. They move with the vertices of each, so comparing them gives the
        /// marker's offset from the part.
        /// </summary>
        const string DistanceMarkerRelativeFrameName = "NestingDistanceMarker_RelativeFrame";

        /// <summary>
        /// The matrix that maps the distance marker's local coordinates onto this part's local
        /// coordinates; Identity while the marker lies on the part. Null without a marker. A marker
        /// seen for the first time is taken to lie on the part as placed now.
        /// </summary>
        public Matrix4? CalculateCurrentDistanceMarkerRelativeMatrix()
        {
            ViewerObject marker = m_DistanceMarker;
            if (marker == null || marker.IsDisposedViewerObject || marker.TriangleCount == 0 || IsDisposedViewerObject)
                return null;

            List<Vec3> frame = GetMeshData_PointArray(DistanceMarkerRelativeFrameName);
            List<Vec3> markerFrame = marker.GetMeshData_PointArray(DistanceMarkerRelativeFrameName);
            if (frame == null || frame.Count != 3 || markerFrame == null || markerFrame.Count != 3)
            {
                frame = new List<Vec3> { Vec3.Zero, Vec3.AxisX, Vec3.AxisY };
                markerFrame = frame.Select(p => marker.MatrixFromWorld * (MatrixToWorld * p)).ToList();
                SetMeshData_PointArray(DistanceMarkerRelativeFrameName, frame);
                marker.SetMeshData_PointArray(DistanceMarkerRelativeFrameName, markerFrame);
            }

            Vec3 markerX = markerFrame[1] - markerFrame[0], markerY = markerFrame[2] - markerFrame[0];
            Vec3 x = frame[1] - frame[0], y = frame[2] - frame[0];
            if (markerX.isZeroVector || markerY.isZeroVector || x.isZeroVector || y.isZeroVector)
                return null;

            Matrix4 markerToFrame = Matrix4.TransformationFromCoordinateSystem(markerX, markerY, markerX.Cross(markerY), markerFrame[0]);
            Matrix4 frameToThis = Matrix4.TransformationToCoordinateSystem(x, y, x.Cross(y), frame[0]);
            Matrix4 relative = markerToFrame * frameToThis;
            if (relative.isNaN_Or_Infinity)
                return null;
            // Rounding in the stored points must not count as an offset.
            if (relative.isAlmostEqual(Matrix4.Identity))
                return Matrix4.Identity;
            return relative;
        }

        /// <summary>
        /// True when the part has been tilted against the stamp out axis since its distance marker
        /// was made, or the marker no longer lies on the part, so the outline must be made again.
        /// Null when there is no marker or it carries no creation axis.
        /// </summary>
        public bool? IsDistanceMarkerTiltedOrPositionChangeRequiresUpdate()
        {
            if (m_DistanceMarker == null || m_DistanceMarker.IsDisposedViewerObject || m_DistanceMarker.TriangleCount == 0 || this.Nesting == null)
                return null;

            Vec3? axisOnCreate = GetMeshData_Direction("NestingDistanceMarker_AxisZ", true);
            if (axisOnCreate == null || axisOnCreate.Value.isNaN_Or_Infinity || axisOnCreate.Value.isZeroVector)
                return null;
            if (!AreStampoutDirectionsEqual(axisOnCreate.Value.GetNormalized(), this.Nesting.StampOutAxisZ, false))
                return true;

            Matrix4? relative = CalculateCurrentDistanceMarkerRelativeMatrix();
            if (relative == null)
                return null;
            // The marker is moved along with rigid placements; anything else needs a new one.
            return Math.Abs(relative.Value.MaximumScaleFactor - 1) > 1e-4;
        }

        #endregion
    }
}
