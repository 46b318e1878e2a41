/*
 * Copies the host's save slot files into a subfolder of a backups folder beside the saves.
 * BeforeJoin checks the role, the configured rule and the ten-minute interval before calling
 * BackUp, which copies the files and then calls Prune.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Backs up the host's save slot before someone joins, at most once every ten
/// minutes, into a folder beside the saves. The backup's folder is named by the
/// date, the slot and the reason; only the newest ten are kept.
/// </summary>
internal static class SaveBackups
{
    public const string FolderName = "GK2Coop backups";
    private const int Kept = 10;
    private const float MinInterval = 600f;

    /// <summary>
    /// Starts far back, so the first join passes the interval check.
    /// </summary>
    private static float lastBackup = -10000f;

    public static string Folder => Path.Combine(SaveSystem.SaveFolder, FolderName);

    public static void BeforeJoin(ulong clientId, string name)
    {
        BackupRule rule = Plugin.BackUpSave.Value;
        // && binds tighter than ||, so NonFriendsJoin skips only when the joining client is a
        // friend.
        if (CoopSession.Role != CoopRole.Host || rule == BackupRule.Never || rule == BackupRule.NonFriendsJoin && HostGuard.IsFriend(clientId))
        {
            return;
        }
        if (Time.unscaledTime - lastBackup < MinInterval)
        {
            CoopLog.Info(string.Format("Save backup before {0} joined: skipped (the last one was {1:F0} s ago).", name, Time.unscaledTime - lastBackup));
            return;
        }
        // The interval restarts only after a backup that succeeded, so a failed one is tried again
        // at the next join.
        if (BackUp("before " + Clean(name) + " joined") != null)
        {
            lastBackup = Time.unscaledTime;
            CoopRunner.Notify("Your save was backed up before " + name + " came in (Graveyard Keeper 2's save folder, GK2Coop backups).");
        }
    }

    public static string BackUp(string why)
    {
        try
        {
            string slot = MainGame.Instance?.SaveSlotData?.slotName;
            string saves = SaveSystem.SaveFolder;
            if (string.IsNullOrEmpty(slot) || !Directory.Exists(saves))
            {
                CoopLog.Info("Save backup: no save slot yet (a new game not saved yet).");
                return null;
            }
            List<string> files = Directory.GetFiles(saves).Where(f =>
            {
                string fileName = Path.GetFileName(f);
                // Matches "slot." and "slot_backup" prefixes, ignoring case. For slot "save1",
                // "save1.dat" matches but "save10.dat" doesn't.
                return fileName.StartsWith(slot + ".", StringComparison.OrdinalIgnoreCase)
                    || fileName.StartsWith(slot + "_backup", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (files.Count == 0)
            {
                CoopLog.Info("Save backup: slot '" + slot + "' has no files yet.");
                return null;
            }
            // The folder name is the local time, from year to second, then the slot and the
            // reason.
            string target = Path.Combine(Folder, string.Format("{0:yyyy-MM-dd_HH-mm-ss} {1} {2}", DateTime.Now, slot, why));
            Directory.CreateDirectory(target);
            long bytes = 0L;
            foreach (string file in files)
            {
                // Existing files of the same name are overwritten.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                bytes += new FileInfo(file).Length;
            }
            // The size in KB is cut down by integer division, so 1500 bytes show as 1 KB.
            CoopLog.Info(string.Format("Backed up save slot '{0}' ({1} files, {2} KB) to {3}.", slot, files.Count, bytes / 1024L, target));
            Prune();
            return target;
        }
        catch (Exception e)
        {
            CoopLog.Warn("Backing up the save failed: " + e.Message);
            return null;
        }
    }

    private static void Prune()
    {
        // Folders are sorted by creation time, newest first, and all but the first ten are
        // deleted. Every folder in the backups folder counts, whatever its slot.
        foreach (string old in Directory.GetDirectories(Folder).OrderByDescending(d => Directory.GetCreationTimeUtc(d)).ToList().Skip(Kept))
        {
            try
            {
                Directory.Delete(old, true);
                CoopLog.Info("Removed an old save backup: " + Path.GetFileName(old) + ".");
            }
            catch (Exception e)
            {
                CoopLog.Debug("Removing an old save backup failed: " + e.Message);
            }
        }
    }

    private static string Clean(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become '_', and null becomes "".
        return new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
    }

    public static void Reset()
    {
        lastBackup = -10000f;
    }
}
