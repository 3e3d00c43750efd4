using System;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using DentalBaseDotNet;
using System.Drawing;
using System.Linq;
using DentalConfig;
using DentalData;

namespace DentalNesting
{
    /// <summary>
    /// Entries for CAM parameters which depend on the applied ToolID for the final nested material block.
    /// This is required if the color description is changed without restarting DentalCAD/Generator.
    /// Possible CAM parameters could be e.g. the Abrasion value for the required milling tool.
    /// </summary>
    [Serializable]
    public class MaterialBlockToolAbrasion
    {
        /// <summary>
        /// The welnodor ToolID for which the abrasion parameter is valid.
        /// ToolID=-1 == invalid
        /// </summary>
        [XmlAttribute]
        public int ToolID = -1;
        /// <summary>
        /// The abrasion value for the given tool when milling this nested block.  
        ///  Value=NaN == invalid
        /// </summary>
        [XmlAttribute]
        public double Value = Double.NaN;
    }

    [Serializable]
    public class MaterialBlockMultiPreform
    {
        [XmlAttribute]
        public string? PreformFile;

        /// <summary>
        /// Identifies the holder of the block together with BlankHolderIdentifierForDisplay.
        /// 
        /// The value of BlankHolderIdentifier is used when the main machine
        /// writes the value EncodedToolSets.EncodedBlankHolderIdentifierPropertyName into the an sct-file.
        /// 
        /// The value of BlankHolderIdentifierForDisplay is used when the main machine
        /// writes the value EncodedToolSets.EncodedBlankHolderIdentifierForDisplayPropertyName into the an sct-file.
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderIdentifier;

        /// <summary>
        /// (see BlankHolderIdentifier)
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderIdentifierForDisplay;

        /// <summary>
        /// Copy of the blank holders slot ID.
        /// Needed when nesting a multi preform, because the nesting tool splits the multi preform
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderSlotId;

        /// <summary>
        /// Identifies the placement of this preform in the final nested block - using a matching filename.
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderFile;

        /// <summary>
        /// Additional hint from the position optimizer; e.g., "NearSlot"
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderMillingStrategyHint;
    }

    [Serializable]
    public class TransformationRXYZA
    {
        /// <summary>
        /// Translation in X,Y,Z in mm
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double X = Double.NaN;

        /// <summary>
        /// Translation in X,Y,Z in mm
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double Y = Double.NaN;

        /// <summary>
        /// Translation in X,Y,Z in mm
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double Z = Double.NaN;
        
        /// <summary>
        /// Rotation in degree, arround objects X-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double RX = Double.NaN;

        /// <summary>
        /// Rotation in degree, arround objects Y-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double RY = Double.NaN;

        /// <summary>
        /// Rotation in degree, arround objects Z-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double R = Double.NaN;
        
        /// <summary>
        /// Rotation in degree, arround objects Z-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double A = Double.NaN;

        /// <summary>
        /// Rotation in degree, arround objects X-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double AX = Double.NaN;

        /// <summary>
        /// Rotation in degree, arround objects Y-Axis
        /// Optional, could be NaN
        /// </summary>
        [XmlAttribute]
        public double AY = Double.NaN;

