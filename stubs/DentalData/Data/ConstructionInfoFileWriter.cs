// Replacement for the CAD's DentalData.ConstructionInfoFileWriter: reading, finding and writing construction-info files (ConstructionInfoFileXML.ConstuctionInfo as XML).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConstructionInfoFileXML;

namespace DentalData
{
    public static class ConstructionInfoFileWriter
    {
        /// <summary>The two kinds of info files next to saved parts.</summary>
        public enum InfoType
        {
            /// <summary>A .constructionInfo file (the whole case).</summary>
            ConstructionInfo,
            /// <summary>A .partialInfo file (part of a case); read with the same XML form.</summary>
            PartialInfo,
        }

        static string Extension(InfoType type) => type == InfoType.PartialInfo ? ".partialInfo" : ".constructionInfo";

        /// <summary>
        /// Reads an info file. Returns null if it is missing or is not a plain XML construction info (the CAD's encrypted
        /// form is not readable here); with catchExceptions a read error is reported and gives null, else it is thrown.
        /// The result remembers the file in XmlLoaderConstructionInfoFileName.
        /// </summary>
        public static ConstuctionInfo LoadExistingConstructionInfo(string fileName, bool catchExceptions)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                    return null;
                ConstuctionInfo info;
                using (var reader = new StreamReader(fileName))
                    info = (ConstuctionInfo)DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo)).Deserialize(reader);
                if (info != null)
                    info.XmlLoaderConstructionInfoFileName = fileName;
                return info;
            }
            catch (Exception ex) when (catchExceptions)
            {
                DentalConfig.ErrorReporting.HandleException(new Exception("Could not read construction info " + fileName, ex), false);
                return null;
            }
        }

        /// <summary>Writes info as XML to fileName, replacing the file.</summary>
        public static void SaveConstructionInfo(ConstuctionInfo info, string fileName)
        {
            using (var writer = new StreamWriter(fileName, false))
                DentalConfig.ConfigBase.GetXmlSerializer(typeof(ConstuctionInfo)).Serialize(writer, info);
        }

        /// <summary>
        /// Finds the info file of the given type that lists savedFile as a part, and loads it. Tried in this order: the
        /// file already in infoFileName, then the info files in savedFile's folder whose name is contained in savedFile's
        /// name, then the other info files of that folder. infoFileName receives the file found; null if there is none.
        /// </summary>
        public static ConstuctionInfo FindConstructionInfoFileForSavedFile(string savedFile, ref string infoFileName, InfoType type, bool catchExceptions)
        {
            if (string.IsNullOrEmpty(savedFile))
                return null;
            string dir = Path.GetDirectoryName(Path.GetFullPath(savedFile));
            string savedName = Path.GetFileNameWithoutExtension(savedFile);
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(infoFileName))
                candidates.Add(infoFileName);
            if (Directory.Exists(dir))
                candidates.AddRange(Directory.GetFiles(dir)
                    .Where(f => string.Equals(Path.GetExtension(f), Extension(type), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => savedName.IndexOf(Path.GetFileNameWithoutExtension(f), StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
                    .ThenBy(f => f, StringComparer.OrdinalIgnoreCase));
            foreach (string candidate in candidates.Distinct())
            {
                var info = LoadExistingConstructionInfo(candidate, catchExceptions);
                if (info?.FindConstructionFileListEntry(savedFile) != null)
                {
                    infoFileName = candidate;
                    return info;
                }
            }
            return null;
        }
    }
}
