namespace DesktopIcons.Vision;

/// <summary>One weight file of a model, in its Hugging Face repository.</summary>
public sealed record ModelFile(string Repo, string Path, long Size, string? Sha256 = null)
{
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Always resolves from the repository's main branch. DESKICONS_WEB_ROOT, when set, stands in
    /// for https://huggingface.co, so runs and tests never reach the internet.
    /// </summary>
    public Uri Url => new($"{Environment.GetEnvironmentVariable("DESKICONS_WEB_ROOT") ?? "https://huggingface.co"}/{Repo}/resolve/main/{Path}");
}