        /// <summary>
        /// Builds the slot pose as a product of matrices from the optional fields. Any NaN field
        /// counts as absent.
        /// </summary>
        internal Matrix4 TransformationMatrix
        {
            get
            {
                // Alias for the instance being described; every field below is read through it.
                var trafo = this;
                var trafoMatrix = Matrix4.Identity;
                
                // The A angles are multiplied in before the R angles. Matrix products do not
                // commute, so changing this order changes the final pose. Angles are in degrees
                // and converted to radians, e.g. 90 becomes 90/180*pi = pi/2.
                if (!double.IsNaN(trafo.AX) && trafo.AX != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisX,trafo.AX/180.0*Math.PI);
                                
                if (!double.IsNaN(trafo.AY) && trafo.AY != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisY,trafo.AY/180.0*Math.PI);
                
                // A holds a Z rotation, the same axis as R. When both are set, the two rotations
                // are applied one after the other.
                if (!double.IsNaN(trafo.A) && trafo.A != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisZ,trafo.A/180.0*Math.PI);
                
                // The translation is only collected here. It is multiplied in last, after all
                // rotations, so a NaN coordinate counts as 0 rather than poisoning the matrix.
                var translationVector = Vec3.Zero;
                if (!Double.IsNaN(trafo.X))
                    translationVector.x = trafo.X;
                
                if (!Double.IsNaN(trafo.Y))
                    translationVector.y = trafo.Y;
                
                if (!Double.IsNaN(trafo.Z))
                    translationVector.z = trafo.Z;
                
                // The RX, RY and R rotations follow the A group in X, Y, Z order. NaN and 0 are
                // both skipped, so an unset angle leaves the matrix unchanged.
                if (!double.IsNaN(trafo.RX) && trafo.RX != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisX,trafo.RX/180.0*Math.PI);
                
                if (!double.IsNaN(trafo.RY) && trafo.RY != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisY,trafo.RY/180.0*Math.PI);
                
                if (!double.IsNaN(trafo.R) && trafo.R != 0)
                    trafoMatrix *= Matrix4.Rotation(Vec3.AxisZ,trafo.R/180.0*Math.PI);
                
                // If X, Y and Z are all NaN or 0, no translation factor is added. The result is
                // then the pure rotation, or Identity when nothing is set.
                if (!translationVector.isZeroVector)
                    trafoMatrix *= Matrix4.Translation(translationVector);
                return trafoMatrix;
            }
        }
    }
    
    /// <summary>
    /// A possible holder. It inherits the pose fields and carries the material descriptor text as
    /// the XML node content.
    /// </summary>
    [Serializable]
    public class OtherPossibleHolderConfiguration : TransformationRXYZA
    {
        /// <summary>
        /// Describes the block length of the possible holder block using a material block descriptor.
        /// <para>This is the xml-node-content in the DentalDB.xml file.</para>
        /// <para>This property only has a value if the same material block dimensions are
        /// used for more than one holder. If this property is null then the own length-information
        /// will be applied.</para>
        /// </summary>
        [XmlText()]
        public string MaterialDescriptor;

        /// <summary>
        /// Needed because the MaterialDescriptor can also be an other MachineMaterialHolderConfiguration
        /// </summary>
        [NonSerialized(), XmlIgnore]
        public MachineMaterialHolderConfiguration IsHolderFromMachineDescriptor;
    }
    
    /// <summary>
    /// One slot of a material block type. It carries the slot pose, its IDs and its display and
    /// machine limits.
    /// </summary>
    [Serializable]
    public class MaterialBlockSlot : TransformationRXYZA
    {
        /// <summary>
        /// unique ID of this slot within the material block type. May be a number, but as string.
        /// </summary>
        [XmlAttribute]
        public string ID;

        /// <summary>
        /// In the translation file there are certain terms that need to be replaced before displaying the slot names
        /// to the user. This property is used as slot name then, keeping the original ID for the term. If no
        /// difference exists between ID and IDBase, this property is not needed.
        /// </summary>
        [XmlAttribute]
        public string? IDBase;

        /// <summary>
        /// multi block or single block?
        /// </summary>
        [XmlAttribute]
        public string? Type;//SingleBlock/MultiBlock/Undefined

        /// <summary>
        /// A user friendly display ID (if not set, ID is used) - that may not be unique within one block type
        /// </summary>
        [XmlAttribute]
        public string? DisplayID
        {
            // Falls back to ID while no own value is set. A stored null therefore never reaches
            // callers unless ID is also null.
            get => _DisplayID ?? ID;
            set => _DisplayID = value;
        }
        private string? _DisplayID = null;

