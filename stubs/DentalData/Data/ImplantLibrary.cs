// Replacement for the CAD's implant library in DentalData (ImplantLibrary, its entries, ImplantConfig): a plain in-memory registry that the host or a test fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DentalBaseDotNet;

namespace DentalData
{
    /// <summary>
    /// The implant library: libraries (one per implant system), each with implant types, each with subtypes.
    /// A selection is named by its CAM descriptor, the keywords joined by ':' ("library:type:subtype").
    /// The host fills <see cref="Entries"/>; nothing is read from disk.
    /// </summary>
    public static class ImplantLibrary
    {
        /// <summary>CAM descriptor of an implant that was placed by hand, without a library entry.</summary>
        public const string CAMDescriptorForImplantManual = "ImplantManual";

        public static List<ImplantLibraryEntry> Entries { get; } = new List<ImplantLibraryEntry>();

        /// <summary>The libraries that have a premill abutment collider in any of their entries.</summary>
        public static IEnumerable<ImplantLibraryEntry> EntriesWithPremills =>
            Entries.Where(e => e.IsOrContainsEntryWithCondition(c => !string.IsNullOrEmpty(c.SelectedPremillAbutmentColliderFilename))).ToList();

        /// <summary>The library with this keyword (ignoring case and edge blanks); null if none.</summary>
        public static ImplantLibraryEntry GetByKeyword(string keyword) => ImplantLibraryNode.ByKeyword(Entries, keyword);

        /// <summary>The complete, valid selection named by a CAM descriptor ("library:type:subtype"); null otherwise.</summary>
        public static ImplantConfig CAMDescriptorForSelectedToImplantConfig(string camDescriptor)
        {
            if (string.IsNullOrWhiteSpace(camDescriptor))
                return null;
            string[] keys = camDescriptor.Split(':').Select(k => k.Trim()).ToArray();
            var config = new ImplantConfig { SelectedLibraryEntry = GetByKeyword(keys[0]) };
            if (config.SelectedLibraryEntry == null || keys.Length > 3)
                return null;
            if (keys.Length > 1 && (config.SelectedType = config.SelectedLibraryEntry.GetByKeyword(keys[1])) == null)
                return null;
            if (keys.Length > 2 && (config.SelectedSubtype = config.SelectedType.GetByKeyword(keys[2])) == null)
                return null;
            return config.IsSelectionValid() ? config : null;
        }
    }

    /// <summary>An entry of the implant library at any level (library, type or subtype).</summary>
    public interface IImplantLibraryEntry
    {
        string Keyword { get; }
        string DisplayInformation { get; }

        /// <summary>True if the selection of this entry, or of any entry below it, meets condition.</summary>
        bool IsOrContainsEntryWithCondition(Func<ImplantConfig, bool> condition);

        /// <summary>True if the selection of this entry, or of any entry below it, has a file for every one of parts.</summary>
        bool IsOrContainsEntryWithRequiredParts(params ToothPartType[] parts);
    }

    /// <summary>
    /// Data shared by all levels of the library. A value left null is taken from the level above
    /// (subtype, then type, then library).
    /// </summary>
    public abstract class ImplantLibraryNode : IImplantLibraryEntry
    {
        public string Keyword { get; set; }
        public string DisplayInformation { get; set; }
        /// <summary>True when the abutment is made for an interface (titanium base) and not milled as a whole.</summary>
        public bool? IsWithInterface { get; set; }
        public double? PremillHeight { get; set; }
        public Vec3? AxisOcclusal { get; set; }
        public Vec3? AxisAsymmetric { get; set; }
        public Vec3? PremillAxisAsymmetric { get; set; }
        public string PremillAbutmentColliderFilename { get; set; }
        public string OEMAllowDirectMillingWithoutInterfaceInCAMKeywords { get; set; }
        /// <summary>Geometry files of the entry by part (JuntionGeometry1: the interface, AbutmentSupport: the support), relative to the library directory.</summary>
        public Dictionary<ToothPartType, string> PartFileNames { get; } = new Dictionary<ToothPartType, string>();

        internal abstract IEnumerable<ImplantLibraryNode> Children { get; }

