/*
 * Recognizes display-only overflow nodes by their risk tag and recovers a parent path by cutting
 * the node path at the aggregate marker: the first marker gives the direct parent, the last gives
 * the navigation parent.
 */
namespace DiskLens.Core.Models;

/// <summary>顯示人員標記的聚合摘要與目錄溢位節點。</summary>
public static class DisplayNodeMetadata
{
    public const string AggregateRiskTag = "aggregate";
    public const string AggregatePathMarker = "::aggregate::";
    public const string OverflowRiskTag = "display-overflow";

    public static bool IsOverflow(FileSystemNode node) =>
        node.RiskTags.Contains(OverflowRiskTag);

    /// <summary>
    /// 解析顯示人員產生的溢位節點路徑；不會驗證磁碟項目。
    /// 若溢位節點的父目錄位於磁碟根目錄，則回傳含根目錄結尾分隔字元的根路徑。
    /// </summary>
    public static string? GetOverflowParentPath(FileSystemNode node)
    {
        if (!IsOverflow(node))
        {
            return null;
        }

        var markerStart = node.Path.IndexOf(AggregatePathMarker, StringComparison.Ordinal);
        // A marker at index zero leaves no parent prefix, and a missing marker gives -1, so both
        // cases return null.
        if (markerStart <= 0)
        {
            return null;
        }

        var parent = node.Path[..markerStart];
        // A bare drive prefix such as C: gains the separator, becoming C:\ on Windows.
        return parent.Length == 2 && parent[1] == ':'
            ? parent + Path.DirectorySeparatorChar
            : parent;
    }

    /// <summary>
    /// 解析覆蓋諸如 <c>Assets::aggregate::Textures</c> 的嵌套溢位路徑。
    /// 使用最後一個標記會從巢狀溢位節點上移一層，
    /// 而不會將顯示項目假裝為磁碟項目。若可定址的目錄位於磁碟
    /// 根目錄，則回傳含根目錄結尾分隔字元的根路徑。
    /// </summary>
    public static string? GetOverflowNavigationParentPath(FileSystemNode node)
    {
        if (!IsOverflow(node))
        {
            return null;
        }

        // For C:\Assets::aggregate::Textures::aggregate::x, cutting at the last marker yields
        // C:\Assets::aggregate::Textures, one level up.
        var markerStart = node.Path.LastIndexOf(AggregatePathMarker, StringComparison.Ordinal);
        if (markerStart <= 0)
        {
            return null;
        }

        var parent = node.Path[..markerStart];
        return parent.Length == 2 && parent[1] == ':'
            ? parent + Path.DirectorySeparatorChar
            : parent;
    }
}
