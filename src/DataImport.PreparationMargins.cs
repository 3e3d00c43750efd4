#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

#if !DOTNET10_0_OR_GREATER
using System.Windows.Forms;
#endif

using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DateTime = System.DateTime;
using Label = System.Windows.Forms.Label;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;

#endregion

namespace DentalNesting;

public partial class DataImport
{
    public static bool DeletePreparationMargin(Reconstruction rec, int iSubObject, bool alsoDeleteSubObject)
    {
        if (iSubObject < 0 || rec == null)
        {
            return false;
        }

        var preparationKey = "SubObject_MarginPreparation_" + iSubObject;

        bool bReturn = false;
        if (alsoDeleteSubObject)
        {
            var postfix = "_" + iSubObject;
            foreach (var key in rec.GetMeshDataKeys())
            {
                if (key.StartsWith("SubObject_") && key.EndsWith(postfix))
                {
                    rec.ClearMeshData(key);
                    bReturn = true;
                }
            }
        }

        var margin = rec.GetMeshData_PointArray(preparationKey);
        if (margin != null && margin.Count >= 0)
        {
            rec.SetMeshData_PointArray(preparationKey, null, true);
            bReturn = true;
        }

        if (alsoDeleteSubObject && rec._Reco_ExtractSubObjectParts_DirectAccessToList != null)
        {
            rec._Reco_ExtractSubObjectParts_DirectAccessToList
                .RemoveAll(p => p.SubObjectID == iSubObject);
        }

        return bReturn;
    }

    /// <returns>name of new implant margin</returns>
    public static string ConvertPreparationMarginToImplantMargin(Reconstruction rec, int iSubObject,
        SurfaceType implantMarginType)
    {
        if (iSubObject < 0 || rec == null)
        {
            return null;
        }

        var preparationKey = "SubObject_MarginPreparation_" + iSubObject;

        var margin = rec.GetMeshData_PointArray(preparationKey);
        if (margin is { Count: > 0 })
        {
            string newKeyPost = null;
            if (implantMarginType == SurfaceType.MarginEmergenceProfile)
            {
                newKeyPost = "MarginEmergenceProfile";
            }
            else if (implantMarginType == SurfaceType.MarginImplantMargin)
            {
                newKeyPost = "MarginImplantGeometry";
            }
            else if (implantMarginType == SurfaceType.MarginScrewOnImplantGeometry)
            {
                newKeyPost = "MarginScrewOnImplantGeometry";
            }
            else
            {
                throw new Exception("ConvertPreparationMarginToImplantMargin called with wrong surface type: " +
                                    implantMarginType);
            }

            // The preparation margin is cleared only once the type is known good: a wrong type throws and keeps it.
            rec.SetMeshData_PointArray(preparationKey, null, false);
            var newKey = "SubObject_" + newKeyPost + "_" + iSubObject;
            rec.SetMeshData_PointArray(newKey, margin, false);
            rec.SetMeshData_Int("SubObject_SurfaceType_" + iSubObject, (int)implantMarginType);

            return newKeyPost;
        }

        return null;
    }

