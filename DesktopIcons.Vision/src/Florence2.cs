using System.Text.RegularExpressions;
using DesktopIcons.Analysis;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace DesktopIcons.Vision;

/// <summary>Florence-2: open-vocabulary detection (<see cref="ObjectDetection"/>)</summary>
public sealed partial class Florence2 : IDisposable
{
    /// <summary>Fixed square resize (no letterbox)</summary>
    private const int ImageSize = 768;

    /// <summary>Location tokens quantise the image into 1000 bins per axis</summary>
    private const int LocBins = 1000;

    /// <summary>A 3-gram may not repeat (the reference `no_repeat_ngram_size`)</summary>
    private const int NoRepeatNgram = 3;

    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f],
        Std = [0.229f, 0.224f, 0.225f];

    private readonly InferenceSession _vision, _embed, _encoder, _decoder;
    private readonly BartTokenizer _tokenizer;
    private readonly int _layers;
    private readonly string[] _decoderOutputs;
    private readonly RunOptions _runOptions = new();

    /// <summary>What actually loaded: "CPU", or the GPU EP we asked for.
    /// "GPU" here means we ASKED for one</summary>
    public string Device { get; }

    /// <summary>
    /// Device reflects the vision session only, because the other three sessions always run on the
    /// CPU.
    /// </summary>
    public Florence2(string visionPath, string embedPath, string encoderPath, string decoderPath, string tokenizerPath)
    {
        try
        {
            // Only the image path routes through the GPU - it is the one expensive step.
            _vision = OnnxSessions.Create(visionPath, out var device);
            _embed = OnnxSessions.CreateCpu(embedPath);
            _encoder = OnnxSessions.CreateCpu(encoderPath);
            _decoder = OnnxSessions.CreateCpu(decoderPath);
            _tokenizer = new BartTokenizer(tokenizerPath);
            Device = device;

            // Number of decoder layers - from the model's inputs, not assumed
            _layers = _decoder.InputMetadata.Keys.Count(k => k.StartsWith("past_key_values.") && k.EndsWith(".decoder.key"));

            // The merged decoder branches on `use_cache_branch`; step one carries
            // 0-length caches rather than no cache at all.
            if (_layers == 0 || !_decoder.InputMetadata.ContainsKey("use_cache_branch"))
                throw new InvalidDataException("Unexpected Florence-2 decoder: expected a merged decoder with a KV cache");

            // Output looks names up by index in this array, so its order must match the order in which
            // Run is asked for outputs.
            _decoderOutputs = _decoder.OutputMetadata.Keys.ToArray();
        }
        catch
        {
            // A half-built object is never handed out, so the sessions loaded so far are released here.
            _vision?.Dispose();
            _embed?.Dispose();
            _encoder?.Dispose();
            _decoder?.Dispose();
            _runOptions.Dispose();
            throw;
        }
    }

    /// <summary>Resizes to 768×768 (RGB, ImageNet mean/std, NCHW) and runs the
    /// vision encoder</summary>
    public EncodedImage Encode(Mat bgr)
    {
        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new Size(ImageSize, ImageSize), interpolation: InterpolationFlags.Area);

        using var rgb = new Mat();
        Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);
        rgb.ConvertTo(rgb, MatType.CV_32FC3, 1.0 / 255);

        // Flat NCHW buffer: 3 × 768 × 768 = 1,769,472 floats.
        var tensor = new float[3 * ImageSize * ImageSize];
        var planes = rgb.Split();
        for (var c = 0; c < 3; c++)
        {
            using var plane = planes[c];
            plane.ConvertTo(plane, MatType.CV_32FC1, 1f / Std[c], -Mean[c] / Std[c]);
            plane.GetArray(out float[] pixels);
            pixels.CopyTo(tensor, c * ImageSize * ImageSize);
        }

        using var input = OrtValue.CreateTensorValueFromMemory(tensor, [1, 3, ImageSize, ImageSize]);
        using var outputs = _vision.Run(_runOptions, ["pixel_values"], [input], [_vision.OutputMetadata.Keys.First()]);
        var shape = outputs[0].GetTensorTypeAndShape().Shape;
        var span = outputs[0].GetTensorDataAsSpan<float>();
        // The shape is read as [1, tokens, dim], and the original frame size is kept so boxes can
        // later be scaled to it.
        return new EncodedImage(span.ToArray(), (int)shape[1], (int)shape[2], bgr.Size());
    }

    /// <summary>`inputs_embeds = concat(image_features, text_embeds)`, then runs the
    /// encoder and decodes autoregressively with greedy argmax and KV caching</summary>
    public string Generate(EncodedImage image, string prompt, int maxNewTokens = 256)
    {
        var dim = image.Dim;
        var textIds = _tokenizer.Encode(prompt);
        var promptEmbeds = Embed(textIds.Select(i => (long)i).ToArray());

        // Image tokens come first, then prompt tokens; for example, 577 image tokens plus a
        // 12-token prompt give length 589 for both the mask and the sequence.
        var length = image.Tokens + textIds.Length;
        var embeds = new float[length * dim];
        image.Features.CopyTo(embeds, 0);
        promptEmbeds.CopyTo(embeds, image.Tokens * dim);

        // All ones, since a batch of one has no padding.
        using var mask = OrtValue.CreateTensorValueFromMemory(Enumerable.Repeat(1L, length).ToArray(), [1, length]);
        using var embedsTensor = OrtValue.CreateTensorValueFromMemory(embeds, [1, length, dim]);

        using var encoded = _encoder.Run(_runOptions,
            ["attention_mask", "inputs_embeds"], [mask, embedsTensor], ["last_hidden_state"]);
        var encoderStates = encoded[0];

        var generated = new List<int> { BartTokenizer.EosId }; // </s> starts decoding
        // The sequence axis has length 0, and this one value stands in for every past_key_values
        // input on the first step.
        using var emptyCache = OrtValue.CreateAllocatedTensorValue(OrtAllocator.DefaultInstance, TensorElementType.Float, [1, 12, 0, 64]);

        // The first step's outputs hold the encoder cache; the latest step's hold the decoder cache
        IDisposableReadOnlyCollection<OrtValue>? first = null, decoded = null;
        // False only on the first step, which makes the decoder take the branch that builds the
        // caches.
        var useCache = false;

        try
        {
            // Generation stops after maxNewTokens steps even if </s> never appears.
            for (var step = 0; step < maxNewTokens; step++)
            {
                // Only the newest token is embedded, because earlier tokens are held in the
                // decoder cache.
                using var stepEmbeds = OrtValue.CreateTensorValueFromMemory(
                    Embed([generated[^1]]), [1, 1, dim]);

                var names = new List<string> { "encoder_attention_mask", "encoder_hidden_states", "inputs_embeds" };
                var inputs = new List<OrtValue> { mask, encoderStates, stepEmbeds };
                // The names and inputs lists must stay in step: for each layer, decoder key,
                // decoder value, encoder key, encoder value.
                for (var layer = 0; layer < _layers; layer++)
                    foreach (var kind in new[] { "decoder", "encoder" })
                        foreach (var part in new[] { "key", "value" })
                        {
                            names.Add($"past_key_values.{layer}.{kind}.{part}");
                            // The encoder cache always comes from the first step's outputs, and
                            // the decoder cache from the previous step's.
                            inputs.Add(useCache
                                ? kind == "decoder"
                                    ? Output(decoded!, $"present.{layer}.decoder.{part}")
                                    : Output(first!, $"present.{layer}.encoder.{part}")
                                : emptyCache);
                        }

                names.Add("use_cache_branch");
                using var useCacheBranch = OrtValue.CreateTensorValueFromMemory(new[] { useCache }, [1]);
                inputs.Add(useCacheBranch);

                // This result is not disposed here; ownership passes to first or decoded.
                var result = _decoder.Run(_runOptions, names, inputs, _decoderOutputs);
                // Step zero's logits are ignored because the token is forced.
                var token = step == 0
                    ? 0 // the first token is always <s>
                    : Pick(result[0].GetTensorDataAsSpan<float>(), generated);

                // The first result must live through the whole loop because its encoder cache
                // feeds every step. The previous result is disposed only after Run has consumed
                // it, and never if it is the first one.
                if (first == null)
                    first = result;
                else if (!ReferenceEquals(decoded, first))
                    decoded?.Dispose();
                decoded = result;

                generated.Add(token);
                // The ending </s> is kept, so generated runs </s>, <s>, …, </s>.
                if (token == BartTokenizer.EosId)
                    break;
                useCache = true;
            }
        }
        finally
        {
            // After a single step, decoded and first are the same object, so it is disposed only
            // once.
            if (!ReferenceEquals(decoded, first))
                decoded?.Dispose();
            first?.Dispose();
        }

        return _tokenizer.Decode(generated);
    }

    /// <summary>Finds an output by NAME. Positional access is not safe here: the two
    /// branches of the merged decoder order their outputs differently</summary>
    private OrtValue Output(IDisposableReadOnlyCollection<OrtValue> outputs, string name)
        => outputs[Array.IndexOf(_decoderOutputs, name)];

    /// <summary>
    /// Returns ids.Length × dim floats, flattened.
    /// </summary>
    private float[] Embed(long[] ids)
    {
        using var input = OrtValue.CreateTensorValueFromMemory(ids, [1, ids.Length]);
        using var result = _embed.Run(_runOptions, ["input_ids"], [input], ["inputs_embeds"]);
        return result[0].GetTensorDataAsSpan<float>().ToArray();
    }

    /// <summary>
    /// Greedy argmax over non-banned tokens. If every logit is negative infinity or banned, EosId
    /// is returned.
    /// </summary>
    private static int Pick(ReadOnlySpan<float> logits, List<int> generated)
    {
        var vocab = logits.Length;
        var banned = new HashSet<int>();

        // An n-gram that has already occurred never occurs again:
        //   candidate = the last two generated tokens
        //   for every earlier 3-gram starting with them, its last token is banned
        if (generated.Count >= NoRepeatNgram - 1)
        {
            // For example, generated [2,0,5,7,5,7] gives candidate [5,7]; the earlier 3-gram 5,7,5
            // bans 5.
            var candidate = generated.Skip(generated.Count - (NoRepeatNgram - 1)).ToArray();
            for (var i = 0; i + NoRepeatNgram <= generated.Count; i++)
                if (Enumerable.Range(0, NoRepeatNgram - 1).All(j => generated[i + j] == candidate[j]))
                    banned.Add(generated[i + NoRepeatNgram - 1]);
        }

        var best = BartTokenizer.EosId;
        var bestScore = float.NegativeInfinity;
        for (var i = 0; i < vocab; i++)
        {
            // The strict comparison keeps the lowest index when scores tie.
            if (logits[i] > bestScore && !banned.Contains(i))
            {
                best = i;
                bestScore = logits[i];
            }
        }

        return best;
    }

    // ------------------------------------------------------------------
    // The prompts, and the post-process for their output.
    // ------------------------------------------------------------------

    /// <summary>Open-vocabulary detection - one label, many boxes (`<OD>`)</summary>
    public const string ObjectDetection = "Locate the objects with category name in the image.";

    /// <summary>Open-vocabulary detection for a caption's phrases (`<CAPTION_TO_PHRASE_GROUNDING>`)</summary>
    public static string PhraseGrounding(string caption) => "Locate the phrases in the caption: " + caption;

    /// <summary>Open-vocabulary detection for ONE named object (`<OPEN_VOCABULARY_DETECTION>`)</summary>
    public static string OpenVocabulary(string phrase) => "Locate " + phrase + " in the image.";

    /// <summary>Captioning (`<CAPTION>`)</summary>
    public const string Caption = "What does the image describe?";

    /// <summary>Four consecutive location tokens: x1, y1, x2, y2</summary>
    [GeneratedRegex(@"<loc_(\d+)><loc_(\d+)><loc_(\d+)><loc_(\d+)>")]
    private static partial Regex LocBox();

    /// <summary>Post-processes <see cref="ObjectDetection"/> /
    /// <see cref="PhraseGrounding"/> /
    /// <see cref="OpenVocabulary(string)"/> output into regions. The text that precedes
    /// a box is its label
    /// ("`golden retriever<loc_34>…<loc_267>`"); a box without new text keeps the previous label</summary>
    public static List<LabelledRegion> ParseRegions(string raw, Size size)
    {
        var regions = new List<LabelledRegion>();
        var label = "";
        var position = 0;
        foreach (Match match in LocBox().Matches(raw))
        {
            // The text between the previous box and this one, with other tags stripped, becomes
            // the label.
            var text = Regex.Replace(raw[position..match.Index], "<[^>]+>", "").Trim();
            if (text.Length > 0)
                label = text;
            position = match.Index + match.Length;
            // Boxes that come before any label are dropped.
            if (label.Length == 0)
                continue;

            // Uses the bin centre: for example, loc 500 on a 1920-wide frame gives 500.5/1000 ×
            // 1920 = 960.96, truncated to 960.
            double Bin(int g) => (int.Parse(match.Groups[g].Value, System.Globalization.CultureInfo.InvariantCulture) + 0.5) / LocBins;
            var x = (int)(Bin(1) * size.Width);
            var y = (int)(Bin(2) * size.Height);
            var right = (int)(Bin(3) * size.Width);
            var bottom = (int)(Bin(4) * size.Height);
            // Zero-size or inverted boxes are dropped.
            if (right > x && bottom > y)
                regions.Add(new LabelledRegion(label.ToLowerInvariant(), new Rect(x, y, right - x, bottom - y)));
        }

        return regions;
    }

    public void Dispose()
    {
        _vision.Dispose();
        _embed.Dispose();
        _encoder.Dispose();
        _decoder.Dispose();
        // The run options are disposed after every session that used them.
        _runOptions.Dispose();
    }

    /// <summary>Vision embedding, with the token count and dimension it was shaped by</summary>
    public sealed record EncodedImage(float[] Features, int Tokens, int Dim, Size Size);
}
