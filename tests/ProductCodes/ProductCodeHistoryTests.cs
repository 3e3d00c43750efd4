/*
 * Drives ProductCodeHistory.Instance against a history file whose path is set in the application
 * settings before use. Adds and replaces are two-step operations: they are begun on the history
 * and finished with Commit or Rollback. While a replace is pending, no other add can begin, and
 * counts can be read through the pending operation.
 */
using System.IO;
using Xunit;

namespace DentalNesting.Tests.ProductCodes
{
    public class ProductCodeHistoryTests
    {
        [Fact]
        public void CountsAddsReplacesAndRollsBackInTheHistoryFile()
        {
            using (var files = new TestFiles())
            {
                // The test does not create the sub folder, yet the first commit still writes the
                // file.
                string file = Path.Combine(files.Dir, "sub", "history.txt");
                DentalData.Config.ApplicationSettings.NestingMaterialBlockProductCodeHistoryFileName = file;
                var history = ProductCodeHistory.Instance;

                // A code never added counts 0, and each begin-and-commit pair adds one.
                Assert.Equal(0u, history.GetProductCodeCount("A").Value);
                for (int i = 0; i < 2; i++)
                {
                    var add = history.BeginAddProductCode("A");
                    Assert.True(add.Success);
                    Assert.True(add.Value.Commit().Success);
                }
                Assert.Equal(2u, history.GetProductCodeCount("A").Value);
                // The first line starts with the code A followed by @@.
                Assert.StartsWith("A@@", File.ReadAllLines(file)[0]);

                var replace = history.BeginReplaceProductCode("B", "A");
                // Read through the pending replace, A still counts 2.
                Assert.Equal(2u, history.GetProductCodeCount("A", replace.Value).Value);
                Assert.False(history.BeginAddProductCode("C").Success);
                Assert.True(replace.Value.Commit().Success);
                // The commit leaves A at zero and gives B a count of one, not two.
                Assert.Equal(0u, history.GetProductCodeCount("A").Value);
                Assert.Equal(1u, history.GetProductCodeCount("B").Value);

                var rolledBack = history.BeginAddProductCode("C").Value;
                // Rollback discards the add, so C stays at 0.
                rolledBack.Rollback();
                Assert.Equal(0u, history.GetProductCodeCount("C").Value);
            }
        }
    }
}
