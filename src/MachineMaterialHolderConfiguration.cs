using DentalBaseDotNet;
using DentalConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;


namespace DentalNesting
{
    /// <summary>
    /// Holder configuration that ranks how well it suits a material block and restricts the machine
    /// to its own rules. It also carries the base block-type settings it inherits.
    /// </summary>
    public class MachineMaterialHolderConfiguration : MaterialBlockTypeDescriptor
    {
        #region XML Serialization relevant members (saved to machine parameter or strategy files) ####

        [XmlAttribute("Name")]
        public string MachineHolderConfigurationName;
        [XmlArray("MaterialDescriptors")]
        [XmlArrayItem("MaterialDescriptor")]
        public List<string> MachineMaterialDescriptors = new List<string>();

        [NonSerialized]
        [XmlArray("CompatibleBlockTypes")]
        [XmlArrayItem("CompatibleBlockType")]
        public List<MaterialBlockTypeDescriptorCompatibility> CompatibleMaterialBlockTypeDescriptor = new List<MaterialBlockTypeDescriptorCompatibility>();

        [NonSerialized]
        [XmlArray("IncompatibleBlockTypes")]
        [XmlArrayItem("IncompatibleBlockType")]
        public List<MaterialBlockTypeDescriptorCompatibility> IncompatibleMaterialBlockTypeDescriptor = new List<MaterialBlockTypeDescriptorCompatibility>();

        public HolderClampDefinition HolderClampDefinition = null;
        #endregion

        
        public override object Clone()
        {
            // This always throws. Callers must use CloneAsMaterialBlockTypeDescriptorInstanceOnly,
            // which copies only the base descriptor part.
            throw new NotImplementedException("A MachineMaterialHolderConfiguration should not be cloned because it is unique for all materials etc. Call CloneAsMaterialBlockTypeDescriptorInstanceOnly instead");
        }

        public override MaterialBlockTypeDescriptor CloneAsMaterialBlockTypeDescriptorInstanceOnly()
        {
            // create a new MaterialBlockTypeDescriptor and apply the base settings from this instance (= the sub class)
            // this is used to get a substransition block for each material block (only needed for the stuff in the base class (never the classes or sub classes HolderClampDefinition etc.)
            MaterialBlockTypeDescriptor m = new MaterialBlockTypeDescriptor();
            // Only base-class parameters are copied. The result is a plain
            // MaterialBlockTypeDescriptor without HolderClampDefinition or any descriptor lists.
            m.ApplyBaseParameters(this);

            return m;
        }

        public override string HolderConfigurationNameForDisplay
        {
            get
            {
                // A configuration without its own HolderConfigurationName shows its short name, so
                // the display text is not left empty.
                if (string.IsNullOrEmpty(HolderConfigurationName))
                    return DisplayShortName;
                return base.HolderConfigurationNameForDisplay;
            }
        }


