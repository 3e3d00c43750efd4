using DentalConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


namespace DentalNesting
{
    [Serializable]
    [XmlRoot("StrategyParameterSelection")]
    public class CNCStrategyParameterSelection
    {
        [XmlAttribute]
        public string Name = "UnknownParameterSelection";
        [XmlElement("StrategyParameter")]
        public List<CNCStrategyParameter> StrategyParameters = new List<CNCStrategyParameter>();

        [XmlAttribute("Default")]
        public string StrategyParameterDefaultName;
        [XmlElement]
        public string FeatureDependency { get; set; }
        [XmlElement]
        public string FeatureDependencyAlternative { get; set; }

        [XmlAttribute("IsHidden")]
        public bool IsHidden;
        [XmlAttribute("IsHiddenWithMultipleReconstructions")]
        public bool IsHiddenWithMultipleReconstructions;

        [XmlAttribute("IsSingleReconstructionParameter")]
        public bool IsSingleReconstructionParameter;

        [XmlAttribute("IsExpertFeature")]
        public bool IsExpertFeature;


        [XmlIgnore]
        public int? ColletTypeIndexRequired = null;
        /// <summary>
        /// XML attributes cannot carry a nullable int, so -1 stands for "no requirement"; any
        /// negative value read back becomes null.
        /// </summary>
        [XmlAttribute("ColletTypeIndexRequired")]
        public int XmlDeserializationColletTypeIndexRequired
        {
            get
            {
                return ColletTypeIndexRequired ?? -1;
            }
            set
            {
                if (value < 0)
                {
                    ColletTypeIndexRequired = null;
                }
                else
                {
                    ColletTypeIndexRequired = value;
                }
            }
        }

        [XmlAttribute]
        public string ColletTypeKeywordRequired;

        public bool IsMandatory
        {
            get
            {
                // Only an empty string counts as mandatory; a null default name (attribute absent)
                // does not.
                return StrategyParameterDefaultName != null && StrategyParameterDefaultName.Length == 0;
            }
        }

        private CNCStrategyParameter? _LastSelection = null;
        private bool? _LastSelectionIsDefaultOnly = null;

        /// <summary>
        /// Select a possible/valid CNCStrategyParameter by reference (eg when initializing combobox or toggle menu).
        /// If none valid exists, keep default 
        /// </summary>
        public void SelectCNCStrategyParameterDefault(bool onlyIfNoSelectionExists, List<RunCNCConstruction>? rncsOrNull, MachineDescriptor? machineDescriptor)
        {
            // When onlyIfNoSelectionExists is set, a kept selection is replaced only if it is null
            // or the check returns false; an undecided check (null) keeps it.
            if (!onlyIfNoSelectionExists || LastSelection == null || !IsCNCStrategyParameterPossibleForRunCNCConstructions(LastSelection, rncsOrNull, machineDescriptor).GetValueOrDefault(true)) // select default value
            {
                // Assigning a new value sets LastSelectionIsDefaultOnly to false in the setter, so
                // the flag must be set to true after this assignment, not before.
                LastSelection = GetDefault(rncsOrNull, machineDescriptor);
                LastSelectionIsDefaultOnly = true;
            }
        }

        /// <summary>
        /// Checks if StrategyParameter '<paramref name="sp"/>' is valid for selection (RestrictedToImplantLibraryCAMDescriptor, etc).
        /// Set 'rncs' to Construction or null, and provide machine.
        /// </summary>
        public bool? IsCNCStrategyParameterPossibleForRunCNCConstructions(CNCStrategyParameter? sp, RunCNCConstruction? rncsOrNull, MachineDescriptor? machineDescriptor)
        {
            if (rncsOrNull == null || sp == null)
            {
                // A null result means "cannot decide"; callers read it with ?? true or
                // GetValueOrDefault(true), so it acts as allowed.
                return null;
            }
            return IsCNCStrategyParameterPossibleForRunCNCConstructions(sp, new List<RunCNCConstruction>() { rncsOrNull }, machineDescriptor);
        }

        /// <summary>
        /// Checks if StrategyParameter '<paramref name="sp"/>' is valid for selection (RestrictedToImplantLibraryCAMDescriptor, etc).
        /// Set 'rncs' to Construction or null, and provide machine.
        /// </summary>
        public bool? IsCNCStrategyParameterPossibleForRunCNCConstructions(CNCStrategyParameter? sp, List<RunCNCConstruction>? rncsOrNull, MachineDescriptor? machineDescriptor)
        {
            if (sp == null)
            {
                return null;
            }

            // When constructions are given, the machine's collet type and the implant library
            // restriction decide; an undecided check counts as allowed.
            if (rncsOrNull != null && rncsOrNull.Count > 0)
            {
                if (machineDescriptor != null && !IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor, sp))
                {
                    return false;
                }
                // All returns true for every parameter only if each construction accepts it.
                return rncsOrNull.All(r => sp.IsRestrictedToImplantLibraryCAMDescriptorCheck(null, r) ?? true);
            }

