using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using DentalConfig;
using DentalData;

namespace DentalNesting
{
    [Serializable]
    public class CNCStrategyDescriptor
    {
        #region private fields
        private string _CNCStrategyDescriptorBaseName; // optional reference to the nesting layout to be used which is same as file name without path and without extension

        public bool? _IsAbstract;   // This strategy cannot be used in NestingDialog because it is used as the base layout only. Should be filtered out by NestingDialog
        private ForbiddenStrategyType? _ForbiddenStrategyType;
        private string _StrategyName;   // Like Strategy1, Strategy2
        private string _StrategyFile;     // strategy file name
        public bool? StrategyFileAppendColletType;

        private string _Arguments = DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutableArguments; // argumets to be paths of build-models

        private System.Text.RegularExpressions.Regex _MaterialTypeRegexp; // regular expression matching MaterialType 
        private bool _MaterialTypeRegexpStringChanged = false; // helper to distinct between last write and first read in same value from file
        private string _MaterialTypeRegexpString; // regular expression matching MaterialType

        private bool _IconFileNameChanged = false; // helper to distinct between last write and first read in same value from file
        private string _IconFileName;

        private bool? _ScrewChannelsSupported;  // true if strategy is able to cut screw channels for implants or veneers to cad reconstruction.
        private bool? _ScrewChannelsSupportedForPartAboveAbutments;
        private bool? _ScrewChannelsRequired;  // forces _ScrewChannelsSupported. Is used for strategies that do not allow hole-cutting at all but no not allow to create the reconstruction without 
                                   // any channels being cut. 

        private bool? _TelescopesSupported;   // true if strategy is able to cut primary telescopes to cad reconstruction.

        private bool? _SecondaryTelescopesSupported;  // true if strategy is able to cut secondary telescopes to cad reconstruction.
        private bool? _SecondaryTelescopesOnly;

        private bool? _BridgesOnly;     // true if strategy is able to work only with specifically defined large constructions (bridges).
        private bool? _BridgesSupported;   // true if strategy is able to work with large constructions (bridges).
        private bool? _PostAndCoreSupported;  // true if the strategy can build post and cores 
        private bool? _InlaysSupported;  // true if the strategy can build inlays 
        private bool? _VeneersSupported;  // true if the strategy can build veneers 
        private bool? _OverpressSupported;  // true if the strategy can overpress veneers 
        private bool? _BiteSplintsSupported;  // true if the strategy can build bite-splints
        private bool? _BiteSplintToothSupported;  // true if the strategy can build bite-splints/mockup for single tooth, welnodor preview
        private bool? _MockupToothSpecificStrategy;   // true if the strategy needs to display model-number of a tooth. For example, to print a model-3-shim, you have to position the shim to tooth 3
        private bool? _WaterCooling; // true if the wet-mode has to be enabled 
        private bool? _WaterCoolingAlwaysDisabled;  // flags if the comment into a particular machine configuration. If this option is chosen, the machine should not use water at all.
        private bool? _IsGrindingStrategy; //  mills a grinding material
        private bool? _IsSupportHolderMaterialStrategy;  // mills a special support holder
        private string _IsRestrictedToHolderNameRegExString;  // the strategy must be executed by a machine having a matching holder config, like "" (default), "*SKY1*", "*HD3|HD1.6*", "HD1+16"
        internal Regex _IsRestrictedToHolderNameRegEx;  // the strategy must be executed by a machine having a matching holder config
        private bool? _IsPremillAbutmentStrategy;  // true if the milled strategy mills a premill abutment material

        private bool? _VirtualGingivaSupported; // true if the strategy supports the virtual gingiva feature
        public bool? WaxupBottomSupported; // true if the strategy supports the wax-up bottom feature

        private bool? _AllowImplantConstructionsWithoutInterface;   // true, if this strategy can build implant constructions without the attached interface
        private string _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;  // true, if this strategy can build implant constructions without the attached interface but has CAMKeywords in the ConstructionDatapackage (imported per Import library)
        private bool? _AllowImplantConstructionsWithInterface;    // true, if this strategy can build implant constructions with the attached interface         
        private string _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;   // forbids, if this strategy can build implant constructions without the attached interface having these CAMKeywords in the ConstructionDatapackage (imported per Import library)

        private System.Text.RegularExpressions.Regex _ConstructionTypeRestrictionRegExp; // regular expression matching ConstructionType 

        private List<ToothPartType> _ToothPartTypes;
        [XmlElement("ToothPartType")] // this dummy element is to make election chooose between _ToothPartTypesFromXmlDeserialization (array) and _ToothPartTypeFromXmlDeserialization (singlevalue)
        public string _ToothPartTypeFromXmlDeserialization;

        private bool? _FinishXmlDeserializationDone;
        private bool? _AllowMultiPart;
        private int _IsDefaultStrategy = int.MinValue;
        [XmlElement("StrategyParameterSelection")]
        public List<CNCStrategyParameterSelection> StrategyParameterSelections = new List<CNCStrategyParameterSelection>();

        /// <summary>
        /// deserialization of the tooth part types
        /// </summary>
        [XmlElement("ToothPartTypes")]
        public List<string> _ToothPartTypesFromXmlDeserialization = new List<string>();

        [XmlIgnore]
        public int? ColletTypeIndexRequired;

        /// <summary>
        /// A strategy set this value. dentalnesting will check it with given 
        /// </summary>
        [XmlAttribute]
        public string ColletTypeKeywordRequired;
        #endregion // private fields

        public CNCStrategyDescriptor()
        {
        }

        public CNCStrategyDescriptor CloneStrategy()
        {
            return this.CloneStrategy(null, null, null);
        }

        /// <summary>
        /// Returns false only when the machine reports a definite mismatch. A null match result
        /// from the machine counts as compatible, and so does a null machine.
        /// </summary>
        public bool IsCNCStrategyColletTypeValidForMachine(MachineDescriptor machineDescriptor)
        {
            if (machineDescriptor == null)
                return true; // validations without machine does not need this check
            if (this.ColletTypeIndexRequired != null)
                if (!machineDescriptor.ColletTypeSelectedIndexMatch(this.ColletTypeIndexRequired).GetValueOrDefault(true))
                    return false;

            if (!string.IsNullOrWhiteSpace(this.ColletTypeKeywordRequired))
                if (!machineDescriptor.ColletTypeKeywordSelectedMatch(this.ColletTypeKeywordRequired).GetValueOrDefault(true))
                    return false;

            return true;
        }

        /// <summary>
        /// make alle multiselctions with not selection default
        /// </summary>
        /// <param name="onlyIfNoSelectionExists">true: overwrites only not selected selections. false: Overwrites all</param>
        public void SelectCNCStrategyParameterDefault(bool onlyIfNoSelectionExists, List<RunCNCConstruction> rncs, MachineDescriptor machineDescriptor)
        {
            if (machineDescriptor != null && !this.IsCNCStrategyColletTypeValidForMachine(machineDescriptor))
                return;

            foreach (var selection in this.StrategyParameterSelections)
            {
                if (machineDescriptor == null || selection.IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor))
                    selection.SelectCNCStrategyParameterDefault(onlyIfNoSelectionExists, rncs, machineDescriptor);
            }
        }

