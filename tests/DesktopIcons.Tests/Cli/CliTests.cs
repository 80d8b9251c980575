/*
 * Drives the deskicons command. Most tests call Program.Run in process with a StringWriter
 * catching its output, and the download test starts the built assembly as a child process with its
 * own environment. Each test instance gets a fresh scratch folder, deleted with everything in it
 * on Dispose. Exit code 0 means done, 1 a failed run and 2 a bad command line.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using DesktopIcons.Cli;
using DesktopIcons.Stubs;
using DesktopIcons.Vision;
using OpenCvSharp;

namespace DesktopIcons.Tests.Cli;

/// <summary>The `deskicons` command, run as a user runs it: its own entry point, or the built program.</summary>
public sealed class CliTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("deskicons-cli").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Returns the exit code with everything the command wrote.
    /// </summary>
    static async Task<(int Code, string Text)> Run(params string[] args)
    {
        var output = new StringWriter();
        var code = await Program.Run(args, output);
        return (code, output.ToString());
    }

    [Theory]
    [InlineData(null, "Auto")]
    [InlineData("HALO", "Halo")]
    public async Task PreviewWritesBothPicturesAndAccountsForEveryIcon(string? style, string label)
    {
        // A sky, a level shelf across it and a round subject in the middle.
        var picture = Path.Combine(_dir, "wall.png");
        // Mat takes rows first, so this picture is 960 wide by 540 high; the outputs are still
        // checked at 1920 by 1080.
        using (var img = new Mat(540, 960, MatType.CV_8UC3, new Scalar(200, 170, 120)))
        {
            Cv2.Rectangle(img, new Rect(0, 380, 960, 14), new Scalar(30, 60, 90), -1);
            Cv2.Circle(img, new Point(480, 220), 110, new Scalar(40, 40, 220), -1);
            Cv2.ImWrite(picture, img);
        }
        var icons = Path.Combine(_dir, "icons");
        Directory.CreateDirectory(Path.Combine(icons, "Projects"));
        Directory.CreateDirectory(Path.Combine(icons, "Photos"));
        // Two folders and three empty files make the five icons the summary must account for.
        foreach (var f in new[] { "notes.txt", "Browser.lnk", "report.pdf" }) File.WriteAllText(Path.Combine(icons, f), "");
        var outFolder = Path.Combine(_dir, "out");

        // Without a style argument the summary is labelled Auto; "HALO" is matched to Halo
        // regardless of case.
        var (code, text) = await Run(style is null ? ["preview", picture, icons, outFolder] : ["preview", picture, icons, outFolder, style]);

        Assert.Equal(0, code);
        foreach (var name in new[] { "analysis.png", "plan.png" })
        {
            using var written = Cv2.ImRead(Path.Combine(outFolder, name));
            Assert.Equal(new Size(1920, 1080), written.Size());
        }
        var counts = Regex.Match(text, $@"^{label}: (\d+) of 5 icons placed, (\d+) unplaced, \d+ covering the subject", RegexOptions.Multiline);
        Assert.True(counts.Success, text);
        // Placed plus unplaced must come to all 5 icons.
        Assert.Equal(5, int.Parse(counts.Groups[1].Value) + int.Parse(counts.Groups[2].Value));
    }

    [Fact]
    public async Task DownloadReportsWhyTheModelWasNotInstalled()
    {
        // The stand-in serves a file far shorter than the pinned size, so the download must fail
        // and say so. The built program runs in its own process, so the web root and the store
        // (XDG_DATA_HOME, which .NET only honours when it exists) are set for it alone.
        var web = Path.Combine(_dir, "web");
        Directory.CreateDirectory(Path.Combine(web, "Acly", "MobileSAM"));
        // The file holds five bytes, which the error below reports as "got 5 bytes".
        File.WriteAllText(Path.Combine(web, "Acly", "MobileSAM", "mobile_sam_image_encoder.onnx"), "short");
        using var server = WebStandIn.Start(web);
        var data = Directory.CreateDirectory(Path.Combine(_dir, "data")).FullName;
        // DOTNET_HOST_PATH names the dotnet host when set; otherwise dotnet is looked up on the
        // path.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [typeof(Program).Assembly.Location, "models", "download", "MobileSAM"]) { RedirectStandardOutput = true };
        start.Environment["DESKICONS_WEB_ROOT"] = server.Root;
        start.Environment["XDG_DATA_HOME"] = data;

        using var run = Process.Start(start)!;
        var text = await run.StandardOutput.ReadToEndAsync();
        await run.WaitForExitAsync();

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("mobile_sam_image_encoder.onnx:", text);
        Assert.Contains("MobileSAM: not installed: mobile_sam_image_encoder.onnx: got 5 bytes", text);
        // The failed download leaves no file behind in the store.
        Assert.Empty(Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task UnknownModelListsTheIds()
    {
        var (code, text) = await Run("models", "download", "nosuchmodel");

        Assert.Equal(2, code);
        Assert.All(ModelCatalog.All, m => Assert.Contains(m.Id, text));
    }

    /// <summary>
    /// Too few arguments give usage and 2, an unknown style lists the styles, a number is not taken
    /// as a style, and a missing picture is a failed run (1) that names the file.
    /// </summary>
    [Theory]
    [InlineData(2, "usage:")]
    [InlineData(2, "usage:", "models", "download")]
    [InlineData(2, "usage:", "preview", "wall.png", "icons")]
    [InlineData(2, "Styles: Auto, Orbit, Halo, Spiral, Starfield, Wave", "preview", "wall.png", ".", "out", "sideways")]
    [InlineData(2, "No style '3'", "preview", "wall.png", ".", "out", "3")]
    [InlineData(1, "missing.png", "preview", "missing.png", ".", "out")]
    public async Task RejectsWhatItCannotDo(int expected, string says, params string[] args)
    {
        var (code, text) = await Run(args);

        Assert.Equal(expected, code);
        Assert.Contains(says, text);
    }
}