        // higher the rank, greater the relevance
        //    holder configuration with higher rank will be prefered over materials with lower rank
        // Rank    Description
        // 4       Match by using a specific material descriptor (probably a adhoc material name)
        //         - is defined in a machine parameter file (or a strategy file?) by a machine holder configuration so that the whole machine is restricted to the restrictions from this holder configuration here (e.g. it is restricted for premill abutment from a certain manufacturel like MPS)
        // 3       Match by using a specific material descriptor (probably a adhoc material name) IF a material block type parameter name is given (that name is not part of the machine holder configuration), the machine holder configuration is restricted to the machine as a whole but as an styling option like MPS or so
        //         - is defined in a machine parameter file (or a strategy file?) by a machine holder configuration so that the whole machine is restricted to the restrictions from this holder configuration here added by a material block type parameter name) (e.g. MPS is always there but MPS_IPS is optional as special parameter style)
        // 2       Match nac rank by ReferencedAbstractMaterialBlockTypeDescriptor
        //         - uses base type from a machine parameter definition which is (!) a machine holder configuration
        //           but which COULD BE (!!) an subclass or referenced by an subclass from a machine parameter definition which is a material type parameter definition
        // 2       Match by using a the start of a specific material descriptor  (probably a adhoc material name)
        //         - is defined in a machine parameter file (or a strategy file?) by a machine holder configuration so that the whole machine is restricted to the restrictions from this holder configuration here
        // 2       Match by using a the start of a specific material descriptor  (probably a adhoc material name)  with material block type parameter name prefix (e.g. MPS_IPS => IPS; an subclass or a referenced by subclass has IPS defined as sub class for any material block)
        // 0       No match at all
        public int MatchesMaterialDescriptorRanking(MachineDescriptor machine, MaterialBlockTypeDescriptor m)
        {
            // Returns 0 (no match) to 4 (exact name match). Callers prefer the holder with the
            // higher rank.
            if (m == null)
                return 0;

            string blocktype = m.MaterialDescriptor;
            if (String.IsNullOrEmpty(blocktype))
                return 0;

            // if the material wants a premill abutment then the machine holder config must enable that
            if (m.IsPremillAbutment && (!this.IsPremillAbutment && this.PremillAbutmentType.GetValueOrDefault() == 0))
                return 0;

            // if the material holder config doesn't states it's a premill abutment BUT the machine holder config states it, we must return a NO MATCH immedately!
            if (!m.IsPremillAbutment && (this.IsPremillAbutment || this.PremillAbutmentType.GetValueOrDefault() != 0))
                return 0;

            // check for forbidden (incompatible) block type settings
            if (this.IncompatibleMaterialBlockTypeDescriptor != null && this.IncompatibleMaterialBlockTypeDescriptor.Count > 0)
            {
                // Each entry of the incompatible list is checked on its own. The first entry whose
                // check returns false ends the ranking with 0, before any name matching.
                foreach (MaterialBlockTypeDescriptorCompatibility compat in this.IncompatibleMaterialBlockTypeDescriptor)
                {
                    if (!compat.IsMaterialDescriptorSettingsForbidden(machine, m))
                    {
                        // forbidden (incompatible) key found => return no match at all!
                        return 0;
                    }
                }
            }

            // if no materials for the machine holder config are given AND no materialblocktypes for the machine holder config are given the machine holder can be applied for each material
            if ((this.MachineMaterialDescriptors == null || this.MachineMaterialDescriptors.Count == 0)
                && (this.CompatibleMaterialBlockTypeDescriptor == null || this.CompatibleMaterialBlockTypeDescriptor.Count == 0))
            {
                // A holder with no descriptors and no compatible types accepts every block, but
                // only at rank 1, or 2 for premill blocks. Any named holder matching at 3 or 4
                // therefore wins over it.
                if (m.IsPremillAbutment)
                    return 2; // we don't give a TOO high number here!
                return 1;
            }


            // null means no compatible list is configured, false means a list exists but nothing
            // matched, and true means an entry matched. The value is read again only under the
            // same non-empty-list condition that set it.
            bool? compatibleFound = null; // set to true by compatible block types search
            if(this.CompatibleMaterialBlockTypeDescriptor != null && this.CompatibleMaterialBlockTypeDescriptor.Count > 0)
            {
                compatibleFound = false;
                foreach(MaterialBlockTypeDescriptorCompatibility compat in this.CompatibleMaterialBlockTypeDescriptor)
                {
                    if (!compat.IsMaterialDescriptorSettingsForbidden(machine, m))
                    {
                        compatibleFound = true;
                        break;
                    }
                }
                
                // if no compatible material block type was found we should return!
                // this would lead to a return below anyway, but we can return sooner here!
                if(!compatibleFound.Value)
                    return 0;
            }


            // rank 4
            // exact match search
            foreach (string materialtype in this.MachineMaterialDescriptors)
            {
                // Exact match ignores case, so "ips" equals "IPS".
                if (materialtype.Equals(blocktype, StringComparison.InvariantCultureIgnoreCase))
                    return 4;
            }


            // rank 3
            // exact match search including the specific Machine "styling" options for each parameter (e.g. should MPS be an MPS_Cutback, MPS_IPS, etc.?)
            // this is needed if a machine holder configuration is defining MPS as adn abutment type and also the machine styling options as MPS_IPS which should be meant to be an IPS or Shoulder type adaption of the abutment
            string blockparameterprefix = m.MaterialBlockTypeListFileNameAddedPrefix;
            if (!String.IsNullOrEmpty(blockparameterprefix))
            {
                foreach (string materialtype in this.MachineMaterialDescriptors)
                {
                    // Example: prefix "MPS_" and descriptor "IPS" give "MPS_IPS", which matches
                    // block type "mps_ips" at rank 3.
                    string mt = blockparameterprefix + materialtype;

                    if (String.Equals(mt, blocktype, StringComparison.InvariantCultureIgnoreCase))
                        return 3;
                }
            }



            // rank 2
            // "sub types" search
            foreach (string materialtype in this.MachineMaterialDescriptors)
            {
                if(m.MaterialBlockTypeBaseDescriptors != null && m.MaterialBlockTypeBaseDescriptors.Count > 0)
                {
                    foreach (MaterialBlockTypeDescriptor subBase in m.MaterialBlockTypeBaseDescriptors)
                    {
                        // Comparing by reference keeps the holder from ranking itself as one of
                        // the block's bases.
                        if (subBase != this)
                        {
                            // Base descriptors of the block are ranked recursively against this
                            // holder, and the result is returned as it comes. A base that matches
                            // exactly therefore yields 4, not 2. Only results above 1 count, so
                            // the unrestricted rank 1 of a base does not end the search early.
                            int r = this.MatchesMaterialDescriptorRanking(machine, subBase);
                            if (r > 1)
                                return r;
                        }
                    }
                }
            }


            // rank 2            
            // simple string start of comparison
            foreach (string materialtype in this.MachineMaterialDescriptors)
            {
                // This is a prefix match, so descriptor "IPS" also accepts "IPSX" and
                // "IPS_Cutback". It comes after the exact and prefixed-exact checks, so those
                // still rank higher.
                if (blocktype.StartsWith(materialtype, StringComparison.InvariantCultureIgnoreCase))
                    return 2;
            }


            // rank 2 
            // simple string start of comparison with material block type parameter name prefix included
            if (!String.IsNullOrEmpty(blockparameterprefix))
            {
                foreach (string materialtype in this.MachineMaterialDescriptors)
                {
                    // Example: prefix "MPS_" and descriptor "IPS" accept "MPS_IPS_Shoulder" at
                    // rank 2.
                    if (blocktype.StartsWith(blockparameterprefix + materialtype, StringComparison.InvariantCultureIgnoreCase))
                        return 2;
                }
            }


            // rank 2
            // "compatible" test   
            if (this.CompatibleMaterialBlockTypeDescriptor != null && this.CompatibleMaterialBlockTypeDescriptor.Count > 0)
            {
                // compatibleFound was filled by the compatible block types search above
                if (compatibleFound.Value)
                    return 2;
            }


            // return 0 if no match was found
            return 0;
        }
    }