        /// <summary>
        /// A user friendly slot name.
        /// Takes the translated DisplayID with the fallback of the ID.
        /// Takes the translated ID with the ID as fallback.
        /// Returns an empty string if neither DisplayID nor ID are set.
        /// </summary>
        [XmlIgnore]
        public string SlotNameTranslated {
            get
            {
                // id already carries the ID fallback from DisplayID, so the first lookup can use
                // the ID text when no DisplayID is set.
                string id = DisplayID;
                string why = ID;
                string translation = "";


                // try translation of DisplayID
                if (string.IsNullOrWhiteSpace(id) == false)
                {
                    // XText.ToString escapes XML special characters. The translation key therefore
                    // uses the escaped form of the ID.
                    var idxt = new XText(id).ToString();
                    var key = (@"MaterialBlockSlot.DisplayId." + idxt);
                    
                    // The DisplayId key is tried before the Id key, so a DisplayId translation
                    // wins when both exist.
                    if (ConfigBase.Translation.TryTranslate(key, ref translation))
                        return translation;
                    
                }

                // if not: try translation of ID
                if (string.IsNullOrWhiteSpace(why) == false)
                {
                    // Same escaping as above, applied to the raw ID.
                    var whyxt = new XText(why).ToString();
                    var key = (@"MaterialBlockSlot.Id." + whyxt);
                    
                    if (ConfigBase.Translation.TryTranslate(key, ref translation))
                        return translation;
                    
                }

                // if still no translation? DisplayId, ID, empty?
                if (string.IsNullOrEmpty(id) == false)
                    return id;

                // Reached only when id is empty. Since id falls back to ID, this branch can return
                // only when both are empty strings.
                if (string.IsNullOrEmpty(why) == false)
                    return why;

                return string.Empty;
            }
        }

        /// <summary>
        /// A user friendly display ID could also be a long text by using such a translation code
        /// </summary>
        [XmlAttribute]
        public string? DisplayIDLongTranslation 
        {
            // When a long translation code is set, it is formatted with ID as its argument.
            // Otherwise the value comes from DisplayID and, through it, from ID.
            get => string.IsNullOrEmpty(_DisplayIDLongTranslation) ? DisplayID : ConfigBase.Translation.StringFormat(_DisplayIDLongTranslation,ID);
            set => _DisplayIDLongTranslation = value;
        }
        private string? _DisplayIDLongTranslation = null;

        /// <summary>
        /// Excluded from XML. It holds a run-time estimate only.
        /// </summary>
        [XmlIgnore()]
        public int? EstimatedNumberOfToolPathesInProductionQueueForThatSlot;
        
        [XmlAttribute]
        public int IsDefault;

        /// <summary>
        /// Constructor information for the machine to rotate the block into the z-rotation.
        /// Required since all block-types / slots are interchangeable between machines.
        /// </summary>
        [XmlAttribute]
        public string? BlankHolderRotation;
        
        /// <summary>
        /// Piece of information, which can contain the specific machines max travel along the A axis in degrees.
        /// It describes the maximal rotation along X that the machine can achieve. 
        /// </summary>
        [XmlAttribute]
        public int MaxMachineAngleA = Int32.MaxValue;

        /// <summary>
        /// Piece of information, which can contain the specific machines max travel along the B axis in degrees.
        /// It describes the maximal rotation along Y that the machine can achieve. 
        /// </summary>
        [XmlAttribute]
        public int MaxMachineAngleB = Int32.MaxValue;
        
        /// <summary>
        /// Specifies the origin of the block type declaration, i.e., if the block type entry was declared directly in a holder or another
        /// way. For example, if this block node was created by a MaterialHolderConfiguration instance. 
        /// </summary>
        [NonSerialized(),XmlIgnore()]
        internal MaterialBlockTypeDescriptor? HolderConfigurationTypeDescriptor;

        [XmlAttribute("Icon")]
        public string? Icon;