            // Without constructions the machine's collet type decides; a parameter that passes
            // returns null (undecided), not true.
            if (machineDescriptor != null && !IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor, sp))
            {
                return false;
            }
            return null;
        }

        // Checks if feature '<paramref name="sp"/>' is 
        // - valid for any colletGrip type on this CNCStrategyParameterSelection (eg by  ColletTypeIndexRequired or  ColletTypeKeywordRequired)
        // - valid for any colletGrip type on the cncs
        public bool IsCNCStrategyParameterColletTypeValidForMachine(MachineDescriptor? machineDescriptor, CNCStrategyParameter? sp)
        {
            if (machineDescriptor == null) // no filtering if no machineDescriptor selected
            {
                return true;
            }
            // The selection's own collet requirement is checked first; if it fails, no parameter
            // in it can be valid on this machine.
            if (!IsCNCStrategyParameterColletTypeValidForMachine(machineDescriptor))
            {
                return false;
            }
            if (sp == null)
            {
                return true;
            }
            if (sp.ColletTypeIndexRequired.HasValue)
            {
                // A match result of null is treated as a match, so an undecided machine never
                // filters the parameter out.
                if (!(machineDescriptor.ColletTypeSelectedIndexMatch(sp.ColletTypeIndexRequired) ?? true))
                {
                    return false; // restricted to special Materialcentr
                }
            }
            if (!String.IsNullOrWhiteSpace(sp.ColletTypeKeywordRequired))
            {
                if (!(machineDescriptor.ColletTypeKeywordSelectedMatch(sp.ColletTypeKeywordRequired) ?? true))
                {
                    return false; // restricted to special workpiece type
                }
            }
            return true;
        }

        /// <summary>
        /// Checks if this selection is valid for the collet type of the machine (ColletTypeIndexRequired and ColletTypeKeywordRequired).
        /// Set machineDescriptor to null optional 
        /// </summary>
        public bool IsCNCStrategyParameterColletTypeValidForMachine(MachineDescriptor? machineDescriptor)
        {
            if (machineDescriptor == null) // no filtering if no machineDescriptor selected
            {
                return true;
            }
            if (this.ColletTypeIndexRequired.HasValue)
            {
                if (!(machineDescriptor.ColletTypeSelectedIndexMatch(this.ColletTypeIndexRequired) ?? true))
                {
                    return false; // restricted to special Materialcentr
                }
            }
            if (!String.IsNullOrWhiteSpace(this.ColletTypeKeywordRequired))
            {
                if (!(machineDescriptor.ColletTypeKeywordSelectedMatch(this.ColletTypeKeywordRequired) ?? true))
                {
                    return false; // restricted to special Materialcentr
                }
            }
            return true;
        }

        public CNCStrategyParameter? GetDefault(RunCNCConstruction? rncsOrNull, MachineDescriptor? machineDescriptor)
        {
            return GetDefault(rncsOrNull == null ? null : new List<RunCNCConstruction> { rncsOrNull }, machineDescriptor);
        }

        // Interprets 'StrategyParameterDefaultName':
        //   empty string: the parameter is required and must be chosen by the user
        //   "*": the first parameter is selected
        //   name of a parameter: it is selected
        //   StrategyParameterDefaultName.Length == 0: return null, no need to exclude Patterns like "*&DisallowDropDownRequired"
        public CNCStrategyParameter? GetDefault(List<RunCNCConstruction>? rncsOrNull, MachineDescriptor? machineDescriptor)
        {
            List<CNCStrategyParameter>? lp = StrategyParameters;
            if (lp == null || lp.Count == 0)
            {
                return null;
            }
            // A visible selection with an empty default name forces the user to choose, so no
            // default is returned; a hidden one falls through and gets the first candidate, since
            // the user cannot choose it.
            if (!IsHidden && StrategyParameterDefaultName != null && StrategyParameterDefaultName == "")
            {
                    return null;
            }

            // filter cncs
            if (rncsOrNull != null && rncsOrNull.Count > 0)
            {
                // filter to restricted import for this cncs only
                lp = lp.Where(s => IsCNCStrategyParameterPossibleForRunCNCConstructions(s, rncsOrNull, machineDescriptor) ?? true).ToList();
                // If every parameter is ruled out by the constructions, there is no default rather
                // than one that does not fit.
                if (lp.Count == 0)
                {
                    return null;
                }
            }

            if (!String.IsNullOrWhiteSpace(this.StrategyParameterDefaultName))
            {
                foreach (var parameter in lp)
                {
                    if (parameter.Name == this.StrategyParameterDefaultName)
                    {
                        return parameter;
                    }
                }
                // A hidden selection whose named default is not among the candidates still gets
                // the first candidate, because it cannot be chosen by hand.
                if (this.StrategyParameterDefaultName.Trim() == "*" || IsHidden)
                {
                    return lp[0]; // no specific parameterName given? use the first one
                }
                return null; // return null if StrategyParameterDefaultName is set but is not empty. (At least one parameter has to be selected)
            }
            // Reached when the default name is null, whitespace, or empty on a hidden selection:
            // the first candidate is used.
            return lp[0];
        }

        public string? NameTranslated
        {
            get
            {
                if (Name == null)
                {
                    return null;
                }
                string name = Name;
                // TryTranslate leaves name unchanged when no entry exists, so the untranslated
                // Name is the fallback, e.g. "Nesting.CNCStrategyParameter.Finish" falling back to
                // "Finish".
                ConfigBase.Translation.TryTranslate("Nesting.CNCStrategyParameter." + Name, ref name);
                return name;
            }
        }

        public CNCStrategyParameter? LastSelection
        {
            get
            {
                return _LastSelection;
            }
            set
            {
                if (value == null)
                {
                    // Clearing the selection makes the default-only state unknown rather than
                    // false.
                    LastSelectionIsDefaultOnly = null;
                }
                else if (_LastSelection != value)
                {
                    LastSelectionIsDefaultOnly = false;
                }
                _LastSelection = value;
            }
        }
        public bool? LastSelectionIsDefaultOnly
        {
            get
            {
                return _LastSelectionIsDefaultOnly;
            }
            set
            {
                _LastSelectionIsDefaultOnly = value;
            }
        }

        /// <summary>
        /// deep copy: removes CNCStrategyParameterSelectionRequired, ... keeps CNCStrategyParameterSelected
        /// </summary>
        public CNCStrategyParameterSelection CloneSelection()
        {
            CNCStrategyParameterSelection r = new CNCStrategyParameterSelection();
            r.Name = this.Name;
            // A selection-required placeholder is not carried into the copy, so each new part
            // starts without a selection.
            if (LastSelection is CNCStrategyParameterSelectionRequired) // don't clone manual user selections. The Clone is used to create a new Parameterselection for each SW4 Part, which is not for manual selections.
            {
                r.LastSelection = null;
            }
            else
            {
                r.LastSelection = this.LastSelection;
            }
            // Copied after LastSelection, because that setter changes the flag.
            r.LastSelectionIsDefaultOnly = LastSelectionIsDefaultOnly;
            // The list is new, but its parameter objects are shared with the source.
            r.StrategyParameters = new List<CNCStrategyParameter>(this.StrategyParameters);
            r.StrategyParameterDefaultName = this.StrategyParameterDefaultName;
            r.FeatureDependency = this.FeatureDependency;
            r.FeatureDependencyAlternative = this.FeatureDependencyAlternative;
            r.IsHidden = this.IsHidden;
            r.IsHiddenWithMultipleReconstructions = this.IsHiddenWithMultipleReconstructions;
            r.IsSingleReconstructionParameter = this.IsSingleReconstructionParameter;
            r.IsExpertFeature = this.IsExpertFeature;
            r.ColletTypeIndexRequired = this.ColletTypeIndexRequired;
            r.ColletTypeKeywordRequired = this.ColletTypeKeywordRequired;
            return r;
        }

        /// <summary>
        /// Select a possible CNCStrategyParameter by reference or name (eg when deserializing), and sets it as the selection.
        /// </summary>
        /// <returns> true if found or param == null</returns>
        public bool SelectCNCStrategyParameterSelectionByReferenceOrName(CNCStrategyParameter? param)
        {
            // The selection-required placeholder is treated like no selection and cleared.
            if (param == null || param is CNCStrategyParameterSelectionRequired)
            {
                LastSelection = null;
                return true;
            }
            // Reference equality is tried before the name, so a deserialized copy with the same
            // name resolves to the instance held in StrategyParameters; with duplicate names, the
            // first match wins.
            CNCStrategyParameter? spFound = StrategyParameters.FirstOrDefault(s => param == s || param.Name == s.Name);
            if (spFound != null)
            {
                LastSelection = spFound;
                return true;
            }
            // The current selection is left unchanged when nothing matches.
            return false;
        }
    }

}
