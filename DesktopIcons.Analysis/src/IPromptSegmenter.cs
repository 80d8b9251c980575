using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>Prompted segmentation: given a box in an image and positive and negative
/// points, return the mask of the subject they mark.</summary>
public interface IPromptSegmenter : IDisposable
{
    /// <summary>Segments the subject inside <paramref name="box"/>, guided by the
    /// <paramref name="positive"/> and <paramref name="negative"/> points. Returns a mask
    /// and a confidence, or null when nothing was found.</summary>
    (Mat Mask, float Confidence)? Segment(Rect box, IReadOnlyList<Point> positive, IReadOnlyList<Point> negative);
}
