/*
 * Saves a small test arena with the serializer sequence the editor uses, then loads it back
 * through ArenaSaveLoad.LoadArena, once for each file format. The extension chooses the format:
 * .inv gives the binary serializer and .txt gives the text one. The checks cover the arena name, a
 * property and the single spawn point.
 */
using System.IO;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Xunit;

namespace Inversion2D.Tests
{
    public class ArenaSaveLoadTests
    {
        // Writes the arena the way the editor's SaveArena does (Inversion2DEditor's Editor.cs).
        static void Save(Arena arena, string filename)
        {
            using (FileStream file = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                DiskSerializer serializer = null;
                // Only the .inv and .txt extensions are handled, and the theory below uses just
                // those two.
                if (filename.EndsWith(".inv"))
                    serializer = new DiskBinarySerializer(file, true);
                else if (filename.EndsWith(".txt"))
                    serializer = new DiskTextSerializer(file, true);
                serializer.RecordAssetReferences(arena);
                serializer.WriteAssetReferences();
                serializer.Serialize(arena, true);
                serializer.Close();
            }
        }

        [Theory]
        [InlineData(".inv")]
        [InlineData(".txt")]
        public void AnArenaWrittenByTheEditorLoadsBack(string extension)
        {
            // A fighter layer of 200 and one spawn point at (3, 4) give the load something
            // specific to check.
            var tw = new TestWorld();
            tw.Arena.Properties.FighterLayer = 200;
            tw.AddSpawnPoint(new Vector2(3, 4), ESpawnPointTeam.RedTeam, ESpawnPointSupportedType.PlayerFighter);
            string filename = Path.Combine(Path.GetTempPath(), "Inversion2DTestArena" + extension);
            Save(tw.Arena, filename);

            Arena loaded = ArenaSaveLoad.LoadArena(filename, false);

            // The expected name is the file name without its folder and extension.
            Assert.Equal("Inversion2DTestArena", loaded.Name);
            Assert.Equal(200u, loaded.Properties.FighterLayer);
            // Data can hold null slots, so Single with a non-null filter checks that there is
            // exactly one real spawn point and returns it.
            Assert.Equal(new Vector2(3, 4), Assert.Single(loaded.SpawnPoints.Data, sp => sp != null).Location);
            File.Delete(filename);
        }
    }
}
