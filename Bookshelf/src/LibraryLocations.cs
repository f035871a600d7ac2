/*
 * Works out where the library keeps its files and coordinates running instances through a named
 * mutex. The install and data directories are fixed once, at type load, from the platform check.
 * The settings path and book directory are built beneath them. OpenSharedMutex returns a mutex
 * that the caller keeps, and its out flag tells whether this call took ownership.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;

internal static class LibraryLocations
{
    internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    internal static readonly string InstallDirectory = IsWindows ? @"C:\Library" :
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Library");
    internal static readonly string DataDirectory = Path.Combine(InstallDirectory, "Data");

    /// <summary>
    /// On Windows the Global\ prefix makes one mutex visible across sessions. The code opens it
    /// first and creates it only if it is absent, with a rule that lets any authenticated user open
    /// it. If creation is refused because another process created it in between, the existing mutex
    /// is opened instead.
    /// </summary>
    internal static Mutex OpenSharedMutex(out bool acquired)
    {
        const string globalName = @"Global\TordanexSharedLibrary";
        const MutexRights rights = MutexRights.Modify | MutexRights.Synchronize;
        Mutex mutex;
        if (IsWindows)
        {
            try
            {
                mutex = Mutex.OpenExisting(globalName, rights);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                var security = new MutexSecurity();
                security.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), rights,
                    AccessControlType.Allow));
                try
                {
                    bool created;
                    mutex = new Mutex(false, globalName, out created, security);
                }
                catch (UnauthorizedAccessException)
                {
                    mutex = Mutex.OpenExisting(globalName, rights);
                }
            }
        }
        else
            mutex = new Mutex(false, "TordanexSharedLibrary");
        try
        {
            // The zero timeout means this check never blocks.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
            acquired = true;
        }
        return mutex;
    }

    internal static string PrintSettingsPath()
    {
        var file = "print-settings.xml";
        // On Windows the data directory sits under the shared install path, so the user's SID
        // keeps each user's settings in a separate file.
        if (IsWindows)
            using (var identity = WindowsIdentity.GetCurrent())
                file = "print-settings-" + identity.User.Value + ".xml";
        return Path.Combine(DataDirectory, file);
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
        // Keep drive roots intact: "C:\" cannot be normalized to the relative "C:".
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        // For example C:\Books\ becomes C:\Books, while C:\ equals its own root and is returned
        // unchanged.
        return full.Length == root.Length ? root : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}

internal static class LibraryVersion
{
    public const string Number = "2.1.34";
}
