/*
 * Builds a nested treemap: each directory's children are placed inside its rectangle, recursing
 * into subdirectories down to a depth limit. Layout starts with the root's children.
 * LayoutChildren gives each child a target area. LayoutSquarified groups the children into strips,
 * LayoutRow places each strip, and AddRectangle records each rectangle and may call LayoutChildren
 * again on that directory's inner bounds. Every call appends to one shared output list, so a
 * directory's rectangle always comes before its descendants' rectangles. Padding, the header band
 * and the minimum-size checks make each level of nesting smaller than the one above.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Layout;

public sealed class SquarifiedTreemapLayoutEngine : ITreemapLayoutEngine
{
    /// <summary>
    /// RectanglePadding insets every recorded rectangle on each side. DirectoryPadding and the
    /// header band shrink a directory's interior further. The minimums decide whether the header is
    /// reserved and whether recursion happens at all.
    /// </summary>
    private const double RectanglePadding = 1.5;
    private const double DirectoryPadding = 3;
    private const double DirectoryHeaderBandHeight = 34;
    private const double DirectoryChromeMinimumWidth = 96;
    private const double DirectoryChromeMinimumHeight = 64;
    private const double MinimumRecursiveSize = 18;

    /// <summary>
    /// The root gets no rectangle of its own; its children start at depth 1. A zero or negative
    /// size returns an empty list.
    /// </summary>
    public IReadOnlyList<TreemapRectangle> Layout(
        FileSystemNode root,
        double x,
        double y,
        double width,
        double height,
        int maxDepth)
    {
        var rectangles = new List<TreemapRectangle>();
        if (width <= 0 || height <= 0)
        {
            return rectangles;
        }

        LayoutChildren(root, x, y, width, height, 1, maxDepth, rectangles);
        return rectangles;
    }

    private static void LayoutChildren(
        FileSystemNode parent,
        double x,
        double y,
        double width,
        double height,
        int depth,
        int maxDepth,
        List<TreemapRectangle> rectangles)
    {
        var children = parent.Children.ToArray();
        if (children.Length == 0)
        {
            return;
        }

        // A non-finite or non-positive area would give meaningless target areas, so this level is
        // skipped.
        var viewportArea = width * height;
        if (!double.IsFinite(viewportArea) || viewportArea <= 0)
        {
            return;
        }

        // Overflow nodes are left out, so they cannot set the scale. The floor of 1 prevents
        // division by zero when every size is zero or no regular child exists.
        var largestSize = Math.Max(
            1d,
            children
                .Where(child => !DisplayNodeMetadata.IsOverflow(child))
                .Select(child => (double)child.SizeBytes)
                .DefaultIfEmpty(1d)
                .Max());
        // The square root compresses size differences. For sizes 100 and 25 the weights are 1 and
        // 0.5, not 1 and 0.25. Negative sizes count as weight 0.
        var weights = children
            .Select(child => Math.Sqrt(Math.Max(0L, child.SizeBytes) / largestSize))
            .ToArray();
        var nonOverflowWeights = children
            .Select((child, index) => (child, index))
            .Where(item => !DisplayNodeMetadata.IsOverflow(item.child))
            .Select(item => weights[item.index])
            .ToArray();
        // Each overflow child gets the mean weight of the regular children, or 1 if none exist, so
        // its drawn size does not follow its byte count.
        var overflowReferenceWeight = nonOverflowWeights.Length == 0
            ? 1d
            : nonOverflowWeights.Average();
        for (var index = 0; index < children.Length; index++)
        {
            if (DisplayNodeMetadata.IsOverflow(children[index]))
            {
                weights[index] = overflowReferenceWeight;
            }
        }

        var totalWeight = weights.Sum();

        // Half of the area is split evenly and half by weight. With weights 1 and 0.5 the shares
        // are 0.25+0.333=0.583 and 0.25+0.167=0.417. This keeps every area positive, and if the
        // weights total 0 the split is even.
        var items = children
            .Select((child, index) => new LayoutItem(
                child,
                viewportArea * (0.5 / children.Length +
                    0.5 * (totalWeight > 0 ? weights[index] / totalWeight : 1d / children.Length))))
            .ToArray();

        LayoutSquarified(items, new RectBounds(x, y, width, height), rectangles, depth, maxDepth);
    }

    private static void LayoutSquarified(
        IReadOnlyList<LayoutItem> items,
        RectBounds bounds,
        List<TreemapRectangle> rectangles,
        int depth,
        int maxDepth)
    {
        if (items.Count == 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // A lone item fills the whole bounds, skipping the row logic.
        if (items.Count == 1)
        {
            AddRectangle(items[0].Node, bounds.X, bounds.Y, bounds.Width, bounds.Height, depth, maxDepth, rectangles);
            return;
        }

        var index = 0;
        var remainingBounds = bounds;
        // Items are consumed in their given order. Each pass builds one row and then lays it out,
        // shrinking remainingBounds.
        while (index < items.Count && remainingBounds.Width > 0 && remainingBounds.Height > 0)
        {
            var shortSide = Math.Min(remainingBounds.Width, remainingBounds.Height);
            var row = new List<LayoutItem>();
            double rowArea = 0;
            var smallestArea = double.PositiveInfinity;
            double largestArea = 0;

            while (index < items.Count)
            {
                var item = items[index];
                var nextRowArea = rowArea + item.Area;
                var nextSmallest = Math.Min(smallestArea, item.Area);
                var nextLargest = Math.Max(largestArea, item.Area);

                // An item joins the row unless it makes the row's worst aspect ratio strictly
                // greater. Ties add the item, and the first item of a row is always accepted.
                if (row.Count > 0 &&
                    WorstAspectRatio(nextRowArea, nextSmallest, nextLargest, shortSide) >
                        WorstAspectRatio(rowArea, smallestArea, largestArea, shortSide))
                {
                    break;
                }

                row.Add(item);
                rowArea = nextRowArea;
                smallestArea = nextSmallest;
                largestArea = nextLargest;
                index++;
            }

            // This stops the loop if a row carries no area, which would otherwise leave the bounds
            // unchanged.
            if (row.Count == 0 || rowArea <= 0)
            {
                break;
            }

            remainingBounds = LayoutRow(row, rowArea, remainingBounds, rectangles, depth, maxDepth);
        }
    }

    /// <summary>
    /// This gives the worst width-to-height ratio in a row of totalArea laid along shortSide, where
    /// 1 is a square. For shortSide 10 and area 60 alone, it returns max(100*60/3600,
    /// 3600/6000)=1.667. Adding an area of 40 gives max(0.6, 2.5)=2.5, so that item starts a new
    /// row. Non-positive inputs return infinity.
    /// </summary>
    private static double WorstAspectRatio(
        double totalArea,
        double smallestArea,
        double largestArea,
        double shortSide)
    {
        if (totalArea <= 0 || smallestArea <= 0 || shortSide <= 0)
        {
            return double.PositiveInfinity;
        }

        var sideSquared = shortSide * shortSide;
        var areaSquared = totalArea * totalArea;
        return Math.Max(
            sideSquared * largestArea / areaSquared,
            areaSquared / (sideSquared * smallestArea));
    }

    private static RectBounds LayoutRow(
        IReadOnlyList<LayoutItem> row,
        double rowArea,
        RectBounds bounds,
        List<TreemapRectangle> rectangles,
        int depth,
        int maxDepth)
    {
        // The row becomes a strip along the shorter side: a left column in wide bounds, or a top
        // band otherwise. Its thickness is rowArea divided by that side, capped at the bounds.
        if (bounds.Width >= bounds.Height)
        {
            var columnWidth = Math.Min(bounds.Width, rowArea / bounds.Height);
            var itemY = bounds.Y;
            var remainingHeight = bounds.Height;
            for (var index = 0; index < row.Count; index++)
            {
                // The last item takes whatever length remains, so rounding leaves no gap at the
                // strip's end.
                var itemHeight = index == row.Count - 1
                    ? remainingHeight
                    : Math.Min(bounds.Height, row[index].Area / columnWidth);

                AddRectangle(
                    row[index].Node,
                    bounds.X,
                    itemY,
                    columnWidth,
                    itemHeight,
                    depth,
                    maxDepth,
                    rectangles);
                itemY += itemHeight;
                remainingHeight = Math.Max(0, bounds.Y + bounds.Height - itemY);
            }

            // The unused part to the right of the column is handed back as the bounds for later
            // rows.
            return new RectBounds(bounds.X + columnWidth, bounds.Y, Math.Max(0, bounds.Width - columnWidth), bounds.Height);
        }

        var rowHeight = Math.Min(bounds.Height, rowArea / bounds.Width);
        var itemX = bounds.X;
        var remainingWidth = bounds.Width;
        for (var index = 0; index < row.Count; index++)
        {
            var itemWidth = index == row.Count - 1
                ? remainingWidth
                : Math.Min(remainingWidth, row[index].Area / rowHeight);

            AddRectangle(
                row[index].Node,
                itemX,
                bounds.Y,
                itemWidth,
                rowHeight,
                depth,
                maxDepth,
                rectangles);
            itemX += itemWidth;
            remainingWidth = Math.Max(0, bounds.X + bounds.Width - itemX);
        }

        // The unused part below the band is handed back as the bounds for later rows.
        return new RectBounds(bounds.X, bounds.Y + rowHeight, bounds.Width, Math.Max(0, bounds.Height - rowHeight));
    }

    private static void AddRectangle(
        FileSystemNode node,
        double x,
        double y,
        double width,
        double height,
        int depth,
        int maxDepth,
        List<TreemapRectangle> rectangles)
    {
        // The rectangle is recorded before any recursion, which places parents ahead of children
        // in the list.
        var outerBounds = Inset(x, y, width, height, RectanglePadding);
        rectangles.Add(new TreemapRectangle(node, outerBounds.X, outerBounds.Y, outerBounds.Width, outerBounds.Height, depth));

        // Only non-overflow directories with children, below maxDepth, are subdivided.
        if (!node.IsDirectory ||
            DisplayNodeMetadata.IsOverflow(node) ||
            node.Children.Count == 0 ||
            depth >= maxDepth)
        {
            return;
        }

        // The header band is reserved only in large enough rectangles. For an outer rectangle of
        // 100x70, the inner area is 94 wide and 70-6-34=30 tall. For 90x70 there is no band, and
        // the inner area is 84x64.
        var reserveHeader = outerBounds.Width >= DirectoryChromeMinimumWidth &&
                           outerBounds.Height >= DirectoryChromeMinimumHeight;
        var innerBounds = GetChildBounds(outerBounds, reserveHeader);
        // An interior under 18 on either side is left empty instead of holding unreadably small
        // children.
        if (innerBounds.Width < MinimumRecursiveSize || innerBounds.Height < MinimumRecursiveSize)
        {
            return;
        }

        LayoutChildren(node, innerBounds.X, innerBounds.Y, innerBounds.Width, innerBounds.Height, depth + 1, maxDepth, rectangles);
    }

    /// <summary>
    /// Width and height are clamped at 0, but the origin still moves by the padding.
    /// </summary>
    private static RectBounds Inset(double x, double y, double width, double height, double padding)
    {
        var insetWidth = Math.Max(0, width - padding * 2);
        var insetHeight = Math.Max(0, height - padding * 2);
        return new RectBounds(x + padding, y + padding, insetWidth, insetHeight);
    }

    private static RectBounds GetChildBounds(RectBounds bounds, bool reserveHeader)
    {
        var childX = bounds.X + DirectoryPadding;
        var topChrome = reserveHeader ? DirectoryHeaderBandHeight : 0d;
        var childY = bounds.Y + DirectoryPadding + topChrome;
        var childWidth = Math.Max(0, bounds.Width - DirectoryPadding * 2);
        var childHeight = Math.Max(0, bounds.Height - DirectoryPadding * 2 - topChrome);
        return new RectBounds(childX, childY, childWidth, childHeight);
    }

    /// <summary>
    /// Area is a target area. LayoutRow may clamp it when the strip is placed.
    /// </summary>
    private sealed record LayoutItem(FileSystemNode Node, double Area);

    private sealed record RectBounds(double X, double Y, double Width, double Height);
}
