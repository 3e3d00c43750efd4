using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalConfig;
using welnodor.Maintenance;

using System.Windows;
using System.Windows.Controls;
using DentalNesting.Properties;
using MaterialBlockLibrary;
using System.IO;


namespace DentalNesting 
{
    public partial class Nesting : IDisposable
    {
        #region Public Member Functions

        public bool WriteNesting(string fileName)
        {
            if(fileName == null || fileName.Length < 3)
            {
                return false;
            }
            DAccessCheckTimer();

            try
            {
                string folderName = System.IO.Path.GetDirectoryName(fileName);

                if (!System.IO.Directory.Exists(folderName))
                {
                    throw new System.IO.DirectoryNotFoundException(folderName);
                }

                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
            }
            catch(Exception e)
            {
                ErrorReporting.HandleException(new Exception("Unable to access file name: " + fileName, e), false);
                return false;
            }

            try
            {
#if !DEBUG
                using (new HourGlassHolder())
#endif
                {
                    using (new MaterialBlockLibrary.FileSystemMaterialBlockWriteLock(fileName, "WriteNesting", false))
                    {
                        ApplyTransformationToAllMeshes();

                        List<ViewerObject> objects = this.AllObjects;

                        if (objects == null || objects.Count == 0)
                            throw new Exception("WriteNesting called for EmptyNesting");

                        //is there one oder more material blocks?
                        //yes, there will be merging, so we clear all mesh changes before merging
                        for (int i = 0; i < objects.Count; i++)
                        {
                            objects[i].ProcessMeshChangedEvents(true); //this also sets all static markers
                        }
                        for (int i = 0; i < objects.Count; i++)
                        {
                            if (objects[i] is MaterialBlockBorderDummy)
                            {
                                objects.RemoveAt(i);
                                i--;
                                continue;
                            }
                        }
                        if (MaterialBlock != null)
                        {
                            if (MaterialBlockBeforeFirstStampOut != null && MaterialBlock != MaterialBlockBeforeFirstStampOut && MaterialBlock.TriangleCount > 0 && MaterialBlockBeforeFirstStampOut.TriangleCount > 0)
                            {
                                string beforeStampOutFileName = MaterialBlockBeforeFirstStampOut.FileName;
                                if (beforeStampOutFileName == null || beforeStampOutFileName == "" || !File.Exists(beforeStampOutFileName) || ArePathsEqual(beforeStampOutFileName, fileName))
								{
                                    string beforeStampOutFileNameNew = fileName + ".beforeStampOut" + ApplicationSettings.NestingDefaultMaterialBlockFileNameExtension;

                                    if (MaterialBlockBeforeFirstStampOut.SaveToFile(MeshFileFormat.STL, beforeStampOutFileNameNew) == RetVal.OK)
                                    {
                                        MaterialBlock.FileNameBeforeStampOut = beforeStampOutFileNameNew;
                                    }
                                }
                            }

                            var desc = MaterialBlock.MaterialDescriptorInstance;
                            if (desc != null && desc.TransponderCollider != null && desc.TransponderCollider != "")
                            {
                                //double check, to ensure the transponder collider keeps deactivated, if disabled
                                MaterialBlock._TransponderColliderActiveDuringLastWriting = this.TransponderColliderActive;
                            }
                            else
                            {
                                MaterialBlock._TransponderColliderActiveDuringLastWriting = null;
                            }

                            MaterialBlock.UpdateReconstructionMetaDataBeforeWriting(0 /*MaterialBlock always gets 0 */);
                            if (MaterialBlockBorderDummyTop != null)
                            {
                                MaterialBlockBorderDummyTop.UpdateReconstructionMetaDataBeforeWriting(0);
                            }
                        }

                        List<ViewerObject> distanceMarkers = new List<ViewerObject>();

                        int currentReconstructionID = 1; //the first = MaterialBlock gets 0, when writing nesting
                        //set reconstructionIDs
                        for (int i = 0; i < Reconstructions.Count; i++)
                        {
                            Reconstruction r = Reconstructions[i];
                            if (r is Stabilizer)
                                continue;

                            r.UpdateReconstructionMetaDataBeforeWriting(currentReconstructionID);
                            currentReconstructionID++;
                        }
                        for (int i = 0; i < Stabilizers.Count; i++)
                        {
                            Stabilizer s = Stabilizers[i];

                            Reconstruction r = s.Reconstruction;
                            if(s == null || s.IsDisposedViewerObject || s.TriangleCount == 0
                                || r == null
                                || r.TriangleCount == 0
                                || r.Stabilizer != s // avoids, setting of bean stabilizer for apex removed
                                || r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0
                                )
                            {
                                s.UpdateReconstructionMetaDataBeforeWriting(-1);
                            }
                            else
                            {
                                s.UpdateReconstructionMetaDataBeforeWriting(currentReconstructionID);
                                currentReconstructionID++;
                            }   
                        }

                        foreach (Reconstruction r in Reconstructions)
                        {
                            if (r.IsPartOfLastWrittenNestingFile)
                            {
                                r.UpdateDistanceMarkerState(false); //in case removeDistanceMark = true, next line will have no effect
                                if (r.DistanceMarker != null)
                                {
                                    distanceMarkers.Add(r.DistanceMarker);
                                }
                            }
                        }

                        if (Supports != null)
                        {
                            for (int i = 0; i < Supports.Count; i++)
                            {
                                Support s = Supports[i];
                                if (s.FromReconstruction == null || s.FromReconstruction.TriangleCount == 0
                                    || s.FromReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0
                                    || s.ToReconstruction == null || s.ToReconstruction.TriangleCount == 0
                                    || s.ToReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0) //Tooth removed
                                {
                                    s.UpdateReconstructionMetaDataBeforeWriting(-1, -1, -1);
                                }
                                else
                                {
                                    s.UpdateReconstructionMetaDataBeforeWriting(currentReconstructionID, s.FromReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile, s.ToReconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile);
                                    currentReconstructionID++;
                                }
                            }
                        }
                        
                        //single stls for merging
                        RetVal res=RetVal.UNKNOWN_ERROR;
                        
                        try
                        {
                            #region MergeNestingParts 
                                #region Save to OBJ/DentalNestingXML/stlSeparate
                                bool exportAsNestingXML = fileName.ToLowerInvariant().EndsWith(".dentalNestingXML".ToLowerInvariant());
                                if (exportAsNestingXML || fileName.ToLowerInvariant().EndsWith(".stlSeparate".ToLowerInvariant()))
                                {
                                    //resort support/stabilizer for NestingFileXML:
                                    // tooth0, support0_stab0, support1_stab1, tooth1 ...

                                    List<Reconstruction> assignedReconstructions = new List<Reconstruction>();
                                    List<Support> nestingXmlSupports = new List<Support>();
                                    
                                    int loop = 0;
                                    for (; ; )
                                    {
                                        loop++;
                                        
                                        List<Reconstruction> reconstructionsPart = new List<Reconstruction>();
                                        foreach (Reconstruction r in this.m_Reconstructions)
                                        {
                                            if (r.TriangleCount == 0
                                                || assignedReconstructions.Contains(r)
                                                || r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0
                                                || r is MaterialBlockBorderDummy
                                                || r.IsConfidential)
                                                continue;

                                            reconstructionsPart.Add(r);
                                            assignedReconstructions.Add(r);
                                            break;
                                        }

                                        string shortFileName_withoutExt
                                                = Path.GetDirectoryName(fileName) + "\\"
                                                + Path.GetFileNameWithoutExtension(fileName);

                                        string shortFileName_AllToothNames = "";
                                        List<Support> supportsPart = new List<Support>();

                                        for (int i = 0; i < reconstructionsPart.Count; i++)
                                        {
                                            Reconstruction r = reconstructionsPart[i];

                                            r.ApplyTransformationToMesh();

                                            string shortFileName = "";
                                            if (r.SaveFileNames != null && r.SaveFileNames.Count >0)
                                            {
                                                foreach (string saveFileName in r.SaveFileNames)
                                                {
                                                    try
                                                    {
                                                        if (shortFileName != "")
                                                            shortFileName += "_";
                                                        shortFileName += Path.GetFileNameWithoutExtension(saveFileName);
                                                    }
                                                    catch (Exception) { }
                                                }
                                            }
                                            else
                                            {
                                                shortFileName = r.GetMeshData_String("SubObject_LoadToNestingFileName");
                                                if (shortFileName == null || shortFileName == "")
                                                    shortFileName = r.GetMeshData_String("SubObject_LoadToNestingFileName_0");
                                                if (shortFileName == null || shortFileName == "")
                                                    shortFileName = r.GetMeshData_String("SubObject_NestingQueueFileName");
                                                if (shortFileName == null || shortFileName == "")
                                                    shortFileName = r.GetMeshData_String("SubObject_NestingQueueFileName_0");
                                                if (shortFileName == null || shortFileName == "")
                                                {
                                                    shortFileName = r.FileName;
                                                    if (shortFileName == null || shortFileName == "") //MaterialBlock
                                                        shortFileName = "";
                                                }
                                            }
                                            try
                                            {
                                                if (shortFileName_AllToothNames.Length > 0)
                                                    shortFileName_AllToothNames += "_";
                                                shortFileName_AllToothNames += Path.GetFileNameWithoutExtension(shortFileName);
                                            }
                                            catch (Exception) { }

                                            

                                            foreach (Support s in r.Supports)
                                            {
                                                if (s.TriangleCount == 0)
                                                    continue;

                                                Reconstruction otherReconstruction = null;
                                                if (s.FromReconstruction == r)
                                                {
                                                    otherReconstruction = s.ToReconstruction;
                                                }
                                                else if (s.ToReconstruction == r)
                                                {
                                                    otherReconstruction = s.FromReconstruction;
                                                }
                                                else
                                                    continue;

                                                if (!supportsPart.Contains(s))
                                                    supportsPart.Add(s);

                                                if (otherReconstruction != null
                                                    && !(otherReconstruction is MaterialBlock)
                                                    && !assignedReconstructions.Contains(otherReconstruction)
                                                    && !(otherReconstruction is MaterialBlockBorderDummy))
                                                {
                                                    assignedReconstructions.Add(otherReconstruction);
                                                    reconstructionsPart.Add(otherReconstruction);
                                                }
                                            }
                                        }
                                        shortFileName_AllToothNames = shortFileName_AllToothNames.Length > 200 ? shortFileName_AllToothNames.Substring(0, 200) : shortFileName_AllToothNames;//some milling controllers cant handle long file names
                                        shortFileName_AllToothNames = shortFileName_withoutExt + "_" + shortFileName_AllToothNames + ".stl";
                                        
                                        if (reconstructionsPart.Count == 0)
                                            break;

                                        //merge
                                        List<ViewerObject> viewerObjectsPart = new List<ViewerObject>();
                                        foreach(Support s in supportsPart)
                                        {
                                            viewerObjectsPart.Add(s);
                                        }
                                        foreach (Reconstruction r in reconstructionsPart)
                                        {
                                            viewerObjectsPart.Add(r);
                                        }

                                        var greenBodyPart = GreenBody.MergeNestingParts(viewerObjectsPart, false);
                                        if (greenBodyPart == null || greenBodyPart.TriangleCount == 0)
                                            return false;

                                        using (greenBodyPart)
                                        {
                                            res = greenBodyPart.SaveToFile(MeshFileFormat.STL, shortFileName_AllToothNames);
                                            if (res == RetVal.FILE_ACCESS_ERROR)
                                            {
                                                shortFileName_AllToothNames = fileName+"_"+loop.ToString()+".stl";
                                                res = greenBodyPart.SaveToFile(MeshFileFormat.STL, shortFileName_AllToothNames);
                                            }
                                            
                                            if (res == RetVal.OK)
                                            {
                                                //create thumbnail, remove contact point spheres
                                                MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(true, true, shortFileName_AllToothNames, true, false, greenBodyPart, distanceMarkers);

                                                if (exportAsNestingXML)
                                                {
                                                    nestingXmlSupports.AddRange(supportsPart);
                                                    NestingInfoXML.NestingInfo ni = NestingInfoXML.NestingInfo.Generate(this, MaterialBlock, assignedReconstructions, nestingXmlSupports);
                                                    if (ni != null)
                                                    {
                                                        try
                                                        {
                                                            var serializer = DentalConfig.ConfigBase.GetXmlSerializer(ni.GetType());
                                                            using (var writer = new System.IO.StreamWriter(fileName))
                                                            {
                                                                serializer.Serialize(writer, ni);
                                                            }
                                                        }
                                                        catch(Exception e)
                                                        {
                                                            ErrorReporting.HandleException(e);
                                                        }
                                                    }

                                                }
                                               
                                                if (m_MaterialBlock != null && m_MaterialBlock.TriangleCount > 0 )
                                                {
                                                    string mbFileName = shortFileName_AllToothNames + "_" + "MaterialBlock" + ".obj";
                                                    res = m_MaterialBlock.SaveToFile(MeshFileFormat.STL, mbFileName);
                                                    if (res != RetVal.OK)
                                                        throw new FileFormatException("WriteNestingFailed:" + res.ToString());

                                                    MaterialBlockLibraryEntry.CreateThumbnail(true, true, mbFileName, true, false, m_MaterialBlock);
                                                }
                                            }
                                            else
                                                throw new FileFormatException("WriteNestingFailed:" + res.ToString());
                                        }

                                    }
                                }
                                #endregion
                                #region Saving to OBJ
                                else
                                {
                                    bool isMBBeforeSORemoved = false;
                                    ViewerObject materialBlockBeforeStampOutFake = null;
                                    if(MaterialBlockBeforeFirstStampOut != null 
                                        && MaterialBlockBeforeFirstStampOut != this.MaterialBlock
                                        && MaterialBlockBeforeFirstStampOut.TriangleCount > 0
                                        && objects.Contains(this.MaterialBlock))
									{
                                        objects.Remove(this.MaterialBlock);
                                        materialBlockBeforeStampOutFake = new ViewerObject(this.MaterialBlock.Viewer);
                                        materialBlockBeforeStampOutFake.SetMeshFrom(MaterialBlockBeforeFirstStampOut, true, true);
                                        materialBlockBeforeStampOutFake.SetMeshData_FromMesh(this.MaterialBlock, true);

                                        objects.Insert(0, materialBlockBeforeStampOutFake);

                                        isMBBeforeSORemoved = true;
                                    }

                                    //merge to one object
                                    ViewerObject greenBody=null;
                                    try
                                    {
                                        greenBody = GreenBody.MergeNestingParts(objects, false);
                                    }
                                    finally
                                    {
                                        if (isMBBeforeSORemoved)
										{
                                            objects.Remove(materialBlockBeforeStampOutFake);
                                            objects.Insert(0, this.MaterialBlock);
                                        }
                                        if (materialBlockBeforeStampOutFake != null)
                                        {
                                            materialBlockBeforeStampOutFake.Dispose();
                                            materialBlockBeforeStampOutFake = null;
                                        }
                                    }
                                    if (greenBody == null || greenBody.TriangleCount == 0)
                                        return false;
                                    using (greenBody)
                                    {
                                        greenBody.ResetMeshDeformationWeights(0);
                                        if (DefaultNestingParameters[NestingParam.WriteUndercutAngles] == 1)
                                        {
                                            //removed, because it doesnt work correctly for closed holes, OBJ can only store open holes correctly
                                            ExoMessageBox.Show("NestingParam.WriteUndercutAngles is no longer supported. please disable it in nestingparams.xml");
                                        }
                                        res = greenBody.SaveToFile(MeshFileFormat.STL, fileName);
                                        
                                        //create thumbnail, remove contact point spheres
                                        MaterialBlockLibraryEntry.CreateThumbnailWithRemoveDistanceMarks(true, true, fileName, true, false, greenBody, distanceMarkers);
                                    }
                                    if(res != RetVal.OK)
                                        return false;
                                }
                                #endregion   
                            if (res != RetVal.OK)
                                throw new FileFormatException("WriteNestingFailed:" + res.ToString());
                            #endregion
                        }  
                        catch (Exception e)
                        {
                            try
                            {
                                if(File.Exists(fileName))
                                    File.Delete(fileName);
                            }
                            catch(Exception)
                            {                            }
                            ErrorReporting.HandleException(new Exception("MergeNestingParts failed", e), true);
                            return false;
                        }
                        
                        ClearCNCCollisionMarkers();
                        
                        NestingForceActivateWrittenStatus(fileName);

                        if (MaterialBlock != null)
                            MaterialBlock.FileName = fileName;

                        welnodor.Maintenance.ExoAppInfo.StatisticsLogUsage("Nesting.WriteNesting");

                        if (ApplicationSettings.NestingContentDocumentation == 1)
                        {
                            NestingContentDocument.WriteNestingDocs(this);
                        }
                        return true;
                    }
                }
            }
            catch (FileSystemMaterialBlockWriteLockFailedException e)
            {
                if (e.InnerException != null
                    && e.InnerException is PathTooLongException)
                {
                    ErrorReporting.HandleException(new Exception("WriteNesting: PathTooLongException occurred while writing nesting to file: " + fileName, e), false);
                }
                else
                {
                    ErrorReporting.HandleException(new Exception("WriteNestingLockFailed", e), false);
                }

                return false;
            }
        }
        #region Freeforming Settings

