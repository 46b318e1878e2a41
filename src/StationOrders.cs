/*
 * Keeps the orders at zombie-worked crafting stations the same on the host and its partners, and
 * sends a partner's item hand-over at such a station through the host. On the host, Harmony
 * postfixes note changed zombies and stations in two sets. Tick sends each noted one once, with
 * the full list of matching orders, and a partner that becomes ready gets every operated station
 * queued. On a client, OnMessage removes the local orders of that kind and places the host's while
 * the applying flag is set; MayPlace checks that flag, so the PlaceNewOrder prefix lets only those
 * orders through. A client's interaction prefix sends its bag and overhead counts. The host runs
 * the zombie's orders against them with PartnerExecutor and replies with what it took, which the
 * client then removes from its own inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// What each station's crew is assigned to make.
    ///
    /// The host sends the orders of zombie workers and of the stations they
    /// operate to its partners, who adopt them in full. A partner using a station
    /// that a zombie works hands its items over through the host, which runs the
    /// zombie's orders and answers with what it took.
    /// </summary>
    internal static class StationOrders
    {
        // Worker orders and station orders: sent in full when they change, and
        // adopted in full.
        public const byte OpOrders = 11;
        /// <summary>
        /// Carries every crafting, delivery and pickup order that targets one station, while
        /// OpOrders carries only a worker's deliveries and pickups.
        /// </summary>
        public const byte OpOperatedOrders = 14;

        // Handing items over at a zombie's station, and the host's answer.
        public const byte OpHandOver = 12;
        /// <summary>
        /// OpHandOver goes from one client to the host, and OpHandedOver goes back to that client
        /// alone; OnMessage switches on these byte values, so sender and receiver must agree on
        /// them.
        /// </summary>
        public const byte OpHandedOver = 13;

        /// <summary>
        /// Running total of orders the host executed for partners; only HandOverFor adds to it, and
        /// Reset sets it back to zero.
        /// </summary>
        public static int HandedOver { get; private set; }

        public static void Reset()
        {
            // Empties both pending sets and the hand-over timers and clears applying, so nothing
            // noted earlier is sent or throttled afterwards.
            dirty.Clear();
            dirtyStations.Clear();
            applying = false;
            sentAt.Clear();
            HandedOver = 0;
        }

        private static bool IsStationOrder(OrderBase order)
        {
            // The type must match exactly, so a subclass of DeliveryOrder or PickupOrder is not
            // counted; a null order gives a null type and false.
            Type t = order?.GetType();
            return t == typeof(DeliveryOrder) || t == typeof(PickupOrder);
        }

        /// <summary>Orders that run a station's crafting, and its deliveries and pickups.</summary>
        private static bool IsOperatedOrder(OrderBase order)
        {
            Type t = order?.GetType();
            // Crafting orders count here but not in IsStationOrder, so worker messages leave them
            // out and station messages carry them.
            return t == typeof(StartCraftOrder)
                || t == typeof(FinishCraftOrder)
                || IsStationOrder(order);
        }

        /// <summary>Workers' orders, gathered each frame and sent once.</summary>
        private static readonly HashSet<ZombieWgoData> dirty = new HashSet<ZombieWgoData>();

        /// <summary>Stations whose crews are told what to make.</summary>
        private static readonly HashSet<WgoData> dirtyStations = new HashSet<WgoData>();

        public static void OnOrdersChanged(ZombieWgoData zombie, OrderBase order)
        {
            // Only a host with at least one ready partner collects changes; a client, or a host
            // playing alone, drops them.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients)
            {
                return;
            }
            // Only delivery or pickup orders aimed at the zombie itself matter. The zombie goes
            // into a set, so many changes in one frame still send a single message.
            if (zombie?.UniqueId == null || order == null
                || order.TargetWgoUniqueId != zombie.UniqueId
                || !IsStationOrder(order))
            {
                return;
            }
            dirty.Add(zombie);
        }

        /// <summary>
        /// A station's orders changed. Only stations a zombie operates are noted;
        /// their orders are sent at the next tick.
        /// </summary>
        public static void OnZoneOrderChanged(SGuid target)
        {
            // A null target, such as one from a null order in the PlaceNewOrder postfix, is
            // dropped here.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || target == null)
            {
                return;
            }
            WgoData station = MainGame.WorldData?.GetWgoData(target);
            // Stations that no zombie operates are ignored, so the orders at player-run stations
            // stay local.
            if (station?.UniqueId != null && AutoCrafterOrderPlacer.IsOperatedByZombie(station))
            {
                dirtyStations.Add(station);
            }
        }

        /// <summary>
        /// A partner is ready: every station a zombie operates is noted, so the
        /// partner receives the orders the host placed before it joined.
        /// </summary>
        public static void OnClientReady()
        {
            // Walks every scene's objects; a null world gives an empty list and queues nothing.
            // Only stations are queued here, not the zombie workers themselves.
            foreach (GameSceneData gameData in MainGame.WorldData?.gameSceneDataList ?? new List<GameSceneData>())
            {
                List<WgoData> list = gameData?.wgoDataList;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    if (list[i]?.UniqueId != null && AutoCrafterOrderPlacer.IsOperatedByZombie(list[i]))
                    {
                        dirtyStations.Add(list[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Both sets are sent and then cleared, so each noted zombie or station produces at most
        /// one message per call.
        /// </summary>
        public static void Tick()
        {
            if (dirty.Count == 0 && dirtyStations.Count == 0)
            {
                return;
            }
            // The role is checked again here. If the host has lost its ready partners, the sets
            // are still cleared below, so old notes are dropped rather than sent later.
            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients)
            {
                foreach (ZombieWgoData zombie in dirty)
                {
                    // Each send is caught on its own, so one failure neither stops the others nor
                    // keeps the sets from being cleared.
                    try { SendOrders(zombie); }
                    catch (Exception ex) { CoopLog.Warn("Sending a zombie's orders failed: " + ex.Message); }
                }
                foreach (WgoData station in dirtyStations)
                {
                    try { SendOperatedOrders(station); }
                    catch (Exception ex) { CoopLog.Warn("Sending a station's orders failed: " + ex.Message); }
                }
            }
            dirty.Clear();
            dirtyStations.Clear();
        }

        /// <summary>
        /// A worker's orders travel whole: the station orders among the ids in
        /// its CrafterOrders.
        /// </summary>
        private static void SendOrders(ZombieWgoData zombie)
        {
            WorldZoneData zone = zombie?.WorldZoneData;
            if (zombie?.UniqueId == null || zone == null)
            {
                return;
            }
            // Ids in CrafterOrders that the zone can no longer find give null, and IsStationOrder
            // rejects those.
            List<OrderBase> orders = zombie.CrafterOrders
                .Select(id => zone.FindOrder(id))
                .Where(IsStationOrder)
                .ToList();

            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                // A variable declared in a using statement is read-only in C#, so a copy is taken
                // in order to pass it by ref.
                FastBufferWriter w = buffer;
                // Layout: opcode byte, the zombie's id string, then the order list from
                // WriteOrders. OnMessage's caller reads the opcode, and ApplyOrders reads the rest
                // in the same order.
                byte op = OpOrders;
                w.WriteValueSafe(in op);
                CoopMessages.WriteString(ref w, zombie.UniqueId.Id);
                WriteOrders(ref w, orders);
                // ReliableSequenced delivers messages in send order, so a later full list always
                // replaces an earlier one on the partner.
                CoopMessages.SendToReadyClients(CoopMessages.ZombiesChannel, w,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>Everything the host told the machine to make.</summary>
        private static void SendOperatedOrders(WgoData station)
        {
            WorldZoneData zone = station?.WorldZoneData;
            if (station?.UniqueId == null || zone == null)
            {
                return;
            }
            // Takes every order targeting the station and keeps the crafting, delivery and pickup
            // kinds.
            List<OrderBase> orders = zone.FindOrdersByTarget(station.UniqueId, null)
                .Where(IsOperatedOrder)
                .ToList();

            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = buffer;
                byte op = OpOperatedOrders;
                w.WriteValueSafe(in op);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                WriteOrders(ref w, orders);
                CoopMessages.SendToReadyClients(CoopMessages.ZombiesChannel, w,
                    Unity.Netcode.NetworkDelivery.ReliableSequenced);
            }
        }

        private static void WriteOrders(ref FastBufferWriter w, List<OrderBase> orders)
        {
            // Per order: id string, kind byte (0 delivery, 1 pickup, 2 start craft, 3 finish
            // craft), item id, and amount. ReadOrders must read the same fields in the same order.
            int count = orders.Count;
            w.WriteValueSafe(in count);
            foreach (OrderBase o in orders)
            {
                CoopMessages.WriteString(ref w, o.UniqueId.Id);
                // Any order type not matched here is written as 0, and ReadOrders rebuilds it as a
                // delivery.
                byte kind = o is PickupOrder ? (byte)1
                    : o is StartCraftOrder ? (byte)2
                    : o is FinishCraftOrder ? (byte)3
                    : (byte)0;
                w.WriteValueSafe(in kind);
                // A missing or empty item is written as an empty id with amount 0, and ReadOrders
                // turns that back into Item.Empty.
                CoopMessages.WriteString(ref w, o.Item == null || o.Item.IsEmpty ? "" : o.Item.id);
                int amount = o.Item == null || o.Item.IsEmpty ? 0 : o.Item.Count;
                w.WriteValueSafe(in amount);
            }
        }

        /// <summary>
        /// True while an order may be placed: on a client that follows the host,
        /// operated orders are placed only while the host's are being applied.
        /// </summary>
        public static bool MayPlace(OrderBase order)
        {
            // Example: on a following client, a player placing a StartCraftOrder gets false and
            // the prefix stops it. The same order passes when ApplyOperatedOrders places it,
            // because applying is true. Orders of other kinds pass everywhere, and so does every
            // order on the host.
            return applying
                || !NpcSync.ClientFollowsHost
                || !IsOperatedOrder(order);
        }

        /// <summary>An order's id, was private; set to the host's id.</summary>
        private static readonly AccessTools.FieldRef<OrderBase, SGuid> OrderIdField =
            AccessTools.FieldRefAccess<OrderBase, SGuid>("uniqueId");

        /// <summary>
        /// Reads the orders written by WriteOrders and rebuilds them for the
        /// target. Without a target they are read and dropped.
        /// </summary>
        private static List<OrderBase> ReadOrders(ref FastBufferReader reader, SGuid target)
        {
            // Every field is read even when the target is missing, so the whole list is consumed
            // whether or not it is used. A count of zero or less reads no entries.
            reader.ReadValueSafe(out int count);
            List<OrderBase> orders = new List<OrderBase>();
            for (int i = 0; i < count; i++)
            {
                string id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out byte kind);
                string itemId = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int amount);
                if (target == null)
                {
                    continue;
                }
                // The amount is used only when an item id came; an empty id gives Item.Empty
                // whatever the amount was.
                Item item = string.IsNullOrEmpty(itemId) ? Item.Empty : new Item(itemId, amount);
                OrderBase order;
                switch (kind)
                {
                    case 1: order = new PickupOrder(target, item); break;
                    // Craft orders take no item, so the item read for them is dropped.
                    case 2: order = new StartCraftOrder(target); break;
                    case 3: order = new FinishCraftOrder(target); break;
                    default: order = new DeliveryOrder(target, item); break;
                }
                // The new order gets the host's id, so later messages and the CrafterOrders lists
                // on both sides name the same order.
                OrderIdField(order) = SGuid.Parse(id);
                orders.Add(order);
            }
            return orders;
        }

        /// <summary>
        /// A machine's operated orders on a client are replaced by what the host
        /// decided.
        /// </summary>
        private static void ApplyOperatedOrders(ref FastBufferReader reader)
        {
            // Station orders are ignored until the client is in the world.
            if (!CoopSession.ClientInWorld)
            {
                return;
            }
            string stationId = CoopMessages.ReadString(ref reader);
            SGuid id = SGuid.Parse(stationId);
            WgoData station = MainGame.WorldData?.GetWgoData(id);
            // The orders are read before the null check, so the message is consumed even when the
            // station is unknown here.
            List<OrderBase> orders = ReadOrders(ref reader, station?.UniqueId);

            WorldZoneData zone = station?.WorldZoneData;
            if (zone == null)
            {
                return;
            }
            // Local operated orders are removed first. ToList copies them, so removing orders does
            // not change the sequence being walked.
            foreach (OrderBase o in zone.FindOrdersByTarget(station.UniqueId, null).Where(IsOperatedOrder).ToList())
            {
                zone.RemoveOrder(o.UniqueId);
            }
            // applying lets the PlaceNewOrder prefix accept these orders. The finally clears it
            // even if a placement throws, so local placements are blocked again afterwards.
            applying = true;
            try
            {
                foreach (OrderBase o in orders)
                {
                    zone.PlaceNewOrder(o);
                }
            }
            finally
            {
                applying = false;
            }
            // The station's widgets are redrawn so it shows the new orders, but only if a view of
            // it exists.
            Wgo wgo = GameScene.GetWgoViewGlobal(station.UniqueId);
            if (wgo != null)
            {
                wgo.DrawWidgets();
            }
        }

        private static void ApplyOrders(ref FastBufferReader reader)
        {
            string zombieId = CoopMessages.ReadString(ref reader);
            SGuid id = SGuid.Parse(zombieId);
            ZombieWgoData zombie = MainGame.ZombieSystemData?.GetZombie(id);
            // An unknown zombie gives a null target, so the orders are read and dropped.
            List<OrderBase> orders = ReadOrders(ref reader, zombie?.UniqueId);

            WorldZoneData zone = zombie?.WorldZoneData;
            if (zone == null)
            {
                return;
            }
            applying = true;
            try
            {
                // The worker's station orders are taken off the zone and off the
                // worker, and the host's are put in their place.
                foreach (OrderBase o in zone.FindOrdersByTarget(zombie.UniqueId, null).Where(IsStationOrder).ToList())
                {
                    // Each order is removed from both CrafterOrders and the zone, so the list and
                    // the zone stay matched.
                    zombie.CrafterOrders.Remove(o.UniqueId);
                    zone.RemoveOrder(o.UniqueId);
                }
                foreach (OrderBase o in orders)
                {
                    zone.PlaceNewOrder(o);
                    // The check keeps each id listed once, even if placing the order already added
                    // it.
                    if (!zombie.CrafterOrders.Contains(o.UniqueId))
                    {
                        zombie.CrafterOrders.Add(o.UniqueId);
                    }
                }
            }
            finally
            {
                applying = false;
            }
            // The widgets redrawn belong to the object the zombie is attached to; without one,
            // nothing is redrawn.
            Wgo wgo = zombie.AttachedWgoData?.UniqueId != null
                ? GameScene.GetWgoViewGlobal(zombie.AttachedWgoData.UniqueId) : null;
            if (wgo != null)
            {
                wgo.DrawWidgets();
            }
        }

        /// <summary>Set while the host's orders are applied, so MayPlace lets them through.</summary>
        private static bool applying;

        /// <summary>The accessor for the auto crafter's one-time work, was private.</summary>
        private static readonly Func<CraftInteractionHandler, bool> OneTimeCraftStarted =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "HasOneTimeCraftStarted"));

        /// <summary>
        /// A conveyor auto crafter is never treated as operated, so its interaction stays with the
        /// game.
        /// </summary>
        private static readonly Func<CraftInteractionHandler, bool> ConveyorAutoCrafter =
            AccessTools.MethodDelegate<Func<CraftInteractionHandler, bool>>(
                AccessTools.Method(typeof(CraftInteractionHandler), "IsConveyorAutoCrafter"));

        /// <summary>A station's CraftComponent, was private.</summary>
        private static readonly AccessTools.FieldRef<CraftInteractionHandler, CraftComponent> ComponentField =
            AccessTools.FieldRefAccess<CraftInteractionHandler, CraftComponent>("assignedCraftComponent");

        /// <summary>The station a zombie works, was private.</summary>
        private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> StationField =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

        /// <summary>Times per station, so a held key does not send each frame.</summary>
        private static readonly Dictionary<string, float> sentAt = new Dictionary<string, float>();

        /// <summary>
        /// Measured against Time.unscaledTime, so pausing or slowing the game does not stretch the
        /// wait.
        /// </summary>
        private const float AgainSeconds = 0.5f;

        /// <summary>The items a player carries overhead, was private.</summary>
        private static readonly AccessTools.FieldRef<PlayerData, List<Item>> OverheadField =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");

        /// <summary>
        /// A client using a station that a zombie works: instead of the local
        /// interaction, the player's items are offered to the host, which runs
        /// the zombie's orders. Returns false to skip the original.
        /// </summary>
        public static bool BeforeInteract2(CraftInteractionHandler handler, PlayerController interactor, ref bool result)
        {
            // Acts only for the local player, on a client that is in the world with the
            // HostRunsWorld setting on; in every other case it returns true and the game's own
            // interaction runs.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld
                || !Plugin.HostRunsWorld.Value
                || interactor == null || interactor != MainGame.PlayerController)
            {
                return true;
            }
            Wgo wgo = StationField(handler);
            WgoData data = wgo?.Data;
            CraftComponent craft = ComponentField(handler);
            if (data?.UniqueId == null || data.Definition == null || craft == null)
            {
                return true;
            }
            ZombieWgoData zombie = data.Worker as ZombieWgoData;
            // If any of these conditions fails, the station counts as not operated and the
            // interaction stays local.
            bool operated = zombie != null && !craft.IsDestroyingCraftActive
                && !OneTimeCraftStarted(handler) && !ConveyorAutoCrafter(handler)
                && (!data.Definition.isAutoCrafter || craft.Status != CraftComponentStatus.ConsumeIngredients);
            if (!operated)
            {
                return true;
            }
            // With no orders there is nothing to hand over: the game's own
            // interaction runs.
            if (zombie.CrafterOrders.Count == 0)
            {
                return true;
            }
            // Fired here, since the original interaction is skipped.
            GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.InteractedWithWGO, wgo.Id ?? "");
            // No more than one hand-over per station each half second, so a held
            // key does not send again and again.
            string key = data.UniqueId.Id;
            // Example: a press at 10.0 sends and stores 10.0. A repeat at 10.3 skips the send but
            // is still handled here, and a press at 10.5 sends again.
            if (!sentAt.TryGetValue(key, out float last) || Time.unscaledTime - last >= AgainSeconds)
            {
                sentAt[key] = Time.unscaledTime;
                SendHandOver(data);
            }
            try
            {
                // Any failure while resetting the interaction state is swallowed, so the
                // interaction is still reported as handled.
                interactor.PlayerInteractionComponent.ResetInteractionState();
            }
            catch
            {
            }
            // Setting result to true reports the interaction as handled, and returning false keeps
            // the game's method from running.
            result = true;
            return false;
        }

        /// <summary>
        /// Sends the player's bag counts and overhead items to the host, which
        /// takes what the zombie's orders need.
        /// </summary>
        private static void SendHandOver(WgoData station)
        {
            PlayerData p = MainGame.PlayerData;
            Dictionary<string, int> bag = new Dictionary<string, int>();
            foreach (Item i in p?.inventory?.Data?.Inventory ?? new List<Item>())
            {
                if (i == null || i.IsEmpty || string.IsNullOrEmpty(i.id))
                {
                    continue;
                }
                bag.TryGetValue(i.id, out int have);
                // Bag stacks with the same id are summed: stacks of 5 and 3 go out as one entry of
                // 8.
                bag[i.id] = have + i.Count;
            }
            // Everything carried overhead, one entry each.
            List<Item> overhead = (p != null ? OverheadField(p) : null)
                ?.Where(i => i != null && !i.IsEmpty && !string.IsNullOrEmpty(i.id)).ToList()
                ?? new List<Item>();

            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = buffer;
                byte op = OpHandOver;
                w.WriteValueSafe(in op);
                CoopMessages.WriteString(ref w, station.UniqueId.Id);
                // Layout after the station id: bag count with id/count pairs, then overhead count
                // with id/count pairs. HandOverFor reads them in this order.
                int count = bag.Count;
                w.WriteValueSafe(in count);
                foreach (KeyValuePair<string, int> e in bag)
                {
                    CoopMessages.WriteString(ref w, e.Key);
                    int n = e.Value;
                    w.WriteValueSafe(in n);
                }
                // Overhead rides after the bag.
                count = overhead.Count;
                w.WriteValueSafe(in count);
                foreach (Item i in overhead)
                {
                    CoopMessages.WriteString(ref w, i.id);
                    int n = i.Count;
                    w.WriteValueSafe(in n);
                }
                CoopMessages.SendToHost(CoopMessages.ZombiesChannel, w,
                    Unity.Netcode.NetworkDelivery.ReliableFragmentedSequenced);
            }
            CoopLog.Info("Handing over at " + station.Id + "'s zombie: sent to the host's game.");
        }

        private static void HandOverFor(ulong sender, ref FastBufferReader reader)
        {
            string stationId = CoopMessages.ReadString(ref reader);
            Dictionary<string, int> bag = new Dictionary<string, int>();
            reader.ReadValueSafe(out int bagCount);
            for (int i = 0; i < bagCount; i++)
            {
                string id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int count);
                // Empty ids and counts of zero or less are dropped, and a repeated id keeps the
                // last count.
                if (!string.IsNullOrEmpty(id) && count > 0)
                {
                    bag[id] = count;
                }
            }
            // Everything the player carried overhead, one entry each.
            List<KeyValuePair<string, int>> carried = new List<KeyValuePair<string, int>>();
            reader.ReadValueSafe(out int carriedCount);
            for (int i = 0; i < carriedCount; i++)
            {
                string id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int count);
                // Overhead entries are kept exactly as sent, duplicates and all.
                carried.Add(new KeyValuePair<string, int>(id, count));
            }
            // The partner's name, for the log.
            string name = PlayerSync.Get(sender)?.Label ?? PartnerProfiles.NameOf(sender) ?? $"Player {sender}";

            WgoData station = MainGame.WorldData?.GetWgoData(SGuid.Parse(stationId));
            ZombieWgoData zombie = station?.Worker as ZombieWgoData;
            WorldZoneData zone = zombie?.WorldZoneData;
            // A station with no zombie worker, or a zombie outside any zone, gets an empty answer,
            // so the client removes nothing and shows no bubble.
            if (station == null || zone == null)
            {
                // No zombie works the station: the partner gets an empty answer.
                CoopLog.Info($"{name}'s hand-over at {stationId}: no zombie works it here.");
                Reply(sender, new List<Taken>(), "");
                return;
            }
            // If HostGuard.Near rejects the sender at this position, no answer is sent at all.
            if (!HostGuard.Near(sender, station.Position, station.Id))
            {
                return;
            }
            // The chests are the zone's inventories; they make up whatever the partner's bag
            // lacks.
            PartnerExecutor executor = new PartnerExecutor(bag, carried,
                new MultiInventory(zone, null, false));
            string reason = "";
            string why = null;
            int done = 0;
            // BeginCredit and EndCredit bracket the execution for this sender, and the finally
            // ends the credit even when an order throws.
            CraftSync.BeginCredit(sender);
            try
            {
                // From the last to the first, so an order removed during the walk
                // does not move the ones still to come.
                for (int i = zombie.CrafterOrders.Count - 1; i >= 0; i--)
                {
                    // Skips an index that is past the end, in case executing one order shortened
                    // the list by more than one.
                    if (i >= zombie.CrafterOrders.Count)
                    {
                        continue;
                    }
                    OrderBase order = zone.FindOrder(zombie.CrafterOrders[i]);
                    if (order == null)
                    {
                        continue;
                    }
                    // An executed order is removed from the zone, reported to the zombie and
                    // counted.
                    if (order.TryExecuteOrder(executor, ref why))
                    {
                        zone.RemoveOrder(order.UniqueId);
                        zombie.CrafterOnOrderExecuted(order);
                        done++;
                    }
                    else if (order is PickupOrder pick && !pick.HasItemsToPickUp())
                    {
                        // Nothing to pick up any more: the order will never run.
                        zone.RemoveOrder(order.UniqueId);
                    }
                    else
                    {
                        // Only one reason is kept. Because the walk runs backward, it is the
                        // reason of the earliest failing order in the list.
                        reason = why;
                    }
                }
            }
            catch (Exception ex)
            {
                CoopLog.Error($"{name}'s hand-over at {station.Id} failed", ex);
            }
            finally
            {
                CraftSync.EndCredit();
            }
            if (executor.Given.Count > 0)
            {
                // Items the orders gave through AddItem are sent to the sender's bag.
                CraftSync.SendToBag(sender, executor.Given, "a zombie's station");
            }
            HandedOver += done;
            CoopLog.Info($"{name} handed over at {station.Id}: {done} order(s) done, " +
                $"took [{string.Join(",", executor.Took.Select(t => t.Id + " x" + t.Count))}], " +
                $"gave [{string.Join(",", executor.Given.Select(g => g.id + " x" + g.Count))}]" +
                (reason.Length > 0 ? $", {reason}" : "") + ".");
            // The reply lists only what came from the partner's bag or overhead. Chest removals
            // are not listed, so the client removes only its own items.
            Reply(sender, executor.Took, reason);
        }

        /// <summary>
        /// Runs orders against the partner's reported overhead items and bag,
        /// then the zone's chests, and records what was taken and what was given.
        /// </summary>
        private sealed class PartnerExecutor : IOrderExecutor
        {
            /// <summary>
            /// The partner's bag counts, lowered as items are taken, so a later order cannot take
            /// the same items again.
            /// </summary>
            private readonly Dictionary<string, int> bag;

            /// <summary>The player's own items overhead: taken first, the bag after.</summary>
            private readonly List<KeyValuePair<string, int>> carried;
            private readonly MultiInventory chests;

            public readonly List<Taken> Took = new List<Taken>();
            public readonly List<Item> Given = new List<Item>();

            public PartnerExecutor(Dictionary<string, int> bag, List<KeyValuePair<string, int>> carried, MultiInventory chests)
            {
                this.bag = bag;
                this.carried = carried;
                this.chests = chests;
            }

            private int InBag(string id) => id != null && bag.TryGetValue(id, out int n) ? n : 0;

            /// <summary>
            /// Example: carrying a small item x2 matches an order for 1 or 2 of it but not 3;
            /// larger items never match and must come from the bag and chests.
            /// </summary>
            private int CarriedIndex(Item item)
            {
                // Only items of this size are matched against what is carried
                // overhead.
                if (item.Definition == null || item.Definition.itemSize != ItemSize.Small)
                {
                    return -1;
                }
                // Returns the first entry with the same id and a large enough count, or -1 if
                // there is none.
                return carried.FindIndex(c => c.Key == item.id && c.Value >= item.Count);
            }

            /// <summary>
            /// Always accepts, because given items are only recorded here and sent to the partner's
            /// bag afterwards.
            /// </summary>
            public bool CanAddItem(Item item) => true;

            /// <summary>
            /// Example: an order needs 5, the bag has 3 and the chests hold 4; 3 + 4 = 7 is at
            /// least 5, so this returns true.
            /// </summary>
            public bool HasItem(Item item) =>
                CarriedIndex(item) >= 0
                || InBag(item.id) + chests.GetTotalCount(item.id) >= item.Count;

            public void AddItem(Item item) => Given.Add(new Item(item.id, item.Count));

            public void RemoveItem(Item item)
            {
                int at = CarriedIndex(item);
                if (at >= 0)
                {
                    // A carried match is removed whole and listed as Carried, so the client
                    // removes that overhead item.
                    carried.RemoveAt(at);
                    Took.Add(new Taken { Id = item.id, Count = item.Count, Carried = true });
                    return;
                }
                // Continuing the example: removing 5 takes 3 from the bag, which is listed in
                // Took, and 2 from the chests, which is not.
                int fromBag = Math.Min(InBag(item.id), item.Count);
                if (fromBag > 0)
                {
                    bag[item.id] -= fromBag;
                    Took.Add(new Taken { Id = item.id, Count = fromBag });
                }
                if (item.Count > fromBag)
                {
                    chests.RemoveItemByCount(item.id, item.Count - fromBag);
                }
            }
        }

        private static void Reply(ulong sender, List<Taken> took, string reason)
        {
            // Layout: opcode, taken count, then id, count and carried byte for each entry, then
            // the reason string. ApplyHandedOver reads them in this order.
            using (FastBufferWriter buffer = CoopMessages.NewWriter())
            {
                FastBufferWriter w = buffer;
                byte op = OpHandedOver;
                w.WriteValueSafe(in op);
                int count = took.Count;
                w.WriteValueSafe(in count);
                foreach (Taken t in took)
                {
                    Taken taken = t;
                    CoopMessages.WriteString(ref w, taken.Id);
                    w.WriteValueSafe(in taken.Count);
                    byte carried = taken.Carried ? (byte)1 : (byte)0;
                    w.WriteValueSafe(in carried);
                }
                CoopMessages.WriteString(ref w, reason ?? "");
                CoopMessages.SendTo(CoopMessages.ZombiesChannel, sender, w,
                    Unity.Netcode.NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// One taken entry: Carried marks an overhead item; otherwise it is an amount from the bag.
        /// </summary>
        private struct Taken
        {
            public string Id;
            public int Count;
            public bool Carried;
        }

        private static void ApplyHandedOver(ref FastBufferReader reader)
        {
            // Removes from the local player what the host reports as taken.
            reader.ReadValueSafe(out int count);
            PlayerData p = MainGame.PlayerData;
            for (int i = 0; i < count; i++)
            {
                string id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int n);
                reader.ReadValueSafe(out byte carried);
                if (p != null && !string.IsNullOrEmpty(id) && n > 0)
                {
                    // A carried entry removes one overhead item with that id and enough count; if
                    // none is found, the amount comes out of the bag instead.
                    if (carried != 0 && p.TryGetOverheadItem(o => o.id == id && o.Count >= n, out Item held))
                    {
                        // Taken from what is carried overhead.
                        p.RemoveOverheadItem(held);
                    }
                    else
                    {
                        p.inventory.RemoveItemById(id, n);
                    }
                }
            }
            // The host's reason for what could not be done, shown as a bubble.
            string reason = CoopMessages.ReadString(ref reader);
            // An empty reason means no order failed, so no bubble is shown.
            if (!string.IsNullOrEmpty(reason))
            {
                Bubble.Talk(new PhraseData(true, null, reason));
            }
        }

        /// <summary>Handles opcodes 11 to 14, each on the side it is meant for.</summary>
        public static void OnMessage(byte op, ulong sender, ref FastBufferReader reader)
        {
            // Each opcode acts only on the role it is meant for; on the other side the message is
            // ignored without reading its body.
            switch (op)
            {
                case OpOrders when CoopSession.Role == CoopRole.Client:
                    ApplyOrders(ref reader);
                    break;
                case OpOperatedOrders when CoopSession.Role == CoopRole.Client:
                    ApplyOperatedOrders(ref reader);
                    break;
                case OpHandOver when CoopSession.Role == CoopRole.Host:
                    HandOverFor(sender, ref reader);
                    break;
                case OpHandedOver when CoopSession.Role == CoopRole.Client:
                    ApplyHandedOver(ref reader);
                    break;
            }
        }
    }

    /// <summary>A zombie's station order was added: the host notes the zombie.</summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.CrafterOnOrderAdded))]
    internal static class ZombieOrderAdded
    {
        /// <summary>
        /// Runs after the zombie's own handling of the added order.
        /// </summary>
        private static void Postfix(ZombieWgoData __instance, OrderBase order)
        {
            StationOrders.OnOrdersChanged(__instance, order);
        }
    }

    /// <summary>
    /// Removals are noted the same way, so the partner's list loses the order too.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.CrafterOnOrderRemoved))]
    internal static class ZombieOrderRemoved
    {
        private static void Postfix(ZombieWgoData __instance, OrderBase order)
        {
            StationOrders.OnOrdersChanged(__instance, order);
        }
    }

    /// <summary>
    /// On a client that follows the host, operated orders are placed only from
    /// the host (StationOrders.MayPlace); on the host, each placed order notes
    /// its station.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.PlaceNewOrder))]
    internal static class PartnersPlaceNoStationOrders
    {
        /// <summary>
        /// Returning false keeps the order from being placed.
        /// </summary>
        private static bool Prefix(OrderBase orderBase) => StationOrders.MayPlace(orderBase);

        /// <summary>Noted once the order is really placed.</summary>
        private static void Postfix(OrderBase orderBase)
        {
            try
            {
                // On the host this queues the target station if a zombie operates it; on a client
                // OnZoneOrderChanged returns at once.
                StationOrders.OnZoneOrderChanged(orderBase?.TargetWgoUniqueId);
            }
            catch (Exception ex)
            {
                CoopLog.Debug("Noting a new order failed: " + ex.Message);
            }
        }
    }
}
