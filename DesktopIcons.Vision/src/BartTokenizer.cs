using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.Tokenizers;

namespace DesktopIcons.Vision;

/// <summary>Florence-2's BART tokenizer, read from its tokenizer.json. The byte-level BPE itself is
/// Microsoft.ML.Tokenizers'; this class only reads the file and does what that package does not:
/// drops the markers Florence-2's own post-processing drops, while <c>&lt;loc_N&gt;</c> tokens stay
/// in the text for <see cref="Florence2.ParseRegions"/></summary>
public sealed class BartTokenizer
{
    /// <summary>`&lt;/s&gt;`: starts decoding and ends it. BOS (`&lt;s&gt;`) is 0</summary>
    public const int EosId = 2;

    /// <summary>GPT-2's split, which BART's ByteLevel pre-tokenizer uses (no prefix space)</summary>
    private static readonly Regex Split = new(@"'s|'t|'re|'ve|'m|'ll|'d| ?\p{L}+| ?\p{N}+| ?[^\s\p{L}\p{N}]+|\s+(?!\S)|\s+", RegexOptions.Compiled);

    private readonly BpeTokenizer _bpe;

    /// <summary>Ids of `&lt;s&gt;`, `&lt;/s&gt;` and `&lt;pad&gt;`, which never reach the text</summary>
    private readonly HashSet<int> _dropped;

    /// <summary>
    /// Added tokens (the markers, task tokens and every <c>&lt;loc_N&gt;</c>) are special tokens, so
    /// they are matched whole on the way in and written back whole on the way out.
    /// </summary>
    public BartTokenizer(string tokenizerJsonPath)
    {
        using var json = JsonDocument.Parse(File.ReadAllBytes(tokenizerJsonPath));
        var model = json.RootElement.GetProperty("model");
        var vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
        // Newer files write a merge as a ["a", "b"] pair, older ones as "a b".
        var merges = model.GetProperty("merges").EnumerateArray()
            .Select(m => m.ValueKind == JsonValueKind.Array ? $"{m[0].GetString()} {m[1].GetString()}" : m.GetString()!).ToList();
        var special = json.RootElement.GetProperty("added_tokens").EnumerateArray()
            .ToDictionary(t => t.GetProperty("content").GetString()!, t => t.GetProperty("id").GetInt32());

        _bpe = BpeTokenizer.Create(new BpeOptions(vocab)
        {
            Merges = merges,
            ByteLevel = true,
            SpecialTokens = special,
            PreTokenizer = new RegexPreTokenizer(Split, special),
            BeginningOfSentenceToken = "<s>",
            EndOfSentenceToken = "</s>",
        });
        _dropped = [.. new[] { "<s>", "</s>", "<pad>" }.Where(vocab.ContainsKey).Select(t => vocab[t])];
    }

    /// <summary>`&lt;s&gt;` text `&lt;/s&gt;`, as the reference processor frames a prompt</summary>
    public int[] Encode(string text) => _bpe.EncodeToIds(text).ToArray();

    /// <summary>Byte-level tokens back to UTF-8 text; <c>&lt;loc_N&gt;</c> and other added tokens are
    /// kept literally</summary>
    public string Decode(IEnumerable<int> ids) => _bpe.Decode(ids.Where(i => !_dropped.Contains(i)));
}