    [Serializable]
    [XmlRoot("Machines")]
    public class MachineDescriptorList : List<MachineDescriptor>
    {

    }



    [Serializable]
    public class HolderClampOpenAreaDefinition
    {
        /// <summary>
        /// Areas without an ID in the file keep "0", so several areas can share that ID.
        /// </summary>
        public string ID = "0";

        /// <summary>
        /// NaN marks a point as not set. Consumers have to test for NaN before doing geometry with
        /// it.
        /// </summary>
        public Vec3 InnerPointStart = Vec3.NaN;
        public Vec3 OuterPointStart = Vec3.NaN;
        public Vec3 InnerPointEnd = Vec3.NaN;
        public Vec3 OuterPointEnd = Vec3.NaN;
        public Vec3 InnerPointMiddle = Vec3.NaN;
        public Vec3 OuterPointMiddle = Vec3.NaN;
    }

    [Serializable]
    public class HolderClampDefinition
    {
        [XmlArray("OpenAreas")]
        [XmlArrayItem("OpenArea")]
        public HolderClampOpenAreaDefinition[] HolderClampOpenAreaDefinitions;
    }


    [Serializable]
    public class MachineColletType
    {
        [XmlAttribute]
        public string Keyword;
        [XmlAttribute]
        public int IsDefault;
        [XmlAttribute]
        public bool StrategyFileAppendKeyword;
        [XmlAttribute]
        public bool StrategyFileIgnoreKeyword;
    }

    [Serializable]
    public class FreeMachineToolSlot : MachineTool
    {
        public FreeMachineToolSlot()
        {
            // The display name is taken from the translation table when the object is constructed,
            // so it follows the language active at that moment.
            Name = DentalConfig.ConfigBase.Translation["Nesting.FreeToolSlot"];
        }
    }

}