        /// <summary>
        /// Restores earlier choices by matching selection names. The default-only flag is copied
        /// only when the restore succeeded and produced a selection. A null or empty list leaves
        /// everything unchanged.
        /// </summary>
        public void SelectCNCStrategyParameterSelectionByReferenceOrName(List<CNCStrategyParameterSelection> keep_CNCStrategyParameterSelection_if_possible)
        {
            if (keep_CNCStrategyParameterSelection_if_possible == null || keep_CNCStrategyParameterSelection_if_possible.Count == 0)
                return;
            foreach (var sel in this.StrategyParameterSelections)
            {
                var selOld = keep_CNCStrategyParameterSelection_if_possible.FirstOrDefault(selTest => sel.Name == selTest.Name);
                if (selOld != null && sel.SelectCNCStrategyParameterSelectionByReferenceOrName(selOld.LastSelection))
                {
                    if (sel.LastSelection != null)
                        sel.LastSelectionIsDefaultOnly = selOld.LastSelectionIsDefaultOnly; // do not touch if sel.LastSelection is null
                }
            }
        }

        public string FeatureDependency { get; set; }

        public string FeatureDependencyAlternative {get;set;}

        /// <summary>
        /// For every selection of this strategy, reuses the user's earlier choice with the same
        /// selection name when one exists. If there is no earlier choice, or the earlier one was
        /// only a default, a matching ProductionStrategyHint picks the parameter instead.
        /// Parameters whose IsProductionStrategyHint matches the hint are tried first, then
        /// parameters whose Name matches. Both comparisons ignore case. The machineDescriptor
        /// argument is not used in the body.
        /// </summary>
        public void ApplyCNCStrategyParameterSelection_if_possible(List<CNCStrategyParameterSelection> keep_CNCStrategyParameterSelection_if_possible,
            MachineDescriptor machineDescriptor, string ProductionStrategyHint = null)
        {
            if (StrategyParameterSelections != null)
            {
                foreach (var selNew in StrategyParameterSelections)
                {
                    bool foundSelImplacitlyByProductionHint = false;
                    bool IsDefaultOnly = false;

                    if (keep_CNCStrategyParameterSelection_if_possible != null && keep_CNCStrategyParameterSelection_if_possible.Count > 0)
                    {
                        var selOld = keep_CNCStrategyParameterSelection_if_possible.FirstOrDefault(selTest => selNew.Name == selTest.Name);
                        if (selOld != null)
                        {
                            foundSelImplacitlyByProductionHint = true;
                            IsDefaultOnly = selOld.LastSelectionIsDefaultOnly.GetValueOrDefault(false); // if default was selected, the actual strategy could change with the new tooth
                            selNew.SelectCNCStrategyParameterSelectionByReferenceOrName(selOld.LastSelection);
                        }
                    }

                    // An earlier choice that was only a default may still be replaced by the hint,
                    // because a new tooth can call for a different parameter.
                    if (!foundSelImplacitlyByProductionHint || IsDefaultOnly)
                    {
                        if (!string.IsNullOrWhiteSpace(ProductionStrategyHint))
                        {
                            if (selNew.StrategyParameters != null && selNew.StrategyParameters.Count > 0)
                            {
                                // try to find parameter suggested by ProductionStrategyHint
                                foundSelImplacitlyByProductionHint = false;
                                foreach (var p in selNew.StrategyParameters)
                                {
                                    if (!string.IsNullOrWhiteSpace(p.IsProductionStrategyHint) &&
                                        string.Equals(p.IsProductionStrategyHint, ProductionStrategyHint, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        selNew.LastSelection = p;
                                        selNew.LastSelectionIsDefaultOnly = false; // this was not just chosen by a strategy but by production
                                        foundSelImplacitlyByProductionHint = true;
                                        break;
                                    }
                                }
                                if (!foundSelImplacitlyByProductionHint)
                                {
                                    // try to find parameter suggested by ProductionStrategyHint
                                    foreach (var p in selNew.StrategyParameters)
                                    {
                                        if (!string.IsNullOrWhiteSpace(p.Name) &&
                                            string.Equals(p.Name, ProductionStrategyHint, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            selNew.LastSelection = p;
                                            selNew.LastSelectionIsDefaultOnly = false; // this was not just chosen by a strategy but by production
                                            foundSelImplacitlyByProductionHint = true;
                                            break;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copy all properties that is allwoed to every instance that may be changed by the service config
        /// </summary>
        /// <returns>A clone</returns>
        public CNCStrategyDescriptor CloneStrategy(List<CNCStrategyParameterSelection> keep_CNCStrategyParameterSelection_if_possible,
            MachineDescriptor machineDescriptor, string ProductionStrategyHint = null)
        {
            CNCStrategyDescriptor csd = new CNCStrategyDescriptor();
            csd.ColletTypeIndexRequired = this.ColletTypeIndexRequired;
            csd.ColletTypeKeywordRequired = this.ColletTypeKeywordRequired;

            //copy serialized values 
            csd.StrategyFileAppendColletType = this.StrategyFileAppendColletType;
            csd._AllowMultiPart = this._AllowMultiPart;
            csd._IsDefaultStrategy = this._IsDefaultStrategy;
            csd._StrategyName = this._StrategyName;
            csd._StrategyFile = this._StrategyFile;
            csd.IconFileName = this.IconFileName;
            csd.Arguments = this.Arguments;
            csd._MaterialTypeRegexpString = this._MaterialTypeRegexpString;
            csd._MaterialTypeRegexpStringChanged = this._MaterialTypeRegexpStringChanged;
            csd._CNCStrategyDescriptorBaseName = this._CNCStrategyDescriptorBaseName;

            // copy non-serialized values
            csd._MaterialTypeRegexp = this._MaterialTypeRegexp;
            csd.MaterialTypeIsRegExp = this.MaterialTypeIsRegExp;

            // feature dependency
            csd.FeatureDependency = this.FeatureDependency;
            csd.FeatureDependencyAlternative = this.FeatureDependencyAlternative;

            // copy all strategy parameters.
            if (this.StrategyParameterSelections != null)
            {
                foreach (CNCStrategyParameterSelection selType1 in this.StrategyParameterSelections)
                {
                    CNCStrategyParameterSelection newSel = selType1.CloneSelection();
                    csd.StrategyParameterSelections.Add(newSel);
                }
            }

            // This runs after the selections are cloned, so the kept or hinted choices land on the
            // clone's own selection objects.
            csd.ApplyCNCStrategyParameterSelection_if_possible(keep_CNCStrategyParameterSelection_if_possible, machineDescriptor, ProductionStrategyHint);

            csd._ScrewChannelsRequired = this._ScrewChannelsRequired;
            csd._ScrewChannelsSupported = this._ScrewChannelsSupported;
            csd._ScrewChannelsSupportedForPartAboveAbutments = this._ScrewChannelsSupportedForPartAboveAbutments;
            csd._TelescopesSupported = this._TelescopesSupported;
            csd._SecondaryTelescopesSupported = this._SecondaryTelescopesSupported;
            csd._SecondaryTelescopesOnly = this._SecondaryTelescopesOnly;
            csd._BridgesOnly = this._BridgesOnly;
            csd._BridgesSupported = this._BridgesSupported;
            csd._PostAndCoreSupported = this._PostAndCoreSupported;
            csd._InlaysSupported = this._InlaysSupported;
            csd._VeneersSupported = this._VeneersSupported;
            csd._OverpressSupported = this._OverpressSupported;
            csd._BiteSplintsSupported = this._BiteSplintsSupported;
            csd._BiteSplintToothSupported = this._BiteSplintToothSupported;
            csd._MockupToothSpecificStrategy = this._MockupToothSpecificStrategy;
            csd._WaterCooling = this._WaterCooling;
            csd._WaterCoolingAlwaysDisabled = this._WaterCoolingAlwaysDisabled;
            csd.CrownsOrCopingsSupported = this.CrownsOrCopingsSupported;
            csd.PonticsSupported = this.PonticsSupported;
            csd.AnatomySupported = this.AnatomySupported;
            csd.ConstructionTypeRestrictionRegExpString = this.ConstructionTypeRestrictionRegExpString;
            csd._IsGrindingStrategy = this._IsGrindingStrategy;
            csd._IsSupportHolderMaterialStrategy = this._IsSupportHolderMaterialStrategy;
            csd._IsRestrictedToHolderNameRegExString = this._IsRestrictedToHolderNameRegExString;
            csd._IsPremillAbutmentStrategy = this._IsPremillAbutmentStrategy;
            csd.IsProstheticBaseStrategy = this.IsProstheticBaseStrategy;
            csd.IsProstheticBaseUnderBridgeStrategy = this.IsProstheticBaseUnderBridgeStrategy;
            csd.IsProstheticToothStrategy = this.IsProstheticToothStrategy;
            csd.IsProstheticToothBridgeStrategy = this.IsProstheticToothBridgeStrategy;
            csd.IsProstheticMonoblockStrategy = this.IsProstheticMonoblockStrategy;
            csd.IsPreManufacturedDenture = this.IsPreManufacturedDenture;
            csd.IsVirtualGingivaStrategy = this.IsVirtualGingivaStrategy;
            csd._VirtualGingivaSupported = this._VirtualGingivaSupported;
            csd.WaxupBottomSupported = this.WaxupBottomSupported;
            csd.IsCutBackLibraryStrategy = this.IsCutBackLibraryStrategy;
            csd.IsPartialFrameworkStrategy = this.IsPartialFrameworkStrategy;
            csd.IsModelCreatorStrategy = this.IsModelCreatorStrategy;
            csd.OverrideCAMOutputFormat = this.OverrideCAMOutputFormat;
            csd._AllowImplantConstructionsWithInterface = this._AllowImplantConstructionsWithInterface;
            csd._AllowImplantConstructionsWithoutInterface = this._AllowImplantConstructionsWithoutInterface;
            csd._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            csd._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = this._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            // The tooth part list reference is shared with the clone, not copied.
            csd.ToothPartTypes = this.ToothPartTypes;
            
            // This goes through the getter, so an unset value is stored on the clone as an
            // explicit None. After that the clone no longer inherits this value from a base.
            csd._ForbiddenStrategyType = this.ForbiddenStrategyType;

            return csd;
        }

        // internal helper to copy attributes from incomplete strategy to an incomplete and lets this strategy look complete
        protected internal void _SetValuesFromCNCStrategyDescriptorBase(CNCStrategyDescriptor _CNCStrategyDescriptorBase)
        {
            if (_CNCStrategyDescriptorBase == null)
                return;
            if (this._StrategyFile == null)
                this._StrategyFile = _CNCStrategyDescriptorBase._StrategyFile;
            // The "Changed" flag is set by the property setter. A value the XML serializer wrote
            // keeps this instance's own material type, and a value never assigned is taken from
            // the base. A null value is always taken from the base.
            if (this.MaterialTypeRegexpString == null || !this._MaterialTypeRegexpStringChanged)
                this.MaterialTypeRegexpString = _CNCStrategyDescriptorBase.MaterialTypeRegexpString;
            if (this.IconFileName == null || !this._IconFileNameChanged)
                this.IconFileName = _CNCStrategyDescriptorBase.IconFileName;
            // Arguments counts as unset only while it is the exact string instance the field
            // initializer took from application settings. Reference comparison is used so that an
            // explicit value from the file, even one equal in content, is never replaced by the
            // base value.
            if (object.ReferenceEquals(this.Arguments, DentalData.Config.ApplicationSettings.NestingCAMSoftwareExecutableArguments))
                this.Arguments = _CNCStrategyDescriptorBase.Arguments;
            if (this.MaterialTypeIsRegExp == null)
                this.MaterialTypeIsRegExp = _CNCStrategyDescriptorBase.MaterialTypeIsRegExp;
            // int.MinValue is the marker for "not configured", set by the field initializer.
            if (this.IsDefaultStrategy == int.MinValue)
                this.IsDefaultStrategy = _CNCStrategyDescriptorBase.IsDefaultStrategy;
            if (this._AllowMultiPart == null)
                this._AllowMultiPart = _CNCStrategyDescriptorBase._AllowMultiPart;
            if (this.ColletTypeIndexRequired == null)
                this.ColletTypeIndexRequired = _CNCStrategyDescriptorBase.ColletTypeIndexRequired;
            if (this.ColletTypeKeywordRequired == null)
                this.ColletTypeKeywordRequired = _CNCStrategyDescriptorBase.ColletTypeKeywordRequired;
            if (this.StrategyFileAppendColletType == null)
                this.StrategyFileAppendColletType = _CNCStrategyDescriptorBase.StrategyFileAppendColletType;
            if (this._ScrewChannelsRequired == null)
                this._ScrewChannelsRequired = _CNCStrategyDescriptorBase._ScrewChannelsRequired;
            if (this._ScrewChannelsSupported == null)
                this._ScrewChannelsSupported = _CNCStrategyDescriptorBase._ScrewChannelsSupported;
            // The property and the field are the same storage here, so using the property or the
            // field gives the same result.
            if (this._ScrewChannelsSupportedForPartAboveAbutments == null)
                this.ScrewChannelsSupportedForPartAboveAbutments = _CNCStrategyDescriptorBase.ScrewChannelsSupportedForPartAboveAbutments;
            if (this._TelescopesSupported == null)
                this._TelescopesSupported = _CNCStrategyDescriptorBase._TelescopesSupported;
            if (this._SecondaryTelescopesOnly == null)
                this._SecondaryTelescopesOnly = _CNCStrategyDescriptorBase._SecondaryTelescopesOnly;
            if (this._SecondaryTelescopesSupported == null)
                this._SecondaryTelescopesSupported = _CNCStrategyDescriptorBase._SecondaryTelescopesSupported;
            if (this._BridgesOnly == null)
                this._BridgesOnly = _CNCStrategyDescriptorBase._BridgesOnly;
            if (this._BridgesSupported == null)
                this._BridgesSupported = _CNCStrategyDescriptorBase._BridgesSupported;
            if (this._PostAndCoreSupported == null)
                this._PostAndCoreSupported = _CNCStrategyDescriptorBase._PostAndCoreSupported;
            if (this._InlaysSupported == null)
                this._InlaysSupported = _CNCStrategyDescriptorBase._InlaysSupported;
            if (this._VeneersSupported == null)
                this._VeneersSupported = _CNCStrategyDescriptorBase._VeneersSupported;
            if (this._OverpressSupported == null)
                this._OverpressSupported = _CNCStrategyDescriptorBase._OverpressSupported;
            if (this._BiteSplintsSupported == null)
                this._BiteSplintsSupported = _CNCStrategyDescriptorBase._BiteSplintsSupported;
            if (this._BiteSplintToothSupported == null)
                this._BiteSplintToothSupported = _CNCStrategyDescriptorBase._BiteSplintToothSupported;
            if (this._MockupToothSpecificStrategy == null)
                this._MockupToothSpecificStrategy = _CNCStrategyDescriptorBase._MockupToothSpecificStrategy;
            if (this._WaterCooling == null)
                this._WaterCooling = _CNCStrategyDescriptorBase._WaterCooling;
            if (this._WaterCoolingAlwaysDisabled == null)
                this._WaterCoolingAlwaysDisabled = _CNCStrategyDescriptorBase._WaterCoolingAlwaysDisabled;
            if (this.CrownsOrCopingsSupported == null)
                this.CrownsOrCopingsSupported = _CNCStrategyDescriptorBase.CrownsOrCopingsSupported;
            if (this.PonticsSupported == null)
                this.PonticsSupported = _CNCStrategyDescriptorBase.PonticsSupported;
            if (this.AnatomySupported == null)
                this.AnatomySupported = _CNCStrategyDescriptorBase.AnatomySupported;
            if (this.ConstructionTypeRestrictionRegExpString == null)
                this.ConstructionTypeRestrictionRegExpString = _CNCStrategyDescriptorBase.ConstructionTypeRestrictionRegExpString;
            if (this._IsGrindingStrategy == null)
                this._IsGrindingStrategy = _CNCStrategyDescriptorBase._IsGrindingStrategy;
            if (this._IsSupportHolderMaterialStrategy == null)
                this._IsSupportHolderMaterialStrategy = _CNCStrategyDescriptorBase._IsSupportHolderMaterialStrategy;
            if (this._IsRestrictedToHolderNameRegExString == null)
                this._IsRestrictedToHolderNameRegExString = _CNCStrategyDescriptorBase._IsRestrictedToHolderNameRegExString;
            if (this._IsPremillAbutmentStrategy == null)
                this._IsPremillAbutmentStrategy = _CNCStrategyDescriptorBase._IsPremillAbutmentStrategy;

            // The base selections are cloned and appended after this strategy's own selections,
            // never merged by name. Calling this method twice with the same base therefore adds
            // the base selections twice.
            if (_CNCStrategyDescriptorBase.StrategyParameterSelections != null)
            {
                if (this.StrategyParameterSelections == null)
                    this.StrategyParameterSelections = new List<CNCStrategyParameterSelection>();
                foreach (CNCStrategyParameterSelection selType1 in _CNCStrategyDescriptorBase.StrategyParameterSelections)
                {
                    this.StrategyParameterSelections.Add(selType1.CloneSelection());
                }
            }
            if (this.IsProstheticBaseStrategy == null)
                this.IsProstheticBaseStrategy = _CNCStrategyDescriptorBase.IsProstheticBaseStrategy;
            if (this.IsProstheticBaseUnderBridgeStrategy == null)
                this.IsProstheticBaseUnderBridgeStrategy = _CNCStrategyDescriptorBase.IsProstheticBaseUnderBridgeStrategy;
            if (this.IsProstheticToothStrategy == null)
                this.IsProstheticToothStrategy = _CNCStrategyDescriptorBase.IsProstheticToothStrategy;
            if (this.IsProstheticToothBridgeStrategy == null)
                this.IsProstheticToothBridgeStrategy = _CNCStrategyDescriptorBase.IsProstheticToothBridgeStrategy;
            if (this.IsProstheticMonoblockStrategy == null)
                this.IsProstheticMonoblockStrategy = _CNCStrategyDescriptorBase.IsProstheticMonoblockStrategy;
            if (this.IsPreManufacturedDenture == null)
                this.IsPreManufacturedDenture = _CNCStrategyDescriptorBase.IsPreManufacturedDenture;
            if (this.IsVirtualGingivaStrategy == null)
                this.IsVirtualGingivaStrategy = _CNCStrategyDescriptorBase.IsVirtualGingivaStrategy;
            if (this._VirtualGingivaSupported == null)
                this._VirtualGingivaSupported = _CNCStrategyDescriptorBase._VirtualGingivaSupported;
            if (this.WaxupBottomSupported == null)
                this.WaxupBottomSupported = _CNCStrategyDescriptorBase.WaxupBottomSupported;
            if (this.IsPartialFrameworkStrategy == null)
                this.IsPartialFrameworkStrategy = _CNCStrategyDescriptorBase.IsPartialFrameworkStrategy;
            if (this.IsModelCreatorStrategy == null)
                this.IsModelCreatorStrategy = _CNCStrategyDescriptorBase.IsModelCreatorStrategy;
            if (this.IsCutBackLibraryStrategy == null)
                this.IsCutBackLibraryStrategy = _CNCStrategyDescriptorBase.IsCutBackLibraryStrategy;
            if (this.OverrideCAMOutputFormat == null)
                this.OverrideCAMOutputFormat = _CNCStrategyDescriptorBase.OverrideCAMOutputFormat;
            if (this._AllowImplantConstructionsWithInterface == null)
                this._AllowImplantConstructionsWithInterface = _CNCStrategyDescriptorBase._AllowImplantConstructionsWithInterface;
            if (this._AllowImplantConstructionsWithoutInterface == null)
                this._AllowImplantConstructionsWithoutInterface = _CNCStrategyDescriptorBase._AllowImplantConstructionsWithoutInterface;
            if (this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords == null)
                this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = _CNCStrategyDescriptorBase._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            if (this._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords == null)
                this._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = _CNCStrategyDescriptorBase._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;

            var toothTypesOfBase = _CNCStrategyDescriptorBase.ToothPartTypes;
            var toothTypesOfMe = this.ToothPartTypes;
            // The base list instance is shared, not copied. Changing the list through one strategy
            // changes it for the other strategy as well.
            if (!object.ReferenceEquals(toothTypesOfBase, toothTypesOfMe) && toothTypesOfBase != null && toothTypesOfMe == null)
                this._ToothPartTypes = toothTypesOfBase;

            if (this.FeatureDependency == null)
                this.FeatureDependency = _CNCStrategyDescriptorBase.FeatureDependency;
            if (this.FeatureDependencyAlternative == null)
                this.FeatureDependencyAlternative = _CNCStrategyDescriptorBase.FeatureDependencyAlternative;

            if (this._ForbiddenStrategyType == null)
                this._ForbiddenStrategyType = _CNCStrategyDescriptorBase._ForbiddenStrategyType;
        }

        #region generic getters setters

        /// <summary>
        /// key for info mark to overwrite all other settings after found in defaultStrategies file.
        /// </summary>
        [XmlAttribute("IsAbstract")]
        public bool IsAbstract
        {
            get { return this._IsAbstract.GetValueOrDefault(false); }
            set { this._IsAbstract = value; }
        }
        public ForbiddenStrategyType ForbiddenStrategyType
        {
            get
            {
                return this._ForbiddenStrategyType.GetValueOrDefault(DentalNesting.ForbiddenStrategyType.None);
            }
            set
            {
                this._ForbiddenStrategyType = value;
            }
        }

        [XmlAttribute("CNCStrategyDescriptorBase")]
        public string CNCStrategyDescriptorBaseName 
        {
            // optional reference to the nesting layout to be used which is same as file name without path and extension
            get
            {
                return _CNCStrategyDescriptorBaseName;
            }
            set
            {
                _CNCStrategyDescriptorBaseName = value;
            }
        }
        /// <summary>
        /// Strategy name to be shown in UI
        /// </summary>
        public string StrategyName 
        {
            get
            {
                return this._StrategyName;
            }
            set
            {
                this._StrategyName = value;
            }
        }
        public string StrategyFile
        {
            get
            {
                return this._StrategyFile;
            }
            set
            {
                this._StrategyFile = value;
            }
        }

        /// <summary>
        /// Returns null without a machine, otherwise true or false. The holder pattern is compiled
        /// lazily and ignores case. An invalid pattern is reported, then cleared, so later calls
        /// skip the check instead of reporting again. When a pattern is set, at least one holder of
        /// the machine must match it, and the given block's holder configuration must match it too.
        /// After that, every selected parameter may veto on its own.
        /// </summary>
        public bool? IsRestrictedToHolderNameCheck(MachineDescriptor CurrentMachine, MaterialBlockTypeDescriptor MaterialBlockTypeDescriptor)
        {
            if (CurrentMachine == null)
                return null;

            if (!string.IsNullOrWhiteSpace(this.IsRestrictedToHolderNameRegExString))
            {
                if (this._IsRestrictedToHolderNameRegEx == null)
                {
                    // compile
                    try
                    {
                        this._IsRestrictedToHolderNameRegEx = new Regex(RegexAddWordBoundaryIfRequired(this.IsRestrictedToHolderNameRegExString), RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        // The field is cleared directly rather than through the setter, so the
                        // cached regex stays null.
                        this._IsRestrictedToHolderNameRegExString = null;
                        ExoMessageBox.Show("Invalid IsRestrictedToHolderNameRegEx for CNCStrategy:" + this.StrategyName + ". " + ex);
                    }
                }

                if (this._IsRestrictedToHolderNameRegEx != null)
                {
                    if (CurrentMachine.MaterialHolderDescriptors == null || CurrentMachine.MaterialHolderDescriptors.Count == 0)
                        return false;
                    if (!CurrentMachine.MaterialHolderDescriptors.Any(p => !string.IsNullOrEmpty(p.MachineHolderConfigurationName) && this._IsRestrictedToHolderNameRegEx.IsMatch(p.MachineHolderConfigurationName)))
                        return false;

                    if (MaterialBlockTypeDescriptor != null)
                    {
                        if (string.IsNullOrEmpty(MaterialBlockTypeDescriptor.HolderConfigurationName) ||
                            !this._IsRestrictedToHolderNameRegEx.IsMatch(MaterialBlockTypeDescriptor.HolderConfigurationName))
                            return false;
                    }
                }
            }
            if (this.StrategyParameterSelections != null && this.StrategyParameterSelections.Count > 0)
            {
                foreach (DentalNesting.CNCStrategyParameterSelection sel in this.StrategyParameterSelections)
                {
                    DentalNesting.CNCStrategyParameter param = sel.LastSelection;
                    if (param != null)
                    {
                        var result = param.IsRestrictedToHolderNameCheck(CurrentMachine, MaterialBlockTypeDescriptor);
                        if (result == false)
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when there is no machine. Water cooling is compared only when the strategy
        /// does not disable water entirely and the machine states whether it has cooling. A
        /// material that requires cooling fails only on a machine that explicitly reports no
        /// cooling.
        /// </summary>
        public bool? IsValidForMachine(MachineDescriptor CurrentMachine, MaterialBlockTypeDescriptor MaterialBlockTypeDescriptor)
        {
            var self = this;
            if (CurrentMachine != null)
            {
                if (!self.WaterCoolingAlwaysDisabled.GetValueOrDefault(false) && CurrentMachine.HasWaterCooling != null)
                {
                    if (self.WaterCooling != null)
                    {
                        if (self.WaterCooling != CurrentMachine.HasWaterCooling.GetValueOrDefault(false))
                            return false;
                    }
                    
                    if (MaterialBlockTypeDescriptor != null && MaterialBlockTypeDescriptor.WaterCoolingRequired.HasValue && MaterialBlockTypeDescriptor.WaterCoolingRequired.Value)
                    {
                        if (!CurrentMachine.HasWaterCooling.GetValueOrDefault(true))
                            return false;
                    }
                }
                var ir = this.IsRestrictedToHolderNameCheck(CurrentMachine, MaterialBlockTypeDescriptor);
                // An unknown holder result (null) does not reject the strategy.
                if (!ir.GetValueOrDefault(true))
                    return false;

                if (CurrentMachine != null)
                {
                    if (!this.IsCNCStrategyColletTypeValidForMachine(CurrentMachine))
                        return false; // for example srot that mills only with 10mm
                }

                return true;
            }
            return null;
        }

        /// <summary>
        /// A null descriptor throws instead of returning false. The grinding and support-holder
        /// flags are compared only when this strategy sets them. The premill flag is always
        /// compared, and unconfigured strategies count as non-premill, apart from the
        /// "PremillAbutment" name prefix rule.
        /// </summary>
        public bool IsValidMaterialDescriptor(MaterialBlockTypeDescriptor mdesc)
        { 
            if (mdesc == null)
                throw new NullReferenceException("IsValidMaterialDescriptor mdesc");

            if (!this.IsValidMaterialType(mdesc.MaterialType))
                return false;

            if (this.IsGrindingStrategy != null)
            {
                if (mdesc.IsGrindingMaterial != this.IsGrindingStrategy.Value)
                    return false;
            }
            
            if (this.IsSupportHolderMaterialStrategy != null)
            {
                if (mdesc.IsSupportHolderMaterial != this.IsSupportHolderMaterialStrategy.Value)
                    return false;
            }

            if (this.IsPremillAbutmentStrategy != mdesc.IsPremillAbutment)
                return false;

            return true;
        }

        /// <summary>
        /// Check if materialName is matching this._MaterialTypeRegexp.
        /// </summary>
        /// <param name="materialName">a material type string for validation</param>
        /// <returns>true if materialName is matching</returns>
        public bool IsValidMaterialType(string materialName)
        {
            if (materialName == null || materialName == "")
                return true;
            if (this._MaterialTypeRegexpString == null || this._MaterialTypeRegexpString == "")
                return true;
            if (this.MaterialTypeIsRegExp == null)
            {
                if (this._MaterialTypeRegexpString.Contains("*") || this._MaterialTypeRegexpString.Contains("?"))
                    this.MaterialTypeIsRegExp = true;
            }
            if (this.MaterialTypeIsRegExp.GetValueOrDefault(false) == false)
                return materialName.ToLowerInvariant() == this._MaterialTypeRegexpString.ToLowerInvariant();

            if (this._MaterialTypeRegexp == null)
            {
                try
                {
                    this._MaterialTypeRegexp = new Regex(RegexAddWordBoundaryIfRequired(this._MaterialTypeRegexpString), RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    // After a failed compile the pattern falls back to plain-string comparison on
                    // later calls, while this call returns false.
                    this.MaterialTypeIsRegExp = false;
                    ExoMessageBox.Show("Invalid MaterialType-Regexp for CNCStrategy:" + this.StrategyName + ". " + ex);
                    return false;
                }
            }
            return this._MaterialTypeRegexp.IsMatch(materialName);
        }

        private static string RegexAddWordBoundaryIfRequired(string str)
        {
            return MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(str);
        }

        public bool? MaterialTypeIsRegExp { get; set; }

        /// <summary>
        /// regexp to determine for MaterialBlock type. Compared as plain string unless it is flagged as regexp or contains "*" or "?"
        /// </summary>
        [XmlElement("MaterialType")]
        public string MaterialTypeRegexpString
        {
            get
            {
                return this._MaterialTypeRegexpString;
            }
            set
            {
                this._MaterialTypeRegexpString = value;
                this._MaterialTypeRegexpStringChanged = true;

            }
        }

        /// <summary>
        /// path to icon, optional
        /// </summary>
        public string IconFileName
        {
            get
            {
                return _IconFileName;
            }
            set
            {
                _IconFileName = value;
                _IconFileNameChanged = true;
            }
        }

        /// <summary>
        /// Arguments for execution of CAM. Paths will be expanded by application context
        /// </summary>
        [XmlElement("Arguments")]
        public string Arguments
        {
            get
            {
                return this._Arguments;
            }
            set
            {
                this._Arguments = value;
            }
        }

        /// <summary>
        /// CAM is able to cut screw-channels to most of the reconstructions
        /// </summary>
        public bool? ScrewChannelsSupported
        {
            // A strategy that requires screw channels always reports them as supported, whatever
            // value is stored.
            get
            {
                if (_ScrewChannelsRequired.GetValueOrDefault(false))
                    return true;
                else
                    return _ScrewChannelsSupported;
            }
            set
            {
                _ScrewChannelsSupported = value;
            }
        }

        /// <summary>
        /// optional properties for construction selection
        /// </summary>
        public bool? ScrewChannelsSupportedForPartAboveAbutments
        {
            get
            {
                return _ScrewChannelsSupportedForPartAboveAbutments;
            }
            set
            {
                _ScrewChannelsSupportedForPartAboveAbutments = value;
            }
        }

        /// <summary>
        /// CAM is not able to mill a construction without an implant hole.
        /// </summary>
        public bool? ScrewChannelsRequired
        {
            get
            {
                return this._ScrewChannelsRequired;
            }
            set
            {
                this._ScrewChannelsRequired = value;
            }
        }

        /// <summary>
        /// CAM is able to cut primary telescopes to reconstructions
        /// </summary>
        public bool? TelescopesSupported
        {
            get
            {
                return this._TelescopesSupported;
            }
            set
            {
                this._TelescopesSupported = value;
            }
        }

        /// <summary>
        /// CAM is able to cut secondary telescopes to reconstructions
        /// </summary>
        public bool? SecondaryTelescopesSupported
        {
            get
            {
                return this._SecondaryTelescopesSupported;
            }
            set
            {
                this._SecondaryTelescopesSupported = value;
            }
        }

        /// <summary>
        /// CAM is able to cut secondary telescopes to reconstructions. It can not create primary telescopes
        /// </summary>
        public bool? SecondaryTelescopesOnly
        {
            get
            {
                return this._SecondaryTelescopesOnly;
            }
            set
            {
                this._SecondaryTelescopesOnly = value;
            }
        }

        /// <summary>
        /// CAM is able to mill only large bridges
        /// </summary>
        public bool? BridgesOnly
        {
            get
            {
                return this._BridgesOnly;
            }
            set
            {
                this._BridgesOnly = value;
            }
        }

        /// <summary>
        /// CAM is able to mill large bridges without the mesh optimation and faster
        /// </summary>
        public bool? BridgesSupported
        {
            get
            {
                return this._BridgesSupported;
            }
            set
            {
                this._BridgesSupported = value;
            }
        }

        /// <summary>
        /// CAM is able to mill post and core
        /// </summary>
        public bool? PostAndCoreSupported
        {
            get
            {
                return this._PostAndCoreSupported;
            }
            set
            {
                this._PostAndCoreSupported = value;
            }
        }

        /// <summary>
        /// CAM is able to mill Inlays
        /// </summary>
        public bool? InlaysSupported
        {
            get
            {
                return this._InlaysSupported;
            }
            set
            {
                this._InlaysSupported = value;
            }
        }

        /// <summary>
        /// CAM is able to mill Veneers
        /// </summary>
        public bool? VeneersSupported
        {
            get
            {
                return this._VeneersSupported;
            }
            set
            {
                this._VeneersSupported = value;
            }
        }
        /// <summary>
        /// CAM is able to mill Overpress
        /// </summary>
        public bool? OverpressSupported
        {
            get
            {
                return this._OverpressSupported;
            }
            set
            {
                this._OverpressSupported = value;
            }
        }

        /// <summary>
        /// strategy can build bite splints; falls back to the application default when not configured
        /// </summary>
        public bool? BiteSplintsSupported
        {
            get
            {
                if (_BiteSplintsSupported != null)
                    return _BiteSplintsSupported;
                else
                    return DentalData.Config.ApplicationSettings.NestingMaterialStrategiesBiteSplintSupportedDefault;
            }
            set
            {
                this._BiteSplintsSupported = value;
            }
        }

        public bool? BiteSplintToothSupported
        {
            get
            {
                return this._BiteSplintToothSupported;
            }
            set
            {
                this._BiteSplintToothSupported = value;
            }
        }

        /// <summary>
        /// Strategy needs to display model-number of a tooth. For example, to print a model-3-shim, you have to position the shim to tooth 3
        /// </summary>
        public bool? MockupToothSpecificStrategy
        {
            get
            {
                // When not configured, the application setting being on gives an explicit true,
                // and otherwise null.
                if (_MockupToothSpecificStrategy != null)
                    return this._MockupToothSpecificStrategy;
                if (DentalData.Config.ApplicationSettings.NestingMaterialStrategiesMockupToothSpecificDefault)
                    return true;
                return null;
            }
            set
            {
                this._MockupToothSpecificStrategy = value;
            }
        }

        /// <summary>
        /// CAM wet-mode has to be enabled
        /// </summary>
        public bool? WaterCooling
        {
            get
            {
                return this._WaterCooling;
            }
            set
            {
                this._WaterCooling = value;
            }
        }

        /// <summary>
        /// flags if the comment into a particular machine configuration. If this option is chosen, the machine should not use water at all.
        /// </summary>
        public bool? WaterCoolingAlwaysDisabled
        {
            get
            {
                return this._WaterCoolingAlwaysDisabled;
            }
            set
            {
                this._WaterCoolingAlwaysDisabled = value;
            }
        }

        /// <summary>
        /// Strategy mills a grinding material
        /// </summary>
        public bool? IsGrindingStrategy
        {
            get
            {
                return this._IsGrindingStrategy;
            }
            set
            {
                this._IsGrindingStrategy = value;
            }
        }

        /// <summary>
        /// Strategy mills a support-holder configuration
        /// </summary>
        public bool? IsSupportHolderMaterialStrategy
        {
            get
            {
                return this._IsSupportHolderMaterialStrategy;
            }
            set
            {
                this._IsSupportHolderMaterialStrategy = value;
            }
        }

        /// <summary>
        /// the strategy must be executed by a machine having a matching holder config, like "" (default), "*SKY1*", "*HD3|HD1.6*", "HD1+16"
        /// </summary>
        [XmlElement("IsRestrictedToHolderName")]
        public string IsRestrictedToHolderNameRegExString  
        {
            get
            {
                return _IsRestrictedToHolderNameRegExString;
            }
            set
            {
                // The cached regex is reset so the next check compiles the new pattern.
                _IsRestrictedToHolderNameRegExString = value;
                this._IsRestrictedToHolderNameRegEx = null;
            }
        }
        /// <summary>
        /// true if the milled strategy mills a premill abutment material. Strategies not configured are not IsPremillAbutmentStrategy and are not compatible with a premill abutment
        /// </summary>
        public bool IsPremillAbutmentStrategy
        {
            get
            {
                // When not configured, the value comes from the name prefix, compared
                // case-sensitively. "PremillAbutment_Ti" is true, "premillAbutment" is false.
                return this._IsPremillAbutmentStrategy.GetValueOrDefault(this.StrategyName != null && this.StrategyName.StartsWith("PremillAbutment"));
            }
            set
            {
                this._IsPremillAbutmentStrategy = value;
            }
        }

        public bool? CrownsOrCopingsSupported { get; set; }
        public bool? PonticsSupported { get; set; }
        public bool? AnatomySupported { get; set; }

        public bool? IsProstheticToothStrategy { get; set; }
        public bool? IsProstheticToothBridgeStrategy { get; set; }
        public bool? IsProstheticBaseStrategy { get; set; }
        public bool? IsProstheticBaseUnderBridgeStrategy { get; set; }
        public bool? IsProstheticMonoblockStrategy { get; set; }
        public bool? IsPreManufacturedDenture { get; set; }
        public bool? IsVirtualGingivaStrategy { get; set; }
        /// <summary>
        /// virtual gingiva setter auto-enabled per default
        /// </summary>
        public bool? VirtualGingivaSupported
        {
            // When not configured, prosthetic base, base-under-bridge, monoblock and
            // premanufactured denture strategies report true.
            get
            {
                if (this._VirtualGingivaSupported == null)
                {
                    if (this.IsProstheticBaseStrategy == true)
                        return true; // always on for prosthetic base
                    if (this.IsProstheticBaseUnderBridgeStrategy == true)
                        return true; // always on for prosthetic base
                    if (this.IsProstheticMonoblockStrategy == true)
                        return true; // always on for prosthetic base
                    if (this.IsPreManufacturedDenture == true)
                        return true; // always on for prosthetic base
                }
                return this._VirtualGingivaSupported;
            }
            set
            {
                this._VirtualGingivaSupported = value;
            }
        }

        public bool? IsPartialFrameworkStrategy { get; set; }
        public bool? IsModelCreatorStrategy { get; set; }
        public bool? IsCutBackLibraryStrategy { get; set; }
        public string OverrideCAMOutputFormat { get; set; }

        /// <summary>
        /// true, if this strategy can build implant constructions without the attached interface
        /// </summary>
        public bool? AllowImplantConstructionsWithoutInterface
        {
            get
            {
                if (this._AllowImplantConstructionsWithoutInterface != null)
                    return this._AllowImplantConstructionsWithoutInterface.Value;

                // The explicit value wins. Premill strategies always allow. Otherwise,
                // allow-keywords enable the strategy when the setting for this case is on, and if
                // they do not, the application setting decides.
                if (!this.IsPremillAbutmentStrategy)
                {
                    if (!string.IsNullOrWhiteSpace(this.AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords) 
                        && DentalData.Config.ApplicationSettings.NestingAllowImplantConstructionsWithoutInterfaceWithoutPremillWhenCAMKeywordsExist) // implicit rule allwoed without premill if import library contains CAMKeywords
                        return true;

                    return this._AllowImplantConstructionsWithoutInterface.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingAllowImplantConstructionsWithoutInterfaceWithoutPremill); // default rule: forbidden without premill
                }
                else
                    return true; // allows with interface and also without interface in premill mode
            }

            set
            {
                this._AllowImplantConstructionsWithoutInterface = value;
            }
        }

        /// <summary>
        /// false = flag the CAM-Strategy to not allowed for implants that has no interface, true= flags implant to allowed if it has them without any CAM-Keyword (or with).
        /// </summary>
        public string AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get
            {
                return this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            set
            {
                this._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
            }
        }

        /// <summary>
        /// true, if this strategy can build implant constructions with the attached interface         
        /// </summary>
        public bool? AllowImplantConstructionsWithInterface
        {
            // When the value is not configured and the forbidding setting is on, having
            // allow-without-interface keywords makes this false. Otherwise the result is null,
            // which means no stated preference.
            get
            {
                if (this._AllowImplantConstructionsWithInterface != null)
                    return this._AllowImplantConstructionsWithInterface.Value;

                if (DentalData.Config.ApplicationSettings.NestingCAMStrategyImplantLibraryEntryWithInterface_ToTrue_ForbidsStrategiesWith_ImplantLibraryEntryAllowDirectMillingWithoutInterfaceInCAMKeywords
                    && !string.IsNullOrWhiteSpace(this.AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords) )
                {
                    return false; // forbid explicit with interface
                }
                return null; // not specfied, allowed if compatible.
            }
            set
            {
                this._AllowImplantConstructionsWithInterface = value;
            }
        }

        /// <summary>
        /// forbid implantconstructions without interface to this strategy if it hast this CAMKeyword in ConstructionDataPackage.
        /// </summary>
        public string ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get
            {
                return this._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            set
            {
                this._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
            }
        }

        /// <summary>
        /// Only constructions matching the given regular expression are allowed. Nothing for do-not-care
        /// </summary>
        [XmlElement("ConstructionTypes")]
        public string ConstructionTypeRestrictionRegExpString {get; set;}

        /// <summary>
        /// Only constructions matching the given regular expression are allowed. Nothing for do-not-care. The regex is escaped and matched ever.
        /// </summary>
        public Regex ConstructionTypeRestrictionRegExp
        {
            // Compiled lazily and cached. If the pattern is invalid it is reported and the string
            // is cleared, so later calls return null, which means no restriction. Changing the
            // string after it has been compiled does not reset the cache.
            get
            {
                if (this.ConstructionTypeRestrictionRegExpString == null || this.ConstructionTypeRestrictionRegExpString == "")
                    return null;
                if (this._ConstructionTypeRestrictionRegExp == null)
                {
                    try
                    {
                        this._ConstructionTypeRestrictionRegExp = new Regex(RegexAddWordBoundaryIfRequired(this.ConstructionTypeRestrictionRegExpString), RegexOptions.IgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        DentalConfig.ExoMessageBox.Show("Invalid Regular expression \""
                            + this.ConstructionTypeRestrictionRegExpString + "\" for Strategy ReconstructionTypes with strategy name=" + this.StrategyName + ". " + ex);
                        this.ConstructionTypeRestrictionRegExpString = null;
                    }
                }
                return this._ConstructionTypeRestrictionRegExp;
            }
        }

        /// <summary>
        /// return true if the given string has not passed the regexp filteer
        /// </summary>
        /// <param name="recoTypeTypeString">a ConstructionType.ReconstructionTypes element</param>
        /// <returns>true if the given construction type is forbidden, string (not enum) for performance.</returns>
        public bool IsForbiddenConstructionType(String recoTypeTypeString)
        {
            if (recoTypeTypeString == null || recoTypeTypeString == "")
                return false; // empty input. not possible do calculate.
            if (this.ConstructionTypeRestrictionRegExp == null)
                return false; // strategy allows all

            return !this.ConstructionTypeRestrictionRegExp.IsMatch(recoTypeTypeString);
        }
        /// <summary>
        /// return true if the given enum has not passed the regexp filteer
        /// </summary>
        /// <param name="recoTypeStrings">an array of ConstructionType.ReconstructionTypes element</param>
        /// <returns>true if the given construction type is forbidden</returns>
        public bool IsForbiddenConstructionType(IEnumerable<String> recoTypeStrings)
        {
            if (recoTypeStrings == null)
                return false; // invalid input. not possible to calculate.
            if (this.ConstructionTypeRestrictionRegExp == null)
                return false; // strategy allows all
            bool hasStrings = false;
            foreach (var reco in recoTypeStrings)
            {
                if (this.IsForbiddenConstructionType(reco))
                    return true;
                hasStrings = true;
            }
            if (!hasStrings)
            {
                if (this.ConstructionTypeRestrictionRegExp != null)
                if (!this.ConstructionTypeRestrictionRegExp.IsMatch(""))
                    return true; // regex does not match empty string, return forbidden
            }
            return false;
        }

        /// <summary>
        /// An empty or unset list of this strategy accepts all. When this strategy lists types, a
        /// reconstruction with no types is rejected, and every type of the reconstruction must be
        /// in this strategy's list.
        /// </summary>
        public bool IsCompatibleToothPartTypeList(HashSet<ToothPartType> toothPartTypesOfReco)
        {
            if (this._ToothPartTypes == null || this._ToothPartTypes.Count == 0)
                return true;
            if (toothPartTypesOfReco == null || toothPartTypesOfReco.Count == 0)
                return false;

            foreach (var toothPartTypeOfReco in toothPartTypesOfReco)
            {
                if (!this._ToothPartTypes.Contains(toothPartTypeOfReco))
                    return false;
            }
            return true;
        }

        [XmlIgnore]
        public List<ToothPartType> ToothPartTypes
        {
            get
            {
                return this._ToothPartTypes;
            }
            set
            {
                this._ToothPartTypes = value;
            }
        }

        /// <summary>
        /// Merges the two XML shapes of tooth part types into one typed list. It runs at most once
        /// per instance, and only when no list is set yet, so a list inherited or assigned before
        /// this call is kept. Tokens that do not parse as ToothPartType are traced and dropped, and
        /// duplicates are removed; for example "Crown, Crown, Foo" yields one Crown entry.
        /// </summary>
        public void FinishXmlDeserialization()
        {
            if (this._FinishXmlDeserializationDone == true)
                return;
            this._FinishXmlDeserializationDone = true;
            if (this._ToothPartTypes == null)
            {
                // A single ToothPartType element is appended to the list form, so both XML shapes
                // end up in the same list before parsing.
                if (!string.IsNullOrEmpty(this._ToothPartTypeFromXmlDeserialization) && this._ToothPartTypesFromXmlDeserialization != null)
                {
                    this._ToothPartTypesFromXmlDeserialization.Add(this._ToothPartTypeFromXmlDeserialization);
                    this._ToothPartTypeFromXmlDeserialization = null;
                }
                if (this._ToothPartTypesFromXmlDeserialization != null && this._ToothPartTypesFromXmlDeserialization.Count > 0)
                {
                    List<ToothPartType> r = new List<ToothPartType>();
                    foreach (string text1 in this._ToothPartTypesFromXmlDeserialization)
                    {
                        ToothPartType t;
                        if (!Enum.TryParse(text1, out t))
                        {
                            System.Diagnostics.Trace.WriteLine("WARNING: Nesting could not parse ToothPartType:" + text1);
                        }
                        else if (!r.Contains(t))
                        {
                            r.Add(t);
                        }
                    }
                    this._ToothPartTypes = r;
                    // The raw string list is set to null after conversion. Later code must read
                    // ToothPartTypes, not this list.
                    this._ToothPartTypesFromXmlDeserialization = null;
                }

            }
        }

        /// <summary>
        /// true if the strategy defines constraints that effect the auto-strategy-selection
        /// </summary>
        public bool HasReconstructionFilterDefinitions
        {
            // Any set capability flag counts, and so does any listed tooth part type. The mockup
            // flag counts only when it is true. Values that come from application defaults are
            // ignored, because raw fields are read here.
            get
            {
                if (this.ToothPartTypes != null && this.ToothPartTypes.Count > 0)
                    return true;

                if (this._SecondaryTelescopesSupported == null && this._SecondaryTelescopesOnly == null && this._TelescopesSupported == null && this._ScrewChannelsSupported == null && this._InlaysSupported == null && this._PostAndCoreSupported == null
                   && this._BiteSplintsSupported == null && this._BiteSplintToothSupported == null && this._MockupToothSpecificStrategy != true && this._VeneersSupported == null && this._OverpressSupported == null
                   && this.CrownsOrCopingsSupported == null && this.PonticsSupported == null && this.AnatomySupported == null && this.BridgesOnly == null && this.BridgesSupported == null && this.WaxupBottomSupported == null
                   && this.ScrewChannelsSupportedForPartAboveAbutments == null
                   )
                    return false;

                return true;
            }
        }

        public int IsDefaultStrategy
        {
            get
            {
                return this._IsDefaultStrategy;
            }
            set
            {
                this._IsDefaultStrategy = value;
            }
        }

        /// <summary>
        /// true if a strategy is able to run on multiple constructions on same machine run. Like multi-part-cad. Checked by optimizaton algorithm
        /// </summary>
        public bool? AllowMultiPart 
        {
            get
            {
                return _AllowMultiPart;
            }
            set
            {
                _AllowMultiPart = value;
            }
        }

        /// <summary>
        /// provides XmlSerialization for shadow property ColletTypeIndexRequired
        /// </summary>
        [XmlAttribute("ColletTypeIndexRequired")]
        public int XmlDeserializationColletTypeIndexRequired
        {
            // -1 represents null in XML. Any negative value that is read back becomes null.
            get
            {
                return this.ColletTypeIndexRequired.GetValueOrDefault(-1);
            }
            set
            {
                if (value < 0)
                    this.ColletTypeIndexRequired = null;
                else
                    this.ColletTypeIndexRequired = value;
            }
        }

        /// <summary>
        /// This loads the icon file as image.  
        /// </summary>
        /// <returns>icon file as imagesource</returns>
        public System.Windows.Media.ImageSource Icon
        {
            // Relative paths are resolved against the application directory. A path that is not
            // found falls back to the shared icon lookup by the raw name. Errors are reported and
            // give null.
            get
            {
                try
                {
                    if(IconFileName == null || IconFileName == "")
                        return null;
                    string iconPath = this.IconFileName;
                    if(!Path.IsPathRooted(iconPath))
                        iconPath = ((DentalConfig.ApplicationSettingsProviderBase)DentalData.Config.ApplicationSettings).AppDir + @"\" + iconPath;
                    iconPath = iconPath.Replace("/", @"\");
                    if (File.Exists(iconPath) == false)
                    {
                        // The lookup uses the raw configured name, not the resolved path.
                        return DentalConfig.ConfigBase.Icon[IconFileName];
                    }
                    Uri uri = new Uri(iconPath);
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.DecodePixelHeight = 0;
                    image.DecodePixelWidth = 0;
                    image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    image.UriSource = uri;
                    image.EndInit();
                    return image;
                }
                catch (Exception ex)
                {
                    DentalConfig.ErrorReporting.HandleException(ex, false);
                }
                return null;
            }
        }

        #endregion

    }

}
