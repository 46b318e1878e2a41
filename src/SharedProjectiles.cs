/*
 * Shows each player's arrows and spit to the other players as local copies. A postfix on
 * Projectile.Launch hands every launch to OnLaunch, which writes one shot message. A client sends
 * that message to the host, and the host sends it to its ready clients. OnShot reads a received
 * shot; the host first relays it to the other ready clients if the sender is within its rate
 * limit, then every receiver passes it to Show. Show launches a pooled copy while launchingCopy is
 * raised, so the copy's own Launch reaches OnLaunch but is not sent again.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Other players' ranged shots (arrows and spit), shown as local copies. A shot is sent with
    /// its kind, stats, scene, position, direction and team; a copy is launched from the same
    /// place in the same direction. Copies are not sent on again.
    /// </summary>
    internal static class ProjectileSync
    {
        /// <summary>
        /// Written first in every shot so receivers on the combat channel can tell the op apart;
        /// the kind byte that follows is KindArrow or KindSpit.
        /// </summary>
        public const byte OpShot = 10;
        private const byte KindArrow = 1;
        private const byte KindSpit = 2;

        /// <summary>
        /// Field references to each projectile type's private attackContext, read only to learn
        /// which team fired the shot.
        /// </summary>
        private static readonly AccessTools.FieldRef<ArrowProjectile, AttackContext> ArrowContext =
            AccessTools.FieldRefAccess<ArrowProjectile, AttackContext>("attackContext");

        private static readonly AccessTools.FieldRef<SpitProjectile, AttackContext> SpitContext =
            AccessTools.FieldRefAccess<SpitProjectile, AttackContext>("attackContext");

        /// <summary>
        /// Cache of ProjectileStats assets keyed by asset name and filled by Stats; statsReadAt
        /// starts far enough back that the first lookup scans at once.
        /// </summary>
        private static readonly Dictionary<string, ProjectileStats> statsByName =
            new Dictionary<string, ProjectileStats>();

        private static float statsReadAt = -100f;
        /// <summary>
        /// Passed to HostGuard.Within together with 600, and used in Show as the distance within
        /// which a received shot is shown.
        /// </summary>
        private const float ShowWithin = 60f;

        /// <summary>
        /// A counter rather than a flag, so a copy launched while another copy's Launch is still
        /// running is still recognised as a copy.
        /// </summary>
        private static int launchingCopy;
        private static bool toldShown;

        public static int Sent;
        public static int Shown;

        /// <summary>
        /// Clears the cache, the launch guard and the counters for a new session; statsReadAt goes
        /// back to -100 so the next lookup rescans immediately.
        /// </summary>
        public static void Reset()
        {
            statsByName.Clear();
            statsReadAt = -100f;
            launchingCopy = 0;
            toldShown = false;
            Sent = 0;
            Shown = 0;
        }

        public static void OnLaunch(Projectile projectile, ProjectileStats stats,
                                    Vector3 position, Vector3 direction)
        {
            if (launchingCopy > 0 || projectile == null || stats == null)
            {
                return; // a copy of someone's own shot passes through here too
            }

            // The host sends only once it is in the game with at least one ready client, and a
            // client only once it is in the world; otherwise the launch stays local.
            bool asHost = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients &&
                          CoopSession.IsInGame;
            bool asClient = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
            if (!asHost && !asClient)
            {
                return;
            }

            byte kind;
            LazyConsts.Fighting.TeamType team;
            var arrow = projectile as ArrowProjectile;
            if (arrow != null)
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
                // A projectile of any other type is not sent.
                return;
            }

            // An empty scene means unknown, and Show treats it as matching any scene.
            string scene = MainGame.PlayerData?.currentGameSceneId ?? "";

            // The writer is disposed after sending; ReliableSequenced delivers the shots in the
            // order they were sent.
            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = writer;
                Write(ref w, kind, stats.name, scene, position, direction, (byte)team);
                if (asHost)
                {
                    CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced, null);
                }
                else
                {
                    CoopMessages.SendToHost("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced);
                }
            }

            // Counts shots handed to the send call, not shots confirmed as received.
            Sent++;
        }

        /// <summary>
        /// The same layout serves a shot fired here and one the host relays, and OnShot reads the
        /// fields back in this order; null names are written as empty strings.
        /// </summary>
        private static void Write(ref FastBufferWriter w, byte kind, string stats, string scene,
                                  Vector3 position, Vector3 direction, byte team)
        {
            w.WriteValueSafe(OpShot);
            w.WriteValueSafe(kind);
            CoopMessages.WriteString(ref w, stats ?? "");
            CoopMessages.WriteString(ref w, scene ?? "");
            CoopMessages.WriteVector3(ref w, position);
            CoopMessages.WriteVector3(ref w, direction);
            w.WriteValueSafe(team);
        }

        /// <summary>
        /// Reading starts at the kind byte, so the OpShot byte has already been consumed before
        /// this is called.
        /// </summary>
        public static void OnShot(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte kind);
            string statsName = CoopMessages.ReadString(ref reader);
            string scene = CoopMessages.ReadString(ref reader);
            Vector3 position = CoopMessages.ReadVector3(ref reader);
            Vector3 direction = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out byte team);

            // The host drops the shots of a sender that fails HostGuard.Within, neither relaying
            // nor showing them; otherwise it relays the same fields to every ready client except
            // the sender, then shows the shot itself.
            if (CoopSession.Role == CoopRole.Host)
            {
                if (!HostGuard.Within(sender, "shots", 600, ShowWithin, "sent shots"))
                {
                    return;
                }

                using (FastBufferWriter writer = CoopMessages.NewWriter())
                {
                    FastBufferWriter w = writer;
                    Write(ref w, kind, statsName, scene, position, direction, team);
                    CoopMessages.SendToReadyClients("GK2Coop.Combat", w, NetworkDelivery.ReliableSequenced,
                                                    sender);
                }
            }
            else if (!CoopSession.ClientInWorld)
            {
                // A client that isn't in the world yet drops the shot.
                return;
            }

            Show(kind, statsName, scene, position, direction, team);
        }

        // Shots from another scene, or farther off than ShowWithin, are not shown.
        private static void Show(byte kind, string statsName, string scene,
                                 Vector3 position, Vector3 direction, byte team)
        {
            PlayerData data = MainGame.PlayerData;
            var body = MainGame.PlayerController?.PhysicalBody;
            // A NaN in the x of the position or of the direction stops here, so no copy is
            // launched from it.
            if (data == null || body == null || float.IsNaN(position.x) || float.IsNaN(direction.x))
            {
                return;
            }

            // A shot is dropped only when both scene ids are known and differ; for example, scene
            // 'a' against our 'b' is dropped, while an empty scene is shown.
            if (scene.Length > 0 && !string.IsNullOrEmpty(data.currentGameSceneId) &&
                data.currentGameSceneId != scene)
            {
                return;
            }

            // Comparing squared distances avoids a square root: with ShowWithin at 60 the bound is
            // 3600, so a shot 61 units away (3721) isn't shown.
            if ((body.transform.position - position).sqrMagnitude > ShowWithin * ShowWithin)
            {
                return;
            }

            ProjectileStats projectileStats = Stats(statsName);
            if (projectileStats == null)
            {
                return;
            }

            // The copy's context carries only the team, position and direction; the attacker,
            // fighter, item, attack component and damage effects are all null.
            var context = new AttackContext((ICombatEntity)null, (LazyConsts.Fighting.TeamType)team,
                                            (FighterDef)null, (ItemDef)null, position, direction,
                                            default(Vector3), -1, false, (AttackComponent)null,
                                            (DamageEffectSettings)null);
            Projectile copy;
            if (kind == KindArrow)
            {
                ArrowProjectile arrow = ProjectilePool.GetOrCreate<ArrowProjectile>();
                arrow?.Activate(context);
                copy = arrow;
            }
            else if (kind == KindSpit)
            {
                SpitProjectile spit = ProjectilePool.GetOrCreate<SpitProjectile>();
                spit?.Activate(context);
                copy = spit;
            }
            else
            {
                return;
            }

            if (copy == null)
            {
                return;
            }

            // The guard is raised only around Launch and is lowered in finally, so an exception
            // from Launch doesn't leave later shots unsent.
            launchingCopy++;
            try
            {
                copy.Launch(projectileStats, position, direction);
            }
            finally
            {
                launchingCopy--;
            }

            Shown++;
            // Only the first shown shot of a session is logged; Reset clears toldShown.
            if (!toldShown)
            {
                toldShown = true;
                CoopLog.Info("Showing other players' shots here (" +
                             (kind == KindArrow ? "an arrow" : "spit") + ", '" + statsName + "').");
            }
        }

        // Projectile settings are looked up by asset name, rescanned at most every five seconds.
        private static ProjectileStats Stats(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A cached entry is used when present; a destroyed Unity object compares equal to
            // null, so it falls through to a rescan.
            if (statsByName.TryGetValue(name, out ProjectileStats stats) && stats != null)
            {
                return stats;
            }

            // A miss within five seconds of the last scan returns null without scanning, so an
            // unknown name costs at most one scan every five seconds.
            if (Time.unscaledTime - statsReadAt < 5f)
            {
                return null;
            }

            statsReadAt = Time.unscaledTime;
            // FindObjectsOfTypeAll also returns loaded assets that aren't in any scene; a later
            // asset with the same name overwrites an earlier one.
            foreach (ProjectileStats s in Resources.FindObjectsOfTypeAll<ProjectileStats>())
            {
                if (s != null && !string.IsNullOrEmpty(s.name))
                {
                    statsByName[s.name] = s;
                }
            }

            // Returns null when the name is still missing after a full scan.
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

    // Only shots that started here are sent; copies are skipped in OnLaunch.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Launch))]
    internal static class SendShots
    {
        /// <summary>
        /// A failure is only logged at debug level, and the game's own launch has already run by
        /// the time this postfix does.
        /// </summary>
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
}
