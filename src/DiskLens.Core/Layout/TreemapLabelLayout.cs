/*
 * Decides whether and how text fits inside a treemap rectangle. Plan picks padding, font size and
 * line count from size tiers, and returns null when the rectangle is too small or not finite.
 * PlanPurposeBand reserves a strip along the bottom edge for purpose text. It returns null when
 * the label area left above that strip would fall below the requested minimum.
 */
namespace DiskLens.Core.Layout;

public sealed record TreemapLabelLayout(
    double Padding,
    double FontSize,
    int MaxLineCount,
    bool IncludeSize);

public sealed record TreemapPurposeBandLayout(
    double LabelHeight,
    double BandTop,
    double BandHeight,
    double TextInset);

public static class TreemapLabelPlanner
{
    public const double MinimumWidth = 32;
    public const double MinimumHeight = 18;

    public static TreemapPurposeBandLayout? PlanPurposeBand(
        double width,
        double height,
        double minimumLabelHeight,
        double measuredPurposeHeight)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            !double.IsFinite(minimumLabelHeight) || !double.IsFinite(measuredPurposeHeight) ||
            width < 24 || minimumLabelHeight <= 0 || measuredPurposeHeight <= 0)
        {
            return null;
        }

        // The band is the measured text height plus 6, anchored to the bottom edge, with a 4 gap
        // kept above it. For example, height 100 and measured height 14 give a band of 20, a top
        // of 80 and a label height of 76.
        var bandHeight = measuredPurposeHeight + 6;
        var bandTop = height - bandHeight;
        var labelHeight = bandTop - 4;
        if (labelHeight < minimumLabelHeight)
        {
            return null;
        }

        return new TreemapPurposeBandLayout(
            LabelHeight: labelHeight,
            BandTop: bandTop,
            BandHeight: bandHeight,
            TextInset: 6);
    }

    public static TreemapLabelLayout? Plan(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            width < MinimumWidth || height < MinimumHeight)
        {
            return null;
        }

        // Tiers are checked from largest to smallest, and both width and height must reach a
        // tier's thresholds, so a 300 by 80 rectangle falls to the middle tier.
        if (width >= 220 && height >= 120)
        {
            return new TreemapLabelLayout(Padding: 12, FontSize: 15.5, MaxLineCount: 2, IncludeSize: true);
        }

        if (width >= 140 && height >= 58)
        {
            return new TreemapLabelLayout(Padding: 7, FontSize: 12, MaxLineCount: 2, IncludeSize: true);
        }

        var padding = width >= 80 && height >= 40 ? 5.0 : 3.0;
        var fontSize = width >= 80 && height >= 40 ? 10.0 : 8.5;
        var contentHeight = height - padding * 2;
        return new TreemapLabelLayout(
            Padding: padding,
            FontSize: fontSize,
            MaxLineCount: contentHeight >= fontSize * 2.8 + 2 ? 2 : 1,
            IncludeSize: true);
    }
}
