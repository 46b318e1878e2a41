using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;

namespace GK2Coop
{
    // Buffs that work for the whole village (the motivators, the excessive zombies debuff and the sermons' rewards)
    // are kept as the host's. A client asks the host for one instead of putting it on itself, and the host sends
    // what it adds and removes to its clients.
    internal static class BuffSync
    {
        private static readonly string[] Motivation = { "buff_motivator_1", "buff_motivator_2", "buff_motivator_3" };
        private static readonly string ExcessiveZombies = "debuff_excessive_zombie";

        private const string Channel = "GK2Coop.Buffs";

        private static HashSet<string> village;
        private static bool applying;

        public static void Reset() { applying = false; }

        // Decided from the game's own sermon definitions, listed the first time it's asked: the motivators,
        // the excessive zombies debuff, and each sermon's reward.
        public static bool IsVillageWide(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The set is built once and cached; if listing the sermons throws, the answer comes
            // from the motivators and debuff only and the next call tries again.
            if (village == null)
            {
                var set = new HashSet<string>(Motivation) { ExcessiveZombies };
                try
                {
                    foreach (var def in GameBalance.Me?.sermonDefs ?? new List<SermonDef>())
                        if (!string.IsNullOrEmpty(def?.successRewardBuff)) set.Add(def.successRewardBuff);
                }
                catch (Exception ex)
                {
                    CoopLog.Warn("Listing the sermons' buffs failed: " + ex.Message);
                    return set.Contains(id);
                }
                village = set;
                CoopLog.Info("Village-wide buffs: " + string.Join(", ", village) + ".");
            }
            return village.Contains(id);
        }

        // A client in the host's world, while the host runs it. `applying` marks changes that came from the host,
        // which are not passed back.
        private static bool ClientActive
        {
            get { return CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value; }
        }

        private static PerkSystemData Perks
        {
            get { return MainGame.Instance?.GameSave?.perkSystemData; }
        }

        private const byte OpAdd = 1, OpRemove = 2, OpRequest = 3;

        // On a client, a village-wide buff is blocked here and asked for from the host instead; the excessive zombies
        // debuff is only blocked, as the host's game sets it itself.
        public static bool BeforeAdd(string id)
        {
            // Changes the host sent, and anything outside a client in the host's world, go through
            // unchanged.
            if (applying || !ClientActive || !IsVillageWide(id)) return true;
            if (id != ExcessiveZombies)
            {
                Send(null, OpRequest, id, 0f);
                CoopLog.Info("Village-wide buff " + id + " from our game: sent to the host's.");
            }
            // Blocked on the client whether or not a request is sent, so the buff only ever
            // arrives from the host.
            return false;
        }

