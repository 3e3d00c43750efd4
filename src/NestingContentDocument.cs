/*
 * Builds a plain-text summary of a nesting that was written to disk and saves it beside that file.
 * WriteNestingDocs checks that a written file name exists, has CreateNestingDocs build the text,
 * and writes it as UTF-8. Any write error is passed to error reporting and turned into a null
 * result. The text has a header, then the blank, then one block per part. AppendIfSet leaves out
 * empty values, and numbers and dates use the invariant culture so the output does not depend on
 * the user's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DentalNesting
{
    /// <summary>
    /// The content documentation of a written nesting (ApplicationSettings.NestingContentDocumentation
    /// = 1): a text file beside the nesting file that lists the blank and every part in it.
    /// </summary>
    public static class NestingContentDocument
    {
        /// <summary>
        /// The documentation file of a nesting file: "&lt;nesting file&gt;.txt".
        /// </summary>
        static string DocumentFileName(string nestingFileName)
        {
            return nestingFileName + ".txt";
        }

        /// <summary>
        /// Writes the documentation of the nesting's last written file. Returns the file name, or
        /// null when the nesting was not written. Errors are reported, not thrown.
        /// </summary>
        public static string WriteNestingDocs(Nesting nesting)
        {
            // The documentation file name is derived from the last written nesting file, so
            // without that name there is nothing to name or describe.
            if (nesting == null || string.IsNullOrEmpty(nesting.NestingWasWrittenFileName))
                return null;
            string fileName = DocumentFileName(nesting.NestingWasWrittenFileName);
            try
            {
                // WriteAllText replaces the text left by an earlier write of the same nesting.
                File.WriteAllText(fileName, CreateNestingDocs(nesting), Encoding.UTF8);
                return fileName;
            }
            catch (Exception ex)
            {
                DentalConfig.ErrorReporting.HandleException(new Exception("WriteNestingDocs failed for " + fileName, ex), false);
                return null;
            }
        }

        static string CreateNestingDocs(Nesting nesting)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Nesting: " + nesting.NestingWasWrittenFileName);
            // The fixed pattern and invariant culture give the same timestamp text on every system
            // locale.
            sb.AppendLine("Written: " + nesting.NestingWasWrittenFileDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            if (nesting.CurrentMachineDescriptor != null)
                sb.AppendLine("Machine: " + nesting.CurrentMachineDescriptor.LongDescriptorName);

            MaterialBlock block = nesting.MaterialBlock;
            if (block != null)
            {
                sb.AppendLine();
                sb.AppendLine("Blank: " + block.MaterialBlockID);
                AppendIfSet(sb, "Material", block.MaterialDescriptor);
                AppendIfSet(sb, "Color", block.MaterialColor);
                AppendIfSet(sb, "Lot", block.MaterialBlockLotNr);
                AppendIfSet(sb, "Label SN", block.MaterialBlockLabelSN);
                AppendIfSet(sb, "Slot", block.MaterialBlockSlotID);
                // "0.##" drops trailing zeros: a height of 20 prints "20 mm", and 18.456 prints
                // "18.46 mm".
                if (!double.IsNaN(block.Height) && block.Height > 0)
                    sb.AppendLine("Height: " + block.Height.ToString("0.##", CultureInfo.InvariantCulture) + " mm");
                // A factor of 1 means unscaled and is left out; 1.0025 prints as "1.0025".
                if (block.ScaleFactorCurrently > 0 && block.ScaleFactorCurrently != 1)
                    sb.AppendLine("Scale factor: " + block.ScaleFactorCurrently.ToString("0.####", CultureInfo.InvariantCulture));
            }

            // Stabilizers, the blank and border dummies are written with the nesting but are not
            // parts. Sorting by the ID given while writing makes the numbering here match the
            // written file.
            List<Reconstruction> parts = nesting.ReconstructionsWhichArePartOfLastWrittenNestingFile
                .Where(r => !(r is Stabilizer) && !(r is MaterialBlock) && !(r is MaterialBlockBorderDummy))
                .OrderBy(r => r._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile)
                .ToList();
            sb.AppendLine();
            sb.AppendLine("Parts: " + parts.Count.ToString(CultureInfo.InvariantCulture));
            foreach (Reconstruction rec in parts)
            {
                sb.AppendLine();
                sb.AppendLine(rec._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile.ToString(CultureInfo.InvariantCulture) + ": " + rec.FileNamesForDisplayInReports);
                AppendIfSet(sb, "Patient", rec.PatientName);
                AppendIfSet(sb, "Practice", rec.PracticeName);
                // Tooth numbers of 0 or below are dropped and repeats are merged, so parts with
                // teeth 21, 11, 11 and 0 give "11, 21".
                List<int> teeth = rec.PartsInLocalCS.Select(p => p.ToothNumber).Where(t => t > 0).Distinct().OrderBy(t => t).ToList();
                if (teeth.Count > 0)
                    sb.AppendLine("Teeth: " + string.Join(", ", teeth.Select(t => t.ToString(CultureInfo.InvariantCulture))));
                List<ConstructionMaterial> materials = rec.MaterialTypesFromProjectFile;
                if (materials != null && materials.Count > 0)
                    sb.AppendLine("Construction material: " + string.Join(", ", materials.Select(m => m.MaterialDisplayName ?? m.MaterialShort).Where(m => !string.IsNullOrEmpty(m))));
                AppendIfSet(sb, "Tooth color", rec.ToothColor);
                sb.AppendLine("Supports: " + rec.Supports.Count.ToString(CultureInfo.InvariantCulture) + (rec.Stabilizer != null ? ", stabilizer" : ""));
                // Comparing with true lets both null and false skip the line.
                if (rec.IsInCNCFile == true)
                    sb.AppendLine("In CNC file: " + rec.IsInCNCFileLastFoundFileDuringRefresh);
                AppendIfSet(sb, "Text", rec.MergedAttachmentsGlobalAdditionalText);
            }
            return sb.ToString();
        }

        static void AppendIfSet(StringBuilder sb, string label, string value)
        {
            // Whitespace-only values count as unset, as do null and empty ones.
            if (!string.IsNullOrWhiteSpace(value))
                sb.AppendLine(label + ": " + value);
        }
    }
}
