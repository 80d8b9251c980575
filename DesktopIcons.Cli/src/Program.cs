using DesktopIcons.Analysis;
using DesktopIcons.Vision;
using OpenCvSharp;

namespace DesktopIcons.Cli;

/// <summary>
/// The `deskicons` command: installs the local AI models the editor asks for ("deskicons models
/// download all"), and previews the analysis and plan of a picture without a desktop, so a
/// wallpaper can be judged on any machine.
/// </summary>
static class Program
{
    const string Usage = """
        usage:
          deskicons models download all|<id>
          deskicons preview <picture> <icons-folder> <out-folder> [<style>]
        """;

    static Task<int> Main(string[] args) => Run(args, Console.Out);

    /// <summary>Everything is printed to <paramref name="output"/>, so a test reads what a user
    /// would see. Returns the exit code: 0 done, 1 failed, 2 not understood.</summary>
    internal static async Task<int> Run(string[] args, TextWriter output)
    {
        switch (args)
        {
            case ["models", "download", var id]:
                return await DownloadAsync(id, output);
            case ["preview", var picture, var icons, var outFolder, .. var style] when style.Length <= 1:
                // Parsed by name only, so a number is not taken for a style.
                var name = style.FirstOrDefault() ?? nameof(LayoutStyle.Auto);
                if (Enum.GetNames<LayoutStyle>().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) is not { } found)
                {
                    output.WriteLine($"No style '{name}'. Styles: {string.Join(", ", Enum.GetNames<LayoutStyle>())}");
                    return 2;
                }
                // A missing or unreadable picture or folder is told in one line, not a stack trace.
                try { return Preview(picture, icons, outFolder, Enum.Parse<LayoutStyle>(found), output); }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    output.WriteLine(e.Message);
                    return 1;
                }
            default:
                output.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>Installs into the store the editor reads, one model after another; a failed model
    /// does not stop the rest, but fails the command.</summary>
    static async Task<int> DownloadAsync(string id, TextWriter output)
    {
        ModelInfo[] models;
        if (id.Equals("all", StringComparison.OrdinalIgnoreCase)) models = ModelCatalog.All;
        else if (ModelCatalog.Find(id) is { } model) models = [model];
        else
        {
            output.WriteLine($"No model '{id}'. Ids: all, {string.Join(", ", ModelCatalog.All.Select(m => m.Id))}");
            return 2;
        }

        var store = new ModelStore(null);
        var failed = 0;
        foreach (var m in models)
        {
            var folder = Path.Combine(store.Root, m.Id);
            if (store.IsInstalled(m)) { output.WriteLine($"{m.Name}: already installed in {folder}"); continue; }
            output.WriteLine($"{m.Name} ({m.TotalSize / 1e6:F0} MB, {m.License}): {m.Purpose}");
            // Whatever stopped it is the reason the user is told; ModelStore leaves no partial file.
            try
            {
                await store.DownloadAsync(m, new Lines(output));
                output.WriteLine($"{m.Name}: installed in {folder}");
            }
            catch (Exception e)
            {
                output.WriteLine($"{m.Name}: not installed: {e.Message}");
                failed++;
            }
        }
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Analyses and plans as the editor's demo mode does, on the screen the editor assumes
    /// when none is known, and writes what it found and where the icons would go.</summary>
    static int Preview(string picture, string iconsFolder, string outFolder, LayoutStyle style, TextWriter output)
    {
        // 1920x1080 is assumed when no screen is known; with no taskbar known, the work area is
        // the whole screen.
        var screen = new Size(1920, 1080);
        var metrics = IconMetrics.Default;
        var icons = DemoDesktop.IconsIn(iconsFolder, metrics);
        using var vision = new LocalVisionModels(null);
        using var image = WallpaperSource.Load(picture);
        using var scene = WallpaperAnalyzer.Analyze(image, WallpaperFit.Fill, screen, new Rect(0, 0, screen.Width, screen.Height),
            metrics, new AnalyzerOptions { Vision = vision.HasAny ? vision : null });
        var plan = LayoutPlanner.Plan(scene, icons, new PlannerOptions { Style = style });

        Directory.CreateDirectory(outFolder);
        using (var analysis = PreviewRenderer.RenderAnalysis(scene))
            File.WriteAllBytes(Path.Combine(outFolder, "analysis.png"), analysis.ImEncode(".png"));
        using (var planned = PreviewRenderer.RenderPlan(scene, plan))
            File.WriteAllBytes(Path.Combine(outFolder, "plan.png"), planned.ImEncode(".png"));

        output.WriteLine($"{LayoutStyles.Label(plan.Style)}: {plan.Placements.Count} of {icons.Count} icons placed, " +
            $"{plan.Unplaced.Count} unplaced, {plan.CoveringSubject} covering the subject");
        // The same notes the editor lists under the picture.
        output.WriteLine(vision.HasAny ? vision.Describe() : "No AI models installed (deskicons models download all).");
        foreach (var note in scene.Notes.Concat(vision.Errors.Select(e => "Problem: " + e)))
            output.WriteLine(note);
        output.WriteLine($"Wrote analysis.png and plan.png in {Path.GetFullPath(outFolder)}");
        return 0;
    }

    /// <summary>A line per tenth of each file. Written at once, unlike Progress&lt;T&gt;, which posts
    /// to the pool, so no line lands out of order or after the outcome.</summary>
    sealed class Lines(TextWriter output) : IProgress<(string File, long Done, long Total)>
    {
        string? _file;
        long _tenth;

        public void Report((string File, long Done, long Total) p)
        {
            var tenth = p.Total > 0 ? p.Done * 10 / p.Total : 10;
            if (p.File == _file && tenth == _tenth) return;
            (_file, _tenth) = (p.File, tenth);
            output.WriteLine($"  {p.File}: {p.Done / 1e6:F1} of {p.Total / 1e6:F1} MB");
        }
    }
}
