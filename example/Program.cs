// The host example: it does the host's part around the nesting module, and no more. The module has no start of its
// own; its host (the CAD application) sets the settings and the licence check, creates the Nesting with its scene,
// wires the events it shows, loads a blank from the blank library and imports construction files into the nesting.
// Usage (README, "Start"): DentalNestingExample.exe part.stl [more construction files ...] out.nest
using System;
using System.IO;
using System.Linq;
using DentalData;
using DentalNesting;

namespace DentalNestingExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: DentalNestingExample.exe part.stl [more construction files ...] out.nest");
                return 2;
            }
            string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
            return Run(configDir, args.Take(args.Length - 1).ToArray(), args[args.Length - 1], Console.Out);
        }

        /// <summary>The host's settings that the start reads, and its licence check (the stand-in refuses every feature).</summary>
        public static void Configure(string configDir)
        {
            var settings = Config.ApplicationSettings;
            settings.ConfigDir = Path.GetFullPath(configDir);
            settings.MaterialBlockLibraryDir = Path.Combine(settings.ConfigDir, "blanks");
            settings.NestingConstructionInfoImportAllowed = true;
            settings.NestingScaleFactorDisplayTypes = new[] { (int)NestingScaleFactorDisplayType.ScaleFactor };
            Config.FeatureEnabledCheckDelegate = HostLicenceCheck.IsFeatureEnabled;
        }

        /// <summary>Creates the nesting as the host does, with its scene, and wires the events the host shows.</summary>
        public static Nesting CreateNesting(TextWriter log)
        {
            var nesting = new Nesting(false, new Scene());
            nesting.OnMaterialBlockChanged += (n, blank, old) => log.WriteLine("blank: " + (blank == null ? "none" : blank.MaterialDescriptor + " " + blank.Dimension));
            nesting.CurrentMachineDescriptorChanged += (n, machine) => log.WriteLine("machine: " + machine?.MachineNameGeneric);
            nesting.OnAddReconstruction += (n, rec) => log.WriteLine("part placed: " + Path.GetFileName(rec.FileName));
            nesting.OnRemoveReconstruction += (n, rec) => log.WriteLine("part removed: " + Path.GetFileName(rec.FileName));
            nesting.OnAddedOrRemovedSupport = (n, support, wasRemoved) => log.WriteLine(wasRemoved ? "support removed" : "support added");
            return nesting;
        }

        /// <summary>The start: settings, nesting, blank, the import of each file, writing to outputFile. 0 when written.</summary>
        public static int Run(string configDir, string[] constructionFiles, string outputFile, TextWriter log)
        {
            Configure(configDir);
            Nesting nesting;
            try
            {
                nesting = CreateNesting(log);
            }
            catch (Exception e)
            {
                log.WriteLine("the module did not start: " + e.Message);
                return 1;
            }
            using (nesting)
            {
                LoadBlank(nesting, log);
                foreach (string file in constructionFiles)
                {
                    if (nesting.ImportReconstructionFromFile(Path.GetFullPath(file), true) == null)
                        log.WriteLine("not imported: " + file);
                }
                log.WriteLine("parts: " + nesting.Reconstructions.Count + ", supports: " + nesting.Supports.Count);
                string output = Path.GetFullPath(outputFile);
                try
                {
                    if (nesting.WriteNesting(output))
                    {
                        log.WriteLine("written: " + output);
                        return 0;
                    }
                    log.WriteLine("not written: " + output);
                }
                catch (Exception e)
                {
                    log.WriteLine("not written: " + e.Message);
                }
                return 1;
            }
        }

        /// <summary>Loads the blank library's blank (the first blank file in MaterialBlockLibraryDir) as the host's blank choice does.</summary>
        static void LoadBlank(Nesting nesting, TextWriter log)
        {
            string library = Config.ApplicationSettings.MaterialBlockLibraryDir;
            string file = Directory.GetFiles(library).Where(MaterialBlockLibrary.IsSupportedMaterialBlockFileName).OrderBy(f => f).First();
            var entry = new MaterialBlockLibraryEntry(library, file, false, null);
            if (nesting.LoadMaterialBlock(entry.FileName, entry, true) == null)
                log.WriteLine("blank not loaded: " + Path.GetFileName(file) + " (" + entry.MaterialDescriptor + ")");
        }
    }
}
