/*
 * Tests ModelStore.DownloadAsync against a local web host serving a random 3000-byte file, with
 * DESKICONS_WEB_ROOT pointing the store at that host. It checks installing with and without a
 * pinned hash, and refusing bytes whose hash or size differs without leaving a final or .part
 * file. It also checks that a file already at its pinned size is not fetched again.
 */
using System.Security.Cryptography;
using DesktopIcons.Stubs;
using DesktopIcons.Vision;

namespace DesktopIcons.Tests.Vision;

/// <summary>Downloads through the stand-in web host. DESKICONS_WEB_ROOT is process-wide, so every
/// class that sets it shares this collection and none runs beside another.</summary>
[Collection("web")]
public sealed class ModelDownloadTests : IDisposable
{
    readonly TinyModels.Scratch _dir = new();
    /// <summary>
    /// Random bytes per instance mean only the served file can have this hash.
    /// </summary>
    readonly byte[] _bytes = RandomNumberGenerator.GetBytes(3000);
    readonly WebStandIn _web;
    readonly ModelStore _store;

    public ModelDownloadTests()
    {
        // The served folders mirror repo plus file path, acme/tiny and onnx/model.onnx, which is
        // where the host finds what Model names.
        var served = Directory.CreateDirectory(Path.Combine(_dir.Path, "web", "acme", "tiny", "onnx"));
        File.WriteAllBytes(Path.Combine(served.FullName, "model.onnx"), _bytes);
        _web = WebStandIn.Start(Path.Combine(_dir.Path, "web"));
        // This is set after Start so the host's Root is known, and it is cleared in Dispose
        // because it is process-wide.
        Environment.SetEnvironmentVariable("DESKICONS_WEB_ROOT", _web.Root);
        _store = new ModelStore(Path.Combine(_dir.Path, "models"));
    }

    string Sha => Convert.ToHexStringLower(SHA256.HashData(_bytes));

    /// <summary>
    /// A null sha256 leaves the file unpinned.
    /// </summary>
    ModelInfo Model(string? sha256, long size, string repo = "acme/tiny")
        => new("tiny", "Tiny", "MIT", "test", [new ModelFile(repo, "onnx/model.onnx", size, sha256)]);

    /// <summary>Unpinned, the file is checked against the X-Linked-Etag of the first hop.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_InstallsAServedModel(bool pinned)
    {
        var model = Model(pinned ? Sha : null, _bytes.Length);
        await _store.DownloadAsync(model);
        Assert.True(_store.IsInstalled(model));
        Assert.Equal(Sha, _store.Sha256Of(model, model.Files[0]));
    }

    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", 0)]
    [InlineData(null, 1)]   // shorter than pinned
    public async Task Download_RefusesBytesThatDoNotMatch(string? sha256, int extra)
    {
        // The first case pins a hash other than the bytes' own at the right size; the second pins
        // the right hash but one byte more than is served.
        var model = Model(sha256 ?? Sha, _bytes.Length + extra);
        await Assert.ThrowsAsync<InvalidDataException>(() => _store.DownloadAsync(model));
        var target = _store.PathOf(model, model.Files[0]);
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".part"));
    }

    [Fact]
    public async Task File_AlreadyAtFullSizeIsNotFetchedAgain()
    {
        var model = Model(Sha, 5, repo: "acme/gone");   // the host has no such file
        Directory.CreateDirectory(Path.GetDirectoryName(_store.PathOf(model, model.Files[0]))!);
        // Five zero bytes meet the pinned size of 5, though the pinned Sha is that of the served
        // bytes, so passing shows size alone decides here.
        File.WriteAllBytes(_store.PathOf(model, model.Files[0]), new byte[5]);
        await _store.DownloadAsync(model);
        Assert.True(_store.IsInstalled(model));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DESKICONS_WEB_ROOT", null);
        _web.Dispose();
        _dir.Dispose();
    }
}
