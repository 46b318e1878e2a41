/*
 * Keeps vendor shops and the town order board in step between a co-op host and its clients, all
 * over the one "GK2Coop.Vendors" channel. The first byte of each message picks its kind: one
 * vendor's money, tier, happiness and stock; the whole order state; or a client's board edits. The
 * host sweeps every two seconds in Tick, fingerprints each vendor and the order state, and
 * broadcasts only what moved. OnClientReady gives a newly ready client everything at once. Clients
 * browse shops locally and send the vendor back on close, and the host applies it and relays it to
 * the others. All state is static and shared, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

internal static class VendorSync
{
    /// <summary>
    /// Opcodes for the first byte of every message on the channel; OnVendors dispatches on them.
    /// </summary>
    private const byte OpVendor = 1;
    private const byte OpOrders = 2;
    private const byte OpBoardChanges = 3;
    /// <summary>
    /// Seconds of unscaled time between host sweeps in Tick.
    /// </summary>
    private const float PollInterval = 2f;

    /// <summary>
    /// Lets ApplyOrders replace a vendor's private orders list wholesale with the host's copy.
    /// </summary>
    private static readonly AccessTools.FieldRef<Vendor, List<VendorOrderData>> OrdersField =
        AccessTools.FieldRefAccess<Vendor, List<VendorOrderData>>("orders");

    // True while the board window is open, when applying an update would change the
    // screen under the player.
    private static bool boardOpen;
    // Newest order update that arrived while the board window was open (applied at close).
    private static byte[] heldSlots;
    /// <summary>
    /// Always set and cleared together with heldSlots; each pair is the vendor id and its
    /// serialized order list.
    /// </summary>
    private static List<KeyValuePair<string, byte[]>> heldLists;

    // The board the player arrived with, to say on the way out what the collecting changed.
    private static List<string> slotsBefore = new();
    /// <summary>
    /// Keyed by order guid id; each value pairs the order's state with its IsFinishedThisWeek flag
    /// as they stood when the board opened.
    /// </summary>
    private static readonly Dictionary<string, KeyValuePair<VendorOrderState, bool>> ordersBefore = new();
    /// <summary>
    /// FindVendorForNpc compares an NPC's id against this definition field.
    /// </summary>
    private static readonly AccessTools.FieldRef<VendorDef, string> IconField =
        AccessTools.FieldRefAccess<VendorDef, string>("icon");
    private static readonly AccessTools.FieldRef<Vendor, int> CurMoneyField =
        AccessTools.FieldRefAccess<Vendor, int>("curMoney");
    private static readonly AccessTools.FieldRef<Vendor, int> CurTierField =
        AccessTools.FieldRefAccess<Vendor, int>("curTier");
    private static readonly AccessTools.FieldRef<Vendor, float> UsedHappinessField =
        AccessTools.FieldRefAccess<Vendor, float>("usedHappinessThisWeek");
    private static readonly AccessTools.FieldRef<Vendor, GameRes> SoldWithHappinessField =
        AccessTools.FieldRefAccess<Vendor, GameRes>("soldItemsWithHappinessThisWeek");

    /// <summary>
    /// Last fingerprint per vendor id, seen or applied; Tick sends a vendor only when its
    /// fingerprint differs from the one stored here.
    /// </summary>
    private static readonly Dictionary<string, int> signatures = new();
    /// <summary>
    /// Set only while this client's shop window is open; OnVendors skips host updates for this id
    /// so the browse is not overwritten.
    /// </summary>
    private static string openVendorId;
    private static float nextPoll;
    // Last time the Board sent the town's order state, as a signature of what it holds.
    private static int ordersSignature;

    /// <summary>
    /// Counters that only Describe reports.
    /// </summary>
    public static int Sent, Applied;

    public static void Reset()
    {
        signatures.Clear();
        openVendorId = null;
        nextPoll = 0;
        ordersSignature = 0;
        boardOpen = false;
        ordersBefore.Clear();
        heldSlots = null;
        heldLists = null;
        Sent = 0;
        Applied = 0;
    }

    /// <summary>
    /// Null when any link in the chain is null, so every caller checks it before use.
    /// </summary>
    private static List<Vendor> Vendors => MainGame.Instance?.GameSave?.vendorSystem?.vendors;

    // Which world Wgo this NPC is - QF_ActivateVendorShop passes the Wgo id.
    public static Vendor FindVendorForNpc(WgoData npc)
    {
        if (npc == null || npc.id == null || Vendors == null) return null;
        // For example "npc_baker" becomes "baker"; an id without the prefix is used unchanged.
        var bare = npc.id.StartsWith("npc_") ? npc.id.Substring(4) : npc.id;
        // The first vendor in list order wins, matching the full NPC id against the definition's
        // icon or the vendor id, or the stripped id against the vendor id.
        foreach (var v in Vendors)
            if (v != null && v.id != null && ((v.Definition != null ? IconField(v.Definition) : null) == npc.id ||
                                              v.id == npc.id || v.id == bare))
                return v;
        return null;
    }

    // The client talks to an NPC with that NPC's own dialogue machinery; only the shop at the
    // end of it runs here. Buying spends THIS client's wallet and the stock is the host's, so
    // the browse is ours and the purchase and the sale are the host's (sent on close below).
    public static bool TryOpenShop(WgoData npc)
    {
        // Returns false when no vendor matches or opening throws, and in both cases openVendorId
        // stays unset.
        var vendor = FindVendorForNpc(npc);
        if (vendor == null) return false;
        try
        {
            var data = new UIVendorWindowData();
            var id = vendor.id;
            // What playing the dialogue's own trade node does, minus the story: no quest state
            // changes here, the host's own playthrough keeps that.
            new Trading().FillVendorWindowData(data, id,
                () => OnShopClosed(id));
            LazyUI.GetWindow<UIVendorWindow>().Open(data);
            // Set only after Open returned, so a failed open leaves no vendor shielded from host
            // updates.
            openVendorId = id;
            CoopLog.Info($"Opened {id}'s shop locally (talking and story with them happens with the host).");
            return true;
        }
        catch (Exception e)
        {
            CoopLog.Error($"Opening {vendor.id}'s shop failed", e);
            return false;
        }
    }

    private static void OnShopClosed(string vendorId)
    {
        // Cleared first so host updates for this vendor apply again, even on the early return
        // below.
        openVendorId = null;
        var vendor = Vendors?.FirstOrDefault(v => v.id == vendorId);
        if (vendor == null || CoopSession.Role != CoopRole.Client) return;
        // Records the fingerprint of the state being sent.
        signatures[vendorId] = Signature(vendor);
        Send(vendor, null);
        CoopLog.Info($"Closed {vendorId}'s shop; sent the vendor's stock and money to the host.");
    }

    // Fingerprint of a vendor's money, tier, weekly happiness use and stock.
    private static int Signature(Vendor vendor)
    {
        // Standard 17/31 hash combine; the int arithmetic is unchecked by default, so overflow
        // wraps instead of throwing.
        var sig = 17;
        sig = sig * 31 + CurMoneyField(vendor);
        sig = sig * 31 + CurTierField(vendor);
        // Scaled by 100 and rounded, so 1.234 counts as 123 and changes under about 0.005 do not
        // alter the fingerprint.
        sig = sig * 31 + Mathf.RoundToInt(UsedHappinessField(vendor) * 100f);
        var items = vendor.Inventory?.Data?.Inventory;
        if (items != null)
            foreach (var item in items)
            {
                // Items are folded in list order, so the same stacks in a different order give a
                // different fingerprint; a null item adds 0 twice.
                sig = sig * 31 + (item?.id?.GetHashCode() ?? 0);
                sig = sig * 31 + (item?.Count ?? 0);
            }
        return sig;
    }

    // Host only: every few seconds, send whatever vendor or order state moved since last time.
    public static void Tick()
    {
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || Vendors == null ||
            Time.unscaledTime < nextPoll) return;
        // The next sweep is scheduled before this one runs, giving at least two seconds between
        // sweeps.
        nextPoll = Time.unscaledTime + PollInterval;
        foreach (var v in Vendors)
        {
            if (v == null || v.id == null) continue;
            var sig = Signature(v);
            // A vendor seen for the first time only gets a baseline and is not sent; only a later
            // change sends it to every ready client.
            var known = signatures.TryGetValue(v.id, out var old);
            signatures[v.id] = sig;
            if (known && old != sig) Send(v, null);
        }
        // After an order broadcast the stored signature matches the host state, so an unchanged
        // board is not resent on later sweeps.
        var orders = OrdersSignature();
        if (orders != ordersSignature)
        {
            ordersSignature = orders;
            SendOrders(null);
        }
    }

    // The draggable town board. Its drag-and-drop blocks and its point cards both rebuild
    // themselves from vendorSystem.currentOrders and each vendor's orders list (in MainGame
    // terms: the Game Save's vendor system), the same state a host's own board shows, so the
    // client changes that state and sends the CHANGES off for the host to check and apply.
    private static VendorSystem System => MainGame.Instance?.GameSave?.vendorSystem;

    // Fingerprint of the current order state (the board slots and every order's state and
    // count), swept on the host by Tick and sent off whenever it moved.
    private static int OrdersSignature()
    {
        // With no vendor system the result is 0, the same value Reset leaves in ordersSignature,
        // so nothing is sent.
        var system = System;
        if (system == null) return 0;
        var sig = 17;
        foreach (var slot in system.currentOrders ?? new List<SGuid>())
            sig = sig * 31 + (slot?.Id?.GetHashCode() ?? 0);
        foreach (var v in Vendors ?? new List<Vendor>())
            foreach (var o in v?.Orders ?? new List<VendorOrderData>())
                if (o != null)
                {
                    sig = sig * 31 + (o.Guid?.Id?.GetHashCode() ?? 0);
                    sig = sig * 31 + (int)o.State;
                    sig = sig * 31 + o.Count;
                    sig = sig * 31 + o.Tier;
                    // Both flags are packed into one term: finished once adds 1, finished this
                    // week adds 2, both add 3.
                    sig = sig * 31 + (o.IsFinishedOnce ? 1 : 0) + (o.IsFinishedThisWeek ? 2 : 0);
                }
        return sig;
    }

    // The whole order state, for one client or for every client that has joined: the board
    // slots and the order list of every vendor that has orders right now.
    private static void SendOrders(ulong? onlyTo)
    {
        var system = System;
        if (system == null || Vendors == null) return;
        // Vendors with an empty or null orders list are left out, and a client's ApplyOrders
        // replaces only the lists it receives.
        var sent = Vendors.Where(v => v != null && v.id != null &&
            v.Orders != null && v.Orders.Count > 0).ToList();
        byte[] slotBytes;
        var listBytes = new List<byte[]>();
        // Everything is serialized before writing starts, so a failure returns without sending a
        // partial message.
        try
        {
            slotBytes = SerializationUtility.SerializeValue(system.currentOrders ?? new List<SGuid>(),
                DataFormat.Binary);
            foreach (var v in sent)
                listBytes.Add(SerializationUtility.SerializeValue(v.Orders, DataFormat.Binary));
        }
        catch (Exception e) { CoopLog.Error("Packing the town orders failed", e); return; }
        // Layout: opcode, slot bytes, vendor count, then an id and order bytes per vendor, in the
        // order ApplyOrders reads them.
        using var buffer = CoopMessages.NewWriter();
        var writer = buffer;
        byte op = OpOrders;
        writer.WriteValueSafe(ref op);
        CoopMessages.WriteBytes(ref writer, slotBytes);
        var count = sent.Count;
        writer.WriteValueSafe(ref count);
        for (var i = 0; i < sent.Count; i++)
        {
            CoopMessages.WriteString(ref writer, sent[i].id);
            CoopMessages.WriteBytes(ref writer, listBytes[i]);
        }
        // A single recipient uses ReliableSequenced; the broadcast uses Netcode's fragmented
        // variant, which allows payloads larger than one packet.
        if (onlyTo.HasValue)
            CoopMessages.SendTo("GK2Coop.Vendors", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
        else
            CoopMessages.SendToReadyClients("GK2Coop.Vendors", writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        Sent++;
    }

    private static void ApplyOrders(ref FastBufferReader reader)
    {
        // The whole payload is read before the role checks below, so the reader is always fully
        // consumed.
        var slotBytes = CoopMessages.ReadBytes(ref reader);
        reader.ReadValueSafe(out int n);
        var lists = new List<KeyValuePair<string, byte[]>>();
        for (var i = 0; i < n; i++)
            lists.Add(new KeyValuePair<string, byte[]>(CoopMessages.ReadString(ref reader),
                CoopMessages.ReadBytes(ref reader)));
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || System == null) return;
        // Only the newest update is kept: if two arrive while the board is open, the second
        // overwrites the first.
        if (boardOpen) { heldSlots = slotBytes; heldLists = lists; return; }
        ApplyOrders(slotBytes, lists);
    }

    private static void ApplyOrders(byte[] slotBytes, List<KeyValuePair<string, byte[]>> lists)
    {
        var system = System;
        try
        {
            // The slot list is replaced first; an exception from here on skips the rest of the
            // vendors, though the crates are still redrawn after the catch.
            system.currentOrders = SafeOdin.Deserialize<List<SGuid>>(slotBytes) ?? new List<SGuid>();
            foreach (var pair in lists)
            {
                var v = Vendors?.FirstOrDefault(v => v?.id == pair.Key);
                var list = SafeOdin.Deserialize<List<VendorOrderData>>(pair.Value);
                // If a list does not deserialize to a value, that vendor keeps its current orders.
                if (v != null && list != null) OrdersField(v) = list;
            }
            Applied++;
            CoopLog.Debug($"Town orders from the host: {system.currentOrders.Count} board slots, {lists.Count} vendors with orders.");
        }
        catch (Exception e) { CoopLog.Error("Applying the host's town orders failed", e); }
        RedrawCrates();
    }

    // What the player sees (the rows over the order crates around the map) only takes the
    // corrected state when told to (UIVendorOrdersWorldWidget.RefreshViews).
    public static void RedrawCrates()
    {
        // A failure here is only logged at debug level and never stops the caller.
        try { UIVendorOrdersWorldWidget.RefreshViews(); }
        catch (Exception e) { CoopLog.Debug($"Redrawing the rows over the crates failed: {e.Message}"); }
    }

    public static void OnBoardOpened()
    {
        // Snapshots only on an in-world client; on the host boardOpen stays false, so
        // OnBoardClosed returns at once.
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || System == null) return;
        boardOpen = true;
        // Empty or null slots become "", so an emptied slot compares unequal to its previous id.
        slotsBefore = (System.currentOrders ?? new List<SGuid>()).Select(SlotId).ToList();
        ordersBefore.Clear();
        foreach (var o in AllOrders())
            ordersBefore[o.Guid.Id] = new KeyValuePair<VendorOrderState, bool>(o.State, o.IsFinishedThisWeek);
    }

    public static void OnBoardClosed()
    {
        if (!boardOpen) return;
        // Cleared before the role check, so the flag cannot stay set if the session changed while
        // the board was open.
        boardOpen = false;
        var system = System;
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || system == null) return;
        var slotsAfter = (system.currentOrders ?? new List<SGuid>()).Select(SlotId).ToList();
        var changes = new List<KeyValuePair<int, string>>();
        // Slots are compared by index over the new list's length. Slots added beyond the old
        // length count as changes, and slots dropped from the end are not reported. For example,
        // before ["a","",""] and after ["a","b",""] give the single change (1,"b").
        for (var i = 0; i < slotsAfter.Count; i++)
            if (i >= slotsBefore.Count || slotsBefore[i] != slotsAfter[i]) changes.Add(new(i, slotsAfter[i]));
        // Orders that were completed and uncollected when the board opened and are collected now.
        var collected = new List<string>();
        // An order counts as collected when it was Completed and not yet finished this week at
        // open, and is finished this week now.
        foreach (var o in AllOrders())
            if (ordersBefore.TryGetValue(o.Guid.Id, out var was) && was.Key == VendorOrderState.Completed && !was.Value
                && o.IsFinishedThisWeek) collected.Add(o.Guid.Id);
        if (changes.Count == 0 && collected.Count == 0)
        {
            // With no local edits the held host state is applied now; it was kept back only to
            // avoid changing the screen under the player.
            if (heldSlots != null) ApplyOrders(heldSlots, heldLists ?? new List<KeyValuePair<string, byte[]>>());
            heldSlots = null; heldLists = null;
            return;
        }
        // With edits the held state is dropped, because the host answers these edits with a fresh
        // full broadcast that reaches this client too.
        heldSlots = null; heldLists = null;
        // Layout: opcode, collected count and ids, then change count and index/id pairs, where an
        // empty id means an emptied slot.
        using var buffer = CoopMessages.NewWriter();
        var writer = buffer;
        byte op = OpBoardChanges;
        writer.WriteValueSafe(ref op);
        var n = collected.Count;
        writer.WriteValueSafe(ref n);
        foreach (var id in collected) CoopMessages.WriteString(ref writer, id);
        n = changes.Count;
        writer.WriteValueSafe(ref n);
        foreach (var c in changes)
        {
            n = c.Key;
            writer.WriteValueSafe(ref n);
            CoopMessages.WriteString(ref writer, c.Value);
        }
        CoopMessages.SendToHost("GK2Coop.Vendors", writer, NetworkDelivery.ReliableSequenced);
        CoopLog.Info($"Closed the town board: {changes.Count} order slot(s) changed, {collected.Count} reward(s) collected; sent to the host.");
    }

    // The host checks a client's board changes: a collect is only real if the order is
    // Completed and not collected yet, and slot changes inside the board are written as sent.
    // Then the whole state goes back out, to the client that changed it as well.
    private static void ApplyBoardChanges(ulong sender, ref FastBufferReader reader)
    {
        // The payload is read before the role check, so a non-host still consumes it and then
        // ignores it.
        reader.ReadValueSafe(out int n);
        var collected = new List<string>();
        for (var i = 0; i < n; i++) collected.Add(CoopMessages.ReadString(ref reader));
        reader.ReadValueSafe(out n);
        var changes = new List<KeyValuePair<int, string>>();
        for (var i = 0; i < n; i++)
        {
            reader.ReadValueSafe(out int slot);
            changes.Add(new KeyValuePair<int, string>(slot, CoopMessages.ReadString(ref reader)));
        }
        var system = System;
        if (CoopSession.Role != CoopRole.Host || system == null) return;
        var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
        // A null slot list is replaced by an empty one stored on the system, so every change index
        // falls out of range and is skipped.
        var slots = system.currentOrders ?? (system.currentOrders = new List<SGuid>());
        foreach (var id in collected)
        {
            var order = AllOrders().FirstOrDefault(o => o.Guid?.Id == id);
            // Unknown orders, orders not Completed, and orders already collected are refused, so
            // an id listed twice is collected once and warned about the second time.
            if (order == null || order.State != VendorOrderState.Completed || order.IsFinishedThisWeek)
            {
                CoopLog.Warn($"{who} collected order {id}, but it isn't finished and uncollected here; left as it is.");
                continue;
            }
            // The order is collected (and renewable orders start over from scratch).
            order.MarkFinishedThisWeek();
            // Every collected order's count returns to 0; renewable ones go back to Active, while
            // others stay Completed but marked finished.
            order.Count = 0;
            if (order.Definition != null && order.Definition.isRenewable)
                order.State = VendorOrderState.Active;
            // The crate's slot now has nothing: the world's copies drop the finished view and
            // work out on their own what a freed slot's crate becomes.
            for (var i = 0; i < slots.Count; i++)
                if (SlotId(slots[i]) == id) slots[i] = SGuid.Empty;
            CoopLog.Info($"{who} collected the reward for order {order.id}.");
        }
        // Out-of-range indexes are skipped silently; these run after the collections, so a
        // client's slot edit overrides a slot cleared above.
        foreach (var c in changes)
            if (c.Key >= 0 && c.Key < slots.Count)
            {
                slots[c.Key] = string.IsNullOrEmpty(c.Value) ? SGuid.Empty : SGuid.Parse(c.Value);
                CoopLog.Info($"{who} set board slot {c.Key} to {(string.IsNullOrEmpty(c.Value) ? "nothing" : c.Value)}.");
            }
        RedrawCrates();
        // Storing the new fingerprint keeps the next Tick from sending the same state a second
        // time.
        ordersSignature = OrdersSignature();
        SendOrders(null);
    }

    /// <summary>
    /// Null or empty slots map to "", the same encoding used for emptied slots in board messages.
    /// </summary>
    private static string SlotId(SGuid slot)
        => slot == null || slot.IsEmpty ? "" : slot.Id;

    /// <summary>
    /// Orders with a null Guid are skipped, so callers can read o.Guid.Id without a null check on
    /// Guid.
    /// </summary>
    private static IEnumerable<VendorOrderData> AllOrders()
    {
        foreach (var v in Vendors ?? new List<Vendor>())
            foreach (var o in v?.Orders ?? new List<VendorOrderData>())
                if (o?.Guid != null) yield return o;
    }

    /// <summary>
    /// Called once per client that becomes ready; the host sends every vendor and the order state
    /// to that client only.
    /// </summary>
    public static void OnClientReady(ulong clientId)
    {
        if (Vendors == null) return;
        // Baseline first, so the host's own shop (or another boarded player's) doesn't bounce
        // right back to whoever just arrived.
        foreach (var v in Vendors.Where(v => v?.id != null))
        {
            signatures[v.id] = Signature(v);
            Send(v, onlyTo: clientId);
        }
        // And every vendor's order state (which shows up as crates on the map): the host's
        // standing is what everyone draws from.
        ordersSignature = OrdersSignature();
        SendOrders(clientId);
    }

    // One vendor's money, tier, weekly happiness state and stock. A client sends to the host;
    // the host sends to one client or to every ready client but the one it came from.
    private static void Send(Vendor vendor, ulong? onlyTo, ulong? except = null)
    {
        // Both payloads are serialized before writing, so a failure sends nothing; a missing
        // inventory is sent as an empty list.
        byte[] itemBytes, soldBytes;
        try
        {
            itemBytes = SerializationUtility.SerializeValue(vendor.Inventory?.Data?.Inventory ?? new List<Item>(),
                DataFormat.Binary);
            soldBytes = SerializationUtility.SerializeValue(SoldWithHappinessField(vendor), DataFormat.Binary);
        }
        catch (Exception e) { CoopLog.Error($"Serializing vendor {vendor.id} failed", e); return; }
        // Layout: opcode, id, money, tier, happiness as a float, item bytes, sold bytes, in the
        // order OnVendors reads them.
        using var buffer = CoopMessages.NewWriter();
        var writer = buffer;
        byte op = OpVendor;
        writer.WriteValueSafe(ref op);
        CoopMessages.WriteString(ref writer, vendor.id);
        var money = CurMoneyField(vendor);
        writer.WriteValueSafe(ref money);
        var tier = CurTierField(vendor);
        writer.WriteValueSafe(ref tier);
        var usedHappiness = UsedHappinessField(vendor);
        writer.WriteValueSafe(ref usedHappiness);
        CoopMessages.WriteBytes(ref writer, itemBytes);
        CoopMessages.WriteBytes(ref writer, soldBytes);
        // A client always sends to the host, and onlyTo and except are ignored.
        if (CoopSession.Role == CoopRole.Client)
            CoopMessages.SendToHost("GK2Coop.Vendors", writer, NetworkDelivery.ReliableSequenced);
        else if (onlyTo.HasValue)
            CoopMessages.SendTo("GK2Coop.Vendors", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
        else
            CoopMessages.SendToReadyClients("GK2Coop.Vendors", writer,
                NetworkDelivery.ReliableFragmentedSequenced, except);
        Sent++;
    }

    /// <summary>
    /// Every message on the channel comes here, and the leading opcode picks the handler; unknown
    /// opcodes are dropped.
    /// </summary>
    public static void OnVendors(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte op);
        if (op == OpOrders)
        {
            // Order state is applied only on clients; a host receiving it ignores it.
            if (CoopSession.Role == CoopRole.Client) ApplyOrders(ref reader);
            return;
        }
        if (op == OpBoardChanges)
        {
            // ApplyBoardChanges does its own role check after reading the payload.
            ApplyBoardChanges(sender, ref reader);
            return;
        }
        if (op != OpVendor) return;
        // All fields are read before any early return, so the reader is always consumed.
        var id = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out int money);
        reader.ReadValueSafe(out int tier);
        reader.ReadValueSafe(out float usedHappiness);
        var itemBytes = CoopMessages.ReadBytes(ref reader);
        var soldBytes = CoopMessages.ReadBytes(ref reader);
        // A client keeps its own copy of the shop it is browsing right now.
        if (CoopSession.Role == CoopRole.Client && (!CoopSession.ClientInWorld || openVendorId == id)) return;
        var vendor = Vendors?.FirstOrDefault(v => v.id == id);
        if (vendor == null) return;
        try
        {
            if (CoopSession.Role == CoopRole.Host)
                money = HostGuard.LimitVendorMoney(sender, id, CurMoneyField(vendor), money);
            CurMoneyField(vendor) = money;
            CurTierField(vendor) = tier;
            UsedHappinessField(vendor) = usedHappiness;
            var sold = SafeOdin.Deserialize<GameRes>(soldBytes);
            if (sold != null) SoldWithHappinessField(vendor) = sold;
            var items = SafeOdin.Deserialize<List<Item>>(itemBytes) ?? new List<Item>();
            var inventory = vendor.Inventory?.Data;
            if (inventory != null)
            {
                // Stock is replaced wholesale: everything is removed, then the received stacks are
                // added, leaving an empty list as an empty shop.
                inventory.RemoveAllItems();
                if (items.Count > 0) inventory.AddItemsToInventory(items);
            }
            // Storing the fingerprint of the applied state stops the host's Tick from broadcasting
            // it again as a new change.
            signatures[id] = Signature(vendor);
            Applied++;
            var source = CoopSession.Role == CoopRole.Host ? $"client {sender}" : "host";
            CoopLog.Debug($"Vendor {id} updated from {source}: money {money}, {items.Count} stacks.");
            if (CoopSession.Role == CoopRole.Host)
            {
                var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
                CoopLog.Info($"{who} traded with {id}.");
                // The host relays the vendor to every other ready client, leaving out the sender,
                // who already has this state.
                Send(vendor, null, sender);
            }
        }
        catch (Exception e) { CoopLog.Error($"Applying vendor {id} failed", e); }
    }

    /// <summary>
    /// One-line status of tracked vendors, counters and the open shop, for logs.
    /// </summary>
    public static string Describe()
        => $"tracked={signatures.Count} sent={Sent} applied={Applied} open='{openVendorId}'";
}
