using HarmonyLib;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

// Keeps what every container holds (chests, shelves, vending machines, graves,
// workbenches) the same for the host and its partners.
internal static class ContainerSync
{
    /// <summary>
    /// The first byte of each message; OnContainers ignores any other value.
    /// </summary>
    const byte OpContents = 1;
    const float PollInterval = 1.0f;

    // How far from a container a client's player can be and still have changed it.
    const float ClientReach = 4f;

    static float nextPoll;

    // The signature of what each container last held, per container and slot. Two
    // slots per container: its inventory and its craft inventory.
    static readonly Dictionary<string, int> signatures = new Dictionary<string, int>();

    // Which scene a partner was last sent the containers of; a partner arriving in
    // another scene is sent its containers again.
    static readonly Dictionary<ulong, string> sentSceneTo = new Dictionary<ulong, string>();

    // The containers that held something in the world packed for each partner;
    // SendScene sends these even once emptied, so the partner's copy is cleared.
    static readonly Dictionary<ulong, HashSet<string>> packedFull = new Dictionary<ulong, HashSet<string>>();

    // Which container an inventory belongs to, for the events below, which carry
    // only the inventory.
    static readonly Dictionary<Inventory, KeyValuePair<WgoData, Slot>> owners = new Dictionary<Inventory, KeyValuePair<WgoData, Slot>>();
    /// <summary>
    /// True when at least one event on the inventory since the last send could be this player's
    /// own.
    /// </summary>
    static readonly Dictionary<Inventory, bool> announced = new Dictionary<Inventory, bool>();

    public static int Sent;
    public static int Applied;

    enum Slot : byte
    {
        Inventory = 0,
        CraftInventory = 1,
    }

    public static void Reset()
    {
        signatures.Clear();
        sentSceneTo.Clear();
        packedFull.Clear();
        owners.Clear();
        announced.Clear();
        nextPoll = 0;
        Sent = Applied = 0;
    }

    // Notes a change to a watched container's inventory, sent on the next Tick
    // rather than at the next poll.
    public static void OnInventoryEvent(Inventory inventory)
    {
        if (inventory == null) return;
        if (!owners.TryGetValue(inventory, out KeyValuePair<WgoData, Slot> owner)) return;

        // On a client, only a change this player could have made counts; the host
        // keeps every one.
        bool wanted = CoopSession.Role != CoopRole.Client || PlayersChange(owner.Key);
        // Flags are ORed, so once any event on this inventory since the last send was the player's
        // own, the inventory stays marked as its own.
        announced[inventory] = announced.TryGetValue(inventory, out bool earlier) ? earlier || wanted : wanted;
    }

    // Whether this player could have made a change to `data`: its own window is
    // open, or the container is within reach. Conveyor belts never count.
    static bool PlayersChange(WgoData data)
    {
        if (data == null || ConveyorSync.IsBelt(data)) return false;
        if (ChestLocks.OwnWindowOpen) return true;
        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        // Squared distances avoid a square root: within 4 units means a squared distance of at
        // most 16.
        return body != null && (data.Position - body.transform.position).sqrMagnitude <= ClientReach * ClientReach;
    }

    static void SendAnnounced()
    {
        if (announced.Count == 0) return;
        bool client = CoopSession.Role == CoopRole.Client;
        foreach (KeyValuePair<Inventory, bool> pair in announced.ToList())
        {
            Inventory inventory = pair.Key;
            // Skipped when the owner is no longer known, for example after the owners table was
            // dropped.
            if (!owners.TryGetValue(inventory, out KeyValuePair<WgoData, Slot> owner) || owner.Key?.UniqueId == null) continue;
            WgoData data = owner.Key;

            // On a client, only this player's own changes travel - back to the host.
            if (client && !pair.Value) continue;

            List<Item> items = Items(data, owner.Value);
            if (items == null) continue;
            string key = Key(data, owner.Value);
            int signature = Signature(items);
            // A first signature for an inventory is only recorded, never sent; only a later
            // signature that differs from the recorded one counts as a change.
            bool changed = signatures.TryGetValue(key, out int previous) && previous != signature;
            signatures[key] = signature;
            if (changed) Send(data, owner.Value, items);
        }
        announced.Clear();
    }

