/*
 * Copies the host's current save slot into a subfolder of the game's save folder before a player
 * joins, as the BackUpSave option allows. BeforeJoin decides whether to back up and allows at most
 * one backup per MinInterval. BackUp gathers the slot's files and copies them into a new folder
 * named from the time, the slot and the reason. Prune then deletes all but the Kept newest
 * folders, and Reset clears the wait for a new session.
 */
using System;
using System.IO;
using System.Linq;

namespace GK2Coop
{
    /// <summary>
    /// Copies of the host's own save slot, taken before another player joins (the
    /// "Back up save" option). The slot's files (the save and the game's own timestamped
    /// backups) are copied into a dated folder; only the newest few folders are kept.
    /// </summary>
    internal static class SaveBackups
    {
        public const string FolderName = "GK2Coop backups";
        private const int Kept = 10;

        public static string Folder
        {
            get
            {
                return Path.Combine(SaveSystem.SaveFolder, FolderName);
            }
        }

        // At most one backup every ten minutes.
        private const float MinInterval = 600f;

        public static void BeforeJoin(ulong clientId, string name)
        {
            BackupRule rule = Plugin.BackUpSave.Value;
            // Nothing is backed up off the host, when the rule is Never, or under NonFriendsJoin
            // when the joiner is a friend; && binds tighter than ||, so the friend check applies
            // only to that rule.
            if (CoopSession.Role != CoopRole.Host || rule == BackupRule.Never ||
                rule == BackupRule.NonFriendsJoin && HostGuard.IsFriend(clientId))
            {
                return;
            }

            // A backup at 100 s blocks another until 700 s; lastBackup starts at -10000, so the
            // first join always qualifies.
            if (UnityEngine.Time.unscaledTime - lastBackup < MinInterval)
            {
                CoopLog.Info(string.Format("Save backup before {0} joined: skipped " +
                    "(the last one was {1:F0} s ago).", name, UnityEngine.Time.unscaledTime - lastBackup));
                return;
            }

            // lastBackup moves only when a backup was actually made, so a failed or empty backup
            // doesn't start the wait.
            if (BackUp("before " + Clean(name) + " joined") != null)
            {
                lastBackup = UnityEngine.Time.unscaledTime;
                CoopRunner.Notify("Your save was backed up before " + name +
                                  " came in (Graveyard Keeper 2's save folder, GK2Coop backups).");
            }
        }

        /// <summary>
        /// Files that start with the slot's name, copied whole: the save and the game's own
        /// backups of the slot. Returns the folder, or null when there's nothing to back up.
        /// </summary>
        public static string BackUp(string why)
        {
            try
            {
                string slot = MainGame.Instance?.SaveSlotData?.slotName;
                string saveFolder = SaveSystem.SaveFolder;
                if (string.IsNullOrEmpty(slot) || !Directory.Exists(saveFolder))
                {
                    CoopLog.Info("Save backup: no save slot yet (a new game not saved yet).");
                    return null;
                }

                // Matching ignores case and needs the slot name followed by a dot or "_backup", so
                // slot "a" takes "a.sav" and "a_backup1" but not "ab.sav".
                var files = Directory.GetFiles(saveFolder).Where(f =>
                    Path.GetFileName(f).StartsWith(slot + ".", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(f).StartsWith(slot + "_backup", StringComparison.OrdinalIgnoreCase)).ToList();
                if (files.Count == 0)
                {
                    CoopLog.Info("Save backup: slot '" + slot + "' has no files yet.");
                    return null;
                }

                // Named to the second, so each backup gets its own folder.
                string folder = Path.Combine(Folder, string.Format("{0:yyyy-MM-dd_HH-mm-ss} {1} {2}",
                    DateTime.Now, slot, why));
                // Two backups in the same second for the same reason share a folder, and File.Copy
                // with overwrite true replaces the files there rather than failing.
                Directory.CreateDirectory(folder);
                long bytes = 0;
                foreach (string file in files)
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                    // The size is summed from the source files and logged in whole kilobytes
                    // through integer division.
                    bytes += new FileInfo(file).Length;
                }

                CoopLog.Info(string.Format("Backed up save slot '{0}' ({1} files, {2} KB) to {3}.",
                    slot, files.Count, bytes / 1024, folder));
                // Pruning runs only after every file has been copied.
                Prune();
                return folder;
            }
            catch (Exception e)
            {
                // Any failure, including one part-way through copying, is logged, and null is
                // returned as if nothing was backed up.
                CoopLog.Warn("Backing up the save failed: " + e.Message);
                return null;
            }
        }

        private static void Prune()
        {
            // Folders are ranked by creation time, newest first, and every folder after the first
            // ten is deleted; a failed delete is logged and the others still go.
            foreach (string folder in Directory.GetDirectories(Folder)
                         .OrderByDescending(d => Directory.GetCreationTimeUtc(d)).ToList().Skip(Kept))
            {
                try
                {
                    Directory.Delete(folder, true);
                    CoopLog.Info("Removed an old save backup: " + Path.GetFileName(folder) + ".");
                }
                catch (Exception e)
                {
                    CoopLog.Debug("Removing an old save backup failed: " + e.Message);
                }
            }
        }

        private static float lastBackup = -10000f;

        /// <summary>
        /// Characters not allowed in file names become underscores so the joiner's name can form
        /// part of the folder name; a null name gives an empty string.
        /// </summary>
        private static string Clean(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            return new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        public static void Reset()
        {
            // Returns the wait to its starting value so the next join may back up at once.
            lastBackup = -10000f;
        }
    }
}
