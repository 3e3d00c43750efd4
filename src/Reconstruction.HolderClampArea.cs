/*
 * Collects per-bridge data a CAM step needs from the reconstruction's parts, and stores and drives
 * the holder/clamp open-area setup kept in the reconstruction's mesh metadata. The CAM method
 * averages part bottoms into a bridge centre and builds one screw channel descriptor per bridge
 * element index from implant screw parts. It then refines those descriptors from implant geometry
 * parts and can attach margin point arrays read from metadata. The open-area members share
 * metadata keys: a usage flag and a definition ID select the holder definition, that definition is
 * converted for the GreenBody routine, and the routine's marking result is cached as a feature
 * label tied to the current world matrix. Start and end points placed on the mesh are read or
 * seeded by the UI-element code and fed back into that conversion, while ClearMeshData keeps two
 * mode flags alive across a metadata wipe.
 */
using System;using System.Collections;using System.Collections.Generic;using System.ComponentModel;using System.Data;using System.Diagnostics;using System.Drawing;using System.IO;using System.Linq;using System.Reflection;using System.Runtime.InteropServices;using System.Runtime.Serialization;using System.Runtime.Serialization.Formatters.Binary;using System.Text;using DentalBaseDotNet;using DentalData;using DentalConfig;using System.Runtime;using System.Threading;using static DentalBaseDotNet.GreenBody;

namespace DentalNesting
{
     public partial class Reconstruction : ViewerObject
    {
        #region BridgeScrewChanelDescriptors
        /// <summary>
        /// Returns false with centerBridge set to NaN when no part has a usable axis, otherwise
        /// true. ScrewChannelDescriptors stays null when no implant screw part passes the axis
        /// check, so callers must test it. Throws when IsPreform is null and the reconstruction is
        /// not in a nesting, on a duplicate screw for one element index, on implant geometry
        /// without a screw, and on a duplicate margin surface type.
        /// </summary>
        public bool CalculateCAMKernelOutputBasicInformation(out Vec3 centerBridge, out Dictionary<int, ScrewChannelDescriptor> ScrewChannelDescriptors, bool? IsPreform,bool alsoFetchMarginsInScrewChannelDescriptors)
        {
            //assume for preform that preform is in slate
            if (IsPreform.HasValue == false)
            {
                // Without a nesting the preform mode cannot be inferred, so a null IsPreform is
                // rejected here.
                if (Nesting==null || IsAddedToNesting==false)
                { throw new Exception("IsPreform bool? missing"); }
                IsPreform = Nesting.PreformPlacementUsed;
            }

            // All three passes below walk this one local list, so they agree on the set and order
            // of parts.
            List<Part> list = PartsInGlobalCS;


            // Running sum of part bottoms, divided after the loop by the number of parts that were
            // counted.
            centerBridge = Vec3.Zero;
            int centerBridgeCount = 0;
            ScrewChannelDescriptors = null;

            for (int i = 0; i < list.Count; ++i)
            {
                Part p = list[i];


                // The axis serves only as a validity test: a part is counted when one of
                // axisInsertionForBridge, axisInsertion or axisO, tried in that order, is finite
                // and non-zero.
                Vec3 axisInsertion = p.axisInsertionForBridge;
                 
                if (IsPreform == true)
                {
                    //otherwise any calls to this method for preform would break!
                    //we cannot add the Implant screw because this call happens from within NestingCallback, once CAM is done, it will be added by CAM
                    //therefore, we have here a special case, the ImplantScrew (but not the implant geometry itself, only the screw!) will get here  a different axis for bridge!
                    if (p.recoType == RecoType.ModelManager_Preform && p.surfaceType == SurfaceType.ImplantScrew)
                    {
                        // For that screw axisO is tried first; if it is invalid, the fallbacks
                        // below still run.
                        axisInsertion = p.axisO;
                    }
                }
                if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector)
                {
                    axisInsertion = p.axisInsertion;
                }
                if (axisInsertion.isNaN_Or_Infinity || axisInsertion.isZeroVector)
                {
                    axisInsertion = p.axisO;
                }

                // A part with no valid axis adds nothing to the centre and creates no screw
                // descriptor.
                if (axisInsertion.isNaN_Or_Infinity == true || axisInsertion.isZeroVector == true)
                { continue; }


                // A part without a finite bottom centre contributes the reconstruction's Location
                // instead, so it still counts in the average. Example: bottoms (0,0,0) and
                // (10,0,0) plus one NaN part with Location (2,0,0) give (12,0,0)/3 = (4,0,0).
                if (p.centerOfBottom.isNaN_Or_Infinity == true)
                {
                    centerBridge += this.Location;
                }
                else
                {
                    centerBridge += p.centerOfBottom;
                }

                // Each implant screw seeds the descriptor for its element index; the second pass
                // refines it from the geometry parts.
                if (p.surfaceType == SurfaceType.ImplantScrew)
                {
                    if (ScrewChannelDescriptors == null)
                    {
                        ScrewChannelDescriptors = new Dictionary<int, ScrewChannelDescriptor>();
                    }
                    ScrewChannelDescriptor s = null;
                    // Only one screw per element index is allowed; a second one throws instead of
                    // overwriting the first.
                    if (!ScrewChannelDescriptors.TryGetValue(p.ElementIndexInBridge, out s))
                    {
                        s = new ScrewChannelDescriptor();
                        ScrewChannelDescriptors[p.ElementIndexInBridge] = s;

                        
                    }
                    else
                    {
                        throw new Exception("Found duplicate Implant Screw Channel on same Element Index: " + p.ElementIndexInBridge.ToString());
                    }
                    // The plain and angulated starts both begin at the screw's own points, and the
                    // screw's main axis is the direction.
                    s.CenterOfBottom = p.centerOfBottom;
                    s.CenterOfImplantGeometryScrewChannel = p.centerOfGravity;
                    s.DirectionOfImplantGeometryScrewChannel = p.axisO;
                    s.ScrewChannelStart = p.centerOfBottom;
                    s.ScrewChannelStartAngulated = p.centerOfGravity;
                    s.DirectionAngulated = p.axisO; //initially not angulated
                    // A finite, non-zero secondary axis replaces the direction, and that
                    // difference later marks the channel as angulated.
                    if (p.axisSecondary.isNaN_Or_Infinity == false && p.axisSecondary.isZeroVector == false)
                    {
                        s.DirectionAngulated = p.axisSecondary;
                    }
                    s.ElementIndexInBridge = p.ElementIndexInBridge;
                    s.ToothNumber = p.ToothNumber;
                    // This stores again the object that is already in the dictionary, so the entry
                    // stays the same.
                    ScrewChannelDescriptors[p.ElementIndexInBridge] = s;
                }

                // Counted for every part with a valid axis, whether or not it is a screw.
                centerBridgeCount += 1;
            }
            // With no counted parts the division below would be by zero, so NaN is returned
            // together with false.
            if (centerBridgeCount == 0)
            {
                centerBridge = Vec3.NaN;
                return false;
            }
            else
            {
                centerBridge /= centerBridgeCount;
            }