        internal IEnumerable<ImplantLibraryNode> SelfAndDescendants => new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants));

        public bool IsOrContainsEntryWithCondition(Func<ImplantConfig, bool> condition) =>
            SelfAndDescendants.Any(n => { var c = new ImplantConfig(); c.SetSelectedRecursive(n); return condition(c); });

        public bool IsOrContainsEntryWithRequiredParts(params ToothPartType[] parts) =>
            IsOrContainsEntryWithCondition(c => parts.All(p => !string.IsNullOrEmpty(c.SelectedPartFileName(p))));

        internal static T ByKeyword<T>(IEnumerable<T> nodes, string keyword) where T : ImplantLibraryNode =>
            keyword == null ? null : nodes.FirstOrDefault(n => string.Equals(n.Keyword?.Trim(), keyword.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A library (implant system) with its implant types.</summary>
    public class ImplantLibraryEntry : ImplantLibraryNode
    {
        /// <summary>Directory of the library's files.</summary>
        public string FullDirectoryName { get; set; }
        public List<ImplantTypeConfig> TypeConfig { get; } = new List<ImplantTypeConfig>();

        internal override IEnumerable<ImplantLibraryNode> Children => TypeConfig;

        /// <summary>All types and subtypes below this library.</summary>
        public IEnumerable<IImplantLibraryEntry> ChildsRecursively => SelfAndDescendants.Skip(1).ToList();

        public ImplantTypeConfig GetByKeyword(string keyword) => ByKeyword(TypeConfig, keyword);
    }

    /// <summary>An implant type of a library with its subtypes.</summary>
    public class ImplantTypeConfig : ImplantLibraryNode
    {
        public List<ImplantSubtypeConfig> SubtypeConfig { get; } = new List<ImplantSubtypeConfig>();

        internal override IEnumerable<ImplantLibraryNode> Children => SubtypeConfig;

        public ImplantSubtypeConfig GetByKeyword(string keyword) => ByKeyword(SubtypeConfig, keyword);
    }

    /// <summary>A subtype (e.g. a height or diameter variant) of an implant type.</summary>
    public class ImplantSubtypeConfig : ImplantLibraryNode
    {
        internal override IEnumerable<ImplantLibraryNode> Children => Enumerable.Empty<ImplantLibraryNode>();
    }

    /// <summary>A selection in the implant library (library, type, subtype) and the values it resolves to.</summary>
    public class ImplantConfig
    {
        public ImplantLibraryEntry SelectedLibraryEntry { get; set; }
        public ImplantTypeConfig SelectedType { get; set; }
        public ImplantSubtypeConfig SelectedSubtype { get; set; }

        /// <summary>The most specific selected entry.</summary>
        public IImplantLibraryEntry SelectedSubTypeOrTypeOrLibraryEntry => (IImplantLibraryEntry)SelectedSubtype ?? (IImplantLibraryEntry)SelectedType ?? SelectedLibraryEntry;

        /// <summary>Selects entry together with the type and library above it (found in ImplantLibrary.Entries).</summary>
        public void SetSelectedRecursive(IImplantLibraryEntry entry)
        {
            SelectedLibraryEntry = null;
            SelectedType = null;
            SelectedSubtype = null;
            switch (entry)
            {
                case ImplantLibraryEntry library:
                    SelectedLibraryEntry = library;
                    break;
                case ImplantTypeConfig type:
                    SelectedType = type;
                    SelectedLibraryEntry = ImplantLibrary.Entries.FirstOrDefault(l => l.TypeConfig.Contains(type));
                    break;
                case ImplantSubtypeConfig subtype:
                    SelectedSubtype = subtype;
                    SelectedType = ImplantLibrary.Entries.SelectMany(l => l.TypeConfig).FirstOrDefault(t => t.SubtypeConfig.Contains(subtype));
                    SelectedLibraryEntry = ImplantLibrary.Entries.FirstOrDefault(l => SelectedType != null && l.TypeConfig.Contains(SelectedType));
                    break;
            }
        }

        /// <summary>True when a library is selected, a type of it if it has types, and a subtype of that if it has subtypes.</summary>
        public bool IsSelectionValid()
        {
            var lib = SelectedLibraryEntry;
            if (lib == null)
                return false;
            if (lib.TypeConfig.Count == 0)
                return SelectedType == null && SelectedSubtype == null;
            if (SelectedType == null || !lib.TypeConfig.Contains(SelectedType))
                return false;
            return SelectedType.SubtypeConfig.Count == 0 ? SelectedSubtype == null : SelectedSubtype != null && SelectedType.SubtypeConfig.Contains(SelectedSubtype);
        }

        IEnumerable<ImplantLibraryNode> SelectedChain => new ImplantLibraryNode[] { SelectedLibraryEntry, SelectedType, SelectedSubtype }.Where(n => n != null);

        /// <summary>The first value set, from the subtype up to the library.</summary>
        T Resolve<T>(Func<ImplantLibraryNode, T> value) where T : class => SelectedChain.Reverse().Select(value).FirstOrDefault(v => v != null);
        T? Resolve<T>(Func<ImplantLibraryNode, T?> value) where T : struct => SelectedChain.Reverse().Select(value).FirstOrDefault(v => v.HasValue);

        /// <summary>The keywords of the selection joined by ':'; null without a library.</summary>
        public string CAMDescriptorForSelected => SelectedLibraryEntry == null ? null : string.Join(":", SelectedChain.Select(n => n.Keyword));
        /// <summary>The display texts of the selection with their keywords, e.g. "System A [sysa] : Type 1 [t1]".</summary>
        public string DisplayInformationDescriptorForSelected => string.Join(" : ", SelectedChain.Select(n => $"{n.DisplayInformation} [{n.Keyword}]"));
        /// <summary>The display texts of the selection, e.g. "System A : Type 1".</summary>
        public string DisplayInformationDescriptorForSelectedWithoutKeywords => string.Join(" : ", SelectedChain.Select(n => n.DisplayInformation));

        /// <summary>True (the default) when the selected abutment is made for an interface.</summary>
        public bool SelectedIsWithInterface => Resolve(n => n.IsWithInterface) ?? true;
        /// <summary>Height of the premill abutment blank; NaN if unknown.</summary>
        public double SelectedPremillHeight => Resolve(n => n.PremillHeight) ?? double.NaN;
        public Vec3 SelectedAxisOcclusal => Resolve(n => n.AxisOcclusal) ?? Vec3.NaN;
        public Vec3 SelectedAxisAsymmetric => Resolve(n => n.AxisAsymmetric) ?? Vec3.NaN;
        public Vec3 SelectedPremillAxisAsymmetric => Resolve(n => n.PremillAxisAsymmetric) ?? Vec3.NaN;
        public string SelectedPremillAbutmentColliderFilename => Resolve(n => n.PremillAbutmentColliderFilename);
        /// <summary>True when the selection has a premill abutment collider.</summary>
        public bool SelectedContainsPremill => !string.IsNullOrEmpty(SelectedPremillAbutmentColliderFilename);
        public string SelectedOEMAllowDirectMillingWithoutInterfaceInCAMKeywords => Resolve(n => n.OEMAllowDirectMillingWithoutInterfaceInCAMKeywords);
        /// <summary>The interface geometry file (part JuntionGeometry1), relative to SelectedLibraryEntry.FullDirectoryName.</summary>
        public string SelectedInterfaceFilename => SelectedPartFileName(ToothPartType.JuntionGeometry1);
        /// <summary>The abutment support file (part AbutmentSupport), relative to SelectedLibraryEntry.FullDirectoryName.</summary>
        public string SelectedSupportFilename => SelectedPartFileName(ToothPartType.AbutmentSupport);

        internal string SelectedPartFileName(ToothPartType part) => Resolve(n => n.PartFileNames.TryGetValue(part, out var f) ? f : null);

        /// <summary>
        /// Loads the selection's file for the part (relative to the library directory) into a ToothPart of the scene,
        /// with HashFromFileOnLoad set to the file's SHA-256; FileNotFoundException when the selection has no such file.
        /// </summary>
        public ToothPart LoadImplantPart(Scene scene, ToothPartType partType)
        {
            string relative = SelectedPartFileName(partType);
            if (string.IsNullOrEmpty(relative))
                throw new FileNotFoundException("The implant library selection " + CAMDescriptorForSelected + " has no file for " + partType);
            string fileName = Path.Combine(SelectedLibraryEntry?.FullDirectoryName ?? "", relative);
            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(fileName))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            return new ToothPart(scene, fileName) { PartType = partType, HashFromFileOnLoad = hash };
        }
    }
}
