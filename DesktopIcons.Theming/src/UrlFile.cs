using System.Globalization;
using System.Text;

namespace DesktopIcons.Theming;

/// <summary>
/// Internet shortcuts (.url): small INI files whose [InternetShortcut] section holds the URL and
/// the icon location. Only that section is read or changed; every other line is written back as
/// it was, in the file's own encoding.
/// </summary>
public static class UrlFile
{
    private const string Section = "[InternetShortcut]";

    static UrlFile() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>How the profile APIs take a file without a byte order mark: in the ANSI code page.</summary>
    private static Encoding Ansi => Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);

    /// <summary>The [InternetShortcut] keys and values; key names ignore case, as Windows' do.</summary>
    public static Dictionary<string, string> Read(string path)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inSection = false;
        foreach (var line in File.ReadAllLines(path, Ansi))
        {
            var t = line.Trim();
            if (t.StartsWith('[')) { inSection = t.Equals(Section, StringComparison.OrdinalIgnoreCase); continue; }
            var eq = t.IndexOf('=');
            // The first occurrence of a key wins, as it does for GetPrivateProfileString.
            if (inSection && eq > 0) values.TryAdd(t[..eq].Trim(), t[(eq + 1)..].Trim());
        }
        return values;
    }

    /// <summary>Sets each key in [InternetShortcut]; a null value removes the key.</summary>
    public static void Set(string path, Dictionary<string, string?> values)
    {
        Encoding encoding;
        List<string> lines;
        // Without a byte order mark the file is taken in the ANSI code page and written back so, as the
        // profile APIs read it: a mark the file didn't have would hide its first section from them.
        using (var reader = new StreamReader(path, Ansi, detectEncodingFromByteOrderMarks: true))
        {
            lines = reader.ReadToEnd().Split(["\r\n", "\n"], StringSplitOptions.None).ToList();
            encoding = reader.CurrentEncoding;
        }
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        var start = lines.FindIndex(l => l.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
        if (start < 0) { lines.Insert(0, Section); start = 0; }
        var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;

        foreach (var (key, value) in values)
        {
            var at = lines.FindIndex(start + 1, end - start - 1, l =>
                l.Split('=', 2) is [var k, _] && k.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
            if (value is null)
            {
                if (at >= 0) { lines.RemoveAt(at); end--; }
            }
            else if (at >= 0) lines[at] = key + "=" + value;
            else lines.Insert(end++, key + "=" + value);
        }
        // .url files are read by the profile APIs, which expect Windows line ends.
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", encoding);
    }
}
