namespace DiskLens.App.Services;

public interface IRecycleBinService
{
    /// <summary>Raised when an operation starts or ends, possibly off the UI thread.</summary>
    event EventHandler? StateChanged;

    /// <summary>True while an operation runs on the path, on a path below it or on a folder holding it.</summary>
    bool IsPathBusy(string path);

    /// <summary>
    /// Completes once Windows has moved the item to the Recycle Bin. A cancel by the user throws
    /// OperationCanceledException; any other failure throws with a message for the user.
    /// </summary>
    Task RecycleAsync(string path, bool isDirectory);
}
