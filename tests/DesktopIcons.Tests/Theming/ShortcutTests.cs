/*
 * Checks how .url files and desktop entries are read and written. UrlFile.Read and Set must touch
 * only the [InternetShortcut] section. Set must remove keys given as null, match keys without
 * regard to case, keep the file's encoding and create the section when it is missing.
 * DesktopItem.Read must sort icons into folders, files, web shortcuts and shell items and fill in
 * their details.
 */
using System.Globalization;
using System.Text;
using DesktopIcons.Core;
using DesktopIcons.Theming;

namespace DesktopIcons.Tests.Theming;

public class ShortcutTests
{
    /// <summary>
    /// [InternetShortcut] sits between two other sections. The IconFile under [Other] must survive
    /// every write.
    /// </summary>
    const string Url = "[DEFAULT]\r\nBASEURL=https://en.wikipedia.org/\r\n[InternetShortcut]\r\nURL=https://en.wikipedia.org/\r\nIconIndex=1\r\n[Other]\r\nIconFile=keep\r\n";

    [Fact]
    public void UrlFile_ReadsAndSetsOnlyItsSection()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, Url);
            // Reading finds "URL" through the key "url", so lookup ignores case.
            Assert.Equal("https://en.wikipedia.org/", UrlFile.Read(file)["url"]);

            UrlFile.Set(file, new() { ["IconFile"] = @"C:\icons\w.ico", ["IconIndex"] = "0" });
            var e = UrlFile.Read(file);
            Assert.Equal(@"C:\icons\w.ico", e["IconFile"]);
            Assert.Equal("0", e["IconIndex"]);

            // Null values delete keys, matched here in lower case. The result equals the original
            // with only the IconIndex line gone, so the other sections and the CRLF line endings
            // come back byte for byte.
            UrlFile.Set(file, new() { ["IconFile"] = null, ["iconindex"] = null });
            Assert.Equal(Url.Replace("IconIndex=1\r\n", ""), File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("utf-16")]
    [InlineData("utf-8-bom")]
    [InlineData("ansi")]
    public void UrlFile_Set_KeepsTheFileEncoding_AndAddsAMissingSection(string kind)
    {
        // The culture is pinned to en-US for the test and restored in finally.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        // Registering the code pages provider makes code page 1252 available to
        // Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Without a mark, Windows' profile APIs read the ANSI code page: 1252 here, so é is one byte.
        var encoding = kind switch { "utf-16" => Encoding.Unicode, "utf-8-bom" => new UTF8Encoding(true), _ => Encoding.GetEncoding(1252) };
        var file = Path.GetTempFileName();
        try
        {
            // The file starts without an [InternetShortcut] section.
            File.WriteAllText(file, "[Other]\r\nx=y\r\n", encoding);
            UrlFile.Set(file, new() { ["IconFile"] = @"C:\Users\José\w.ico" });
            // The missing section is added at the top, ahead of [Other].
            var expected = "[InternetShortcut]\r\nIconFile=C:\\Users\\José\\w.ico\r\n[Other]\r\nx=y\r\n";
            // The bytes must be the original encoding's preamble followed by the text in that
            // encoding. That is a BOM for UTF-16 and UTF-8-with-BOM, and nothing for ANSI.
            Assert.Equal([.. encoding.GetPreamble(), .. encoding.GetBytes(expected)], File.ReadAllBytes(file));
            if (kind == "ansi") Assert.Contains((byte)0xE9, File.ReadAllBytes(file));
            Assert.Equal(@"C:\Users\José\w.ico", UrlFile.Read(file)["IconFile"]);
        }
        finally { File.Delete(file); CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void DesktopItem_Read_TellsFoldersFilesWebShortcutsAndShellItemsApart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // A directory named "Tools.lnk" must still read as a folder, so the kind follows the
            // file system rather than the extension.
            var folder = Directory.CreateDirectory(Path.Combine(dir, "Tools.lnk")).FullName;
            var file = Path.Combine(dir, "notes.txt");
            File.WriteAllText(file, "hi");
            var url = Path.Combine(dir, "Wiki.url");
            File.WriteAllText(url, "[InternetShortcut]\r\nURL=https://en.wikipedia.org/wiki/X\r\nIconFile=C:\\i.ico\r\nIconIndex=two\r\n");
            DesktopIcon Icon(string path) => new(Path.GetFileName(path), path, 0, 0);

            // A missing "gone.lnk" reads as a plain file. The "::" path keeps only its braced
            // CLSID and drops the "\Sub" tail.
            var items = DesktopItem.Read([Icon(folder), Icon(file), Icon(url),
                Icon(@"::{645FF040-5081-101B-9F08-00AA002F954E}\Sub"), Icon(Path.Combine(dir, "gone.lnk"))]);

            Assert.Equal([ItemKind.Folder, ItemKind.File, ItemKind.WebShortcut, ItemKind.SystemItem, ItemKind.File],
                items.Select(i => i.Kind));
            Assert.Equal(folder, items[0].FilePath);
            Assert.Equal(file, items[1].Target);
            Assert.Equal("https://en.wikipedia.org/wiki/X", items[2].Url);
            // The unparsable IconIndex "two" falls back to 0.
            Assert.Equal((@"C:\i.ico", 0), (items[2].IconFile, items[2].IconIndex));
            // Candidates include "wikipedia", which comes from the URL's host.
            Assert.Contains("wikipedia", items[2].Candidates());
            Assert.Equal("{645FF040-5081-101B-9F08-00AA002F954E}", items[3].Clsid);
            Assert.All(items, i => Assert.False(i.Shared));
        }
        finally { Directory.Delete(dir, true); }
    }
}