    // Remembers which container each of `data`'s inventories belongs to.
    static void Watch(WgoData data)
    {
        if (data.Inventory != null && !owners.ContainsKey(data.Inventory)) owners[data.Inventory] = new KeyValuePair<WgoData, Slot>(data, Slot.Inventory);
        if (data.CraftInventory != null && !owners.ContainsKey(data.CraftInventory)) owners[data.CraftInventory] = new KeyValuePair<WgoData, Slot>(data, Slot.CraftInventory);
    }

    public static void Tick()
    {
        // The host syncs only while at least one client is ready and a game is running.
        bool host = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame;
        bool client = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
        if (!host && !client)
        {
            // Events noted outside an active session are dropped, so they are not sent when one
            // starts.
            announced.Clear();
            return;
        }

        // Not behind the poll interval: a change announced on the player's side is
        // sent now, not at the next scan.
        SendAnnounced();

        // Unscaled time keeps the poll running while the game's time scale is changed or zero.
        if (UnityEngine.Time.unscaledTime < nextPoll) return;

        // The table is dropped whole once it grows large, so it can't fill up over
        // a long session.
        if (owners.Count > 20000) owners.Clear();

        nextPoll = UnityEngine.Time.unscaledTime + PollInterval;

        if (host)
        {
            foreach (ulong clientId in CoopSession.ReadyClients.ToList())
            {
                RemotePlayer remote = PlayerSync.Get(clientId);
                if (remote == null || !remote.HasState || string.IsNullOrEmpty(remote.Scene)) continue;

                // A partner arriving in another scene is sent its containers.
                if (!sentSceneTo.TryGetValue(clientId, out string previous) || previous != remote.Scene)
                {
                    // The scene is recorded before sending, so a partner is sent a scene only once
                    // until it moves to another.
                    sentSceneTo[clientId] = remote.Scene;
                    int sent = SendScene(remote.Scene, clientId);
                    CoopLog.Debug($"Sent {sent} containers in '{remote.Scene}' to {remote.Label}.");
                }
            }

            // What changed in the scenes the partners are in.
            foreach (string scene in new HashSet<string>(CoopSession.ReadyClients.Select(c => PlayerSync.Get(c)?.Scene).Where(s => !string.IsNullOrEmpty(s))))
            {
                SendChanged(scene, null);
            }
        }
        else
        {
            // Whatever changed in this client's scene goes to the host and on from
            // there.
            string scene = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
            if (!string.IsNullOrEmpty(scene)) SendChanged(scene, null, ChestLocks.OwnWindowOpen);
        }
    }

    static IEnumerable<WgoData> Containers(string sceneId)
    {
        GameSceneData scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
        if (scene == null) yield break;

        // A definition that refers to another container's inventory has no list of
        // its own to watch.
        List<WgoData> list = scene.wgoDataList;
        for (int i = 0; i < list.Count; i++)
        {
            WgoData data = list[i];
            if (data?.UniqueId != null && data.Definition != null && !data.Definition.hasRefToOtherWgoInventory) yield return data;
        }
    }

    static List<Item> Items(WgoData data, Slot slot)
    {
        Inventory inventory = slot == Slot.Inventory ? data.Inventory : data.CraftInventory;
        return inventory?.Data?.Inventory;
    }

