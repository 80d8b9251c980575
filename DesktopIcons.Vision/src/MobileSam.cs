namespace DesktopIcons.Vision;

using DesktopIcons.Analysis;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

/// <summary>Mobile SAM - point and box prompts.
///
/// Split in two - the encoder runs once and its embedding is cached; each prompt is then a small
/// decoder run, which is what makes "segment what I pointed at" fast enough to feel like selection.
///
/// Two kinds of encoder export are taken, told apart by the shape of their input: one that preprocesses
/// inside the graph and takes the raw RGB image, and one that takes a normalised, padded 1024-square
/// planar image.</summary>
public sealed class MobileSam : IDisposable
{
    private const int ImageSize = 1024;

    /// <summary>
    /// Per-channel mean and deviation in RGB order, on the 0-255 scale, because pixels are
    /// converted to float without dividing by 255.
    /// </summary>
    private static readonly float[] PixelMean = [123.675f, 116.28f, 103.53f];
    private static readonly float[] PixelStd  = [58.395f, 57.12f, 57.375f];

    private readonly InferenceSession _encoder, _decoder;
    private readonly string _encoderInput;
    private readonly bool _encoderPreprocesses;

    /// <summary>The execution provider the encoder session runs on.</summary>
    public string Device { get; }

    /// <param name="encoderPath">The encoder .onnx.</param>
    /// <param name="decoderPath">The decoder .onnx.</param>
    public MobileSam(string encoderPath, string decoderPath)
    {
        try
        {
            _encoder = OnnxSessions.Create(encoderPath, out string device);

            // The decoder runs on the CPU with full graph optimisation.
            using var cpu = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            _decoder = new(decoderPath, cpu);
            Device = device;

            var inputs = _encoder.InputMetadata.First();
            _encoderInput          = inputs.Key;
            _encoderPreprocesses   = inputs.Value.Dimensions.Length == 3;   // an HWC image; the plain encoder takes 4-D NCHW

            // The decoder must take these three; the optional inputs are supplied per prompt only when it declares them.
            string[] required = ["image_embeddings", "point_coords", "point_labels"];

            // Checked at load, so an unsuitable export fails there, where the caller's Try records it,
            // rather than on the first prompt.
            var missing = required.Where(r => !_decoder.InputMetadata.ContainsKey(r)).ToList();
            if (missing.Count > 0)
                throw new InvalidDataException("Unexpected SAM decoder: missing inputs " + string.Join(", ", missing));
        }
        catch
        {
            // A half-built object is never handed out, so the sessions loaded so far are released here.
            _encoder?.Dispose();
            _decoder?.Dispose();
            throw;
        }
    }

    /// <summary>Run the encoder once and return a prompter over the embedding - the expensive half.
    /// The exports differ, so this dispatches on the model's input rather than assuming one: either the
    /// raw resized RGB image, or ImageNet-normalised planar RGB padded to a 1024 square.</summary>
    public IPromptSegmenter Encode(Mat bgr)
    {
        // Aspect preserved, the longer side scaled to 1024.
        double scale = ImageSize / (double)Math.Max(bgr.Width, bgr.Height);
        // Example: 1920x1080 gives scale 0.5333, so w=1024 and h=576.
        int w = (int)Math.Round(bgr.Width * scale), h = (int)Math.Round(bgr.Height * scale);

        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new Size(w, h), 0, 0, InterpolationFlags.Area);

        using var rgbFloat = new Mat();
        Cv2.CvtColor(resized, rgbFloat, ColorConversionCodes.BGR2RGB);
        // Values stay in 0-255; only the type changes.
        rgbFloat.ConvertTo(rgbFloat, MatType.CV_32FC3);

        DenseTensor<float> input;

        if (_encoderPreprocesses)                            // raw RGB, preprocessed inside the graph
        {
            // Pixels are copied interleaved, so px.Length is w*h and the tensor is h x w x 3.
            rgbFloat.GetArray(out Vec3f[] px);
            ReadOnlySpan<int> dims = [h, w, 3];
            input = new(dims);
            var span = input.Buffer.Span;
            for (int i = 0; i < px.Length; i++)
            {
                span[i * 3]     = px[i].Item0;
                span[i * 3 + 1] = px[i].Item1;
                span[i * 3 + 2] = px[i].Item2;
            }
        }
        else                                                 // normalised, padded, planar
        {
            // Paint the resized area into the top-left of a zeroed 1024x1024 tensor.
            input = new([1, 3, ImageSize, ImageSize]);
            Cv2.Split(rgbFloat, out Mat[] channels);         // Split returns owned Mats
            Span<float> tensor = input.Buffer.Span;
            for (int c = 0; c < 3; c++)
            {
                using var normalised = channels[c];
                // Computes (x - mean) / std as x/std - mean/std. Example: red 255 gives (255 -
                // 123.675) / 58.395, about 2.25.
                normalised.ConvertTo(normalised, MatType.CV_32F, 1f / PixelStd[c], -PixelMean[c] / PixelStd[c]);
                normalised.GetArray(out float[] plane);
                // Row y lands at stride 1024 in the tensor, not w. Everything right of w and below
                // h stays zero as padding.
                for (int y = 0; y < h; y++)
                    plane.AsSpan(y * w, w).CopyTo(tensor.Slice(c * ImageSize * ImageSize + y * ImageSize, w));
            }
        }

