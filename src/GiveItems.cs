/*
 * Moves items from the local inventory to another player, with the host relaying between clients.
 * The giver picks a player from Others and a count in Pick; Give re-checks the recipient, removes
 * the items with Take, packs them with Odin and sends them, straight to the player from the host
 * or to the host with a target id from a client. The host's OnMessage checks the sender, then
 * keeps the gift, forwards it or sends it back flagged as returned. Receive adds arriving items,
 * and also gives the items back to the giver when a send can't start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    internal static class GiveItems
    {
        /// <summary>
        /// Written as the first byte of every gift message.
        /// </summary>
        public const byte OpGive = 14;

        /// <summary>
        /// Horizontal distance in world units, measured by Flat, within which a player counts as
        /// near.
        /// </summary>
        public const float Reach = 8f;

        public static List<(ulong id, string label, bool near)> Others()
        {
            var list = new List<(ulong, string, bool)>();
            // Outside a running world, or without our own body, no one is offered.
            if (!CoopSession.KeepWorldRunning || (MainGame.PlayerController?.PhysicalBody == null))
                return list;

            var position = MainGame.PlayerController.PhysicalBody.transform.position;
            var ourScene = MainGame.PlayerData?.currentGameSceneId ?? "";
            var ready = new HashSet<ulong>(CoopSession.ReadyClients);
            foreach (var remote in PlayerSync.Remotes)
            {
                // Skips ourselves and remotes with no state yet; the host also lists only clients
                // in ReadyClients.
                if (remote != null && remote.ClientId != CoopNetwork.LocalClientId && remote.HasState && (CoopSession.Role != CoopRole.Host || ready.Contains(remote.ClientId)))
                {
                    // Height is ignored: an offset of (6, 10, 8) has a flat length of 10, beyond
                    // Reach, while (3, 20, 4) gives 5 and is near.
                    var near = remote.Scene == ourScene && !remote.Transitioning && Flat(remote.Position - position) <= Reach;
                    list.Add((remote.ClientId, remote.Label, near));
                }
            }
            return list;
        }

        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }

        public static bool Givable(Item item)
        {
            // The item must be non-empty, defined, destroyable and not big by CraftSync.IsBig.
            if (item != null && !item.IsEmpty && item.Definition != null && !item.Definition.CanNotBeDestroyed)
                return !CraftSync.IsBig(item);
            return false;
        }

        public static void Pick(ulong to, string name, Item item)
        {
            if (!Givable(item))
                return;

            // Single items skip the count window.
            if (item.Count <= 1)
            {
                Give(to, name, item, 1);
                return;
            }
            try
            {
                var windowData = new UIItemCountWindowData
                {
                    Item = item,
                    Min = 1,
                    Max = item.Count,
                    OnConfirm = (int n) => Give(to, name, item, n),
                    IsForVendor = false,
                    OkBtnData = new UIDialogWindowData.ButtonData(null, LLBase.L($"btn_ok"), null, true, GameKey.Select),
                    BackBtnData = new UIDialogWindowData.ButtonData(null, LLBase.L($"btn_cancel"), null, true, GameKey.Back)
                };
                LazyUI.GetWindow<UIItemCountWindow>().Open(windowData);
            }
            catch (Exception ex)
            {
                // If the count window can't open, the whole stack is given.
                CoopLog.Warn("The count window for a gift wouldn't open (" + ex.Message + "): giving the whole stack.");
                Give(to, name, item, item.Count);
            }
        }

        public static void Give(ulong to, string name, Item item, int count)
        {
            // Recipient and distance are checked again here, since the count window may have
            // stayed open; an unmatched id gives a default tuple whose label is null.
            var recipient = Others().FirstOrDefault(o => o.id == to);
            if (recipient.label == null)
            {
                CoopRunner.Feed($"{name} isn't in the world now.");
                return;
            }
            if (!recipient.near)
            {
                CoopRunner.Feed($"Too far from {name} to give them anything.");
                return;
            }
            // Items leave the inventory before anything is sent; if Take fails, nothing has been
            // removed.
            var gift = Take(item, count);
            if (gift == null)
                return;

            var text = Describe(gift);
            var items = new List<Item>
            {
                gift
            };
            if (CoopSession.Role == CoopRole.Host)
            {
                // The host sends directly with giver id 0 for itself; if packing fails the taken
                // items are given back.
                if (!Send(to, 0uL, Plugin.PlayerName.Value, items, back: false))
                {
                    Receive(items, null, back: true);
                    return;
                }
            }
            else
            {
                // A client's message holds only the op, the target id and the items; the host adds
                // the giver's name and the return flag when forwarding.
                var packed = Pack(items);
                if (packed == null)
                {
                    Receive(items, null, back: true);
                    return;
                }
                using (var owned = CoopMessages.NewWriter())
                {
                    var writer = owned;
                    var value = OpGive;
                    writer.WriteValueSafe(in value);
                    writer.WriteValueSafe(in to);
                    CoopMessages.WriteBytes(ref writer, packed);
                    CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
                }
            }
            // Logged once the message is sent, not when it arrives.
            CoopLog.Info("Gave " + text + " to " + name + ".");
            CoopRunner.Feed($"You gave {name} {text}.");
        }

        private static Item Take(Item item, int count)
        {
            var inventory = MainGame.PlayerData?.Inventory;
            if (inventory == null || !Givable(item))
                return null;

            // E.g. 12 on a stack of 5 takes 5, and 0 takes 1.
            count = Mathf.Clamp(count, 1, item.Count);
            var taken = inventory.Data.RemoveItemFromInventoryByUID(item.UniqueId.Guid, count);
            if (taken == null || taken.IsEmpty)
            {
                CoopLog.Warn($"Couldn't take {item.id} x{count} out of our bag to give it.");
                return null;
            }
            // Tells the inventory's listeners the items are gone.
            inventory.NotifyItemsRemoved(new List<Item> { taken });
            return taken;
        }

        private static string Describe(Item item)
        {
            if (item.Count <= 1)
                return item.Definition.GetHeader();

            return $"{item.Definition.GetHeader()} x{item.Count}";
        }

        private static string DescribeAll(List<Item> items)
        {
            // Null, empty and undefined items are left out of the text.
            return string.Join(", ", items.Where((Item i) => i != null && !i.IsEmpty && i.Definition != null).Select(Describe));
        }

        private static byte[] Pack(List<Item> items)
        {
            try
            {
                return SerializationUtility.SerializeValue(items, DataFormat.Binary);
            }
            catch (Exception ex)
            {
                CoopLog.Error("Packing a gift (" + string.Join(", ", items.Select((Item i) => i?.id)) + ") failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Layout of a host-to-client gift: op, giver id, giver name, return flag byte (1 means
        /// sent back), then the packed items; the client branch of OnMessage reads it in this
        /// order.
        /// </summary>
        private static bool Send(ulong to, ulong from, string fromName, List<Item> items, bool back)
        {
            var packed = Pack(items);
            if (packed == null)
                return false;

            using (var owned = CoopMessages.NewWriter())
            {
                var writer = owned;
                var value = OpGive;
                writer.WriteValueSafe(in value);
                writer.WriteValueSafe(in from);
                CoopMessages.WriteString(ref writer, fromName ?? "");
                value = (byte)(back ? 1 : 0);
                writer.WriteValueSafe(in value);
                CoopMessages.WriteBytes(ref writer, packed);
                CoopMessages.SendTo("GK2Coop.Session", to, writer, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        private static void Receive(List<Item> items, string fromName, bool back)
        {
            var text = DescribeAll(items);
            // Gifts and returned items both go into our inventory through CraftSync.GiveMade.
            CraftSync.GiveMade(items);
            if (back)
            {
                CoopLog.Info("A gift came back: " + text + ".");
                CoopRunner.Notify("Your gift couldn't be given, so it's back with you: " + text + ".");
                return;
            }
            CoopLog.Info(fromName + " gave us " + text + ".");
            CoopRunner.Notify(fromName + " gave you " + text + ".");
        }

        public static void OnMessage(ulong sender, ref FastBufferReader reader)
        {
            // The host reads the client layout: target id, then the packed items.
            if (CoopSession.Role == CoopRole.Host)
            {
                ulong to;
                reader.ReadValueSafe(out to);
                var list = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
                if (list == null || list.Count == 0)
                    return;

                list = (from i in list
                        where i != null && !i.IsEmpty && i.Definition != null
                        select i).ToList();
                var fromName = PartnerProfiles.NameOf(sender) ?? PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
                // Gifts from clients not ready, or past HostGuard.Within's limit for "give", are
                // dropped without a reply.
                if (list.Count == 0 || !CoopSession.ReadyClients.Contains(sender) || !HostGuard.Within(sender, "give", 30, 60f, "gave things"))
                    return;

                // A target of 0 means the host itself.
                var toUs = to == 0;
                var remote = (!toUs) ? PlayerSync.Get(to) : null;
                var reachable = toUs ? (MainGame.PlayerController?.PhysicalBody != null) : (remote != null && remote.HasState && CoopSession.ReadyClients.Contains(to));
                var destination = (toUs ? (reachable ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero) : ((remote != null) ? remote.Target : Vector3.zero));
                // HostGuard.Near compares the sender with the destination (the host's body or the
                // remote's Target); an unreachable target or a failed check returns the items.
                if (!reachable || !HostGuard.Near(sender, destination, "a gift", 16f))
                {
                    CoopLog.Info(string.Concat(fromName, "'s gift (", DescribeAll(list), ") couldn't reach ", (!toUs) ? (remote?.Label ?? to.ToString()) : "us", ": sent back."));
                    // Returned with giver 0, an empty name and the return flag set.
                    Send(sender, 0uL, "", list, back: true);
                    return;
                }
                if (toUs)
                {
                    Receive(list, fromName, back: false);
                    return;
                }
                // Forwarded with the original sender's id and name so the receiver sees who gave
                // it.
                Send(to, sender, fromName, list, back: false);
                CoopLog.Info("Passed " + fromName + "'s gift (" + DescribeAll(list) + ") on to " + remote.Label + ".");
                return;
            }
            // Client side: reads the host-to-client layout written by Send.
            ulong giverId;
            reader.ReadValueSafe(out giverId);
            var giverName = CoopMessages.ReadString(ref reader);
            byte back;
            reader.ReadValueSafe(out back);
            var gifts = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
            // Gifts arriving while we're not in the world are ignored.
            if (gifts == null || gifts.Count == 0 || !CoopSession.ClientInWorld)
                return;

            // An empty name, as on returns, is filled from the remote's label, the lobby host's
            // name for id 0, or "Player <id>".
            if (string.IsNullOrEmpty(giverName))
                giverName = PlayerSync.Get(giverId)?.Label ?? ((giverId == 0) ? PartnerProfiles.LobbyHostName : null) ?? $"Player {giverId}";
            Receive((from i in gifts
                      where i != null && !i.IsEmpty && i.Definition != null
                      select i).ToList(), giverName, back != 0);
        }
    }
}
