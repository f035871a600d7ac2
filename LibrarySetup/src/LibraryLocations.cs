/*
 * Provides the shared install and data folders, a cross-process named mutex for coordinating
 * access to them, a per-user print settings path and folder-path normalization. On Windows the
 * install folder is fixed and the mutex lives in the global namespace; elsewhere both sit under
 * the user's local application data.
 */
using System;
using System.IO;

internal static class LibraryLocations
{
    internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    internal static readonly string InstallDirectory = IsWindows
        ? @"C:\Library"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Library");
    internal static readonly string DataDirectory = Path.Combine(InstallDirectory, "Data");

    internal static System.Threading.Mutex OpenSharedMutex(out bool acquired)
    {
        System.Threading.Mutex mutex;
        if (IsWindows) {
            try {
                // Modify and Synchronize are enough to wait on and release the mutex without
                // requesting full control.
                mutex = System.Threading.Mutex.OpenExisting(
                    "Global\\TordanexSharedLibrary",
                    System.Security.AccessControl.MutexRights.Modify |
                    System.Security.AccessControl.MutexRights.Synchronize);
            } catch (System.Threading.WaitHandleCannotBeOpenedException) {
                var security = new System.Security.AccessControl.MutexSecurity();
                // Authenticated users are granted those same rights, so processes running as other
                // accounts can open the mutex.
                security.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                    System.Security.AccessControl.MutexRights.Modify |
                    System.Security.AccessControl.MutexRights.Synchronize,
                    System.Security.AccessControl.AccessControlType.Allow));
                try {
                    bool createdNew;
                    mutex = new System.Threading.Mutex(false, "Global\\TordanexSharedLibrary", out createdNew, security);
                } catch (UnauthorizedAccessException) {
                    // If creation is refused because the mutex already exists with restricted
                    // rights, it is opened instead.
                    mutex = System.Threading.Mutex.OpenExisting(
                        "Global\\TordanexSharedLibrary",
                        System.Security.AccessControl.MutexRights.Modify |
                        System.Security.AccessControl.MutexRights.Synchronize);
                }
            }
        } else {
            mutex = new System.Threading.Mutex(false, "TordanexSharedLibrary");
        }
        try {
            // Zero timeout: ownership is tested without blocking; the caller must release it when
            // acquired and dispose it in every case.
            acquired = mutex.WaitOne(0);
        } catch (System.Threading.AbandonedMutexException) {
            // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
            acquired = true;
        }
        return mutex;
    }

    internal static string PrintSettingsPath()
    {
        string fileName = "print-settings.xml";
        if (IsWindows) {
            // On Windows the current user's SID is added, so each account gets its own file in the
            // shared data folder.
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                fileName = "print-settings-" + identity.User.Value + ".xml";
        }
        return Path.Combine(DataDirectory, fileName);
    }

    internal static string DefaultBookDirectory(string dataDirectory)
    {
        return Path.Combine(dataDirectory, "books");
    }

    internal static string GetBookDirectory(string dataDirectory)
    {
        return DefaultBookDirectory(dataDirectory);
    }

    internal static string FullDirectory(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        // A bare root such as C:\ is kept whole, because trimming it to C: would make it
        // drive-relative; otherwise trailing separators are removed, e.g. C:\Books\ becomes
        // C:\Books.
        if (full.Length == root.Length)
            return root;
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
