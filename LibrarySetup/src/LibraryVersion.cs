/// <summary>
/// Holds the version string shown in the wizard header.
/// </summary>
internal static class LibraryVersion
{
    public const string Number = "2.1.34";
}
