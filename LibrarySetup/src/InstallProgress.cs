/// <summary>
/// Immutable snapshot pairing a percent with a message, both fixed once by the constructor.
/// </summary>
internal sealed class InstallProgress
{
    internal readonly int Percent;
    internal readonly string Message;

    internal InstallProgress(int percent, string message)
    {
        Percent = percent;
        Message = message;
    }
}

/// <summary>
/// Unlike the progress snapshot, these fields stay writable after construction.
/// </summary>
internal sealed class InstallResult
{
    internal string ApplicationPath;
    internal string Warning;
}
