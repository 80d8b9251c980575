using System.Text.Json;
using DesktopIcons.Analysis;
using DesktopIcons.Vision;
using OpenCvSharp;

namespace DesktopIcons.Tests.Vision;

/// <summary>Florence-2's text side: the tokenizer over a small tokenizer.json, and its output read
/// back as boxes. Generation itself needs the real models.</summary>
public sealed class Florence2TextTests : IDisposable
{
    readonly TinyModels.Scratch _dir = new();
    readonly BartTokenizer _tokenizer;

    /// <summary>Merges in both forms a tokenizer.json uses; added tokens as the real file has them,
    /// with every location bin.</summary>
    public Florence2TextTests()
    {
        var vocab = new Dictionary<string, int>();
        foreach (var t in new[] { "<s>", "<pad>", "</s>", "<unk>", "a", "c", "t", "Ġ", "ca", "cat", "Ġcat", "C", "d", "o", "g", "m", "Ã", "©" })
            vocab[t] = vocab.Count;
        var added = new[] { "<s>", "<pad>", "</s>", "<unk>" }.Select((t, i) => new { id = i, content = t })
            .Concat(Enumerable.Range(0, 1000).Select(i => new { id = 50 + i, content = $"<loc_{i}>" }));
        var path = Path.Combine(_dir.Path, "tokenizer.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            added_tokens = added,
            model = new { type = "BPE", vocab, merges = new object[] { "c a", new[] { "ca", "t" }, "Ġ cat" } },
        }));
        _tokenizer = new BartTokenizer(path);
    }

    [Fact]
    public void Tokenizer_RoundTripsTextAndLocations()
    {
        var ids = _tokenizer.Encode("a cat<loc_5>é");
        Assert.Equal([0, 4, 10, 55, 16, 17, 2], ids);
        Assert.Equal("a cat<loc_5>é", _tokenizer.Decode([.. ids, 1]));
    }

    /// <summary>A box before any label and an inverted one are dropped; a box with no new text keeps
    /// the label before it; markers are no part of a label.</summary>
    [Fact]
    public void Decoded_LocationsBecomeLabelledBoxes()
    {
        var text = _tokenizer.Decode(_tokenizer.Encode("<loc_1><loc_1><loc_2><loc_2>Cat<loc_100><loc_200><loc_500><loc_600>" +
            "<loc_10><loc_10><loc_20><loc_20>dog<loc_0><loc_0><loc_999><loc_999></s>mat<loc_300><loc_300><loc_200><loc_400>"));
        Assert.Equal(
            [new LabelledRegion("cat", new Rect(100, 100, 400, 200)), new("cat", new Rect(10, 5, 10, 5)), new("dog", new Rect(0, 0, 999, 499))],
            Florence2.ParseRegions(text, new Size(1000, 500)));
    }

    public void Dispose() => _dir.Dispose();
}