            //step #2!!!!!!
            //fix any differing full and abstract parts
            if (ScrewChannelDescriptors != null && ScrewChannelDescriptors.Count > 0)
            {
                // Second pass: implant geometry parts overwrite the geometry fields of the
                // descriptor that belongs to their element index.
                for (int i = 0; i < list.Count; ++i)
                {
                    Part rp = list[i];
                    if (rp.surfaceType == SurfaceType.ImplantGeometryAbstract || rp.surfaceType == SurfaceType.ImplantGeometryFull)
                    {
                        ScrewChannelDescriptor s = null;
                        // Every implant geometry must share its element index with a screw that
                        // passed the first pass, or this throws.
                        if (!ScrewChannelDescriptors.TryGetValue(rp.ElementIndexInBridge, out s))
                        {
                            //every implant geomtry has a screw on it!
                            throw new Exception("Found  Implant Geometry without screw channel on Element Index: " + rp.ElementIndexInBridge.ToString());
                        }


                        // Abstract geometry always updates the descriptor; full geometry does so
                        // only when the list holds no screw part on the same element index.
                        if (rp.surfaceType == SurfaceType.ImplantGeometryAbstract || (list.Any(x => (x.ElementIndexInBridge == rp.ElementIndexInBridge && x.surfaceType == SurfaceType.ImplantScrew)) == false))
                        {
                            s.CenterOfBottom = rp.centerOfBottom;
                            s.CenterOfImplantGeometryScrewChannel = rp.centerOfGravity;
                            s.DirectionOfImplantGeometryScrewChannel  = rp.axisO;
                            // A direction that differs from the geometry axis marks the channel as
                            // angulated. For unit vectors, a dot product below 0.9999 is an angle
                            // above about 0.8 degrees. Once IsAngulated is true, nothing here sets
                            // it back.
                            if(s.DirectionAngulated.Dot( s.DirectionOfImplantGeometryScrewChannel)<0.9999)
                            {  //if its set, we can either use the same or different value for s.DirectionAngulated
                                s.IsAngulated=true;
                            }
                            // A non-angulated channel takes its start points and direction from
                            // the geometry, while an angulated one keeps the screw's values.
                            if (s.IsAngulated == false)
                            {
                                s.ScrewChannelStart = rp.centerOfBottom;
                                s.ScrewChannelStartAngulated = rp.centerOfGravity;
                                s.DirectionAngulated = rp.axisO;
                            }

                            if (rp.surfaceType == SurfaceType.ImplantGeometryFull)
                            {
                                s.ImplantLibraryDescriptor = GetMeshData_String("SubObject_ImplantDescriptor_" + rp.SubObjectID.ToString());
                                s.ImplantGeometryFileName = GetMeshData_String("SubObject_ImplantFileName_" + rp.SubObjectID.ToString());
                                s.ImplantGeometryFileHashSHA = GetMeshData_String("SubObject_ImplantGeometryFileHashSHA_" + rp.SubObjectID.ToString());
                                // A missing matrix entry becomes the zero matrix before it is
                                // multiplied by MatrixToWorld.
                                s.ImplantGeometryMatrixFromFile = (GetMeshData_Matrix4("SubObject_ImplantMatrixFromFile_" + rp.SubObjectID.ToString()) ?? Matrix4.Zero) * MatrixToWorld;
                                s.ToothNumber = rp.ToothNumber;
                                s.ElementIndexInBridge = rp.ElementIndexInBridge;

                                // A value of -1 stands for a missing flag; when the flag is
                                // missing, the manual implant CAM descriptor is treated as having
                                // an interface.
                                int withInterface = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + rp.SubObjectID.ToString()) ?? -1;
                                if(withInterface<0)
                                {
                                    if(s.ImplantLibraryDescriptor == DentalData.ImplantLibrary.CAMDescriptorForImplantManual)
                                    {withInterface=1;}
                                }


                                // A flag that is still negative leaves
                                // ImplantGeometryWithInterface at whatever value the descriptor
                                // already holds.
                                if (withInterface >= 0)
                                {
                                    s.ImplantGeometryWithInterface = withInterface > 0;
                                }
                                // The premill flag works the same way: it is set only when the
                                // stored value is zero or more, and any positive value means true.
                                int withPremillAbutment = GetMeshData_Int("SubObject_ImplantLibraryEntryWithPremillAbutment_" + rp.SubObjectID.ToString()) ?? -1;
                                if (withPremillAbutment >= 0)
                                {
                                    s.IsPremillAbutment = withPremillAbutment > 0;
                                }

                            }

                        }
                    }
                }
            }


