using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyConsts.Fighting;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Talent purchases go through ProgressSync, which decides whether the purchase runs
/// here and passes it on afterwards.
/// </summary>
[HarmonyPatch(typeof(TalentSystemData), nameof(TalentSystemData.PurchaseLevel))]
internal static class SyncPurchaseLevel
{
    private static bool Prefix(TalentSystemData __instance, string talentLevelId, bool free, out bool __state)
    {
        bool run = ProgressSync.BeforeTalentOp(ProgressSync.TalentOp.PurchaseLevel, talentLevelId, free, out bool wasResolving);
        // The purchase is only reported as done if ProgressSync was resolving it and the game
        // would still accept it before it runs; the check has to happen in the prefix, because
        // afterwards the level is already bought.
        __state = wasResolving && __instance.CanPurchaseLevel(talentLevelId, out _);
        if (!run)
        {
            // A skipped purchase never ran, so the postfix must not report it as made.
            __state = false;
        }
        return run;
    }

    private static void Postfix(string talentLevelId, bool free, bool __state)
    {
        // The same flag is passed for both outcomes, so what ProgressSync hears matches what was
        // checked before the purchase.
        ProgressSync.AfterTalentOp(ProgressSync.TalentOp.PurchaseLevel, talentLevelId, free, __state, __state);
    }
}

/// <summary>
/// The other knowledge methods: each call is handed to ProgressSync once it has run,
/// so the change can be mirrored.
/// </summary>
[HarmonyPatch]
internal static class SyncOtherKnowledge
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // A knowledge method that could not be found comes back as null and is dropped, so Harmony
        // is never handed a null target.
        return ProgressSync.KnowledgeMethods().Where(m => m != null);
    }

    private static void Prefix()
    {
        ProgressSync.BeginKnowledgeCall();
    }

    private static void Postfix(MethodBase __originalMethod, object[] __args)
    {
        try
        {
            // A failure while mirroring is logged and swallowed so the game's own call still
            // completes normally.
            ProgressSync.OnKnowledgeCall(__originalMethod, __args);
        }
        catch (System.Exception e)
        {
            CoopLog.Error("Mirroring " + __originalMethod.Name + " failed", e);
        }
    }

    private static System.Exception Finalizer(System.Exception __exception)
    {
        // This runs even when the original method throws, so every BeginKnowledgeCall is matched
        // by an end; the exception is returned unchanged so the game still sees it.
        ProgressSync.EndKnowledgeCall();
        return __exception;
    }
}

/// <summary>
/// Shots: a client sends its shots to the host, the host sends its own and relays the
/// others'. A shot is put in as the game would have made it (its own settings, its own
/// team), so it does what it always does.
/// </summary>
internal static class ProjectileSync
{
    public const byte OpShot = 10;

    private const byte KindArrow = 1;
    private const byte KindSpit = 2;

    /// <summary>
    /// A projectile farther than this from the local player is not put in.
    /// </summary>
    private const float ShowWithin = 60f;

    private static readonly AccessTools.FieldRef<ArrowProjectile, AttackContext> ArrowContext = AccessTools.FieldRefAccess<ArrowProjectile, AttackContext>("attackContext");
    private static readonly AccessTools.FieldRef<SpitProjectile, AttackContext> SpitContext = AccessTools.FieldRefAccess<SpitProjectile, AttackContext>("attackContext");

    private static readonly Dictionary<string, ProjectileStats> statsByName = new Dictionary<string, ProjectileStats>();
    /// <summary>
    /// Starting well in the past means the first lookup may read the loaded settings at once
    /// instead of waiting out the five seconds.
    /// </summary>
    private static float statsReadAt = -100f;

    /// <summary>
    /// A counter rather than a flag, so nested launches made while showing a copy are also kept
    /// from being sent.
    /// </summary>
    private static int launchingCopy;
    private static bool toldShown;

    public static int Sent;
    public static int Shown;

