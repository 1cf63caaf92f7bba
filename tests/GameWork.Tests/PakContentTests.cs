/*
 * Checks that a text file packed into an archive can be opened through the game's data-path lookup
 * once that archive is loaded, even though no loose copy exists under the data folder. The game
 * path is first pointed at test data. A pak is then built from a temporary source tree, and the
 * test loads it and reads the file back through the same full data path.
 */
using System.IO;
using Xunit;

namespace GameWork.Tests
{
    public class PakContentTests
    {
        [Fact]
        public void DataFileIsServedFromALoadedPak()
        {
            TestData.UseAsGamePath();
            string workDir = Path.Combine(Path.GetTempPath(), "GameWorkTests_Pak");
            string sourceDir = Path.Combine(workDir, "Source");
            Directory.CreateDirectory(Path.Combine(sourceDir, "Text"));
            File.WriteAllText(Path.Combine(sourceDir, "Text", "PakGreeting.txt"), "hello from the pak");

            string pakPath = Path.Combine(workDir, "Text.pak");
            EasyPak.PakFile pak = new EasyPak.PakFile(pakPath, sourceDir);
            // The entry name uses the Text subfolder and backslash separator of the tree created
            // under sourceDir above.
            pak.AddFile("Text\\PakGreeting.txt");
            pak.Save();

            // The file exists only inside the pak, not under Data/.
            string dataFile = Path.Combine(Path.Combine(FileHelpers.GetGameDataPath(), "Text"), "PakGreeting.txt");
            Assert.False(File.Exists(dataFile));

            // The archive is loaded only after Save has written it to pakPath, and the path opened
            // is the one just asserted missing on disk, so the contents can only come from the
            // pak.
            FileHelpers.LoadArchive(pakPath);
            using (StreamReader reader = new StreamReader(FileHelpers.OpenDataFile(dataFile)))
            {
                Assert.Equal("hello from the pak", reader.ReadToEnd());
            }
        }
    }
}
