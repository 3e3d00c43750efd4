namespace DentalNesting.InterOp.calvezaInterop3
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// calvezaInterop3 writer that calculates all reconstructions of a nesting in one start of the
    /// calculator: the parts written into the "Reco_n" folders are collected into one part
    /// definition in the job folder (project "AllNC"), so the calculator writes one NC program for
    /// all of them.
    /// </summary>
    public class NestingToInterop3MultiPart : NestingToInterop3
    {
        /// <summary>
        /// Project name of the combined calculation; the calculator names its output after it.
        /// </summary>
        private const string MultiPartProjectName = "AllNC";

        /// <summary>
        /// Combines the parts of all written reconstructions into "partdef.xml" in mainDirectory.
        /// The file names of each part, written relative to its own folder, are prefixed with that
        /// folder's name. The calculator is told to put all parts into one NC program.
        /// </summary>
        protected override List<CalculationUnit> CombineCalculationUnits(string mainDirectory, List<CalculationUnit> writtenPerReconstruction)
        {
            if (writtenPerReconstruction == null || writtenPerReconstruction.Count == 0)
            {
                return writtenPerReconstruction;
            }

            var combined = new CalculationUnit()
            {
                WorkingDirectory = mainDirectory,
                PartDefFileName = Path.Combine(mainDirectory, "partdef.xml"),
                ProjectName = MultiPartProjectName,
            };
            PartDef first = writtenPerReconstruction[0].PartDef;
            combined.PartDef = new PartDef()
            {
                ProjectName = MultiPartProjectName,
                BlankInformation = first.BlankInformation,
                NestingMaterialBlockFileName = first.NestingMaterialBlockFileName,
                NestingMachineNameInterop = first.NestingMachineNameInterop,
                NestingMachineNameGeneric = first.NestingMachineNameGeneric,
                NestingMachineNameForDisplay = first.NestingMachineNameForDisplay,
                NestingMachineNameTranslated = first.NestingMachineNameTranslated,
                NestingCAMProviderName = first.NestingCAMProviderName,
            };

            foreach (CalculationUnit unit in writtenPerReconstruction)
            {
                string folder = Path.GetFileName(unit.WorkingDirectory.TrimEnd('\\', '/'));
                foreach (Part part in unit.PartDef.Parts)
                {
                    RebasePart(part, folder);
                    part.ProjectName = MultiPartProjectName;
                    combined.PartDef.Parts.Add(part);
                }
                combined.RecoIndices.AddRange(unit.RecoIndices);
            }

            KillAllChildProcesses_AddWatchFolder(mainDirectory);
            try
            {
                combined.PartDef.WriteToFile(combined.PartDefFileName);
            }
            catch (Exception ex)
            {
                throw new RunCNCCalculationException("WriteReconstruction failed for " + combined.PartDefFileName, ex);
            }

            string args = _InteropArgs ?? "";
            if (!args.ToLowerInvariant().Contains("variable:multiplenc"))
            {
                combined.AdditionalArguments = " -variable:MultipleNC=3";
            }

            SendLogMessage("Combined " + combined.PartDef.Parts.Count + " parts into " + combined.PartDefFileName);
            return new List<CalculationUnit>() { combined };
        }

        /// <summary>
        /// Prefixes every relative file name of the part with its folder.
        /// </summary>
        private static void RebasePart(Part part, string folder)
        {
            part.curve = Rebase(part.curve, folder);
            if (part.coping != null)
            {
                part.coping.Name = Rebase(part.coping.Name, folder);
            }
            part.stabilizer = Rebase(part.stabilizer, folder);
            part.blank = Rebase(part.blank, folder);
            part.blank_collcheck = Rebase(part.blank_collcheck, folder);
            part.connector_collcheck = Rebase(part.connector_collcheck, folder);
            part.cap_top = Rebase(part.cap_top, folder);
            part.cap_middle = Rebase(part.cap_middle, folder);
            part.cap_middle_angulated_bend = Rebase(part.cap_middle_angulated_bend, folder);
            part.cap_bottom = Rebase(part.cap_bottom, folder);
            part.cap_preparation = Rebase(part.cap_preparation, folder);
            part.FixtureGeometry = Rebase(part.FixtureGeometry, folder);
            part.ColliderGeometry = Rebase(part.ColliderGeometry, folder);
            part.cover_prefab_teeth = Rebase(part.cover_prefab_teeth, folder);
            part.UseOpenClampArea_SurfaceAreaMeshFileName = Rebase(part.UseOpenClampArea_SurfaceAreaMeshFileName, folder);
            if (part.SimulateToSTL != null)
            {
                part.SimulateToSTL.stl_file = Rebase(part.SimulateToSTL.stl_file, folder);
                part.SimulateToSTL.input_stl_file = Rebase(part.SimulateToSTL.input_stl_file, folder);
            }
            foreach (PinDef pin in part.pins)
            {
                pin.Name = Rebase(pin.Name, folder);
                pin.PinFileName = Rebase(pin.PinFileName, folder);
            }
            foreach (PinDef pin in part.pinstrimToSurface)
            {
                pin.Name = Rebase(pin.Name, folder);
                pin.PinFileName = Rebase(pin.PinFileName, folder);
            }
            foreach (DropDef drop in part.drops)
            {
                drop.Name = Rebase(drop.Name, folder);
            }
        }

        private static string Rebase(string fileName, string folder)
        {
            if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName))
            {
                return fileName;
            }
            return folder + "\\" + fileName;
        }
    }
}
