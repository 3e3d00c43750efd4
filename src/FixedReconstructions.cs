using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DentalBaseDotNet;

namespace DentalNesting
{
    /// <summary>
    /// A reconstruction that is fixed in its blank: a part read back from a written nesting file,
    /// or a part of the current nesting that may no longer move (see
    /// Nesting.ConvertReconstructionToFixedReconstruction). It cannot be moved, connected or
    /// freeformed; supports to it are only taken over from existing meshes.
    /// </summary>
    [Serializable]
    public class FixedReconstructions : Reconstruction
    {
        private MaterialBlock m_MaterialBlock;

        /// <summary>
        /// An empty fixed reconstruction. It belongs to the blank the nesting holds now.
        /// </summary>
        public FixedReconstructions(Nesting nesting) : base(nesting)
        {
            m_MaterialBlock = nesting != null ? nesting.MaterialBlock : null;
        }

        /// <summary>
        /// Loads the file (a nesting queue part or any mesh file) as a fixed reconstruction that is
        /// not added to the viewer and belongs to no blank.
        /// </summary>
        public FixedReconstructions(Nesting nesting, string fileName) : base(nesting, fileName, false, MeshFileFormat.Undetermined)
        {
            m_MaterialBlock = null;
        }

        /// <summary>
        /// The blank this part is fixed in; null when it belongs to none. The nesting removes fixed
        /// parts of other blanks when it changes its blank.
        /// </summary>
        public MaterialBlock MaterialBlock
        {
            get
            {
                if (m_MaterialBlock != null && m_MaterialBlock.IsDisposedViewerObject)
                    return null;
                return m_MaterialBlock;
            }
            set
            {
                m_MaterialBlock = value;
            }
        }

        #region Import from a written nesting file

        /// <summary>
        /// Triangles of supports carry this value in bits 8 to 15 of their feature word.
        /// </summary>
        const uint SupportTriangleFeatureTag = 150;

