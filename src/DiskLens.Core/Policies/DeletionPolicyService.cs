namespace DiskLens.Core.Policies;

/// <summary>
/// Reason is a Chinese text that callers localize.
/// </summary>
public sealed record DeletionDecision(bool CanRecycle, bool CanOpenLocation, string Reason);

public sealed class DeletionPolicyService(ILocationPolicy policy)
{
    public DeletionDecision Evaluate(string path, bool isDirectory)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new DeletionDecision(false, false, "路径无效，无法操作。");
        }

        if (WindowsLocationPolicy.IsVolumeRoot(path))
        {
            return new DeletionDecision(false, true, "磁盘根目录不能移入回收站。");
        }

        if (policy.IsProtectedLocation(path))
        {
            return new DeletionDecision(false, true, "系统保护位置，删除可能导致系统或软件无法运行，不允许移入回收站。");
        }

        return new DeletionDecision(
            true,
            true,
            isDirectory
                ? "普通位置：删除前请确认文件夹中的内容不再需要。"
                : "普通位置：删除前请确认文件不再需要。");
    }
}
