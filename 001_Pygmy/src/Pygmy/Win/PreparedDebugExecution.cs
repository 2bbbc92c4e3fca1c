/*
 * Reserves a run directory by holding an exclusive lock file open inside it for the object's
 * lifetime, and removes earlier run directories whose lock is no longer held. Dispose releases the
 * lock and then deletes the directory, ignoring IO and access failures. CleanupStaleDirectories
 * scans a root for subdirectories named as 32-digit "N" format GUIDs and deletes each one whose
 * lock file it can open exclusively. DeleteDirectory retries up to six times, recreating the lock
 * file after each failure so a later cleanup can still find the directory.
 */
using System;
using System.IO;

namespace Pygmy.Win;

internal sealed class PreparedDebugExecution : IDisposable
{
    private readonly string _directory;
    private readonly FileStream _lease;

    internal PreparedDebugExecution(string directory)
    {
        _directory = directory;
        // CreateNew throws IOException if session.lock already exists, and FileShare.None stops
        // any other open of the file while this stream is held.
        _lease = new FileStream(Path.Combine(directory, "session.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
    }

    public DtexecCommand Command { get; internal set; }

    internal string RunDirectory => _directory;

    internal static void CleanupStaleDirectories(string root)
    {
        if (!Directory.Exists(root))
            return;

        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
                continue;

            string lockFile = Path.Combine(directory, "session.lock");
            try
            {
                // This open succeeds only when no live session holds the lease; a missing lock
                // file throws FileNotFoundException, an IOException, so that directory is kept.
                using (File.Open(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                DeleteDirectory(directory);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static void DeleteDirectory(string directory)
    {
        for (int attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                if (Directory.Exists(directory))
                    Directory.Delete(directory, true);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                try
                {
                    // Leave a lock file so the next startup cleanup can remove the directory.
                    string lockFile = Path.Combine(directory, "session.lock");
                    if (Directory.Exists(directory) && !File.Exists(lockFile))
                        File.WriteAllBytes(lockFile, []);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                // The sixth failure rethrows the original exception, after about 500 ms of waiting
                // in total.
                if (attempt == 5)
                    throw;

                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        // The lease is closed first because its own open handle would block deleting the
        // directory.
        _lease.Dispose();
        try
        {
            DeleteDirectory(_directory);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