    // A signature covering what matters of a container's stacks - what it holds,
    // how many, and whatever is packed inside a stack's own inventory, two levels
    // down.
    static int Signature(List<Item> items, int depth = 0)
    {
        if (items == null) return 0;
        unchecked
        {
            // The seed includes the count, and a null slot still multiplies, so where a null sits
            // in the list changes the hash. Equal signatures are taken to mean no change.
            int hash = 17 + items.Count;
            foreach (Item item in items)
            {
                if (item == null) { hash *= 31; continue; }
                hash = hash * 31 + (item.id?.GetHashCode() ?? 0);
                hash = hash * 31 + item.Count;
                // Depth runs 0, 1, 2: the container's stacks, their inner stacks, and those
                // stacks' inner stacks. Anything deeper is not covered.
                if (depth < 2 && item.Inventory != null && item.Inventory.Count > 0) hash = hash * 31 + Signature(item.Inventory, depth + 1);
            }

            return hash;
        }
    }

    /// <summary>
    /// Example: id "X" gives keys "X" for the inventory and "X#craft" for the craft inventory.
    /// </summary>
    static string Key(WgoData data, Slot slot) => data.UniqueId.Id + (slot == Slot.Inventory ? "" : "#craft");

    // Sends the containers in `sceneId` whose contents changed since they were
    // last seen; the host also sends every container it sees for the first time
    // that holds something.
    static void SendChanged(string sceneId, ulong? onlyTo, bool ignoreReach = false)
    {
        bool client = CoopSession.Role == CoopRole.Client;

        // On a client, only what this player is near counts as its change, unless
        // ignoreReach. The host keeps every change.
        Vector3 own = client && MainGame.PlayerController?.PhysicalBody != null ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero;

        foreach (WgoData data in Containers(sceneId))
        {
            Watch(data);

            // A client leaves conveyor belts to ConveyorSync.
            if (client && ConveyorSync.IsBelt(data)) continue;

            bool reach = ignoreReach || !client || (data.Position - own).sqrMagnitude <= ClientReach * ClientReach;

            foreach (Slot slot in new[] { Slot.Inventory, Slot.CraftInventory })
            {
                List<Item> items = Items(data, slot);
                if (items == null) continue;

                string key = Key(data, slot);
                int signature = Signature(items);
                bool known = signatures.TryGetValue(key, out int previous);
                // The signature is recorded even when nothing is sent, so a change seen out of
                // reach on a client is absorbed here and not sent later when the player comes
                // near.
                signatures[key] = signature;

                // On a client, a container seen for the first time is only recorded. The host also
                // sends one it has never seen if it holds at least one stack.
                if (known && previous != signature && reach)
                {
                    Send(data, slot, items, onlyTo);
                }
                else if (!known && !client && items.Count > 0)
                {
                    Send(data, slot, items, onlyTo);
                }
            }
        }
    }

    // Client only: everything this player changed in its current scene, and in
    // alsoScene if that is another, sent to the host whatever the reach.
    public static void SendChangedEverywhere(string alsoScene = null)
    {
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
        SendAnnounced();
        string here = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
        if (!string.IsNullOrEmpty(here)) SendChanged(here, null, ignoreReach: true);
        if (!string.IsNullOrEmpty(alsoScene) && alsoScene != here) SendChanged(alsoScene, null, ignoreReach: true);
    }

    // Client only: sends this player's pending changes in its current scene to the
    // host.
    public static void FlushOwnChanges()
    {
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
        SendAnnounced();
        string scene = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
        if (!string.IsNullOrEmpty(scene)) SendChanged(scene, null, ChestLocks.OwnWindowOpen);
    }

    // Host only: both slots of `data`, sent to one client as they are now.
    public static void SendContentsTo(WgoData data, ulong clientId)
    {
        if (CoopSession.Role != CoopRole.Host || data?.UniqueId == null) return;
        foreach (Slot slot in new[] { Slot.Inventory, Slot.CraftInventory })
        {
            List<Item> items = Items(data, slot);
            if (items == null) continue;
            // Recorded as seen, so the next poll does not send these contents a second time,
            // unless they changed since last seen; the poll then sends them to every client.
            string key = Key(data, slot);
            int signature = Signature(items);
            if (!signatures.TryGetValue(key, out int previous) || previous == signature) signatures[key] = signature;
            Send(data, slot, items, onlyTo: clientId);
        }
    }

