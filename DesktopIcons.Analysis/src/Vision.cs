using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>Optional vision models: depth estimation and segmentation.</summary>
public interface IVisionModels
{
    Mat? EstimateDepth(Mat bgr);
    IPromptSegmenter? Segment(Mat bgr);

    /// <summary>Captioning and open-vocabulary search; null where not supported.</summary>
    SceneDescription? Describe(Mat bgr, IReadOnlyList<string> phrases) => null;
}

public sealed record SceneDescription(
    string Caption,
    IReadOnlyList<LabelledRegion> Objects,
    IReadOnlyList<LabelledRegion> Phrases);
