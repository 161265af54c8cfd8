/*
 * Helpers for animating a treemap between views. They detect whether a node already had a
 * rectangle in the previous layout, fade in nodes that had none, and decide whether outgoing
 * rectangles are still drawn.
 */
using System.Collections.Generic;
using DiskLens.Core.Models;

namespace DiskLens.Core.Layout;

public static class TreemapTransitionPresentation
{
    public static bool HasExactSourceRectangle(
        FileSystemNode node,
        IReadOnlyDictionary<string, TreemapRectangle> sourceRectangles)
    {
        // A key hit alone is not enough: the stored rectangle's own node path must also match
        // ordinally before it counts as a source.
        return sourceRectangles.TryGetValue(node.Path, out var sourceRectangle) &&
               string.Equals(sourceRectangle.Node.Path, node.Path, StringComparison.Ordinal);
    }

    public static double GetOpacity(
        double progress,
        double fadeStart,
        bool hasSourceRectangle)
    {
        if (hasSourceRectangle)
        {
            return 1;
        }

        // Nodes without a source stay invisible up to fadeStart, then ease out cubically;
        // fadeStart 0.5 and progress 0.75 give 0.875. A fadeStart of 1 always returns 0 first, so
        // the division never divides by zero.
        var clampedProgress = Math.Clamp(progress, 0, 1);
        var clampedFadeStart = Math.Clamp(fadeStart, 0, 1);
        if (clampedProgress <= clampedFadeStart)
        {
            return 0;
        }

        var remainingProgress = (clampedProgress - clampedFadeStart) /
                                (1 - clampedFadeStart);
        return 1 - Math.Pow(1 - remainingProgress, 3);
    }

    public static bool ShouldRenderExitingRectangles(
        bool isViewportTransitionActive,
        double progress)
    {
        // Exiting rectangles stop rendering once progress reaches 1 or goes beyond it.
        return isViewportTransitionActive && Math.Clamp(progress, 0, 1) < 1;
    }
}