    // The grave window last opened; it is drawn again when the grave it shows
    // changes.
    public static UIGraveWindow KnownGraveWindow;
    static readonly AccessTools.FieldRef<LazyBearTechnology.LazyWidget<UIGraveWindowData>, UIGraveWindowData> GraveWindowDataField =
        AccessTools.FieldRefAccess<LazyBearTechnology.LazyWidget<UIGraveWindowData>, UIGraveWindowData>("data");

    static void RedrawGraveWindow(WgoData grave)
    {
        try
        {
            UIGraveWindow window = KnownGraveWindow;
            // The private "data" field of the widget names the grave it shows; the window is
            // redrawn only when it is shown and shows this grave.
            if (window == null || !window.IsShown || GraveWindowDataField(window)?.WgoData != grave) return;
            Wgo wgo = GameScene.GetWgoViewGlobal(grave.UniqueId);
            if (wgo != null) window.Draw(new UIGraveWindowData(wgo));
        }
        catch (Exception ex) { CoopLog.Debug($"Drawing the grave's window again failed: {ex.Message}"); }
    }

    // Host only: records which containers held something in the world just packed
    // for `clientId`.
    public static void NoteWorldPacked(ulong clientId)
    {
        WorldData world = MainGame.WorldData;
        if (CoopSession.Role != CoopRole.Host || world == null) return;
        HashSet<string> full = new HashSet<string>();
        foreach (GameSceneData scene in world.gameSceneDataList)
        {
            if (string.IsNullOrEmpty(scene?.id)) continue;
            foreach (WgoData data in Containers(scene.id))
            {
                foreach (Slot slot in new[] { Slot.Inventory, Slot.CraftInventory })
                {
                    List<Item> items = Items(data, slot);
                    if (items != null && items.Count > 0) full.Add(Key(data, slot));
                }
            }
        }

        // This replaces any earlier record for the client; only the latest packed world counts.
        packedFull[clientId] = full;
    }

    // Forgets what was recorded for a partner who left.
    public static void OnPartnerLeft(ulong clientId)
    {
        // With the sent scene forgotten, a returning partner is sent its scene's containers again.
        packedFull.Remove(clientId);
        sentSceneTo.Remove(clientId);
    }

    // Host only: sends `clientId` every container in `sceneId` that holds
    // something, held something in the world packed for it, or changed since it
    // was last seen.
    static int SendScene(string sceneId, ulong clientId)
    {
        int sent = 0;
        packedFull.TryGetValue(clientId, out HashSet<string> full);
        foreach (WgoData data in Containers(sceneId))
        {
            Watch(data);
            foreach (Slot slot in new[] { Slot.Inventory, Slot.CraftInventory })
            {
                List<Item> items = Items(data, slot);
                if (items == null) continue;
                string key = Key(data, slot);
                int signature = Signature(items);
                // Remove makes the packed-world entry force a send only once, at the first
                // SendScene for this partner that covers the container.
                bool sentFull = full != null && full.Remove(key);
                // A container whose contents differ from the last signature is sent even when it
                // is now empty, so the partner's copy is cleared too.
                // Its signature is left as it was, so SendChanged still sends it to the other partners.
                if (signatures.TryGetValue(key, out int seen) && seen != signature) sentFull = true;
                else signatures[key] = signature;
                // An empty container that was empty in the packed world and has not changed since
                // needs no message.
                if (items.Count == 0 && !sentFull) continue;
                Send(data, slot, items, onlyTo: clientId);
                sent++;
            }
        }

        return sent;
    }