        public void SetFreeformSettingsDefault()
        {
            SetFreeformSettingsMoveAndRotate();
        }

        public void SetFreeformSettingsMove()
        {
            if (m_scene == null || m_scene.IsDisposed
                || m_Reconstructions == null || IsTemporaryHiddenNesting)
                return;

            FreeformSettings fs = FreeformSettings.GetDefaultSettings();
            fs.type = FreeformType.FreeformCanMoveAnyDirection;
            fs.Direction = new Vec3(0, 0, 1);
            fs.DirectionType = (RestrictPositioningToZ ? FreeformDirectionType.FreeformTranslationOfXYAxisAboutPointDirectionY : FreeformDirectionType.FreeformNormal);
            fs.CenterPointType = FreeformCenterPointType.FreeformCenterPointEyePointNormal;
            m_scene.FreeformSettings = fs;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;
            foreach (Reconstruction r in m_Reconstructions)
            {
                if (r is FixedReconstructions || r.IsPositionFixed)
                    r.IsMouseCollider = MouseColliderState.Active;

                r.UpdateVisualizers();
            }
            UpdateFreeformFlags();
        }

        public void SetFreeformSettingsMoveAndRotate()
        {
            if (m_scene == null || m_scene.IsDisposed
                || m_Reconstructions == null || IsTemporaryHiddenNesting)
                return;


            FreeformSettings fs = FreeformSettings.GetDefaultSettings();
            fs.type = FreeformType.FreeformCanMoveFormAndRotateAnyDirection;
            fs.Direction = new Vec3(0, 0, 1);
            fs.DirectionType = (RestrictPositioningToZ ? FreeformDirectionType.FreeformTranslationOfXYAxisAboutPointDirectionY : FreeformDirectionType.FreeformNormal);
            fs.CenterPointType = FreeformCenterPointType.FreeformCenterPointEyePointNormal;
            m_scene.FreeformSettings = fs;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;
            foreach (Reconstruction r in m_Reconstructions)
            {
                if (r is FixedReconstructions || r.IsPositionFixed)
                    r.IsMouseCollider = MouseColliderState.Active;

                r.UpdateVisualizers();
            }
            UpdateFreeformFlags();
        }

