// Replacement for the CAD's DentalConfig.Utils.FileUtil: file reading that tolerates writers, file names, clean-up.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DentalConfig.Utils
{
    public static class FileUtil
    {
        /// <summary>Reads a text file even while another program holds it open for writing.</summary>
        public static string ReadAllText(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        public static string[] ReadAllLines(string fileName)
        {
            var lines = new List<string>();
            using (var reader = new StringReader(ReadAllText(fileName)))
                for (string line; (line = reader.ReadLine()) != null;)
                    lines.Add(line);
            return lines.ToArray();
        }

        /// <summary>name with every character that is not allowed in a file name replaced by replacement.</summary>
        public static string MakeValidFileName(string name, char replacement = '_')
        {
            if (name == null)
                return null;
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
        }

        /// <summary>Deletes dir with all files and folders in it, as far as possible; what cannot be deleted stays, without error.</summary>
        public static void RecursivelyTryToDeleteFiles(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;
            foreach (string sub in Directory.GetDirectories(dir))
                RecursivelyTryToDeleteFiles(sub);
            foreach (string file in Directory.GetFiles(dir))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
            try
            {
                Directory.Delete(dir, false);
            }
            catch (IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }
    }
}