    static void Send(WgoData data, Slot slot, List<Item> items, ulong? onlyTo = null, ulong? except = null)
    {
        byte[] bytes;
        try
        {
            bytes = SerializationUtility.SerializeValue(items, DataFormat.Binary);
        }
        catch (Exception ex)
        {
            CoopLog.Error($"Serializing the contents of {data.id} failed", ex);
            return;
        }

        using (FastBufferWriter buffer = CoopMessages.NewWriter())
        {
            FastBufferWriter writer = buffer;
            writer.WriteValueSafe(OpContents);
            CoopMessages.WriteString(ref writer, data.UniqueId.Id);
            writer.WriteValueSafe((byte)slot);
            CoopMessages.WriteBytes(ref writer, bytes);
            // A client always sends to the host. The host's broadcast uses fragmented delivery,
            // and a reply to one client does not.
            if (CoopSession.Role == CoopRole.Client) CoopMessages.SendToHost("GK2Coop.Containers", writer, NetworkDelivery.ReliableSequenced);
            else if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Containers", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
            else CoopMessages.SendToReadyClients("GK2Coop.Containers", writer, NetworkDelivery.ReliableFragmentedSequenced, except);
        }
        Sent++;
        CoopLog.Debug($"Sent contents of {data.id} ({slot}, {items.Count} stacks).");
    }

