/*
 * Describes one kind of material block for nesting: its geometry, holder and slots, colors,
 * production flags and per-block nesting parameters. Most values sit in nullable backing fields
 * whose getters fall back to a base value, a derived rule or an application setting. Descriptors
 * form a run-time inheritance graph: ApplyBaseParameters, run once per base, records the base and
 * copies every value still unset here, so the first base applied wins each field.
 * NestingParametersXmlImport moves the XML parameter list into the dictionary that
 * GetNestingParamOrDefault reads, and AfterXmlDeserializationForSlots validates slot IDs and
 * resolves slot bases. Several getters cache their first result in non-serialized fields, and
 * Clone deep-copies through binary serialization, then restores the run-time links that
 * serialization drops.
 */
using DentalNesting.NestingParametersXML;
using welnodor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ErrorReporting = DentalConfig.ErrorReporting;
using RenderEffectSettings = DentalConfig.RenderEffectSettings;

namespace DentalNesting
{
    /// <summary>
    /// Serializable for both XmlSerializer and BinaryFormatter. Fields marked NonSerialized are
    /// skipped by the binary path that Clone uses, and fields marked XmlIgnore are skipped by the
    /// XML path. Clone restores the run-time links among them by hand.
    /// </summary>
    [GenerateXmlSerializerInclude]
    [Serializable()]
    public class MaterialBlockTypeDescriptor : ICloneable
    {
        /// <summary>
        /// Resolves the list file that defines the generic block geometry. It uses this
        /// descriptor's own list file name if set, returns null for a
        /// MachineMaterialHolderConfiguration, and otherwise takes the first non-abstract base, in
        /// base order, whose own lookup (recursively through its bases) yields a name. An abstract
        /// base is skipped along with everything above it. Example: own name empty, bases [abstract
        /// A with a.xml, concrete B with no name whose base C has c.xml] gives c.xml.
        /// </summary>
        public string MaterialBlockTypeListFileNameOfGenericBlockGeometry
        {
            get
            {
                string ret= MaterialBlockTypeListFileName;
                if (!string.IsNullOrEmpty(ret))
                {
                    return ret;
                }
                // Holder configurations of this type end the search here, even when they have
                // bases.
                if (this is MachineMaterialHolderConfiguration)
                {
                    return null;
                }
                if (MaterialBlockTypeBaseDescriptors != null)
                {
                    foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
                    {
                        if (!baseDesc.IsAbstract)
                        {
                            string baseRet = baseDesc.MaterialBlockTypeListFileNameOfGenericBlockGeometry;
                            if (!string.IsNullOrEmpty(baseRet))
                            {
                                return baseRet;
                            }
                        }
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Null means not set on this descriptor; the getter then defers to the owning block list
        /// file.
        /// </summary>
        private int? _RequireBlankPrefillProductStringXMLFileType;
        /// <summary>
        /// Returns the local value unless it is unset and the list file has a value. Example: local
        /// null and list file 3 gives 3; local 2 gives 2 whatever the list file says; both unset
        /// gives null.
        /// </summary>
        public int? RequireBlankPrefillProductStringXMLFileType
        {
            get
            {
                if ((!_RequireBlankPrefillProductStringXMLFileType.HasValue) && (MaterialBlockTypeListFile != null))
                {
                    if (MaterialBlockTypeListFile.RequireBlankPrefillProductStringXMLFileType.HasValue)
                    {
                        return MaterialBlockTypeListFile.RequireBlankPrefillProductStringXMLFileType;
                    }
                }
                return _RequireBlankPrefillProductStringXMLFileType;
            }
            set
            {
                _RequireBlankPrefillProductStringXMLFileType = value;
            }
        }

        private bool? _RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting;
        /// <summary>
        /// Without a local value the application setting decides. ApplyBaseParameters copies the
        /// backing field, so a base's explicit value counts as local here.
        /// </summary>
        public bool RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting
        {
            get
            {
                return _RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingMaterialBlockCreateBlankPrefillProductStringXMLFileTypeIgnoredInINCADNestingProduction);
            }
            set
            {
                _RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting=value;
            }
        }
        public MaterialBlockTypeDescriptor()
        {
        }

        /// <summary>
        /// This field and the run-time fields below it are skipped by the binary round trip. Clone
        /// therefore copies them across explicitly; otherwise the copy would hold default values.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        public string MaterialBlockTypeListFileName = null;
        /// <summary>
        /// Prefix that MaterialDescriptorWithoutTypeListFileNameAddedPrefix strips, ignoring letter
        /// case. It is inherited from a base only while null.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        public string MaterialBlockTypeListFileNameAddedPrefix = null;
        [NonSerialized]
        [XmlIgnore()]
        public DateTime MaterialBlockTypeListFileDateUTC = DateTime.MinValue;

        /// <summary>
        /// List file this descriptor belongs to. RequireBlankPrefillProductStringXMLFileType falls
        /// back to it, and ApplyBaseParameters fills it from the base when null.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        public MaterialBlockTypeDescriptorList MaterialBlockTypeListFile = null;

        /// <summary>
        /// Bases registered by ApplyBaseParameters, in call order and without repeats. The
        /// derivation checks, base lookup and generic geometry lookup all walk this list
        /// recursively.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        internal List<MaterialBlockTypeDescriptor> MaterialBlockTypeBaseDescriptors = new List<MaterialBlockTypeDescriptor>();

        /// <summary>
        /// Returns null when b is null. Returns true when both are the same object or share a
        /// non-empty list file name or generic geometry file. Returns false when this descriptor
        /// names a material that b does not. Otherwise it compares geometry type, block file,
        /// translation, center direction, thickness factor and the transformation object. Only this
        /// side's name is tested for emptiness, so a.IsSameGenericMaterialBlock(b) and
        /// b.IsSameGenericMaterialBlock(a) can differ when one name is empty.
        /// </summary>
        public bool? IsSameGenericMaterialBlock(MaterialBlockTypeDescriptor b)
        {
            if (b == null)
            {
                return null;
            }
            if (ReferenceEquals(this, b))
            {
                return true;
            }
            // An empty MaterialDescriptor on this side skips the name check entirely.
            if (!string.IsNullOrEmpty(MaterialDescriptor))
            {
                if (!string.Equals(MaterialDescriptor, b.MaterialDescriptor))
                {
                    return false;
                }
            }
            // Sharing a non-empty list file name is enough to call the blocks the same, even when
            // their geometry fields differ.
            if (!string.IsNullOrEmpty(MaterialBlockTypeListFileName))
            {
                if (string.Equals(MaterialBlockTypeListFileName, b.MaterialBlockTypeListFileName))
                {
                    return true;
                }
            }
            // Second chance through the inherited generic-geometry file. That getter walks the
            // base chain on every call.
            if (!string.IsNullOrEmpty(MaterialBlockTypeListFileNameOfGenericBlockGeometry))
            {
                if (string.Equals(MaterialBlockTypeListFileNameOfGenericBlockGeometry, b.MaterialBlockTypeListFileNameOfGenericBlockGeometry))
                {
                    return true;
                }
            }
            {
                // From here on, every listed property must match; the first difference returns
                // false.
                MaterialBlockGeometryType o = b.GeometryType;
                if (!o.Equals(GeometryType))
                {
                    return false;
                }
            }
            if ( !string.Equals( b.MaterialBlockFile , MaterialBlockFile))
            {
                return false;
            }
            // Nullable Vec3 comparisons: two nulls are equal, while null against a value is not.
            if (!(b.MaterialBlockTranslation == MaterialBlockTranslation))
            {
                return false;
            }
            if (!(b.MaterialBlockCenterDirection == MaterialBlockCenterDirection))
            {
                return false;
            }
            if (!(b.MaterialBlockTranslationThicknessFactor == MaterialBlockTranslationThicknessFactor))
            {
                return false;
            }
            // Compared by reference, so two equal but separate TransformationRXYZA objects count
            // as different. A descriptor that inherited the base's instance through
            // ApplyBaseParameters compares equal to the base.
            if (!ReferenceEquals(b.MateriallBlockTransformationRXYZA, MateriallBlockTransformationRXYZA))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Null means unset. ApplyBaseParameters inherits only while the field is null, so an
        /// explicit 0 here is kept and not replaced by a base value.
        /// </summary>
        private int? _BlankHolderID = null;
        public int BlankHolderID
        {
            get
            {
                return _BlankHolderID.GetValueOrDefault(0);
            }
            set
            {
                _BlankHolderID = value;
            }
        }
        private string _BlankHolderRotation = null;
        public string BlankHolderRotation
        {
            get
            {
                return _BlankHolderRotation;
            }
            set
            {
                _BlankHolderRotation = value;
            }
        }
        private string _BlankHolderArticleNumber = null;
        public string BlankHolderArticleNumber
        {
            get
            {
                return _BlankHolderArticleNumber;
            }
            set
            {
                _BlankHolderArticleNumber = value;
            }
        }

        private string _MandrelID = null;
        public string MandrelID
        {
            get
            {
                return _MandrelID;
            }
            set
            {
                _MandrelID = value;
            }
        }

        /// <summary>
        /// Public nullable backing field, so callers can see whether a value was set; when it was
        /// not, the getter applies a rule rather than a setting.
        /// </summary>
        public bool? _PreformPlacementUsed = null;
        /// <summary>
        /// Defaults to true for MultiPreform geometry or a premill abutment. Example: unset,
        /// Cylindrical geometry, a name not starting with PremillAbutment and PremillAbutmentType 0
        /// give false.
        /// </summary>
        public bool PreformPlacementUsed
        {
            get
            {
                return _PreformPlacementUsed.GetValueOrDefault(GeometryType == MaterialBlockGeometryType.MultiPreform || IsPremillAbutment);
            }
            set
            {
                _PreformPlacementUsed = value;
            }
        }
        private bool? _IsPremillAbutment = null;
        /// <summary>
        /// Defaults to true when MaterialDescriptor starts with PremillAbutment (case-sensitive) or
        /// when PremillAbutmentType is non-zero; a null PremillAbutmentType counts as 0.
        /// </summary>
        public bool IsPremillAbutment
        {
            get
            {
                return _IsPremillAbutment.GetValueOrDefault((MaterialDescriptor != null && MaterialDescriptor.StartsWith("PremillAbutment") || PremillAbutmentType.GetValueOrDefault(0) != 0));
            }
            set
            {
                _IsPremillAbutment = value;
            }
        }

        private bool? _IsPremillAbutmentForImplantLibrariesWithInterface = null;
        public bool IsPremillAbutmentForImplantLibrariesWithInterface
        {
            get
            {
                return _IsPremillAbutmentForImplantLibrariesWithInterface.GetValueOrDefault(false);
            }
            set
            {
                _IsPremillAbutmentForImplantLibrariesWithInterface = value;
            }
        }

        private bool? _IsPremillAbutmentToOverrideImplantLibraries = null;
        public bool? IsPremillAbutmentToOverrideImplantLibraries
        {
            get
            {
                return _IsPremillAbutmentToOverrideImplantLibraries;
            }
            set
            {
                _IsPremillAbutmentToOverrideImplantLibraries = value;
            }
        }

        private double? _PremillAbutmentBlankHeight = null;
        public double? PremillAbutmentBlankHeight
        {
            get
            {
                return _PremillAbutmentBlankHeight;
            }
            set
            {
                _PremillAbutmentBlankHeight = value;
            }
        }

        public string PremillAbutmentImplantDescriptorRegEx = null;
        private List<string> _PremillAbutmentImplantDescriptors = null;
        [XmlArray("PremillAbutmentImplantDescriptors")]
        [XmlArrayItem("ImplantDescriptor")]
        public List<string> PremillAbutmentImplantDescriptors
        {
            get
            {
                return _PremillAbutmentImplantDescriptors;
            }
            set
            {
                _PremillAbutmentImplantDescriptors = value;
            }
        }
        public string PremillAbutmentImplantDescriptor = null;

        private int? _PremillAbutmentType = null;
        public int? PremillAbutmentType
        {
            get
            {
                return _PremillAbutmentType;
            }
            set
            {
                _PremillAbutmentType = value;
            }
        }

        private bool? _PremillBlankIsAlreadyInMachineCoordinateSystem = null;
        public bool PremillBlankIsAlreadyInMachineCoordinateSystem
        {
            get
            {
                return _PremillBlankIsAlreadyInMachineCoordinateSystem.GetValueOrDefault(false);
            }
            set
            {
                _PremillBlankIsAlreadyInMachineCoordinateSystem = value;
            }
        }

        private DentalBaseDotNet.Vec3? _PremillAbutment_Offset = null;
        public DentalBaseDotNet.Vec3? PremillAbutment_Offset
        {
            get
            {
                return _PremillAbutment_Offset;
            }
            set
            {
                _PremillAbutment_Offset = value;
            }
        }

        private DentalBaseDotNet.Vec3? _PremillAbutment_AxisAsymmetric = null;
        public DentalBaseDotNet.Vec3? PremillAbutment_AxisAsymmetric
        {
            get
            {
                return _PremillAbutment_AxisAsymmetric;
            }
            set
            {
                _PremillAbutment_AxisAsymmetric = value;
            }
        }
        private DentalBaseDotNet.Vec3? _PremillAbutment_AxisOcclusal = null;
        public DentalBaseDotNet.Vec3? PremillAbutment_AxisOcclusal
        {
            get
            {
                return _PremillAbutment_AxisOcclusal;
            }
            set
            {
                _PremillAbutment_AxisOcclusal = value;
            }
        }

        private double? _PremillAbutments_UsableHeightLimitFromTop = null;
        public double? PremillAbutments_UsableHeightLimitFromTop
        {
            get
            {
                return _PremillAbutments_UsableHeightLimitFromTop;
            }
            set
            {
                _PremillAbutments_UsableHeightLimitFromTop=value;
            }
        }
        private double? _PremillAbutments_UsableHeightLimitColliderHeight = null;
        public double? PremillAbutments_UsableHeightLimitColliderHeight
        {
            get
            {
                return _PremillAbutments_UsableHeightLimitColliderHeight;
            }
            set
            {
                _PremillAbutments_UsableHeightLimitColliderHeight = value;
            }
        }

        /// <summary>
        /// PreformPlacementRequiresSupport and IsPremillAbutmentWithSupportAroundScrewChannel each
        /// fall back on the other's backing field, not its property. This keeps the two getters
        /// from calling each other endlessly.
        /// </summary>
        public bool? _PreformPlacementRequiresSupport = null;
        /// <summary>
        /// An explicit value wins. Otherwise the result is true only for a premill abutment whose
        /// screw-channel-support field is explicitly true. Example: premill, this field null and
        /// screw-channel field true gives true; the same values on a non-premill block give false.
        /// </summary>
        public bool PreformPlacementRequiresSupport
        {
            get
            {
                if (_PreformPlacementRequiresSupport.HasValue)
                {
                    return _PreformPlacementRequiresSupport.Value;
                }
                return IsPremillAbutment && _IsPremillAbutmentWithSupportAroundScrewChannel.GetValueOrDefault(false);
            }
            set
            {
                _PreformPlacementRequiresSupport = value;
            }
        }
        public bool? _IsPremillAbutmentWithSupportAroundScrewChannel = null;
        /// <summary>
        /// Mirror of PreformPlacementRequiresSupport: when unset, it falls back to the explicit
        /// support-required field, and only for premill abutments.
        /// </summary>
        public bool IsPremillAbutmentWithSupportAroundScrewChannel
        {
            get
            {
                return _IsPremillAbutmentWithSupportAroundScrewChannel.GetValueOrDefault((IsPremillAbutment ? _PreformPlacementRequiresSupport.GetValueOrDefault(false) : false));
            }
            set
            {
                _IsPremillAbutmentWithSupportAroundScrewChannel = value;
            }
        }

        public string BlankHolderName = null;
        private string _BlankHolderRenderEffect = null;
        private string _OrbitRenderEffect = null;
        private string _ColliderRenderEffect = null;
        public string BlankHolderRenderEffect
        {
            get
            {
                return _BlankHolderRenderEffect;
            }
            set
            {
                _BlankHolderRenderEffect = value;
            }
        }
        public string OrbitRenderEffect
        {
            get
            {
                return _OrbitRenderEffect;
            }
            set
            {
                _OrbitRenderEffect = value;
            }
        }
        public string ColliderRenderEffect
        {
            get
            {
                return _ColliderRenderEffect;
            }
            set
            {
                _ColliderRenderEffect = value;
            }
        }
        public bool? AllowOnlyOneReconstruction = null;
        public bool? AllowOnlySingleTeeth = null;
        public string SlotSelectorDisplayImageName = null;
        public string TransponderCollider = null;
        public string Icon = null;
        public string Logo = null;
        public bool? ShowColliderOnLoad = null;
        public bool? ShowOrbitOnLoad = null;
        public int ListID = 0;
        /// <summary>
        /// Only the base's name is stored here. The base descriptor objects enter
        /// MaterialBlockTypeBaseDescriptors through ApplyBaseParameters.
        /// </summary>
        [XmlAttribute("Base")]
        public string MaterialBlockTypeDescriptorBase = null;
        /// <summary>
        /// XML form of the per-block parameters. NestingParametersXmlImport moves its entries into
        /// m_DefaultNestingParams and empties it, after which the dictionary is what the getters
        /// read.
        /// </summary>
        [XmlArray("NestingParameters")]
        [XmlArrayItem("Parameter")]
        public ParameterList NestingParametersXml = new ParameterList();
        /// <summary>
        /// Public backing field of IsAbstract; null reads as not abstract.
        /// </summary>
        public bool? _IsAbstract = null;
        /// <summary>
        /// Per-descriptor nesting parameter values, which take precedence over
        /// Nesting.DefaultNestingParameters. ApplyBaseParameters adds base keys missing here, so
        /// inherited values also live in this dictionary.
        /// </summary>
        private Dictionary<NestingParam, double> m_DefaultNestingParams = new Dictionary<NestingParam, double>();
        private List<MaterialBlockMultiPreform> _MaterialBlockMultiPreforms = null;
        /// <summary>
        /// Reads MaterialBlockLotNrEnabled, falling back to the global default. NaN maps to -1; any
        /// other value is truncated to an int. Example: 1.0 gives 1, 2.9 gives 2.
        /// </summary>
        public int MaterialBlockLotNrEnabledAndRequired
        {
            get
            {
                double d = GetNestingParamOrDefault(NestingParam.MaterialBlockLotNrEnabled);
                if (double.IsNaN(d))
                {
                    return -1;
                }
                return (int)d;
            }
        }
        /// <summary>
        /// Enabled for any positive MaterialBlockProductCodeEnabled value; zero, negative values
        /// and NaN all mean disabled.
        /// </summary>
        public bool MaterialBlockProductCodeEnabled
        {
            get
            {
                double d = GetNestingParamOrDefault(NestingParam.MaterialBlockProductCodeEnabled);
                if (double.IsNaN(d))
                {
                    return false;
                }
                return d > 0;
            }
        }
        /// <summary>
        /// Reads the same MaterialBlockProductCodeEnabled parameter as the property above, but
        /// requires it to be exactly 1.0. Example: 1.0 is enabled and required, 2.0 is enabled but
        /// not required, and 0 is neither.
        /// </summary>
        public bool MaterialBlockProductCodeRequired
        {
            get
            {
                double d = GetNestingParamOrDefault(NestingParam.MaterialBlockProductCodeEnabled);
                if (double.IsNaN(d))
                {
                    return false;
                }
                return object.Equals(d, 1.0);
            }
        }
        /// <summary>
        /// True whenever MaterialBlockProductCodeAutomaticGenerationMode yields a mode, including
        /// mode 0 produced by a fractional value such as 0.5.
        /// </summary>
        public bool MaterialBlockProductCodeRequiredAndGenerateAutomaticallyIfMissing
        {
            get
            {
                return MaterialBlockProductCodeAutomaticGenerationMode != null;
            }
        }
        /// <summary>
        /// NaN and exactly 0 mean no automatic generation (null); any other value is truncated to
        /// the mode number. Example: 2.0 gives 2, 0.5 gives 0 (a mode, not null), and -1.7 gives
        /// -1.
        /// </summary>
        public int? MaterialBlockProductCodeAutomaticGenerationMode
        {
            get
            {
                double d = GetNestingParamOrDefault(NestingParam.MaterialBlockProductCodeGenerateAutomaticallyIfMissing);
                if (double.IsNaN(d) || d == 0.0)
                {
                    return null;
                }
                return (int)d;
            }
        }
        /// <summary>
        /// True only for a positive value; NaN, zero and negative values give false.
        /// </summary>
        public bool MaterialBlockProductCodeAlwaysGenerateMaterialBlockGuid
        {
            get
            {
                double d = GetNestingParamOrDefault(NestingParam.MaterialBlockProductCodeAlwaysGenerateMaterialGuid);
                if (double.IsNaN(d) || d == 0.0)
                {
                    return false;
                }
                return d > 0.0;
            }
        }
        /// <summary>
        /// Reads true only when explicitly set true. ApplyBaseParameters does not copy this flag,
        /// so a descriptor never inherits being abstract.
        /// </summary>
        [XmlAttribute("IsAbstract")]
        public bool IsAbstract
        {
            get
            {
                return _IsAbstract == true;
            }
            set
            {
                _IsAbstract = value;
            }
        }
        /// <summary>
        /// Preform list. ApplyBaseParameters appends the base's preform objects, shared by
        /// reference, only when this list is null or empty.
        /// </summary>
        [XmlArray("MultiPreforms")]
        [XmlArrayItem("MultiPreform")]
        public List<MaterialBlockMultiPreform> MaterialBlockMultiPreforms
        {
            get
            {
                return _MaterialBlockMultiPreforms;
            }
            set
            {
                _MaterialBlockMultiPreforms = value;
            }
        }
        /// <summary>
        /// Product code parts; ApplyBaseParameters inherits each one from a base when it is null or
        /// empty here.
        /// </summary>
        public string ProductCodeMaterialId { get; set; }
        public string ProductCodeBlankShapeId { get; set; }
        public string ProductCodeColorId { get; set; }

        /// <summary>
        /// Copies every XML parameter into the dictionary, where a later entry of the same type
        /// overwrites an earlier one, and then clears the list so a second call does nothing.
        /// Values are assigned through the indexer, so imported values replace any already present,
        /// including ones inherited earlier by ApplyBaseParameters.
        /// </summary>
        internal void NestingParametersXmlImport()
        {
            // A null or empty list leaves the dictionary untouched, keeping values set by
            // OverwriteNestingParamForThisDescriptor or by inheritance.
            if (NestingParametersXml!=null && NestingParametersXml.Count > 0)
            {
                foreach (Parameter p in NestingParametersXml)
                {
                    m_DefaultNestingParams[p.Type] = p.Value;
                }
                NestingParametersXml.Clear();
            }
        }

        /// <summary>
        /// Uses the local or inherited value first, otherwise the global entry from
        /// Nesting.DefaultNestingParameters. A value may be NaN, which the properties above treat
        /// as unset.
        /// </summary>
        public double GetNestingParamOrDefault(NestingParam np)
        {
            if (m_DefaultNestingParams == null || !m_DefaultNestingParams.ContainsKey(np))
            {
                return Nesting.DefaultNestingParameters[np];
            }
            return m_DefaultNestingParams[np];
        }

        /// <summary>
        /// Like GetNestingParamOrDefault, but returns null instead of the global default. This lets
        /// callers tell whether this descriptor, or a base through ApplyBaseParameters, set the
        /// value.
        /// </summary>
        public double? GetNestingParam(NestingParam np)
        {
            if (m_DefaultNestingParams == null  || !m_DefaultNestingParams.ContainsKey(np))
            {
                return null;
            }
            return m_DefaultNestingParams[np];
        }

        /// <summary>
        /// A null value removes the local entry so the global default applies again. The base's
        /// value does not return, because inherited entries were copied into the same dictionary
        /// and are removed with it. Any other value is stored, and the dictionary is created if
        /// needed.
        /// </summary>
        public void OverwriteNestingParamForThisDescriptor(NestingParam np, double? v)
        {
            if (v == null)
            {
                if (m_DefaultNestingParams == null)
                {
                    return;
                }
                m_DefaultNestingParams.Remove(np);
                return;
            }
            if (m_DefaultNestingParams == null)
            {
                m_DefaultNestingParams = new Dictionary<NestingParam, double>();
            }
            m_DefaultNestingParams[np] = v.Value;
        }


        /// <summary>
        /// Null means unset; the getter then falls back to the application setting, and
        /// ApplyBaseParameters inherits the field while it is null.
        /// </summary>
        private bool? _ProductionQueueDeletedFileIsProducedFile;
        /// <summary>
        /// if true then the file <see cref="Nesting.FileNameMaterialBlockProduced"/> can be produced without the actual nesting job having been inserted into the machine
        /// </summary>
        public bool ProductionQueueDeletedFileIsProducedFile
        {
            get
            {
                return _ProductionQueueDeletedFileIsProducedFile.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingProductionQueueDeletedFileIsProducedFile);
            }
            set
            {
                _ProductionQueueDeletedFileIsProducedFile = value;
            }
        }
        private bool? _ProductionQueueMarkedAsDoneDeletesCompleteBlock;
        public bool ProductionQueueMarkedAsDoneDeletesCompleteBlock
        {
            get
            {
                return _ProductionQueueMarkedAsDoneDeletesCompleteBlock.GetValueOrDefault(false);
            }
            set
            {
                _ProductionQueueMarkedAsDoneDeletesCompleteBlock = value;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on ColorName, and the first match wins. Returns null for a
        /// null name, a missing list or no match.
        /// </summary>
        public MaterialBlockColorType FindColorByColorName(string colorName)
        {
            if (colorName == null || MaterialColorList == null)
            {
                return null;
            }
            return MaterialColorList.FirstOrDefault(p => p.ColorName == colorName);
        }

        /// <summary>
        /// Same search as FindColorByColorName, but on ColorId.
        /// </summary>
        public MaterialBlockColorType FindColorByColorId(string colorId)
        {
            if (colorId == null || MaterialColorList == null)
            {
                return null;
            }
            return MaterialColorList.FirstOrDefault(p => p.ColorId == colorId);
        }

        /// <summary>
        /// Finds a base by exact MaterialDescriptor, first among the direct bases, then depth-first
        /// through each base's bases in list order. Example: bases [A, B] where only B's base C is
        /// named X: after A and B fail by name, A's bases are searched and then B's, which finds C.
        /// </summary>
        public MaterialBlockTypeDescriptor GetBaseDescriptor(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (MaterialBlockTypeBaseDescriptors != null)
            {
                foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
                {
                    if (baseDesc.MaterialDescriptor == name)
                    {
                        return baseDesc;
                    }
                }
                foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
                {
                    // Skips a base that is this descriptor itself, so a self-listing does not
                    // recurse into the same object.
                    if (!ReferenceEquals(baseDesc, this))
                    {
                        MaterialBlockTypeDescriptor found = baseDesc.GetBaseDescriptor(name);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Object-identity check through the whole base graph; a descriptor counts as derived from
        /// itself. Direct bases are compared before any recursion, so a direct hit returns without
        /// walking deeper.
        /// </summary>
        public bool IsDerivedFrom(MaterialBlockTypeDescriptor desc)
        {
            if (ReferenceEquals(desc, this))
            {
                return true;
            }
            // A null argument, or an instance without bases, is derived only from itself.
            if (desc == null || MaterialBlockTypeBaseDescriptors == null || MaterialBlockTypeBaseDescriptors.Count == 0)
            {
                return false;
            }
            foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
            {
                if (ReferenceEquals(baseDesc, desc))
                {
                    return true;
                }
            }
            foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
            {
                if (baseDesc.IsDerivedFrom(desc))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Name-based variant. It matches this descriptor's own MaterialDescriptor or any base's,
        /// recursively, and skips a base that is this object. Comparison is exact and
        /// case-sensitive, and a null name never matches.
        /// </summary>
        public bool IsDerivedFrom(string MaterialDescriptorName)
        {
            if (MaterialDescriptorName == null)
            {
                return false;
            }
            if (MaterialDescriptorName == MaterialDescriptor)
            {
                return true;
            }
            if (MaterialBlockTypeBaseDescriptors != null)
            {
                foreach (MaterialBlockTypeDescriptor baseDesc in MaterialBlockTypeBaseDescriptors)
                {
                    if (!ReferenceEquals(baseDesc, this) && baseDesc.IsDerivedFrom(MaterialDescriptorName))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Run-time descriptors of alternative holders. CalculateSlotTransformationMatrix pairs
        /// each one with its entry in OtherPossibleHolderConfigurationMaterialDescriptorNames by
        /// MaterialDescriptor, so both lists must agree.
        /// </summary>
        [XmlIgnore()]
        [NonSerialized]
        public List<MaterialBlockTypeDescriptor> OtherPossibleHolderConfigurations = null;

        /// <summary>
        /// Slots found in this <see cref="MaterialBlockTypeDescriptor"/>'s  <see cref="MaterialBlockTypeBaseDescriptors"/>
        /// </summary>
        [XmlArray("MaterialBlockSlots")]
        [XmlArrayItem("Slot")]
        public List<MaterialBlockSlot> Slots = new List<MaterialBlockSlot>();

        private string _HolderConfigurationName = null;
        public string HolderConfigurationName
        {
            get
            {
                return _HolderConfigurationName;
            }
            set
            {
                _HolderConfigurationName = value;
            }
        }
        /// <summary>
        /// Overridable display label; here it is the configured name unchanged.
        /// </summary>
        public virtual string HolderConfigurationNameForDisplay
        {
            get
            {
                return HolderConfigurationName;
            }
        }
        /// <summary>
        /// XML-serialized names of the alternative holders, with their transformations.
        /// NonSerialized keeps the list out of the binary copy, so Clone copies it by hand, sharing
        /// the entries.
        /// </summary>
        [NonSerialized]
        [XmlArray("OtherPossibleHolderConfigurations")]
        [XmlArrayItem("MaterialDescriptor")]
        public List<OtherPossibleHolderConfiguration> OtherPossibleHolderConfigurationMaterialDescriptorNames = new List<OtherPossibleHolderConfiguration>();

        /// <summary>
        /// Get the first slot which matches name, or if name is empty and only one slot is present, then the slot specified by <see cref="Slots"/>[0]
        /// </summary>
        /// <param name="slotName"></param>
        /// <returns></returns>
        public MaterialBlockSlot GetSlotByName(string slotName)
        {
            // IDs compare case-insensitively, so slots A and a count as the same name.
            // AfterXmlDeserializationForSlots uses this lookup to reject such duplicates.
            if (Slots == null || Slots.Count == 0)
            {
                return null;
            }
            // An empty name resolves only when there is exactly one slot; with several slots, the
            // caller must name one.
            if (string.IsNullOrEmpty(slotName))
            {
                if (Slots.Count == 1)
                {
                    return Slots[0];
                }
                return null;
            }
            foreach (MaterialBlockSlot mbs in Slots)
            {
                if (string.Equals(mbs.ID, slotName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return mbs;
                }
            }
            return null;
        }

        private bool? _AllowImplantConstructionsWithoutInterface = null;

        /// <summary>
        /// An explicit value comes first; otherwise the result is always true for premill
        /// abutments. For other blocks, a non-blank allow-keyword list together with the related
        /// application setting gives true, and in all remaining cases the plain application setting
        /// decides. Despite the nullable type, the getter never returns null.
        /// </summary>
        public bool? AllowImplantConstructionsWithoutInterface
        {
            get
            {
                if (_AllowImplantConstructionsWithoutInterface.HasValue)
                {
                    return _AllowImplantConstructionsWithoutInterface.Value;
                }
                if (!IsPremillAbutment)
                {
                    if (!string.IsNullOrWhiteSpace(AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords))
                    {
                        if (DentalData.Config.ApplicationSettings.NestingAllowImplantConstructionsWithoutInterfaceWithoutPremillWhenCAMKeywordsExist)
                        {
                            return true;
                        }
                    }
                    // The backing field is known to be null here, so this reduces to the
                    // application setting.
                    return _AllowImplantConstructionsWithoutInterface.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingAllowImplantConstructionsWithoutInterfaceWithoutPremill);
                }
                return true;
            }
            set
            {
                _AllowImplantConstructionsWithoutInterface = value;
            }
        }
        private string _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = null;
        public string AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get
            {
                return _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            set
            {
                _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
            }
        }

        private string _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = null;
        public string ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get
            {
                return _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            set
            {
                _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
            }
        }

        private string _SuggestedNameScheme = null;
        /// <summary>
        /// Returns the own scheme when non-null, so an empty string counts as set; otherwise the
        /// application default.
        /// </summary>
        public string SuggestedNameScheme
        {
            get
            {
                if (_SuggestedNameScheme != null)
                {
                    return _SuggestedNameScheme;
                }
                else
                {
                    return DentalData.Config.ApplicationSettings.NestingBlockSuggestedNameSchemeDefault;
                }

            }
            set
            {
                _SuggestedNameScheme = value;
            }
        }

        /// <summary>
        /// Cache for MaterialColorTypeMain; ApplyBaseParameters clears it so that inherited colors
        /// are taken into account.
        /// </summary>
        MaterialBlockColorType _MaterialTypeColorMain = null;
        /// <summary>
        /// Resolves and caches the main color entry. With no MaterialColor it takes the first list
        /// entry. With a name it takes the entry of that name, or the first entry when the name is
        /// not listed, preselection is enabled and free-text colors are disallowed. If nothing is
        /// found, it builds a new entry from this descriptor's own render and color fields. The
        /// result stays cached until the setter or ApplyBaseParameters resets it, so a later change
        /// to MaterialColor is not picked up.
        /// </summary>
        [XmlIgnore()]
        public MaterialBlockColorType MaterialColorTypeMain
        {
            get
            {
                MaterialBlockColorType mbct = _MaterialTypeColorMain;
                if (mbct != null)
                {
                    return mbct;
                }
                if (string.IsNullOrWhiteSpace(MaterialColor))
                {
                    if (_MaterialColorList != null && _MaterialColorList.Count > 0)
                    {
                        mbct = _MaterialColorList[0];
                    }
                }
                else
                {
                    if (_MaterialColorList != null)
                    {
                        mbct = _MaterialColorList.FirstOrDefault(p => p.ColorName == MaterialColor);
                        // Falling back to the first color needs both settings: preselection on and
                        // free-text colors off. With free text allowed, an unknown MaterialColor
                        // leads to the synthesized entry below.
                        if (mbct == null && DentalData.Config.ApplicationSettings.NestingAlwaysPreselectAColorIfMaterialColorListIsPresent && !DentalData.Config.ApplicationSettings.NestingMaterialBlockCreatorAllowMaterialColorFreeText)
                        {
                            if (_MaterialColorList != null && _MaterialColorList.Count > 0)
                            {
                                mbct = _MaterialColorList[0];
                            }
                        }
                    }
                }
                if (mbct == null)
                {
                    // The synthesized entry is not added to MaterialColorList; it only carries the
                    // descriptor-level color and render settings.
                    mbct = new MaterialBlockColorType();
                    mbct.ColorName = MaterialColor;
                    mbct.MaterialRenderEffect = MaterialRenderEffect;
                    mbct.MaterialRenderEffectDesign = MaterialRenderEffectDesign;
                    mbct.MaterialRenderEffectSettings = MaterialRenderEffectSettings;
                    mbct.RenderEffectColor = RenderEffectColor;
                    mbct.MaterialBlockRenderEffectOpacity = MaterialBlockRenderEffectOpacity;
                    mbct.Color2D = Color2D;
                    mbct.Color3D = Color3D;
                }
                _MaterialTypeColorMain = mbct;
                return mbct;
            }
            set
            {
                _MaterialTypeColorMain = value;
            }
        }
        /// <summary>
        /// The parameter shadows the MaterialColor field, so the lookup uses the argument. When no
        /// listed color has that exact name, or no name is given, the method returns null or, if
        /// asked, the main color entry, which may be a synthesized one.
        /// </summary>
        public MaterialBlockColorType GetMaterialColorType(string MaterialColor, bool returnMaterialColorTypeNameIfNotExist)
        {
            if (_MaterialColorList != null && !string.IsNullOrEmpty(MaterialColor))
            {
                MaterialBlockColorType mbct = _MaterialColorList.FirstOrDefault(p => p.ColorName == MaterialColor);
                if (mbct != null)
                {
                    return mbct;
                }
            }
            if (returnMaterialColorTypeNameIfNotExist)
            {
                return MaterialColorTypeMain;
            }
            return null;
        }
        private bool? _ApplyColor2DIn3D = null;
        public bool ApplyColor2DIn3D
        {
            get
            {
                return _ApplyColor2DIn3D.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingMaterialBlockApplyColor2DTo3D);
            }
            set
            {
                _ApplyColor2DIn3D = value;
            }
        }

        private bool? _HasScaleFactor = null;
        /// <summary>
        /// Gates ScaleFactorDefault and ScaleFactorRequiredInNestingProductionProcessor; defaults
        /// to false.
        /// </summary>
        public bool HasScaleFactor
        {
            get
            {
                return _HasScaleFactor.GetValueOrDefault(false);
            }
            set
            {
                _HasScaleFactor = value;
            }
        }

        public bool HasMultipleSlots
        {
            get
            {
                return Slots != null && Slots.Count > 1;
            }
        }

        private double? _ScaleFactorDefault = null;
        /// <summary>
        /// Without a scale factor this is always 1.0, whatever is stored. Otherwise it returns the
        /// local or inherited value, else the application default.
        /// </summary>
        public double ScaleFactorDefault
        {
            get
            {
                if (!HasScaleFactor)
                {
                    return 1.0;
                }
                return _ScaleFactorDefault.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingMaterialBlockScaleFactorDefault);
            }
            set
            {
                _ScaleFactorDefault = value;
            }
        }

        private NestingScaleFactorDisplayType? _ScaleFactorDisplayType = null;
        /// <summary>
        /// A stored non-Unknown value wins. Next comes a non-negative ScaleFactorDisplayType
        /// nesting parameter from this descriptor's own dictionary (the global defaults are not
        /// consulted), truncated to an int and cast. Last comes the stored value or the application
        /// default. Example: a stored Unknown with no parameter gives Unknown, because a stored
        /// value, even Unknown, beats the application default.
        /// </summary>
        public NestingScaleFactorDisplayType ScaleFactorDisplayType
            
        {
            get
            {
                if (_ScaleFactorDisplayType.HasValue && _ScaleFactorDisplayType.Value != NestingScaleFactorDisplayType.Unknown)
                {
                    return _ScaleFactorDisplayType.Value;
                }
                if (m_DefaultNestingParams != null)
                {
                    double d = -1;
                    // TryGetValue sets d to 0 when the key is missing. Short-circuiting means only
                    // a found, non-NaN, non-negative value is cast.
                    if (m_DefaultNestingParams.TryGetValue(NestingParam.ScaleFactorDisplayType, out d) && !double.IsNaN(d) && d >= 0)
                    {
                        return (NestingScaleFactorDisplayType)(int)d;
                    }
                }
                // The application default is used only when nothing was stored; its integer value
                // is cast straight to the enum.
                return _ScaleFactorDisplayType.GetValueOrDefault((NestingScaleFactorDisplayType)DentalData.Config.ApplicationSettings.NestingScaleFactorDisplayTypeDefault);
            }
            set
            {
                _ScaleFactorDisplayType = value;
            }
        }
        /// <summary>
        /// A user preference stored per MaterialType overrides the descriptor's display type,
        /// unless the preference is absent or Unknown. All descriptors with the same MaterialType
        /// therefore share that preference.
        /// </summary>
        public NestingScaleFactorDisplayType ScaleFactorDisplayTypeUserDefinedOrDefault
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(MaterialType))
                {
                    NestingScaleFactorDisplayType? nsfdt = Nesting.GetUserPreferredSaleFactorDisplayType(MaterialType);
                    if (nsfdt.HasValue && nsfdt.Value != NestingScaleFactorDisplayType.Unknown)
                    {
                        return nsfdt.Value;
                    }
                }
                return ScaleFactorDisplayType;
            }
        }

        private bool? _ScaleFactorRequiredInNestingProductionProcessor = null;
        /// <summary>
        /// Null when the block has no scale factor. Otherwise the explicit value wins. When unset,
        /// the application default applies only if the user slider is not hidden and the max value
        /// exceeds the min. Example: hide 0, min 0.9, max 1.1 gives the setting; max equal to min
        /// gives false.
        /// </summary>
        public bool? ScaleFactorRequiredInNestingProductionProcessor
        {
            get
            {
                if (!HasScaleFactor)
                {
                    return null;
                }
                if (!_ScaleFactorRequiredInNestingProductionProcessor.HasValue)
                {
                    if (!(GetNestingParamOrDefault(NestingParam.ScaleFactorHideUserSlider) > 0)  && GetNestingParamOrDefault(NestingParam.ScaleFactorMaxValue) > GetNestingParamOrDefault(NestingParam.ScaleFactorMinValue))
                    {
                        return DentalData.Config.ApplicationSettings.NestingProductionProcessorScaleFactorEnabledByDefault;
                    }
                    else
                    {
                        return false;
                    }
                }
                return _ScaleFactorRequiredInNestingProductionProcessor.Value;
            }
            set
            {
                _ScaleFactorRequiredInNestingProductionProcessor = value;
            }
        }

        private double? _PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder;
        /// <summary>
        /// Unset reads as NaN rather than as a number; ApplyBaseParameters inherits the backing
        /// field while it is null.
        /// </summary>
        public double PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder 
        {
            get
            {
                return _PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder.GetValueOrDefault(double.NaN);
            }
            set
            {
                _PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder = value;
            }
        }

        private double? _ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
        public double ProductionBlankOppositHolderSideMininimumDistancePlacementOffset
        {
            get
            {
                return _ProductionBlankOppositHolderSideMininimumDistancePlacementOffset.GetValueOrDefault(double.NaN);
            }
            set
            {
                _ProductionBlankOppositHolderSideMininimumDistancePlacementOffset = value;
            }
        }
        private double? _ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset;
        /// <summary>
        /// When the user enters a value in the nesting job editors for <see cref="NestingSlotParam.DistanceAdditionalMM"/> then <see cref="NestingSlotParam.ProductionBlankDistanceToHolderPlacementAdditionalOffset"/> will also be adjusted as defined by this parameter
        /// </summary>
        public double? ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset
        {
            get
            {
                return _ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset;
            }
            set
            {
                _ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset = value;
            }
        }
        private double? _ProductionBlankOverrideAllowedBlankDistance;
        public double? ProductionBlankOverrideAllowedBlankDistance
        {
            get
            {
                return _ProductionBlankOverrideAllowedBlankDistance;
            }
            set
            {
                _ProductionBlankOverrideAllowedBlankDistance = value;
            }
        }
        private bool? _ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges;
        /// <summary>
        /// if true then <see cref="NestingSlotParam.ProductionBlankDistanceToHolderPlacementAdditionalOffset"/> will be re-calculated even if the user has been defined a value for this property previously
        /// </summary>
        public bool? ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges
        {
            get
            {
                return _ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges;
            }
            set
            {
                _ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges = value;
            }
        }

        /// <summary>
        /// Primary name. It is the ToString result, the key for name-based lookups and derivation
        /// checks, and the scheme name in EstimateColorMatch.
        /// </summary>
        public string MaterialDescriptor = null;
        public string MaterialBlockFile = null;
        public string MaterialColor = null;
        public bool? MaterialColorAllowFreeText = null;
        /// <summary>
        /// Material family code. It drives IsSinterMaterial, the %%MaterialType token of the
        /// construction-material filter and the per-type user scale-factor preference.
        /// </summary>
        public string MaterialType = null;
        /// <summary>
        /// Accepts a construction material when it has no short name, or when its short name equals
        /// (case-sensitively) MaterialType, MaterialDescriptor or an entry of
        /// ConstructionMaterialsAccepted, or when the filter regex matches it. Example:
        /// MaterialType HT, default filter and word boundaries on: HT3 is accepted through the
        /// regex, and so is HT25.
        /// </summary>
        public bool IsConstructionMaterialAllowed(ConstructionMaterial mat)
        {
            if (mat.MaterialShort == null)
            {
                return true;
            }
            if (string.Equals(MaterialType, mat.MaterialShort))
            {
                return true;
            }
            if (string.Equals(MaterialDescriptor, mat.MaterialShort))
            {
                return true;
            }
            if (ConstructionMaterialsAccepted != null)
            {
                foreach (string s in ConstructionMaterialsAccepted)
                {
                    if (string.Equals(s, mat.MaterialShort))
                    {
                        return true;
                    }
                }
            }
            // The regex getter yields null for an empty filter or a failed compile; the exact-name
            // checks above then decide alone.
            if (this.ConstructionMaterialFilterRegex != null)
            {
                if (this.ConstructionMaterialFilterRegex.Match(mat.MaterialShort).Success)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Null or empty input is accepted. Otherwise every material must pass, and the first
        /// rejected one ends the check.
        /// </summary>
        public bool AreConstructionMaterialsAllowed(List<ConstructionMaterial> materials)
        {
            if (materials == null || materials.Count == 0)
            {
                return true;
            }
            foreach (ConstructionMaterial cm in materials)
            {
                if (!this.IsConstructionMaterialAllowed(cm))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Nullable so that ApplyBaseParameters can tell unset from false.
        /// </summary>
        public bool? MaterialIsGenericManufacturer { get; set; }

        private List<MaterialBlockColorType> _MaterialColorList = null;
        [XmlArray("MaterialColors")]
        [XmlArrayItem("Color")]
        public List<MaterialBlockColorType> MaterialColorList
        {
            get
            {
                return _MaterialColorList;
            }
            set
            {
                _MaterialColorList = value;
            }
        }

        /// <summary>
        /// Estimates a score for this <see cref="MaterialBlockTypeDescriptor"/>'s  material <see cref="MaterialColorList"/> and the given color name
        /// </summary>
        /// <param name="ToothColorName"></param>
        /// <param name="forThisColorInThisMateriaColorList"></param>
        /// <returns></returns>
        public double EstimateColorMatch(string ToothColorName, MaterialBlockColorType forThisColorInThisMateriaColorList, bool preferFirstInsteadOfLastColor)
        {
            // Scores how well a listed color suits a tooth color. A case-insensitive name match
            // gives double.MaxValue, otherwise a lookup-table score, otherwise a position score of
            // -1000 plus an index. A null color gives NaN. The first call for a color carrying
            // ToothColorMatching text builds that color's own table and then clears the text, so
            // this method changes the color object once.
            if (forThisColorInThisMateriaColorList == null)
            {
                return double.NaN;
            }
            if (string.Equals(forThisColorInThisMateriaColorList.ColorName , ToothColorName,StringComparison.InvariantCultureIgnoreCase))
            {
                return double.MaxValue;
            }
            string s = forThisColorInThisMateriaColorList.ToothColorMatching;
            if (!string.IsNullOrEmpty(s))
            {
                if (forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable == null)
                {
                    // The color's new table is seeded from the descriptor-level table first; the
                    // color-specific mapping is then added under the scheme name
                    // MaterialDescriptor.
                    forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable = new DentalConfig.ToothColorSchemeLookupTable();
                    forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable.FetchEntries(this.ToothColorSchemeLookupTable,false);
                }
                DentalConfig.ToothColorSchemeLookupTableEntry tcsle = new DentalConfig.ToothColorSchemeLookupTableEntry();
                tcsle.ColorName = forThisColorInThisMateriaColorList.ColorName;
                tcsle.SchemeName = MaterialDescriptor;
                tcsle.XmlMapsToString = s;
                forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable.FetchEntries(tcsle, true);
                // Cleared so the mapping text is folded into the table only once; later calls go
                // straight to the lookup.
                forThisColorInThisMateriaColorList.ToothColorMatching = null;
            }
           
            // A color with its own non-empty table uses only that table. The descriptor table is
            // consulted only when the color has no table or an empty one. A NaN score falls
            // through to the position score.
            if (forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable != null && forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable.Entries.Count > 0)
            {
                double d = forThisColorInThisMateriaColorList.ToothColorSchemeLookupTable.GetMatching(forThisColorInThisMateriaColorList.ColorName, ToothColorName, true);
                if (!double.IsNaN(d))
                {
                    return d;
                }
            }
            else if (this.ToothColorSchemeLookupTable != null && this.ToothColorSchemeLookupTable.Entries.Count > 0)
            {
                double d = this.ToothColorSchemeLookupTable.GetMatching(forThisColorInThisMateriaColorList.ColorName, ToothColorName, true);
                if (!double.IsNaN(d))
                {
                    return d;
                }
            }
            // Position fallback. Example with 4 colors and the color at index 1: preferring the
            // first color gives -1000 + (4 - 1) = -997, otherwise -1000 + 1 = -999. Earlier
            // entries score higher in the first mode, later entries in the second.
            if (preferFirstInsteadOfLastColor)
            {
                return -1000 + (_MaterialColorList.Count - _MaterialColorList.IndexOf(forThisColorInThisMateriaColorList));
            }
            return -1000 + _MaterialColorList.IndexOf(forThisColorInThisMateriaColorList);
        }


        private bool? _IsSinterMaterial;
        /// <summary>
        /// An explicit value comes first; otherwise true when MaterialType starts with ZI or ZE in
        /// any letter case.
        /// </summary>
        public bool IsSinterMaterial
        {
            get
            {
                if (_IsSinterMaterial.HasValue)
                {
                    return _IsSinterMaterial.Value;
                }
                if (!string.IsNullOrEmpty(MaterialType) && MaterialType.ToUpperInvariant().StartsWith("ZI"))
                {
                    return true;
                }
                if (!string.IsNullOrEmpty(MaterialType) && MaterialType.ToUpperInvariant().StartsWith("ZE"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                _IsSinterMaterial = value;
            }
        }


        private bool? _UseStabilizerLibrary;
        /// <summary>
        /// UseStabilizerLibraryOnly forces this to true; otherwise the local value or the
        /// application setting decides.
        /// </summary>
        public bool UseStabilizerLibrary
        {
            get
            {
                if (UseStabilizerLibraryOnly)
                {
                    return true;
                }
                return _UseStabilizerLibrary.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingUseStabilizerLibrary);
            }
            set
            {
                _UseStabilizerLibrary = value;
            }
        }

        private bool? _UseStabilizerLibraryOnly;
        public bool UseStabilizerLibraryOnly
        {
            get
            {
                return _UseStabilizerLibraryOnly.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingUseStabilizerLibraryOnly);
            }
            set
            {
                _UseStabilizerLibraryOnly = value;
            }
        }
        
        private bool? _IsGrindingMaterial;
        /// <summary>
        /// If true then the holder is produced from the reconstruction
        /// </summary>
        public bool IsGrindingMaterial
        {
            get
            {
                return _IsGrindingMaterial.GetValueOrDefault(false);
            }
            set
            {
                _IsGrindingMaterial = value;
            }
        }

        private bool? _IsSupportHolderMaterial;
        /// <summary>
        /// Special Material that contains the wax suppports between holder and reconstruction or just the supports if <see cref="IsGrindingMaterial"/>
        /// </summary>
        public bool IsSupportHolderMaterial
        {
            // True when the flag (defaulting to IsGrindingMaterial) is set, or when a
            // SupportConnector name or a SupportConnectorSize is present. The last two make it
            // true even against an explicit false. Example: flag false and SupportConnectorSize
            // 2.5 gives true.
            get
            {
                return _IsSupportHolderMaterial.GetValueOrDefault(this.IsGrindingMaterial) || !string.IsNullOrEmpty(SupportConnector) || !double.IsNaN(SupportConnectorSize);
            }
            set
            {
                _IsSupportHolderMaterial = value;
            }
        }
        private bool? _IsSupportHolderACollider;
        /// <summary>
        /// if true, then the area of under the support holder counts as a collider such that reconstruction will not be placed in the area under the support holder
        /// </summary>
        public bool IsSupportHolderACollider
        {
            get
            {
                return _IsSupportHolderACollider.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingSupportHolderAreaIsCollider);
            }
            set
            {
                _IsSupportHolderACollider = value;
            }
        }
        public bool? WaterCoolingRequired = null;

        /// <summary>
        /// Block transformation. It is shared by reference with bases through ApplyBaseParameters
        /// and compared by reference in IsSameGenericMaterialBlock.
        /// </summary>
        [XmlElement("Transformation")]
        public TransformationRXYZA MateriallBlockTransformationRXYZA = null;

        public DentalBaseDotNet.Vec3? MaterialBlockCenterDirection = null;
        public DentalBaseDotNet.Vec3? MaterialBlockTranslation = null;
        public DentalBaseDotNet.Vec3? MaterialBlockTranslationThicknessFactor = null;

        /// <summary>
        /// Support connector settings, where NaN and null mean unset; ApplyBaseParameters inherits
        /// each one while unset. SupportConnector and SupportConnectorSize also decide whether
        /// CalculateSlotTransformationMatrix uses an alternative holder for a support connector
        /// part.
        /// </summary>
        public string SupportConnector = null;
        public bool? SupportConnectorInMachineCoordinates = null;
        public DentalBaseDotNet.Vec3 SupportConnectorAxis = DentalBaseDotNet.Vec3.NaN;
        public double SupportConnectorDistance = double.NaN;
        public double SupportConnectorSize = double.NaN;
        public double SupportHolderReconstructionRotationAngleSingleCrowns = double.NaN;
        public double SupportHolderReconstructionRotationAngleSingleVeneers = double.NaN;
        public double SupportHolderReconstructionRotationAngleBridges = double.NaN;
        public double SupportToHolderMaxDistanceToHolderCenterX = double.NaN;
        public double SupportToHolderMaxDistanceToHolderCenterY = double.NaN;

        public double CollisionBorder = double.NaN;

        /// <summary>
        /// Dimensions use NaN as unset, and ApplyBaseParameters fills them from the base. Diameter
        /// prefers Width over Length, and ReplaceStringWildcardProperties writes these values into
        /// names.
        /// </summary>
        public double Width = double.NaN;
        public double Length = double.NaN;
        public double Height = double.NaN;
        private double? _MaterialFilterHeightTolerance = null;

        /// <summary>
        /// Height upper tolerance limit, default is <see cref="DentalData.Config.ApplicationSettings.NestingMaterialFilterHeightToleranceDefault"/>
        /// </summary>
        public double MaterialFilterHeightTolerance
        {
            get
            {
                return _MaterialFilterHeightTolerance.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingMaterialFilterHeightToleranceDefault);
            }
            set
            {
                _MaterialFilterHeightTolerance = value;
            }
        }

        private string _ConstructionMaterialFilter = null;
        /// <summary>
        /// "<see cref="MaterialType"/>.*", this property can override the default regex to define acceptable construction materials as regular expression, please be aware that the default value "<see cref="MaterialType"/>.*" can lead to false positive matches. It is advised to adjust the filter.
        /// example: if the <see cref="MaterialType"/> is e.g. "HT" then "HT.*" could match against materials like "HT3" but would also match "HT25" and "HT60" which could lead to unexpected consequences.
        /// </summary>
        public string ConstructionMaterialFilter
        {
            // Null falls back to the %%MaterialType.* template. An empty string is kept, which
            // makes ConstructionMaterialFilterRegex return null and turns the regex check off.
            get
            {
                if (_ConstructionMaterialFilter == null)
                {
                    return "%%MaterialType.*";
                }
                return _ConstructionMaterialFilter;
            }
            set
            {
                this._ConstructionMaterialFilter = value;
            }
        }
        [NonSerialized]
        private Regex _ConstructionMaterialFilterRegex = null;

        /// <summary>
        /// Compiles the filter once and caches it in a non-serialized field. The %%MaterialType
        /// token becomes the escaped MaterialType, or nothing when that is null; an optional
        /// word-boundary prefix is added; matching ignores case. Example: MaterialType Zr.HT with
        /// the default template gives Zr\.HT.*, then \b\s*Zr\.HT.* with word boundaries on. Later
        /// changes to MaterialType or the filter are not seen once compiled, while a clone compiles
        /// afresh.
        /// </summary>
        public Regex ConstructionMaterialFilterRegex
        {
            get
            {
                if (_ConstructionMaterialFilterRegex != null)
                {
                    return _ConstructionMaterialFilterRegex;
                }
                string s = this.ConstructionMaterialFilter;
                // An empty filter turns the regex off. Nothing is cached in that case, so the
                // check repeats on every read.
                if (s == null ||s=="")
                {
                    return null;
                }
                try
                {
                    _ConstructionMaterialFilterRegex = new Regex(RegexAddWordBoundaryIfRequired( (s).Replace("%%MaterialType", this.MaterialType==null ?"" : Regex.Escape(this.MaterialType))),RegexOptions.CultureInvariant|RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Invalid Regular Expression ConstructionMaterialFilterRegex=" + s + " for Nesting Material Block=" + this.MaterialDescriptor, ex),false);
                    this._ConstructionMaterialFilter = null; //reset so we dont run into the exception for each nesting job
                }
                return _ConstructionMaterialFilterRegex;
            }
        }
        /// <summary>
        /// This string and the fields down to MachineOrbitDecorator are inherited from a base only
        /// when null, so an empty string set here blocks inheritance.
        /// </summary>
        public string MaterialBlockCode = null;
        public string ContourFile = null;
        public int? ContourFileEmbossingFlag = null;
        public string WidthRange = null;
        public string HeightRange = null;
        public string LengthRange = null;
        public string Texture3D = null;
        public string ImpossibleAreaMask = null;
        public string ColliderOrbit = null;
        public string MachineCollisionBorder = null;
        public string MachineOrbitDecorator = null;
        /// <summary>
        /// Color2D and Color3D, unlike the fields above, are also inherited when empty. Together
        /// with the render fields below, they seed the synthesized entry in MaterialColorTypeMain.
        /// </summary>
        public string Color2D = null;
        public string Color3D = null;
        public string MaterialRenderEffect = null;
        public string MaterialRenderEffectDesign = null;
        public string RenderEffectColor = null;
        public RenderEffectSettings.RenderEffectSettings MaterialRenderEffectSettings = null;
        /// <summary>
        /// Run-time tooth color table. ApplyBaseParameters merges each base's entries into it, and
        /// Clone hands the same instance to the copy, so an original and its clone share it.
        /// </summary>
        [NonSerialized]
        public DentalConfig.ToothColorSchemeLookupTable ToothColorSchemeLookupTable = new DentalConfig.ToothColorSchemeLookupTable();
        public string MaterialTypeID;
        public double MaterialBlockImageWorldSizeMaxX = double.NaN;
        public double MaterialBlockImageWorldSizeMaxY = double.NaN;
        public double MaterialBlockImageWorldCenterX = double.NaN;
        public double MaterialBlockImageWorldCenterY = double.NaN;
        public double MaterialBlockRenderEffectOpacity = double.NaN;

        /// <summary>
        /// Exact construction material names. ApplyBaseParameters merges in base names not already
        /// present, so the list becomes a union over the base graph.
        /// </summary>
        public List<string> ConstructionMaterialsAccepted = new List<string>();
        public int? MaxMachineAngleA = null;
        public int? MaxMachineAngleB = null;
        private DentalBaseDotNet.Vec3? _MachineAxisZ = null;

        public DentalBaseDotNet.Vec3? MachineAxisZ
        {
            get
            {
                return _MachineAxisZ;
            }
            set
            {
                _MachineAxisZ = value;
            }
        }
        private DentalBaseDotNet.Vec3? _MachineAxisX = null;

        public DentalBaseDotNet.Vec3? MachineAxisX
        {
            get
            {
                return _MachineAxisX;
            }
            set
            {
                _MachineAxisX = value;
            }
        }
        private DentalBaseDotNet.Vec3? _MachineAxisY = null;

        public DentalBaseDotNet.Vec3? MachineAxisY
        {
            get
            {
                return _MachineAxisY;
            }
            set
            {
                _MachineAxisY = value;
            }
        }
        /// <summary>
        /// Per-tool abrasion entries. When a base is applied they are merged by ToolID, and entries
        /// already present here win.
        /// </summary>
        private List<MaterialBlockToolAbrasion> _ToolAbrasions = null;
        [XmlArray("ToolAbrasions")]
        [XmlArrayItem("Abrasion")]
        public List<MaterialBlockToolAbrasion> ToolAbrasions
        {
            get
            {
                return _ToolAbrasions;
            }
            set
            {
                _ToolAbrasions = value;
            }
        }
        private double? _Abrasion = null;
        /// <summary>
        /// tool abrasion in mm over 1 meter
        /// </summary>
        public double Abrasion
        {
            get
            {
                return this._Abrasion.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingMaterialBlockAbrasionDefault);
            }
            set
            {
                _Abrasion = value;
            }
        }
        private bool? _DisableOutsideBlockAreaCollisionCheck = null;
        public bool DisableOutsideBlockAreaCollisionCheck
        {
            get
            {
                return this._DisableOutsideBlockAreaCollisionCheck.GetValueOrDefault(DentalData.Config.ApplicationSettings.NestingDisableOutsideBlockAreaCollisionCheckDefault);
            }
            set
            {
                _DisableOutsideBlockAreaCollisionCheck = value;
            }
        }
        private bool? _DisableHolderCollisionChecks = null;
        /// <summary>
        /// disables collision checks against the <see cref="MaterialBlockTypeDescriptor.BlankHolderName"/> object, default=false
        /// </summary>
        public bool DisableHolderCollisionChecks
        {
            get
            {
                return this._DisableHolderCollisionChecks.GetValueOrDefault(false);
            }
            set
            {
                _DisableHolderCollisionChecks = value;
            }
        }

        private bool? _EnforceHolderToDistanceMarkerChecks;
        /// <summary>
        /// enables checks that the reconstruction stays within the HolderToDistanceMarker
        /// </summary>
        public bool? EnforceHolderToDistanceMarkerChecks
        {
            get
            {
                return _EnforceHolderToDistanceMarkerChecks;
            }
            set
            {
                _EnforceHolderToDistanceMarkerChecks = value;
            }
        }

        public string DimensionForDisplay = null;
        public string DimensionUnitForDisplay = null;
        private string _HeightStringForDisplay = null;
        public string HeightStringForDisplay
        {
            get
            {
                return _HeightStringForDisplay;
            }
            set
            {
                _HeightStringForDisplay = value;
            }
        }
        private string _MaterialDescriptorForDisplay = null;

        /// <summary>
        /// Returns an explicit display name if it is non-empty, else the descriptor name without
        /// the list file prefix, and an empty string when there is no descriptor name.
        /// </summary>
        public string MaterialDescriptorForDisplay
        {
            get
            {
                if (string.IsNullOrEmpty(_MaterialDescriptorForDisplay))
                {
                    if (MaterialDescriptor == null)
                    {
                        return "";
                    }
                    return MaterialDescriptorWithoutTypeListFileNameAddedPrefix;
                }
                return _MaterialDescriptorForDisplay;
            }
            set
            {
                _MaterialDescriptorForDisplay = value;
            }
        }

        /// <summary>
        /// Trims MaterialDescriptor and strips MaterialBlockTypeListFileNameAddedPrefix when the
        /// name starts with it in any letter case. Example: prefix Lab_ and descriptor " lab_Zr98 "
        /// give Zr98. It expects MaterialDescriptor to be non-null, and the callers in this class
        /// check that first.
        /// </summary>
        public string MaterialDescriptorWithoutTypeListFileNameAddedPrefix
        {
            get
            {
                string s = MaterialDescriptor.Trim();
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                string s2 = s.ToLowerInvariant();
                if (!string.IsNullOrEmpty(MaterialBlockTypeListFileNameAddedPrefix) && s2.StartsWith(MaterialBlockTypeListFileNameAddedPrefix.ToLowerInvariant()))
                {
                    return s.Substring(MaterialBlockTypeListFileNameAddedPrefix.Length);
                }
                return s;
            }
        }
        private string _MaterialDescriptorForDisplayToolTip = null;
        /// <summary>
        /// Null falls back to the display name; an empty string is returned as is.
        /// </summary>
        public string MaterialDescriptorForDisplayToolTip
        {
            get
            {
                if (_MaterialDescriptorForDisplayToolTip == null)
                {
                    return MaterialDescriptorForDisplay;
                }
                return _MaterialDescriptorForDisplayToolTip;
            }
            set
            {
                this._MaterialDescriptorForDisplayToolTip = value;
            }
        }
        /// <summary>
        /// Explicit short name; inherited from a base while null.
        /// </summary>
        private string _DisplayShortName = null;
        /// <summary>
        /// Computed short name; only the DisplayShortName setter resets it.
        /// </summary>
        [NonSerialized]
        private string _DisplayShortNameCache = null;
        [NonSerialized]
        private Regex _DisplayShortNameRegExpObject = null;
        /// <summary>
        /// Returns the explicit value first, then the cached result. Otherwise it strips the list
        /// prefix from MaterialDescriptor. If DisplayShortNameRegExp (local or application default)
        /// matches with at least one capture group, it joins all groups in order and trims the
        /// result. Example: pattern (Zr)\D*(\d+) on Zr HT 98 gives Zr98. Without a match, the
        /// prefix-stripped name is used.
        /// </summary>
        public string DisplayShortName
        {
            get
            {
                if (_DisplayShortName != null)
                {
                    return _DisplayShortName;
                }
                if (_DisplayShortNameCache != null)
                {
                    return _DisplayShortNameCache;
                }
                if (MaterialDescriptor == null)
                {
                    return "";
                }
                // The compiled pattern is kept in a non-serialized field and built once per
                // instance. A pattern that fails to compile is reported and leaves the field null,
                // so the plain name is used.
                if (DisplayShortNameRegExp != null)
                {
                    if (_DisplayShortNameRegExpObject == null)
                    {
                        try
                        {
                            _DisplayShortNameRegExpObject = new Regex(DisplayShortNameRegExp, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                        }
                        catch (Exception ex)
                        {
                            ErrorReporting.HandleException(new Exception("Invalid Regular Expression DisplayShortNameRegExpObject=" + _DisplayShortNameRegExpObject?.ToString() + " for Nesting Material Block=" + this.MaterialDescriptor,ex),false);
                            _DisplayShortNameRegExpObject = null;  //reset so we dont run into the exception for each nesting job
                        }
                    }
                }
                string s = MaterialDescriptorWithoutTypeListFileNameAddedPrefix;
                // The prefix-stripped name is cached first, so it is the answer whenever the
                // pattern is missing or does not match.
                _DisplayShortNameCache = s;
                if (_DisplayShortNameRegExpObject != null)
                {
                    Match m = _DisplayShortNameRegExpObject.Match(_DisplayShortNameCache);
                    // Groups.Count includes group 0, the whole match, so a count above 1 means at
                    // least one capture group. Groups that did not take part add an empty string.
                    if (m.Success && m.Groups.Count > 1)
                    {
                        _DisplayShortNameCache = "";
                        for (int i = 1; i < m.Groups.Count; i++)
                        {
                            _DisplayShortNameCache += m.Groups[i].Value;
                        }
                        _DisplayShortNameCache = _DisplayShortNameCache.Trim();
                    }
                }
                return _DisplayShortNameCache;
            }
            set
            {
                _DisplayShortName = value;
                _DisplayShortNameCache = null;
            }
        }
        private string _DisplayShortNameRegExp = null;
        /// <summary>
        /// Null falls back to the application default pattern; ApplyBaseParameters inherits the
        /// backing field while it is null.
        /// </summary>
        public string DisplayShortNameRegExp
        {
            get
            {
                if (_DisplayShortNameRegExp != null)
                {
                    return _DisplayShortNameRegExp;
                }
                else
                {
                    return DentalData.Config.ApplicationSettings.NestingMaterialBlockDisplayShortNameRegExpDefault;
                }
            }
            set
            {
                _DisplayShortNameRegExp = value;
            }
        }
        /// <summary>
        /// Width when it is a positive number, otherwise Length, which may be NaN.
        /// </summary>
        public double Diameter
        {
            get
            {
                if (!double.IsNaN(this.Width) && this.Width > 0)
                {
                    return this.Width;
                }
                return this.Length;
            }
        }

        private MaterialBlockGeometryType? _GeometryType = null;
        /// <summary>
        /// Unset reads as Cylindrical; the nullable field lets ApplyBaseParameters inherit a base's
        /// geometry type.
        /// </summary>
        public MaterialBlockGeometryType GeometryType
        {
            get
            {
                return _GeometryType.GetValueOrDefault(MaterialBlockGeometryType.Cylindrical);
            }
            set
            {
                _GeometryType = value;
            }
        }
        /// <summary>
        /// True when the render effect, its design variant or a named settings object is present; a
        /// settings object with a blank name does not count.
        /// </summary>
        public bool HasAnyRenderEffectDefinition
        {
            get
            {
                if (string.IsNullOrEmpty(MaterialRenderEffect) && string.IsNullOrEmpty(MaterialRenderEffectDesign) && 
                    (MaterialRenderEffectSettings == null || string.IsNullOrWhiteSpace(MaterialRenderEffectSettings.RenderEffectName)))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Provider whose fully loaded state also marks this instance as frozen; run-time only.
        /// </summary>
        [NonSerialized]
        [XmlIgnore()]
        internal MaterialBlockTypeProvider IsInstanceLoadedAndFrozenForThisMaterialBlockTypeProvider = null;

        [NonSerialized]
        [XmlIgnore()]
        private bool? _IsInstanceLoadedAndFrozen = null;
        /// <summary>
        /// Frozen when the flag is set or when the linked provider reports IsEverythingLoaded as
        /// true. Both backing fields are non-serialized, so a clone starts unfrozen.
        /// </summary>
        internal bool IsInstanceLoadedAndFrozen
        {
            get
            {
                if (_IsInstanceLoadedAndFrozen.GetValueOrDefault(false))
                {
                    return true;
                }
                if (IsInstanceLoadedAndFrozenForThisMaterialBlockTypeProvider != null && IsInstanceLoadedAndFrozenForThisMaterialBlockTypeProvider.IsEverythingLoaded.GetValueOrDefault(false))
                {
                    return true;
                }
                return false;
            }
            set
            {
                _IsInstanceLoadedAndFrozen = value;
            }
        }
        /// <summary>
        /// Fallback used by UseForNestingInCAD when no explicit value exists. It is not written to
        /// XML and not copied by ApplyBaseParameters.
        /// </summary>
        [XmlIgnore()]
        internal bool? _UseForNestingInCADDefaultIfNotSet = null;
        private bool? _UseForNestingInCAD = null;

        /// <summary>
        /// An explicit value comes first. When unset, premill abutments and preform blocks give
        /// false. Otherwise the result is true when UseOnlyForNestingInCAD is true, then the
        /// default-if-not-set field, then false when no render effect is defined. A block with a
        /// render effect and none of these settings reaches the last line with the field still null
        /// and returns null.
        /// </summary>
        public bool? UseForNestingInCAD
        {
            get
            {
                if (!this._UseForNestingInCAD.HasValue)
                {
                    if ((!this.IsPremillAbutment) && (!this.PreformPlacementUsed))
                    {
                        if (this.UseOnlyForNestingInCAD.GetValueOrDefault(false))
                        {
                            return true;
                        }
                        else if (_UseForNestingInCADDefaultIfNotSet.HasValue)
                        {
                            return _UseForNestingInCADDefaultIfNotSet.Value;
                        }
                        else if (!this.HasAnyRenderEffectDefinition)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return _UseForNestingInCAD;
            }
            set
            {
                _UseForNestingInCAD = value;
            }
        }
        [XmlIgnore()]
        internal bool? _UseOnlyForNestingInCADDefaultIfNotSet = null;
        private bool? _UseOnlyForNestingInCAD = null;

        /// <summary>
        /// An explicit value comes first; a proxy target name makes it true; then the
        /// default-if-not-set field applies; else false. It never returns null.
        /// </summary>
        public bool? UseOnlyForNestingInCAD
        {
            get
            {
                if (_UseOnlyForNestingInCAD.HasValue)
                {
                    return _UseOnlyForNestingInCAD;
                }
                if (!string.IsNullOrEmpty(UseForNestingInCADAsProxyFor))
                {
                    return true;
                }
                else if (_UseOnlyForNestingInCADDefaultIfNotSet.HasValue)
                {
                    return _UseOnlyForNestingInCADDefaultIfNotSet.Value;
                }
                else
                {
                    return false;
                }
            }
            set
            {
                _UseOnlyForNestingInCAD = value;
            }
        }
        public string UseForNestingInCADAsProxyFor = null;

        /// <summary>
        /// Deep copy through BinaryFormatter. Serialized fields, including the nesting parameter
        /// dictionary and the color list, become independent copies, while every NonSerialized
        /// field comes back at its default. The block below restores those run-time fields: list
        /// file data and the tooth table by reference, the base and holder lists as new lists over
        /// the same elements. Caches such as the filter regex, short name and cache identifier stay
        /// empty and are rebuilt on demand.
        /// </summary>
        public virtual object Clone()
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(ms, this);
            ms.Position = 0;
            object ret = bf.Deserialize(ms);
            ms.Close();
            if (ret is MaterialBlockTypeDescriptor nmbt)
            {
                nmbt.MaterialBlockTypeListFileName = MaterialBlockTypeListFileName;
                nmbt.MaterialBlockTypeListFileNameAddedPrefix = MaterialBlockTypeListFileNameAddedPrefix;
                nmbt.MaterialBlockTypeListFileDateUTC = MaterialBlockTypeListFileDateUTC;
                nmbt.MaterialBlockTypeListFile = this.MaterialBlockTypeListFile;
                nmbt.ToothColorSchemeLookupTable = this.ToothColorSchemeLookupTable;
                // The clone gets its own base list over the same base objects, so
                // ApplyBaseParameters on the clone does not add to the original's list.
                nmbt.MaterialBlockTypeBaseDescriptors = new List<MaterialBlockTypeDescriptor>();
                if (MaterialBlockTypeBaseDescriptors != null)
                {
                    nmbt.MaterialBlockTypeBaseDescriptors.AddRange(MaterialBlockTypeBaseDescriptors);
                }
                nmbt.OtherPossibleHolderConfigurations = null;
                if (OtherPossibleHolderConfigurationMaterialDescriptorNames!=null)
                {
                    nmbt.OtherPossibleHolderConfigurationMaterialDescriptorNames = new List<OtherPossibleHolderConfiguration>();
                    nmbt.OtherPossibleHolderConfigurationMaterialDescriptorNames.AddRange(this.OtherPossibleHolderConfigurationMaterialDescriptorNames);
                }
                if (OtherPossibleHolderConfigurations != null)
                {
                    nmbt.OtherPossibleHolderConfigurations = new List<MaterialBlockTypeDescriptor>();
                    nmbt.OtherPossibleHolderConfigurations.AddRange(this.OtherPossibleHolderConfigurations);
                }
                // Slot objects were deep-copied. A slot whose holder is this descriptor is pointed
                // at the clone, and any other holder is relinked to the original holder object
                // rather than to the copy made by serialization. Indexing both lists by the same i
                // relies on the round trip keeping slot order and count.
                if (this.Slots != null)
                {
                    for (int i = 0; i < this.Slots.Count; i++)
                    {
                        if (ReferenceEquals(this.Slots[i].HolderConfigurationTypeDescriptor, this))
                        {
                            nmbt.Slots[i].HolderConfigurationTypeDescriptor = nmbt; //this avoids data inconsistency to original and clone
                        }
                        else
                        {
                            nmbt.Slots[i].HolderConfigurationTypeDescriptor = this.Slots[i].HolderConfigurationTypeDescriptor;
                        }
                    }
                }
                // The association list is non-serialized; the clone gets a new list over the same
                // machine descriptors, or null.
                nmbt._MachineDescriptorsAssociated = null;
                if (_MachineDescriptorsAssociated!=null)
                {
                    nmbt._MachineDescriptorsAssociated = new List<MachineDescriptor>(_MachineDescriptorsAssociated);
                }
            }
            return ret;
        }

        /// <summary>
        /// Works only for instances of exactly this class; any subclass throws unless it overrides
        /// the method.
        /// </summary>
        public virtual MaterialBlockTypeDescriptor CloneAsMaterialBlockTypeDescriptorInstanceOnly()
        {
            if (this.GetType() == typeof(MaterialBlockTypeDescriptor))
            {
                return this.Clone() as MaterialBlockTypeDescriptor;
            }
            throw new NotImplementedException("CloneAsMaterialBlockTypeDescriptorInstanceOnly for Type:" + this.GetType().ToString());
        }
        /// <summary>
        /// Copies the name and the two display backing fields, null values included, from another
        /// descriptor. A null or identical source is ignored.
        /// </summary>
        public void CloneMaterialDescriptorNameAndInformationFrom(MaterialBlockTypeDescriptor desc)
        {
            if (desc==null)
            {
                return;
            }
            if (ReferenceEquals(desc,this))
            {
                return;
            }
            this.MaterialDescriptor = desc.MaterialDescriptor;
            this._MaterialDescriptorForDisplay = desc._MaterialDescriptorForDisplay;
            this._MaterialDescriptorForDisplayToolTip = desc._MaterialDescriptorForDisplayToolTip;
        }
        /// <summary>
        /// Expands %%W, %%H and %%L in the name and both display texts using this descriptor's
        /// dimensions. Dimensions inherited through ApplyBaseParameters are present only after
        /// those calls, and a NaN dimension is written as the text of NaN.
        /// </summary>
        internal void ReplaceMaterialDescriptorWildcardProperties()
        {
            this.MaterialDescriptor = ReplaceStringWildcardProperties(this.MaterialDescriptor);
            this._MaterialDescriptorForDisplay = ReplaceStringWildcardProperties(this._MaterialDescriptorForDisplay);
            this._MaterialDescriptorForDisplayToolTip = ReplaceStringWildcardProperties(this._MaterialDescriptorForDisplayToolTip);
        }
        /// <summary>
        /// Returns the input unchanged when it is blank or has no %%. Replacements are
        /// case-sensitive and use the current culture's number format. Example: Zr %%Wx%%H with
        /// Width 98 and Height 14 gives Zr 98x14; under a culture with a decimal comma, 98.5
        /// becomes 98,5.
        /// </summary>
        public string ReplaceStringWildcardProperties(string str)
        {
            if (string.IsNullOrWhiteSpace(str) )
            {
                return str;
            }
            if (str.IndexOf("%%",StringComparison.OrdinalIgnoreCase) < 0)
            {
                return str;
            }
            str = str.Replace("%%W", Width.ToString() ?? "");
            str = str.Replace("%%H", Height.ToString() ?? "");
            str = str.Replace("%%L", Length.ToString() ?? "");
            return str;
        }
            /// <summary>
            /// The descriptor name, which may be null.
            /// </summary>
            public override string ToString()
        {
            return MaterialDescriptor;
        }
        /// <summary>
        /// Gets the configured default <see cref="MaterialBlockSlot"/>, 
        /// if there are multiple <see cref="MaterialBlockSlot"/>, performs annalytical search for the best fit
        /// </summary>
        /// <param name="HolderConfigurationNameRestriction"></param>
        /// <returns></returns>
        public MaterialBlockSlot GetDefaultSlot(string HolderConfigurationNameRestriction = null)
        {
            // A single slot is returned even if it does not meet the restriction. With several
            // slots, OrderByDescending is stable, so the first slot flagged IsDefault wins and,
            // without any flag, the first slot in list order. With a restriction that no slot's
            // holder configuration meets, the result is null.
            if (Slots == null || Slots.Count == 0)
            {
                return null;
            }
            if (Slots.Count == 1)
            {
                return Slots[0];
            }

            MaterialBlockSlot ReturnWithSlot = null;
            if (HolderConfigurationNameRestriction != null)
            {
                ReturnWithSlot = Slots.Where(s => s.HolderConfigurationTypeDescriptor != null && s.HolderConfigurationTypeDescriptor.HolderConfigurationName == HolderConfigurationNameRestriction).OrderByDescending(p => p.IsDefault).FirstOrDefault();
            }
            else
            {
                // Without a restriction this branch holds at least two slots, so ElementAt(0)
                // always finds one.
                ReturnWithSlot = Slots.OrderByDescending(p => p.IsDefault).ElementAt(0);
            }
            return ReturnWithSlot;
        }

        /// <summary>
        /// Gets the configured default <see cref="MaterialBlockSlot"/>, 
        /// if there are multiple <see cref="MaterialBlockSlot"/>, performs annalytical search for the best fit with help of the info given by <see cref="historyOfPreviouslyUsedSlots"/>
        /// </summary>
        /// <param name="historyOfPreviouslyUsedSlots"></param>
        /// <param name="HolderConfigurationNameRestriction"></param>
        /// <returns></returns>
        public MaterialBlockSlot GetDefaultSlot(List<MaterialBlockSlot> historyOfPreviouslyUsedSlots,string HolderConfigurationNameRestriction = null)
        {
            // Searches the history newest first, in two passes. The first pass only considers past
            // slots whose holder configuration this descriptor derives from; the second considers
            // any past slot. A past slot matches a slot here with the same ID or the same
            // DisplayID. Without a hit, the history-free overload decides. Example: history [slot
            // 1 on holder H, slot 2 on an unrelated holder] with this derived from H returns slot
            // 1, even though slot 2 is newer.
            if (Slots == null || Slots.Count == 0)
            {
                return null;
            }
            if (Slots.Count == 1)
            {
                return Slots[0];
            }
            if (historyOfPreviouslyUsedSlots != null && historyOfPreviouslyUsedSlots.Count > 0 )
            {
                for (int ilookMatchingDescOnly = 0; ilookMatchingDescOnly <= 1; ilookMatchingDescOnly++)
                {
                    // Iterating from the end makes the most recent use win within each pass.
                    for (int i = historyOfPreviouslyUsedSlots.Count - 1; i >= 0; i--)
                    {
                        MaterialBlockSlot mbsold = historyOfPreviouslyUsedSlots[i];
                        if (ilookMatchingDescOnly==1 || mbsold.HolderConfigurationTypeDescriptor != null && this.IsDerivedFrom(mbsold.HolderConfigurationTypeDescriptor))
                        {
                            // The name restriction is compared against the past slot's holder
                            // configuration, not against that of the slot found here.
                            if (HolderConfigurationNameRestriction == null || mbsold.HolderConfigurationTypeDescriptor.HolderConfigurationName == HolderConfigurationNameRestriction)
                            {
                                // ID and DisplayID compare case-sensitively here, unlike in
                                // GetSlotByName.
                                MaterialBlockSlot retSlot = this.Slots.FirstOrDefault(s => s.ID == mbsold.ID || s.DisplayID == mbsold.DisplayID);
                                if (retSlot != null)
                                {
                                    return retSlot;
                                }
                            }
                        }
                    }
                }
            }
            return GetDefaultSlot(HolderConfigurationNameRestriction);
        }

        /// <summary>
        /// Calculates a transformation matrix which combines material block transformation(s) into a final slot transformation
        /// </summary>
        public DentalBaseDotNet.Matrix4 CalculateSlotTransformationMatrix(MaterialBlockSlot slot, bool forSpecialSupportConnectorPart, bool alsoUseMachineCoordinateSystemTransformation)
        {
            // Starts from the slot's own matrix. When the slot belongs to another holder
            // configuration, the first alternative holder that the slot's holder derives from is
            // composed in front of it, optionally together with that machine holder's translation
            // and block transformation. A null slot gives the identity matrix.
            if (slot == null)
            {
                return DentalBaseDotNet.Matrix4.Identity;
            }
            DentalBaseDotNet.Matrix4 mat = slot.TransformationMatrix;

            // When the slot already belongs to this descriptor, or there are no alternatives, the
            // slot matrix is returned as is.
            if (slot.HolderConfigurationTypeDescriptor!=null && slot.HolderConfigurationTypeDescriptor!=this && OtherPossibleHolderConfigurations != null)
            {
                foreach (MaterialBlockTypeDescriptor omb in OtherPossibleHolderConfigurations)
                {
                    if (slot.HolderConfigurationTypeDescriptor.IsDerivedFrom(omb))
                    {
                        // Pairs the alternative descriptor with its XML entry by
                        // MaterialDescriptor; First requires such an entry to exist.
                        OtherPossibleHolderConfiguration ohc = OtherPossibleHolderConfigurationMaterialDescriptorNames.First(o => o.MaterialDescriptor == omb.MaterialDescriptor);
                        if (ohc==null)
                        {
                            throw new Exception("OtherPossibleHolderConfigurationMaterialDescriptorNames missing ");
                        }
                        // For a support connector part, an alternative that has its own support
                        // connector is skipped, and the loop tries the next one. In all other
                        // cases the first derived alternative is used and the loop stops.
                        if (!forSpecialSupportConnectorPart || (string.IsNullOrEmpty(omb.SupportConnector) && double.IsNaN(omb.SupportConnectorSize)))
                        {
                            DentalBaseDotNet.Matrix4 matContinue = DentalBaseDotNet.Matrix4.Identity;

                            // The machine holder's own translation and transformation go leftmost
                            // in the product, ahead of the alternative's matrix.
                            if (alsoUseMachineCoordinateSystemTransformation)
                            {
                                MachineMaterialHolderConfiguration mmhc = ohc.IsHolderFromMachineDescriptor;
                                if (mmhc != null)
                                { 
                                    // A zero or non-finite translation, and a transformation that
                                    // is zero, identity or non-finite, are left out rather than
                                    // multiplied in.
                                    if (mmhc.MaterialBlockTranslation != null)
                                    {
                                        DentalBaseDotNet.Vec3 v = mmhc.MaterialBlockTranslation.Value;
                                        if (!v.isNaN_Or_Infinity && !v.isZeroVector)
                                        {
                                            matContinue = matContinue * DentalBaseDotNet.Matrix4.Translation(v);
                                        }
                                    }
                                    if (mmhc.MateriallBlockTransformationRXYZA != null)
                                    {
                                        DentalBaseDotNet.Matrix4 m2 = mmhc.MateriallBlockTransformationRXYZA.TransformationMatrix;
                                        if (!m2.isNaN_Or_Infinity && !m2.isZero && !m2.isIdentity)
                                        {
                                            matContinue = matContinue * m2;
                                        }
                                    }
                                }

                            }

                            mat = matContinue * ohc.TransformationMatrix * mat; //<- transform the material block geometry into the currently selected holder coordinate system - then apply slot transformation
                            break;
                        }
                    }
                }
            }
            return mat;
        }

        [NonSerialized]
        [XmlIgnore()]
        private string _MDCacheIdentifier = null;

        /// <summary>
        /// Concatenates the name, color, holder configuration name, list file name and each
        /// associated machine's interop name without separators, and caches the result in a
        /// non-serialized field. The cache is never reset on this instance, so later changes to
        /// those fields do not change the identifier; a clone computes its own. Example: Zr98, A2,
        /// no holder name and list.xml give Zr98A2list.xml.
        /// </summary>
        public string MDCacheIdentifier
        {
            get
            {
                if (_MDCacheIdentifier != null)
                {
                    return _MDCacheIdentifier;
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(this.MaterialDescriptor);
                sb.Append(this.MaterialColor);
                sb.Append(this.HolderConfigurationName);
                sb.Append(this.MaterialBlockTypeListFileName);
                if (this.MachineDescriptorsAssociated != null)
                {
                    foreach (MachineDescriptor md in this.MachineDescriptorsAssociated)
                    {
                        sb.Append(md.MachineNameInterop);
                    }

                }
                _MDCacheIdentifier = sb.ToString();
                return _MDCacheIdentifier;
            }
        }

        /// <summary>
        /// Provides an image size and center for Image2DOfBlank generation, by adjusting and overriding <see cref="MaterialBlockImageWorldSizeMaxX"/> , <see cref="MaterialBlockImageWorldSizeMaxY"/> , <see cref="MaterialBlockImageWorldCenterX"/> , <see cref="MaterialBlockImageWorldCenterY"/>, 
        /// as well as using <see cref="IsPremillAbutment"/> and <see cref="OtherPossibleHolderConfigurations"/> to check for alternates
        /// </summary>
        public void Image2DOfBlankGeneratorOverrideParameters(bool isPrototype, string MaterialBlockSlotID,  ref double MaterialBlockImageWorldSizeMaxX, ref double MaterialBlockImageWorldSizeMaxY, ref double MaterialBlockImageWorldCenterX, ref double MaterialBlockImageWorldCenterY)
        {
            // Prototype images keep the caller's values untouched. Otherwise this descriptor's
            // size values replace the caller's only when positive, and its center values only when
            // not NaN. Example: caller size 60 with own MaterialBlockImageWorldSizeMaxX 40 gives
            // 40; an own NaN keeps 60.
            if (!isPrototype)
            {
                if (!string.IsNullOrEmpty(MaterialBlockSlotID) || (this.Slots != null  && this.Slots.Count > 0))
                {
                    MaterialBlockSlot mbs = GetSlotByName(MaterialBlockSlotID);
                    // A named slot held by another descriptor that this one does not derive from
                    // sends the call round again without the slot ID. That second call skips this
                    // test and applies this descriptor's values.
                    if (!string.IsNullOrEmpty(MaterialBlockSlotID) && mbs != null && mbs .HolderConfigurationTypeDescriptor!=null && !ReferenceEquals(mbs.HolderConfigurationTypeDescriptor,this) && !IsDerivedFrom(mbs.HolderConfigurationTypeDescriptor))
                    {
                        Image2DOfBlankGeneratorOverrideParameters(isPrototype, null, ref MaterialBlockImageWorldSizeMaxX, ref MaterialBlockImageWorldSizeMaxY, ref MaterialBlockImageWorldCenterX, ref MaterialBlockImageWorldCenterY);
                        return;
                    }
                }

                if (this.MaterialBlockImageWorldSizeMaxX > 0)
                {
                    MaterialBlockImageWorldSizeMaxX = this.MaterialBlockImageWorldSizeMaxX;
                }
                if (this.MaterialBlockImageWorldSizeMaxY > 0)
                {
                    MaterialBlockImageWorldSizeMaxY = this.MaterialBlockImageWorldSizeMaxY;
                }
                if (!double.IsNaN(this.MaterialBlockImageWorldCenterX))
                {
                    MaterialBlockImageWorldCenterX = this.MaterialBlockImageWorldCenterX;
                }
                if (!double.IsNaN(this.MaterialBlockImageWorldCenterY))
                {
                    MaterialBlockImageWorldCenterY = this.MaterialBlockImageWorldCenterY;
                }
            }
        }
        /// <summary>
        /// Provides an image size and center for Image2DOfBlank generation, by adjusting and overriding <see cref="MaterialBlockImageWorldSizeMaxX"/> , <see cref="MaterialBlockImageWorldSizeMaxY"/> , <see cref="MaterialBlockImageWorldCenterX"/> , <see cref="MaterialBlockImageWorldCenterY"/>, 
        /// as well as using <see cref="IsPremillAbutment"/> and <see cref="OtherPossibleHolderConfigurations"/> to check for alternates
        /// </summary>
        public void Image2DOfBlankGeneratorOverrideParameters(bool isPrototype, string MaterialBlockSlotID,  ref double MaterialBlockImageWorldSizeMaxX, ref double MaterialBlockImageWorldSizeMaxY, ref DentalBaseDotNet.Vec3 MaterialBlockImageWorldCenter)
        {
            // Vec3 variant: passes x and y through the overload above and writes them back,
            // leaving z as it was.
            var x = MaterialBlockImageWorldCenter.x;
            var y = MaterialBlockImageWorldCenter.y;
            Image2DOfBlankGeneratorOverrideParameters(isPrototype, MaterialBlockSlotID, ref MaterialBlockImageWorldSizeMaxX, ref MaterialBlockImageWorldSizeMaxY, ref x, ref y);
            MaterialBlockImageWorldCenter.x = x;
            MaterialBlockImageWorldCenter.y = y;
        }

        /// <summary>
        /// Inherits from one base. It records the base in MaterialBlockTypeBaseDescriptors, then
        /// fills each field still unset here (null, empty string, NaN or empty list, depending on
        /// the field) from the base. Called once per base, the first base to supply a value wins.
        /// Example: applying bases with Width 98 and then 95 to a descriptor whose Width is NaN
        /// gives 98. Most references are shared with the base rather than copied.
        /// </summary>
        public void ApplyBaseParameters(MaterialBlockTypeDescriptor desc)
        {
            if (desc == null)
            {
                return;
            }
            // A base already listed is not added again, but the field copying below still runs.
            // Fields already filled are left alone, and the list and dictionary merges skip
            // entries already present.
            if (!this.MaterialBlockTypeBaseDescriptors.Contains(desc))
            {
                this.MaterialBlockTypeBaseDescriptors.Add(desc);
            }


            if (_DisplayShortNameRegExp == null)
            {
                _DisplayShortNameRegExp = desc._DisplayShortNameRegExp;
            }
            // Nullable backing fields let an explicit 0 or false here survive; only null inherits.
            if (_BlankHolderID == null)
            {
                _BlankHolderID = desc._BlankHolderID;
            }
            if (_BlankHolderRotation == null)
            {
                _BlankHolderRotation = desc._BlankHolderRotation;
            }
            if (string.IsNullOrEmpty(this.BlankHolderName))
            {
                this.BlankHolderName = desc.BlankHolderName;
            }
            if (string.IsNullOrEmpty(_BlankHolderArticleNumber))
            {
                _BlankHolderArticleNumber = desc._BlankHolderArticleNumber;
            }
            if (string.IsNullOrEmpty(_MandrelID))
            {
                _MandrelID = desc._MandrelID;
            }
            if (Slots == null || Slots.Count == 0)   // <-- only apply base slots if slots are missing, otherwise we could never derive a material block descriptor which has different slots !
            {
                if (desc.Slots == null)
                {
                    Slots = null;
                }
                else
                {
                    // The new list shares the base's slot objects, so those slots keep whatever
                    // holder configuration they point to.
                    Slots = new List<MaterialBlockSlot>(desc.Slots);
                }
            }
            if (SlotSelectorDisplayImageName == null)
            {
                SlotSelectorDisplayImageName = desc.SlotSelectorDisplayImageName;
            }
            if (_HolderConfigurationName == null)
            {
                _HolderConfigurationName = desc._HolderConfigurationName;
            }
            // These lists are filled only when null or empty here. A null base list sets this one
            // to null; otherwise a new list over the base's entries is made.
            if (OtherPossibleHolderConfigurationMaterialDescriptorNames == null || OtherPossibleHolderConfigurationMaterialDescriptorNames.Count == 0)
            {
                if (desc.OtherPossibleHolderConfigurationMaterialDescriptorNames==null)
                {
                    OtherPossibleHolderConfigurationMaterialDescriptorNames = null;
                }
                else
                {
                    OtherPossibleHolderConfigurationMaterialDescriptorNames = new List<OtherPossibleHolderConfiguration>(desc.OtherPossibleHolderConfigurationMaterialDescriptorNames);
                }
            }
            if ((_MachineDescriptorsAssociated == null || _MachineDescriptorsAssociated.Count == 0))
            {
                if (desc.MachineDescriptorsAssociated!=null)
                {
                    MachineDescriptorsAssociated = new List<MachineDescriptor>(desc.MachineDescriptorsAssociated);
                }
                else
                {
                    MachineDescriptorsAssociated = null;
                }
            }

            if (OtherPossibleHolderConfigurations == null || OtherPossibleHolderConfigurations.Count == 0)
            {
                if (desc.OtherPossibleHolderConfigurations == null)
                {
                    OtherPossibleHolderConfigurations = null;
                }
                else
                {
                    OtherPossibleHolderConfigurations = new List<MaterialBlockTypeDescriptor>(desc.OtherPossibleHolderConfigurations);
                }
            }
            // Image size and center values inherit while NaN. A 0 here counts as set, and
            // Image2DOfBlankGeneratorOverrideParameters then ignores it, because only positive
            // sizes override.
            if (Double.IsNaN(MaterialBlockImageWorldSizeMaxX))
            {
                MaterialBlockImageWorldSizeMaxX = desc.MaterialBlockImageWorldSizeMaxX;
            }
            if (Double.IsNaN(MaterialBlockImageWorldSizeMaxY))
            {
                MaterialBlockImageWorldSizeMaxY = desc.MaterialBlockImageWorldSizeMaxY;
            }
            if (Double.IsNaN(MaterialBlockImageWorldCenterX))
            {
                MaterialBlockImageWorldCenterX = desc.MaterialBlockImageWorldCenterX;
            }
            if (Double.IsNaN(MaterialBlockImageWorldCenterY))
            {
                MaterialBlockImageWorldCenterY = desc.MaterialBlockImageWorldCenterY;
            }
            if (Double.IsNaN(SupportConnectorSize))
            {
                SupportConnectorSize = desc.SupportConnectorSize;
            }
            // A vector with a NaN or infinite component counts as unset, matching the Vec3.NaN
            // default.
            if (SupportConnectorAxis.isNaN_Or_Infinity)
            {
                SupportConnectorAxis = desc.SupportConnectorAxis;
            }

            if (String.IsNullOrEmpty(SupportConnector))
            {
                SupportConnector = desc.SupportConnector;
            }
            if (SupportConnectorInMachineCoordinates == null)
            {
                SupportConnectorInMachineCoordinates = desc.SupportConnectorInMachineCoordinates;
            }
            if (double.IsNaN(SupportHolderReconstructionRotationAngleSingleCrowns))
            {
                SupportHolderReconstructionRotationAngleSingleCrowns = desc.SupportHolderReconstructionRotationAngleSingleCrowns;
            }
            if (double.IsNaN(SupportHolderReconstructionRotationAngleSingleVeneers))
            {
                SupportHolderReconstructionRotationAngleSingleVeneers = desc.SupportHolderReconstructionRotationAngleSingleVeneers;
            }
            if (double.IsNaN(SupportHolderReconstructionRotationAngleBridges))
            {
                SupportHolderReconstructionRotationAngleBridges = desc.SupportHolderReconstructionRotationAngleBridges;
            }
            if (double.IsNaN(SupportToHolderMaxDistanceToHolderCenterX))
            {
                SupportToHolderMaxDistanceToHolderCenterX = desc.SupportToHolderMaxDistanceToHolderCenterX;
            }
            if (double.IsNaN(SupportToHolderMaxDistanceToHolderCenterY))
            {
                SupportToHolderMaxDistanceToHolderCenterY = desc.SupportToHolderMaxDistanceToHolderCenterY;
            }
            if (string.IsNullOrEmpty(TransponderCollider))
            {
                this.TransponderCollider = desc.TransponderCollider;
            }
            if (string.IsNullOrEmpty(Icon))
            {
                Icon = desc.Icon;
            }
            if (string.IsNullOrEmpty(Logo))
            {
                Logo = desc.Logo;
            }
            if (string.IsNullOrEmpty(Color2D))
            {
                this.Color2D = desc.Color2D;
            }
            if (string.IsNullOrEmpty(Color3D))
            {
                this.Color3D = desc.Color3D;
            }
            if (string.IsNullOrEmpty(ProductCodeBlankShapeId))
            {
                ProductCodeBlankShapeId = desc.ProductCodeBlankShapeId;
            }
            if (string.IsNullOrEmpty(ProductCodeMaterialId))
            {
                ProductCodeMaterialId = desc.ProductCodeMaterialId;
            }
            if (string.IsNullOrEmpty(ProductCodeColorId))
            {
                ProductCodeColorId = desc.ProductCodeColorId;
            }
            if (MaterialIsGenericManufacturer==null)
            {
                MaterialIsGenericManufacturer = desc.MaterialIsGenericManufacturer;
            }
            // Nullable vectors and the transformation are inherited by reference when null here,
            // so the reference check in IsSameGenericMaterialBlock sees them as equal to the
            // base's.
            if (MaterialBlockCenterDirection == null)
            {
                MaterialBlockCenterDirection = desc.MaterialBlockCenterDirection;
            }
            if (MateriallBlockTransformationRXYZA == null)
            {
                MateriallBlockTransformationRXYZA = desc.MateriallBlockTransformationRXYZA;
            }

            if (MaterialBlockTranslation == null)
            {
                MaterialBlockTranslation = desc.MaterialBlockTranslation;
            }
           
            if (MaterialBlockTranslationThicknessFactor == null)
            {
                MaterialBlockTranslationThicknessFactor = desc.MaterialBlockTranslationThicknessFactor;
            }
            if (_ProductionQueueDeletedFileIsProducedFile == null)
            {
                _ProductionQueueDeletedFileIsProducedFile = desc._ProductionQueueDeletedFileIsProducedFile;
            }
            if (_ProductionQueueMarkedAsDoneDeletesCompleteBlock == null)
            {
                _ProductionQueueMarkedAsDoneDeletesCompleteBlock = desc._ProductionQueueMarkedAsDoneDeletesCompleteBlock;
            }
            if (Double.IsNaN(CollisionBorder))
            {
                CollisionBorder = desc.CollisionBorder;
            }
            if (Double.IsNaN(Width))
            {
                Width = desc.Width;
            }
            if (Double.IsNaN(Length))
            {
                Length = desc.Length;
            }

            if (Double.IsNaN(Height))
            {
                Height = desc.Height;
            }
            if (DimensionForDisplay == null)
            {
                DimensionForDisplay = desc.DimensionForDisplay;
            }
            if (DimensionUnitForDisplay == null)
            {
                DimensionUnitForDisplay = desc.DimensionUnitForDisplay;
            }
            if (ContourFileEmbossingFlag == null)
            {
                ContourFileEmbossingFlag = desc.ContourFileEmbossingFlag;
            }
            if (MaterialRenderEffect == null)
            {
                MaterialRenderEffect = desc.MaterialRenderEffect;
            }
            if (MaterialRenderEffectDesign == null)
            {
                MaterialRenderEffectDesign = desc.MaterialRenderEffectDesign;
            }
            if (MaterialRenderEffectSettings == null)
            {
                MaterialRenderEffectSettings = desc.MaterialRenderEffectSettings;
            }
            if (RenderEffectColor == null)
            {
                RenderEffectColor = desc.RenderEffectColor;
            }
            if (Double.IsNaN(MaterialBlockRenderEffectOpacity))
            {
                MaterialBlockRenderEffectOpacity = desc.MaterialBlockRenderEffectOpacity;
            }
            // Nullable flags are inherited through their backing fields, so the getters' own
            // fallbacks (application settings, derived rules) apply only when no base set a value.
            if (_IsSinterMaterial == null)
            {
                _IsSinterMaterial = desc._IsSinterMaterial;
            }
            if (_UseStabilizerLibrary == null)
            {
                _UseStabilizerLibrary = desc._UseStabilizerLibrary;
            }
            if (_UseStabilizerLibraryOnly == null)
            {
                _UseStabilizerLibraryOnly = desc._UseStabilizerLibraryOnly;
            }
            if (_IsGrindingMaterial == null)
            {
                _IsGrindingMaterial = desc._IsGrindingMaterial;
            }
            if (_IsSupportHolderMaterial == null)
            {
                _IsSupportHolderMaterial = desc._IsSupportHolderMaterial;
            }
            if (_ApplyColor2DIn3D == null)
            {
                _ApplyColor2DIn3D = desc._ApplyColor2DIn3D;
            }
            if (_HasScaleFactor == null)
            {
                _HasScaleFactor = desc._HasScaleFactor;
            }
            if (_ScaleFactorDefault == null)
            {
                _ScaleFactorDefault = desc._ScaleFactorDefault;
            }
            if (_ScaleFactorDisplayType == null)
            {
                _ScaleFactorDisplayType = desc._ScaleFactorDisplayType;
            }
            if (_ScaleFactorRequiredInNestingProductionProcessor == null)
            {
                _ScaleFactorRequiredInNestingProductionProcessor = desc._ScaleFactorRequiredInNestingProductionProcessor;
            }
            if (_PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder == null)
            {
                _PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder = desc._PlaceReconstructionAsFarAsPossibleUntilThisDistanceToHolder;
            }
            if (_ProductionBlankOppositHolderSideMininimumDistancePlacementOffset == null)
            {
                _ProductionBlankOppositHolderSideMininimumDistancePlacementOffset = desc._ProductionBlankOppositHolderSideMininimumDistancePlacementOffset;
            }
            if (_ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset == null)
            {
                _ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset = desc._ProductionBlankDistanceToHolderPlacementAdditionalOffsetToNestingAdditionalOffset;
            }
            if (_ProductionBlankOverrideAllowedBlankDistance == null)
            {
                _ProductionBlankOverrideAllowedBlankDistance = desc._ProductionBlankOverrideAllowedBlankDistance;
            }
            if (_ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges == null)
            {
                _ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges = desc._ProductionBlankAllowedBlankDistanceEnforceAfterUserChanges;
            }
            if (this._HeightStringForDisplay == null)
            {
                this._HeightStringForDisplay = desc._HeightStringForDisplay;
            }
            if (double.IsNaN(SupportConnectorDistance))
            {
                SupportConnectorDistance = desc.SupportConnectorDistance;
            }
            if (string.IsNullOrEmpty(this.MaterialBlockFile))
            {
                this.MaterialBlockFile = desc.MaterialBlockFile;
            }
            if (string.IsNullOrEmpty(MaterialColor))
            {
                this.MaterialColor = desc.MaterialColor;
            }
            if (!MaterialColorAllowFreeText.HasValue)
            {
                MaterialColorAllowFreeText = desc.MaterialColorAllowFreeText;
            }
            if (_SuggestedNameScheme == null)
            {
                _SuggestedNameScheme = desc._SuggestedNameScheme;
            }
            // Each base color is added through its own Clone method rather than by reference,
            // unlike the preforms and tool abrasions below.
            if (this._MaterialColorList == null || _MaterialColorList.Count == 0)
            {
                if (desc._MaterialColorList != null && desc._MaterialColorList.Count > 0)
                {
                    if (_MaterialColorList == null)
                    {
                        _MaterialColorList = new List<MaterialBlockColorType>();
                    }
                    foreach (MaterialBlockColorType mbct in desc._MaterialColorList)
                    {
                        _MaterialColorList.Add(mbct.Clone() as MaterialBlockColorType);
                    }
                }
            }
            // The tooth table is merged, not replaced: every base contributes its entries, and a
            // missing table is created first.
            if (this.ToothColorSchemeLookupTable == null)
            {
                this.ToothColorSchemeLookupTable = new DentalConfig.ToothColorSchemeLookupTable();
            }
            if (desc.ToothColorSchemeLookupTable != null)
            {
                this.ToothColorSchemeLookupTable.FetchEntries(desc.ToothColorSchemeLookupTable,false);
            }

            // An inherited MaterialType also feeds IsSinterMaterial and the %%MaterialType filter
            // token, the latter only if the filter regex has not been compiled yet.
            if (string.IsNullOrEmpty(this.MaterialType))
            {
                this.MaterialType = desc.MaterialType;
            }

            // Accepted materials become a union over all bases, without duplicate names.
            if (this.ConstructionMaterialsAccepted == null)
            {
                this.ConstructionMaterialsAccepted = new List<string>();
            }
            if (desc.ConstructionMaterialsAccepted != null)
            {
                foreach (string s in desc.ConstructionMaterialsAccepted)
                {
                    if (!this.ConstructionMaterialsAccepted.Contains(s))
                    {
                        this.ConstructionMaterialsAccepted.Add(s);
                    }
                }
            }
            if (MaterialTypeID == null)
            {
                this.MaterialTypeID = desc.MaterialTypeID;
            }
            // Only keys missing here are copied, so own values and earlier bases win; the
            // dictionary is created if needed.
            if (desc.m_DefaultNestingParams != null)
            {
                if (m_DefaultNestingParams == null)
                {
                    m_DefaultNestingParams = new Dictionary<NestingParam, double>();
                }
                foreach (NestingParam np in desc.m_DefaultNestingParams.Keys)
                {
                    if (!m_DefaultNestingParams.ContainsKey(np))
                    {
                        m_DefaultNestingParams[np] = desc.m_DefaultNestingParams[np];
                    }
                }
            }
            if (!this._MaterialFilterHeightTolerance.HasValue)
            {
                this._MaterialFilterHeightTolerance = desc._MaterialFilterHeightTolerance;
            }
            // Only the filter template is inherited; the regex is compiled from it on first use.
            if (this._ConstructionMaterialFilter == null)
            {
                this._ConstructionMaterialFilter = desc._ConstructionMaterialFilter;
            }
            // Preforms are inherited only into an empty list and are shared by reference with the
            // base.
            if (this._MaterialBlockMultiPreforms == null || this._MaterialBlockMultiPreforms.Count==0)
            {
               if (desc._MaterialBlockMultiPreforms!=null && desc._MaterialBlockMultiPreforms.Count>0)
                {
                    if (this._MaterialBlockMultiPreforms==null)
                    {
                        this._MaterialBlockMultiPreforms = new List<MaterialBlockMultiPreform>();
                    }
                    foreach (MaterialBlockMultiPreform mbmp in desc._MaterialBlockMultiPreforms)
                    {
                        _MaterialBlockMultiPreforms.Add(mbmp);
                    }
                }

            }
            if (MaterialBlockCode == null)
            {
                this.MaterialBlockCode = desc.MaterialBlockCode;
            }
            if (ContourFile == null)
            {
                this.ContourFile = desc.ContourFile;
            }
            if (WidthRange == null)
            {
                WidthRange = desc.WidthRange;
            }
            if (HeightRange == null)
            {
                HeightRange = desc.HeightRange;
            }
            if (LengthRange == null)
            {
                LengthRange = desc.LengthRange;
            }
            if (Texture3D == null)
            {
                this.Texture3D = desc.Texture3D;
            }
            if (ImpossibleAreaMask == null)
            {
                this.ImpossibleAreaMask = desc.ImpossibleAreaMask;
            }
            if (ColliderOrbit == null)
            {
                this.ColliderOrbit = desc.ColliderOrbit;
            }
            if (_DisplayShortName == null)
            {
                _DisplayShortName = desc._DisplayShortName;
            }

            if (_GeometryType == null)
            {
                _GeometryType = desc._GeometryType;
            }
            if (this._Abrasion == null)
            {
                _Abrasion = desc._Abrasion;
            }
            if (_DisableOutsideBlockAreaCollisionCheck == null)
            {
                _DisableOutsideBlockAreaCollisionCheck = desc._DisableOutsideBlockAreaCollisionCheck;
            }
            if (_DisableHolderCollisionChecks == null)
            {
                _DisableHolderCollisionChecks = desc._DisableHolderCollisionChecks;
            }
            if (_EnforceHolderToDistanceMarkerChecks == null)
            {
                _EnforceHolderToDistanceMarkerChecks = desc._EnforceHolderToDistanceMarkerChecks;
            }
            if (this.WaterCoolingRequired == null)
            {
                this.WaterCoolingRequired = desc.WaterCoolingRequired;
            }
            // A null list takes a new list over the base's entries, or stays null. An existing
            // list gains only base entries whose ToolID is not yet present.
            if (this._ToolAbrasions == null)
            {
                if (desc._ToolAbrasions == null)
                {
                    this._ToolAbrasions = desc._ToolAbrasions;
                }
                else
                {
                    this._ToolAbrasions = new List<MaterialBlockToolAbrasion>(desc._ToolAbrasions);
                }
            }
            else
            {
                if (desc._ToolAbrasions != null)
                {
                    foreach (MaterialBlockToolAbrasion mta in desc._ToolAbrasions)
                    {
                        if (this._ToolAbrasions.FirstOrDefault(p => p.ToolID == mta.ToolID) == null)
                        {
                            this._ToolAbrasions.Add(mta);
                        }
                    }
                }
            }
            if (this.ShowColliderOnLoad == null)
            {
                this.ShowColliderOnLoad = desc.ShowColliderOnLoad;
            }
            if (this.ShowOrbitOnLoad == null)
            {
                this.ShowOrbitOnLoad = desc.ShowOrbitOnLoad;
            }
            if (MachineCollisionBorder == null)
            {
                this.MachineCollisionBorder = desc.MachineCollisionBorder;
            }
            if (MachineOrbitDecorator == null)
            {
                this.MachineOrbitDecorator = desc.MachineOrbitDecorator;
            }

            if (_BlankHolderRenderEffect == null)
            {
                _BlankHolderRenderEffect = desc._BlankHolderRenderEffect;
            }
            if (_OrbitRenderEffect == null)
            {
                _OrbitRenderEffect = desc._OrbitRenderEffect;
            }
            if (_ColliderRenderEffect == null)
            {
                _ColliderRenderEffect = desc._ColliderRenderEffect;
            }

            if (AllowOnlyOneReconstruction == null)
            {
                AllowOnlyOneReconstruction = desc.AllowOnlyOneReconstruction;
            }
            if (AllowOnlySingleTeeth == null)
            {
                AllowOnlySingleTeeth = desc.AllowOnlySingleTeeth;
            }
            // The premill and preform fields are inherited as raw nullable values, so the
            // rule-based defaults in their getters are evaluated on this descriptor, with its own
            // name and type.
            if (this._PreformPlacementUsed == null)
            {
                this._PreformPlacementUsed = desc._PreformPlacementUsed;
            }
            if (_IsPremillAbutment == null)
            {
                _IsPremillAbutment = desc._IsPremillAbutment;
            }
            if (_IsPremillAbutmentWithSupportAroundScrewChannel == null)
            {
                _IsPremillAbutmentWithSupportAroundScrewChannel = desc._IsPremillAbutmentWithSupportAroundScrewChannel;
            }
            if (_PremillAbutmentBlankHeight == null)
            {
                _PremillAbutmentBlankHeight = desc._PremillAbutmentBlankHeight;
            }
            if (_IsPremillAbutmentForImplantLibrariesWithInterface == null)
            {
                _IsPremillAbutmentForImplantLibrariesWithInterface = desc._IsPremillAbutmentForImplantLibrariesWithInterface;
            }

            if (_IsPremillAbutmentToOverrideImplantLibraries == null)
            {
                _IsPremillAbutmentToOverrideImplantLibraries = desc._IsPremillAbutmentToOverrideImplantLibraries;
            }
            if (PremillAbutmentImplantDescriptorRegEx == null)
            {
                PremillAbutmentImplantDescriptorRegEx = desc.PremillAbutmentImplantDescriptorRegEx;
            }
            if (_PremillAbutmentImplantDescriptors == null)
            {
                if (desc._PremillAbutmentImplantDescriptors!=null)
                {
                    _PremillAbutmentImplantDescriptors = new List<string>(desc._PremillAbutmentImplantDescriptors);
                }
            }
            if (_PremillAbutments_UsableHeightLimitColliderHeight == null)
            {
                _PremillAbutments_UsableHeightLimitColliderHeight = desc._PremillAbutments_UsableHeightLimitColliderHeight;
            }
            if (_PremillAbutments_UsableHeightLimitFromTop == null)
            {
                _PremillAbutments_UsableHeightLimitFromTop = desc._PremillAbutments_UsableHeightLimitFromTop;
            }
            if (_PremillAbutment_AxisOcclusal == null)
            {
                _PremillAbutment_AxisOcclusal = desc._PremillAbutment_AxisOcclusal;
            }

            if (_PremillAbutment_AxisAsymmetric == null)
            {
                _PremillAbutment_AxisAsymmetric = desc._PremillAbutment_AxisAsymmetric;
            }
            if (_PremillAbutment_Offset == null)
            {
                _PremillAbutment_Offset = desc._PremillAbutment_Offset;
            }
           
            if (_PremillAbutmentType == null)
            {
                _PremillAbutmentType = desc._PremillAbutmentType;
            }
           
            if (_PremillBlankIsAlreadyInMachineCoordinateSystem == null)
            {
                _PremillBlankIsAlreadyInMachineCoordinateSystem = desc._PremillBlankIsAlreadyInMachineCoordinateSystem;
            }
            if (PremillAbutmentImplantDescriptor == null)
            {
                PremillAbutmentImplantDescriptor = desc.PremillAbutmentImplantDescriptor;
            }
            if (this._PreformPlacementRequiresSupport == null)
            {
                this._PreformPlacementRequiresSupport = desc._PreformPlacementRequiresSupport;
            }
            
            if (_AllowImplantConstructionsWithoutInterface==null)
            {
                _AllowImplantConstructionsWithoutInterface = desc._AllowImplantConstructionsWithoutInterface;
            }
            if (_AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords==null)
            {
                _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = desc._AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            if (_ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords==null)
            {
                _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = desc._ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            }
            // int.MaxValue and int.MinValue are treated like null here, so a base can replace
            // them.
            if ((MaxMachineAngleA == null || MaxMachineAngleA==int.MaxValue || MaxMachineAngleA==int.MinValue))
            {
                MaxMachineAngleA = desc.MaxMachineAngleA;
            }
            if ((MaxMachineAngleB == null || MaxMachineAngleB==int.MaxValue || MaxMachineAngleB == int.MinValue))
            {
                MaxMachineAngleB = desc.MaxMachineAngleB;
            }
            // The three axes are inherited together, and only when Z is unset here and set on the
            // base. X and Y set here are then overwritten as well, and a base with only X or Y set
            // contributes nothing.
            if (_MachineAxisZ==null && desc._MachineAxisZ!=null)
            {
                _MachineAxisX = desc._MachineAxisX;
                _MachineAxisY = desc._MachineAxisY;
                _MachineAxisZ = desc._MachineAxisZ;
            }

            // An inherited prefix changes MaterialDescriptorWithoutTypeListFileNameAddedPrefix for
            // this descriptor, but a DisplayShortName already computed stays cached.
            if (MaterialBlockTypeListFileNameAddedPrefix==null)
            {
                MaterialBlockTypeListFileNameAddedPrefix = desc.MaterialBlockTypeListFileNameAddedPrefix;
            }
            if (_IsSupportHolderACollider == null)
            {
                _IsSupportHolderACollider = desc._IsSupportHolderACollider;
            }
            if (_UseForNestingInCAD == null)
            {
                _UseForNestingInCAD = desc._UseForNestingInCAD;
            }
            if (_UseOnlyForNestingInCAD == null)
            {
                _UseOnlyForNestingInCAD = desc._UseOnlyForNestingInCAD;
            }
            if (this.UseForNestingInCADAsProxyFor == null)
            {
                UseForNestingInCADAsProxyFor = desc.UseForNestingInCADAsProxyFor;
            }
            if (_RequireBlankPrefillProductStringXMLFileType == null)
            {
                _RequireBlankPrefillProductStringXMLFileType = desc._RequireBlankPrefillProductStringXMLFileType;
            }
            if (_RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting == null)
            {
                _RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting = desc._RequireBlankPrefillProductStringXMLFileTypeIgnoreInINCADNesting;
            }
            // When this descriptor has no list file, the base's becomes its fallback for
            // RequireBlankPrefillProductStringXMLFileType.
            if (MaterialBlockTypeListFile == null)
            {
                MaterialBlockTypeListFile = desc.MaterialBlockTypeListFile;
            }
            // Clears the cached main color, so the next read resolves it against the inherited
            // color list and MaterialColor.
            this._MaterialTypeColorMain = null;
        }

        [NonSerialized]
        [XmlIgnore()]
        private List<MachineDescriptor> _MachineDescriptorsAssociated = null;
        public List<MachineDescriptor> MachineDescriptorsAssociated
        {
            get
            {
                return this._MachineDescriptorsAssociated;
            }
            set
            {
                _MachineDescriptorsAssociated = value;
            }
        }
        /// <summary>
        /// Returns null when no machines are associated. With associations, a null machine yields
        /// true, and any other machine is looked up in the list.
        /// </summary>
        public bool? IsMachineDescriptorAssociated(MachineDescriptor mdesc)
        {
            if (this._MachineDescriptorsAssociated == null || this._MachineDescriptorsAssociated.Count == 0)
            {
                return null;
            }
            if (mdesc == null)
            {
                return true;
            }
            return this._MachineDescriptorsAssociated.Contains(mdesc);
        }

        /// <summary>
        /// Validates and links slots in list order. Each slot needs an ID and must be the first
        /// slot found for that ID, so a case-insensitive duplicate throws. It takes parameters from
        /// its IDBase slot through the slot's ApplyBaseParameters and defaults its holder
        /// configuration to this descriptor. A base slot that appears later in the list has not yet
        /// had its own IDBase applied when it is used.
        /// </summary>
        public virtual void AfterXmlDeserializationForSlots()
        {
            MaterialBlockTypeDescriptor mbt = this;
            if (mbt.Slots!=null && mbt.Slots.Count > 0)
            {
                for (int i = 0; i < mbt.Slots.Count; i++)
                {
                    MaterialBlockSlot mbs = mbt.Slots[i];
                    if (string.IsNullOrEmpty(mbs.ID))
                    {
                        throw new Exception("Invalid Material Descriptor " + mbt.MaterialDescriptor + " because a slot ID is missing i=" + i.ToString());
                    }
                    // GetSlotByName returns the first case-insensitive match, so a later slot with
                    // the same ID gets a different object back and is rejected.
                    if (!ReferenceEquals(mbt.GetSlotByName(mbs.ID),mbs))
                    {
                        throw new Exception("Invalid Material Descriptor " + mbt.MaterialDescriptor + " because a slot ID " + mbs.ID + " is duplicate i=" + i.ToString());
                    }
                    // An IDBase equal to the slot's own ID is ignored rather than treated as a
                    // self-reference; an IDBase that names no slot throws.
                    if (!string.IsNullOrEmpty(mbs.IDBase) && mbs.IDBase != mbs.ID)
                    {
                        MaterialBlockSlot mbsBase = mbt.GetSlotByName(mbs.IDBase);
                        if (mbsBase!=null)
                        {
                            mbs.ApplyBaseParameters(mbsBase);
                        }
                        else
                        {
                            throw new Exception("Invalid Material Descriptor " + mbt.MaterialDescriptor + " because slot IDBase is missing:" + mbs.IDBase);
                        }
                    }
                    // Only slots without a holder configuration are bound to this descriptor.
                    // Clone and CalculateSlotTransformationMatrix compare this link against the
                    // owning descriptor.
                    if (mbs.HolderConfigurationTypeDescriptor == null)
                    {
                        mbs.HolderConfigurationTypeDescriptor = mbt;
                    }
                }
            }
        }
        /// <summary>
        /// When the application setting asks for word boundaries, prefixes \b\s*, so the pattern
        /// must start at a word boundary, possibly after whitespace. Patterns starting with a dot,
        /// a question mark or a backslash are left alone, and blank input is returned unchanged.
        /// Example: HT.* becomes \b\s*HT.*, which matches HT3 but not XHT3.
        /// </summary>
        internal static string RegexAddWordBoundaryIfRequired(string regexString)
        {
            if (string.IsNullOrWhiteSpace(regexString))
            {
                return regexString;
            }
            if (DentalData.Config.ApplicationSettings.NestingMaterialFilterRegexUseWordBoundaryByDefault)
            {
                if (regexString[0] == '.' || regexString[0] == '?' || regexString[0] == '\\')
                {
                    return regexString;
                }
                regexString = "\\b\\s*" + regexString;
            }
            return regexString;
        }
    }
}
