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

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
