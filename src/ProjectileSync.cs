/*
 * Mirrors arrow and spit launches. SendShots, a postfix on Projectile.Launch, calls OnLaunch,
 * which writes the shot message. OnShot reads it, and on the host it checks the sender's quota and
 * relays the shot before Show launches a pooled copy here. While that copy launches, launchingCopy
 * is raised, so the same postfix ignores it. Settings are found by asset name through a cached,
 * throttled scan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Shows other players' arrows and spit at their own place.
///
/// Whoever shoots sends the shot (its settings' name, scene, position,
/// direction and team) to the others; the host passes a client's shot on to
/// the rest. Each machine launches its own copy, only within 60 units of its
/// player and in the same scene. Copies launched here are not sent again.
/// </summary>
internal static class ProjectileSync
{
    /// <summary>
    /// First byte of a shot message, written by Write. OnShot expects this byte to have been read
    /// already.
    /// </summary>
    public const byte OpShot = 10;
    private const byte KindArrow = 1;
    private const byte KindSpit = 2;
    private const float ShowWithin = 60f;

    /// <summary>
    /// Field refs into the private attackContext give the shot's team.
    /// </summary>
    private static readonly AccessTools.FieldRef<ArrowProjectile, AttackContext> ArrowContext =
        AccessTools.FieldRefAccess<ArrowProjectile, AttackContext>("attackContext");
    private static readonly AccessTools.FieldRef<SpitProjectile, AttackContext> SpitContext =
        AccessTools.FieldRefAccess<SpitProjectile, AttackContext>("attackContext");
    /// <summary>
    /// Settings found by asset name. Each scan of loaded assets adds to it.
    /// </summary>
    private static readonly Dictionary<string, ProjectileStats> statsByName = new Dictionary<string, ProjectileStats>();
    /// <summary>
    /// Starts far back, so the first unknown name triggers a scan at once.
    /// </summary>
    private static float statsReadAt = -100f;
    /// <summary>
    /// A counter, so nested launches still balance.
    /// </summary>
    private static int launchingCopy;
    /// <summary>
    /// The first shown shot is logged once per session.
    /// </summary>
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

    public static void OnLaunch(Projectile projectile, ProjectileStats stats, Vector3 position, Vector3 direction)
    {
        if (launchingCopy > 0 || projectile == null || stats == null)
        {
            return;
        }
        // The host sends only while in game with ready clients, and a client only once it is in
        // the world.
        bool asHost = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame;
        bool asClient = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
        if (!asHost && !asClient)
        {
            return;
        }

        byte kind;
        LazyConsts.Fighting.TeamType team;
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
            // Other projectile types are not sent.
            return;
        }

        using (FastBufferWriter writer = CoopMessages.NewWriter())
        {
            // A using variable can't be passed by ref, so a copy is written to.
            FastBufferWriter w = writer;
            // The scene is empty without player data, and Show then skips the scene check.
            Write(ref w, kind, stats.name, MainGame.PlayerData?.currentGameSceneId ?? "", position, direction, (byte)team);
            if (asHost)
            {
                // The last argument is the client left out: none here, and the shooter when OnShot
                // relays.
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced, null);
            }
            else
            {
                CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
            }
        }
        Sent++;
    }

    /// <summary>
    /// The field order must match the reads in OnShot.
    /// </summary>
    private static void Write(ref FastBufferWriter w, byte kind, string stats, string scene, Vector3 position, Vector3 direction, byte team)
    {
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
        reader.ReadValueSafe(out byte kind);
        string stats = CoopMessages.ReadString(ref reader);
        string scene = CoopMessages.ReadString(ref reader);
        Vector3 position = CoopMessages.ReadVector3(ref reader);
        Vector3 direction = CoopMessages.ReadVector3(ref reader);
        reader.ReadValueSafe(out byte team);

        if (CoopSession.Role == CoopRole.Host)
        {
            // A shot over the sender's quota is neither relayed nor shown.
            if (!HostGuard.Within(sender, "shots", 600, ShowWithin, "sent shots"))
            {
                return;
            }
            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = writer;
                Write(ref w, kind, stats, scene, position, direction, team);
                // The shot is relayed to every ready client but the sender. Then the host shows it
                // too.
                CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced, sender);
            }
        }
        else if (!CoopSession.ClientInWorld)
        {
            return;
        }
        Show(kind, stats, scene, position, direction, team);
    }

    private static void Show(byte kind, string statsName, string scene, Vector3 position, Vector3 direction, byte team)
    {
        PlayerData player = MainGame.PlayerData;
        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        // Only the x parts are checked for NaN.
        if (player == null || body == null || float.IsNaN(position.x) || float.IsNaN(direction.x))
        {
            return;
        }
        // An empty scene on either side passes, and only two named, different scenes stop the
        // shot.
        if (scene.Length > 0 && !string.IsNullOrEmpty(player.currentGameSceneId) && player.currentGameSceneId != scene)
        {
            return;
        }
        // Squared distances avoid a square root. A shot 70 units away gives 4900 > 3600, so it is
        // not shown.
        if ((body.transform.position - position).sqrMagnitude > ShowWithin * ShowWithin)
        {
            return;
        }
        ProjectileStats stats = Stats(statsName);
        if (stats == null)
        {
            return;
        }

        // The context carries only team, position and direction; there is no attacker.
        AttackContext context = new AttackContext(null, (LazyConsts.Fighting.TeamType)team, null, null, position, direction, default(Vector3), -1, false, null, null);
        Projectile projectile;
        if (kind == KindArrow)
        {
            ArrowProjectile arrow = ProjectilePool.GetOrCreate<ArrowProjectile>();
            arrow?.Activate(context);
            projectile = arrow;
        }
        else if (kind == KindSpit)
        {
            SpitProjectile spit = ProjectilePool.GetOrCreate<SpitProjectile>();
            spit?.Activate(context);
            projectile = spit;
        }
        else
        {
            return;
        }
        if (projectile == null)
        {
            return;
        }

        // The finally lowers the counter even if Launch throws, so later real shots are still
        // sent.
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

    private static ProjectileStats Stats(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        if (statsByName.TryGetValue(name, out ProjectileStats stats) && stats != null)
        {
            return stats;
        }
        // Rescans happen at most once every 5 seconds. A name missing in between gives null
        // without a scan.
        if (Time.unscaledTime - statsReadAt < 5f)
        {
            return null;
        }
        statsReadAt = Time.unscaledTime;
        foreach (ProjectileStats found in Resources.FindObjectsOfTypeAll<ProjectileStats>())
        {
            if (found != null && !string.IsNullOrEmpty(found.name))
            {
                // Among assets with the same name, the one found later wins.
                statsByName[found.name] = found;
            }
        }
        if (!statsByName.TryGetValue(name, out stats))
        {
            CoopLog.Debug("No projectile settings called '" + name + "' here: that shot isn't shown.");
        }
        return stats;
    }

    public static string Describe()
    {
        return string.Format("sent={0} shown={1}", Sent, Shown);
    }
}

[HarmonyPatch(typeof(Projectile), "Launch")]
internal static class SendShots
{
    private static void Postfix(Projectile __instance, ProjectileStats stats, Vector3 position, Vector3 direction)
    {
        try
        {
            ProjectileSync.OnLaunch(__instance, stats, position, direction);
        }
        catch (Exception e)
        {
            // A failure in sending is logged at debug level, and the local shot goes on.
            CoopLog.Debug("Sending a shot failed: " + e.Message);
        }
    }
}
