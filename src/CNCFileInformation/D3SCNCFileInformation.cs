/*
 * Defines the XML-serializable records that describe a CNC job: machine, run statistics, tools,
 * implants, blank holder, blank and selected strategy parameters. Blank.SetBlank and
 * BlankHolder.SetBlankHolder fill these records from a MaterialBlock and its type descriptor. They
 * prefer descriptor values where present and resolve slot display names through the descriptor's
 * slot list. SetBlank also creates a BlankHolder to take its rotation, holder ID and mandrel.
 * Statistic keeps its times as TimeSpan fields, but XML carries them only as "minutes:seconds"
 * strings. Read-only "...Specified" properties tell XmlSerializer whether the matching member is
 * written.
 */
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace DentalNesting.CNCFileInformation
{
    [Serializable]
    public class Machine
    {
        public int type = 0;
        public string nameInterop = null;
    }

    [Serializable]
    public class Statistic
    {
        /// <summary>
        /// The three TimeSpan fields below are excluded from XML; they are saved and restored only
        /// through the string properties G0Time, G1Time and TotalTime at the end of the class.
        /// </summary>
        [XmlElement("toolchanges")]
        public int Toolchanges = 0;

        [XmlIgnore]
        public TimeSpan G0TimeSpan = TimeSpan.Zero;
        [XmlIgnore]
        public TimeSpan G1TimeSpan = TimeSpan.Zero;
        [XmlIgnore]
        public TimeSpan TotalTimeSpan = TimeSpan.Zero;

        public double G0Length = 0;
        public double G1Length = 0;
        public double MachinedArea = 0;

        /// <summary>
        /// Formats a duration as whole minutes, a colon and two-digit seconds, dropping any
        /// fraction of a second; minutes are not wrapped into hours, so 90 minutes gives "90:00".
        /// </summary>
        private static string TimeSpanToString(TimeSpan ts)
        {
            // Zero, negative, NaN or out-of-int-range durations all produce "0:0" instead of
            // throwing or overflowing the int cast below.
            if (ts.TotalMinutes <= 0 || Double.IsNaN(ts.TotalMinutes) || ts.TotalMinutes >= int.MaxValue)
            {
                return "0:0";
            }

            // Worked example: 125.7 seconds gives mins 2.095, so minutes is 2, rest is 5.7, secs
            // is 5 and the result is "2:05".
            double mins = ts.TotalSeconds / 60;
            int minutes = (int)(Math.Floor(mins));
            int secs = 0;
            double rest = ts.TotalSeconds - minutes * 60.0;
            if (rest > 0)
            {
                // Min keeps seconds at 59 or below even if floating-point error leaves rest at
                // exactly 60.
                secs = Math.Min(59, (int)rest);
            }

            string str = String.Format("{0:D}:{1:D2}", minutes, secs);
            return str;
        }

        /// <summary>
        /// Parses the "minutes:seconds" form written by TimeSpanToString; null, empty or whitespace
        /// input gives TimeSpan.Zero.
        /// </summary>
        private static TimeSpan TimeSpanFromString(string str)
        {
            if (str == null)
            {
                return TimeSpan.Zero;
            }
            str = str.Trim();

            if (str == "")
            {
                return TimeSpan.Zero;
            }


            // Only the first colon splits the text; with no colon idx is -1, both parses are
            // skipped and the result is zero, so "12" reads as zero, not 12 minutes.
            int idx = str.IndexOf(":");
            int min = 0;
            int sec = 0;
            if (idx > 0)
            {
                // A colon at position 0 leaves minutes at 0; a failed TryParse also sets its
                // output to 0, so "x:30" reads as 30 seconds.
                int.TryParse(str.Substring(0, idx), out min);
            }
            // A trailing colon such as "5:" skips the seconds parse and yields 5 minutes.
            if (idx >= 0 && idx < str.Length - 1)
            {
                int.TryParse(str.Substring(idx + 1, str.Length - idx - 1), out sec);
            }
            // The TimeSpan constructor carries excess seconds into minutes, so "1:90" becomes 2
            // minutes 30 seconds.
            return new TimeSpan(0, min, sec);
        }

        /// <summary>
        /// Serialization reads this getter and deserialization calls the setter, so a round trip
        /// through XML keeps whole seconds only.
        /// </summary>
        public string G0Time
        {
            get { return TimeSpanToString(G0TimeSpan); }
            set { G0TimeSpan = TimeSpanFromString(value); }
        }

        public string G1Time
        {
            get { return TimeSpanToString(G1TimeSpan); }
            set { G1TimeSpan = TimeSpanFromString(value); }
        }

        public string TotalTime
        {
            get { return TimeSpanToString(TotalTimeSpan); }
            set { TotalTimeSpan = TimeSpanFromString(value); }
        }
    }

    [Serializable]
    public class Tool
    {
        public int id = -1;
        public string type = "";
        public string name = "";
        public double diameter = 0;
        public double G1Length = 0;
        public string G1Time = "";
        private string _ArticleNumber;
        [XmlElement("article_number")]
        public string ArticleNumber
        {
            get { return _ArticleNumber; }
            set { _ArticleNumber = value; }
        }
        /// <summary>
        /// Abrasion starts as NaN so that, with AbrasionSpecified below, the "abrasion" element is
        /// left out until a positive value is set.
        /// </summary>
        [XmlElement("abrasion")]
        public double Abrasion = double.NaN;
        /// <summary>
        /// True only for a positive, non-NaN Abrasion; zero and negative values are treated the
        /// same as not set.
        /// </summary>
        [XmlIgnore]
        public bool AbrasionSpecified
        {
            get { return !double.IsNaN(Abrasion) && Abrasion > 0; }
        }
    }

    [Serializable]
    public class DeviationImplantDirection
    {
        public string name;
        public string index;
    }

    [Serializable]
    public class Deviation
    {
        public string part;
        public string cycle;
        public DeviationImplantDirection implant_direction_index = null;
        public string bin_file_name;
        public double max_deviation = double.NaN;
    }
    [Serializable]
    public class ImplantInfo
    {
        public int? ElementIndexInBridge = null;

        public int ToothNumber;

        public Vec3? CenterPoint = null;

        public string CenterPointMWD = null;

        public int? InsertionAxisIndex = null;

        public bool? IsAngulated = null;

        public string ImplantLibraryDescriptor = null;

        public string ImplantGeometryFileName = null;

        public string ImplantGeometryFileHashSHA = null;

        public Matrix4? ImplantGeometryMatrixFromFile = null;

        /// <summary>
        /// Writes the matrix only when it is present and its isNaN_Or_Infinity and isZero flags are
        /// both false, so an empty or invalid matrix is left out of the XML.
        /// </summary>
        [XmlIgnore]
        public bool ImplantGeometryMatrixFromFileSpecified
        {
            get
            {
                return ImplantGeometryMatrixFromFile != null && !ImplantGeometryMatrixFromFile.Value.isNaN_Or_Infinity && !ImplantGeometryMatrixFromFile.Value.isZero;
            }
        }

        public bool? ImplantLibraryEntryWithPremillAbutment = null;

        public bool? ImplantLibraryEntryWithInterface = null;

        public string RecoName = null;

        public int? NID = null;

        public Deviation Deviation = null;
    }

    [Serializable]
    public class BlankHolder
    {        
        /// <summary>
        /// These element names ("slot", "id", "holder", "rotation" and so on) are the same ones
        /// Blank uses for its holder fields.
        /// </summary>
        [XmlElement("slot")]
        public string BlankSlotID = null;

        [XmlElement("slotForDisplay")]
        public string BlankSlotIDForDisplay = null;

        [XmlElement("slotForDisplayTranslated")]
        public string BlankSlotIDForDisplayLongTranslation = null;

        [XmlElement("id")]
        public int BlankHolderID = 0;

        [XmlElement("holder")]
        public string BlankHolderConfiguration = null;

        public string MandrelID = null;

        [XmlElement("rotation")]
        public string BlankHolderRotation = null;

        [XmlElement("name")]
        public string BlankHolderName = null;

        public string BlankHolderArticleNumber = null;

        /// <summary>
        /// Fills the holder fields from the block's type descriptor and resolves the slot names; a
        /// null block changes nothing, and with no descriptor only the three slot fields are set,
        /// all to the raw slot ID.
        /// </summary>
        public void SetBlankHolder(MaterialBlock mb)
        {
            if (mb != null)
            {
                MaterialBlockTypeDescriptor mtlDesc = mb.MaterialDescriptorInstance;
                if (mtlDesc != null)
                {
                    BlankHolderID = mtlDesc.BlankHolderID;
                    BlankHolderName = mtlDesc.BlankHolderName;
                    BlankHolderArticleNumber = mtlDesc.BlankHolderArticleNumber;
                    BlankHolderRotation = mtlDesc.BlankHolderRotation;
                    MandrelID = mtlDesc.MandrelID;
                }

                // All three slot fields start as the raw slot ID; the lookup below replaces them
                // only if the descriptor lists a matching slot.
                BlankSlotID = mb.MaterialBlockSlotID;
                BlankSlotIDForDisplay = BlankSlotID;
                BlankSlotIDForDisplayLongTranslation = BlankSlotID;
                if (mtlDesc != null && mtlDesc.Slots != null && !String.IsNullOrEmpty(BlankSlotID))
                {
                    // The slot ID is matched case-insensitively, and the first matching entry wins
                    // when several share an ID.
                    MaterialBlockSlot slot = mtlDesc.Slots.FirstOrDefault(m => String.Equals(m.ID, BlankSlotID, StringComparison.OrdinalIgnoreCase));
                    if (slot != null)
                    {
                        // A blank or whitespace display ID falls back to the raw slot ID; the long
                        // translation gets no such fallback and may end up null.
                        BlankSlotIDForDisplay = slot.DisplayID;
                        if (String.IsNullOrWhiteSpace(BlankSlotIDForDisplay))
                        {
                            BlankSlotIDForDisplay = BlankSlotID;
                        }
                        BlankSlotIDForDisplayLongTranslation = slot.DisplayIDLongTranslation;
                        if (slot.HolderConfigurationTypeDescriptor != null)
                        {
                            MaterialBlockTypeDescriptor holderDesc = slot.HolderConfigurationTypeDescriptor;
                            if (holderDesc != null)
                            {
                                // When the holder configuration name equals the slot ID exactly
                                // (case-sensitive), all three slot fields are cleared so that only
                                // the holder configuration is reported.
                                BlankHolderConfiguration = holderDesc.HolderConfigurationName;
                                {
                                    if (BlankHolderConfiguration == BlankSlotID)
                                    {
                                        BlankSlotID = null;
                                        BlankSlotIDForDisplay = null;
                                        BlankSlotIDForDisplayLongTranslation = null;
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Leaves the "rotation" element out when the rotation is null, empty or whitespace.
        /// </summary>
        [XmlIgnore]
        public bool BlankHolderRotationSpecified
        {
            get
            {
                return !String.IsNullOrWhiteSpace(BlankHolderRotation);
            }
        }
    }

    [Serializable]
    public class Process
    {
        public string method = null;
    }
    [Serializable]
    public class PreformBlank
    {
        public int PreformBlankNumber = 0;

        public string PreformBlankDisplayName = null;

        public string PreformBlankType = null;

        public string PreformBlankColor = null;
    }
    [Serializable]
    public class Blank
    {
        [XmlElement("name")]
        public string Name = "";

        [XmlElement("abrasion")]
        public double Abrasion = double.NaN;
        [XmlIgnore]
        public bool AbrasionSpecified
        {
            get { return !double.IsNaN(Abrasion) && Abrasion > 0; }
        }

        /// <summary>
        /// Height is written as "dimensionZ"; HeightWrapper writes the same value a second time as
        /// "height".
        /// </summary>
        [XmlElement("dimensionZ")]
        public double Height;
        /// <summary>
        /// XmlSerializer writes only properties that have a setter, so the empty setter is what
        /// lets "height" appear; any "height" value read back from XML is discarded and Height
        /// comes from "dimensionZ".
        /// </summary>
        [XmlElement("height")]
        public double HeightWrapper
        {
            get { return Height; }
            set { }
        }
        [XmlElement("width")]
        public double Width;
        [XmlElement("length")]
        public double Length;

        [XmlElement("type")]
        public string MaterialDescriptor = "";

        [XmlElement("material")]
        public string MaterialType = "";

        public string MaterialColorID = null;

        [XmlElement("materialDisplayName")]
        public string MaterialDescriptorForDisplay = "";

        [XmlElement("color")]
        public string MaterialColor = "";

        public string MaterialLibraryBlockFile = "";

        public string MaterialBlockProductCodeRawFromLibraryMapping = null;

        public bool? MaterialBlockProductCodeIsFromLibraryMappingOnly = null;

        public string MaterialItemNbrRaw = null;
        public string MaterialItemNbrRawOEM = null;
        public string MaterialLICOEM = null;

        public string MaterialBlockID = "";

        public string MaterialLotNr = "";

        public string MaterialProductCode = "";

        public string MaterialProductCodeMaterialId = null;

        public string MaterialProductCodeBlankShapeId = null;

        public string MaterialProductCodeColorId = null; 

        public double ScaleFactor = double.NaN;

        public string MaterialBlockCustomUserInformation = null;

        /// <summary>
        /// These holder and slot fields use the same XML names as BlankHolder, so a Blank carries
        /// the holder data inline.
        /// </summary>
        [XmlElement("id")]
        public int BlankHolderID = 0;
        [XmlElement("rotation")]
        public string BlankHolderRotation = null;
        [XmlIgnore]
        public bool BlankHolderRotationSpecified
        {
            get
            {
                return !String.IsNullOrWhiteSpace(BlankHolderRotation);
            }
        }

        [XmlElement("slot")]
        public string BlankSlotID = null;

        [XmlElement("slotForDisplay")]
        public string BlankSlotIDForDisplay = null;

        [XmlElement("slotForDisplayTranslated")]
        public string BlankSlotIDForDisplayLongTranslation = null;

        [XmlElement("holder")]
        public string BlankHolderConfiguration = null;

        public string MandrelID = null;

        public string MaterialTypeID = null;

        public string MaterialLabelSN = null;
        /// <summary>
        /// The serial number element is written only when MaterialLabelSN is not null; an empty
        /// string is still written.
        /// </summary>
        [XmlIgnore]
        public bool MaterialLabelSNSpecified => MaterialLabelSN != null;

        /// <summary>
        /// MaterialGuid is set by SetBlank but never written to or read from XML.
        /// </summary>
        [XmlIgnore]
        public string MaterialGuid = null;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances during
        /// deserialization.
        /// </summary>
        public Blank()
        {

        }

        public Blank(MaterialBlock mb)
        {
            SetBlank(mb);
        }
        /// <summary>
        /// Copies dimensions, material identity, color, scale and holder and slot data from the
        /// block; a null block leaves every field at its current value.
        /// </summary>
        public void SetBlank(MaterialBlock mb)
        {
            if (mb != null)
            {
                MaterialBlockTypeDescriptor mtlDesc = mb.MaterialDescriptorInstance;

                // suspectIsSet becomes true only when a descriptor exists but gives NaN for the
                // dimension; the block's own value is then kept and rounded. With no descriptor
                // the assignment is skipped and the flag stays false, so no rounding is done.
                bool suspectIsSet = false;
                Height = mb.Height;
                if (mtlDesc != null && !(suspectIsSet = double.IsNaN(mtlDesc.Height)))
                {
                    Height = mtlDesc.Height;
                }
                if (suspectIsSet)
                {
                    // Example: a block Height of 12.3456 with a NaN descriptor height and a
                    // rounding setting of 1 gives 12.3; a null setting keeps 12.3456.
                    if (ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits != null)
                    {
                        Height = Math.Round(Height, (int)ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits);
                    }
                }
                
                Width = mb.Width;
                // The same flag is reused, and this assignment overwrites the result of the height
                // step whenever a descriptor exists.
                if (mtlDesc != null && !(suspectIsSet = double.IsNaN(mtlDesc.Width)))
                {
                    Width = mtlDesc.Width;
                }
                if (suspectIsSet)
                {
                    if (ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits != null)
                    {
                        Width = Math.Round(Width, (int)ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits);
                    }
                }

                Length = mb.Length;
                if (mtlDesc != null && !(suspectIsSet = double.IsNaN(mtlDesc.Length)))
                {
                    Length = mtlDesc.Length;
                }
                if (suspectIsSet)
                {
                    if (ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits != null)
                    {
                        Length = Math.Round(Length, (int)ApplicationSettings.NestingCNCInformationEstimatedBlankSizeRoundingDigits);
                    }
                }

                // Abrasion defaults to 1 when there is no descriptor or the descriptor's value is
                // NaN, so AbrasionSpecified is true in that case.
                Abrasion = (mtlDesc == null || double.IsNaN(mtlDesc.Abrasion)) ? 1 : mtlDesc.Abrasion;
                // Example: descriptor "D", block ID "7" and lot "L5" give the name "D ( ID:7
                // Lot:L5)".
                Name = mb.MaterialDescriptor + " ( ID:" + mb.MaterialBlockID + " Lot:" + mb.MaterialBlockLotNr + ")";
                MaterialBlockID = mb.MaterialBlockID;
                MaterialLotNr = mb.MaterialBlockLotNr;
                MaterialProductCode = mb.MaterialBlockProductCode;
                MaterialBlockProductCodeIsFromLibraryMappingOnly = mb.MaterialBlockProductCodeIsFromLibraryMappingOnly;
                MaterialBlockProductCodeRawFromLibraryMapping = mb.MaterialBlockProductCodeRawFromLibraryMapping;
                // MaterialItemNbrRaw takes the same raw library-mapping product code as
                // MaterialBlockProductCodeRawFromLibraryMapping.
                MaterialItemNbrRaw = mb.MaterialBlockProductCodeRawFromLibraryMapping;
                MaterialItemNbrRawOEM = mb.MaterialBlockProductCodeRawFromLibraryMapping_ItemNbrOEM;
                MaterialLICOEM = mb.MaterialBlockProductCodeRawFromLibraryMapping_LICOEM;
                MaterialLabelSN = mb.MaterialBlockLabelSN;
                MaterialGuid = mb.MaterialBlockMaterialGuid;
                MaterialType = mb.MaterialType;
                MaterialDescriptor = mb.MaterialDescriptor;
                MaterialDescriptorForDisplay = mb.MaterialDescriptorForDisplay;
                MaterialLibraryBlockFile = mb.FileName;
                MaterialColor = mb.MaterialColor;
                MaterialBlockCustomUserInformation = mb.MaterialBlockCustomUserInformation;

                // matcol records whether the block's own color text matched a color type known to
                // the descriptor.
                bool matcol = false;
                if (!String.IsNullOrWhiteSpace(MaterialColor) && mtlDesc != null)
                {
                    var currCol = mtlDesc.GetMaterialColorType(MaterialColor, true);
                    if (currCol != null)
                    {
                        matcol = true;
                        MaterialColorID = currCol.ColorId;
                    }
                } 
                // Only when no match was found: if the setting is on and the descriptor has a
                // non-empty color list, the descriptor's main color supplies MaterialColorID.
                if(!matcol && ApplicationSettings.NestingAlwaysPreselectAColorIfMaterialColorListIsPresent && mtlDesc != null && mtlDesc.MaterialColorList != null && mtlDesc.MaterialColorList.Count > 0)
                {
                    MaterialBlockColorType mainCol = mtlDesc.MaterialColorTypeMain;
                    if (mainCol != null)
                    {                                                
                        // The color text itself is replaced by the descriptor's color when it is
                        // blank, or when free-text colors are not allowed; otherwise the user's
                        // text is kept alongside the main color's ID.
                        if (String.IsNullOrWhiteSpace(MaterialColor) || !ApplicationSettings.NestingMaterialBlockCreatorAllowMaterialColorFreeText)
                        {
                            MaterialColor = mtlDesc.MaterialColor;      // fallback main
                        }                        
                        MaterialColorID = mainCol.ColorId;
                    }
                }

                ScaleFactor = mb.ScaleFactorCurrently;

                if (mtlDesc != null)
                {
                    // A temporary BlankHolder resolves the holder ID, rotation and mandrel; its
                    // slot and holder configuration results are not copied, and this method
                    // computes them again below.
                    BlankHolder bh = new BlankHolder();
                    bh.SetBlankHolder(mb);
                    BlankHolderRotation = bh.BlankHolderRotation;
                    BlankHolderID = bh.BlankHolderID;
                    MandrelID = bh.MandrelID;

                    MaterialTypeID = mtlDesc.MaterialTypeID;
                    MaterialProductCodeMaterialId = mtlDesc.ProductCodeMaterialId;
                    MaterialProductCodeBlankShapeId = mtlDesc.ProductCodeBlankShapeId;
                    MaterialProductCodeColorId = mtlDesc.ProductCodeColorId; 
                }

                // Slot resolution follows the same rules as BlankHolder.SetBlankHolder: raw ID
                // first, then the descriptor's matching slot, then clearing when the holder
                // configuration name equals the slot ID.
                BlankSlotID = mb.MaterialBlockSlotID;
                BlankSlotIDForDisplay = BlankSlotID;
                BlankSlotIDForDisplayLongTranslation = BlankSlotID;
                if (mtlDesc != null && mtlDesc.Slots != null && !String.IsNullOrEmpty(BlankSlotID))
                {
                    MaterialBlockSlot slot = mtlDesc.Slots.FirstOrDefault(m => String.Equals(m.ID, BlankSlotID, StringComparison.OrdinalIgnoreCase));
                    if (slot != null)
                    {
                        BlankSlotIDForDisplay = slot.DisplayID;
                        if (String.IsNullOrWhiteSpace(BlankSlotIDForDisplay))
                        {
                            BlankSlotIDForDisplay = BlankSlotID;
                        }
                        BlankSlotIDForDisplayLongTranslation = slot.DisplayIDLongTranslation;
                        if (slot.HolderConfigurationTypeDescriptor != null)
                        {
                            MaterialBlockTypeDescriptor holderDesc = slot.HolderConfigurationTypeDescriptor;
                            if (holderDesc != null)
                            {
                                // BlankHolderConfiguration is set only here, so it keeps its
                                // previous value whenever no matching slot with a holder
                                // descriptor is found.
                                BlankHolderConfiguration = holderDesc.HolderConfigurationName;
                                {
                                    if (BlankHolderConfiguration == BlankSlotID)
                                    {
                                        BlankSlotID = null;
                                        BlankSlotIDForDisplay = null;
                                        BlankSlotIDForDisplayLongTranslation = null;
                                    }
                                }
                            }
                        }

                    }
                }
            }
        }
    }

    [Serializable]
    public class StrategyParameterSelected
    {
        /// <summary>
        /// Both values are written as XML attributes of the element rather than as child elements.
        /// </summary>
        [XmlAttribute]
        public string Name = "";

        [XmlAttribute]
        public string Selection = "";

        /// <summary>
        /// The parameterless constructor is what XmlSerializer uses; the second constructor sets
        /// both values in one step.
        /// </summary>
        public StrategyParameterSelected() { }
        public StrategyParameterSelected(string Name, string Selection)
        {
            this.Name = Name;
            this.Selection = Selection;
        }
    }

}
