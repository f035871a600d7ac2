/// <summary>
/// Plain data bag carrying wizard choices into the installer.
/// </summary>
internal sealed class InstallOptions
{
    internal string ProgramDirectory;
    internal string BookDirectory;
    internal bool StartShortcut;
    internal bool DesktopShortcut;
    internal bool UpdateExisting;
}