        /// <summary>
        /// Applies all base values (not the direct own values) to this instance (only those that are not set yet)
        /// </summary>
        /// <param name="b"></param>
        public void ApplyBaseParameters(MaterialBlockSlot? b)
        {
            // Copies a base value only where this slot still has its unset marker, so values set
            // on this slot win. Only R, A and X/Y/Z are inherited; RX, RY, AX and AY are left
            // untouched. b must not be null here, because it is dereferenced whenever any field is
            // unset.
            if (double.IsNaN(this.R))
                R = b.R;
            if (double.IsNaN(A))
                A = b.A;
            if (double.IsNaN(X))
                X = b.X;
            if (double.IsNaN(Y))
                Y = b.Y;
            if (double.IsNaN(Z))
                Z = b.Z;
            // The backing fields are read here rather than the properties, because the DisplayID
            // getter would return ID and hide that nothing was set.
            if (_DisplayIDLongTranslation == null)
                _DisplayIDLongTranslation = b._DisplayIDLongTranslation;
            if (_DisplayID == null)
                _DisplayID = b._DisplayID;
            if (BlankHolderRotation == null)
                BlankHolderRotation = b.BlankHolderRotation;
            // Both int extremes count as unset. Int32.MaxValue is the field default.
            if (MaxMachineAngleA == Int32.MaxValue || MaxMachineAngleA == Int32.MinValue)
                MaxMachineAngleA = b.MaxMachineAngleA;
            if (MaxMachineAngleB == Int32.MaxValue || MaxMachineAngleB == Int32.MinValue)
                MaxMachineAngleB = b.MaxMachineAngleB;
        }

        /// <summary>
        /// Uses the reference descriptor and not the holder configuration type descriptor (relevant if a 
        /// derived material slot was declared in the material holder configuration - then this value may
        /// continue to be null). The method checks whether the reference descriptor is derived from the 
        /// HolderConfigurationTypeDescriptor.
        /// </summary>
        /// <param name="desc">The referenced descriptor to that node; the method checks for compatibility</param>
        /// <returns>true if descriptor is the reference desc or any descriptor descendant, false if it is a different descriptor. null if this method is not able to check (because this slot has no holder configuration descriptor or the param desc was null)</returns>
        public bool? SlotIsFromHolderConfigurationTypeDescriptor(MaterialBlockTypeDescriptor? desc)
        {
            // Returns null when the check cannot be made, as opposed to a definite false.
            if (HolderConfigurationTypeDescriptor == null)
                return null;
            if (desc == null)
                return null;
            // The same instance counts as a match before the derivation check runs.
            if (Object.ReferenceEquals(HolderConfigurationTypeDescriptor, desc))
                return true;
            return desc.IsDerivedFrom(HolderConfigurationTypeDescriptor);
        }

        /// <summary>
        /// Prefers the descriptor cached on the slot. Otherwise it looks the descriptor up on the
        /// given machine by holder name. Returns null when neither is possible.
        /// </summary>
        public MaterialBlockTypeDescriptor? FindHolderConfigurationTypeDescriptor(MachineDescriptor? currentMachine)
        {
            if (HolderConfigurationTypeDescriptor != null)
                return HolderConfigurationTypeDescriptor;
            // HolderName is derived from HolderConfigurationTypeDescriptor, which is null at this
            // point.
            if (string.IsNullOrEmpty(HolderName) || currentMachine == null) 
                return null;
            return currentMachine.FindHolderOfMaterialBlockTypeDescriptorInstanceByHolderConfigurationName(HolderName);

        }
        
        /// <summary>
        /// Returns the name of the holder on which the slot is defined .The holder name of this
        /// instance belongs to the super type after this derived instance of a type descriptor
        /// is declared. Therefore this method is necessary.
        /// </summary>
        public string? HolderName
            => HolderConfigurationTypeDescriptor?.HolderConfigurationName;

        public override string ToString()
        {
            // Without an ID, the display chain would fall through to empty text, so a fixed marker
            // is returned instead.
            if (string.IsNullOrEmpty(ID))
                return "UndefinedSlotID";
            
            return DisplayIDLongTranslation;
        }
    }
    
