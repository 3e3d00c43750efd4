/*
 * Describes one CNC strategy parameter as loaded from XML and decides whether it applies to a
 * given machine, material and implant situation. Most members map straight to XML attributes. Two
 * restriction patterns are stored as text and compiled lazily into cached Regex fields on first
 * use. The two check methods return a three-state answer: null means no restriction was configured
 * or could be evaluated, false means the restriction rejects, and true means at least one
 * configured rule was checked and passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace DentalNesting
{
    [Serializable]
    public class CNCStrategyParameter
    {
        [XmlAttribute]
        public string CNCParameter;

        [XmlAttribute]
        public string Name = "UnknownParameterName";

        [XmlAttribute]
        public string IsProductionStrategyHint;

        /// <summary>
        /// The XML attribute name differs from the field name; the raw pattern text lives here and
        /// is compiled into _IsRestrictedToHolderNameRegEx on the first
        /// IsRestrictedToHolderNameCheck call.
        /// </summary>
        [XmlAttribute("IsRestrictedToHolderName")]
        public string IsRestrictedToHolderNameRegExString;

        /// <summary>
        /// Cache of the compiled pattern; once set it is never rebuilt, so changing the pattern
        /// text after the first check has no effect unless this field is also cleared.
        /// </summary>
        [XmlIgnore]
        internal Regex _IsRestrictedToHolderNameRegEx;

        /// <summary>
        /// Runtime form of the required collet index, where null means no requirement; the XML side
        /// goes through the int property below, with -1 standing for null.
        /// </summary>
        [XmlIgnore]
        public int? ColletTypeIndexRequired;
        [XmlAttribute("ColletTypeIndexRequired")]
        public int XmlDeserializationColletTypeIndexRequired
        {
            get
            {
                return ColletTypeIndexRequired ?? -1;
            }
            set
            {
                // Any negative value read from XML clears the requirement, not just -1; for
                // example -5 becomes null and is written back as -1.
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

        /// <summary>
        /// Looks up "Nesting.CNCStrategyParameter." + Name; translated starts as Name, so Name
        /// comes back unchanged unless TryTranslate replaces it. Being get-only, it is not written
        /// by XmlSerializer.
        /// </summary>
        public string NameTranslated
        {
            get
            {
                string translated = Name;
                if (translated == null)
                    return null;
                DentalConfig.ConfigBase.Translation.TryTranslate("Nesting.CNCStrategyParameter." + Name, ref translated);
                return translated;
            }
        }
        /// <summary>
        /// Returns the translated name, so any display that calls ToString shows the localized
        /// text, or null when Name is null.
        /// </summary>
        public override string ToString()
        {
            return NameTranslated;
        }

        private static string RegexAddWordBoundaryIfRequired(string str)
        {
            return MaterialBlockTypeDescriptor.RegexAddWordBoundaryIfRequired(str);
        }

        /// <summary>
        /// Public read/write properties without XmlAttribute, so XmlSerializer maps them to child
        /// elements instead of attributes; nothing in this class reads them.
        /// </summary>
        public string IsHiddenIfFeatureActivated { get; set; }
        public string IsHiddenIfFeatureNotActivated { get; set; }

        /// <summary>
        /// Returns null when there is no machine or no pattern, and false or true otherwise.
        /// Example: with a pattern that matches "A" but not "B", a machine whose holders are named
        /// "A" and "B" passes the machine test. If the material's HolderConfigurationName is "B",
        /// the material test then returns false.
        /// </summary>
        public bool? IsRestrictedToHolderNameCheck(MachineDescriptor CurrentMachine, MaterialBlockTypeDescriptor MaterialBlockTypeDescriptor)
        {
            if (CurrentMachine == null)
                return null;

            if (!string.IsNullOrWhiteSpace(IsRestrictedToHolderNameRegExString))
            {
                if (_IsRestrictedToHolderNameRegEx == null)
                {
                    // A pattern that fails to compile is cleared. Later calls then take the
                    // no-pattern path, so the message box appears only once per instance.
                    try
                    {
                        _IsRestrictedToHolderNameRegEx = new Regex(RegexAddWordBoundaryIfRequired(IsRestrictedToHolderNameRegExString), RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                    }
                    catch (Exception ex)
                    {
                        IsRestrictedToHolderNameRegExString = null;
                        DentalConfig.ExoMessageBox.Show("Invalid IsRestrictedToHolderNameRegEx for CNCStrategyParameterName:" + Name + ". " + ex);
                    }
                }

                if (_IsRestrictedToHolderNameRegEx != null)
                {
                    // A machine with no holder list cannot satisfy a holder restriction, so it
                    // returns false rather than null.
                    if (CurrentMachine.MaterialHolderDescriptors == null || CurrentMachine.MaterialHolderDescriptors.Count == 0)
                    {
                        return false;
                    }

                    // If any of the displayed machine holders matches the RegEx the parameter will be displayed.

                    if (!CurrentMachine.MaterialHolderDescriptors.Any(p => !string.IsNullOrEmpty(p.MachineHolderConfigurationName) && _IsRestrictedToHolderNameRegEx.IsMatch(p.MachineHolderConfigurationName)))
                    {
                        return false;
                    }

                    // If we know a possible RESULT material, then the holder configuration of the HOLDER that the 
                    // material is CURRENTLY sitting in additionally needs to match as well.

                    if (MaterialBlockTypeDescriptor != null &&
                            (string.IsNullOrEmpty(MaterialBlockTypeDescriptor.HolderConfigurationName) ||
                                !_IsRestrictedToHolderNameRegEx.IsMatch(MaterialBlockTypeDescriptor.HolderConfigurationName)))
                    {
                        return false;
                    }
                }

                return true;
            }

            // No RegEx defined for check
            return null;
        }

        /// <summary>
        /// These four implant rules are read only by
        /// IsRestrictedToImplantLibraryCAMDescriptorCheck. Any combination may be set, and each
        /// rule that is set must pass for the check to return true.
        /// </summary>
        [XmlAttribute]
        public bool ImplantWithoutInterfaceMustExistOnce { get; set; }

        [XmlAttribute]
        public bool ImplantWithInterfaceRequiredForAll { get; set; }

        [XmlAttribute]
        public bool ImplantWithPremillAbutmentsOnly { get; set; }

        [XmlAttribute]
        public bool ImplantWithoutPremillAbutments { get; set; }

        /// <summary>
        /// Semicolon-separated, case-insensitive CAM keyword list, where "*" accepts every
        /// construction. It is consulted only in the run-construction branch of the implant check.
        /// </summary>
        private string _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
        [XmlAttribute]
        public string AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get => _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            set => _AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
        }

        /// <summary>
        /// Same format as the allow list. "*" rejects any construction without interface that
        /// carries keywords.
        /// </summary>
        private string _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
        [XmlAttribute]
        public string ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords
        {
            get => _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords;
            set => _ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords = value;
        }

        /// <summary>
        /// Pattern text for the implant library descriptor; it is compiled lazily into the field
        /// below, with the same caching and clear-on-error behavior as the holder pattern.
        /// </summary>
        [XmlAttribute("IsRestrictedToImplantLibraryCAMDescriptor")]
        public string IsRestrictedToImplantLibraryCAMDescriptor;

        [XmlIgnore]
        internal Regex _IsRestrictedToImplantLibraryCAMDescriptorRegEx;

        /// <summary>
        /// Checks one of two sources. The reconstruction's CAM kernel output is tried first; only
        /// when it yields no implant entries is the run construction's implant list used. Each
        /// configured rule returns false at its first violation and sets HasPositiveMatch when it
        /// passes. If no rule is configured, the result is null.
        /// </summary>
        public bool? IsRestrictedToImplantLibraryCAMDescriptorCheck(Reconstruction recOrNull, RunCNCConstruction recRunCNCConstructionIfKnownOrNull)
        {
            bool HasPositiveMatch = false;

            if (!string.IsNullOrWhiteSpace(IsRestrictedToImplantLibraryCAMDescriptor))
            {
                if (_IsRestrictedToImplantLibraryCAMDescriptorRegEx == null)
                {
                    try
                    {
                        _IsRestrictedToImplantLibraryCAMDescriptorRegEx = new Regex(RegexAddWordBoundaryIfRequired(IsRestrictedToImplantLibraryCAMDescriptor), RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                    }
                    catch (Exception ex)
                    {
                        IsRestrictedToImplantLibraryCAMDescriptor = null;
                        DentalConfig.ExoMessageBox.Show("Invalid IsRestricutedToImplantLibraryCAMDescriptor RegEx for CNCStrategyParameterName:" + Name + ". " + ex);
                    }
                }
            }

            // Filled by CalculateCAMKernelOutputBasicInformation with entries keyed by int; the
            // first out value is discarded.
            Dictionary<int, ScrewChannelDescriptor> CAMKernelOutputForImplantIndexes = null;
            if (recOrNull != null)
            {
                Reconstruction Reco = recOrNull;
                // If the calculation fails or yields no entries, control falls through to the
                // run-construction branch instead of returning.
                if (Reco.CalculateCAMKernelOutputBasicInformation(out _, out CAMKernelOutputForImplantIndexes, null, false))
                {
                    if (CAMKernelOutputForImplantIndexes != null && CAMKernelOutputForImplantIndexes.Count > 0)
                    {
                        if (_IsRestrictedToImplantLibraryCAMDescriptorRegEx != null)
                        {
                            // A null descriptor is tested as an empty string rather than skipped,
                            // and every entry must match, so a single mismatch rejects.
                            if (CAMKernelOutputForImplantIndexes.Values.All(x => _IsRestrictedToImplantLibraryCAMDescriptorRegEx.IsMatch(x.ImplantLibraryDescriptor ?? "")))
                            {
                                HasPositiveMatch = true;
                            }
                            else
                            {
                                return false; // fail, but not setting the null flag
                            }
                        }

                        if (this.ImplantWithInterfaceRequiredForAll)
                        {
                            // A null interface flag counts as having an interface, so unknown
                            // entries never fail this rule; flags true, null pass, while true,
                            // false fails.
                            if (!CAMKernelOutputForImplantIndexes.Values.All(x => x.ImplantGeometryWithInterface ?? true))
                            {
                                return false; // if here we fail, but we don't set the "Null" flag but really fail
                            }

                            HasPositiveMatch = true;
                        }

                        if (this.ImplantWithoutInterfaceMustExistOnce)
                        {
                            // Needs at least one entry explicitly flagged false, because null
                            // again counts as with-interface; a list of only nulls fails.
                            if (!CAMKernelOutputForImplantIndexes.Values.Any(x => !(x.ImplantGeometryWithInterface ?? true)))
                            {
                                return false; // if here we fail, but we don't set the "Null" flag but really fail
                            }

                            HasPositiveMatch = true;
                        }

                        if (this.ImplantWithoutPremillAbutments)
                        {
                            // - all items must be non-premills
                            if (CAMKernelOutputForImplantIndexes.Values.Any(x => x.IsPremillAbutment ?? false))
                            {
                                return false; // if here we fail, but we don't set the "Null" flag but really fail
                            }
                            HasPositiveMatch = true;
                        }

                        if (this.ImplantWithPremillAbutmentsOnly)
                        {
                            // - all items must be premills. 
                            if (!CAMKernelOutputForImplantIndexes.Values.All(x => x.IsPremillAbutment ?? false))
                            {
                                return false; // if here we fail, but we don't set the "Null" flag but really fail
                            }
                            HasPositiveMatch = true;
                        }

                        if (HasPositiveMatch)
                        {
                            return true;
                        }

                        // Entries existed but no rule was configured, so null is returned without
                        // looking at the run construction.
                        return null;
                    }
                }
            }


            // Fallback source. Its rules mirror the branch above but read the construction's
            // library-entry flags and descriptors instead of CAM kernel output.
            if (recRunCNCConstructionIfKnownOrNull != null)
            {
                if (recRunCNCConstructionIfKnownOrNull.ConstructionImplantList != null && recRunCNCConstructionIfKnownOrNull.ConstructionImplantList.Count > 0)
                {
                    var ImplantList = recRunCNCConstructionIfKnownOrNull.ConstructionImplantList;

                    if (_IsRestrictedToImplantLibraryCAMDescriptorRegEx != null)
                    {
                        if (ImplantList.All(x => _IsRestrictedToImplantLibraryCAMDescriptorRegEx.IsMatch(x.ImplantDescriptor ?? "")))
                        {
                            HasPositiveMatch = true;
                        }
                        else
                        {
                            return false; // fail, but not setting the null flag
                        }
                    }

                    if (this.ImplantWithInterfaceRequiredForAll)
                    {
                        if (!ImplantList.All(x => x.ImplantLibraryEntryWithInterface ?? true))
                        {
                            return false; // if here we fail, but we don't set the "Null" flag but really fail
                        }

                        HasPositiveMatch = true;
                    }

                    if (this.ImplantWithoutInterfaceMustExistOnce)
                    {
                        if (!ImplantList.Any(x => !(x.ImplantLibraryEntryWithInterface ?? true)))
                        {
                            return false; // if here we fail, but we don't set the "Null" flag but really fail
                        }

                        HasPositiveMatch = true;
                    }

                    if (this.ImplantWithoutPremillAbutments)
                    {
                        // - all items must be non-premills
                        if (ImplantList.Any(x => x.ImplantLibraryEntryWithPremillAbutment ?? false))
                        {
                            return false; // if here we fail, but we don't set the "Null" flag but really fail
                        }
                        HasPositiveMatch = true;
                    }

                    if (this.ImplantWithPremillAbutmentsOnly)
                    {
                        // - all items must be premills. 
                        if (!ImplantList.All(x => x.ImplantLibraryEntryWithPremillAbutment ?? false))
                        {
                            return false; // if here we fail, but we don't set the "Null" flag but really fail
                        }
                        HasPositiveMatch = true;
                    }

                    // Both keyword filters apply only when the construction is flagged as having
                    // geometry without interface; a null or false flag skips them.
                    if (recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterface == true)
                    {
                        // Forbid is evaluated before allow, so a keyword listed in both lists
                        // rejects. The forbid list is ignored when the construction carries no
                        // keyword lists.
                        if (!string.IsNullOrEmpty(this.ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords) && // filter string Set
                                recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords != null &&
                                recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Count > 0) // filter string set and we have somme. 
                        {
                            // Only the whole text is trimmed and lowercased, so spaces around
                            // separators stay part of a keyword; "a; b" yields "a" and " b".
                            string[] CAMKeywordListForbidden = this.ForbidImplantConstructionsWithoutInterfaceWithTheseCamKeywords.Trim().ToLowerInvariant().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                            if (!CAMKeywordListForbidden.Contains("*"))
                            {
                                // Rejects if any keyword of any construction, lowercased, appears
                                // in the forbidden list.
                                if (recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Any(y => y.Any(x => CAMKeywordListForbidden.Contains(x.ToLowerInvariant()))))
                                {
                                    return false; // forbidden if any of them
                                }
                            }
                            else
                            {
                                return false; // forbidden all
                            }
                        }

                        if (!string.IsNullOrEmpty(this.AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords))
                        {
                            string[] CAMKeywordListAllowed = this.AllowImplantConstructionsWithoutInterfaceWithTheseCamKeywords.Trim().ToLowerInvariant().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            // "*" accepts without setting HasPositiveMatch, so on its own it
                            // leaves the result at null.
                            if (!CAMKeywordListAllowed.Contains("*"))
                            {
                                // With a concrete allow list, a construction that carries no
                                // keywords rejects.
                                if (recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords == null || recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.Count == 0)
                                {
                                    return false;
                                }

                                // Every construction's keyword list needs at least one allowed
                                // keyword. For example, allowed "a;b" with lists [A, x] and [c]
                                // fails on [c].
                                if (!recRunCNCConstructionIfKnownOrNull.HasConstructionImplantGeometryWithoutInterfaceCAMKeywords.All(y => y.Any(x => CAMKeywordListAllowed.Contains(x.ToLowerInvariant()))))
                                {
                                    return false; // if here we fail, but we don't set the "Null" flag but really fail
                                }
                                HasPositiveMatch = true;
                            } // else comply      
                        }
                    }


                    if (HasPositiveMatch)
                    {
                        return true;
                    }

                    // NULL = NO check made, visible and selectable
                    return null;
                }
            }
            // Neither source supplied any implant, so no check was made.
            return null;
        }
    }
}