        public void SetFreeformSettingsForSupports()
        {
            if (m_scene == null || m_scene.IsDisposed
                || m_Reconstructions == null || IsTemporaryHiddenNesting)
                return;

            FreeformSettings fs = FreeformSettings.GetDefaultSettings();
            fs.type = FreeformType.FreeformCanMoveOnlyAsSurfaceAttachedObject;
            fs.Direction = new Vec3(0, 0, 0);
            fs.DirectionType = FreeformDirectionType.FreeformNormal;
            fs.CenterPointType = FreeformCenterPointType.FreeformCenterPointEyePointNormal;
            m_scene.FreeformSettings = fs;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;

            foreach (Reconstruction r in m_Reconstructions)
            {
                if (r is FixedReconstructions || r.IsPositionFixed)
                    r.IsMouseCollider = MouseColliderState.Active;
                r.FreeformingAllowed = false;
                r.UpdateVisualizers();
            }

            foreach (Support s in m_Supports)
            {
                s.UpdateFreeformFlag();
                s.OnMeshChanged -= supportFreeform_OnMeshChanged;
                s.OnMeshChanged += supportFreeform_OnMeshChanged;
            }
        }

        public void SetFreeformSettingsForHolderClampOpenAreaDefinitions()
        {
            SetFreeformSettingsNone();

            if (m_scene == null || m_scene.IsDisposed
                || m_Reconstructions == null || IsTemporaryHiddenNesting)
                return;

            FreeformSettings fs = FreeformSettings.GetDefaultSettings();
            fs.type = FreeformType.FreeformCanMoveAnyDirection;
            fs.Direction = new Vec3(0, 0, 0);
            fs.DirectionType = FreeformDirectionType.FreeformNormal;
            fs.CenterPointType = FreeformCenterPointType.FreeformCenterPointEyePointNormal;
            m_scene.FreeformSettings = fs;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;

            foreach (Reconstruction r in m_Reconstructions)
            {
                r.IsMouseCollider = MouseColliderState.Visual;
                r.FreeformingAllowed = false;
                r.UpdateVisualizers();
                if (r.HolderClampOpenAreaDefinitionUsedInReconstruction)
                {
                    r.HolderClampOpenArea_ShowUIElements();
                }
                else
                {
                    r.HolderClampOpenArea_HideUIElements();
                }
            }
            
            foreach (Support s in m_Supports)
            {
                s.UpdateFreeformFlag();
            }
        }


