using OpenCvSharp;

namespace DesktopIcons.Analysis;

/// <summary>A pixel region with an attached string label.</summary>
public sealed record LabelledRegion(string Label, Rect Box);
