/*
 * Shares some sounds between players and gates story interactions. Audio patches route played
 * sounds through PlayerSounds.BeforePlay, which sends out the shared sounds the local player
 * makes. The host also forwards the chest rummage played at an object. Each message carries a
 * source, a sound id, where to play it, a position and flags. The host relays a client's message
 * to the other ready clients, and each receiver plays it at the partner's body, at a spot or at an
 * object.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    [HarmonyPatch(typeof(ScriptInteractionHandler), "Interact")]
    internal static class StoryInteractionGate
    {
        /// <summary>
        /// When StorySync refuses, the game's Interact is skipped and reports true. If the gate
        /// itself throws, the interaction runs as usual.
        /// </summary>
        private static bool Prefix(Wgo ___assignedWgo, ref bool __result)
        {
            try
            {
                if (!StorySync.AllowInteraction(___assignedWgo)) { __result = true; return false; }
            }
            catch (Exception ex)
            {
                CoopLog.Error("Story interaction gate failed; letting the interaction through", ex);
            }
            return true;
        }
    }

    // Coop sounds: the shared ones a player makes are sent to the others, the
    // banner sounds of a replayed troop play at the partner's body, and the
    // host forwards the chest rummage played at an object.
    internal static class PlayerSounds
    {
        /// <summary>The op byte of these messages: EffectSync.OnEffects hands op 19 to OnMessage.</summary>
        enum MessageType : byte { Effects = EffectSync.OpPlayerSound }

        /// <summary>
        /// AtPlayer, AtSpot and AtObject are values of the where byte; FlagPuff is a bit in the
        /// flags byte.
        /// </summary>
        const byte AtPlayer = 0, AtSpot = 1, AtObject = 2, FlagPuff = 1;
        static readonly HashSet<string> Shared = new HashSet<string> { "build_place", "planting", "sermon_success", "sermon_fail" };
        static readonly HashSet<string> Flags = new HashSet<string> { "banner_place", "banner_take" };
        const string Rummage = "zombie_chest_rummage";
        public static Vector3? BuildSpot;
        public static bool PlantingPuff;
        /// <summary>
        /// Sent and Played count the messages sent and the sounds played from others; Reset zeroes
        /// both along with the two markers.
        /// </summary>
        public static int Sent;
        public static int Played;
        public static void Reset() { BuildSpot = null; PlantingPuff = false; Sent = 0; Played = 0; }
        /// <summary>
        /// Returns whether the game may play the sound itself. Outside a session, for an empty id,
        /// or while playing sounds from others, it may. A banner sound during another player's
        /// troop replay plays at that player's visible body instead, and the game's own play is
        /// skipped. A shared sound made by the local player is sent and still plays locally.
        /// Planting with PlantingPuff set goes out with flags 1, and build_place with BuildSpot set
        /// goes out at that spot.
        /// </summary>
        public static bool BeforePlay(string id)
        {
            if (CoopSession.Role == CoopRole.None || string.IsNullOrEmpty(id) || CoopSounds.PlayingFromOthers)
                return true;
            if (Flags.Contains(id))
            {
                if (TroopSync.Replaying && TroopSync.ReplayFor != CoopNetwork.LocalClientId)
                {
                    RemotePlayer mate = PlayerSync.Get(TroopSync.ReplayFor);
                    if (mate?.Body != null && mate.Visible)
                        LazyAudio.PlayAtGameObject(id, mate.Body.transform, default(SpatialType), true);
                    return false;
                }
                return true;
            }
            if (Shared.Contains(id) && OurOwnDoing())
            {
                byte flags = id == "planting" && PlantingPuff ? FlagPuff : (byte)0;
                if (id == "build_place" && BuildSpot.HasValue)
                    Send(CoopNetwork.LocalClientId, id, AtSpot, BuildSpot.Value, "", flags, null);
                else
                    Send(CoopNetwork.LocalClientId, id, AtPlayer, Vector3.zero, "", flags, null);
            }
            return true;
        }

        /// <summary>
        /// Sounds set off by a proxy interaction, a troop replay or an applied remote change are
        /// not the local player's doing, so they are not sent back out.
        /// </summary>
        static bool OurOwnDoing() { return !InteractionProxy.Running && !TroopSync.Replaying && !WorldSync.ApplyingRemote; }

        public static void AfterPlayAt(string id, Transform at)
        {
            // Runs only on a host with ready clients. GetComponentInParent also checks the
            // transform's own object.
            if (CoopSession.Role != CoopRole.Host || id != Rummage || at == null || !CoopSession.HasReadyClients) return;
            Wgo wgo = at.GetComponentInParent<Wgo>();
            if (wgo?.Data?.UniqueId != null)
                Send(NetworkManager.ServerClientId, id, AtObject, Vector3.zero, wgo.Data.UniqueId.Id, 0, null);
        }

        /// <summary>
        /// Writes the op byte, uid, source, id, where, position and flags in that order. OnMessage
        /// receives the uid already read and reads the rest in the same order. The host sends to
        /// every ready client except the one given; a client sends only to the host.
        /// </summary>
        static void Send(ulong source, string id, byte where, Vector3 spot, string uid, byte flags, ulong? except)
        {
            using (FastBufferWriter pooled = CoopMessages.NewWriter())
            {
                // A using variable is read-only and can't be passed by ref, so the writer is
                // copied into a local for the ref writes.
                FastBufferWriter writer = pooled;
                writer.WriteValueSafe((byte)MessageType.Effects);
                CoopMessages.WriteString(ref writer, uid);
                writer.WriteValueSafe(source);
                CoopMessages.WriteString(ref writer, id);
                writer.WriteValueSafe(where);
                CoopMessages.WriteVector3(ref writer, spot);
                writer.WriteValueSafe(flags);
                if (CoopSession.Role == CoopRole.Host)
                    CoopMessages.SendToReadyClients("GK2Coop.Effects", writer, NetworkDelivery.ReliableSequenced, except);
                else CoopMessages.SendToHost("GK2Coop.Effects", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        public static void OnMessage(ulong sender, FastBufferReader reader, string uid)
        {
            reader.ReadValueSafe(out ulong source);
            string id = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out byte where);
            Vector3 spot = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out byte flags);
            // Drops unknown ids. The rummage is accepted only on a client, so a host ignores one
            // sent to it.
            if (!Shared.Contains(id) && (id != Rummage || CoopSession.Role != CoopRole.Client)) return;
            if (CoopSession.Role == CoopRole.Host)
            {
                // The host takes the sender as the source, drops object sounds from clients, and
                // relays the rest to the other ready clients. It then goes on to play the sound
                // like any receiver.
                source = sender;
                if (where == AtObject) return;
                Send(source, id, where, spot, uid, flags, sender);
            }
            if (source == CoopNetwork.LocalClientId) return;
            try
            {
                CoopSounds.BeginFromOthers();
                if (where == AtObject)
                {
                    // The object sound plays only if a Wgo with that id is found; the return still
                    // runs the finally.
                    Wgo wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
                    if (wgo != null)
                    {
                        LazyAudio.PlayAtGameObject(id, wgo.transform, default(SpatialType), true);
                        Played++;
                    }
                    return;
                }
                RemotePlayer mate = PlayerSync.Get(source);
                // Nothing plays for a partner who has no body or isn't visible.
                if (mate?.Body == null || !mate.Visible) return;
                if (where == AtSpot) LazyAudio.PlayAtPos(id, spot);
                else LazyAudio.PlayAtGameObject(id, mate.Body.transform, default(SpatialType), true);
                // A partner's planting comes with its puff
                if ((flags & FlagPuff) != 0)
                    WorldFX.Spawn(mate.Body.transform.position, "planting");
                Played++;
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Playing another player's {id} failed: {e.Message}");
            }
            finally { CoopSounds.EndFromOthers(); }
        }
    }

    [HarmonyPatch(typeof(LazyAudio), nameof(LazyAudio.PlayAndForget), new Type[] { typeof(string) })]
    internal static class OwnSoundsToOthers
    {
        private static bool Prefix(string id) => PlayerSounds.BeforePlay(id);
    }

    [HarmonyPatch(typeof(LazyAudio), nameof(LazyAudio.Play), new Type[] { typeof(string), typeof(bool) })]
    internal static class OwnPlainSoundsToOthers
    {
        private static bool Prefix(string id, ref SoundHandler __result)
        {
            if (PlayerSounds.BeforePlay(id)) return true;
            // When BeforePlay refuses, the caller gets a null handler instead of a sound.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(LazyAudio), nameof(LazyAudio.PlayAtGameObject))]
    internal static class HostRunSoundsToPartners
    {
        private static void Postfix(string id, Transform obj) => PlayerSounds.AfterPlayAt(id, obj);
    }

    [HarmonyPatch(typeof(BuildPointer), "TryBuildActionInput")]
    internal static class BuildSoundAtTheSpot
    {
        private static void Prefix(BuildPointer __instance)
        {
            // Falls back to the pointer's own position when it has no visual center; the Finalizer
            // clears the spot even if building throws.
            PlayerSounds.BuildSpot = __instance.VisualCenter != null ? __instance.VisualCenter.position : __instance.transform.position;
        }
        private static void Finalizer() { PlayerSounds.BuildSpot = null; }
    }

    [HarmonyPatch(typeof(GardenInteractionHandler), "PlayPlantingFeedback")]
    internal static class PlantingPuffToOthers
    {
        private static void Prefix() { PlayerSounds.PlantingPuff = true; }
        private static void Finalizer() { PlayerSounds.PlantingPuff = false; }
    }
}