        private void supportFreeform_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
        {
            Support s = objThatChanged as Support;
            if (s == null)
                return;
            if (IsTemporaryHiddenNesting)
                return;

            NestingGUIMode saveGUIMode = this.NestingGUIMode;

            if ((s.GetMeshData_Int("ViewerFreeformingChangedThisSupport") ?? 0) != 0)
            {
                if (MeshCoordinateSystemTransformationChanged)
                    NestingInvalidateWrittenStatus(false, false);
                
                if (System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None 
                    && this.Scene.FreeformObjectsCurrentlyActive.Count > 0
                    && NestingGUIMode != NestingGUIMode.None
                    && saveGUIMode != NestingGUIMode.ArrangeObjects)
                {
                    sendLaterAgainPlease = true;
                    this.Scene.IdleMode = false;
                    this.Scene.EnforceDrawSoon();
                    return;
                }


                s.SetMeshData_Int("ViewerFreeformingChangedThisSupport", null);
                s.DisconnectAfterMillingSetFromNestingSettings(true, true);
                s.DiameterSetFromNestingSettings();
                s.DiameterMinimumAllowed = this.GetNestingParameterOrDefault(NestingParam.SupportDiameterMinimum);
                s.Update(false);
                this.Scene.EnforceDrawSoon();
            }
            return;
        }