    // Applies a container's contents sent by the other side. The host refuses a
    // change from a client that isn't near the container, or a take it won't
    // allow, and answers with what it holds; what it accepts it passes on to the
    // other clients.
    public static void OnContainers(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte op);
        if (op != OpContents) return;
        string id = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out byte rawSlot);
        byte[] bytes = CoopMessages.ReadBytes(ref reader);
        Slot slot = (Slot)rawSlot;

        if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return;

        WgoData data = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
        Inventory inventory = slot == Slot.Inventory ? data?.Inventory : data?.CraftInventory;
        if (inventory?.Data == null)
        {
            CoopLog.Debug($"Container {id} ({slot}) isn't in this world.");
            return;
        }

        try
        {
            // Contents that deserialize to null are applied as empty.
            List<Item> incoming = SafeOdin.Deserialize<List<Item>>(bytes) ?? new List<Item>();

            // On the host, what the container held before the change, for the
            // checks below and the activity log.
            List<Item> held = CoopSession.Role == CoopRole.Host ? new List<Item>(inventory.Data.Inventory ?? new List<Item>()) : null;

            // A refused change is answered with the host's current contents for this slot, sent
            // only to the sender, so its copy goes back to the host's. The take check covers only
            // the main slot of storage containers.
            if (held != null && (!HostGuard.NearContainer(sender, data) || (slot == Slot.Inventory && ActivityLog.IsStorage(data) && Took(held, incoming) && HostGuard.RefuseTake(sender, ActivityLog.Called(data.id)))))
            {
                Send(data, slot, Items(data, slot), onlyTo: sender);
                return;
            }

            Replace(inventory, incoming, data.id);
            if (CoopSession.Role == CoopRole.Client && data.Definition?.interactionType == WGODef.InteractionType.VendingMachineWithCrateDispenser) VendorSync.RedrawCrates();
            if (CoopSession.Role == CoopRole.Client && data.Definition?.interactionType == WGODef.InteractionType.Grave) RedrawGraveWindow(data);
            if (held != null && slot == Slot.Inventory) ActivityLog.ContentsChanged(sender, data, held, incoming);
            // The applied contents are recorded as seen, so the next poll does not take them for a
            // local change and send them back.
            signatures[Key(data, slot)] = Signature(Items(data, slot));
            Applied++;
            CoopLog.Debug($"Updated {data.id} ({slot}) from {(CoopSession.Role == CoopRole.Host ? $"client {sender}" : "host")}: {incoming.Count} stacks.");

            // Accepted changes go to every other ready client; the sender already holds them.
            if (CoopSession.Role == CoopRole.Host) Send(data, slot, Items(data, slot), onlyTo: null, except: sender);
        }
        catch (Exception ex)
        {
            CoopLog.Error($"Applying the contents of {data.id} failed", ex);
        }
    }

    // Whether `after` holds fewer of some item than `before` did, counted per item
    // id.
    static bool Took(List<Item> before, List<Item> after)
    {
        Dictionary<string, int> remaining = new Dictionary<string, int>();
        // A stack counts as at least one, so a zero count still counts. Example: before holds a×3,
        // after holds a×2, so a ends at 1 and this is a take. Stacks of one id are summed, so
        // moving or splitting stacks is not a take. An id only in after goes below zero and is not
        // one either.
        foreach (Item item in (before ?? new List<Item>()).Where(i => i?.id != null)) remaining[item.id] = remaining.TryGetValue(item.id, out int n) ? n + Math.Max(1, item.Count) : Math.Max(1, item.Count);
        foreach (Item item in (after ?? new List<Item>()).Where(i => i?.id != null)) remaining[item.id] = (remaining.TryGetValue(item.id, out int n) ? n : 0) - Math.Max(1, item.Count);

        return remaining.Values.Any(n => n > 0);
    }

    // The inventory of `data` if it changed since it was last seen, or was never
    // seen; null otherwise. Either way it counts as seen now.
    public static List<Item> TakeChangedInventory(WgoData data)
    {
        List<Item> items = data?.UniqueId != null ? Items(data, Slot.Inventory) : null;
        if (items == null) return null;
        string key = Key(data, Slot.Inventory);
        int signature = Signature(items);
        bool changed = !signatures.TryGetValue(key, out int previous) || previous != signature;
        // Recorded as seen even when the items are returned; the caller is then the one to pass
        // them on.
        signatures[key] = signature;
        return changed ? items : null;
    }

    // Replaces the inventory of `data` with `items`, taken as already seen.
    public static void ApplyInventory(WgoData data, List<Item> items)
    {
        Inventory inventory = data?.Inventory;
        if (inventory?.Data == null) return;
        Replace(inventory, items, data.id);
        // Recorded as seen, so the poll does not send the replaced contents as a local change.
        signatures[Key(data, Slot.Inventory)] = Signature(Items(data, Slot.Inventory));
    }

    // Replaces a container's contents and tells whoever draws it what was removed
    // and added. On a client this counts as applying a remote change.
    static void Replace(Inventory inventory, List<Item> items, string what)
    {
        // Everything is removed and added first; listeners are told afterwards, removals before
        // additions.
        List<Item> removed = inventory.Data.RemoveAllItems() ?? new List<Item>();
        if (items != null && items.Count > 0) inventory.Data.AddItemsToInventory(items);

        bool client = CoopSession.Role == CoopRole.Client;
        // Remote-apply mode is held only while the notifications run, and only on a client. The
        // earlier value is restored in finally, so a nested call or an exception leaves it as it
        // was.
        bool wasApplying = CraftSync.ApplyingRemote;
        if (client) CraftSync.ApplyingRemote = true;
        try
        {
            if (removed.Count > 0) inventory.NotifyItemsRemoved(removed);
            inventory.NotifyItemsAdded(items ?? new List<Item>());
        }
        catch (Exception ex) { CoopLog.Debug($"Redrawing {what}'s contents failed: {ex.Message}"); }
        finally { CraftSync.ApplyingRemote = wasApplying; }
    }

    public static string Describe() => $"tracked={signatures.Count} sent={Sent} applied={Applied}";
}

// Before a teleport, this player's pending container changes go to the host.
[HarmonyPatch(typeof(PlayerController), "Teleport")]
internal static class ContainersBeforeTeleport
{
    /// <summary>
    /// As a prefix it runs before Teleport, while currentGameSceneId still names the scene being
    /// left.
    /// </summary>
    static void Prefix()
    {
        try { ContainerSync.FlushOwnChanges(); }
        catch (Exception ex) { CoopLog.Debug($"Sending our container changes before a teleport failed: {ex.Message}"); }
    }
}

// Remembers the grave window once it opens.
[HarmonyPatch(typeof(UIGraveWindow), "Open")]
internal static class GraveWindowSeen
{
    static void Postfix(UIGraveWindow __instance) => ContainerSync.KnownGraveWindow = __instance;
}
