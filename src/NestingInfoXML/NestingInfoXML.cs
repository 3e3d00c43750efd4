/*
 * Builds a serializable snapshot of one nesting: its material block, its reconstructions, and the
 * supports connecting them, as plain data classes. Generate fills it in order (block,
 * reconstructions, then supports), because supports look up the reconstruction IDs assigned in the
 * second step. IDs are list indexes, and links in both directions (support to reconstruction,
 * reconstruction to supports) use these integers instead of object references. A value of -1 marks
 * a link that was not resolved.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;

namespace NestingInfoXML
{
    [Serializable]
    public class NestingMaterialBlock
    {
        public DentalNesting.MaterialBlockGeometryType GeometryType;
        public string BarCode;
        public string MaterialDescriptor;
        public string MaterialBlockID;
        public string LotNr;

        /// <summary>
        /// NaN marks an unset dimension; Generate fills all three whenever a block exists.
        /// </summary>
        public double Width = Double.NaN;
        public double Height = Double.NaN;
        public double Length = Double.NaN;
        public double ScaleFactor = 1.0;
    }

    [Serializable]
    public class NestingReconstruction
    {
        public List<string> SaveFileNames;
        /// <summary>
        /// Stays -1 until Generate assigns the entry's index in NestingInfo.Reconstructions.
        /// </summary>
        public int NestingReconstructionID = -1;
        /// <summary>
        /// IDs of supports docked to this reconstruction, appended while supports are generated.
        /// </summary>
        public List<int> NestingSupportIDs = new List<int>();
    }
    [Serializable]
    public class NestingSupportDockingInformation
    {
        public DentalBaseDotNet.Vec3 Position;
        public double Diameter;
        /// <summary>
        /// -1 means this support end is not attached to any reconstruction in the snapshot.
        /// </summary>
        public int NestingReconstructionID = -1;
    }
    [Serializable]
    public class NestingSupport
    {
        public DentalNesting.DisconnectAfterMillingType DisconnectAfterMillingType;
        public NestingSupportDockingInformation Dock1;
        public NestingSupportDockingInformation Dock2;
        public double Diameter;
        public DentalBaseDotNet.Vec3 DirectionVector;
        public DentalBaseDotNet.Vec3 CenterPoint;
        public int NestingSupportID = -1;

    }

    [Serializable]
    public class NestingInfo
    {
        public NestingMaterialBlock MaterialBlock;
        public List<NestingReconstruction> Reconstructions = new List<NestingReconstruction>();
        public List<NestingSupport> Supports = new List<NestingSupport>();

        /// <summary>
        /// Runtime-only maps from live objects to assigned IDs. Generate uses them to skip
        /// duplicates and resolve support ends, and both serializers leave them out.
        /// </summary>
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public Dictionary<DentalNesting.Reconstruction, int> ReconstructionIDMap = new Dictionary<DentalNesting.Reconstruction, int>();
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public Dictionary<DentalNesting.Support, int> SupportIDMap = new Dictionary<DentalNesting.Support, int>();

        /// <summary>
        /// Returns null only when nesting is null. A non-null mb overrides nesting.MaterialBlock,
        /// and a null recos or supports simply leaves that list empty.
        /// </summary>
        public static NestingInfo Generate(DentalNesting.Nesting nesting, DentalNesting.MaterialBlock mb, List<DentalNesting.Reconstruction> recos, List<DentalNesting.Support> supports)
        {
            NestingInfo ni = new NestingInfo();
            if (nesting == null)
                return null;

            if (mb == null)
                mb = nesting.MaterialBlock;
            if (mb != null)
            {
                NestingMaterialBlock nmb = new NestingMaterialBlock();
                // BarCode is always empty, and the geometry stays cylindrical unless a type
                // descriptor supplies one.
                nmb.BarCode = "";
                nmb.MaterialDescriptor = mb.MaterialDescriptor;
                nmb.MaterialBlockID = mb.MaterialBlockID;
                nmb.LotNr = mb.MaterialBlockLotNr;
                nmb.GeometryType = DentalNesting.MaterialBlockGeometryType.Cylindrical;
                nmb.ScaleFactor = mb.ScaleFactorCurrently;
                DentalNesting.MaterialBlockTypeDescriptor mbtd = mb.MaterialDescriptorInstance;
                if (mbtd != null)
                {
                    nmb.GeometryType = mbtd.GeometryType;
                    nmb.Width = mbtd.Width;
                    nmb.Height = mbtd.Height;
                    nmb.Length = mbtd.Length;
                }
                else
                {
                    // Without a descriptor, dimensions come from the block's oriented box about Z,
                    // and each axis length is doubled as a half-extent. For example, axis lengths
                    // 49, 7 and 10 give Width 98, Length 14 and Height 20.
                    var obox = mb.GetBoundingBoxO_XY(Vec3.AxisZ);
                    nmb.Width = obox.GetAxis(0).GetLength() * 2.0;
                    nmb.Height = obox.GetAxis(2).GetLength() * 2.0;
                    nmb.Length = obox.GetAxis(1).GetLength() * 2.0;
                }
                ni.MaterialBlock = nmb;
            }
            if (recos != null)
            {
                for (int i = 0; i < recos.Count; ++i)
                {
                    var reco = recos[i];
                    // Duplicates keep their first ID. For [A, B, A], A gets 0, B gets 1, and the
                    // third entry is skipped.
                    if (!ni.ReconstructionIDMap.ContainsKey(reco))
                    {
                        NestingReconstruction nr = new NestingReconstruction();
                        // The ID is the count before Add, so it always equals the entry's index in
                        // Reconstructions.
                        int newID = ni.Reconstructions.Count;
                        ni.Reconstructions.Add(nr);
                        ni.ReconstructionIDMap[reco] = newID;
                        nr.NestingReconstructionID = newID;

                        nr.SaveFileNames = new List<string>();
                        // Falls back to the single FileName when SaveFileNames is null or empty.
                        if (reco.SaveFileNames != null && reco.SaveFileNames.Count > 0)
                        {
                            foreach (var elem in reco.SaveFileNames)
                            {
                                nr.SaveFileNames.Add(elem);
                            }
                        }
                        else
                        {
                            nr.SaveFileNames.Add(reco.FileName);
                        }
                    }
                }
            }
            if (supports != null)
            {
                for (int i = 0; i < supports.Count; ++i)
                {
                    var supp = supports[i];
                    if (!ni.SupportIDMap.ContainsKey(supp))
                    {
                        NestingSupport ns = new NestingSupport();
                        // The ID is taken before the support is added at the end of the loop body.
                        // It still equals the final index, because nothing else is added to
                        // Supports in between.
                        int newID = ni.Supports.Count;
                        ni.SupportIDMap[supp] = newID;
                        ns.NestingSupportID = newID;
                        ns.CenterPoint = supp.Location;
                        ns.Diameter = supp.Diameter;
                        ns.DirectionVector = supp.SupportVector;

                        ns.Dock1 = new NestingSupportDockingInformation();
                        ns.Dock1.Diameter = supp.Diameter;
                        ns.Dock1.Position = supp.FromLocationGlobal;
                        ns.Dock1.NestingReconstructionID = -1;
                        int dock1ReconstructionID;
                        // A FromReconstruction not among recos leaves Dock1 at -1 and records
                        // nothing on any reconstruction.
                        if (ni.ReconstructionIDMap.TryGetValue(supp.FromReconstruction, out dock1ReconstructionID))
                        {
                            ns.Dock1.NestingReconstructionID = dock1ReconstructionID;
                            ni.Reconstructions[dock1ReconstructionID].NestingSupportIDs.Add(newID);
                        }

                        ns.Dock2 = new NestingSupportDockingInformation();
                        ns.Dock2.Diameter = supp.Diameter;
                        ns.Dock2.Position = supp.ToLocationGlobal;
                        ns.Dock2.NestingReconstructionID = -1;
                        int dock2ReconstructionID;
                        // If both ends dock on the same reconstruction, its NestingSupportIDs
                        // receives this support's ID twice.
                        if (ni.ReconstructionIDMap.TryGetValue(supp.ToReconstruction, out dock2ReconstructionID))
                        {
                            ns.Dock2.NestingReconstructionID = dock2ReconstructionID;
                            ni.Reconstructions[dock2ReconstructionID].NestingSupportIDs.Add(newID);
                        }

                        ns.DisconnectAfterMillingType = supp.DisconnectAfterMillingType;
                        ni.Supports.Add(ns);
                    }
                }
            }
            return ni;
        }
    }
}
