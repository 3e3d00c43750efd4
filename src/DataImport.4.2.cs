/*
 * Maintains per-subobject margin data on a dental reconstruction. The data is stored as mesh-data
 * entries whose keys combine a "SubObject_" prefix, a field name and the subobject index, and
 * SubObject_Count gives how many indices are in use.
 * AddNewOrUpdateExistingPreparationMarginToReconstruction is the main entry: it picks or reuses an
 * index, projects the margin curve onto the mesh to label triangles with a bridge element number,
 * fills the name, nesting matrix, type, surface type, centre and box fields, and then calls
 * SetPreparationMarginType. The other methods delete a margin, move a preparation margin under an
 * implant key, spread one bridge insertion axis to every subobject, and copy nesting matrices and
 * save metadata across subobjects before and after editing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalConfig;

namespace DentalNesting
{
    public partial class DataImport
    {
        /// <summary>
        /// Removes the preparation margin of one subobject and, when asked, every
        /// "SubObject_..._{index}" key and extracted part belonging to it. Returns true when a
        /// matching key was cleared or a preparation point array existed. Gaps are not closed:
        /// SubObject_Count and the keys of higher indices stay as they are.
        /// </summary>
        public static bool DeletePreparationMargin(Reconstruction rec, int iSubObject, bool alsoDeleteSubObject)
        {
            if (iSubObject < 0 || rec == null)
                return false;

            string margin = "SubObject_MarginPreparation_" + iSubObject;

            bool bDone = false;

            if (alsoDeleteSubObject)
            {
                // The ending includes the underscore so that, for index 1, keys ending in "_11" or
                // "_21" are not matched.
                string ending = "_" + iSubObject;
                foreach (string key in rec.GetMeshDataKeys())
                {
                    if (key.StartsWith("SubObject_") && key.EndsWith(ending))
                    {
                        rec.ClearMeshData(key);
                        bDone = true;
                    }
                }
            }


            var prep = rec.GetMeshData_PointArray(margin);
            if (prep != null && prep.Count >= 0)
            {
                rec.SetMeshData_PointArray(margin, null, true);
                bDone = true;
            }

            // Extracted parts are removed by SubObjectID only when the whole subobject is deleted,
            // and this does not change the return value.
            if (alsoDeleteSubObject && rec._Reco_ExtractSubObjectParts_DirectAccessToList != null)
                rec._Reco_ExtractSubObjectParts_DirectAccessToList.RemoveAll(p => (p.SubObjectID == iSubObject));

            return bDone;
        }

        /// <summary>
        /// Moves the preparation margin points of a subobject to the key for the given implant
        /// margin kind, records that surface type, and returns the key's middle part, such as
        /// "MarginEmergenceProfile". Returns null when the index is negative, rec is null, or there
        /// is no non-empty preparation margin.
        /// </summary>
        public static string? ConvertPreparationMarginToImplantMargin(Reconstruction rec, int iSubObject, SurfaceType implantMarginType)
        {
            if (iSubObject < 0 || rec == null)
                return null;

            string sPreparation = "SubObject_MarginPreparation_" + iSubObject;

            var prep = rec.GetMeshData_PointArray(sPreparation);
            if (prep != null && prep.Count > 0)
            {
                string? subobjectType = null;
                // The preparation key is cleared before the surface type is checked, so an
                // unsupported type throws only after the preparation margin is already gone from
                // rec; the exception is not caught here.
                rec.SetMeshData_PointArray(sPreparation, null, false);
                if (implantMarginType == SurfaceType.EmergenceProfile)
                    subobjectType = "MarginEmergenceProfile";
                else if (implantMarginType == SurfaceType.AbutmentMargin)
                    subobjectType = "MarginImplantGeometry";
                else if (implantMarginType == SurfaceType.AbutmentMarginOnScrewOnImplant)
                    subobjectType = "MarginScrewOnImplantGeometry";
                else
                    throw new Exception("ConvertPreparationMarginToImplantMargin called with wrong surface type: " + implantMarginType.ToString() );

                // Example: iSubObject 2 with SurfaceType.AbutmentMargin moves the points from
                // "SubObject_MarginPreparation_2" to "SubObject_MarginImplantGeometry_2".
                string sMargin = "SubObject_" + subobjectType + "_" + iSubObject;
                rec.SetMeshData_PointArray(sMargin, prep, false);
                rec.SetMeshData_Int("SubObject_SurfaceType_" + iSubObject, (int)implantMarginType);
                return subobjectType;
            }
            return null;
        }

        /// <summary>
        /// Load direction of insertion combined bridge element directions.
        /// </summary>
        /// <param name="rec"></param>
        public static void DefineAxisInsertionForBridge(ViewerObject rec, Vec3 axisInsertionForBridge)
        {
            // A non-finite or zero axis clears the bridge axis of every subobject; otherwise the
            // normalized axis is written to each one. If SubObject_Count is missing, the nullable
            // comparison in the loop condition is false and nothing is touched.
            if (axisInsertionForBridge.isNaN_Or_Infinity || axisInsertionForBridge.isZeroVector)
            {
                for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count"); i++)
                {
                    rec.ClearMeshData("SubObject_AxisInsertionForBridge_" + i);
                }
            }
            else
            {
                axisInsertionForBridge.Normalize();
                for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count"); i++)
                {
                    rec.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i, axisInsertionForBridge);
                }
            }
        }

        /// <summary>
        /// Recombines the per-subobject bridge insertion axes into one shared axis. When the
        /// external-import flag checked below is false, it also stamps every subobject with the
        /// construction GUID, the save file name and a nesting matrix.
        /// </summary>
        public static void UpdateMetaDataAfterEditReconstructions(Reconstruction rec)
        {
            if (rec == null)
                return;
            GreenBody.RecapitulateMissingSubObjectCount(rec);

            // Every usable stored bridge axis is summed and the sum normalized, so equal axes give
            // that axis back and differing ones give a mean direction. Example: (0,0,1) and
            // (0,1,0) sum to (0,1,1), which normalizes to about (0,0.707,0.707). If no axis is
            // usable, the sum is still the zero vector when it is normalized.
            Vec3 v3InsertionForMultiple = Vec3.Zero;
            for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0); i++)
            {
                var v3 = rec.GetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i) ?? Vec3.NaN;
                if (v3.isNaN_Or_Infinity || v3.isZeroVector)
                    continue;
                v3InsertionForMultiple += v3;
            }
            v3InsertionForMultiple.Normalize();
            // The combined axis overwrites the bridge axis of every subobject, including those
            // that had none.
            DataImport.DefineAxisInsertionForBridge(rec, v3InsertionForMultiple);

            if (rec != null && !rec.NestingDataImportIsFromExocad)
            {
                if (rec.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0) > 0)
                {
                    string constructionGUID = rec.NestingConstructionGUID;
                    string filename = null;
                    // With no save file names, the file part of rec.FileName is used; with exactly
                    // one, that name is used; with several, no per-subobject file name is written.
                    if (rec.SaveFileNames == null || rec.SaveFileNames.Count == 0)
                        filename = System.IO.Path.GetFileName(rec.FileName);
                    else if (rec.SaveFileNames.Count == 1)
                        filename = rec.SaveFileNames[0];

                    for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0); i++)
                    {
                        rec.SetMeshData_String("SubObject_NestingConstructionGUID_" + i, constructionGUID);
                        if (filename != null)
                            rec.SetMeshData_String("SubObject_SaveFileName_" + i, filename);

                        // A missing matrix is taken from a neighbour (subobject 0 looks at
                        // subobject 1, any other at the one before it) and then from the shared
                        // "SubObject_LoadNestingMatrix". Because the loop writes in ascending
                        // order, index i-1 is already filled, so a matrix carries forward. With
                        // count 3 and only index 0 set, indices 1 and 2 both receive index 0's
                        // matrix.
                        int base0 = (i == 0 ? 1 : i - 1);
                        Matrix4? matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i);
                        if (matNest0 == null && base0 >= 0)
                            matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + base0);
                        if (matNest0 == null)
                            matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");

                        if (matNest0 != null)
                            rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i, matNest0.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Gives every subobject the nesting matrix of subobject 0, falling back to the shared
        /// matrix. If neither exists, Identity is stored as the shared matrix and used. Matrices
        /// already stored for other indices are overwritten, so afterwards all indices below
        /// SubObject_Count hold the same matrix.
        /// </summary>
        public static void PrepareEditReconstruction(Reconstruction rec)
        {
            if (rec == null)
                return;
            Matrix4? matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0");
            if (matNest0 == null)
                matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
            if (matNest0 == null)
            {
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix", Matrix4.Identity);
                matNest0 = Matrix4.Identity;
            }
            for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0); i++)
            {
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i, matNest0.Value);
            }
        }

        /// <summary>
        /// Adds a margin curve as a new subobject, or replaces the margin of an existing one, and
        /// fills the subobject's metadata. Returns the margin kind used in the key and writes the
        /// index used back through in_iSubObjectIdOrMinusForNew. Returns null when rec has no
        /// triangles, the margin has fewer than four points, or projection fails as described
        /// below.
        /// </summary>
        public static string? AddNewOrUpdateExistingPreparationMarginToReconstruction(Reconstruction rec, List<Vec3> margin, string? fname, ReconstructionType? recoTypeIfKnown, ToothPartType? tpTypeIfKnown, SurfaceType? stIfKnown, ref int in_iSubObjectIdOrMinusForNew, int? ElementIndexInBridgeIfKnow, Vec3 axisInsertionForBridge, int iOldExistingSubObjectIdToCopyMainInformationData, bool projectCurveOntoMesh)
        {
            if (rec == null || rec.TriangleCount == 0 || margin == null || margin.Count <= 3)
                return null;

            // Early on decide about subobject index
            if (in_iSubObjectIdOrMinusForNew < 0 && rec.GetMeshData_Int("SubObject_Count") == 1)
            {
                // A missing value is read as 0. With exactly one subobject whose surface type,
                // read per index and then from the shared key, is missing or generic, a request
                // for a new subobject reuses index 0 instead of appending a second one.
                var st = (SurfaceType)(rec.GetMeshData_Int("SubObject_SurfaceType_0") ?? 0);
                if (st == SurfaceType.Unknown)
                    st = (SurfaceType)(rec.GetMeshData_Int("SubObject_SurfaceType") ?? 0);
                if (st == SurfaceType.Unknown || st == SurfaceType.GenericMargin || 
                    st == SurfaceType.GenericPreparationMargin || st == SurfaceType.GenericImplantMargin || st == SurfaceType.GenericScrewMargin)
                    in_iSubObjectIdOrMinusForNew = 0;
            }
            // A negative request appends after the last index: with SubObject_Count 3 the new
            // subobject gets index 3, and with no count it gets 0.
            int iSubObject = in_iSubObjectIdOrMinusForNew >= 0 ? in_iSubObjectIdOrMinusForNew : rec.GetMeshData_Int("SubObject_Count") ?? 0;

            // ElementIndexInBridge for label of triangles, Must start with 1 (0 is reserved for healthy teeth etc)
            int iElementIndexInBridge = rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + iSubObject) ?? -1;
            // A stored element index of 0 or less (missing reads as -1) is replaced by the
            // caller's value when that is 0 or more. A caller value of 0 therefore keeps 0 and
            // skips the search below.
            if (iElementIndexInBridge <= 0 && ElementIndexInBridgeIfKnow != null && ElementIndexInBridgeIfKnow >= 0)
                iElementIndexInBridge = ElementIndexInBridgeIfKnow.Value;

            // Add a new element with the lowest possibel index
            if (iElementIndexInBridge < 0)
            {
                // Only subobjects below iSubObject are looked at. The result is the smallest
                // positive index not taken, else max+1: taken {1,2,4} gives 3, {1,2} gives 3, {2}
                // gives 1, and none gives 1.
                iElementIndexInBridge = 0;
                List<int> alreadyTakenIndexes = new List<int>();
                for (int i = 0; i < iSubObject; i++)
                {
                    var iVal2 = rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + i);
                    if (iVal2 != null && !alreadyTakenIndexes.Contains(iVal2.Value))
                        alreadyTakenIndexes.Add(iVal2.Value);
                }
                if (alreadyTakenIndexes.Count == 0)
                {
                    iElementIndexInBridge = 1;
                }
                else
                {
                    int iMax = alreadyTakenIndexes.Max();
                    iElementIndexInBridge = iMax + 1;

                    for (int i = 1; i < iMax; i++)
                    {
                        if (!alreadyTakenIndexes.Contains(i))
                        {
                            iElementIndexInBridge = i;
                            break;
                        }
                    }
                }
            }

            // FeatureLabels and SubObject_SurfaceType
            string sSubobjectType = "MarginPreparation";
            FeatureLabel curveProjectType = FeatureLabel.PreparationMargin;
            bool bRetainerTypeSurfaceType = false;
            // For abutment and screw kinds the projection label is 0, and emergence profiles use
            // FeatureLabel.EmergenceProfile. Any other known type keeps the preparation defaults
            // and is not treated as a retainer.
            if (stIfKnown != null && stIfKnown != SurfaceType.Unknown)
            {
                switch (stIfKnown.Value)
                {
                    case SurfaceType.AbutmentMargin:
                        bRetainerTypeSurfaceType = true;
                        sSubobjectType = "MarginImplantGeometry";
                        curveProjectType = 0;
                        break;
                    case SurfaceType.AbutmentMarginOnScrewOnImplant:
                        bRetainerTypeSurfaceType = true;
                        sSubobjectType = "MarginScrewOnImplantGeometry";
                        curveProjectType = 0;
                        break;
                    case SurfaceType.ScrewOnTop:
                        bRetainerTypeSurfaceType = true;
                        sSubobjectType = "MarginScrewOnTop";
                        curveProjectType = 0;
                        break;
                    case SurfaceType.EmergenceProfile:
                        bRetainerTypeSurfaceType = true;
                        sSubobjectType = "MarginEmergenceProfile";
                        curveProjectType = FeatureLabel.EmergenceProfile;
                        break;
                }
            }

            string subObjectNameMargin = "SubObject_" + sSubobjectType + "_" + iSubObject;
            // Any old margin under the same key is projected first. SetFeatureLabels is called
            // with 0 and the combined label flags, and the FeatureLowByte of every triangle around
            // its vertices is set to 0, so triangles under a moved margin do not keep the old
            // element index.
            var oldMargin = rec.GetMeshData_PointArray(subObjectNameMargin);
            if (oldMargin != null && oldMargin.Count > 2)
            {
                try
                {
                    var mw = MeshWay.ProjectMeshCurveWithoutSubdivision(rec, oldMargin, 1.0, true, true, true);
                    if (mw != null && mw.Count > 2)
                    {
                        mw.SetFeatureLabels(0, curveProjectType | FeatureLabel.ImplantMargin | FeatureLabel.EmergenceProfile);
                        for (int i = 0; i < mw.Count; i++)
                        {
                            var ver = mw[i];
                            int tl = ver.TriangleCount;
                            for (int j = 0; j < tl; j++)
                            {
                                Triangle tr = ver.GetTriangleAt(j);
                                tr.FeatureLowByte = 0;
                            }
                        }
                    }
                    else
                        ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction clear oldMargin projection failed"));
                }
                catch (Exception e)
                {
                    ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction clear oldMargin projection exception", e));
                    // An old-margin projection that throws stops the method only when projection
                    // onto the mesh is required; a null or too short result is just reported.
                    if (projectCurveOntoMesh)
                        return null;
                }
            }
            if (margin != null && margin.Count > 2)
            {
                try
                {
                    var mw = MeshWay.ProjectMeshCurveWithoutSubdivision(rec, margin, 1.0, true, true, true);
                    // A failed projection is always reported, but the method carries on when
                    // projectCurveOntoMesh is false.
                    if (mw == null || mw.Count <= 2)
                        ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction new mesh way projection failed"));
                    if ((mw != null && mw.Count > 2) || !projectCurveOntoMesh)
                    {
                        // if Retainer Type of Sub Object: Compute axis so that all data fields are complete
                        if (bRetainerTypeSurfaceType && stIfKnown != null)
                        {
                            if (stIfKnown.Value == SurfaceType.AbutmentMarginOnScrewOnImplant)
                            {
                                // Exceptional program path. Add axis values to imported data set
                                Vec3 v3 = rec.GetMeshData_Direction("SubObject_ImplantScrewDirection_" + iSubObject, true) ?? Vec3.NaN;
                                if (v3.isNaN_Or_Infinity || v3.isZeroVector)
                                {
                                    for (int i = 0; i < rec.GetMeshData_Int("SubObject_Count").GetValueOrDefault(0); i++)
                                    {
                                        if (rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + i) == iElementIndexInBridge && rec.GetMeshData_Int("SubObject_SurfaceType_" + i) == (int)SurfaceType.AbutmentMargin)
                                        {
                                            v3 = rec.GetMeshData_Direction("SubObject_AxisInsertion_" + i, true) ?? Vec3.NaN;
                                            if (v3.isNaN_Or_Infinity || v3.isZeroVector)
                                                v3 = rec.GetMeshData_Direction("SubObject_AxisO_" + i, true) ?? Vec3.NaN;
                                            if (!v3.isNaN_Or_Infinity && !v3.isZeroVector)
                                                break;
                                        }
                                    }
                                    if (v3.isNaN_Or_Infinity || v3.isZeroVector)
                                        v3 = GreenBody.EstimateScrewChannelDirection(rec, mw);
                                    // Otherwise a NestingDataImportException is thrown inside the
                                    // try, as is the one for abutment margins below. The catch at
                                    // the end of this block reports it, and the method returns
                                    // null without writing any metadata.
                                    if (!v3.isNaN_Or_Infinity && !v3.isZeroVector)
                                    {
                                        rec.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + iSubObject, v3, true, true);
                                        rec.SetMeshData_Direction("SubObject_AxisO_" + iSubObject, v3, true, true);
                                    }
                                    else
                                        throw new NestingDataImportException("Imported Implant Margin or Screw Channel Margin seems very wrong");
                                }
                            }
                            else if (stIfKnown.Value == SurfaceType.AbutmentMargin)
                            {
                                // Plain abutment margins take their axis from the oriented box of
                                // the projected curve, which must be flat: smallest doubled extent
                                // below 0.5, both others above 1.0. Example: extents (4, 5, 0.3)
                                // give minInd 2, so axes 0 and 1 are crossed. The normalized
                                // normal is negated if its z is negative and is stored as both
                                // AxisO and insertion axis.
                                var ob = mw.CalculateBoundingBoxO();
                                var v2 = ob.AxisLengths * 2.0;
                                int minInd = v2.MinCoord;
                                if (v2[minInd] < 0.5 && v2[(minInd + 1) % 3] > 1.0 && v2[(minInd + 2) % 3] > 1.0)
                                {
                                    Vec3 vzag = ob.GetAxis((minInd + 1) % 3);
                                    vzag = vzag.Cross(ob.GetAxis((minInd + 2) % 3));
                                    var vzag2 = vzag.GetNormalized();
                                    if (vzag2.z < 0)
                                        vzag2 = -vzag2;
                                    rec.SetMeshData_Direction("SubObject_AxisO_" + iSubObject, vzag2, true);
                                    rec.SetMeshData_Direction("SubObject_AxisInsertion_" + iSubObject, vzag2, true);
                                }
                                else
                                    throw new NestingDataImportException("Imported Implant Margin seems very wrong");
                            }
                        }

                        if (mw != null)
                        {
                            // The new curve gets the projection label, and each triangle around
                            // its vertices gets the element index in FeatureLowByte. The byte cast
                            // keeps only the low 8 bits, so an index of 256 would be stored as 0.
                            mw.SetFeatureLabels(curveProjectType, 0);
                            for (int i = 0; i < mw.Count; i++)
                            {
                                var ver = mw[i];
                                int tl = ver.TriangleCount;
                                for (int j = 0; j < tl; j++)
                                {
                                    Triangle tr = ver.GetTriangleAt(j);
                                    tr.FeatureLowByte = (byte)iElementIndexInBridge;
                                }
                            }
                        }
                    }
                    else
                        return null;
                }
                catch (Exception e)
                {
                    ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction new mesh way projection crashed", e));
                    return null;
                }
            }

            // The name comes from this subobject, then from the subobject to copy from, then from
            // the shared name. If all are empty, a name is written only when a reconstruction type
            // is known, as "UserDefined_" plus the type name.
            string? subObjectName = rec.GetMeshData_String("SubObject_Name_" + iSubObject);
            if (String.IsNullOrEmpty(subObjectName) && iOldExistingSubObjectIdToCopyMainInformationData >= 0)
                subObjectName = rec.GetMeshData_String("SubObject_Name_" + iOldExistingSubObjectIdToCopyMainInformationData);
            if (String.IsNullOrEmpty(subObjectName))
                subObjectName = rec.GetMeshData_String("SubObject_Name");
            if (String.IsNullOrEmpty(subObjectName))
            {
                if (recoTypeIfKnown != null)
                    rec.SetMeshData_String("SubObject_Name_" + iSubObject, "UserDefined_" + recoTypeIfKnown);
            }
            else
            {
                rec.SetMeshData_String("SubObject_Name_" + iSubObject, subObjectName);
            }

            // The nesting matrix follows the same fallback order and is left unset when none of
            // the three keys exists.
            Matrix4? matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + iSubObject);
            if (matNest0 == null && iOldExistingSubObjectIdToCopyMainInformationData >= 0)
                matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + iOldExistingSubObjectIdToCopyMainInformationData);
            if (matNest0 == null)
                matNest0 = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
            if (matNest0 != null)
                rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + iSubObject, matNest0.Value);

            // The type string is copied from the source subobject only when this one has none.
            string? sImport = rec.GetMeshData_String("SubObject_TypeString_" + iSubObject);
            if (String.IsNullOrEmpty(sImport) && iOldExistingSubObjectIdToCopyMainInformationData >= 0)
                sImport = rec.GetMeshData_String("SubObject_TypeString_" + iOldExistingSubObjectIdToCopyMainInformationData);
            if (!String.IsNullOrEmpty(sImport))
                rec.SetMeshData_String("SubObject_TypeString_" + iSubObject, sImport);

            // The margin is stored as passed in, not as the projected curve.
            rec.SetMeshData_PointArray(subObjectNameMargin, margin, false);

            var iValST = rec.GetMeshData_Int("SubObject_SurfaceType_" + iSubObject);
            // An existing surface type is kept unless the caller gives a known one; a subobject
            // without one defaults to PreparationMargin.
            if ((iValST == null || (stIfKnown != null && stIfKnown != SurfaceType.Unknown)))
                rec.SetMeshData_Int("SubObject_SurfaceType_" + iSubObject, stIfKnown != null && stIfKnown != SurfaceType.Unknown ? (int)stIfKnown.Value : (int)SurfaceType.PreparationMargin);

            // The oriented box of the raw margin points supplies both the box and the centre,
            // which is stored as centre of bottom and centre of gravity alike.
            OBox3 o3 = new OBox3(margin);
            Vec3 centerOfBottom = o3.Center;
            // A missing reconstruction type is passed as 0 converted to the enum, so
            // SetPreparationMarginType always receives a value here.
            SetPreparationMarginType(rec, iSubObject, recoTypeIfKnown ?? 0, tpTypeIfKnown);

            rec.SetMeshData_Point("SubObject_CenterOfBottom_" + iSubObject, centerOfBottom);
            rec.SetMeshData_Point("SubObject_CenterOfGravity_" + iSubObject, centerOfBottom);
            rec.SetMeshData_OBox3("SubObject_OBox_" + iSubObject, o3);

            rec.SetMeshData_Int("SubObject_ElementIndexInBridge_" + iSubObject, iElementIndexInBridge);
            rec.SetMeshData_String("SubObject_DataImportType_" + iSubObject, "UserDetectedMargin");
            // The count only grows: appending at index 3 of 3 raises it to 4, while updating index
            // 1 leaves it at 3.
            rec.SetMeshData_Int("SubObject_Count", Math.Max(iSubObject + 1, rec.GetMeshData_Int("SubObject_Count") ?? 0));
            // The caller's bridge axis is stored as given, without normalizing.
            rec.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + iSubObject, axisInsertionForBridge);
            in_iSubObjectIdOrMinusForNew = iSubObject;

            return sSubobjectType;
        }

        /// <summary>
        /// Records the tooth part type and reconstruction type of a subobject as strings, and the
        /// reconstruction type also as an int.
        /// </summary>
        public static void SetPreparationMarginType(Reconstruction rec, int iSubObject, ReconstructionType? recoTypeIfKnown, ToothPartType? tpTypeIfKnown)
        {
            if (rec == null)
                return;
            // When only the reconstruction type is known, the part type is derived from it: inlay
            // types give MesialLayerInlay, overpress types Overpress, telescope types Primary, and
            // the three user-defined types GenericUserDefinedRetainer. Anything else stays null
            // and is written as Single.
            if (tpTypeIfKnown == null && recoTypeIfKnown != null)
            {
                ReconstructionType rt = recoTypeIfKnown.Value;
                if (ReconstructionTypeCollection.Inlays.Contains(rt))
                    tpTypeIfKnown = ToothPartType.MesialLayerInlay;
                else if (ReconstructionTypeCollection.Overpress.Contains(rt))
                    tpTypeIfKnown = ToothPartType.Overpress;
                else if (ReconstructionTypeCollection.Telescopes.Contains(rt))
                    tpTypeIfKnown = ToothPartType.Primary;
                else if (rt == ReconstructionType.UserDefinedStructure || rt == ReconstructionType.UserAgainstDefinedMill || rt == ReconstructionType.UserDefinedModelling)
                {
                    tpTypeIfKnown = ToothPartType.GenericUserDefinedRetainer;
                }
            }
            rec.SetMeshData_String("SubObject_TypeString_" + iSubObject, (tpTypeIfKnown ?? ToothPartType.Single).ToString());

            // A null reconstruction type becomes the enum's default value, 0, and both its name
            // and its number are written.
            ReconstructionType reconstructionType = recoTypeIfKnown.GetValueOrDefault();
            rec.SetMeshData_String("SubObject_ReconstructionTypeString_" + iSubObject, reconstructionType.ToString());
            rec.SetMeshData_Int("SubObject_ReconstructionType_" + iSubObject, (int)reconstructionType);
        }
    }
}