        using var results = _encoder.Run([NamedOnnxValue.CreateFromTensor(_encoderInput, input)]);
        var embeddings = results.First().AsTensor<float>().ToDenseTensor();
        // The original size and scale go with the embedding, so prompts can stay in picture
        // coordinates.
        return new Prompter(this, embeddings, bgr.Size(), scale);
    }

    /// <summary>Release both native sessions.</summary>
    public void Dispose() { _encoder.Dispose(); _decoder.Dispose(); }

    /// <summary>The half that runs per prompt - one decoder pass against the cached embedding.</summary>
    private sealed class Prompter(MobileSam sam, DenseTensor<float> embeddings, Size size, double scale) : IPromptSegmenter, IDisposable
    {
        private readonly MobileSam _sam = sam;
        private readonly DenseTensor<float> _embeddings = embeddings;
        private readonly Size _size = size;
        private readonly double _scale = scale;

        public (Mat, float)? Segment(Rect box, IReadOnlyList<Point> positive, IReadOnlyList<Point> negative)
        {
            // Points go into the same scaled frame the image was encoded in (aspect preserved, not padded).
            var points = new List<(float X, float Y, float Label)>();
            // Example: at scale 0.5333, picture point (600, 300) becomes (320, 160). Label 1 marks
            // a positive point and 0 a negative one.
            points.AddRange(positive.Select(p => ((float)(p.X * _scale), (float)(p.Y * _scale), 1f)));
            points.AddRange(negative.Select(p => ((float)(p.X * _scale), (float)(p.Y * _scale), 0f)));
            // The box is always added, so every prompt is bounded by a box as well as its points.
            points.Add(((float)(box.Left  * _scale), (float)(box.Top    * _scale), 2f));   // box corners
            points.Add(((float)(box.Right * _scale), (float)(box.Bottom * _scale), 3f));   // are labels 2/3

            var coords = new DenseTensor<float>([1, points.Count, 2]);
            var labels = new DenseTensor<float>([1, points.Count]);
            for (int i = 0; i < points.Count; i++)
            {
                coords[0, i, 0] = points[i].X;
                coords[0, i, 1] = points[i].Y;
                labels[0, i]    = points[i].Label;
            }

            var inputs = new List<NamedOnnxValue> {
                NamedOnnxValue.CreateFromTensor("image_embeddings", _embeddings),
                NamedOnnxValue.CreateFromTensor("point_coords",     coords),
                NamedOnnxValue.CreateFromTensor("point_labels",     labels),
            };

            // The optional inputs are supplied only when the decoder declares them, at the shapes it expects
            // (mask_input 1x1x256x256, has_mask_input 1, orig_im_size 2) - so one call serves every export.
            var decoderInputs = _sam._decoder.InputMetadata;
            if (decoderInputs.ContainsKey("mask_input"))
                inputs.Add(NamedOnnxValue.CreateFromTensor("mask_input", new DenseTensor<float>([1, 1, 256, 256])));
            if (decoderInputs.ContainsKey("has_mask_input"))
                inputs.Add(NamedOnnxValue.CreateFromTensor("has_mask_input", new DenseTensor<float>(new float[1], [1])));
            if (decoderInputs.ContainsKey("orig_im_size"))
                inputs.Add(NamedOnnxValue.CreateFromTensor("orig_im_size", new DenseTensor<float>(new[] { (float)_size.Height, (float)_size.Width }, [2])));

            using var results = _sam._decoder.Run(inputs);
            var masks  = results.First(r => r.Name == "masks").AsTensor<float>();
            // Exports name their confidence output either "iou_predictions" or "scores" - take whichever
            // this one has rather than assuming the name.
            var iouArr = results.First(r => r.Name is "iou_predictions" or "scores").AsTensor<float>().ToArray();
            if (iouArr.Length == 0)
                return null;

            // The best-scored mask, over however many masks this export returns.
            int best = Array.IndexOf(iouArr, iouArr.Max());

            var dims = masks.Dimensions;                   // [1, maskCount, h, w] - take h/w from the output
            int mh = dims[2], mw = dims[3];
            var data = new float[mh * mw];
            // The offset assumes a leading dimension of 1, so mask `best` starts at best*mh*mw.
            System.Array.Copy(masks.ToArray(), best * mh * mw, data, 0, mh * mw);

            using var planeOwner = new Mat(mh, mw, MatType.CV_32F);
            planeOwner.SetArray(data);
            using var plane = new Mat();
            // An export that takes orig_im_size may already return the picture's size, and then no
            // crop or resize is needed.
            if (mh != _size.Height || mw != _size.Width)
            {
                // The mask covers the padded square: crop the part the image occupied, then scale it back
                // to the image's own size.
                double toMask = mw / (double)ImageSize;
                using var valid = new Mat(planeOwner, new Rect(0, 0,
                    Math.Min(mw, (int)Math.Round(_size.Width * _scale * toMask)),
                    Math.Min(mh, (int)Math.Round(_size.Height * _scale * toMask))));
                Cv2.Resize(valid, plane, _size, 0, 0, InterpolationFlags.Linear);
            }
            else
                planeOwner.CopyTo(plane);

            var binary = new Mat();
            // Values above zero count as mask and become 255. The result is then narrowed to
            // 8-bit.
            Cv2.Threshold(plane, binary, 0, 255, ThresholdTypes.Binary);
            binary.ConvertTo(binary, MatType.CV_8U);
            if (Cv2.CountNonZero(binary) == 0)             // an empty mask can come with a high score -
            { binary.Dispose(); return null; }             // it is no answer at all
            // The caller owns and must dispose the returned Mat.
            return (binary, iouArr[best]);
        }

        /// <summary>
        /// Nothing to release: the sessions belong to the MobileSam that created this prompter.
        /// </summary>
        public void Dispose() { }
    }
}