        public void UpdateFreeformFlags()
        {
            if (m_scene == null || m_scene.IsDisposed
                || m_Reconstructions == null || IsTemporaryHiddenNesting)
                return;

            foreach (Reconstruction r in m_Reconstructions)
            {
                r.UpdateFreeformFlag();
            }
            foreach (Support s in m_Supports)
            {
                s.UpdateFreeformFlag();
            }
        }
        
        public void SetFreeformSettingsNone()
        {
            if (m_scene == null || m_scene.IsDisposed || IsTemporaryHiddenNesting)
                return;

            m_scene.FreeformButtons = ViewerMouseButtons.None;
            if (m_Reconstructions == null)
                return;

            foreach (Reconstruction r in m_Reconstructions)
            {
                r.IsMouseCollider = MouseColliderState.Visual;
                r.UpdateVisualizers();
            }
            UpdateFreeformFlags();
        }

        public bool InPremillAbutmentMode
        {
            get
            {
                return MaterialBlock != null 
                    && PreformPlacementUsed
                    && MaterialBlock.MaterialDescriptor != null
                    && MaterialBlock.IsPremillAbutment;
            }
        }

        public bool PreformPlacementUsed
        {
            get
            {
                return MaterialBlock != null && MaterialBlock.PreformPlacementUsed;
            }
        }