        static readonly Regex SubObjectIndexedKey = new Regex(@"^(SubObject_.*)_(\d+)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads a nesting file written by Nesting.WriteNesting back into objects of this nesting:
        /// the blank (written with nesting ID 0) and, for every other nesting ID, a fixed
        /// reconstruction, a stabilizer, a collider or a support. The triangles of an object are
        /// found by the nesting ID in the upper 16 bits of their feature word, its metadata by the
        /// sub-objects whose SubObject_NID_i holds that ID (renumbered from 0). Supports are
        /// rebuilt from their meshes between the objects their SubObject_Support_NID_From/To name
        /// and registered with them.
        /// Returns the reconstructions, stabilizers and colliders in the order of their IDs, or
        /// null when the file cannot be read (or, without forceImport, is no nesting file). Nothing
        /// is added to the nesting.
        /// </summary>
        /// <param name="forceImport">Reads the file even when it does not look like a nesting file.</param>
        /// <param name="materialBlock">The blank of the file; null when the file holds none.</param>
        /// <param name="addToViewer">Adds the created objects to the nesting's viewer.</param>
        /// <param name="onlyLoadMetaData">Reads the metadata only: the objects get no triangles, and
        /// no supports or stabilizer meshes are made.</param>
        /// <param name="includeStabilizersAndColliders">Also returns stabilizers and colliders.</param>
        /// <param name="includeSupports">Rebuilds the supports.</param>
        /// <param name="onlyTheseNestingIDs">Reads only the objects with these IDs (supports
        /// between them included); null for all.</param>
        /// <param name="descForFurtherMissingInformation">Blank type that fills sizes missing in the blank's metadata.</param>
        /// <param name="watchDog">Stops the import (returning null) when cancellation is pending.</param>
        public static List<Reconstruction> ImportReconstructionsFromMaterialBlockFile(
            Nesting nesting,
            bool forceImport,
            string fileName,
            out MaterialBlock materialBlock,
            bool addToViewer = false,
            bool onlyLoadMetaData = false,
            bool includeStabilizersAndColliders = true,
            bool includeSupports = true,
            ICollection<int> onlyTheseNestingIDs = null,
            MaterialBlockTypeDescriptor descForFurtherMissingInformation = null,
            AsyncOperationWatchDog watchDog = null)
        {
            materialBlock = null;
            if (nesting == null || string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return null;
            if (!forceImport && !MaterialBlock.QueryMaterialBlockFile(fileName, out _, out _))
                return null;

            ViewerObject file = GreenBody.LoadFromFile(nesting.Scene, fileName, false, onlyLoadMetaData);
            if (file == null)
                return null;

            var created = new List<ViewerObject>();
            Dictionary<int, ViewerObject> parts = null;
            try
            {
                parts = SplitByNestingID(file, onlyLoadMetaData, out HashSet<int> supportIDs);

                // The blank is made of the triangles of ID 0 and keeps the file's own metadata,
                // from which it reads its descriptor.
                if (parts.ContainsKey(0) || onlyLoadMetaData || parts.Count == 0)
                {
                    var blockSource = new ViewerObject(file.Viewer);
                    if (parts.TryGetValue(0, out ViewerObject blockPart) && blockPart.TriangleCount > 0)
                        blockSource.SetMeshFrom(blockPart, true);
                    else
                        blockSource.SetMeshFrom(file, true);
                    blockSource.SetMeshData_FromMesh(file, true);
                    blockSource.FileName = fileName;
                    MaterialBlock block = new MaterialBlock(nesting, blockSource, true, addToViewer, onlyLoadMetaData, descForFurtherMissingInformation);
                    if (block.TriangleCount > 0 || !string.IsNullOrEmpty(block.MaterialDescriptor))
                    {
                        block.FileName = fileName;
                        materialBlock = block;
                        created.Add(block);
                    }
                    else
                    {
                        block.Dispose();
                    }
                }

                var objectsByID = new SortedDictionary<int, Reconstruction>();
                var supportParts = new SortedDictionary<int, ViewerObject>();
                foreach (KeyValuePair<int, ViewerObject> idAndPart in parts)
                {
                    if (watchDog != null && watchDog.CancellationPending)
                        return null;
                    int nestingID = idAndPart.Key;
                    ViewerObject part = idAndPart.Value;
                    if (nestingID <= 0)
                        continue;
                    bool isSupport = supportIDs.Contains(nestingID) || IsSupportPart(part);
                    if (onlyTheseNestingIDs != null && !onlyTheseNestingIDs.Contains(nestingID) && !isSupport)
                        continue;

                    if (isSupport)
                    {
                        supportParts[nestingID] = part;
                        continue;
                    }

                    // Stabilizers are written without sub-objects; the merge of a nesting file
                    // keeps unnumbered keys of the first object only, so an object without
                    // sub-objects is taken for a stabilizer.
                    string typeString = part.GetMeshData_String("SubObject_TypeString") ?? "";
                    bool hasSubObjects = part.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0) > 0;
                    Reconstruction rec;
                    if (typeString == "NestingStabilizer" || part.GetMeshData_Int("SubObject_Stabilizer_NID_Reco") != null || (!hasSubObjects && typeString != "ColliderReconstruction"))
                    {
                        if (!includeStabilizersAndColliders)
                            continue;
                        rec = new Stabilizer(nesting);
                    }
                    else if (typeString == "MaterialBlockBorderDummy")
                    {
                        continue;
                    }
                    else if (typeString == "ColliderReconstruction")
                    {
                        if (!includeStabilizersAndColliders)
                            continue;
                        rec = new ColliderReconstruction(nesting);
                    }
                    else
                    {
                        rec = new FixedReconstructions(nesting) { MaterialBlock = materialBlock };
                    }
                    created.Add(rec);

                    rec.SetMeshFrom(part, false, true);
                    rec.FileName = fileName;
                    GreenBody.RecapitulateMissingSubObjectCount(rec, true);
                    rec.InitializeDefaults();
                    rec.Reco_ExtractSubObjectParts(true);
                    rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = nestingID;
                    if (addToViewer)
                        rec.IsAddedToViewer = true;
                    objectsByID[nestingID] = rec;
                }

                var supports = new List<Support>();
                if (includeSupports && !onlyLoadMetaData)
                {
                    foreach (KeyValuePair<int, ViewerObject> idAndPart in supportParts)
                    {
                        if (watchDog != null && watchDog.CancellationPending)
                            return null;
                        Support support = CreateSupportFromWrittenMesh(nesting, idAndPart.Value, objectsByID, materialBlock, addToViewer);
                        if (support != null)
                        {
                            created.Add(support);
                            supports.Add(support);
                        }
                    }
                }

                // A stabilizer belongs to the reconstruction it was written for, or else to the
                // reconstruction a support connects it with.
                foreach (Stabilizer stabilizer in objectsByID.Values.OfType<Stabilizer>())
                {
                    int? recoID = stabilizer.GetMeshData_Int("SubObject_Stabilizer_NID_Reco");
                    Reconstruction owner = null;
                    if (recoID == null || !objectsByID.TryGetValue(recoID.Value, out owner))
                    {
                        owner = supports.Where(s => s.FromReconstruction == stabilizer || s.ToReconstruction == stabilizer)
                                        .Select(s => s.GetOtherReconstruction(stabilizer))
                                        .FirstOrDefault(r => r != null && !(r is Stabilizer) && !(r is MaterialBlock));
                    }
                    if (owner != null && !(owner is Stabilizer))
                    {
                        stabilizer.Reconstruction = owner;
                        owner.Stabilizer = stabilizer;
                    }
                }

                var result = objectsByID.Values.ToList();
                created.Clear();
                return result;
            }
            finally
            {
                // Only a complete import hands its objects out; anything left here is dropped.
                foreach (ViewerObject vo in created)
                    vo.Dispose();
                if (created.Count > 0)
                    materialBlock = null;
                if (parts != null)
                    foreach (ViewerObject part in parts.Values)
                        part.Dispose();
                file.Dispose();
            }
        }

        static bool IsSupportPart(ViewerObject part)
        {
            return part.GetMeshData_Int("SubObject_Support_NID_From") != null
                || part.GetMeshData_String("SubObject_NestingSupport_Info") != null;
        }

        /// <summary>
        /// One object per nesting ID: the triangles whose feature word carries the ID in its upper
        /// 16 bits, with the metadata of the sub-objects of that ID. When only metadata was read,
        /// the objects carry no triangles.
        /// </summary>
        static Dictionary<int, ViewerObject> SplitByNestingID(ViewerObject file, bool onlyLoadMetaData, out HashSet<int> supportIDs)
        {
            var parts = new Dictionary<int, ViewerObject>();
            supportIDs = new HashSet<int>();

            if (!onlyLoadMetaData && file.TriangleCount > 0)
            {
                var piecesByID = new Dictionary<int, List<ViewerObject>>();
                // Written objects do not share vertices, so each connected piece belongs to one ID;
                // a piece takes the ID most of its triangles carry.
                foreach (ViewerObject piece in file.GetMeshComponents(false))
                {
                    int nestingID = Enumerable.Range(0, piece.TriangleCount)
                        .GroupBy(t => (int)(piece.GetTriangleAt(t).Feature >> 16))
                        .OrderByDescending(g => g.Count())
                        .First().Key;
                    if (!piecesByID.TryGetValue(nestingID, out List<ViewerObject> pieces))
                        piecesByID[nestingID] = pieces = new List<ViewerObject>();
                    pieces.Add(piece);
                    if (piece.TriangleCount > 0 && ((piece.GetTriangleAt(0).Feature >> 8) & 0xFF) == SupportTriangleFeatureTag)
                        supportIDs.Add(nestingID);
                }
                foreach (KeyValuePair<int, List<ViewerObject>> idAndPieces in piecesByID)
                {
                    var part = new ViewerObject(file.Viewer);
                    part.SetMeshByMerging(idAndPieces.Value);
                    foreach (ViewerObject piece in idAndPieces.Value)
                        piece.Dispose();
                    parts[idAndPieces.Key] = part;
                }
            }

            // Sub-object metadata, renumbered per ID.
            int subObjectCount = file.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
            var newIndex = new Dictionary<int, int>();
            var indexOwner = new Dictionary<int, int>();
            for (int i = 0; i < subObjectCount; i++)
            {
                int? nestingID = file.GetMeshData_Int("SubObject_NID_" + i.ToString(CultureInfo.InvariantCulture));
                if (nestingID == null)
                    continue;
                if (!parts.TryGetValue(nestingID.Value, out ViewerObject part))
                {
                    if (!onlyLoadMetaData && nestingID.Value != 0)
                        continue;
                    parts[nestingID.Value] = part = new ViewerObject(file.Viewer);
                }
                int count = part.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
                newIndex[i] = count;
                indexOwner[i] = nestingID.Value;
                part.SetMeshData_Int("SubObject_Count", count + 1);
            }
            foreach (string key in file.GetMeshDataKeys())
            {
                Match m = SubObjectIndexedKey.Match(key);
                if (!m.Success || !int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                    continue;
                if (!indexOwner.TryGetValue(i, out int nestingID) || !parts.TryGetValue(nestingID, out ViewerObject part))
                    continue;
                part.SetMeshData_FromMesh_For_Name(file, key, m.Groups[1].Value + "_" + newIndex[i].ToString(CultureInfo.InvariantCulture));
            }

            // Supports and stabilizers are written without sub-objects; their single sub-object
            // keys are also kept without an index.
            foreach (ViewerObject part in parts.Values)
            {
                if (part.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0) != 1)
                    continue;
                foreach (string name in new[] { "SubObject_Support_NID_From", "SubObject_Support_NID_To", "SubObject_NestingSupport_Info",
                                                 "SubObject_NestingSupport_IsSupportUsedForNextStabilizer", "SubObject_NestingSupportIsInvalid",
                                                 "SubObject_NestingSupport_DisconnectPosition", "SubObject_Stabilizer_NID_Reco",
                                                 "SubObject_NestingStabilizerReconstruction", "SubObject_TypeString", "SubObject_NID" })
                {
                    if (part.GetMeshData_String(name) == null && part.GetMeshData_String(name + "_0") != null)
                        part.SetMeshData_FromMesh_For_Name(part, name + "_0", name);
                }
                if (IsSupportPart(part))
                    part.SetMeshData_Int("SubObject_Count", null);
            }
            return parts;
        }

        /// <summary>
        /// A support that takes over the written mesh. Its ends are the points stored in its info,
        /// or else the ends of its mesh along its longest axis; it connects the objects its
        /// SubObject_Support_NID_From/To name, or else those nearest to its ends. Its diameter is
        /// the width of the mesh across that axis. Null when the support cannot be made.
        /// </summary>
        static Support CreateSupportFromWrittenMesh(Nesting nesting, ViewerObject mesh, IDictionary<int, Reconstruction> objectsByID, MaterialBlock materialBlock, bool addToViewer)
        {
            if (mesh.TriangleCount == 0)
                return null;
            OBox3 box = mesh.BoundingBoxO;
            if (box.IsEmpty)
                return null;
            int longest = 0;
            for (int i = 1; i < 3; i++)
                if (box.GetAxis(i).GetLength() > box.GetAxis(longest).GetLength())
                    longest = i;
            Vec3 endA = box.Center - box.GetAxis(longest), endB = box.Center + box.GetAxis(longest);

            string info = mesh.GetMeshData_String("SubObject_NestingSupport_Info") ?? "";
            Vec3 fromLocation = InfoPoint(info, "Point_From");
            Vec3 toLocation = InfoPoint(info, "Point_To");
            if (fromLocation.isNaN_Or_Infinity || toLocation.isNaN_Or_Infinity)
            {
                fromLocation = endA;
                toLocation = endB;
            }

            var candidates = new List<Reconstruction>(objectsByID.Values);
            if (materialBlock != null && materialBlock.TriangleCount > 0)
                candidates.Add(materialBlock);
            Reconstruction from = ObjectOfNestingID(mesh.GetMeshData_Int("SubObject_Support_NID_From"), objectsByID, materialBlock) ?? NearestObject(candidates, fromLocation);
            Reconstruction to = ObjectOfNestingID(mesh.GetMeshData_Int("SubObject_Support_NID_To"), objectsByID, materialBlock) ?? NearestObject(candidates, toLocation);
            if (from == null || to == null)
                return null;

            double diameter = 0;
            for (int i = 0; i < 3; i++)
                if (i != longest)
                    diameter = Math.Max(diameter, box.GetAxis(i).GetLength() * 2);

            Support support = new Support(nesting, from, fromLocation, to, toLocation, diameter, addToViewer, mesh, null, null,
                                          doNotThrowExceptionsButReturnEmptyMeshInsteadForPerformanceReasons: true);
            if (support.IsDisposedViewerObject || support.TriangleCount == 0)
                return null;

            double disconnectType = InfoNumber(info, "DisconnectType");
            if (!double.IsNaN(disconnectType) && Enum.IsDefined(typeof(DisconnectAfterMillingType), (int)disconnectType))
                support.DisconnectAfterMillingType = (DisconnectAfterMillingType)(int)disconnectType;
            double disconnectPercentage = InfoNumber(info, "DisconnectPercentage");
            if (!double.IsNaN(disconnectPercentage))
                support.DisconnectAfterMillingPercentage = disconnectPercentage;
            support.IsInvalid = mesh.GetMeshData_Int("SubObject_NestingSupportIsInvalid").GetValueOrDefault(0) > 0;
            return support;
        }

        static Reconstruction NearestObject(List<Reconstruction> candidates, Vec3 location)
        {
            Reconstruction nearest = null;
            double nearestDistance = double.MaxValue;
            foreach (Reconstruction candidate in candidates)
            {
                if (candidate.TriangleCount == 0)
                    continue;
                ObjectPartInfo hit = candidate.findNearestPoint(location);
                if (hit == null)
                    continue;
                double distance = hit.LocationGlobal.distanceTo(location);
                if (distance < nearestDistance)
                {
                    nearest = candidate;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        static Reconstruction ObjectOfNestingID(int? nestingID, IDictionary<int, Reconstruction> objectsByID, MaterialBlock materialBlock)
        {
            if (nestingID == null || nestingID.Value < 0)
                return null;
            if (nestingID.Value == 0)
                return materialBlock;
            return objectsByID.TryGetValue(nestingID.Value, out Reconstruction rec) ? rec : null;
        }

        static readonly Regex InfoNumberPattern = new Regex(@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?|NaN", RegexOptions.CultureInvariant);

        /// <summary>
        /// The three numbers in "name(...)" of a support info; NaN when missing.
        /// </summary>
        static Vec3 InfoPoint(string info, string name)
        {
            List<double> n = InfoNumbers(info, name);
            return n.Count >= 3 ? new Vec3(n[0], n[1], n[2]) : Vec3.NaN;
        }

        static double InfoNumber(string info, string name)
        {
            List<double> n = InfoNumbers(info, name);
            return n.Count >= 1 ? n[0] : double.NaN;
        }

        static List<double> InfoNumbers(string info, string name)
        {
            var numbers = new List<double>();
            Match m = Regex.Match(info ?? "", @"\b" + Regex.Escape(name) + @"\(([^)]*)\)", RegexOptions.CultureInvariant);
            if (!m.Success)
                return numbers;
            foreach (Match n in InfoNumberPattern.Matches(m.Groups[1].Value))
            {
                if (double.TryParse(n.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    numbers.Add(d);
                else if (n.Value == "NaN")
                    numbers.Add(double.NaN);
            }
            return numbers;
        }

        #endregion
    }
}