    public static void Reset()
    {
        statsByName.Clear();
        statsReadAt = -100f;
        launchingCopy = 0;
        toldShown = false;
        Sent = 0;
        Shown = 0;
    }

    /// <summary>
    /// A projectile launched here goes out to the ready clients (on the host) or to the
    /// host (on a client). A launch made by showing someone else's shot is not sent
    /// out again.
    /// </summary>
    public static void OnLaunch(Projectile projectile, ProjectileStats stats, Vector3 position, Vector3 direction)
    {
        // A launch that only shows someone else's shot would otherwise be sent back out, and the
        // shot would echo between players.
        if (launchingCopy > 0 || projectile == null || stats == null)
        {
            return;
        }
        // The host sends only once a client is ready and a game is running; a client sends only
        // once it is in the world.
        bool asHost = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame;
        bool asClient = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
        if (!asHost && !asClient)
        {
            return;
        }

        byte kind;
        TeamType team;
        if (projectile is ArrowProjectile arrow)
        {
            kind = KindArrow;
            team = ArrowContext(arrow).teamType;
        }
        else if (projectile is SpitProjectile spit)
        {
            kind = KindSpit;
            team = SpitContext(spit).teamType;
        }
        else
        {
            // Only arrows and spit are mirrored; any other projectile is not sent.
            return;
        }

        using (FastBufferWriter writer = CoopMessages.NewWriter())
        {
            FastBufferWriter w = writer;
            // With no player data the scene is sent empty, and receivers then skip the scene check
            // and show the shot wherever they are.
            Write(ref w, kind, stats.name, MainGame.PlayerData?.currentGameSceneId ?? "", position, direction, (byte)team);
            if (asHost)
            {
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced, null);
            }
            else
            {
                CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
        }
        Sent++;
    }

    private static void Write(ref FastBufferWriter w, byte kind, string stats, string scene, Vector3 position, Vector3 direction, byte team)
    {
        // The field order here must match the reads in OnShot exactly, and the opcode comes first.
        w.WriteValueSafe(OpShot);
        w.WriteValueSafe(kind);
        CoopMessages.WriteString(ref w, stats ?? "");
        CoopMessages.WriteString(ref w, scene ?? "");
        CoopMessages.WriteVector3(ref w, position);
        CoopMessages.WriteVector3(ref w, direction);
        w.WriteValueSafe(team);
    }

