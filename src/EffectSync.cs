using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.PlayerLoop;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GK2Coop
{
    // Effects on world objects and characters, sent as they happen: hits (both
    // ways), deaths, animator states, layers and triggers, story steps, notes,
    // timelines, scripted attacks, the story's armor and the fight sectors'
    // flags. The receiving side replays each one on its own copy.
    internal static class EffectSync
    {
        private const byte OpHit = 1;
        private const byte OpDeath = 2;
        private const byte OpAnimState = 3;
        private const byte OpAnimLayer = 4;
        private const byte OpAnimTrigger = 5;
        private const byte OpCustomTrigger = 6;
        private const byte OpPlayerTrigger = 7;  // a plain trigger name on the host's character
        private const byte OpObjectTrigger = 8;  // a trigger name on the scene object at a path
        private const byte OpInteractionEvent = 9;  // one of an object's story (InteractionEvent) steps, toggled
        private const byte OpNote = 10;          // a note window opened on the host - "" when it closes
        private const byte OpInteractionEventList = 11;  // an object's whole InteractionEvents list
        private const byte OpAnimController = 12;  // a LazyAnimationController switched on/off on an object
        private const byte OpArmor = 13;           // the story equipping or taking off its armor/sword
        private const byte OpSector = 14;          // a fight sector changed hands
        private const byte OpDirectorPlay = 15;    // a Wgo's PlayableDirector playing its timeline
        private const byte OpAttackEmulation = 16; // the story playing a scripted attack (Wgo:PerformAttack) - bow or sword
        private const byte OpPlayerState = 17;     // the host character's state, sword up/down and so on
        private const byte OpSectorProgress = 18;  // a fight flag's height between changes of hands
        public const byte OpPlayerSound = 19;      // a sound one of our characters makes

        /// <summary>
        /// Set while a received effect is being replayed, so the game's own callbacks that the
        /// replay sets off (hits, deaths, animator calls) are not sent out again; HostSends and
        /// ClientSends both check it.
        /// </summary>
        public static bool ApplyingRemote;
        // the client whose hit caused the next death: it isn't sent the replay
        public static ulong? KillFromClient;
        /// <summary>
        /// Counters for Describe only: Sent counts every message, including resends and per-client
        /// catch-up, and Applied counts replays that found something to act on.
        /// </summary>
        public static int Sent, Applied;
        private static readonly Dictionary<string, float> pendingDirectors = new Dictionary<string, float>();  // a timeline played before its view spawned, retried on Tick
        // Fight sectors that changed hands during the fight, resent to a client that comes in.
        private static readonly List<(int line, int sector, int team)> sectorChanges = new List<(int, int, int)>();
        /// <summary>
        /// Reaches the point's private capture event so RedrawFlagHud can call just the HUD
        /// subscribers rather than everything listening to a capture.
        /// </summary>
        private static readonly AccessTools.FieldRef<FightingCapturePoint, Action<FightingCapturePoint>> CapturedField =
            AccessTools.FieldRefAccess<FightingCapturePoint, Action<FightingCapturePoint>>("OnCapturedByTeam");
        private static readonly MethodInfo SetProgressMethod =
            AccessTools.Method(typeof(FightingCapturePoint), "SetProgress");
        /// <summary>
        /// Last flag height sent per "line/sector" key; a flag goes out again only once it has
        /// moved by 0.01 or more, or once the map is cleared.
        /// </summary>
        private static readonly Dictionary<string, float> sentFlagHeights = new Dictionary<string, float>();
        /// <summary>
        /// When each flag's occupants were last logged, keyed like sentFlagHeights, so the log
        /// shows a busy flag at most every 3 seconds.
        /// </summary>
        private static readonly Dictionary<string, float> loggedOccupants = new Dictionary<string, float>();
        private static readonly MethodInfo SetVfxMethod =
            AccessTools.Method(typeof(FightingCapturePoint), "SetVfxActive");
        /// <summary>
        /// The private nested enum SetVfxActive takes; SetCaptureState builds its value from a
        /// plain int (1 steady, 2 up, 3 down), so if either lookup fails the effect is skipped.
        /// </summary>
        private static readonly Type CaptureStateType =
            AccessTools.Inner(typeof(FightingCapturePoint), "CaptureProgress");
        // flags showing a capture effect, and when each one goes back to steady
        private static readonly Dictionary<FightingCapturePoint, float> capturing = new Dictionary<FightingCapturePoint, float>();

        // a note window opened on the host, watched until it closes
        private static bool noteOpen;
        private static UINotesWindow noteWindow;
        private static bool noteFromHost;  // the window on our screen is the host's note - closing it means closing that window
        private const float NoteRange = 25f;

        /// <summary>
        /// The host only sends once a client is ready, and never while replaying something it was
        /// sent, or an echo would go back out.
        /// </summary>
        private static bool HostSends => CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && !ApplyingRemote;
        /// <summary>
        /// A client also stays quiet while WorldSync is applying host state, because the hits and
        /// animator changes that sets off are the host's, not ours.
        /// </summary>
        private static bool ClientSends => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !ApplyingRemote && !WorldSync.ApplyingRemote;

        /// <summary>
        /// Called between sessions. It leaves the flag height, logged occupant and capture effect
        /// maps alone; the height map empties itself on the next Tick outside a fight.
        /// </summary>
        public static void Reset()
        {
            ApplyingRemote = false;
            KillFromClient = null;
            noteOpen = false;
            noteWindow = null;
            noteFromHost = false;
            pendingDirectors.Clear();
            sectorChanges.Clear();
            Sent = Applied = 0;
        }

        // A hit our game applied to a world object, sent to the others.
        public static void OnLocalHit(WgoData data, bool isFirstHit)
        {
            // Both host and client send hits; either one may be the side the hit came from.
            if (data?.UniqueId == null || (!HostSends && !ClientSends)) return;
            // On the host a hit made by the host itself is recorded against the host's own client
            // id; a client's hit is recorded when it arrives in OnEffects.
            if (CoopSession.Role == CoopRole.Host) DropSync.NoteHarvestHit(data, CoopNetwork.LocalClientId);
            // -1 stands for "no HP component"; the receiver gets it as it is.
            var hp = data.HpComponent != null ? data.HpComponent.Hp : -1;
            var max = data.HpComponent != null ? data.HpComponent.MaxHpValue : -1;
            CombatSync.NoteLocalHit(data);  // so the next frame's resend doesn't mistake this for an edit of our own
            Send(null, w =>
            {
                w.WriteValueSafe(OpHit);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                w.WriteValueSafe((byte)(isFirstHit ? 1 : 0));
                w.WriteValueSafe(hp);
                w.WriteValueSafe(max);
                // the object's definition id: a hit on something that has since
                // become another object is ignored
                CoopMessages.WriteString(ref w, data.id ?? "");
            });
        }

        // An object dying on the host, replayed on the clients' copies.
        public static void OnLocalDeath(WgoData data)
        {
            if (data?.UniqueId == null || !HostSends) return;
            // Sent to every ready client except the one whose hit caused the death, since that
            // client has already played it. KillFromClient is set elsewhere and is not cleared
            // here.
            Send(KillFromClient, w =>
            {
                w.WriteValueSafe(OpDeath);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
            });
            CoopLog.Debug($"Death of {data.id} sent for replay.");
        }

        // The host's copy of an object entered an animator state; the client's copy plays it.
        public static void OnLocalAnimState(WgoData data, AnimationState state)
        {
            if (data?.UniqueId == null || !HostSends) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpAnimState);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                w.WriteValueSafe((int)state);
            });
        }

        // An animator layer weight set on the host's copy of an object
        public static void OnLocalAnimLayer(WgoData data, int layer, float weight)
        {
            if (data?.UniqueId == null || !HostSends) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpAnimLayer);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                w.WriteValueSafe(layer);
                w.WriteValueSafe(weight);
            });
        }
        // an animator trigger on the host's copy; persistent ones go as custom animation triggers
        public static void OnLocalAnimTrigger(WgoData data, string trigger, bool persistent)
        {
            if (data?.UniqueId == null || !HostSends) return;
            Send(null, w =>
            {
                w.WriteValueSafe(persistent ? OpCustomTrigger : OpAnimTrigger);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                CoopMessages.WriteString(ref w, trigger ?? "");
            });
        }
        // the host character's animator trigger: the client's stand-in and its copy
        // of the host's character play it too
        public static void OnHostPlayerTrigger(string trigger)
        {
            // The uid slot is written empty here because the receiver sends this op to the host's
            // character and never looks up an object for it.
            if (!HostSends || string.IsNullOrEmpty(trigger)) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpPlayerTrigger);
                CoopMessages.WriteString(ref w, "");
                CoopMessages.WriteString(ref w, trigger);
            });
            CoopLog.Debug($"Host character animation trigger '{trigger}' sent.");
        }

        // the host character's state (sword up/down)
        public static void OnHostPlayerState(AnimationState state)
        {
            if (!HostSends) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpPlayerState);
                CoopMessages.WriteString(ref w, "");
                w.WriteValueSafe((int)state);
            });
            CoopLog.Debug($"Host character animation state '{state}' sent.");
        }

        // An animator trigger on a scene object, sent by its path.
        public static void OnHostObjectTrigger(GameObject target, string trigger)
        {
            if (!HostSends || target == null || string.IsNullOrEmpty(trigger)) return;
            // The receiver finds the object with GameObject.Find on this path, so a path that is
            // not unique can reach a different object of the same name.
            var path = PathOf(target.transform);
            Send(null, w =>
            {
                w.WriteValueSafe(OpObjectTrigger);
                CoopMessages.WriteString(ref w, path);
                CoopMessages.WriteString(ref w, trigger);
            });
        }

        /// <summary>
        /// Builds "/Root/Child/Leaf" from the top of the hierarchy down. For example, a leaf
        /// "Lever" under "Gate" under "Castle" gives "/Castle/Gate/Lever".
        /// </summary>
        private static string PathOf(Transform transform)
        {
            var names = new List<string>();
            for (var t = transform; t != null; t = t.parent) names.Add(t.name);
            names.Reverse();
            return "/" + string.Join("/", names);
        }

        // The host sends to one client, or to every ready client bar one; a client
        // sends to the host.
        private delegate void WriteBody(FastBufferWriter writer);
        /// <summary>
        /// The host sends host effects over a fragmented channel so long story lists and attack
        /// target lists fit. A client sends only small hits to the host, on ReliableSequenced.
        /// onlyTo wins over except.
        /// </summary>
        private static void Send(ulong? except, WriteBody body, ulong? onlyTo = null)
        {
            using (var w = CoopMessages.NewWriter())
            {
                body(w);
                if (CoopSession.Role == CoopRole.Host && onlyTo != null) CoopMessages.SendTo("GK2Coop.Effects", onlyTo.Value, w, NetworkDelivery.ReliableFragmentedSequenced);
                else if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToReadyClients("GK2Coop.Effects", w, NetworkDelivery.ReliableFragmentedSequenced, except);
                else CoopMessages.SendToHost("GK2Coop.Effects", w, NetworkDelivery.ReliableSequenced);
            }
            // Counts one message, whether it went to a single client or to all of them.
            Sent++;
        }

        // A story step (Wgo.InteractionEvents) added to or removed from the host's copy.
        public static void OnHostInteractionEvent(WgoData data, string eventId, bool isFake, bool add)
        {
            if (!HostSends || data?.UniqueId == null || string.IsNullOrEmpty(eventId)) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpInteractionEvent);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                CoopMessages.WriteString(ref w, eventId);
                w.WriteValueSafe((byte)(isFake ? 1 : 0));
                w.WriteValueSafe((byte)(add ? 1 : 0));
            });
        }
        // the whole InteractionEvents list, step for step, to everyone
        public static void OnHostInteractionEventsUsed(WgoData data)
        {
            if (!HostSends || data?.UniqueId == null) return;
            SendInteractionEventList(data, null);
        }
        // the same list, to one client
        public static void SendInteractionEvents(WgoData data, ulong clientId)
        {
            // Per-client catch-up of one object's list; sent even when no client is ready yet,
            // because it targets one client directly.
            if (CoopSession.Role == CoopRole.Host && data?.UniqueId != null) SendInteractionEventList(data, clientId);
        }
        private static void SendInteractionEventList(WgoData data, ulong? onlyTo)
        {
            // Null steps are left out, so the receiver compares against the non-null steps only,
            // in order; a null Events list goes out as a count of 0.
            var events = data.Events?.Where(e => e != null).ToList() ?? new List<InteractionEvent>();
            Send(null, w =>
            {
                w.WriteValueSafe(OpInteractionEventList);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                w.WriteValueSafe(events.Count);
                foreach (var e in events)
                {
                    CoopMessages.WriteString(ref w, e.str ?? "");
                    w.WriteValueSafe((byte)(e.isFake ? 1 : 0));
                }
            }, onlyTo);
        }

        // A LazyAnimationController on the host's copy of an object switched on or off.
        public static void OnHostAnimController(WgoData data, bool enable)
        {
            if (!HostSends || data?.UniqueId == null) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpAnimController);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                w.WriteValueSafe((byte)(enable ? 1 : 0));
            });
            CoopLog.Debug($"Animation controller of {data.id} {(enable ? "on" : "off")} sent.");
        }

        // A Wgo's PlayableDirector started playing on the host: the clients play
        // their own copy's director.
        public static void OnHostDirectorPlay(WgoData data)
        {
            if (!HostSends || data?.UniqueId == null) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpDirectorPlay);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
            });
            CoopLog.Debug($"Timeline of {data.id} started: sent.");
        }

        // A character's scripted attack: 0 = one shot, 1 = start the repeating loop,
        // anything else stops it. A client's copy emulates it.
        public static void OnHostAttackEmulation(bool sword, WgoData attacker, List<WgoData> targets, int action, float delay)
        {
            if (!HostSends || attacker?.UniqueId == null) return;
            var ids = (targets ?? new List<WgoData>()).Where(t => t?.UniqueId != null).Select(t => t.UniqueId.Id).ToList();
            Send(null, w =>
            {
                w.WriteValueSafe(OpAttackEmulation);
                CoopMessages.WriteString(ref w, attacker.UniqueId.Id);
                w.WriteValueSafe((byte)(sword ? 1 : 0));
                w.WriteValueSafe(action);
                w.WriteValueSafe(delay);
                w.WriteValueSafe(ids.Count);
                foreach (var id in ids) CoopMessages.WriteString(ref w, id);
            });
        }

        // The host's story timeline: start its director on the copy's own view (false
        // while the view hasn't spawned yet).
        private static bool PlayDirector(string uid)
        {
            // The view is looked up by the object's own UniqueId, which is the same id the host
            // sent.
            var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
            var view = data != null ? GameScene.GetWgoViewGlobal(data.UniqueId) : null;
            var director = view != null ? view.GetComponentInChildren<PlayableDirector>(true) : null;
            if (director == null) return false;
            // the view's chunking flag is held until the timeline stops
            ChunkedObjectUtility.UpdateFlag(view, ChunkingIgnoreType.ChunkingIgnoreIsInactive, true);
            // Unsubscribing before subscribing keeps a single handler on the director even if the
            // same timeline is played twice.
            director.stopped -= OnTimelineStopped;
            director.stopped += OnTimelineStopped;
            director.Play();
            CoopLog.Info($"Playing the timeline of {data.id} (the host's story).");
            return true;
        }
        private static void OnTimelineStopped(PlayableDirector director)
        {
            if (director == null) return;
            director.stopped -= OnTimelineStopped;
            // Looks for a Wgo above the director, where PlayDirector set the flag, so the flag
            // that is cleared is the same one that was set.
            var wgo = director.GetComponentInParent<Wgo>();
            if (wgo != null) ChunkedObjectUtility.UpdateFlag(wgo, ChunkingIgnoreType.ChunkingIgnoreIsInactive, false);
        }

        private static void ApplyAttackEmulation(WgoData attacker, bool sword, int action, float delay, List<WgoData> targets)
        {
            var view = attacker != null ? GameScene.GetWgoViewGlobal(attacker.UniqueId) : null;
            if (view == null) return;
            var ac = view.GetComponentInChildren<AttackComponent>();
            var anim = view.GetComponentInChildren<AnimationComponent>();
            if (ac == null || anim == null) return;
            if (sword)
            {
                var emu = view.GetComponentInChildren<SwordAttackEmulationComponent>();
                // The sword emulator is only set up when it is added; one that already exists
                // keeps the attack and animation components it had.
                if (emu == null) { emu = view.gameObject.AddComponent<SwordAttackEmulationComponent>(); emu.Init(ac, anim); }
                switch (action)
                {
                    case 0: emu.PerformAttack(); break;
                    case 1: emu.StartLoop(delay); break;
                    default: emu.StopLoop(); break;
                }
            }
            else
            {
                var emu = view.GetComponentInChildren<BowAttackEmulationComponent>();
                if (emu == null) emu = view.gameObject.AddComponent<BowAttackEmulationComponent>();
                // The bow emulator is set up again and given its targets on every message, so each
                // shot aims at the host's current list, which may be empty.
                emu.Init(ac, anim);
                emu.SetTargets(targets);
                switch (action)
                {
                    case 0: emu.PerformAttack(delay, null); break;
                    case 1: emu.StartLoop(delay); break;
                    default: emu.StopLoop(); break;
                }
            }
            CoopLog.Debug($"{attacker.id}'s scripted {(sword ? "sword" : "bow")} attack ({action}) as on the host.");
        }

        // The story equipping or taking off the player's armor and sword on the
        // host: partners do the same.
        public static void OnHostArmor(bool enabled, bool withArmor, bool withSword, bool withHelmet)
        {
            if (!HostSends) return;
            Send(null, w =>
            {
                w.WriteValueSafe(OpArmor);
                CoopMessages.WriteString(ref w, "");            // the player, no object
                w.WriteValueSafe((byte)(enabled ? 1 : 0));
                w.WriteValueSafe((byte)(withArmor ? 1 : 0));
                w.WriteValueSafe((byte)(withSword ? 1 : 0));
                w.WriteValueSafe((byte)(withHelmet ? 1 : 0));
            });
            CoopLog.Info($"Story {(enabled ? "equipped" : "took off")} armor{(withSword ? " and sword" : "")}: partners too.");
        }
        /// <summary>
        /// Runs on a client only, as the host's story called it on the host. Taking gear off always
        /// unequips the weapon, and takes off the armor only when withArmor is set.
        /// </summary>
        private static void ApplyArmor(bool enabled, bool withArmor, bool withSword, bool withHelmet)
        {
            var player = MainGame.PlayerController;
            if (player == null) return;
            if (enabled)
            {
                // Gives the player the gear to wear before the armor view is switched on; with
                // withSword the weapon comes too.
                FightGear.EnsureOwn(player, withSword);
                player.SetArmorView(true, null, withHelmet);
                if (withSword) FightGear.DrawWeapon(player);
            }
            else
            {
                player.AttackComponent.UnequipWeapon();
                if (withArmor) player.SetArmorView(false, null, true);
            }
            CoopLog.Info($"{(enabled ? "Equipped" : "Took off")} the story's armor{(withSword ? " and sword" : "")}, as the host.");
        }

        // ---------- the fight arena sectors ----------

        // Forgets the recorded sector changes.
        public static void ClearSectorChanges()
        {
            sectorChanges.Clear();
        }

        /// <summary>
        /// Called on the host for every owner change, fight or not. The change is sent to clients
        /// already in the fight, and it is recorded for later joiners only while a fight is on.
        /// </summary>
        public static void OnHostSector(FightingCapturePoint point, LazyConsts.Fighting.TeamType team)
        {
            if (CoopSession.Role != CoopRole.Host || point == null) return;
            var current = LazyBearTechnology.LazySingleton<FightingGameController>.Instance;
            var level = current?.CurrentLevel;
            if (level == null) return;
            // Finds the point's line and sector indexes; clients locate the flag by these indexes,
            // because the point object itself can't be sent.
            for (var line = 0; line < level.FightingLines.Count; line++)
            {
                var sectors = level.FightingLines[line]?.sectors;
                if (sectors == null) continue;
                for (var sector = 0; sector < sectors.Count; sector++)
                {
                    if (sectors[sector] == null || sectors[sector].point != point) continue;
                    // recorded while a fight is on, unless it's the sector's default owner on a sector that never changed
                    if (current.CurrentFightState != FightState.None &&
                        (team != point.OwnedByTeamDefault || sectorChanges.Any(c => c.line == line && c.sector == sector)))
                        sectorChanges.Add((line, sector, (int)team));
                    if (HostSends) Send(null, w =>
                    {
                        w.WriteValueSafe(OpSector);
                        CoopMessages.WriteString(ref w, "");
                        w.WriteValueSafe(line);
                        w.WriteValueSafe(sector);
                        w.WriteValueSafe((int)team);
                    });
                    // A point appears in only one sector, so the search stops at the first match.
                    return;
                }
            }
        }

        /// <summary>
        /// Replays every recorded change to one client in order, so the last entry for a sector is
        /// the one that holds. The list grows with each change until ClearSectorChanges runs.
        /// </summary>
        public static void SendSectors(ulong clientId)
        {
            if (CoopSession.Role != CoopRole.Host) return;
            foreach (var c in sectorChanges)
                Send(null, w =>
                {
                    w.WriteValueSafe(OpSector);
                    CoopMessages.WriteString(ref w, "");
                    w.WriteValueSafe(c.line);
                    w.WriteValueSafe(c.sector);
                    w.WriteValueSafe(c.team);
                }, onlyTo: clientId);
            // every flag's height goes out again on the next pass
            sentFlagHeights.Clear();
            CoopLog.Debug($"Sent {sectorChanges.Count} flag changes to {PlayerSync.Get(clientId)?.Label ?? clientId.ToString()}, who just came into the fight.");
        }

        // The capture point at line/sector in our current fight level, or in the
        // host's fight level when we have none.
        private static FightingCapturePoint SectorPoint(int line, int sector)
        {
            // A client may not be in the fight level itself; CombatSync.HostFightLevel names the
            // host's level so flags can still be set on it.
            FightingLevel level = LazyBearTechnology.LazySingleton<FightingGameController>.Instance?.CurrentLevel;
            if (level == null && !string.IsNullOrEmpty(CombatSync.HostFightLevel)) level = MainGame.GetFightingLevel(CombatSync.HostFightLevel);
            // Indexes come from the network, so any out-of-range or missing line or sector gives
            // null instead of throwing.
            return level != null && line >= 0 && line < level.FightingLines.Count && level.FightingLines[line]?.sectors != null &&
                   sector >= 0 && sector < level.FightingLines[line].sectors.Count
                ? level.FightingLines[line].sectors[sector]?.point
                : null;
        }

        // A flag that changed hands on the host: recolour it, and run the effects
        // the point's own action lists would have run.
        private static void ApplySector(int line, int sector, int team)
        {
            var point = SectorPoint(line, sector);
            if (point == null) { CoopLog.Debug($"Fight sector {line}/{sector} isn't in our fight (host level '{CombatSync.HostFightLevel}')."); return; }
            var was = point.OwnedByTeam;
            // The capture and loss actions run only when the owner really changes here, so a
            // resent owner that matches does not run the fog or object switches twice.
            if ((int)was != team) RunCaptureVisuals(point, (LazyConsts.Fighting.TeamType)team, was);
            point.SetOwnedByTeam((LazyConsts.Fighting.TeamType)team);
            // Owning a flag means full height, so 1 is applied whatever the last OpSectorProgress
            // said.
            SetFlagHeight(point, 1f);      // a captured flag sits at the top
            RedrawFlagHud(point);          // the HUD doesn't follow the owner set here on its own
            UpdateBanner(point, (LazyConsts.Fighting.TeamType)team);
            CoopLog.Info($"Fight sector {line}/{sector} now belongs to {(LazyConsts.Fighting.TeamType)team} (host).");
        }

        // The fight overlay's tracked capture points follow the new owner.
        private static void UpdateBanner(FightingCapturePoint point, LazyConsts.Fighting.TeamType team)
        {
            var overlay = LazyBearTechnology.LazySingleton<FightingGameController>.Instance?.UIFightingOverlayData;
            if (overlay == null) return;
            // A neutral flag is dropped from the overlay and a player flag is added once; an enemy
            // flag leaves the overlay's list as it is.
            if (team == LazyConsts.Fighting.TeamType.Neutral) overlay.UntrackCapturePoint(point);
            else if (team == LazyConsts.Fighting.TeamType.Player && !overlay.CapturePoint.ContainsKey(point.GetInstanceID()))
                overlay.TrackCapturePoint(point);
        }

        // the HUD icons and timeline widgets subscribed to the point's capture event
        // redraw from it
        private static void RedrawFlagHud(FightingCapturePoint point)
        {
            var registered = CapturedField(point);
            if (registered == null) return;
            // Only UI subscribers are called; the point's other listeners would run game logic
            // that the host already ran.
            foreach (Delegate subscriber in registered.GetInvocationList())
                if (subscriber.Target is UIFightingCaptureIcon || subscriber.Target is UIFightingTimelineRendererWidget)
                    ((Action<FightingCapturePoint>)subscriber).Invoke(point);
        }

        // A sector changed hands on our copy: run the point's fog and object
        // switches from its capture and loss lists.
        private static void RunCaptureVisuals(FightingCapturePoint point, LazyConsts.Fighting.TeamType captured, LazyConsts.Fighting.TeamType lost)
        {
            FightingLevel level = LazyBearTechnology.LazySingleton<FightingGameController>.Instance?.CurrentLevel;
            void Run(List<CapturePointAction> actions, LazyConsts.Fighting.TeamType team)
            {
                foreach (var action in actions ?? new List<CapturePointAction>())
                {
                    // only the visual actions
                    if (!(action is CPA_SetZombieFogActive || action is CPA_SetGameObjectActive)) continue;
                    // Each action gets both the point and the level overload; the level may be
                    // null here, and a throw from either call only skips that action.
                    try { action.Execute(team, point); action.Execute(team, level); }
                    catch (Exception e) { CoopLog.Debug("A flag's " + action.GetType().Name + " failed here: " + e.Message); }
                }
            }
            // no current level here: the host's fight level
            if (level == null && !string.IsNullOrEmpty(CombatSync.HostFightLevel)) level = MainGame.GetFightingLevel(CombatSync.HostFightLevel);
            Run(point.OnCaptureActions, captured);
            Run(point.OnLostActions, lost);
        }

        private static void SetFlagHeight(FightingCapturePoint point, float progress)
        {
            // Clamped to 0..1 to match the flag's range; network values outside it land at the
            // ends.
            try { SetProgressMethod?.Invoke(point, new object[] { Mathf.Clamp01(progress) }); }
            catch (Exception e) { CoopLog.Debug($"Setting a fight flag's height failed: {e.Message}"); }
        }

        // A flag moving: its capture effect shows which way (positive change = up)
        private static void ShowCapturing(FightingCapturePoint point, float change)
        {
            // Changes under 0.001 leave the effect as it is, so a height resent without a real
            // move doesn't flicker.
            if (Mathf.Abs(change) < 0.001f) return;
            SetCaptureState(point, change > 0f ? 2 : 3);          // Up / Down
            // A flag that keeps moving pushes its deadline back each time, so the up or down
            // effect holds while the updates keep coming, 0.15 s apart on the host.
            capturing[point] = Time.unscaledTime + 0.6f;          // back to steady 0.6 s on
        }

        private static void TickCapturing()
        {
            if (capturing.Count == 0) return;
            // Works on a copy of the pairs because entries are removed during the loop. A
            // destroyed point tests as null through Unity's == and is dropped.
            foreach (var pair in capturing.ToList())
            {
                if (pair.Key == null) { capturing.Remove(pair.Key); continue; }
                if (Time.unscaledTime > pair.Value) { SetCaptureState(pair.Key, 1); capturing.Remove(pair.Key); }
            }
        }

        private static void SetCaptureState(FightingCapturePoint point, int state)
        {
            try
            {
                if (SetVfxMethod != null && CaptureStateType != null)
                    SetVfxMethod.Invoke(point, new object[] { Enum.ToObject(CaptureStateType, state), false });
            }
            catch (Exception e) { CoopLog.Debug($"Setting a fight flag's capture effect failed: {e.Message}"); }
        }

        private static void SendFlagHeights()
        {
            var game = LazyBearTechnology.LazySingleton<FightingGameController>.Instance;
            var level = game?.CurrentLevel;
            // heights are only sent while a fight is on; afterwards they all go
            // out again
            if (level == null || game.CurrentFightState != FightState.Level)
            {
                sentFlagHeights.Clear();
                return;
            }
            for (var line = 0; line < level.FightingLines.Count; line++)
            {
                var sectors = level.FightingLines[line]?.sectors;
                if (sectors == null) continue;
                for (var sector = 0; sector < sectors.Count; sector++)
                {
                    var point = sectors[sector]?.point;
                    if (point == null) continue;
                    var key = line + "/" + sector;
                    var progress = point.CurrentProgress;
                    // A key sent for the first time always goes out; after that the height must
                    // move by 0.01 or more, so a flag rising from 0.500 to 0.505 is not sent, and
                    // one reaching 0.510 is.
                    var changed = !sentFlagHeights.TryGetValue(key, out var last) || Mathf.Abs(last - progress) >= 0.01f;
                    if (changed)
                    {
                        sentFlagHeights[key] = progress;
                        Send(null, w =>
                        {
                            w.WriteValueSafe(OpSectorProgress);
                            CoopMessages.WriteString(ref w, "");
                            w.WriteValueSafe(line);
                            w.WriteValueSafe(sector);
                            w.WriteValueSafe(progress);
                        });
                    }
                    // what's on a flag that changed or that allies stand on, at most
                    // every 3 seconds
                    if ((changed || point.allies.Count > 0)
                        && (!loggedOccupants.TryGetValue(key, out var shown) || Time.unscaledTime - shown > 3f))
                    {
                        loggedOccupants[key] = Time.unscaledTime;
                        CoopLog.Debug($"Fight flag {key}: owner {point.OwnedByTeam}, progress {progress:0.00}, locked {point.LockedForCapture}, " +
                                      $"allies [{string.Join(", ", point.allies.Select(CombatSync.DescribeFighter))}], enemies {point.enemies.Count}.");
                    }
                }
            }
        }

        // A note window opened on the host: partners near the host see it too,
        // until it closes.
        public static void OnHostNote(UINotesWindow window, UINotesWindowData data)
        {
            // Only the host's own note windows are sent; a note a client opens stays on that
            // client.
            if (!HostSends || data?.NoteItem == null) return;
            noteOpen = true;
            noteWindow = window;
            SendNote(data.NoteItem.id);
            CoopLog.Info($"Note '{data.NoteItem.id}' opened; showing it to partners watching.");
        }
        private static void SendNote(string id)
        {
            Send(null, w =>
            {
                w.WriteValueSafe(OpNote);
                CoopMessages.WriteString(ref w, "");
                CoopMessages.WriteString(ref w, id ?? "");
            });
        }

        // Every frame: flag heights (every 0.15 s), capture effects, waiting
        // timelines and the host's note closing.
        public static void Tick()
        {
            // Heights are sent at most every 0.15 s, however high the frame rate.
            if (HostSends && Time.unscaledTime >= nextFlagHeights)
            {
                nextFlagHeights = Time.unscaledTime + 0.15f;
                SendFlagHeights();
            }
            TickCapturing();
            if (pendingDirectors.Count > 0)
            {
                foreach (var uid in pendingDirectors.Keys.ToList())
                {
                    bool played = false;
                    // A director that throws counts as played, so it is dropped rather than
                    // retried every frame until its deadline.
                    try { played = PlayDirector(uid); } catch (Exception e) { CoopLog.Debug("Playing a timeline failed: " + e.Message); played = true; }
                    // An entry leaves once it has played, or once its 6 s from arrival have passed
                    // even if the view never spawned.
                    if (played || Time.unscaledTime > pendingDirectors[uid]) pendingDirectors.Remove(uid);
                }
            }
            // close on the host -> close on the client
            if (CoopSession.Role == CoopRole.Host && noteOpen
                && (noteWindow == null || !noteWindow.IsShown))
            {
                noteOpen = false;
                noteWindow = null;
                if (CoopSession.HasReadyClients) SendNote("");
            }
        }

        private static float nextFlagHeights;

        // A fighter dying on the host: our copy of a player's fighter plays its
        // death state; any other gets its death effects and decals here.
        private static void ShowFighterDeath(WgoData data)
        {
            try
            {
                // Runs before ForceDeath, and reads the agent's private dying flag so a death that
                // has already started here is not shown twice.
                var view = data.UniqueId != null ? GameScene.GetWgoViewGlobal(data.UniqueId) : null;
                var agent = view != null ? view.GetComponentInChildren<FightingAgent>(true) : null;
                if (agent == null || AgentDying(agent)) return;   // already dying here
                // Set on our copy so the game's own death path sees the agent as already dying.
                AgentDying(agent) = true;
                var attack = AgentAttack(agent);
                // The player's team plays its die animation; any other agent gets effects and
                // decals, which look random because each side rolls them itself.
                if (attack != null && attack.teamType == LazyConsts.Fighting.TeamType.Player)
                    attack.animationComponent?.SetState(AnimationState.Die);   // the player's team plays "die"
                else
                {
                    var position = agent.transform.position;
                    foreach (var effect in agent.deathEffects) WorldFX.Spawn(position, effect, null, default);
                    var settings = agent.DamageEffectComponent != null ? agent.DamageEffectComponent.Settings : null;
                    var manager = LazyBearTechnology.LazySingleton<FightingGameController>.Instance?.FightEffectsManager;
                    if (settings != null && manager != null)
                    {
                        var assets = LazyBearTechnology.LazySingletonSO<GlobalResources>.Instance.fighting;
                        if (settings.spawnBloodPaddle) manager.SpawnBloodPaddle(data.Position, Direction.None);
                        if (settings.spawnBonesDecals && UnityEngine.Random.value < assets.bonesDecalSpawnProbability)
                            manager.bonesDecalsCollection.SpawnDecal(position, Direction.None, agent.customDeathEffectId);
                        if (settings.spawnGutsDecals && UnityEngine.Random.value < assets.gutsDecalSpawnProbability)
                            manager.gutsDecalsCollection.SpawnDecal(position, Direction.None, "");
                    }
                }
            }
            catch (Exception e) { CoopLog.Debug($"Showing {data.id}'s death failed: {e.Message}"); }
        }

        // Is the host's character shown and within reading distance of ours?
        private static bool NearHost()
        {
            // A host that isn't in view or has no position counts as out of range; the test uses
            // distance in world units.
            var host = PlayerSync.Host;
            var body = MainGame.PlayerController?.PhysicalBody;
            return host != null && host.HasState && host.Visible && body != null
                   && Vector3.Distance(host.Position, body.transform.position) <= NoteRange;
        }

        private static void ApplyNote(string id)
        {
            // The "" sent on close only shuts our window if it is the host's note, so a note the
            // player opened here stays open.
            if (string.IsNullOrEmpty(id))
            {
                if (noteFromHost)
                {
                    noteFromHost = false;
                    var open = LazyBearTechnology.LazyUI.GetWindow<UINotesWindow>();
                    if (open != null && open.IsShown) open.Close();
                }
                return;
            }
            // A client standing in for the host always sees the note, wherever it is.
            if (!StandIn.Showing && !NearHost())
            {
                CoopLog.Debug($"The host opened note '{id}' away from us: not shown here.");
                return;
            }
            var item = GameBalance.Me.GetData<ItemDef>(id);
            if (item == null) { CoopLog.Warn($"The host opened note '{id}', which this game doesn't know."); return; }
            LazyBearTechnology.LazyUI.GetWindow<UINotesWindow>()?.Open(new UINotesWindowData(item));
            // Set even if no window could be found; a later "" then only looks for an open window
            // to close.
            noteFromHost = true;  // closed when the host's closes
            CoopLog.Info($"Showing the host's note '{id}'.");
        }

        // ---------- receiving ----------

        public static void OnEffects(ulong sender, FastBufferReader reader)
        {
            // Every message starts with the op byte and then a string; that string holds an object
            // id, a scene path or "".
            reader.ReadValueSafe(out byte op);
            var uid = CoopMessages.ReadString(ref reader);
            // a client not in the world yet takes nothing
            if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return;
            // a character's sound goes to PlayerSounds
            if (op == OpPlayerSound) { PlayerSounds.OnMessage(sender, reader, uid); return; }
            // For trigger ops the string is a path or "" and not an object id, so it is not given
            // to SGuid.Parse.
            var data = (op == OpPlayerTrigger || op == OpObjectTrigger || string.IsNullOrEmpty(uid)) ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
            // These per-op branches return before the shared ApplyingRemote block; a host
            // receiving these ops drops them, whatever is left unread.
            if (op == OpArmor && CoopSession.Role == CoopRole.Client)
            {
                reader.ReadValueSafe(out byte enabled);
                reader.ReadValueSafe(out byte withArmor);
                reader.ReadValueSafe(out byte withSword);
                reader.ReadValueSafe(out byte withHelmet);
                try { ApplyArmor(enabled != 0, withArmor != 0, withSword != 0, withHelmet != 0); }
                catch (Exception e) { CoopLog.Error("Equipping the story's armor failed", e); }
                return;
            }
            // the host's timeline started: the copy plays its own director - or
            // retries for a few seconds until the view has spawned
            if (op == OpDirectorPlay && CoopSession.Role == CoopRole.Client)
            {
                // Only the first try happens here; Tick retries every frame, and a second message
                // for the same uid moves its deadline to 6 s after it.
                try { if (!PlayDirector(uid)) pendingDirectors[uid] = Time.unscaledTime + 6f; }
                catch (Exception e) { CoopLog.Warn($"Playing the host's timeline failed: {e.Message}"); }
                return;
            }
            // a scripted attack (Wgo:PerformAttack): emulated on our own copy of the
            // attacker
            if (op == OpAttackEmulation && CoopSession.Role == CoopRole.Client)
            {
                reader.ReadValueSafe(out byte sword);
                reader.ReadValueSafe(out int action);
                reader.ReadValueSafe(out float delay);
                reader.ReadValueSafe(out int targetCount);
                var targets = new List<WgoData>();
                for (var i = 0; i < targetCount; i++)
                {
                    // Targets this copy doesn't know are dropped, and the attack still plays
                    // against the rest.
                    var t = MainGame.WorldData?.GetWgoData(SGuid.Parse(CoopMessages.ReadString(ref reader)));
                    if (t != null) targets.Add(t);
                }
                // Set so that hits from the emulated attack are not sent again as if they were our
                // own.
                ApplyingRemote = true;
                try { ApplyAttackEmulation(data, sword != 0, action, delay, targets); }
                catch (Exception e) { CoopLog.Debug("Replaying a scripted attack failed: " + e.Message); }
                finally { ApplyingRemote = false; }
                return;
            }
            // a fight flag's height, between changes of hands
            if (op == OpSectorProgress && CoopSession.Role == CoopRole.Client)
            {
                reader.ReadValueSafe(out int line);
                reader.ReadValueSafe(out int sector);
                reader.ReadValueSafe(out float progress);
                var point = SectorPoint(line, sector);
                if (point == null) return;
                var was = point.CurrentProgress;
                SetFlagHeight(point, progress);
                // The change is measured on our copy before the height is set, so the effect shows
                // which way the flag moved here.
                ShowCapturing(point, progress - was);
                return;
            }
            if (op == OpSector && CoopSession.Role == CoopRole.Client)
            {
                reader.ReadValueSafe(out int line);
                reader.ReadValueSafe(out int sector);
                reader.ReadValueSafe(out int team);
                ApplyingRemote = true;
                try { ApplySector(line, sector, team); }
                catch (Exception e) { CoopLog.Warn($"Applying fight sector {line}/{sector} failed: {e.Message}"); }
                finally { ApplyingRemote = false; }
                return;
            }
            ApplyingRemote = true;
            // Only a client marks WorldSync as replaying; on the host, WorldSync keeps sending the
            // results of a client's hit.
            WorldSync.ApplyingRemote = CoopSession.Role == CoopRole.Client;
            try
            {
                switch (op)
                {
                    case OpHit:
                        reader.ReadValueSafe(out byte first);
                        reader.ReadValueSafe(out int senderHp);
                        reader.ReadValueSafe(out int senderMax);
                        // Older messages may end before the definition id; "" then skips the check
                        // against a changed object.
                        var hitId = reader.Position < reader.Length ? CoopMessages.ReadString(ref reader) : "";
                        // The same UniqueId now holds a different object, so the hit belonged to
                        // the old one and would hurt the wrong thing.
                        if (data != null && hitId.Length > 0 && hitId != data.id)
                        {
                            CoopLog.Debug($"A hit on {hitId} ({uid}) came after it became {data.id}: ignored.");
                            break;
                        }
                        if (data != null)
                        {
                            // The client's own hit is recorded under its id, matching OnLocalHit
                            // on the host.
                            if (CoopSession.Role == CoopRole.Host) DropSync.NoteHarvestHit(data, sender);
                            // the sender's HP after the hit
                            CombatSync.ApplyHitHp(data, senderHp, senderMax);
                            // the hit's sounds come from another player
                            CoopSounds.BeginFromOthers();
                            // The first-hit flag goes to the game as it is; sounds made in this
                            // call are treated as another player's.
                            try { data.NotifyApplyTool(first != 0); }
                            catch (Exception e) { CoopLog.Debug($"The hit effect on {data.id} failed: {e.Message}"); }
                            finally { CoopSounds.EndFromOthers(); }
                            Applied++;
                        }
                        if (CoopSession.Role == CoopRole.Host)
                        {
                            // pass the hit on to the other clients, with the host's HP after it
                            ApplyingRemote = false;
                            // The host's HP after the hit goes to the others; if the host doesn't
                            // have the object, the sender's figures are passed along instead.
                            var hp = data?.HpComponent != null ? data.HpComponent.Hp : senderHp;
                            var max = data?.HpComponent != null ? data.HpComponent.MaxHpValue : senderMax;
                            Send(sender, w =>
                            {
                                w.WriteValueSafe(OpHit);
                                CoopMessages.WriteString(ref w, uid);
                                w.WriteValueSafe(first);
                                w.WriteValueSafe(hp);
                                w.WriteValueSafe(max);
                                CoopMessages.WriteString(ref w, data?.id ?? hitId);
                            });
                        }
                        break;
                    case OpInteractionEventList:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            // The whole list is read before the data check so the reader stays in
                            // step even when the object is missing.
                            reader.ReadValueSafe(out int n);
                            var wanted = new List<KeyValuePair<string, bool>>();
                            for (var i = 0; i < n; i++)
                            {
                                var ev = CoopMessages.ReadString(ref reader);
                                reader.ReadValueSafe(out byte f);
                                wanted.Add(new KeyValuePair<string, bool>(ev, f != 0));
                            }
                            if (data == null) break;
                            // The list is rebuilt only when it differs in order or content, so a
                            // list that is already right doesn't set off add or remove hooks.
                            var same = data.Events.Count == wanted.Count;
                            for (var i = 0; same && i < wanted.Count; i++)
                                same = data.Events[i] != null && data.Events[i].str == wanted[i].Key && data.Events[i].isFake == wanted[i].Value;
                            if (!same)
                            {
                                // Steps are removed one at a time through the game so its hooks
                                // run. A step the data can't remove would loop forever, so it is
                                // cut out directly.
                                while (data.Events.Count > 0)
                                {
                                    var before = data.Events.Count;
                                    data.RemoveInteractionEvent(data.Events[0]?.str);
                                    if (data.Events.Count == before) data.Events.RemoveAt(0);   // an orphan step the data can't match: cut it off
                                }
                                foreach (var e in wanted) data.AddInteractionEvent(e.Key, e.Value);
                                Applied++;
                                CoopLog.Debug($"{data.id}'s story steps are now [{string.Join(", ", wanted.Select(x => x.Key))}] (host).");
                            }
                        }
                        break;
                    case OpAnimController:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            reader.ReadValueSafe(out byte on);
                            var view = data != null ? GameScene.GetWgoViewGlobal(data.UniqueId) : null;
                            var controller = view != null ? view.gameObject.GetComponentInChildren<LazyBearTechnology.LazyAnimationController>(true) : null;
                            if (controller != null) { controller.enabled = on != 0; Applied++; }
                            CoopLog.Debug($"Animation controller of {data?.id} {(on != 0 ? "on" : "off")} (host){(controller == null ? ": not found here" : "")}.");
                        }
                        break;
                    case OpInteractionEvent:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            var ev = CoopMessages.ReadString(ref reader);
                            reader.ReadValueSafe(out byte isFake);
                            reader.ReadValueSafe(out byte add);
                            if (data != null)
                            {
                                // Adding and removing only happen when needed, so a repeated
                                // message changes nothing and doesn't count as Applied.
                                if (add != 0 && !data.Events.Any(e => e != null && e.str == ev)) { data.AddInteractionEvent(ev, isFake != 0); Applied++; }
                                else if (add == 0 && data.Events.Any(e => e != null && e.str == ev)) { data.RemoveInteractionEvent(ev); Applied++; }
                                CoopLog.Debug($"{(add != 0 ? "Added" : "Removed")} interaction event '{ev}' on {data.id} (host).");
                            }
                        }
                        break;
                    case OpNote:
                        // shown if we're near the host, or standing in for it
                        if (CoopSession.Role == CoopRole.Client) ApplyNote(CoopMessages.ReadString(ref reader));
                        break;
                    case OpDeath:
                        // the fighter's death as on the host, then the object's own
                        // death, its sounds coming from the host
                        if (CoopSession.Role == CoopRole.Client && data != null)
                        {
                            // The fighter's death is shown first, while the agent is still alive
                            // on our side; ForceDeath after it may tear the view down.
                            ShowFighterDeath(data);
                            CoopSounds.BeginFromOthers();
                            try { data.ForceDeath(); }
                            finally { CoopSounds.EndFromOthers(); }
                            Applied++;
                            CoopLog.Debug($"Replayed the death of {data.id}.");
                        }
                        break;
                    case OpAnimState:
                        // Applied goes up even when the object is unknown here, unlike the hit and
                        // death ops.
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            reader.ReadValueSafe(out int stateValue);
                            data?.SetStateToAnimator((AnimationState)stateValue);
                            Applied++;
                        }
                        break;
                    case OpAnimTrigger:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            var trigger = CoopMessages.ReadString(ref reader);
                            data?.SetTriggerToAnimator(trigger);
                            Applied++;
                        }
                        break;
                    case OpCustomTrigger:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            var trigger = CoopMessages.ReadString(ref reader);
                            data?.SetCustomAnimationTrigger(trigger);
                            Applied++;
                        }
                        break;
                    case OpPlayerTrigger:
                        // a plain animator trigger, aimed at THE HOST's character: its
                        // own on our stand-in, or its copy's on a partner's screen
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            var trigger = CoopMessages.ReadString(ref reader);
                            // When we stand in for the host our own character plays the host's
                            // part; otherwise the trigger goes to our copy of the host's
                            // character.
                            var stand = StandIn.ActsAsHost ? MainGame.PlayerController?.View : PlayerSync.Host?.Body?.PlayerView;
                            stand?.PlayerAnimation?.SetTrigger(trigger);
                            // our stand-in notes the pose it was given
                            if (StandIn.ActsAsHost && stand != null) StandIn.NoteOwnPose(trigger);
                            var copy = PlayerSync.Host?.Body?.PlayerView;
                            if (copy != null && copy != stand) copy.PlayerAnimation?.SetTrigger(trigger);
                            PlayerSync.NoteHostTrigger(trigger);
                            Applied++;
                            CoopLog.Debug($"Host character trigger '{trigger}' on {(StandIn.ActsAsHost ? "our stand-in" : "the host's character")}.");
                        }
                        break;
                    case OpPlayerState:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            reader.ReadValueSafe(out int stateValue);
                            var state = (AnimationState)stateValue;
                            var stand = StandIn.ActsAsHost ? MainGame.PlayerController?.View : PlayerSync.Host?.Body?.PlayerView;
                            stand?.PlayerAnimation?.SetState(state);
                            var copy = PlayerSync.Host?.Body?.PlayerView;
                            if (copy != null && copy != stand) copy.PlayerAnimation?.SetState(state);
                            Applied++;
                            CoopLog.Debug($"Host character state '{state}' on {(StandIn.ActsAsHost ? "our stand-in" : "the host's character")}.");
                        }
                        break;
                    case OpObjectTrigger:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            var trigger = CoopMessages.ReadString(ref reader);   // uid carries the scene object's path here
                            // The uid holds a full path here; GameObject.Find does not find
                            // inactive objects, so a trigger for one is lost.
                            var target = GameObject.Find(uid);
                            var animator = target != null ? target.GetComponent<Animator>() : null;
                            if (animator != null) { animator.SetTrigger(trigger); Applied++; }
                        }
                        break;
                    case OpAnimLayer:
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            reader.ReadValueSafe(out int layer);
                            reader.ReadValueSafe(out float weight);
                            data?.SetLayerWeightToAnimator(layer, weight);
                            Applied++;
                        }
                        break;
                }
            }
            catch (Exception e) { CoopLog.Error($"Applying effect {op} on {data?.id ?? uid} failed", e); }
            finally { ApplyingRemote = false; WorldSync.ApplyingRemote = false; }
        }

        private static readonly AccessTools.FieldRef<FightingAgent, AttackComponent> AgentAttack =
            AccessTools.FieldRefAccess<FightingAgent, AttackComponent>("attackComponent");
        /// <summary>
        /// The agent's private dying flag, read and set by ShowFighterDeath.
        /// </summary>
        private static readonly AccessTools.FieldRef<FightingAgent, bool> AgentDying =
            AccessTools.FieldRefAccess<FightingAgent, bool>("isDyingNow");

        public static string Describe() => $"sent={Sent} applied={Applied} sounds sent={PlayerSounds.Sent} played={PlayerSounds.Played}";
    }
}