    /// <summary>
    /// Describes a color available in the DB
    /// </summary>
    [Serializable()]
    public class MaterialBlockColorType : ICloneable
    {
        /// <summary>
        /// Color of the used design-construction preview within the 2D preview window.
        /// Should be in windows forms format (HTML string)
        /// </summary>
        public string? Color2D;

        /// <summary>
        /// Color of the used design-construction within the 3D preview window.
        /// Should be in windows forms format (HTML string)
        /// </summary>
        public string? Color3D;

        /// <summary>
        /// The name of the block color, which will be shown in DentalCAD and in the preview window.
        /// Additionally, the scan-colors textbox (see below) accounts to the color-name - but since this is filtered
        /// by itself, the two names are only similar, but not equal.
        /// </summary>
        [XmlAttribute("Name")]
        public string? ColorName;

        /// <summary>
        /// The block color ID, which can be used for translation.
        /// </summary>
        [XmlAttribute("Id")]
        public string? ColorId;

        /// <summary>
        /// This block color has defaults for renderEffect and renderEffectDesign - can be overwritten by using self declared values.
        /// </summary>
        public string? MaterialRenderEffect;

        /// <summary>
        /// OpenCL Shader for the CAD interface Material preview block.
        /// This block has defaults for renderEffect and renderEffectDesign - can be overwritten by using self declared values.
        /// </summary>
        public string? MaterialRenderEffectDesign;

        /// <summary>
        /// The MaterialBlockColor that was declared for a preform in the ScanColorsTextBox e.g. is here declared as RenderEffectColor.
        /// This is in use to get color name information for feed information, when 
        /// </summary>
        [XmlAttribute]
        public string? RenderEffectColor;

        public DentalConfig.RenderEffectSettings.RenderEffectSettings? MaterialRenderEffectSettings;

        /// <summary>
        /// Used internal for stronger color filtering e.g. "%%ColorName" is the default filter...
        /// The filter must contain the token "%%ColorName" (which is later replaced with the real ColorName).
        /// </summary>
        private string? _ConstructionColorFilter;

        /// <summary>
        /// The regex is built after the first usage.
        /// This instance is not used for serialization.
        /// This instance is re-initialized if ConstructionColorFilter is changed.
        /// </summary>
        [NonSerialized()] private Regex? _ConstructionColorFilterRegex;
        
        /// <summary>
        /// Points to the color scheme that should be applied to the tooth if this material color block has been loaded to the
        /// tooth. Summarizes multiple <see cref="ToothColorScheme"/> objects that are used within <see cref="ToothColorSchemeLookupTable"/>
        /// </summary>
        public ToothColorSchemeLookupTable? ToothColorSchemeLookupTable;
        
        /// <summary>
        /// if the tooth color mapping resource depends on the implant attribute, this property declares two different values
        /// </summary>
        public string?    ToothColorMatching;

        /// <summary>
        /// The internal textbox text.
        /// </summary>
        [XmlText()]
        public string ColorNameAsTextForOldXmlFiles {
            // Maps older XML files that stored the color name as node text onto ColorName.
            get => ColorName;
            set
            {
                // Null and whitespace-only text are ignored, so an empty text node never
                // overwrites a name given by the Name attribute.
                if (value == null)
                {
                    return;
                }
                // Removes every line break, including inner ones, then trims spaces. For example
                // "\n  Beige A1\r\n" becomes "Beige A1".
                var newval = value.Trim(new char[] { '\n', '\r' })
                    .Replace("\n", "")
                    .Replace("\r", "")
                    .Trim(' ');

                if (!string.IsNullOrWhiteSpace(newval))
                {
                    ColorName = newval;
                }
            }
        }

        /// <summary>
        /// Returns/Set the current color as System.Drawing.Color
        /// </summary>
        [XmlIgnore]
        public System.Drawing.Color ColorWindowsForms
        {
            get
            {
                try
                {
                    // An unparsable Color2D yields HotPink instead of throwing, which makes a bad
                    // entry visible in the UI.
                    return System.Drawing.ColorTranslator.FromHtml(Color2D);
                }
                catch (Exception)
                {
                    return Color.HotPink;
                }

            }
            // The setter writes the HTML form, so a later get parses back what was set.
            set => Color2D = System.Drawing.ColorTranslator.ToHtml(value);
        }