    public static void OnShot(ulong sender, FastBufferReader reader)
    {
        // Every field is read before any check, so the reader has consumed the whole shot even
        // when it is then dropped.
        reader.ReadValueSafe(out byte kind);
        string stats = CoopMessages.ReadString(ref reader);
        string scene = CoopMessages.ReadString(ref reader);
        Vector3 position = CoopMessages.ReadVector3(ref reader);
        Vector3 direction = CoopMessages.ReadVector3(ref reader);
        reader.ReadValueSafe(out byte team);

        if (CoopSession.Role == CoopRole.Host)
        {
            // a client firing as fast as they can still cannot bury everyone else
            if (!HostGuard.Within(sender, "shots", 600, ShowWithin, "sent shots"))
            {
                return;
            }
            // out to everyone but the one who fired it
            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = writer;
                Write(ref w, kind, stats, scene, position, direction, team);
                // The sender is passed as the one to leave out, so the shooter does not receive
                // its own shot back.
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced, sender);
            }
        }
        else if (!CoopSession.ClientInWorld)
        {
            return;
        }
        // The host shows the shot itself as well as relaying it; a client shows it only once it is
        // in the world.
        Show(kind, stats, scene, position, direction, team);
    }

    /// <summary>
    /// Putting a projectile in where someone else's shot comes from, by the game's own
    /// routine (its own settings, its own team), so it hurts whoever it is pointed at
    /// and does nothing when it hits nothing.
    /// </summary>
    private static void Show(byte kind, string statsName, string scene, Vector3 position, Vector3 direction, byte team)
    {
        PlayerData player = MainGame.PlayerData;
        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        // Only x is checked for NaN, so a NaN in another component is not caught here.
        if (player == null || body == null || float.IsNaN(position.x) || float.IsNaN(direction.x))
        {
            return;
        }
        if (scene.Length > 0 && !string.IsNullOrEmpty(player.currentGameSceneId) && player.currentGameSceneId != scene)
        {
            return; // someone else's shot, somewhere else: there is nothing here to show it in
        }
        Vector3 me = body.transform.position;
        // Squared distances are compared to avoid a square root: with ShowWithin at 60, anything
        // beyond 3600 squared units is skipped.
        if ((me - position).sqrMagnitude > ShowWithin * ShowWithin)
        {
            return;
        }
        ProjectileStats stats = Stats(statsName);
        if (stats == null)
        {
            return;
        }

        // The context carries the sender's team and no attacker, so the copy strikes whatever that
        // team's shot would strike.
        AttackContext ctx = new AttackContext(null, (TeamType)team, null, null, position, direction, default, -1, false, null, null);
        Projectile projectile;
        if (kind == KindArrow)
        {
            ArrowProjectile a = ProjectilePool.GetOrCreate<ArrowProjectile>();
            a?.Activate(ctx);
            projectile = a;
        }
        else if (kind == KindSpit)
        {
            SpitProjectile s = ProjectilePool.GetOrCreate<SpitProjectile>();
            s?.Activate(ctx);
            projectile = s;
        }
        else
        {
            return;
        }
        if (projectile == null)
        {
            return;
        }

        // This is raised around Launch because the SendShots postfix runs inside it and calls
        // OnLaunch, which must see the copy.
        launchingCopy++;
        try
        {
            projectile.Launch(stats, position, direction);
        }
        finally
        {
            launchingCopy--;
        }
        Shown++;
        if (!toldShown)
        {
            toldShown = true;
            CoopLog.Info("Showing other players' shots here (" + (kind == KindArrow ? "an arrow" : "spit") + ", '" + statsName + "').");
        }
    }

    /// <summary>
    /// Projectile settings by name: the game's own, as it made the shot. The loaded
    /// settings are read again at most every five seconds.
    /// </summary>
    private static ProjectileStats Stats(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // An entry whose asset has since been destroyed compares as null, so it is looked up again
        // rather than returned.
        if (statsByName.TryGetValue(name, out ProjectileStats cached) && cached != null)
        {
            return cached;
        }
        // An unknown name returns null until five seconds have passed since the last scan, so a
        // stream of unknown shots cannot trigger a full scan every frame.
        if (Time.unscaledTime - statsReadAt < 5f)
        {
            return null;
        }
        statsReadAt = Time.unscaledTime;
        // The scan is over every loaded ProjectileStats, including ones not in the scene; entries
        // are added or replaced, never removed.
        foreach (ProjectileStats stats in Resources.FindObjectsOfTypeAll<ProjectileStats>())
        {
            if (stats != null && !string.IsNullOrEmpty(stats.name))
            {
                statsByName[stats.name] = stats;
            }
        }
        if (!statsByName.TryGetValue(name, out cached))
        {
            CoopLog.Debug("No projectile settings called '" + name + "' here: that shot isn't shown.");
        }
        return cached;
    }

    public static string Describe() => $"sent={Sent} shown={Shown}";
}

/// <summary>
/// A shot launched here, handed to ProjectileSync to be sent on.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Launch))]
internal static class SendShots
{
    private static void Postfix(Projectile __instance, ProjectileStats stats, Vector3 position, Vector3 direction)
    {
        try
        {
            ProjectileSync.OnLaunch(__instance, stats, position, direction);
        }
        catch (System.Exception e)
        {
            CoopLog.Debug("Sending a shot failed: " + e.Message);
        }
    }
}