        public bool PreformPlacementRequiresSupport
        {
            get
            {
                if (PreformPlacementUsed == false
                    || this.MaterialBlock == null)
                    return false;

                var materialBlockDesc = MaterialBlock.MaterialDescriptorInstance;
                if (materialBlockDesc == null)
                {
                    materialBlockDesc = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialBlock.MaterialDescriptor);
                    if (materialBlockDesc == null)
                        return false;
                }

                return materialBlockDesc.PreformPlacementRequiresSupport;
            }
        }

        public bool PreformPlacementRequiresSupportInteractive
        {
            get
            {
                if (PreformPlacementUsed == false
                    || this.MaterialBlock == null 
                    || PreformPlacementRequiresSupport == false)
                    return false;

                var materialBlockDesc = MaterialBlock.MaterialDescriptorInstance;
                if (materialBlockDesc == null)
                    return false;

                return materialBlockDesc.IsPremillAbutmentWithSupportAroundScrewChannel == false;
            }
        }

        public bool? IsVirtualGingivaDesignMode
        {
            get
            {
                if (m_Reconstructions == null)
                    return false;
                if (m_Reconstructions.Count == 0)
                    return false;

                var cnt = m_Reconstructions.Count(r => r.HasVirtualGingivaDesign == true);

                if (cnt == 0)
                    return false;

                if (m_Reconstructions.Count > cnt)
                    return null;

                return true;
            }
        }
        #endregion
        #region NestingGUIMode
        public NestingGUIMode NestingGUIMode
        {
            get { return m_NestingGUIMode; }
            set 
            {
                bool hasChanged = m_NestingGUIMode != value && m_NestingGUIMode != NestingGUIMode.None;
                bool didUpdateColors = (m_NestingGUIMode != value && m_NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions || value == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions);

                //clear snap reconstructions
                SnapReconstructionInterativeReset();

                if(hasChanged)
                {
                    //set GUI mode to none
                    m_NestingGUIMode = NestingGUIMode.None;

                    //set freeform settings
                    {
                        m_scene.FreeformSetIgnoreEventsForThisNumberOfMilliSeconds(100);
                        m_scene.FreeformRestartNow();
                    }

                    //apply transformation to reconstructions
                    foreach (Reconstruction r in m_Reconstructions)
                    {
                        r.ApplyTransformationToMesh();

                        r.ProcessMeshChangedEvents(true); 
                        r.InitMeshAccelerators();
                    }

                    foreach (Support s in m_Supports)
                    {
                        s.ProcessMeshChangedEvents(true);
                        s.InitMeshAccelerators();
                    }

                    ResetCreateSupportMarker();

                    foreach (Reconstruction r in m_Reconstructions)
                    {
                        r.UpdateDistanceMarkerState(false);
                    }

                    UpdateSupports(true, true, false, null);

                }
        
                //now apply the new mode
                this.m_NestingGUIMode = value;

                //set active mouse buttons, according to new GUI mode
                bool isSupport = false; 
                switch (this.m_NestingGUIMode)
                {
                    case NestingGUIMode.None:
                        this.SetFreeformSettingsNone();
                        isSupport = true;
                        break;

                    case NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions:
                        this.SetFreeformSettingsForHolderClampOpenAreaDefinitions();
                        isSupport = false;
                        break;

                    case NestingGUIMode.ArrangeObjects:
                        this.SetFreeformSettingsDefault();
                        isSupport = false;
                        break;

                    case NestingGUIMode.ModifySupports:
                        this.SetFreeformSettingsForSupports();
                        isSupport = true;
                        break;

                        case NestingGUIMode.DeleteSupports:
                        this.SetFreeformSettingsForSupports();
                        isSupport = true;
                        break;

                    case NestingGUIMode.CreateSupports:
                        this.SetFreeformSettingsForSupports();
                        isSupport = false;
                        break;

                    default:
                        this.SetFreeformSettingsForSupports();
                        isSupport = true;
                        break;
                }

                if (this.MaterialBlock != null)
                {
                    m_MaterialBlock.IsMouseCollider = MouseColliderState.Active;
                    this.MaterialBlock.TriangleBackfaceCulling = true;
                }

                if (m_MaterialBlockSupportHolderArea != null)
                {
                    m_MaterialBlockSupportHolderArea.TriangleBackfaceCulling = false;
                    m_MaterialBlockSupportHolderArea.IsMouseCollider = MouseColliderState.Visual;
                }

                foreach (Support s in m_Supports)
                {
                    s.IsMouseCollider = (isSupport ? MouseColliderState.Visual : MouseColliderState.Active); 
                }

                if(hasChanged)
                    UpdateVisualizers();

                if (didUpdateColors == true)
                {
                    UpdateNestingColorsOfReconstructions();
                    UpdateSurfaceVisualizationMode(true);
                }
            }
        }
        #endregion NestingGUIMode
        #region SetFreeformSettingsRotate
        public void SetFreeformSettingsRotate()
        {
            FreeformSettings fs = FreeformSettings.GetDefaultSettings();
            fs.type = FreeformType.FreeformSpinFixedAnyDirection;
            fs.Direction = new Vec3(0, 0, 1);
            fs.DirectionType = FreeformDirectionType.FreeformTranslationOfXYAxisAboutPointDirectionY;
            fs.CenterPointType = FreeformCenterPointType.FreeformCenterPointEyePointNormal;
            m_scene.FreeformSettings = fs;
            m_scene.FreeformButtons = ViewerMouseButtons.Left;
        }
        #endregion

        #endregion Public Member Functions
    }
}
