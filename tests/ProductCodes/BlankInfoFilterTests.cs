/*
 * Checks that BlankInfoHelper.Filter narrows a list of blank library entries by the material,
 * shape, height and colour parsed from a product code. Each entry is a small OBJ written through
 * TestFiles, whose mesh-data header lines carry its material descriptor and height. Two temporary
 * descriptors map those descriptors to product-code ids before any filtering runs.
 */
using System.IO;
using System.Linq;
using DentalNesting.ProductCodeReaders;
using DentalNesting.ProductCodeReaders.Mellenor;
using Xunit;

namespace DentalNesting.Tests.ProductCodes
{
    /// <summary>Narrowing the blank library with what a product code says (BlankInfoHelper.Filter).</summary>
    [Collection("Nesting statics")]
    public class BlankInfoFilterTests
    {
        /// <summary>
        /// The config folder is looked up beside the test assembly, so it has to be present in the
        /// output directory.
        /// </summary>
        static readonly string ConfigFolder = Path.Combine(Path.GetDirectoryName(typeof(BlankInfoFilterTests).Assembly.Location), "config");

        /// <summary>
        /// The descriptor and height go into SubObject_..._0 mesh-data lines, followed by a single
        /// triangle.
        /// </summary>
        static MaterialBlockLibraryEntry Blank(TestFiles files, string name, string type, double height) =>
            new MaterialBlockLibraryEntry(null, files.Write(name + ".obj",
                "#meshdata s SubObject_MaterialDescriptor_0\t" + type + "\n#meshdata d SubObject_MaterialHeight_0\t" + height + "\n" +
                "v 0 0 0\nv 10 0 0\nv 0 10 0\nf 1 2 3\n"), false, null);

        [Fact]
        public void ProductCodeKeepsTheBlanksOfItsMaterialShapeAndHeight()
        {
            // Configure and the static restart run before a Nesting instance is created, because
            // the descriptor provider below is reached through Nesting statics. The Collection
            // attribute keeps this class from running in parallel with other classes in that xUnit
            // collection.
            DentalNestingExample.Program.Configure(ConfigFolder);
            Nesting.InitStaticReStartInitialization();
            using (new Nesting(true))
            using (var files = new TestFiles())
            {
                // ZR-A carries no colour id, while ZR-A2 also requires colour A2. Both map to
                // material ZR and shape A.
                Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(new MaterialBlockTypeDescriptor { MaterialDescriptor = "ZR-A", ProductCodeMaterialId = "ZR", ProductCodeBlankShapeId = "A" });
                Nesting.MaterialBlockTypeProvider.AddTemporaryDescriptor(new MaterialBlockTypeDescriptor { MaterialDescriptor = "ZR-A2", ProductCodeMaterialId = "ZR", ProductCodeBlankShapeId = "A", ProductCodeColorId = "A2" });
                var entries = new[] { Blank(files, "zr14", "ZR-A", 14), Blank(files, "zr20", "ZR-A", 20), Blank(files, "zr14a2", "ZR-A2", 14), Blank(files, "other", "Unknown", 14) };

                // The data part carries H14, MZR, SA and CB1, and only zr14 comes back. zr20
                // differs in height, "other" has an unmapped descriptor, and zr14a2 needs colour
                // A2.
                var info = Parser.Parse(string.Concat(Enumerable.Repeat("ab1c2-", 13)) + "x9z$#H14#MZR#SA#CB1$");
                Assert.Equal(new[] { "zr14.obj" }, BlankInfoHelper.Filter(entries, info, null, null).Select(e => Path.GetFileName(e.FileName)));

                // With colour A2, the colourless ZR-A blank still matches and the A2 blank joins
                // it.
                info.ColorId = "A2";
                Assert.Equal(new[] { "zr14.obj", "zr14a2.obj" }, BlankInfoHelper.Filter(entries, info, null, null).Select(e => Path.GetFileName(e.FileName)));

                // A null BlankInfo returns the very same list instance. An info holding only a
                // product code yields null rather than an empty list.
                Assert.Same(entries, BlankInfoHelper.Filter(entries, null, null, null));
                Assert.Null(BlankInfoHelper.Filter(entries, new BlankInfo { Productcode = "x" }, null, null));
            }
        }
    }
}
