/*
 * Describes which material blocks one machine accepts and tests a block against that description.
 * IsMaterialDescriptorSettingsForbidden returns true at the first configured criterion the block
 * fails, checking width and height tolerances, the descriptor, the descriptor base, then the
 * geometry type. Unset criteria are skipped: NaN or infinite sizes, and null or empty strings. A
 * leading # on the descriptor or geometry type is stripped on the first check and the pattern is
 * compiled into a cached regex field. Checking therefore changes the object, and later checks
 * reuse the regex.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DentalNesting
{
    [welnodor.GenerateXmlSerializerInclude]
    public class MaterialBlockTypeDescriptorCompatibility
    {
        /// <summary>
        /// Is not serialized because it is NonSerialized and no cctor, so it is simply null.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private Regex _MaterialBlockDescriptorRegEx;

        /// <summary>
        /// The value can is allowed to have a # prefix that indicates it is
        /// a regular expression.
        /// </summary>
        private string _MaterialBlockDescriptor;

        /// <summary>
        /// Matched by equality or by the block being derived from it; compared case-sensitively,
        /// unlike the descriptor.
        /// </summary>
        private string _MaterialBlockDescriptorBase;

        private string _MaterialBlockGeometryType;
        /// <summary>
        /// Cached pattern for the geometry type after a # was stripped. It stays null when there
        /// was no # or compilation failed, which leaves the literal comparison in effect.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private Regex _MaterialBlockGeometryTypeRegEx;
        /// <summary>
        /// NaN disables the size check. Ranges are absolute tolerances, e.g. width 98.5 with range
        /// 0.1 accepts blocks from 98.4 to 98.6 wide.
        /// </summary>
        private double _MaterialBlockWidth = double.NaN;
        private double _MaterialBlockWidthRange = 0.1;
        private double _MaterialBlockHeight = double.NaN;
        private double _MaterialBlockHeightRange = 0.1;

        /// <summary>
        /// The machine supports a material with the same description.
        /// Is prefix stripped if # prefix is used, in this case
        /// its is assumed to be case insensitive regular expression match.
        /// </summary>
        public string MaterialBlockDescriptor
        {
            get
            {
                return _MaterialBlockDescriptor;
            }
            set
            {
                _MaterialBlockDescriptor = value;
            }
        }

        /// <summary>
        /// Alternatively to MaterialBlockDescriptor the
        /// machine does not need the the exact match of MaterialBlockDescriptor but
        /// the more generic value of it.
        /// </summary>
        public string MaterialBlockDescriptorBase
        {
            get
            {
                return _MaterialBlockDescriptorBase;
            }
            set
            {
                _MaterialBlockDescriptorBase = value;
            }
        }

        /// <summary>
        /// The machine supports a material of this geometry type.
        /// Is prefix stripped if # prefix is used, in this case
        /// its is expected to be GeometryDescriptor String value.
        /// </summary>
        public string MaterialBlockGeometryType
        {
            get
            {
                return _MaterialBlockGeometryType;
            }
            set
            {
                _MaterialBlockGeometryType = value;
            }
        }

        public double MaterialBlockWidth
        {
            get
            {
                return _MaterialBlockWidth;
            }
            set
            {
                _MaterialBlockWidth = value;
            }
        }

        public double MaterialBlockWidthRange
        {
            get
            {
                return _MaterialBlockWidthRange;
            }
            set
            {
                _MaterialBlockWidthRange = value;
            }
        }

        public double MaterialBlockHeight
        {
            get
            {
                return _MaterialBlockHeight;
            }
            set
            {
                _MaterialBlockHeight = value;
            }
        }

        public double MaterialBlockHeightRange
        {
            get
            {
                return _MaterialBlockHeightRange;
            }
            set
            {
                _MaterialBlockHeightRange = value;
            }
        }

        /// <summary>
        /// compares the properties of this object with the generic values of only one of its instances
        /// </summary>
        public bool IsMaterialDescriptorSettingsForbidden(MachineDescriptor machine, MaterialBlockTypeDescriptor mdesc)
        {
            // A null block is never forbidden. machine only supplies the name for error messages
            // and may be null.
            if (mdesc == null)
                return false;

            string machineName = machine?.MachineName;

            // Forbidden when the size differs by more than the range; a difference exactly equal
            // to the range still passes.
            if (!double.IsNaN(MaterialBlockWidth) && !double.IsInfinity(MaterialBlockWidth))
                if (Math.Abs(this.MaterialBlockWidth - mdesc.Width) > this.MaterialBlockWidthRange)
                    return true;
            if (!double.IsNaN(MaterialBlockHeight) && !double.IsInfinity(MaterialBlockHeight))
                if (Math.Abs(this.MaterialBlockHeight - mdesc.Height) > this.MaterialBlockHeightRange)
                    return true;

            if (!string.IsNullOrEmpty(this.MaterialBlockDescriptor))
            {
                // The first check strips the # and compiles a case-insensitive pattern. Later
                // checks no longer see the #, so they reuse the cached regex.
                if (this.MaterialBlockDescriptor.StartsWith("#"))
                {
                    this.MaterialBlockDescriptor = this.MaterialBlockDescriptor.Substring(1);
                    try
                    {
                        _MaterialBlockDescriptorRegEx = new Regex(MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(this.MaterialBlockDescriptor), RegexOptions.IgnoreCase);
                    }
                    catch (Exception)
                    {
                        // After an invalid pattern the regex stays null, so the stripped text is
                        // compared literally from then on.
                        ExoMessageBox.Show("Invalid regular expression: " + this.MaterialBlockDescriptor + " in Machine " + machineName);
                    }
                }

                // The pattern must match the full descriptor or, when the prefix-ignoring setting
                // is on, the descriptor without its added type-list file name prefix.
                if (_MaterialBlockDescriptorRegEx != null)
                {
                    if (!(_MaterialBlockDescriptorRegEx.IsMatch(mdesc.MaterialDescriptor) ||
                        (DentalData.Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix && _MaterialBlockDescriptorRegEx.IsMatch(mdesc.MaterialDescriptorWithoutTypeListFileNameAddedPrefix))))
                        return true;
                }
                else
                {
                    // Literal case-insensitive comparison with the same prefix fallback, e.g. "Zr"
                    // matches a block descriptor "ZR".
                    if (this.MaterialBlockDescriptor.ToLowerInvariant() != mdesc.MaterialDescriptor.ToLowerInvariant())
                    {
                        if (!DentalData.Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix || (this.MaterialBlockDescriptor.ToLowerInvariant() != mdesc.MaterialDescriptorWithoutTypeListFileNameAddedPrefix.ToLowerInvariant()))
                            return true;
                    }
                }
            }

            // Accepted when the block's descriptor equals the base, equals it after dropping the
            // added prefix, is derived from it, or is derived from prefix plus base. The two
            // prefix forms apply only when the prefix-ignoring setting is on.
            if (!string.IsNullOrEmpty(this.MaterialBlockDescriptorBase))
            {
                if (mdesc.MaterialDescriptor != this.MaterialBlockDescriptorBase)
                {
                    if (!DentalData.Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix || (mdesc.MaterialDescriptorWithoutTypeListFileNameAddedPrefix != this.MaterialBlockDescriptorBase))
                    {
                        if (!mdesc.IsDerivedFrom(this.MaterialBlockDescriptorBase))
                        {
                            if (!DentalData.Config.ApplicationSettings.NestingMachineCompatibilityIgnoreMaterialDescriptorPrefix || string.IsNullOrEmpty(mdesc.MaterialBlockTypeListFileNameAddedPrefix) || !mdesc.IsDerivedFrom(mdesc.MaterialBlockTypeListFileNameAddedPrefix + this.MaterialBlockDescriptorBase))
                                return true;
                        }
                    }
                }
            }
            // Compared against the string form of the block's GeometryType, with the same #
            // handling as the descriptor.
            if (!string.IsNullOrEmpty(this.MaterialBlockGeometryType))
            {
                if (this.MaterialBlockGeometryType.StartsWith("#"))
                {
                    this.MaterialBlockGeometryType = this.MaterialBlockGeometryType.Substring(1);
                    try
                    {
                        _MaterialBlockGeometryTypeRegEx = new Regex(MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(this.MaterialBlockGeometryType), RegexOptions.IgnoreCase);
                    }
                    catch (Exception)
                    {
                        ExoMessageBox.Show("Invalid regular expression: " + this.MaterialBlockGeometryType + " in Machine " + machineName);
                    }
                }
                if (_MaterialBlockGeometryTypeRegEx != null)
                {
                    if (!_MaterialBlockGeometryTypeRegEx.IsMatch(mdesc.GeometryType.ToString()))
                        return true;
                }
                else
                {
                    if (this.MaterialBlockGeometryType.ToLowerInvariant() != mdesc.GeometryType.ToString().ToLowerInvariant())
                        return true;
                }
            }
            // Every configured criterion passed, so the block is allowed.
            return false;
        }

    }
}