        /// <summary>
        /// Returns the current color as System.Drawing.Color
        /// </summary>
        [XmlIgnore]
        public System.Drawing.Color? ColorForMaterialBlock3D
        {
            get
            {
                try
                {
                    // A null or empty Color3D returns null, meaning no 3D color. A parse failure
                    // is also mapped to null.
                    if (Color3D == null || Color3D == "")
                        return null;
                    return System.Drawing.ColorTranslator.FromHtml(Color3D);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns/Set the current color as System.Windows.Media.Color (=WPF)
        /// </summary>
        [XmlIgnore]
        public System.Windows.Media.Color ColorWPF {
            get
            {
                System.Drawing.Color color = ColorWindowsForms;
                // Copies the ARGB channels, so an invalid Color2D shows up as HotPink in WPF as
                // well.
                return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
            }
            set => ColorWindowsForms = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);
        }

        public override string ToString()
        {
            string translatedColorName = ColorName;
            // The lookup key uses the raw ColorName. On success the variable is overwritten;
            // otherwise it keeps the untranslated name.
            DentalConfig.ConfigBase.Translation.TryTranslate("MaterialColor." + translatedColorName, ref translatedColorName);
            return translatedColorName;
        }

        /// <summary>
        /// Returns the pure property (not all color properties initialized)
        /// </summary>
        public string? ConstructionColorFilter
        {
            // A null backing value reads as the default filter, which matches the color name
            // itself.
            get => _ConstructionColorFilter ?? "%%ColorName";
            set
            {
                _ConstructionColorFilter = value;
                _ConstructionColorFilterRegex = null;
            }
        }

        /// <summary>
        /// Returns the filter - re-calulates the regex-filter if changed
        /// </summary>
        public Regex? ConstructionColorFilterRegex
        {
            get
            {
                // The compiled regex is cached after its first successful build. Assigning
                // ConstructionColorFilter clears this cache.
                if (_ConstructionColorFilterRegex != null) return _ConstructionColorFilterRegex;

                var filter = ConstructionColorFilter;
                // The getter never yields null, but an empty string filter disables matching by
                // returning null.
                if (filter == null || filter == "")
                {
                    return null;
                }
                try
                {
                    // The color name is regex-escaped before it goes into the filter, so
                    // characters such as "+" or "(" in a name match literally. A null name becomes
                    // empty text.
                    _ConstructionColorFilterRegex = new Regex(
                        RegexAddWordBoundaryIfRequired(
                            filter.Replace("%%ColorName", (ColorName == null ? "" : Regex.Escape(ColorName)))),
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                }
                catch (Exception ex)
                {
                    DentalConfig.ErrorReporting.HandleException(
                        new Exception("Invalid Regular Expression ConstructionColorFilterRegex=" +
                                      filter + " for Nesting MaterialBlockColorType=" + this.ColorName, ex), false);
                    // An invalid pattern is reported without rethrowing, and the custom filter is
                    // reset to null. The next read then builds the regex from the default filter.
                    _ConstructionColorFilter = null;
                }

                return _ConstructionColorFilterRegex;
            }
        }
        private static string? RegexAddWordBoundaryIfRequired(string? str) => MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(str);


        /// <summary>
        /// Deep copy through a binary serialization round trip. Every referenced object must be
        /// serializable, and the non-serialized regex cache comes back null.
        /// </summary>
        public object Clone()
        {
            var ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();

            bf.Serialize(ms, this);
            // The stream must be rewound before it is read back, or Deserialize would start at its
            // end.
            ms.Position = 0;
            var cloned = bf.Deserialize(ms);
            ms.Close();
            return cloned;
        }

        /// <summary>
        /// Optional. if set this opacity value will be applied instead of the default opacity value from the render effect
        /// </summary>
        public double MaterialBlockRenderEffectOpacity = Double.NaN;
    }
}
