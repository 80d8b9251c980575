using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DesktopIcons.Theming;

/// <summary>The shared-desktop lane: alternate icons for the shortcuts every
/// account sees.
///
/// Writing the shared desktop needs administrator rights. When the current
/// process is not elevated, this app is relaunched once through the "runas"
/// verb and handed a JSON job file in a folder under the common application
/// data. The elevated process applies the changes and writes a result file
/// beside the job, which is read back the moment it exits. That means one UAC
/// prompt for any number of icons.
///
/// Only shortcuts sitting directly on the shared Desktop qualify, and every
/// write goes through ShellLink.SetIcon.</summary>
public static class SharedShortcuts
{
    /// <summary>Marks an invocation as the elevated worker: the next argument
    /// is the path of the job file.</summary>
    public const string Argument = "--shared-icons";

    /// <summary>The folder for the job and result files. Each invocation uses
    /// its own pair, so concurrent runs cannot trample each other.</summary>
    public static string IconRoot => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
        "DesktopIcons", "icons");

    /// <summary>C:\Users\Public\Desktop, resolved through the shell rather than
    /// guessed.</summary>
    public static string PublicDesktop => System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.CommonDesktopDirectory);

    public sealed record Change(string Link, string IconFile, int IconIndex);

    public sealed record Outcome(List<string> Done, List<(string Path, string Reason)> Failed,
        bool Declined);

    private sealed record Failure(string Link, string Reason);

    private sealed record Result(List<string> Done, List<Failure> Failed);

    /// <summary>Applies every change to shared shortcuts, elevating once when
    /// needed. Links that are not shortcuts on the shared desktop are reported
    /// as failures and left untouched.</summary>
    public static Outcome Run(IReadOnlyList<Change> changes)
    {
        // An empty list returns before any file is written or any prompt is shown.
        if (changes.Count == 0) return new Outcome([], [], false);
        // An already elevated process applies the changes in-process, with no job file and no
        // second process.
        if (IconApplier.IsElevated) return Execute(changes);

        Directory.CreateDirectory(IconRoot);
        // The "N" format gives a 32-character hex name with no dashes, so each run gets its own
        // job file.
        var job = System.IO.Path.Combine(IconRoot, $"job-{System.Guid.NewGuid():N}.json");
        File.WriteAllText(job, JsonSerializer.Serialize(changes));

        try
        {
            // Verb "runas" only takes effect with UseShellExecute set to true. The worker is this
            // same executable, started with Argument and the quoted job path.
            using var process = Process.Start(new ProcessStartInfo(System.Environment.ProcessPath!,
                $"{Argument} \"{job}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // The parent reads only the result file, never the exit code, so codes 1 and 2 both
            // end up in the missing-result branch below.
            process.WaitForExit();

            var result = job + ".result";
            // A missing result means the worker rejected the path or threw before writing, so
            // every change is reported as failed.
            if (!File.Exists(result))
            {
                return new Outcome([], changes.Select(c => (c.Link, "the administrator step did not finish")).ToList(), false);
            }

            var report = JsonSerializer.Deserialize<Result>(File.ReadAllText(result))!;
            File.Delete(result);
            return new Outcome(report.Done, report.Failed.Select(f => (f.Link, f.Reason)).ToList(), false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The UAC prompt was declined; nothing was written.
            return new Outcome([], changes.Select(c => (c.Link, "administrator prompt was declined")).ToList(), true);
        }
        finally
        {
            // The job is removed on every path. An IOException here is swallowed so that it cannot
            // replace the outcome already returned.
            try { File.Delete(job); } catch (IOException) { }
        }
    }

    /// <summary>The elevated half. Applies the job's changes through the same
    /// checks the unelevated lane uses and writes the report beside the job
    /// file.</summary>
    public static int RunJob(string jobPath)
    {
        try
        {
            var full = System.IO.Path.GetFullPath(jobPath);
            // The separator is appended so that a sibling folder such as "icons2" does not pass
            // the prefix test.
            if (!full.StartsWith(IconRoot + Path.DirectorySeparatorChar,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                // Only jobs this lane staged are honored, so a stray parameter
                // cannot turn the elevated process into a general-purpose writer.
                return 2;
            }
            // A job file holding JSON null yields an empty list and an empty report.
            var changes = JsonSerializer.Deserialize<List<Change>>(File.ReadAllText(full)) ?? [];
            var report = Execute(changes);
            File.WriteAllText(full + ".result", JsonSerializer.Serialize(
                new Result(report.Done, report.Failed.Select(f => new Failure(f.Path, f.Reason)).ToList())));
            return 0;
        }
        catch (System.Exception)
        {
            return 1;
        }
    }

    private static Outcome Execute(IReadOnlyList<Change> changes)
    {
        var done = new List<string>();
        var failed = new List<(string, string)>();
        foreach (var change in changes)
        {
            if (!IsSharedShortcut(change.Link)) { failed.Add((change.Link, "not a shortcut on the shared desktop")); continue; }
            // An empty IconFile skips the existence check. Environment variables are expanded only
            // for this check, and SetIcon receives the string unexpanded.
            if (change.IconFile.Length > 0 && !File.Exists(System.Environment.ExpandEnvironmentVariables(change.IconFile)))
            {
                failed.Add((change.Link, "icon file is missing"));
                continue;
            }
            try
            {
                ShellLink.SetIcon(change.Link, change.IconFile, change.IconIndex);
                done.Add(change.Link);
            }
            catch (System.Exception ex) when (ex is System.UnauthorizedAccessException
                or IOException or COMException)
            {
                failed.Add((change.Link, ex.Message));
            }
        }
        return new Outcome(done, failed, false);
    }

    /// <summary>True for existing .lnk files sitting directly on the shared
    /// Desktop; only those qualify.</summary>
    public static bool IsSharedShortcut(string path)
    {
        // GetFullPath resolves ".." segments first, so "Desktop\..\x.lnk" is tested where it
        // really lands. The directory must equal the desktop exactly, so shortcuts in subfolders
        // do not qualify.
        var full = Path.GetFullPath(path);
        return full.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetDirectoryName(full), PublicDesktop,
                System.StringComparison.OrdinalIgnoreCase)
            && File.Exists(full);
    }
}