        // On the host, a village-wide buff it adds is sent to its clients with the time it has left.
        public static void AfterAdd(string id)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !IsVillageWide(id)) return;
            // The newest copy of the buff gives the time sent, matching the copy AddPerk just
            // made.
            var active = Perks?.activePerks?.LastOrDefault(p => p?.id == id);
            if (active != null) Send(null, OpAdd, id, active.currentDuration);
        }

        // A client only removes a village-wide buff when the host says so.
        public static bool BeforeRemove(PerkData perk)
        {
            // Returning false keeps the client's copy until an OpRemove arrives from the host.
            return applying || !ClientActive || perk == null || !IsVillageWide(perk.id);
        }

        // On the host, a village-wide buff that is gone is removed on its clients too, unless another copy of it is still on.
        public static void AfterRemove(PerkData perk)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || perk == null || !IsVillageWide(perk.id)) return;
            // When another copy of the same buff is still on, clients keep theirs, so removing one
            // of two copies does not end it for them.
            if (Perks?.HasPerk(perk.id) == true) return;
            Send(null, OpRemove, perk.id, 0f);
        }

        // A client's copy of the host's world keeps only the village-wide buffs that aren't motivators; the other
        // buffs are left out of it.
        public static void OnPartnerWorld(GameSave save)
        {
            var active = save?.perkSystemData?.activePerks;
            if (active == null) return;
            // Motivators are removed too, since OnClientReady sends them again with the host's
            // time left; non-buff perks are never touched.
            int left = active.RemoveAll(p => p?.Definition != null && p.Definition.perkType == PerkType.Buff
                && (!IsVillageWide(p.id) || Motivation.Contains(p.id)));
            if (left > 0) CoopLog.Info("Left out " + left + " of the host's own buffs from our copy of the world.");
        }

        // A client that has just become ready gets the host's village-wide buffs with the time they have left.
        public static void OnClientReady(ulong clientId)
        {
            // Copied to a list first, so sending cannot be disturbed by changes to activePerks.
            foreach (var active in Perks?.activePerks?.Where(p => p != null && IsVillageWide(p.id)).ToList() ?? new List<PerkData>())
                Send(clientId, OpAdd, active.id, active.currentDuration);
        }

        private static void Send(ulong? onlyTo, byte op, string id, float duration)
        {
            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                writer.WriteValueSafe(ref op);
                CoopMessages.WriteString(ref writer, id);
                writer.WriteValueSafe(ref duration);
                // The message is the op byte, the id string and the duration, in that order;
                // OnBuffs reads them back in the same order.
                if (CoopSession.Role == CoopRole.Client) CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
                else if (onlyTo != null) CoopMessages.SendTo(Channel, onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToReadyClients(Channel, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void OnBuffs(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            string id = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out float duration);
            var data = Perks;
            if (data == null) return;

            if (op == OpRequest && CoopSession.Role == CoopRole.Host)
            {
                // Requests are rate-limited per sender through HostGuard, and ids that are not
                // village-wide are ignored, so a client cannot hand out any other buff.
                if (IsVillageWide(id) && HostGuard.Within(sender, "buff", 10, 60f, "asked for village buffs"))
                {
                    // The motivators replace each other.
                    if (Motivation.Contains(id))
                        foreach (var other in Motivation.Where(m => m != id)) data.RemovePerk(other, false);
                    // AddPerk here runs the host's postfix, which sends the buff on to every ready
                    // client, the one who asked included.
                    data.AddPerk(id);
                    CoopLog.Info((PartnerProfiles.NameOf(sender) ?? "Player " + sender) + " gave everyone " + id + ".");
                }
                return;
            }
            // Only OpRequest is handled on the host; add and remove messages are taken only by a
            // client in the world.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
            // Set while applying the host's change so the add and remove patches let it through
            // and send nothing back.
            applying = true;
            try
            {
                if (op == OpAdd)
                {
                    // An existing copy is kept and only its time is reset, so repeated adds never
                    // stack copies on a client.
                    if (!data.HasPerk(id)) data.AddPerk(id);
                    var perk = data.activePerks.LastOrDefault(p => p?.id == id);
                    if (perk != null) perk.currentDuration = duration;
                    data.NotifyUpdated();
                    CoopLog.Info("Village-wide buff " + id + " from the host (" + duration.ToString("0") + " left).");
                }
                else if (op == OpRemove)
                {
                    data.RemovePerk(id, false);
                    CoopLog.Info("Village-wide buff " + id + " ended (host).");
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error("Applying the host's buff " + id + " failed", ex);
            }
            finally
            {
                // Cleared in finally so a failed change cannot leave later local changes marked as
                // the host's.
                applying = false;
            }
        }
    }

    [HarmonyPatch(typeof(PerkSystemData), nameof(PerkSystemData.AddPerk))]
    internal static class VillageBuffAdded
    {
        private static bool Prefix(string id)
        {
            try { return BuffSync.BeforeAdd(id); }
            catch (Exception ex) { CoopLog.Debug("Checking buff " + id + " failed: " + ex.Message); return true; }
        }
        private static void Postfix(string id)
        {
            try { BuffSync.AfterAdd(id); }
            catch (Exception ex) { CoopLog.Debug("Sharing buff " + id + " failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(PerkSystemData), nameof(PerkSystemData.RemovePerk), typeof(PerkData), typeof(bool))]
    internal static class VillageBuffRemoved
    {
        private static bool Prefix(PerkData perk) { return BuffSync.BeforeRemove(perk); }
        private static void Postfix(PerkData perk) { BuffSync.AfterRemove(perk); }
    }
}