            // Third pass, run only when requested and when screws exist: it attaches margin point
            // arrays from metadata to each descriptor, keyed by surface type.
            if ( (ScrewChannelDescriptors != null && ScrewChannelDescriptors.Count > 0) & alsoFetchMarginsInScrewChannelDescriptors)
            {

                for (int i = 0; i < list.Count; ++i)
                {
                    Part rp = list[i];
                    // Full geometry, screw and screw extension parts each add a margin entry under
                    // their own surface type.
                    if (rp.surfaceType == SurfaceType.ImplantGeometryFull || rp.surfaceType == SurfaceType.ImplantScrew || rp.surfaceType == SurfaceType.ImplantScrewECExtension)
                    {//Margin !!!

                        ScrewChannelDescriptor s = null;
                        if (!ScrewChannelDescriptors.TryGetValue(rp.ElementIndexInBridge, out s))
                        {
                            //every implant geomtry has a screw on it!
                            throw new Exception("Missing Implant Screw Channel on ElementIndex:" + rp.ElementIndexInBridge.ToString());
                        }

                        // The dictionary is created on first use. An implant screw passes through
                        // this block before the screw-only blocks below, so the dictionary already
                        // exists when they run.
                        if (s.SubObjectWithMargin == null) {  s.SubObjectWithMargin = new Dictionary<SurfaceType, ScrewChannelDescriptor.SubObject>();   }
                        // Each surface type may appear only once per element index, so two full
                        // geometries on one index throw.
                        if (s.SubObjectWithMargin.ContainsKey(rp.surfaceType)) {throw new Exception("Duplicate Implant Surface Type on Element Index:" + rp.ElementIndexInBridge.ToString() + " st=" + rp.surfaceType.ToString());}


                        string strMarg=null;
                        // Picks the metadata key prefix from the surface type; the full key is the
                        // prefix, an underscore and the sub-object ID.
                        switch(rp.surfaceType)
                        {
                            default: throw new Exception();
                            case SurfaceType.ImplantScrew: strMarg="SubObject_MarginScrewOnImplantGeometry";break;
                            case SurfaceType.ImplantGeometryFull:
                            case SurfaceType.ImplantFullMargin: strMarg="SubObject_MarginImplantGeometry";break;
                            case SurfaceType.ImplantGeometryAbstract: strMarg="SubObject_MarginEmergenceProfile";break;
                            case SurfaceType.ImplantScrewECExtension: break;
                        }


                        ScrewChannelDescriptor.SubObject su = new ScrewChannelDescriptor.SubObject();
                        su.iSubObject = rp.SubObjectID;
                        su.SurfaceType = rp.surfaceType;
                        su.SubObjectMargin = GetMeshData_PointArray(strMarg+"_" + rp.SubObjectID.ToString());
                        // A missing or empty array adds no entry, so consumers cannot assume that
                        // every part has a margin.
                        if (su.SubObjectMargin != null && su.SubObjectMargin.Count>0)
                        {//only if we find marign points for this subobject!
                            s.SubObjectWithMargin[rp.surfaceType] = su;
                        }

                    }

                    // A screw part may also carry a margin on top of the screw, stored under the
                    // extra ImplantScrewTopMargin type.
                    if (rp.surfaceType == SurfaceType.ImplantScrew)
                    {//UI TopCollider

                        ScrewChannelDescriptor s = null;
                        if (!ScrewChannelDescriptors.TryGetValue(rp.ElementIndexInBridge, out s))
                        {
                            //every implant geomtry has a screw on it!
                            throw new Exception("Missing Implant Screw Channel on ElementIndex:" + rp.ElementIndexInBridge.ToString());
                        }


                        List<Vec3>  l = GetMeshData_PointArray("SubObject_MarginScrewOnTop_" + rp.SubObjectID.ToString());
                        // This array needs more than two points, unlike the main margins above,
                        // which accept any non-empty array.
                        if (l != null && l.Count > 2)
                        {
                            ScrewChannelDescriptor.SubObject su = new ScrewChannelDescriptor.SubObject();
                            su.iSubObject = rp.SubObjectID;
                            su.SurfaceType = SurfaceType.ImplantScrewTopMargin;
                            su.SubObjectMargin = l;
                            if (su.SubObjectMargin != null && su.SubObjectMargin.Count>0)
                            {
                                s.SubObjectWithMargin[SurfaceType.ImplantScrewTopMargin] = su;
                            }

                        }

                    }

                    // In the same way, an optional margin above the angulated bend is stored as
                    // ImplantScrewAboveAngulatedBend.
                    if (rp.surfaceType == SurfaceType.ImplantScrew)
                    {//Margin !!!

                        ScrewChannelDescriptor s = null;
                        if (!ScrewChannelDescriptors.TryGetValue(rp.ElementIndexInBridge, out s))
                        {
                            //every implant geomtry has a screw on it!
                            throw new Exception("Missing Implant Screw Channel on ElementIndex:" + rp.ElementIndexInBridge.ToString());
                        }


                        List<Vec3> l = GetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + rp.SubObjectID.ToString());
                        if (l != null && l.Count > 2)
                        {
                            ScrewChannelDescriptor.SubObject su = new ScrewChannelDescriptor.SubObject();
                            su.iSubObject = rp.SubObjectID;
                            su.SurfaceType = SurfaceType.ImplantScrewAboveAngulatedBend;
                            su.SubObjectMargin = l;
                            
                            if (su.SubObjectMargin != null && su.SubObjectMargin.Count>0)
                            {
                                s.SubObjectWithMargin[SurfaceType.ImplantScrewAboveAngulatedBend] = su;
                            }
                        }

                    }


                }
            
            }
             



            // Reaching this point means at least one part was counted, but ScrewChannelDescriptors
            // may still be null.
            return true;
        }

        #endregion

        #region Metadata handling and gluing

        #region public
        /// <summary>
        /// False while the parts have not been created; otherwise true when any part has a virtual
        /// gingiva design.
        /// </summary>
        public bool HasVirtualGingivaDesign
        {
            get
            {
                if (m_Parts == null)
                {
                    return false;
                }
                return m_Parts.Any(p => p.HasVirtualGingivaDesign);
            }
        }
        /// <summary>
        /// Scans the parts in order and returns the first non-blank material descriptor. Returns
        /// null when no valid blank matrix is stored on any part.
        /// </summary>
        public string ExternalNestingInformationMaterialDescriptor
        {
            get
            {
                if (HasExternalNestingInformation == false)
                {
                    return null;
                }

                foreach (Part rp in PartsInGlobalCS)
                {

                    // Keys follow the pattern prefix + field name + underscore + sub-object ID,
                    // the same pattern the blank matrix below uses.
                    string s="SubObject_ExternalImportedNesting_";
                    string s3="_" + rp.SubObjectID.ToString();

                    string g = GetMeshData_String(s + "MaterialDescriptor" + s3);
                    if (!string.IsNullOrWhiteSpace(g))
                    {
                        return g;
                    }

                }
                return null;
            }
        }
        /// <summary>
        /// Scans the parts in order and returns the first stored blank matrix that is present,
        /// finite and non-zero, otherwise null. HasExternalNestingInformation is derived from this,
        /// so both properties depend on the matrix and not on the material descriptor.
        /// </summary>
        public Matrix4? ExternalNestingInformationBlankMatrix
        {
            get
            {
                if (m_Parts == null)
                {
                    return null;
                }


                foreach (Part rp in PartsInGlobalCS)
                {

                    string s="SubObject_ExternalImportedNesting_";
                    string s3="_" + rp.SubObjectID.ToString();

                    Matrix4? m = GetMeshData_Matrix4(s + "BlankMatrix" + s3);
                    // A missing entry becomes the zero matrix, which the isZero test then rejects.
                    Matrix4 M = m ?? Matrix4.Zero;
                    if (M.isNaN_Or_Infinity == false && M.isZero == false)
                    {
                        return M;
                    }

                }
                return null;
            }
        }
        public bool HasExternalNestingInformation
        {
            get
            {
                return ExternalNestingInformationBlankMatrix.HasValue;
            }
        }
        #endregion

        #region Clearing meta data objects
        /// <summary>
        /// Both mode flags are read before the base clear wipes the metadata and are re-applied
        /// afterwards, so the reconstruction keeps those modes after clearing. Reading them after
        /// the base call would lose them.
        /// </summary>
        public override void ClearMeshData()
        {
            //remember whether we have to reactivate the system...when meshdata is cleared
            bool remember_IsConfidentialActivated = (GetMeshData_Int("IsConfidentialActivated") ?? 0) > 0;
            // OutputAsForgedMeshOnly is captured before the base call for the same reason.
            bool rememberOTMO = OutputAsForgedMeshOnly;

            base.ClearMeshData();

            //actiually enable the full confidential mode again also in data!
            if (remember_IsConfidentialActivated == true)
            {
                IsConfidentialActivateNow();
            }
            if (rememberOTMO == true)
            {
                OutputAsForgedMeshOnlyEnforceNow();
            }


        }
        #endregion
        #endregion

        #region Holder/Clamp Open Area

        #region Special Configuration
        /// <summary>
        /// Turns off open-area use for this reconstruction. Returns false when it was not in use,
        /// null when nothing changes because the nesting is a temporary hidden one or the position
        /// is fixed, and true when it was switched off. The UI elements and the area visualisation
        /// are hidden in every case, before any check.
        /// </summary>
        public bool? HolderClampOpenAreaDefinitionUsedInReconstruction_DisableBecauseItIsNotUsableAnyMore(bool enforceRecreationOfSupportsIfRequired)
        {
            Reconstruction r = this;
            r.HolderClampOpenArea_HideUIElements();
            r.HolderClampOpenArea_VisualizeAreas(false);

            if (HolderClampOpenAreaDefinitionUsedInReconstruction == false)
            {
                return false;
            }
            if (Nesting.IsTemporaryHiddenNesting == true)
            {
                return null;
            }


            if (r.IsPositionFixed)
            {
                return null;
            }
            // Clears the metadata flag first, then refreshes the nesting's distance markers.
            r.HolderClampOpenAreaDefinitionUsedInReconstruction = false;
            this.Nesting.UpdateDistanceMarkerState(true);

            // Only when asked and when supports exist are all supports removed, after which the
            // nesting creates a new set for this reconstruction.
            if (enforceRecreationOfSupportsIfRequired && r.Supports.Count > 0)
            {
                //recreate supports from scratch!                
                foreach (Support s in r.Supports.ToList())
                {
                    // The loop runs over a copy, so removing supports does not change the sequence
                    // being enumerated.
                    this.Nesting.RemoveSupport(s);
                }
                this.Nesting.CreateSupports(r);
            }


            return true;
        }
        #endregion

        #region HolderClampOpenAreaDefinition
        /// <summary>
        /// Backed by an integer metadata entry: only a value above zero reads as true, so a missing
        /// entry, zero or a negative value all read as false.
        /// </summary>
        public bool HolderClampOpenAreaDefinitionUsedInReconstruction     
        {
            get
              {
                //value<0 means unspecified         
                int i=GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData) ?? 0;

                if (i > 0 )
                {
                    return true;  
                }
                else
                {
                    return false;
                }

              }
            set
            {
                if (value == true)
                {//activated
                    SetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData, 1);   
                }
                else
                {
                    // Setting false writes 0 only when the stored value is positive, so no missing
                    // entry is created and a negative entry is left as it is.
                    int currentValue=GetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData) ?? -1;

                    if (currentValue > 0  )
                    {
                        //explicitly deletge
                        SetMeshData_Int(HolderClampOpenArea_UsedInReconstruction_MetaData, 0); 
                    }    
                }
            }
        }
        /// <summary>
        /// Optional ID that chooses among several open-area definitions of the holder, stored as a
        /// metadata string.
        /// </summary>
        public string HolderClampOpenAreaDefinitionUsedInReconstructionID   
        {
            get
            {
                return GetMeshData_String(HolderClampOpenArea_UsedInReconstructionID_MetaData);
            }
            set
            {
                SetMeshData_String(HolderClampOpenArea_UsedInReconstructionID_MetaData, value);
            }
        }

        /// <summary>
        /// Returns null unless the application setting, this reconstruction's flag and the
        /// nesting's setting all allow open areas, and a machine descriptor, material block and
        /// material descriptor instance all exist.
        /// </summary>
        public HolderClampOpenAreaDefinition HolderClampOpenArea_GetDefinitionUsedInReconstruction()
        {
            Reconstruction r = this;
            Nesting n = this.Nesting;
            if (
                Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionAllowed && r.HolderClampOpenAreaDefinitionUsedInReconstruction &&
                n.NestingClampHolderOpenAreaDefinitionAllowed && n.CurrentMachineDescriptor != null &&
                n.MaterialBlock != null && n.MaterialBlock.MaterialDescriptorInstance != null)
            {
                // The holder is looked up for the current material block type; a holder with no
                // open-area definitions also leads to null.
                MachineMaterialHolderConfiguration config = n.CurrentMachineDescriptor.FindHolderOfMaterialBlockTypeDescriptorInstance(n.MaterialBlock.MaterialDescriptorInstance);
                if (config != null && config.HolderClampDefinition != null &&
                    config.HolderClampDefinition.HolderClampOpenAreaDefinitions != null && config.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length != 0)
                {
                    string hIDOfReco = r.HolderClampOpenAreaDefinitionUsedInReconstructionID;
                    // The first definition is the default. Example: with definitions A and B and
                    // stored ID B, the result is B; with stored ID C or a blank ID, the result is
                    // A.
                    HolderClampOpenAreaDefinition standardD = config.HolderClampDefinition.HolderClampOpenAreaDefinitions[0]; //we can use any - since the differeing areas are calculated from the supports

                    if (string.IsNullOrWhiteSpace(hIDOfReco) == false && config.HolderClampDefinition.HolderClampOpenAreaDefinitions.Length > 1)
                    {
                        //now find specific ID
                        HolderClampOpenAreaDefinition followD = config.HolderClampDefinition.HolderClampOpenAreaDefinitions.FirstOrDefault(k => k.ID == hIDOfReco);
                        if (followD != null) { standardD = followD; }
                    }
                    return standardD;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds the GreenBody-side definition from the selected definition plus the nesting's Z
        /// axis, merged holder collision object and material block. The argument controls the
        /// cached feature label: null checks the cache and refreshes only when it is stale, true
        /// forces a refresh, and false skips marking and uses the label as it is.
        /// </summary>
        public DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(bool? refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea = null)
        {
            if (HolderClampOpenAreaDefinitionUsedInReconstruction && Nesting != null && Nesting.MaterialBlock != null)
            {
                HolderClampOpenAreaDefinition uiDef = HolderClampOpenArea_GetDefinitionUsedInReconstruction();

                if (uiDef != null)
                {
                    DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition cppDef = new DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition();
                    cppDef.InnerPointStart = uiDef.InnerPointStart;
                    cppDef.InnerPointMiddle = uiDef.InnerPointMiddle;
                    cppDef.InnerPointEnd = uiDef.InnerPointEnd;
                    cppDef.OuterPointStart = uiDef.OuterPointStart;
                    cppDef.OuterPointMiddle = uiDef.OuterPointMiddle;
                    cppDef.OuterPointEnd = uiDef.OuterPointEnd;
                    cppDef.MachineAxisZ = Nesting.MachineAxisZ;
                    cppDef.HolderCollisionObject = Nesting.CollisionObjectsMerged;
                    cppDef.MaterialBlock = Nesting.MaterialBlock;


                    // For null, null ?? true enters the block and null ?? false then passes false,
                    // which gives the staleness check instead of a forced refresh.
                    if (refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea ?? true)
                    {
                        HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(refreshCachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea ?? false);
                    }

                    cppDef.CachedFeatureLabelToMarkPointsInMeshThatAreInAllowedOpenArea = HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel;

                    string s1 = HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint;
                    // A missing start or end point becomes NaN; the additional points count only
                    // when both are finite.
                    cppDef.AdditionalStartPointOnRecoOrNaN = GetMeshData_Point(s1) ?? Vec3.NaN;
                    s1 = HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint;
                    cppDef.AdditionalEndPointOnRecoOrNaN = GetMeshData_Point(s1) ?? Vec3.NaN;

                    cppDef.AdditionalStartOrEndPointConsidered = cppDef.AdditionalStartPointOnRecoOrNaN.isNaN_Or_Infinity == false && cppDef.AdditionalEndPointOnRecoOrNaN.isNaN_Or_Infinity == false;


                    // The filter sizes and the marker offset come from the application settings,
                    // not from the holder definition.
                    cppDef.FilterSizeA = Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeA;
                    cppDef.FilterSizeB = Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeB;
                    cppDef.FilterSizeC = Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionFilterSizeC;

                    cppDef.OuterPointDistanceMarkerOffset = Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionOuterPointDistanceMarkerOffset;

                    return cppDef;
                }
            }
            return null;
        }

        #region Sub Featurelabel MetaData
        /// <summary>
        /// Builds a new array on each call holding the seven open-area metadata keys.
        /// </summary>
        public string[] HolderClampOpenArea_MetaDataBeforeWritingClearSubObjectStrings
        {
                get
                {
                    return new string[]{
                    HolderClampOpenArea_UsedInReconstruction_MetaData,   
                    HolderClampOpenArea_UsedInReconstructionID_MetaData, 
                    HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint, 
                    HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint, 
                    HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle, 
                    HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle, 
                    HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData
                    };

                }
        }
        /// <summary>
        /// Invalidates the cached marking without touching the mesh. Returns false when no label is
        /// stored (zero or below); otherwise it stores 0 and returns true, which forces the next
        /// marking call to recompute.
        /// </summary>
        public bool HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_ClearCacheOnly()
        {
            int iOld = GetMeshData_Int(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData) ?? 0;

            if (iOld <= 0)
            {
                return false;
            }
            SetMeshData_Int(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData, 0);
            return true;
        }
        /// <summary>
        /// Returns the number of marked vertices and the label used, or (0, 0) when no definition
        /// applies or marking finds nothing. The cache is reused only when the stored label equals
        /// the current label, the matrix stored at the last marking matches MatrixFromWorld at
        /// single precision, and the label still has vertices.
        /// </summary>
        public KeyValuePair<int, FeatureLabel> HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea(bool forceRefresh)
        {
            int iOld = GetMeshData_Int(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData) ?? 0;
            if (iOld == 0)
            {
                forceRefresh = true;
            }
            else if (iOld != (int)HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel)
            { forceRefresh = true; }

            // Moving the reconstruction changes MatrixFromWorld, so a marking taken at the old
            // pose is discarded.
            Matrix4 lastMatrix = GetMeshData_Matrix4("SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea_LastMatrix") ?? Matrix4.Zero;
            Matrix4 currentMatrix = this.MatrixFromWorld;
            if (lastMatrix.isNaN_Or_Infinity || lastMatrix.isZero || currentMatrix.isAlmostEqual_SinglePrecision(lastMatrix) == false)
            {
                forceRefresh = true;
            }

            if (forceRefresh == false)
            {
                // A cache that looks current but has no labelled vertices is treated as invalid
                // and recomputed.
                int pointCnt = CountFeatureLabelVertices(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel, false);
                if (pointCnt <= 0)
                {
                    forceRefresh = true; //something went very wrong
                }
                else
                { return new KeyValuePair<int, FeatureLabel>(pointCnt, HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel); }
            }

            // Passing false keeps the definition builder from calling back into this method.
            DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition def = HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(false);
            if (def == null)
            {
                return new KeyValuePair<int, FeatureLabel>(0, 0);
            }

            // The routine's result takes the place of the vertex count in the returned pair; zero
            // or below counts as failure.
            int res = def.MarkPointsInMeshThatAreInAllowedOpenArea(this, HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel, true, false);
            // On failure neither the label nor the matrix is stored, so the next call tries again.
            if (res <= 0)
            {
                return new KeyValuePair<int, FeatureLabel>(0, 0);
            }
            else
            {
                // The label and matrix are stored only after success, and later calls compare
                // against them.
                SetMeshData_Int(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData, (int)HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel);
                SetMeshData_Matrix4("SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea_LastMatrix",currentMatrix);
                return new KeyValuePair<int, FeatureLabel>(res,HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel);

            }

            

        }
        #endregion

        #region NESTING UI Elements for managing Reconstruction HolderClampOpenAreaDefinition

        /// <summary>
        /// Shows the start and end UI elements of the open area and returns the element list. It
        /// hides them and returns null when the feature is off, the mesh is empty, the
        /// reconstruction is not in both the viewer and a nesting, there is no material block, the
        /// position is fixed, or the reconstruction is in a CNC file.
        /// </summary>
        public List<HolderClampOpenAreaUIElement> HolderClampOpenArea_ShowUIElements()
        {

            if (HolderClampOpenAreaDefinitionUsedInReconstruction == false || this.TriangleCount == 0 ||
                this.IsAddedToViewer == false || IsAddedToNesting == false || this.Nesting == null ||
                this.Nesting.MaterialBlock ==null || this.IsPositionFixed==true || (IsInCNCFile??false)==true)
            {
                HolderClampOpenArea_HideUIElements(); 
                return null;
            }

            HolderClampOpenAreaDefinition holderClampOpenAreaDefinition = HolderClampOpenArea_GetDefinitionUsedInReconstruction();

            if (holderClampOpenAreaDefinition == null)
            {
                HolderClampOpenArea_HideUIElements();
                return null;
            }

            // The direction from the inner middle point to the outer middle point is passed along
            // with the seed points; a degenerate direction is a configuration error and throws.
            Vec3 lookAtv = holderClampOpenAreaDefinition.OuterPointMiddle - holderClampOpenAreaDefinition.InnerPointMiddle;
            Vec3 lookAt = lookAtv.GetNormalized();
            if (lookAt.isNaN_Or_Infinity || lookAt.isZeroVector)
            {
                throw new DentalNestingConfigurationException("OuterPointMiddle or InnerPointMiddle not defined correctly" );
            }
            if (holderClampOpenAreaDefinition.OuterPointStart.isNaN_Or_Infinity || holderClampOpenAreaDefinition.OuterPointEnd.isNaN_Or_Infinity)
            {
                throw new DentalNestingConfigurationException("OuterPointStart or OuterPointEnd not defined correctly");
            }



            // A stored start point is used when there is one. Only when it is missing or not
            // finite is a point generated from the outer start point and written back, so later
            // calls and the GreenBody definition see the same point.
            string s0 = HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint;
            Vec3 pStart = this.GetMeshData_Point(s0) ?? Vec3.NaN;
            if (pStart.isNaN_Or_Infinity)
            {
                Vec3? pp = HolderClampOpenAreaUIElement.GeneratePositionFromSeedPosition(this, holderClampOpenAreaDefinition.OuterPointStart, lookAt);
                if (pp != null && pp.Value.isNaN_Or_Infinity == false)
                {
                    Vec3 v = pp.Value;
                    pStart =  v;
                    //and update value!!!!
                    this.SetMeshData_Point(s0, pStart);
                }
                else
                {
                    HolderClampOpenArea_HideUIElements(); 
                    return null; //no ideas where to set them into the geo!
                }
            }


            // The end point works the same way. If the start point was just written and the end
            // point fails, the start point stays stored.
            string s1 = HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint;
            Vec3 pEnd = this.GetMeshData_Point(s1) ?? Vec3.NaN;
            if (pEnd.isNaN_Or_Infinity)
            {
                Vec3? pp = HolderClampOpenAreaUIElement.GeneratePositionFromSeedPosition(this, holderClampOpenAreaDefinition.OuterPointEnd, lookAt);
                if (pp != null && pp.Value.isNaN_Or_Infinity == false)
                {
                    Vec3 v = pp.Value;
                    pEnd = v;
                    //and update value!!!!
                    this.SetMeshData_Point(s1, pEnd);
                }
                else
                {
                    HolderClampOpenArea_HideUIElements(); 
                    return null; //no ideas where to set them into the geo!
                }
            }


            // A snapshot of the previous elements lets any element dropped by the update below be
            // disposed afterwards.
            var old_HolderClampOpenArea_UIElements = (m_HolderClampOpenArea_UIElements == null) ? null : new List<HolderClampOpenAreaUIElement>(m_HolderClampOpenArea_UIElements);
            if (m_HolderClampOpenArea_UIElements == null)
            {
                m_HolderClampOpenArea_UIElements = new List<HolderClampOpenAreaUIElement>();
            }


            // Each call receives the element type, its position and the metadata key for that
            // point, and works on the shared member list.
            HolderClampOpenAreaUIElement.CreateOrUpdateElementInList(this, HolderClampOpenAreaUIElementType.StartPoint, pStart, s0, m_HolderClampOpenArea_UIElements);
            HolderClampOpenAreaUIElement.CreateOrUpdateElementInList(this, HolderClampOpenAreaUIElementType.EndPoint, pEnd, s1, m_HolderClampOpenArea_UIElements);
            if (old_HolderClampOpenArea_UIElements != null)
            {
                foreach (HolderClampOpenAreaUIElement c in old_HolderClampOpenArea_UIElements)
                {
                    if (m_HolderClampOpenArea_UIElements.Contains(c) == false)
                    {
                        c.Dispose();
                    }
                }
            }



            // Elements are editable only in the nesting's open-area definition mode and only while
            // the position is not fixed; in that case the mesh accelerators are built first.
            bool editingMode = (this.Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions && this.IsPositionFixed == false);
            if (editingMode)
            {
                InitMeshAcceleratorsForRays();
                InitMeshAcceleratorsForPointSearch();
            }

            foreach (HolderClampOpenAreaUIElement el in m_HolderClampOpenArea_UIElements)
            {
                el.IsEditableHolderClampOpenAreaUIElement = editingMode;
                el.FreeformingAllowed = editingMode;
                el.IsMouseCollider = editingMode ? MouseColliderState.EnablePoint : MouseColliderState.Disabled;
            }

            // The areas are drawn and a redraw is requested before returning. The returned list is
            // the member list itself, not a copy.
            HolderClampOpenArea_VisualizeAreas(true);
            Viewer.EnforceDrawSoon();
            return m_HolderClampOpenArea_UIElements;
        }

        /// <summary>
        /// Disposes every element and drops the list, so the next show starts with an empty list;
        /// with no elements this does nothing.
        /// </summary>
        public void HolderClampOpenArea_HideUIElements()
        {
            if (m_HolderClampOpenArea_UIElements != null)
            {
                foreach (HolderClampOpenAreaUIElement el in m_HolderClampOpenArea_UIElements)
                {
                    el.Dispose();
                }
                m_HolderClampOpenArea_UIElements = null;
            }
        }

        #endregion
        #endregion
        #endregion

    }
}
