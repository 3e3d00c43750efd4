using System;
using System.IO;

namespace DentalNesting.Tests
{
    /// <summary>A fresh temporary folder for one test's input files.</summary>
    public sealed class TestFiles : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "dn-tests-" + Guid.NewGuid().ToString("N"));

        public TestFiles() { Directory.CreateDirectory(Dir); }

        public string Write(string name, string content)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A job folder inside Dir.</summary>
        public string Folder(string name)
        {
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes content at folder + '\' + name, the path the readers build (they are Windows code). Under
        /// Mono on Linux that path names a file beside folder, so for a folder from <see cref="Folder"/> it
        /// stays in Dir and goes with it.
        /// </summary>
        public static string WriteJoined(string folder, string name, string content)
        {
            string path = folder + "\\" + name;
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
