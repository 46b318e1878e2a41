/*
 * Filters which types Odin may create when reading data from another game, and keeps timestamped
 * copies of the host's save slot. SafeBinder lets the default binder resolve a type name and then
 * refuses the result if the type, its element types or its generic arguments are a delegate, a
 * pointer or come from a refused namespace. SafeOdin puts that binder into every deserialization
 * context it makes. SaveBackups copies the current slot's files into a new folder before a join,
 * at most once per ten minutes, then deletes all but the ten newest backup folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sirenix.Serialization;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Reading data from another game without letting it name dangerous types: a type
/// from a refused namespace, a delegate, or a pointer is not bound, and is left out.
/// </summary>
internal sealed class SafeBinder : DefaultSerializationBinder
{
    /// <summary>
    /// One shared binder, which SafeOdin places in every context it builds.
    /// </summary>
    public static readonly SafeBinder Instance = new SafeBinder();

    private static readonly string[] RefusedNamespaces = new string[]
    {
        "System.Diagnostics", "System.IO", "System.Reflection", "System.Runtime.Remoting",
        "System.Runtime.InteropServices", "System.Runtime.Serialization", "System.Security",
        "System.Net", "System.Threading", "System.Web", "System.Xml", "System.CodeDom",
        "System.Configuration", "System.Management", "System.Data", "System.Windows",
        "System.Resources", "System.Timers", "System.Linq.Expressions", "System.Dynamic",
        "System.Deployment", "System.Messaging", "System.Transactions", "System.EnterpriseServices",
        "System.ServiceModel", "System.ComponentModel.Design", "Microsoft", "Mono", "MonoMod",
        "HarmonyLib", "BepInEx", "UnityEngine.Networking",
    };

    // each refused type name is logged once, and only the first fifty
    private static readonly HashSet<string> logged = new HashSet<string>();

    public SafeBinder()
    {
    }

    public override Type BindToType(string typeName, DebugContext debugContext = null)
    {
        Type type = base.BindToType(typeName, debugContext);
        // A name the default binder cannot resolve comes back as null and is passed on unchanged.
        if (type == null || Allowed(type, 0))
        {
            return type;
        }
        // Count is checked before Add, so at most fifty distinct names are ever logged and repeats
        // are silent.
        if (logged.Count < 50 && logged.Add(typeName))
        {
            CoopLog.Warn("Data from another game named the type " + typeName + ", which co-op never sends: left it out.");
        }
        return null;
    }

    private static bool Allowed(Type type, int depth)
    {
        // Caps recursion through nested arrays and generics; anything nested deeper than eight
        // levels is refused.
        if (depth > 8)
        {
            return false;
        }
        if (type.IsArray || type.IsPointer || type.IsByRef)
        {
            // Arrays and by-ref types are judged by their element type, and pointers are always
            // refused. For example, an Action[] fails at the delegate check one level down.
            return !type.IsPointer && Allowed(type.GetElementType(), depth + 1);
        }
        if (typeof(Delegate).IsAssignableFrom(type))
        {
            return false;
        }
        // Every generic argument must pass on its own, so List<Action> is refused even though List
        // itself is allowed.
        if (type.IsGenericType)
        {
            foreach (Type g in type.GetGenericArguments())
            {
                if (!Allowed(g, depth + 1))
                {
                    return false;
                }
            }
        }
        string ns = type.Namespace ?? "";
        foreach (string refused in RefusedNamespaces)
        {
            // Matches the namespace itself or a child of it. "System.Net.Http" is refused under
            // "System.Net", but a namespace like "System.IOX" is not caught by "System.IO".
            if (ns == refused || ns.StartsWith(refused + ".", StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Odin reading with the SafeBinder in place.
/// </summary>
internal static class SafeOdin
{
    public static DeserializationContext Context()
    {
        return new DeserializationContext { Binder = SafeBinder.Instance };
    }

    public static T Deserialize<T>(byte[] bytes)
    {
        // Reads Odin's binary format only, with a fresh context that carries the safe binder.
        return SerializationUtility.DeserializeValue<T>(bytes, DataFormat.Binary, Context());
    }
}

/// <summary>
/// Copies of the host's save slot, made before someone joins, kept in a folder of
/// their own beside the game's saves. Only the newest few are kept.
/// </summary>
internal static class SaveBackups
{
    public const string FolderName = "GK2Coop backups";
    private const int Kept = 10;
    private const float MinInterval = 600f;

    /// <summary>
    /// Starts far enough in the past that the first join always passes the ten-minute check.
    /// </summary>
    private static float lastBackup = -10000f;

    public static string Folder => Path.Combine(SaveSystem.SaveFolder, FolderName);

    public static void BeforeJoin(ulong clientId, string name)
    {
        BackupRule rule = Plugin.BackUpSave.Value;
        if (CoopSession.Role != CoopRole.Host || rule == BackupRule.Never || (rule == BackupRule.NonFriendsJoin && HostGuard.IsFriend(clientId)))
        {
            return;
        }
        // The timer moves only after a backup succeeds, so a failed or empty attempt does not
        // block the next join.
        if (Time.unscaledTime - lastBackup < MinInterval)
        {
            CoopLog.Info($"Save backup before {name} joined: skipped (the last one was {Time.unscaledTime - lastBackup:F0} s ago).");
            return;
        }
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
                string file = Path.GetFileName(f);
                // The trailing dot keeps sibling slots apart: for slot "s1", "s1.dat" and
                // "s1_backup2" match, but "s10.dat" does not.
                return file.StartsWith(slot + ".", StringComparison.OrdinalIgnoreCase) || file.StartsWith(slot + "_backup", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (files.Count == 0)
            {
                CoopLog.Info("Save backup: slot '" + slot + "' has no files yet.");
                return null;
            }
            // Folder names are timestamp, slot and reason, so backups made within the same second
            // for the same reason share one folder, and existing files in it are overwritten.
            string target = Path.Combine(Folder, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss} {slot} {why}");
            Directory.CreateDirectory(target);
            long bytes = 0L;
            foreach (string file in files)
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                bytes += new FileInfo(file).Length;
            }
            // Integer division, so a slot of 1500 bytes is logged as 1 KB.
            CoopLog.Info($"Backed up save slot '{slot}' ({files.Count} files, {bytes / 1024L} KB) to {target}.");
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
        // Folders are ranked newest first by creation time, and every folder after the tenth is
        // deleted. Each deletion failure is logged on its own and does not stop the rest.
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
        // Any character that is invalid in a file name becomes '_', so the player's name can
        // safely appear in the folder name.
        return new string((name ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
    }

    public static void Reset()
    {
        // Lets the next join back up again, whatever happened earlier in the run.
        lastBackup = -10000f;
    }
}
