using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace DesktopIcons.Vision;

/// <summary>Depth Anything V2 (Small): a single relative-depth map from one BGR frame</summary>
public sealed class DepthAnything : IDisposable
{
    /// <summary>The model resizes the SHORT side to ~<see cref="ShortSide"/> px.
    /// 392 = 28×14.
    /// DESKICONS_DEPTH_SIZE overrides it</summary>
    private static readonly int ShortSide =
        int.TryParse(Environment.GetEnvironmentVariable("DESKICONS_DEPTH_SIZE"), out var s) ? s : 392;

    /// <summary>Long-side cap: twice the short side, so a very wide frame
    /// cannot grow the model input without bound</summary>
    private static int MaxLongSide => ShortSide * 2;

    /// <summary>ImageNet statistics</summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f],
        Std = [0.229f, 0.224f, 0.225f];


    private readonly InferenceSession _session;
    private readonly string _input;

    /// <summary>What actually loaded: "CPU", or the GPU EP we asked for.
    /// "GPU" here means we ASKED for one</summary>
    public string Device { get; }

    /// <summary>
    /// Only the first input name is kept, so the model is fed through a single input.
    /// </summary>
    public DepthAnything(string modelPath)
    {
        _session = OnnxSessions.Create(modelPath, out var device);
        Device = device;
        _input = _session.InputMetadata.Keys.First();
    }

    public Mat Estimate(Mat bgr)
    {
        // Short side → ~ShortSide, capped against the long side, both multiples of 14
        // (the DINOv2 patch size): one wide monitor must not outweigh the whole stage
        var scale = Math.Min((double)ShortSide / Math.Min(bgr.Width, bgr.Height),
                             (double)MaxLongSide / Math.Max(bgr.Width, bgr.Height));
        // Example for 1920×1080: scale = min(392/1080, 784/1920) ≈ 0.363, so the width is 697 →
        // 700 and the height is 392 → 392.
        var width = Multiple14(bgr.Width * scale);
        var height = Multiple14(bgr.Height * scale);

        var tensor = new DenseTensor<float>([1, 3, height, width]);
        using (var resized = new Mat())
        using (var rgb = new Mat())
        {
            Cv2.Resize(bgr, resized, new Size(width, height), interpolation: InterpolationFlags.Area);
            Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);
            // Pixels become float in 0..1 before the per-channel normalisation below.
            rgb.ConvertTo(rgb, MatType.CV_32FC3, 1.0 / 255);

            var planes = rgb.Split();
            var data = tensor.Buffer.Span;
            for (var c = 0; c < 3; c++)
            {
                using var plane = planes[c];
                // Computes (x - mean) / std as x·(1/std) - mean/std in one ConvertTo.
                plane.ConvertTo(plane, MatType.CV_32FC1, 1f / Std[c], -Mean[c] / Std[c]);
                plane.GetArray(out float[] pixels);
                // Channel c fills the c-th width×height plane of the NCHW buffer.
                pixels.CopyTo(data[(c * width * height)..]);
            }
        }

        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_input, tensor)]);
        var depth = outputs.First().AsTensor<float>();

        var dims = depth.Dimensions.ToArray();
        // Height and width come from the last two output dims, not from the input size, so any
        // leading batch dims are ignored.
        var h = dims[^2];
        var w = dims[^1];

        using var mat = new Mat(h, w, MatType.CV_32FC1);
        mat.SetArray(depth.ToArray());

        // INTER_LINEAR only interpolates between neighbouring model outputs, so no
        // depth values outside their range can appear.
        var output = new Mat();
        // The map is scaled back to the caller's frame size so it lines up pixel for pixel with
        // the input.
        Cv2.Resize(mat, output, bgr.Size(), interpolation: InterpolationFlags.Linear);
        return output;
    }

    /// <summary>Nearest multiple of 14, never below one patch</summary>
    private static int Multiple14(double v) => Math.Max(14, (int)Math.Round(v / 14) * 14);

    public void Dispose() => _session.Dispose();
}
