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
        public const byte OpGive = 14;

        public const float Reach = 8f;

        public static List<(ulong id, string label, bool near)> Others()
        {
            var list = new List<(ulong, string, bool)>();
            if (!CoopSession.KeepWorldRunning || (MainGame.PlayerController?.PhysicalBody == null))
                return list;

            var position = MainGame.PlayerController.PhysicalBody.transform.position;
            var text = MainGame.PlayerData?.currentGameSceneId ?? "";
            var hashSet = new HashSet<ulong>(CoopSession.ReadyClients);
            foreach (var item in PlayerSync.Remotes)
            {
                if (item != null && item.ClientId != CoopNetwork.LocalClientId && item.HasState && (CoopSession.Role != CoopRole.Host || hashSet.Contains(item.ClientId)))
                {
                    var flag = item.Scene == text && !item.Transitioning && Flat(item.Position - position) <= Reach;
                    list.Add((item.ClientId, item.Label, flag));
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
            if (item != null && !item.IsEmpty && item.Definition != null && !item.Definition.CanNotBeDestroyed)
                return !CraftSync.IsBig(item);
            return false;
        }

        public static void Pick(ulong to, string name, Item item)
        {
            if (!Givable(item))
                return;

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
                CoopLog.Warn("The count window for a gift wouldn't open (" + ex.Message + "): giving the whole stack.");
                Give(to, name, item, item.Count);
            }
        }

        public static void Give(ulong to, string name, Item item, int count)
        {
            var valueTuple = Others().FirstOrDefault(o => o.id == to);
            if (valueTuple.label == null)
            {
                CoopRunner.Feed($"{name} isn't in the world now.");
                return;
            }
            if (!valueTuple.near)
            {
                CoopRunner.Feed($"Too far from {name} to give them anything.");
                return;
            }
            var item2 = Take(item, count);
            if (item2 == null)
                return;

            var text = Describe(item2);
            var items = new List<Item>
            {
                item2
            };
            if (CoopSession.Role == CoopRole.Host)
            {
                if (!Send(to, 0uL, Plugin.PlayerName.Value, items, back: false))
                {
                    Receive(items, null, back: true);
                    return;
                }
            }
            else
            {
                var array = Pack(items);
                if (array == null)
                {
                    Receive(items, null, back: true);
                    return;
                }
                using (var fastBufferWriter = CoopMessages.NewWriter())
                {
                    var writer = fastBufferWriter;
                    var value = OpGive;
                    writer.WriteValueSafe(in value);
                    writer.WriteValueSafe(in to);
                    CoopMessages.WriteBytes(ref writer, array);
                    CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
                }
            }
            CoopLog.Info("Gave " + text + " to " + name + ".");
            CoopRunner.Feed($"You gave {name} {text}.");
        }

        private static Item Take(Item item, int count)
        {
            var inventory = MainGame.PlayerData?.Inventory;
            if (inventory == null || !Givable(item))
                return null;

            count = Mathf.Clamp(count, 1, item.Count);
            var item2 = inventory.Data.RemoveItemFromInventoryByUID(item.UniqueId.Guid, count);
            if (item2 == null || item2.IsEmpty)
            {
                CoopLog.Warn($"Couldn't take {item.id} x{count} out of our bag to give it.");
                return null;
            }
            inventory.NotifyItemsRemoved(new List<Item> { item2 });
            return item2;
        }

        private static string Describe(Item item)
        {
            if (item.Count <= 1)
                return item.Definition.GetHeader();

            return $"{item.Definition.GetHeader()} x{item.Count}";
        }

        private static string DescribeAll(List<Item> items)
        {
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

        private static bool Send(ulong to, ulong from, string fromName, List<Item> items, bool back)
        {
            var array = Pack(items);
            if (array == null)
                return false;

            using (var fastBufferWriter = CoopMessages.NewWriter())
            {
                var writer = fastBufferWriter;
                var value = OpGive;
                writer.WriteValueSafe(in value);
                writer.WriteValueSafe(in from);
                CoopMessages.WriteString(ref writer, fromName ?? "");
                value = (byte)(back ? 1 : 0);
                writer.WriteValueSafe(in value);
                CoopMessages.WriteBytes(ref writer, array);
                CoopMessages.SendTo("GK2Coop.Session", to, writer, NetworkDelivery.ReliableSequenced);
            }
            return true;
        }

        private static void Receive(List<Item> items, string fromName, bool back)
        {
            var text = DescribeAll(items);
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
            if (CoopSession.Role == CoopRole.Host)
            {
                ulong num;
                reader.ReadValueSafe(out num);
                var list = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
                if (list == null || list.Count == 0)
                    return;

                list = (from i in list
                        where i != null && !i.IsEmpty && i.Definition != null
                        select i).ToList();
                var fromName = PartnerProfiles.NameOf(sender) ?? PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
                if (list.Count == 0 || !CoopSession.ReadyClients.Contains(sender) || !HostGuard.Within(sender, "give", 30, 60f, "gave things"))
                    return;

                var flag = num == 0;
                var remote = (!flag) ? PlayerSync.Get(num) : null;
                var flag2 = flag ? (MainGame.PlayerController?.PhysicalBody != null) : (remote != null && remote.HasState && CoopSession.ReadyClients.Contains(num));
                var destination = (flag ? (flag2 ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero) : ((remote != null) ? remote.Target : Vector3.zero));
                if (!flag2 || !HostGuard.Near(sender, destination, "a gift", 16f))
                {
                    CoopLog.Info(string.Concat(fromName, "'s gift (", DescribeAll(list), ") couldn't reach ", (!flag) ? (remote?.Label ?? num.ToString()) : "us", ": sent back."));
                    Send(sender, 0uL, "", list, back: true);
                    return;
                }
                if (flag)
                {
                    Receive(list, fromName, back: false);
                    return;
                }
                Send(num, sender, fromName, list, back: false);
                CoopLog.Info("Passed " + fromName + "'s gift (" + DescribeAll(list) + ") on to " + remote.Label + ".");
                return;
            }
            ulong value;
            reader.ReadValueSafe(out value);
            var text = CoopMessages.ReadString(ref reader);
            byte value2;
            reader.ReadValueSafe(out value2);
            var list2 = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader));
            if (list2 == null || list2.Count == 0 || !CoopSession.ClientInWorld)
                return;

            if (string.IsNullOrEmpty(text))
                text = PlayerSync.Get(value)?.Label ?? ((value == 0) ? PartnerProfiles.LobbyHostName : null) ?? $"Player {value}";
            Receive((from i in list2
                      where i != null && !i.IsEmpty && i.Definition != null
                      select i).ToList(), text, value2 != 0);
        }
    }
}
