using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SailwindCoop.Sync
{
    // Power-loss-safe persistence.
    // Every save:
    //   1. Serializes the whole file into a uniquely named temp file next to the target,
    //      so a serializer that throws never touches the primary.
    //   2. Flush with FlushFileBuffers (hardware), not just Flush(flushToDisk)
    //   3. Replace the target via File.Replace(temp, path, backup). World saves rotate
    //      backups: world_backup_1 = most recent .. world_backup_5 = oldest. Any
    //      serialize/flush/commit failure deletes the temp file.
    // Every File.Move/Replace is wrapped in RetryIo: transient sharing violations clear
    // in milliseconds, and exceptions only escape after the backoff schedule is exhausted
    // (loud, caller-visible failure, never silent data loss).
    internal static class AtomicSaveFile
    {
        private static readonly int[] RetryDelaysMs = { 5, 15, 35, 75 };

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(SafeFileHandle hFile);

        /// <summary>
        /// Makes at most 5 attempts (the first plus one per delay), sleeping 5+15+35+75 = 130 ms in
        /// total. Only IOException and UnauthorizedAccessException are retried; any other exception
        /// escapes on the first attempt, and the last retryable one escapes once the filter's
        /// attempt check fails.
        /// </summary>
        private static void RetryIo(Action op)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    op();
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException)
                    && attempt < RetryDelaysMs.Length)
                {
                    Thread.Sleep(RetryDelaysMs[attempt]);
                }
                attempt++;
            }
        }

        private static void FlushHardwareBuffers(FileStream stream)
        {
            // Off Windows the kernel32 call is skipped, so durability there rests on Flush(true)
            // alone.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            // Best effort: the return value is ignored and any exception is swallowed, so a failed
            // hardware flush never fails the save.
            try
            {
                FlushFileBuffers(stream.SafeFileHandle);
            }
            catch
            {
            }
        }

        public static void Write(string path, Action<Stream> serialize, bool preserveBackup = false)
        {
            WriteStaged(path, serialize, temp => Commit(temp, path, preserveBackup));
        }

        // Commits a fully written, flushed staging file over the target path. Overwrite
        // uses File.Replace so the previous content is rotated into .bak atomically; the
        // first save has no primary, so its staged file is moved across. preserveBackup
        // replaces without rotating the target into its own backup.
        internal static void Commit(string stagedPath, string path, bool preserveBackup)
        {
            if (File.Exists(path))
            {
                // With preserveBackup the backup argument is null, so the previous primary is
                // discarded and any existing .bak is left as it was.
                RetryIo(() => File.Replace(stagedPath, path, preserveBackup ? null : path + ".bak", true));
            }
            else
            {
                // Used only when the target does not exist yet.
                RetryIo(() => File.Move(stagedPath, path));
            }
        }

        // World save: world_backup_1 is most recent, world_backup_5 is oldest.
        // When the world exists, slot 5 is set aside, every occupied slot 1..4 shifts down
        // one level (deepest first, so each File.Move targets an empty slot), and finally
        // File.Replace commits the new primary while rotating the old one into slot 1.
        // When the world does not exist, the temp file is simply moved into place.
        internal static void WriteWorld(string path, Func<int, string> backupPath, Action<Stream> serialize)
        {
            WriteStaged(path, serialize, temp =>
            {
                if (File.Exists(path))
                {
                    // Holds the GUID-named path of the set-aside slot-5 file, or null when slot 5
                    // was empty.
                    string prevLast = null;
                    bool committed = false;
                    // Shallowest level that was shifted down; the rollback starts here.
                    int firstPending = 5;

                    try
                    {
                        // Move the oldest slot aside first so the cascade below never
                        // writes onto an occupied path.
                        string lastBackup = backupPath(5);
                        if (File.Exists(lastBackup))
                        {
                            // Keep the slot-5 bytes reachable until the commit finishes so
                            // a failure after the cascade can still be undone.
                            prevLast = lastBackup + "." + Guid.NewGuid().ToString("N") + ".prev";
                            RetryIo(() => File.Move(lastBackup, prevLast));
                        }
                        // Cascade downward one level per step, deepest first, so each
                        // File.Move targets a slot that is already empty (the step before
                        // it shifted its occupant down). A step that fails before its move
                        // leaves that level untouched.
                        for (int level = 4; level >= 1; level--)
                        {
                            string backup = backupPath(level);
                            if (!File.Exists(backup))
                            {
                                continue;
                            }

                            string dest = backupPath(level + 1);
                            RetryIo(() => File.Move(backup, dest));
                            firstPending = level;
                        }

                        // Commit the new primary over path and rotate the original
                        // primary into world_backup_1 in one atomic step.
                        string firstBackup = backupPath(1);
                        RetryIo(() => File.Replace(temp, path, firstBackup, true));
                        committed = true;
                    }
                    catch
                    {
                        // Roll the cascade back so every archive returns to its original
                        // slot. Shallowest first, so each destination is free when a level
                        // moves back up.
                        if (!committed)
                        {
                            // Runs only for levels that actually shifted; firstPending stays 5
                            // when nothing moved, so the loop is skipped. The !File.Exists(dst)
                            // guard never overwrites a slot that is already occupied.
                            for (int level = firstPending; level <= 4; level++)
                            {
                                string src = backupPath(level + 1);
                                string dst = backupPath(level);
                                try
                                {
                                    if (File.Exists(src) && !File.Exists(dst))
                                    {
                                        RetryIo(() => File.Move(src, dst));
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // prevLast is only non-null when slot 5 was occupied, so this restores
                            // the set-aside oldest backup once slot 5 is free again.
                            if (prevLast != null)
                            {
                                string lastBackup = backupPath(5);
                                try
                                {
                                    if (File.Exists(prevLast) && !File.Exists(lastBackup))
                                    {
                                        RetryIo(() => File.Move(prevLast, lastBackup));
                                        // Cleared after a successful restore so the file is no
                                        // longer tracked as set aside.
                                        prevLast = null;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Rethrows the original failure after the best-effort rollback; rollback
                        // errors are swallowed so they never replace it.
                        throw;
                    }
                    finally
                    {
                        // On success the set-aside slot-5 world is redundant once the new
                        // primary is committed. On failure it is kept as a recovery point.
                        if (committed && prevLast != null)
                        {
                            // A failed delete leaves the .prev file on disk but does not fail a
                            // save that has already committed.
                            try
                            {
                                if (File.Exists(prevLast))
                                {
                                    RetryIo(() => File.Delete(prevLast));
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Skips the plain move below, which is only for a world that does not exist
                    // yet.
                    return;
                }

                RetryIo(() => File.Move(temp, path));
            });
        }

        // Cheap structural gate used by whole-file recovery: a file is accepted when it is
        // at least 64 bytes long and starts either with the bytes 00 01 00 00 00 or with a
        // gzip header (0x1F 0x8B). Anything shorter or unreadable fails it.
        internal static bool LooksLikeValidSaveFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return false;
                }

                // Shares ReadWrite and Delete so the check does not block a concurrent writer or a
                // File.Replace on the same path.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length < 64)
                    {
                        return false;
                    }

                    byte[] header = new byte[5];
                    int filled = 0;
                    // Read may return fewer bytes than requested, so the loop keeps reading until
                    // all 5 header bytes are filled.
                    while (filled < header.Length)
                    {
                        int got = stream.Read(header, filled, header.Length - filled);
                        if (got <= 0)
                        {
                            return false;
                        }
                        filled += got;
                    }

                    bool versionPrefixed = header[0] == 0x00 && header[1] == 0x01 && header[2] == 0x00 && header[3] == 0x00 && header[4] == 0x00;
                    bool gzipPrefixed = header[0] == 0x1F && header[1] == 0x8B;
                    return versionPrefixed || gzipPrefixed;
                }
            }
            catch
            {
                // Any I/O or access error counts as invalid instead of propagating.
                return false;
            }
        }

        // Serializes into a uniquely-named temp file next to the target, flushes it through
        // FlushFileBuffers and hands the completed file to the commit callback under a
        // try/finally that deletes any leftover. Before the commit starts, no caller
        // state is touched: backup rotation runs only inside the commit.
        private static void WriteStaged(string path, Action<Stream> serialize, Action<string> commit)
        {
            // The GUID suffix keeps concurrent saves to the same target from sharing a staging
            // file; CreateNew throws rather than reuse one that exists.
            string stagingPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(stagingPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    serialize(stream);
                    // Flush(true) pushes buffered data to the OS before FlushFileBuffers asks the
                    // device to persist it.
                    stream.Flush(true);
                    FlushHardwareBuffers(stream);
                }

                // Runs after the using block closes the stream, because the FileShare.None handle
                // would otherwise block the move or replace.
                commit(stagingPath);
            }
            finally
            {
                try
                {
                    // After a successful commit the staging path no longer exists; this only
                    // removes leftovers from a failed serialize, flush or commit. A failed delete
                    // is swallowed so it cannot mask the original exception.
                    if (File.Exists(stagingPath))
                    {
                        File.Delete(stagingPath);
                    }
                }
                catch
                {
                }
            }
        }

        public static T Read<T>(string path, Func<Stream, T> deserialize, out bool recovered)
        {
            // Assigned first so the out parameter is set on every path, including the throwing
            // one.
            recovered = false;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    return deserialize(stream);
                }
            }
            catch (Exception primaryError)
            {
                try
                {
                    // Only path + ".bak" is tried; world_backup_N slots are not read here.
                    using (FileStream stream = File.OpenRead(path + ".bak"))
                    {
                        T value = deserialize(stream);
                        recovered = true;
                        return value;
                    }
                }
                catch (Exception backupError)
                {
                    // Both failures are kept so the primary's cause is not lost behind the
                    // backup's.
                    throw new AggregateException("Save and backup could not be read",
                        new[] { primaryError, backupError });
                }
            }
        }
    }
}
