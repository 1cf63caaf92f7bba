/*
 * Tests the pak tool in two ways, through its program entry point and through PakWriter directly,
 * and reads each written pak back with PakFile to check which content files went in. Each test
 * gets a new temporary folder as its working directory, and the constructor fills it with six
 * small files in nested folders. Dispose restores the old directory and removes the folder. Entry
 * names come back with backslash separators, so the expected arrays use backslashes, and the names
 * are sorted ordinally so a test can compare whole arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EasyPak;
using Xunit;

// All tests change the working directory (EasyPak writes easypak.log there), so they share one class and run in turn.
public class EasyPakTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own and never
    /// sees another test's files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "easypak-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Dispose restores this before deleting root, so the working directory is never left inside
    /// the removed folder.
    /// </summary>
    private readonly string oldDir = Directory.GetCurrentDirectory();

    public EasyPakTests()
    {
        Directory.CreateDirectory(root);
        // From here on, the relative paths used by the tests (content, out, easypak.log, paks.cfg)
        // resolve against root.
        Directory.SetCurrentDirectory(root);
        // There are five .xnb files and one .png, with Skip and Sounds folders for the exclusion
        // tests and Tex/Sub for nesting.
        Write("content/top.xnb", "top");
        Write("content/Tex/a.xnb", "aaa");
        Write("content/Tex/a.png", "png");
        Write("content/Tex/Sub/b.xnb", "bb");
        Write("content/Skip/s.xnb", "skip");
        Write("content/Sounds/c.xnb", "c");
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(oldDir);
        Directory.Delete(root, true);
    }

    private void Write(string relativePath, string text)
    {
        string path = Path.Combine(root, relativePath);
        // The parent folders are created first because WriteAllText needs them to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    private static int Main(params string[] args)
    {
        // Calls the tool's entry point by reflection, with args as its single string-array
        // argument, and returns the exit code it gives.
        return (int)typeof(PakWriter).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    private static string[] Names(string pakPath)
    {
        // The ordinal comparer puts uppercase before lowercase, so "Sounds\c.xnb" and "Tex\..."
        // sort ahead of "top.xnb".
        return PakFile.Read(pakPath).Entries.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void CommandLineWritesMatchingFilesAndSkipsUnchangedRebuild()
    {
        // IncludeFilePattern keeps the .xnb and .png names, ExcludeExtensions then drops a.png,
        // and ExcludeFolders drops Skip/s.xnb, which leaves four entries.
        string[] args = { "ContentDir=" + Path.Combine(root, "content"), "OutDir=" + Path.Combine(root, "out"), "PakName=Test.pak",
            @"IncludeFilePattern=\.(xnb|png)$", "ExcludeExtensions=.png", "ExcludeFolders=content/Skip" };
        Assert.Equal(0, Main(args));
        string pak = Path.Combine(root, "out", "Test.pak");
        Assert.Equal(new[] { @"Sounds\c.xnb", @"Tex\Sub\b.xnb", @"Tex\a.xnb", "top.xnb" }, Names(pak));

        // A second run with the same arguments should find the pak current and log that, rather
        // than rewrite it.
        Assert.Equal(0, Main(args));
        Assert.Contains("Test.pak already up to date", File.ReadAllText("easypak.log"));
    }

    [Fact]
    public void AbsoluteOutDirWithSpaceGetsThePak()
    {
        // Checks that an OutDir holding a space arrives intact as one argument; the pattern "."
        // matches every name.
        Assert.Equal(0, Main("ContentDir=" + Path.Combine(root, "content"), "OutDir=" + Path.Combine(root, "out dir"), "PakName=Space.pak", "IncludeFilePattern=."));
        Assert.True(File.Exists(Path.Combine(root, "out dir", "Space.pak")));
    }

    [Fact]
    public void IncludeFoldersMatchNestedFolders()
    {
        var writer = new PakWriter();
        writer.Settings = new PakWriterSettings { ContentDir = "content", OutDir = "out", PakName = "Inc.pak", IncludeFilePattern = ".", IncludeFolders = "Tex/Sub;Sounds" };
        Assert.True(writer.Execute());
        // Tex/a.xnb is left out because it sits in Tex itself, not in the listed nested folder
        // Tex/Sub.
        Assert.Equal(new[] { @"Sounds\c.xnb", @"Tex\Sub\b.xnb" }, Names("out/Inc.pak"));
    }

    [Fact]
    public void ListsWithSpacesOrDoubledSemicolonsGiveTrimmedEntries()
    {
        var writer = new PakWriter();
        // An ExcludeExtensions entry can be a whole file-name ending such as top.xnb, and the
        // empty entries from ";;" and the leading spaces must not change the result.
        writer.Settings = new PakWriterSettings { ContentDir = "content", OutDir = "out", PakName = "Ex.pak", IncludeFilePattern = ".", ExcludeExtensions = "top.xnb; .png;;", ExcludeFolders = "content/Skip;; content/Sounds" };
        Assert.True(writer.Execute());
        Assert.Equal(new[] { @"Tex\Sub\b.xnb", @"Tex\a.xnb" }, Names("out/Ex.pak"));
        // Same include list as the IncludeFolders test but with a space after the semicolon, so
        // the result must match that test.
        writer = new PakWriter();
        writer.Settings = new PakWriterSettings { ContentDir = "content", OutDir = "out", PakName = "Inc.pak", IncludeFilePattern = ".", IncludeFolders = "Tex/Sub; Sounds" };
        Assert.True(writer.Execute());
        Assert.Equal(new[] { @"Sounds\c.xnb", @"Tex\Sub\b.xnb" }, Names("out/Inc.pak"));
    }

    [Fact]
    public void ConfigFileWritesOnePakPerLine()
    {
        // Each config line is a pak name, a comma and a regex over the content-relative path with
        // forward slashes, so A.pak gets the two .xnb files under Tex but not a.png.
        File.WriteAllText("paks.cfg", "A.pak,^Tex/.*xnb$\nB.pak,^Sounds/\n");
        Assert.Equal(0, Main("config=paks.cfg", "ContentDir=content", "OutDir=out"));
        Assert.Equal(new[] { @"Tex\Sub\b.xnb", @"Tex\a.xnb" }, Names("out/A.pak"));
        Assert.Equal(new[] { @"Sounds\c.xnb" }, Names("out/B.pak"));
    }

    [Fact]
    public void BadArgumentIsLoggedAndReturnsMinusOne()
    {
        // A bare word is not a setting, so the run fails with -1 and logs the argument.
        Assert.Equal(-1, Main("foo"));
        Assert.Contains("Invalid parameter: foo", File.ReadAllText("easypak.log"));
    }

    [Fact]
    public void PakReadsBackSameNamesAndBytes()
    {
        Assert.Equal(0, Main("ContentDir=content", "OutDir=out", "PakName=All.pak", "IncludeFilePattern=."));
        PakFile pak = PakFile.Read("out/All.pak");
        // With no exclusions, the pattern "." matches all six files, the .png included.
        Assert.Equal(6, pak.Entries.Count);
        foreach (PakEntry entry in pak)
        {
            // Entry names use backslashes, so they are turned into the local separator to find the
            // source file.
            byte[] expected = File.ReadAllBytes(Path.Combine("content", entry.FileName.Replace('\\', Path.DirectorySeparatorChar)));
            using (var stream = new MemoryStream())
            {
                entry.GetStream().CopyTo(stream);
                Assert.Equal(expected, stream.ToArray());
            }
        }
        // Lookup accepts either separator and returns the same entry object, and an unknown name
        // gives null rather than throwing.
        Assert.Same(pak[@"Tex\Sub\b.xnb"], pak["Tex/Sub/b.xnb"]);
        Assert.Null(pak["missing.xnb"]);
    }
}