    public static void DefineAxisInsertionForBridge(ViewerObject rec, Vec3 axisInsertionForBridge)
    {
        if (axisInsertionForBridge.isNaN_Or_Infinity || axisInsertionForBridge.isZeroVector)
        {
            for (int i = 0; i < (rec.GetMeshData_Int("SubObject_Count") ?? 0); i++)
            {
                rec.ClearMeshData("SubObject_AxisInsertionForBridge_" + i);
            }
        }
        else
        {
            axisInsertionForBridge.Normalize();

            for (int i = 0; i < (rec.GetMeshData_Int("SubObject_Count") ?? 0); i++)
            {
                rec.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i, axisInsertionForBridge, true,
                    false);
            }
        }
    }

    public static void UpdateMetaDataAfterEditReconstructions(Reconstruction rec)
    {
        if (rec == null)
        {
            return;
        }
        
        GreenBody.RecapitulateMissingSubObjectCount(rec);
        // define conjoint direction in every subobject
        Vec3 dAxisInsertionForBridge = Vec3.Zero;
        for (int i = 0; i < (rec.GetMeshData_Int("SubObject_Count") ?? 0); i++)
        {
            var dAxis = rec.GetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i) ?? Vec3.NaN;
            if (!dAxis.isNaN_Or_Infinity && !dAxis.isZeroVector)
            {
                dAxisInsertionForBridge += dAxis;
            }
        }

        dAxisInsertionForBridge.Normalize();
        DefineAxisInsertionForBridge(rec, dAxisInsertionForBridge);

        if (rec != null)
        {
            if (!rec.NestingDataImportIsFromExocad)
            {
                // for STL + Oralscan --> add all guids and perhaps filenames to the subobjects
                if ((rec.GetMeshData_Int("SubObject_Count") ?? 0) > 0)
                {
                    string guid = rec.NestingConstructionGUID;
                    string filename = null;
                    if (rec.SaveFileNames == null || rec.SaveFileNames.Count == 0)
                    {
                        filename = Path.GetFileName(rec.FileName);    
                    } else if (rec.SaveFileNames.Count == 1)
                    {
                        filename = rec.SaveFileNames[0];
                    }

                    for (int i = 0; i < (rec.GetMeshData_Int("SubObject_Count") ?? 0); i++)
                    {
                        rec.SetMeshData_String("SubObject_NestingConstructionGUID_" + i, guid);
                        if (filename != null)
                        {
                            rec.SetMeshData_String("SubObject_SaveFileName_" + i, filename);
                        }

                        // however only keep existing load nesting matrices if not for that subobject...
                        int subObjectIdToGetNestingFrom = i == 0 ? 1 : i - 1;
                        Matrix4? mat =
                            rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i);
                        if (mat == null && subObjectIdToGetNestingFrom >= 0)
                        {
                            mat = rec.GetMeshData_Matrix4(
                                "SubObject_LoadNestingMatrix_" + subObjectIdToGetNestingFrom);
                        }

                        if (mat == null)
                        {
                            mat = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
                        }

                        if (mat != null)
                        {
                            // add subobject specific load nesting matrix
                            rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i,
                                mat);
                        }
                    }
                }
            }
        }
    }

    public static void PrepareEditReconstruction(Reconstruction rec)
    {
        if (rec == null)
        {
            return;
        }
        
        Matrix4? nestingMatrix =
            rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_0");
        if (nestingMatrix == null)
        {
            nestingMatrix = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
        }

        if (nestingMatrix == null)
        {
            rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix", Matrix4.Identity);
            nestingMatrix = Matrix4.Identity;
        }

        for (int i = 0; i < (rec.GetMeshData_Int("SubObject_Count") ?? 0); i++)
        {
            // old version - only keep nested matrix of main construction part - apply positional change to all parts
            rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i,
                nestingMatrix);
        }
    }

    /// <param name="in_iSubObjectIdOrMinusForNew">[in] old SubID or (-1) for new additional, [out] SubID</param>
    /// <param name="ElementIndexInBridgeIfKnow">bridge element index if known, otherwise automatic next</param>
    public static string AddNewOrUpdateExistingPreparationMarginToReconstruction(Reconstruction rec,
        List<Vec3> margin,
        string fname, ReconstructionType? recoTypeIfKnown, ToothPartType? tpTypeIfKnown,
        SurfaceType? stIfKnown,
        ref int in_iSubObjectIdOrMinusForNew, int? ElementIndexInBridgeIfKnow, Vec3 axisInsertionForBridge,
        int iOldExistingSubObjectIdToCopyMainInformationData = -1, bool projectCurveOntoMesh = true)
    {
        if (rec == null || rec.TriangleCount == 0 || margin == null || margin.Count <= 3)
        {
            return null;
        }

        KeyValuePair<int, bool>? isCamDrillHoleSurface = IsCAMDRILLTopOrBottomHOLECurveSurfaceType(stIfKnown);

        if (in_iSubObjectIdOrMinusForNew < 0)
        {
            // import meshes --> do not create extra part if we already have a mesh there
            if (rec.GetMeshData_Int("SubObject_Count") == 1)
            {
                var tmpSt = (SurfaceType?)rec.GetMeshData_Int("SubObject_SurfaceType_0");
                if (tmpSt == null || tmpSt == SurfaceType.NOTSET)
                {
                    tmpSt = (SurfaceType?)rec.GetMeshData_Int("SubObject_SurfaceType");
                }

                switch (tmpSt)
                {
                    case null or SurfaceType.NOTSET:
                    case SurfaceType.R_Wall_A or SurfaceType.R_Wall_B or SurfaceType.R_Wall_C
                        or SurfaceType.R_Wall_D:
                        in_iSubObjectIdOrMinusForNew = 0;
                        break;
                }
            }
        }

        int i;
        if (in_iSubObjectIdOrMinusForNew >= 0)
        {
            i = in_iSubObjectIdOrMinusForNew;
        }
        else
        {
            i = rec.GetMeshData_Int("SubObject_Count") ?? 0;
        }

        int iElementIndexInBridge = rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + i) ?? -1;
        if (iElementIndexInBridge <= 0 && ElementIndexInBridgeIfKnow != null && ElementIndexInBridgeIfKnow.Value >= 0)
        {
            iElementIndexInBridge = ElementIndexInBridgeIfKnow.Value;
        }

        if (iElementIndexInBridge <= 0 && isCamDrillHoleSurface != null)
        {
            var tmpDuo = IsCAMDRILLTopOrBottomHOLECurveSurfaceType(stIfKnown);
            iElementIndexInBridge = tmpDuo.Value.Key + AdditionalDrillHoleElementIndexInBridgeOffset;
        }

        if (iElementIndexInBridge < 0)
        {
            // define a new index
            iElementIndexInBridge = 0;
            List<int> indicesInUse = new List<int>();
            for (int j = 0; j < i; j++)
            {
                int? indexOfLowerSubObject = rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + j);
                if (indexOfLowerSubObject != null && !indicesInUse.Contains(indexOfLowerSubObject.Value))
                {
                    indicesInUse.Add(indexOfLowerSubObject.Value);
                }
            }

            if (indicesInUse.Count == 0)
            {
                // first bridge element
                iElementIndexInBridge = 1;
            }
            else
            {
                int maxBridgeElementIndex = indicesInUse.Max();
                iElementIndexInBridge = maxBridgeElementIndex + 1; // return new one

                for (int j = 1; j < maxBridgeElementIndex; j++)
                {
                    if (!indicesInUse.Contains(j))
                    {
                        // return unused one
                        iElementIndexInBridge = j;
                        break;
                    }
                }
            }
        }

        string reconstructionMarginKey = "MarginPreparation";
        FeatureLabel fLabel = FeatureLabel.NO_SECONDARY_RECONSTRUCTION | FeatureLabel.STRUCTURAL_ELEMENT;
        bool isImplantOrScrewMargin = false;
        if (isCamDrillHoleSurface != null)
        {
            var isCamDrillHoleSurfaceDuo = isCamDrillHoleSurface.Value;
            isImplantOrScrewMargin = true;
            reconstructionMarginKey = isCamDrillHoleSurfaceDuo.Value ? "MarginScrewOnTop" : "MarginScrewOnImplantGeometry";
            fLabel = 0;
            projectCurveOntoMesh = false;
            stIfKnown = SurfaceType.MarginScrewOnImplantGeometry;
        }
        else if (stIfKnown != null && stIfKnown != SurfaceType.NOTSET)
        {
            // edit previously existing subobject that already got its margin projected onto
            switch (stIfKnown.Value)
            {
                case SurfaceType.MarginImplantMargin:
                    isImplantOrScrewMargin = true;
                    reconstructionMarginKey = "MarginImplantGeometry";
                    fLabel = 0;
                    break;
                case SurfaceType.MarginScrewOnImplantGeometry:
                    isImplantOrScrewMargin = true;
                    reconstructionMarginKey = "MarginScrewOnImplantGeometry";
                    fLabel = 0;
                    break;
                case SurfaceType.MarginScrewOnTop:
                    isImplantOrScrewMargin = true;
                    reconstructionMarginKey = "MarginScrewOnTop";
                    fLabel = 0;
                    break;
                case SurfaceType.MarginEmergenceProfile:
                    isImplantOrScrewMargin = true;
                    reconstructionMarginKey = "MarginEmergenceProfile";
                    fLabel = FeatureLabel.STRUCTURAL_ELEMENT;
                    break;
            }
        }

        if (stIfKnown == SurfaceType.MarginOnStructuralElement && tpTypeIfKnown == null)
        {
            tpTypeIfKnown = ToothPartType.AbutmentStructure_FromMarginOnBottomSurface;
        }

        if (tpTypeIfKnown == ToothPartType.AbutmentStructure_FromMarginOnTopSurface
            || tpTypeIfKnown == ToothPartType.AbutmentStructure_FromMarginOnBottomSurface
            || stIfKnown == SurfaceType.MarginOnStructuralElement)
        {
            rec.SetMeshData_Int("SubObject_IsWaxupBottom_" + i, 1);
            if (stIfKnown == SurfaceType.MarginOnStructuralElement || stIfKnown == null || stIfKnown == SurfaceType.NOTSET)
            {
                // draw the margin also on the master model for manual finishline marking, 
                if (Config.ApplicationSettings.NestingSTLImportAllowWaxupSecondaryMapToPreparationMargin)
                {
                    stIfKnown = SurfaceType.PreparationMargin;
                }
                else
                {
                    stIfKnown = SurfaceType.MarginOnStructuralElement;
                }
            }
        }
        else
        {
            rec.ClearMeshData("SubObject_IsWaxupBottom_" + i);
        }
        
        string oldKey = "SubObject_" + reconstructionMarginKey + "_" + i;

        var pts = rec.GetMeshData_PointArray(oldKey);
        if (pts != null && pts.Count > 2)
        {
            try
            {
                var oldMargin = MeshWay.ProjectMeshCurveWithoutSubdivision(rec, pts, 1, true, true, true);
                if (oldMargin != null && oldMargin.Count > 2)
                {
                    oldMargin.SetFeatureLabels(0,
                        fLabel | FeatureLabel.NO_SECONDARY_RECONSTRUCTION |
                        FeatureLabel.STRUCTURAL_ELEMENT);
                    for (int j = 0; j < oldMargin.Count; j++)
                    {
                        Vertex v = oldMargin[j];
                        for (int n = v.TriangleCount, k = 0; k < n; k++)
                        {
                            var t = v.GetTriangleAt(k);
                            t.FeatureLowByte = 0;
                        }
                    }
                }
                else
                {
                    ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction clear oldMargin projection failed"), true);
                }
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction clear oldMargin projection exception", e), true);
                if(projectCurveOntoMesh)
                {
                    return null;
                }
            }
        }

        MeshWay newMargin = null;
        if (margin != null && margin.Count > 2)
        {
            try
            {
                newMargin = MeshWay.ProjectMeshCurveWithoutSubdivision(rec, margin, 1, true, true, true);
                if (newMargin == null || newMargin.Count <= 2)
                {
                    ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction new mesh way projection failed"), true);
                }
                
                if ((newMargin != null && newMargin.Count > 2) || !projectCurveOntoMesh)
                {
                    // only use data for the parameters if MarginProjectionMeshWay generation was successful

                    if (isImplantOrScrewMargin && stIfKnown != null)
                    {
                        // centerline orientation matters when creating the custom abutment connector
                        if (stIfKnown.Value == SurfaceType.MarginScrewOnImplantGeometry)
                        {
                            var dScrewDirectionEstimated = rec.GetMeshData_Direction("SubObject_ImplantScrewDirection_" + i, true);
                            if (dScrewDirectionEstimated == null || dScrewDirectionEstimated.Value.isNaN_Or_Infinity ||
                                dScrewDirectionEstimated.Value.isZeroVector)
                            {
                                // if there is an implant on the bridge element the axis direction matters that was originally determined beforehand
                                int o;
                                for (o = 0; o < (rec.GetMeshData_Int("SubObject_Count") ?? 0); o++)
                                {
                                    if (rec.GetMeshData_Int("SubObject_ElementIndexInBridge_" + o) == iElementIndexInBridge &&
                                        rec.GetMeshData_Int("SubObject_SurfaceType_" + o) == (int)SurfaceType.MarginImplantMargin)
                                    {
                                        dScrewDirectionEstimated = rec.GetMeshData_Direction("SubObject_AxisInsertion_" + o, true);
                                        if (dScrewDirectionEstimated == null || dScrewDirectionEstimated.Value.isNaN_Or_Infinity ||
                                            dScrewDirectionEstimated.Value.isZeroVector)
                                        {
                                            dScrewDirectionEstimated = rec.GetMeshData_Direction("SubObject_AxisO_" + o, true);
                                        }

                                        if (!(dScrewDirectionEstimated == null || dScrewDirectionEstimated.Value.isNaN_Or_Infinity ||
                                              dScrewDirectionEstimated.Value.isZeroVector))
                                        {
                                            break;
                                        }
                                    }
                                }

                                // screw channel direction might be overwritten with the value of the corresponing implant if we are able to do so
                                if (dScrewDirectionEstimated != null && !dScrewDirectionEstimated.Value.isNaN_Or_Infinity &&
                                    !dScrewDirectionEstimated.Value.isZeroVector &&
                                    (rec.GetMeshData_Int("SubObject_ImplantScrewEstimated_" + i) ?? 0) <= 0)
                                {
                                    // keep value
                                }
                                else
                                {
                                    if (isCamDrillHoleSurface != null)
                                    {
                                        // determine from margin screw on top or screw on implant margins or estimate a new direction
                                        var mPointsScrewOnTop = reconstructionMarginKey.Contains(("MarginScrewOnTop")) ? newMargin : MeshWay.ProjectMeshCurveWithoutSubdivision(rec,
                                            rec.GetMeshData_PointArray("SubObject_" + "MarginScrewOnTop" + "_" + i),
                                            1, true, true, true);
                                        var mPointsScrewOnImplantGeometry = reconstructionMarginKey.Contains(("MarginScrewOnImplantGeometry")) ? newMargin : MeshWay.ProjectMeshCurveWithoutSubdivision(rec,
                                            rec.GetMeshData_PointArray("SubObject_" + "MarginScrewOnImplantGeometry" + "_" + i),
                                            1, true, true, true);

                                        if (mPointsScrewOnTop != null && mPointsScrewOnImplantGeometry != null)
                                        {
                                            dScrewDirectionEstimated = GreenBody.EstimateScrewChannelDirection(rec,
                                                axisInsertionForBridge, mPointsScrewOnTop, mPointsScrewOnImplantGeometry);
                                            if (dScrewDirectionEstimated != null &&
                                                !dScrewDirectionEstimated.Value.isNaN_Or_Infinity
                                                && !dScrewDirectionEstimated.Value.isZeroVector)
                                            {
                                                rec.SetMeshData_Int(
                                                    "SubObject_ImplantScrewEstimated_" + i, 2);
                                            }
                                        }
                                    }

                                    if (dScrewDirectionEstimated == null ||
                                        dScrewDirectionEstimated.Value.isNaN_Or_Infinity ||
                                        dScrewDirectionEstimated.Value.isZeroVector)
                                    {
                                        dScrewDirectionEstimated = GreenBody.EstimateScrewChannelDirection(rec,
                                            axisInsertionForBridge, newMargin);
                                        if (dScrewDirectionEstimated != null &&
                                            !dScrewDirectionEstimated.Value.isNaN_Or_Infinity
                                            && !dScrewDirectionEstimated.Value.isZeroVector)
                                        {
                                            rec.SetMeshData_Int(
                                                "SubObject_ImplantScrewEstimated_" + i, 1);
                                        }
                                    }
                                }

                                // save or let default
                                if (dScrewDirectionEstimated != null &&
                                    !dScrewDirectionEstimated.Value.isNaN_Or_Infinity &&
                                    !dScrewDirectionEstimated.Value.isZeroVector)
                                {
                                    rec.SetMeshData_Direction("SubObject_ImplantScrewDirection_" + i,
                                        dScrewDirectionEstimated.Value, true, true);
                                    rec.SetMeshData_Direction("SubObject_AxisO_" + i, dScrewDirectionEstimated.Value, true,
                                        true);
                                }
                                else
                                {
                                    if (isCamDrillHoleSurface == null)
                                    {
                                        throw new NestingDataImportException("Imported Implant Margin or Screw Channel Margin seems very wrong");
                                    }
                                }
                            }
                        }
                        else if (stIfKnown.Value == SurfaceType.MarginImplantMargin)
                        {
                            var bba = (newMargin != null ? newMargin.CalculateBoundingBoxO() : OBox3.EmptyBox);
                            var dlens = bba.AxisLengths * 2;
                            int im = dlens.MinCoord;
                            if (dlens[im] < 0.5 && dlens[(im + 1) % 3] > 1 && dlens[(im + 2) % 3] > 1)
                            {
                                var dNormal = bba.GetAxis((im + 1) % 3);
                                dNormal = dNormal.Cross(bba.GetAxis((im + 2) % 3));
                                var dNormalN = dNormal.GetNormalized();
                                if (dNormalN.z < 0)
                                {
                                    dNormalN = -dNormalN;
                                }

                                rec.SetMeshData_Direction("SubObject_AxisO_" + i, dNormalN, true,
                                    false);
                                rec.SetMeshData_Direction("SubObject_AxisInsertion_" + i, dNormalN, true,
                                    false);
                            }
                            else
                            {
                                throw new NestingDataImportException("Imported Implant Margin seems very wrong");
                            }
                        }
                    }

                    // use new projected margin lines
                    if (newMargin != null)
                    {
                        newMargin.SetFeatureLabels(fLabel, 0);
                        for (int j = 0; j < newMargin.Count; j++)
                        {
                            Vertex v = newMargin[j];
                            for (int n = v.TriangleCount, k = 0; k < n; k++)
                            {
                                var t = v.GetTriangleAt(k);
                                t.FeatureLowByte = (byte)iElementIndexInBridge;
                            }
                        }
                    }
                }
                else
                {
                    // fail
                    return null;
                }
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(new Exception("AddNewOrUpdateExistingPreparationMarginToReconstruction new mesh way projection crashed", e), true);
                return null;
            }
        }

        var subObjectName = rec.GetMeshData_String("SubObject_Name_" + i);
        if (string.IsNullOrEmpty(subObjectName) &&
            iOldExistingSubObjectIdToCopyMainInformationData >= 0)
        {
            subObjectName = rec.GetMeshData_String("SubObject_Name_" + iOldExistingSubObjectIdToCopyMainInformationData);
        }

        if (string.IsNullOrEmpty(subObjectName))
        {
            subObjectName = rec.GetMeshData_String("SubObject_Name");
        }

        if (string.IsNullOrEmpty(subObjectName))
        {
            if (recoTypeIfKnown != null)
            {
                rec.SetMeshData_String("SubObject_Name_" + i, "UserDefined_" + recoTypeIfKnown);
            }
        }
        else
        {
            rec.SetMeshData_String("SubObject_Name_" + i, subObjectName);
        }

        var nested = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i);
        if (nested == null && iOldExistingSubObjectIdToCopyMainInformationData >= 0)
        {
            nested = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix_" +
                                             iOldExistingSubObjectIdToCopyMainInformationData);
        }

        if (nested == null)
        {
            nested = rec.GetMeshData_Matrix4("SubObject_LoadNestingMatrix");
        }

        if (nested != null)
        {
            rec.SetMeshData_Matrix4("SubObject_LoadNestingMatrix_" + i, nested);
        }

        var tpt = rec.GetMeshData_String("SubObject_TypeString_" + i);
        if (string.IsNullOrEmpty(tpt) && iOldExistingSubObjectIdToCopyMainInformationData >= 0)
        {
            tpt = rec.GetMeshData_String("SubObject_TypeString_" + iOldExistingSubObjectIdToCopyMainInformationData);
        }

        if (!string.IsNullOrEmpty(tpt))
        {
            rec.SetMeshData_String("SubObject_TypeString_" + i, tpt);
        }

        // write margin
        rec.SetMeshData_PointArray(oldKey, margin, false);

        var previousST = rec.GetMeshData_Int("SubObject_SurfaceType_" + i);
        
        // overwrite only if cannot find earlier surface type - in which case result would always be the last attempt :(
        if (previousST == null || 
            (stIfKnown != null && stIfKnown != SurfaceType.NOTSET))
        {
            // make sure subdivision and manever operations that depend on surface type know what type of horseshoe reconstruction this is
            rec.SetMeshData_Int("SubObject_SurfaceType_" + i, stIfKnown != null && stIfKnown != SurfaceType.NOTSET ? (int)stIfKnown.Value : (int)SurfaceType.PreparationMargin);
        }

        var bbox = new OBox3(margin);
        var center = bbox.Center;

        SetPreparationMarginType(rec, i, recoTypeIfKnown ?? 0, tpTypeIfKnown);
        rec.SetMeshData_Point("SubObject_CenterOfBottom_" + i, center);
        rec.SetMeshData_Point("SubObject_CenterOfGravity_" + i, center); // okay, we will take the center for now
        rec.SetMeshData_OBox3("SubObject_OBox_" + i, bbox);

        rec.SetMeshData_Int("SubObject_ElementIndexInBridge_" + i, iElementIndexInBridge);
        rec.SetMeshData_String("SubObject_DataImportType_" + i, "UserDetectedMargin");
        rec.SetMeshData_Int("SubObject_Count", Math.Max(i + 1 , rec.GetMeshData_Int("SubObject_Count") ?? 0));
        rec.SetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i, axisInsertionForBridge, true, false);
        if (isCamDrillHoleSurface != null)
        {
            rec.SetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + i, 1);
        }

        in_iSubObjectIdOrMinusForNew = i;

        return reconstructionMarginKey;
    }
    
    public static void SetPreparationMarginType(Reconstruction rec, int iSubObject, ReconstructionType? recoTypeIfKnown, ToothPartType? tpTypeIfKnown)
    {
        if (rec == null)
        {
            return;
        }

        if (tpTypeIfKnown == null && recoTypeIfKnown != null)
        {
            var recoType = recoTypeIfKnown.Value;
            if (ReconstructionTypeCollection.Inlays.Contains(recoType))
            {
                tpTypeIfKnown = ToothPartType.Inlay;
            }
            else if (ReconstructionTypeCollection.Overpress.Contains(recoType))
            {
                tpTypeIfKnown = ToothPartType.Overpress;
            }
            else if (ReconstructionTypeCollection.Telescopes.Contains(recoType))
            {
                tpTypeIfKnown = ToothPartType.Telescope;
            }
            else if (recoType == ReconstructionType._MISC_Tooth_NaturalTooth ||
                     recoType == ReconstructionType._MISC_Tooth_NaturalToothReduced ||
                     recoType == ReconstructionType.Abdruckstift_oben)
            {
                tpTypeIfKnown = ToothPartType.PermanentIndividuallyCreatedAbutment;
            }
        }

        rec.SetMeshData_String("SubObject_TypeString_" + iSubObject,
            (tpTypeIfKnown ?? ToothPartType.Unknown).ToString());

        var recoTypeToSet = recoTypeIfKnown ?? 0;
        rec.SetMeshData_String("SubObject_ReconstructionTypeString_" + iSubObject, recoTypeToSet.ToString());
        rec.SetMeshData_Int("SubObject_ReconstructionType_" + iSubObject, (int)recoTypeToSet);
    }

    public static KeyValuePair<int, bool>? IsCAMDRILLTopOrBottomHOLECurveSurfaceType(SurfaceType? st)
    {
        if (st == null)
        {
            return null;
        }

        if (((int)st) >= 13500 && ((int)st) <= 13600)
        {
            return new KeyValuePair<int, bool>((int)st - 13500, false);
        }

        if (((int)st) >= 13000 && ((int)st) <= 13100)
        {
            return new KeyValuePair<int, bool>((int)st - 13000, true);
        }

        return null;
    }
}
