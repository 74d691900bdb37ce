/// <summary>
/// Lists seven outcome values; Success comes first, so it is the default zero value.
/// </summary>
public enum FolderResult
{
    Success,
    Unsupported,
    MissingFolder,
    ChangedTarget,
    Unavailable,
    Timeout,
    Unconfirmed
}
