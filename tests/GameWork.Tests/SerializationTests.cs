/*
 * Round-trips objects through the XML, binary-disk, text-disk and config serializers and checks
 * that the loaded copies match. XmlRoundTrip and DiskRoundTrip each write to a stream, then read
 * from a fresh stream over the same bytes into a newly built object. The disk path records and
 * writes asset references before the object itself. Cases cover empty arrays, a Vector2, an array
 * with a null entry, a char field, a text file stripped of trailing whitespace, and a network
 * packet reader given a prefilled array.
 */
using System.IO;
using System.Threading.Tasks;
using GameWork.Serialization;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameWork.Tests
{
    /// <summary>
    /// Both arrays start empty rather than null, which the empty-array test relies on.
    /// </summary>
    public class SerializedHolder
    {
        public Vector2 Position;
        public int[] Counts = new int[0];
        public SerializedHolder[] Children = new SerializedHolder[0];
    }

    /// <summary>
    /// Holds only [DiskSerializable] fields and is a struct, so the disk round trip returns a
    /// separate copy.
    /// </summary>
    public struct LetterHolder
    {
        [DiskSerializable] public char Letter;
        [DiskSerializable] public int Number;
    }

    public class SerializationTests
    {
        static SerializedHolder XmlRoundTrip(SerializedHolder holder)
        {
            MemoryStream stream = new MemoryStream();
            // Built with false for writing; the reader below passes true.
            XmlSerializer writer = new XmlSerializer(stream, false);
            writer.Serialize(holder, true);
            writer.Close();

            // ToArray copies the written bytes into a new stream positioned at its start, so
            // reading does not begin at the writer's end position.
            XmlSerializer reader = new XmlSerializer(new MemoryStream(stream.ToArray()), true);
            SerializedHolder loaded = (SerializedHolder)reader.Serialize(new SerializedHolder(), true);
            reader.Close();
            return loaded;
        }

        [Fact]
        public void XmlEmptyArrayMembersRoundTrip()
        {
            SerializedHolder loaded = XmlRoundTrip(new SerializedHolder());

            Assert.Empty(loaded.Counts);
            Assert.Empty(loaded.Children);
        }

        [Fact]
        public void XmlVectorMemberRoundTrip()
        {
            SerializedHolder holder = new SerializedHolder();
            holder.Position = new Vector2(1.5f, -2f);

            Assert.Equal(holder.Position, XmlRoundTrip(holder).Position);
        }

        [Fact]
        public void XmlArrayMemberWithANullEntryRoundTrip()
        {
            SerializedHolder holder = new SerializedHolder();
            // A null entry sits ahead of a real one; the loaded array must keep both slots so
            // index 1 still lines up.
            holder.Children = new SerializedHolder[] { null, new SerializedHolder() };
            holder.Children[1].Position = new Vector2(3f, 4f);

            SerializedHolder[] loaded = XmlRoundTrip(holder).Children;

            Assert.Equal(2, loaded.Length);
            Assert.Equal(holder.Children[1].Position, loaded[1].Position);
        }

        static GraphicsConfig MakeSettings()
        {
            GraphicsConfig settings = new GraphicsConfig();
            settings.ScreenWidth = 1280;
            settings.ScreenHeight = 720;
            settings.FullScreen = false;
            settings.bShowHUD = false;
            settings.TitleSafeZonePercentage = 3.5f;
            settings.Gamma = 1.25f;
            return settings;
        }

        static void AssertSameSettings(GraphicsConfig expected, GraphicsConfig actual)
        {
            Assert.Equal(expected.ScreenWidth, actual.ScreenWidth);
            Assert.Equal(expected.ScreenHeight, actual.ScreenHeight);
            Assert.Equal(expected.FullScreen, actual.FullScreen);
            Assert.Equal(expected.bShowHUD, actual.bShowHUD);
            Assert.Equal(expected.TitleSafeZonePercentage, actual.TitleSafeZonePercentage);
            Assert.Equal(expected.Gamma, actual.Gamma);
        }

        [Fact]
        public void XmlConfigRoundTrip()
        {
            // Fixed name under the temp folder, overwritten on every run.
            string path = Path.Combine(Path.GetTempPath(), "GameWorkTests_Graphics.xml");
            GraphicsConfig settings = MakeSettings();
            ConfigSettings.WriteConfig(settings, path);

            GraphicsConfig loaded = ConfigSettings.LoadConfig<GraphicsConfig>(path);

            Assert.NotNull(loaded);
            // LoadConfig must build a new object rather than hand back the one that was written.
            Assert.NotSame(settings, loaded);
            AssertSameSettings(settings, loaded);
        }

        /// <summary>
        /// Writes in the order record references, write references, serialize, close. It then
        /// reopens the file so reading starts from its beginning and fills a new T. The bool passed
        /// to create is true for the writer and false for the reader.
        /// </summary>
        static T DiskRoundTrip<T>(string path, T saved, System.Func<FileStream, bool, DiskSerializer> create) where T : new()
        {
            using (FileStream file = File.Create(path))
            {
                DiskSerializer writer = create(file, true);
                writer.RecordAssetReferences(saved);
                writer.WriteAssetReferences();
                writer.Serialize(saved, true);
                writer.Close();
            }

            using (FileStream file = File.OpenRead(path))
            {
                DiskSerializer reader = create(file, false);
                // When T is a struct such as LetterHolder, the cast unboxes the returned copy.
                T loaded = (T)reader.Serialize(new T(), true);
                reader.Close();
                return loaded;
            }
        }

        static void DiskRoundTrip(string extension, System.Func<FileStream, bool, DiskSerializer> create)
        {
            GraphicsConfig settings = MakeSettings();
            AssertSameSettings(settings, DiskRoundTrip(Path.Combine(Path.GetTempPath(), "GameWorkTests_Graphics" + extension), settings, create));
        }

        [Fact]
        public void BinaryRoundTrip()
        {
            DiskRoundTrip(".bin", (file, bWrite) => new DiskBinarySerializer(file, bWrite));
        }

        [Fact]
        public void TextRoundTrip()
        {
            DiskRoundTrip(".txt", (file, bWrite) => new DiskTextSerializer(file, bWrite));
        }

        [Fact]
        public void TextCharFieldRoundTrip()
        {
            LetterHolder holder = new LetterHolder();
            holder.Letter = 'q';
            holder.Number = 7;

            LetterHolder loaded = DiskRoundTrip(Path.Combine(Path.GetTempPath(), "GameWorkTests_Letter.txt"), holder, (file, bWrite) => new DiskTextSerializer(file, bWrite));

            Assert.Equal('q', loaded.Letter);
            Assert.Equal(7, loaded.Number);
        }

        [Fact]
        public void TextFileCutAfterItsLastNumberLoads()
        {
            string path = Path.Combine(Path.GetTempPath(), "GameWorkTests_Cut.txt");
            LetterHolder holder = new LetterHolder();
            holder.Letter = 'q';
            holder.Number = 7;
            DiskRoundTrip(path, holder, (file, bWrite) => new DiskTextSerializer(file, bWrite));
            // TrimEnd drops trailing whitespace, so the file ends right after the digits of 7.
            File.WriteAllText(path, File.ReadAllText(path).TrimEnd());

            Task<object> load = Task.Run(() =>
            {
                using (FileStream file = File.OpenRead(path))
                    return new DiskTextSerializer(file, false).Serialize(new LetterHolder(), true);
            });

            // Bounded wait, so a load that never ends fails the test instead of hanging it.
            Assert.True(load.Wait(10000), "loading did not end");
            Assert.Equal(7, ((LetterHolder)load.Result).Number);
        }

        [Fact]
        public void NetworkPacketReaderReadsAnArrayOfTheCountInThePacket()
        {
            // The packet reads as zeros, so it holds an array of count 0.
            int[] read = (int[])new GameWork.NetWork.NetworkPacketReader().Serialize(new int[] { 1, 2, 3 }, false);

            // The result is an array of count 0, not the three-element array passed in.
            Assert.Empty(read);
        }
    }
}
