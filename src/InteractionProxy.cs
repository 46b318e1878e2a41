using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Zombie work and a few object actions run in the host's game. On a client, a zombie,
/// station, palette or conveyor interaction, an object's custom action, an exhumation and
/// a prepared resurrection are sent to the host. The host runs them on the partner's
/// stand-in and answers with what the partner now carries, or with why nothing happened.
/// The host also keeps its clients' zombies' carried items and work states in step.
/// </summary>
internal static class InteractionProxy
{
    /// <summary>
    /// Op codes for this channel. OnZombies uses them as case labels together with op codes from
    /// ZombieSheets, ZombieStore, StationOrders and FisherView, so any two equal values would be a
    /// compile error in that switch.
    /// </summary>
    private const byte OpInteract = 1;
    private const byte OpOverhead = 2;
    private const byte OpRefused = 3;
    private const byte OpCustom = 4;
    private const byte OpExhume = 5;
    private const byte OpResurrect = 6;

    /// <summary>
    /// Host to clients only: one zombie's portable item of one kind, written by OnCarryChanged and
    /// read by ApplyCarry.
    /// </summary>
    private const byte OpCarry = 7;

    /// <summary>
    /// Host to clients only: one zombie's work state of one kind, written by SendWorkState and read
    /// by ApplyWorkState.
    /// </summary>
    private const byte OpWorkState = 15;

    /// <summary>True while we run on a stand-in on the host.</summary>
    public static bool Running;

    /// <summary>
    /// Counters shown by Describe and zeroed by Reset. Proxied counts runs that went through.
    /// Refused counts every refusal message sent, so one request can add to both: in RunFor,
    /// fishing that changed nothing is counted by Proxied and is then refused again.
    /// </summary>
    public static int Proxied, Refused;

    /// <summary>
    /// How long a zombie or water request blocks repeats for the same object. Any OpOverhead or
    /// OpRefused answer clears every pending entry sooner.
    /// </summary>
    private const float TakeAskSeconds = 2f;

    /// <summary>
    /// Set only when BeforeCustomInteract opened an ItemScripts scope, so AfterCustomInteract ends
    /// only a scope that was really begun.
    /// </summary>
    private static bool customScope;

    /// <summary>
    /// Greatest distance, in world units, between the host's own player and an object at which a
    /// partner may still start a story action there.
    /// </summary>
    private const float StoryRange = 20f;

    /// <summary>
    /// The kind byte of OpCarry. Both OnCarryChanged and ApplyCarry test only for CarryConveyor, so
    /// any other value means the caretaker's portable item.
    /// </summary>
    private const byte CarryCaretaker = 0;
    private const byte CarryConveyor = 1;

    /// <summary>
    /// Work kinds for OpWorkState. WorkState and ApplyWorkState treat every value that isn't
    /// gardener, caretaker or transporter as quarryman.
    /// </summary>
    public const byte WorkQuarryman = 0;
    public const byte WorkGardener = 1;
    public const byte WorkCaretaker = 2;
    public const byte WorkTransporter = 3;

    /// <summary>
    /// Field references to private fields of the game's types. Assigning through them changes the
    /// game object itself, and RunFor and PrepareStandIn rely on this to swap a handler's
    /// interactor and a player's carried list.
    /// </summary>
    private static readonly AccessTools.FieldRef<UIResurrectionWindowData, MultiInventory> ResurrectionInventoryField =
        AccessTools.FieldRefAccess<UIResurrectionWindowData, MultiInventory>("currentMultiInventory");

    private static readonly AccessTools.FieldRef<UIResurrectionWindowData, CraftElement> ResurrectionCraftField =
        AccessTools.FieldRefAccess<UIResurrectionWindowData, CraftElement>("craftElementBodyToZombie");

    private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> AssignedWgoField =
        AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

    private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, PlayerController> InteractorField =
        AccessTools.FieldRefAccess<WGOInteractionHandlerBase, PlayerController>("interactor");

    private static readonly AccessTools.FieldRef<PlayerData, List<Item>> OverheadField =
        AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");

    private static readonly MethodInfo PlayerDataSetter = AccessTools.PropertySetter(typeof(MainGame), "PlayerData");

    /// <summary>
    /// Redraws a player's carried items after the overhead list was replaced. Every call is
    /// null-conditional, so if the method isn't found, no redraw happens.
    /// </summary>
    private static readonly MethodInfo RefreshOverheadMethod =
        AccessTools.Method(typeof(PlayerData), "RefreshOverheadVisuals");

    /// <summary>
    /// Called by CarriesInsertableZombie with one argument slot left null; only its boolean result
    /// is used.
    /// </summary>
    private static readonly MethodInfo ZombieOverheadMethod =
        AccessTools.Method(typeof(WGOInteractionHandlerBase), "TryGetInsertableZombieOverhead");

    /// <summary>Until when a zombie or water we asked about waits for the host's answer.</summary>
    private static readonly Dictionary<string, float> takesAsked = new Dictionary<string, float>();

    /// <summary>
    /// The station's craft component is written into a CraftInteractionHandler before RunFor runs
    /// it on the host.
    /// </summary>
    private static readonly AccessTools.FieldRef<CraftInteractionHandler, CraftComponent> HandlerCraftField =
        AccessTools.FieldRefAccess<CraftInteractionHandler, CraftComponent>("assignedCraftComponent");

    /// <summary>
    /// Used by ApplyWorkState to set a zombie's quarryman state by reflection.
    /// </summary>
    private static readonly MethodInfo QuarrymanStateSetter = AccessTools.PropertySetter(typeof(ZombieWgoData), "QuarrymanState");

    /// <summary>
    /// Clears the session's counters, the running flag and the pending asks; customScope is left as
    /// it is.
    /// </summary>
    public static void Reset()
    {
        Running = false;
        Proxied = 0;
        Refused = 0;
        takesAsked.Clear();
    }

    /// <summary>
    /// True when any carried item belongs to the "zombie" item group; a null player carries
    /// nothing.
    /// </summary>
    private static bool CarriesZombie(PlayerData data)
    {
        if (data == null)
            return false;
        return data.TryGetOverheadItem(
            item => item.Definition != null && item.Definition.itemGroupIds.Contains("zombie"), out _);
    }

    /// <summary>
    /// Any exception from the call, or a missing method, counts as no insertable zombie, so the
    /// station interaction then stays local.
    /// </summary>
    private static bool CarriesInsertableZombie(WGOInteractionHandlerBase handler)
    {
        try
        {
            return ZombieOverheadMethod != null && (bool)ZombieOverheadMethod.Invoke(handler, new object[1]);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// On a client, a zombie, station, palette, conveyor or water interaction that needs
    /// the host's world is sent there instead of running here.
    /// </summary>
    public static bool BeforeInteract(WGOInteractionHandlerBase handler, PlayerController interactor, ref bool result)
    {
        // Only a client that is in the world, with the option for the host to run the world
        // switched on, sends anything. In every other case true is returned and the interaction
        // stays local. The same guard opens the other client-side checks.
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value)
            return true;
        // Only the local player's own interactions are sent. Any other interactor, such as a
        // partner's controller, runs locally.
        if (interactor == null || interactor != MainGame.PlayerController)
            return true;
        Wgo view = AssignedWgoField(handler);
        WgoData data = view != null ? view.Data : null;
        // Objects without a uid can't be found on the host, so they stay local.
        if (data?.UniqueId == null)
            return true;
        bool carriesZombie = CarriesZombie(interactor.PlayerData);
        // Each handler kind has its own test for whether the host's world is needed; failing it
        // returns true and leaves the interaction to the local game.
        if (handler is ConveyorCellInteractionHandler)
        {
            // A conveyor cell goes to the host only while something lies on it.
            if (data.Inventory?.Data?.Inventory == null || data.Inventory.Data.Inventory.Count == 0)
                return true;
        }
        else if (handler is TownPaletteInteractionHandler)
        {
            // A palette goes to the host only when one of the carried items fits its inventory.
            if (!interactor.PlayerData.TryGetOverheadItem(i => data.Inventory.CanAddItemToInventory(i), out _))
                return true;
        }
        else if (handler is CraftInteractionHandler)
        {
            // A station goes to the host only when the game says the carried zombie can be
            // inserted.
            if (!CarriesInsertableZombie(handler))
                return true;
        }
        else if (handler is ReservoirInteractionHandler reservoir)
        {
            // Carrying a zombie to water while the other mod is present in a version that doesn't
            // fit is refused on the spot: a thought is shown and the interaction is reported
            // handled.
            if (carriesZombie && ModCompat.ChoresPresent && !ModCompat.ChoresFits)
            {
                CoopRunner.Think("This version of Zombie Chores can't do that in co-op.");
                result = true;
                return false;
            }
            // Otherwise water goes to the host only when the mod's fishing check accepts this
            // reservoir.
            if (!ModCompat.ZombieGoesFishing(reservoir))
                return true;
        }
        else if (!(handler is ZombieInteractionHandler) && !carriesZombie && data.Worker == null && !HasOccupiedDock(data))
        {
            // Any other handler is sent only for a zombie handler, when the player carries a
            // zombie, when the object has a worker, or when one of its dock points is taken.
            return true;
        }

        // Zombie and water requests are throttled per object uid. For example, an ask at
        // unscaledTime 10.0 blocks repeats until 12.0 unless an answer arrives earlier; a blocked
        // repeat is swallowed and reported handled.
        bool takes = handler is ZombieInteractionHandler || handler is ReservoirInteractionHandler;
        if (takes && takesAsked.TryGetValue(data.UniqueId.Id, out float until) && Time.unscaledTime < until)
        {
            result = true;
            return false;
        }
        PlayerSync.SendCarryNow();
        // Message layout: op, handler type name, object uid. RunFor compares that name with the
        // type name of the host's own handler.
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpInteract);
            CoopMessages.WriteString(ref message, handler.GetType().Name);
            CoopMessages.WriteString(ref message, data.UniqueId.Id);
            CoopMessages.SendToHost("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced);
        }
        if (takes)
            takesAsked[data.UniqueId.Id] = Time.unscaledTime + TakeAskSeconds;
        CoopLog.Info($"Zombie interaction with {data.id} ({handler.GetType().Name}) sent to the host's game.");
        // The game's interaction didn't run, so the local interaction state is cleared; any
        // failure there is ignored.
        try { interactor.PlayerInteractionComponent.ResetInteractionState(); } catch { }
        result = true;
        return false;
    }

    /// <summary>
    /// True when any dock point of the object's main part is occupied. Without a main part the
    /// result is false.
    /// </summary>
    private static bool HasOccupiedDock(WgoData data)
    {
        WgoPartData part = data.MainWgoPartData;
        if (part == null)
            return false;
        for (int i = 0; i < part.DockPointsCount; i++)
            if (part.GetDockPointByIndex(i)?.IsOccupied ?? false)
                return true;
        return false;
    }

    /// <summary>
    /// On a client, an object's custom action that the host has to run is sent there; one
    /// that moves the player runs here inside an item script scope.
    /// </summary>
    public static bool BeforeCustomInteract(WGOInteractionHandlerBase handler, PlayerController interactor, ref bool result)
    {
        // Same client, in-world and option guard as in BeforeInteract.
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value)
            return true;
        if (interactor == null || interactor != MainGame.PlayerController)
            return true;
        Wgo view = AssignedWgoField(handler);
        WgoData data = view != null ? view.Data : null;
        WGODef def = data?.Definition;
        if (data?.UniqueId == null || def == null)
            return true;
        // The first custom action is used when it can be used on this object, otherwise the second
        // one. RunCustomFor makes the same choice on the host's copy of the object.
        CustomInteraction custom = def.customInteraction != null && def.customInteraction.IsInteractable(data)
            ? def.customInteraction
            : def.customInteraction2;
        // Actions that move the player run locally inside an item-script scope. True is returned
        // so the action goes on, and AfterCustomInteract closes the scope.
        if (PartnerReplay.MovesPlayer(custom?.execution))
        {
            ItemScripts.Begin("Using " + data.id, false);
            customScope = true;
            return true;
        }
        // A null call-in means the action doesn't need the host's world, so it runs locally.
        // Otherwise the call-in is used only for the log line.
        string callIn = PartnerReplay.HostCallIn(custom?.execution);
        if (callIn == null)
            return true;
        // Only the op and the uid are sent; the host picks the action again from its own copy of
        // the object.
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpCustom);
            CoopMessages.WriteString(ref message, data.UniqueId.Id);
            CoopMessages.SendToHost("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced);
        }
        CoopLog.Info($"{data.id}'s action ({callIn}) sent to the host's game.");
        try { interactor.PlayerInteractionComponent.ResetInteractionState(); } catch { }
        result = true;
        return false;
    }

    /// <summary>
    /// Closes the scope opened by BeforeCustomInteract, then clears the flag so that a second call
    /// does nothing.
    /// </summary>
    public static void AfterCustomInteract()
    {
        if (customScope)
        {
            customScope = false;
            ItemScripts.End();
        }
    }

    /// <summary>On a client, exhuming spends the certificate here and is done in the host's world.</summary>
    public static bool BeforeExhume(UIGraveWindowData window)
    {
        // Besides the usual guard, a grave window without object data or a uid stays local.
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value
            || window?.WgoData?.UniqueId == null)
            return true;
        // One certificate is taken from the client's own bag here. ExhumeFor on the host sends no
        // answer in any case.
        MainGame.PlayerData.inventory.RemoveItemById("exhume_certificate", 1, null, null, false);
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpExhume);
            CoopMessages.WriteString(ref message, window.WgoData.UniqueId.Id);
            CoopMessages.SendToHost("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced);
        }
        CoopLog.Info($"Exhuming {window.WgoData.id}: sent to the host's game.");
        try
        {
            // Both windows are closed, and any failure is ignored. Returning false reports that
            // the local exhumation was not run.
            LazyUI.GetWindow<UIDialogWindow>()?.Close();
            LazyUI.GetWindow<UIGraveWindow>()?.Close();
        }
        catch { }
        return false;
    }

    /// <summary>The partner's stand-in, at their place and scene, carrying what they carry.</summary>
    private static PlayerData PrepareStandIn(RemotePlayer remote, out List<Item> carried)
    {
        PlayerData standIn = remote.Controller.PlayerData;
        standIn.position.Value = remote.Position;
        standIn.currentGameSceneId = remote.Scene;
        try
        {
            // Missing carry bytes, a null result or a failed deserialization all give an empty
            // list. Received items are passed through ZombieStore.AsHostItems before use.
            var received = remote.CarryBytes != null
                ? SafeOdin.Deserialize<List<Item>>(remote.CarryBytes) ?? new List<Item>()
                : new List<Item>();
            carried = ZombieStore.AsHostItems(received);
        }
        catch
        {
            carried = new List<Item>();
        }
        OverheadField(standIn) = carried;
        return standIn;
    }

    /// <summary>Tells the partner what their stand-in carries now.</summary>
    private static void SendCarry(ulong sender, RemotePlayer remote, PlayerData standIn, string what, string before)
    {
        // Null and empty items are dropped before the list is serialized and sent.
        var after = (OverheadField(standIn) ?? new List<Item>()).Where(i => i != null && !i.IsEmpty).ToList();
        CoopLog.Info($"Ran {remote.Label}'s {what}; they carry [{Signature(after)}] (was [{before}]).");
        byte[] blob = Sirenix.Serialization.SerializationUtility.SerializeValue(after, Sirenix.Serialization.DataFormat.Binary);
        remote.CarryBytes = blob;
        PlayerSync.RefreshCarry(remote);
        // Sent as OpOverhead to the requester alone. Unlike the end of RunFor, it is sent even
        // when nothing changed.
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpOverhead);
            CoopMessages.WriteBytes(ref message, blob);
            CoopMessages.SendTo("GK2Coop.Zombies", sender, message, NetworkDelivery.ReliableSequenced);
        }
    }

    private static void DeliverToPalette(ulong sender, RemotePlayer remote, string uid)
    {
        string who = remote.Label;
        WgoData palette = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
        if (palette?.Inventory == null)
        {
            Refuse(sender, "That palette isn't there in the host's game; nothing happened.");
            return;
        }
        var standIn = PrepareStandIn(remote, out List<Item> carried);
        string before = Signature(carried);
        var realData = MainGame.PlayerData;
        // Running is set before PlayerData is swapped, and the finally block undoes both in
        // reverse order, including when insertion throws.
        Running = true;
        PlayerDataSetter.Invoke(null, new object[] { standIn });
        try
        {
            // Only the first carried item that fits the palette is inserted. After that the
            // palette's widgets are redrawn and the vendor system tries to resolve orders.
            if (standIn.TryGetOverheadItem(i => palette.Inventory.CanAddItemToInventory(i), out Item delivered))
            {
                standIn.InsertOverheadItemTo(palette, delivered);
                GameScene.GetWgoViewGlobal(palette.UniqueId)?.DrawWidgets();
                MainGame.Instance.GameSave.vendorSystem.TryResolveOrders();
                Proxied++;
            }
            else
            {
                Refuse(sender, "That palette can't take what you carry.");
            }
        }
        catch (Exception ex)
        {
            CoopLog.Error($"{who}'s delivery onto {palette.id} failed", ex);
            Refuse(sender, "The host's game couldn't do that (see the host's co-op log).");
        }
        finally
        {
            // The host's own PlayerData goes back first, then its carried items are redrawn. A
            // failed redraw is only logged.
            PlayerDataSetter.Invoke(null, new object[] { realData });
            Running = false;
            try { RefreshOverheadMethod?.Invoke(realData, null); }
            catch (Exception ex) { CoopLog.Warn("Redrawing the host's carried items failed: " + ex.Message); }
        }
        SendCarry(sender, remote, standIn, $"delivery onto {palette.id}", before);
    }

    private static void TakeFromConveyorCell(ulong sender, RemotePlayer remote, string uid)
    {
        string who = remote.Label;
        WgoData cell = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
        var items = cell?.Inventory?.Data?.Inventory;
        if (items == null || items.Count == 0)
        {
            Refuse(sender, "Nothing lies there in the host's game any more.");
            return;
        }
        var standIn = PrepareStandIn(remote, out List<Item> carried);
        string before = Signature(carried);
        var realData = MainGame.PlayerData;
        Running = true;
        PlayerDataSetter.Invoke(null, new object[] { standIn });
        try
        {
            // Takes from the cell by the id of its first item, with a count of -1.
            var taken = cell.Inventory.RemoveItemById(items[0].id, -1, null, null, false);
            // Each taken item that is large, or that can't be added overhead without replacing
            // something, is dropped at the cell instead.
            foreach (Item item in taken)
                if (item.Definition.itemSize == ItemSize.LARGE || !standIn.TryAddOverheadItemNoReplace(item))
                    cell.MakeDrop(item);
            // The cell's drop view is redrawn from its inventory after the take.
            GameScene.GetWgoViewGlobal(cell.UniqueId)?.MainWgoPart?.UpdateDropViewFromInventory(null);
            Proxied++;
        }
        catch (Exception ex)
        {
            CoopLog.Error($"{who} taking from {cell.id} failed", ex);
            Refuse(sender, "The host's game couldn't do that (see the host's co-op log).");
        }
        finally
        {
            PlayerDataSetter.Invoke(null, new object[] { realData });
            Running = false;
            try { RefreshOverheadMethod?.Invoke(realData, null); }
            catch (Exception ex) { CoopLog.Warn("Redrawing the host's carried items failed: " + ex.Message); }
        }
        SendCarry(sender, remote, standIn, $"taking from {cell.id}", before);
    }

    /// <summary>
    /// On a client, preparing a resurrection spends the collar and the table's requirements
    /// here; the choice of collar, name and skin is sent to the host's game, which makes the
    /// zombie.
    /// </summary>
    public static bool BeforePrepareResurrection(UIResurrectionWindowData window)
    {
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value)
            return true;
        // An empty window, or a table without a uid, stays local.
        if (window == null || window.IsEmpty || window.Wgo?.UniqueId == null)
            return true;

        Item collar = window.Collar;
        // Without a collar the id "collar_bronze" is sent and nothing is removed; with one, one
        // collar is taken from the window's multi-inventory by its item uid.
        string collarId = collar == null || collar.IsEmpty ? "collar_bronze" : collar.id;
        if (collar != null && !collar.IsEmpty)
        {
            var inventory = ResurrectionInventoryField.Invoke(window);
            inventory?.RemoveItemFromInventoryByUID(collar, 1);
        }
        // The table's requirements are removed from its craftable inventory here, and the window's
        // requirement list is then emptied.
        CraftElement craft = ResurrectionCraftField.Invoke(window);
        if (craft?.Requirements != null && craft.Requirements.Count > 0)
        {
            window.Wgo.GetCraftableMultiInventory(false).RemoveItems(craft.Requirements, window.Wgo);
            craft.Requirements.Clear();
        }
        // Container changes are sent out before the request itself.
        ContainerSync.SendChangedEverywhere();
        (int, int, string) skin = window.RolledSkin;

        // Message layout: op, table uid, collar id, name ("" when null), a random-name byte (1 or
        // 0), face id, hair id, hair material. PrepareResurrectionFor reads it in exactly this
        // order.
        using var writer = CoopMessages.NewWriter();
        var message = writer;
        message.WriteValueSafe(OpResurrect);
        CoopMessages.WriteString(ref message, window.Wgo.UniqueId.Id);
        CoopMessages.WriteString(ref message, collarId);
        CoopMessages.WriteString(ref message, window.ZombieName ?? "");
        message.WriteValueSafe<byte>(window.ZombieNameRandomed ? (byte)1 : (byte)0);
        message.WriteValueSafe(skin.Item1);
        message.WriteValueSafe(skin.Item2);
        CoopMessages.WriteString(ref message, skin.Item3 ?? "");
        CoopMessages.SendToHost("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced);

        CoopLog.Info($"Preparing a resurrection at {window.Wgo.id}: sent to the host's game.");
        // The name is cleared and the window closed. Returning false reports that the local
        // preparation was not run.
        window.ZombieName = string.Empty;
        try { LazyUI.GetWindow<UIResurrectionWindow>()?.Close(); } catch { }
        return false;
    }

    /// <summary>
    /// On the host: the body on the table is turned over and the zombie is made from it with
    /// the partner's collar, name and skin.
    /// </summary>
    private static void PrepareResurrectionFor(ulong senderClientId, ref FastBufferReader reader)
    {
        // The fields are read in the order BeforePrepareResurrection wrote them; the sender's
        // RemotePlayer may be missing.
        string bodyUid = CoopMessages.ReadString(ref reader);
        string collarId = CoopMessages.ReadString(ref reader);
        string name = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe<byte>(out byte randomed);
        reader.ReadValueSafe(out int faceId);
        reader.ReadValueSafe(out int hairId);
        string hairMaterial = CoopMessages.ReadString(ref reader);
        RemotePlayer remote = PlayerSync.Get(senderClientId);
        string who = remote?.Label ?? $"Player {senderClientId}";

        WgoData body = MainGame.WorldData?.GetWgoData(SGuid.Parse(bodyUid));
        // A body that exists but is too far from the sender is dropped without any answer. A
        // missing body, or no body item on it, gets a refusal below.
        if (body != null && !HostGuard.Near(senderClientId, body.Position, body.id, HostGuard.DefaultRange, null))
            return;
        Item corpse = body?.Inventory?.GetItemByGroupId("body");
        if (body == null || corpse == null || corpse.IsEmpty)
        {
            Refuse(senderClientId, "There's no body on that table in the host's game.");
            CoopLog.Warn($"{who}'s resurrection at {bodyUid}: no body there here.");
            return;
        }
        try
        {
            // The table's "body" item flips between states. An item with the id "body_corpse"
            // becomes "body_zombie", and any other id, such as "body_zombie", becomes
            // "body_corpse".
            bool turningOn = corpse.id == "body_corpse";
            Item made = new Item(turningOn ? "body_zombie" : "body_corpse", 1);
            // The start-items property and everything inside the old body item are carried over to
            // the new one.
            if (corpse.TryGetProperty(out BodyZombieStartItemsSerializedItemProperty startItems))
                made.AddProperty(startItems);
            foreach (Item carried in corpse.Inventory.ToList())
                made.AddItemToInventory(carried, false);
            // The old body item is removed from the table's inventory and the new one is added in
            // its place.
            body.Inventory.RemoveItemFromInventoryByUID(corpse, -1);
            body.Inventory.AddItemToInventory(made, null, false);
            // The zombie appears at the partner's position and scene, or at the table's when the
            // partner is unknown here. It is built from the body item the table now holds.
            var zombie = MainGame.ZombieSystemData.CreateZombieDrop("zombie",
                remote?.Position ?? body.Position, remote?.Scene ?? body.WorldId,
                body.Inventory.GetItemByGroupId("body"),
                collarId, null, false);
            ZombieSkinHelper.ApplySkinToZombieWgoData(zombie, faceId, hairId, string.Empty, hairMaterial);
            zombie.SetName(name, randomed != 0);
            // The table is marked prepared and its state flagged for the next world update.
            body.SetGameRes("resurrection_prepared", 1);
            WorldSync.MarkStateDirty(body);
            CoopLog.Info($"{who} prepared a resurrection at {body.id}: zombie {zombie.UniqueId?.Id} made here.");
        }
        catch (Exception ex)
        {
            CoopLog.Error($"{who}'s resurrection at {body.id} failed", ex);
            Refuse(senderClientId, "The host's game couldn't do that (see the host's co-op log).");
        }
    }

    /// <summary>An object's custom action, run for the partner in the host's world on their
    /// stand-in, with the host's game resources.</summary>
    private static void RunCustomFor(ulong senderClientId, string uid)
    {
        RemotePlayer remote = PlayerSync.Get(senderClientId);
        string whoLabel = remote?.Label ?? $"Player {senderClientId}";
        string host = Plugin.PlayerName.Value ?? "the host";
        if (remote?.Controller == null || remote.Body == null)
        {
            Refuse(senderClientId, "Your character isn't in the host's game yet; try again in a moment.");
            return;
        }
        WgoData wgo = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
        WGODef def = wgo?.Definition;
        // A missing object or definition is refused before any swap.
        if (wgo == null || def == null)
        {
            Refuse(senderClientId, "That isn't there in the host's game; nothing happened.");
            CoopLog.Info($"{whoLabel}'s object action on {uid}: not here.");
            return;
        }
        ViewKeeper.Keep(GameScene.GetWgoViewGlobal(wgo.UniqueId));
        var standIn = PrepareStandIn(remote, out List<Item> carried);
        string before = Signature(carried);
        var realData = MainGame.PlayerData;
        var realRes = ItemScripts.ResField(standIn);
        ItemScripts.ResField(standIn) = ItemScripts.ResField(realData);
        Running = true;
        PlayerDataSetter.Invoke(null, new object[] { standIn });
        try
        {
            // Same choice as on the client: the first action when it can be used here, otherwise
            // the second.
            bool usable = def.customInteraction != null && def.customInteraction.IsInteractable(wgo);
            CustomInteraction custom = usable ? def.customInteraction : def.customInteraction2;
            // This return, like the one below, still runs the finally block, so every swap is
            // undone.
            if (custom == null || custom.execution == null)
            {
                Refuse(senderClientId, "Nothing to do there in the host's game right now.");
                return;
            }
            // A story step only starts where the host is.
            if (PartnerReplay.StartsStory(custom.execution) && realData != null
                && UnityEngine.Vector3.Distance(realData.position.Value, wgo.Position) > StoryRange)
            {
                Refuse(senderClientId, $"That's part of the story: {host} has to be there for it.");
                CoopLog.Info($"{whoLabel}'s action on {wgo.id} starts the story away from us; refused.");
                return;
            }
            // The interactable item is the overhead candidate while the execution runs.
            custom.TryGetInteractable(wgo, out Item candidate);
            Item prevCandidate = LazyExpressionEvaluationScope.OverheadCandidate;
            LazyExpressionEvaluationScope.OverheadCandidate = candidate;
            try
            {
                // Every expression is evaluated in order on the object; their results are ignored
                // and null entries are skipped.
                foreach (var expr in custom.execution)
                    expr?.EvaluateBool(wgo);
            }
            finally { LazyExpressionEvaluationScope.OverheadCandidate = prevCandidate; }
            Proxied++;
        }
        catch (Exception ex)
        {
            CoopLog.Error($"Running {whoLabel}'s action on {wgo.id} failed", ex);
            Refuse(senderClientId, "The host's game couldn't do that (see the host's co-op log).");
        }
        finally
        {
            ItemScripts.ResField(standIn) = realRes;
            PlayerDataSetter.Invoke(null, new object[] { realData });
            Running = false;
            try { RefreshOverheadMethod?.Invoke(realData, null); }
            catch (Exception ex) { CoopLog.Warn("Redrawing the host's carried items failed: " + ex.Message); }
        }
        // After the restore, the object's widgets are redrawn, its state is flagged for the world
        // update, and the carry list goes back, even after a refusal.
        try { GameScene.GetWgoViewGlobal(wgo.UniqueId)?.DrawWidgets(); } catch { }
        WorldSync.MarkStateDirty(wgo);
        SendCarry(senderClientId, remote, standIn, $"action on {wgo.id}", before);
    }

    /// <summary>Turns a grave near the partner into an exhumed one in the host's world.</summary>
    private static void ExhumeFor(ulong senderClientId, string uid)
    {
        // Only a missing grave gets a refusal. Wrong objects, or graves too far from the sender,
        // are only logged.
        WgoData grave = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
        string who = PlayerSync.Get(senderClientId)?.Label ?? $"Player {senderClientId}";
        if (grave == null)
        {
            Refuse(senderClientId, "That grave isn't there in the host's game; nothing happened.");
            return;
        }
        // The id must start with "grave" and must not already be "grave_exhume".
        if (grave.id == null || !grave.id.StartsWith("grave", StringComparison.Ordinal)
            || grave.id == "grave_exhume"
            || !HostGuard.Near(senderClientId, grave.Position, grave.id, HostGuard.DefaultRange, null))
        {
            CoopLog.Warn($"{who} asked to exhume {grave.id} ({uid}), which isn't a grave near them: refused.");
            return;
        }
        try
        {
            // The grave's data is changed to the "grave_exhume" definition in the save's world
            // data.
            MainGame.Instance.GameSave.worldData.ChangeWgoData(grave, "grave_exhume");
            CoopLog.Info($"{who} exhumed {grave.id} ({uid}).");
        }
        catch (Exception ex) { CoopLog.Error($"Exhuming {uid} for {who} failed", ex); }
    }

    // Runs a partner's zombie, station, palette or conveyor interaction in the host's world
    // on their stand-in, then sends back what they carry and what landed in their bag.
    private static void RunFor(ulong senderClientId, string handlerType, string uid)
    {
        RemotePlayer remote = PlayerSync.Get(senderClientId);
        string whoLabel = remote?.Label ?? $"Player {senderClientId}";
        if (remote?.Controller == null || remote.Body == null)
        {
            Refuse(senderClientId, "Your character isn't in the host's game yet; try again in a moment.");
            return;
        }
        // Palette and conveyor requests take their own paths before the world and view checks
        // below.
        if (handlerType == "TownPaletteInteractionHandler")
        {
            DeliverToPalette(senderClientId, remote, uid);
            return;
        }
        if (handlerType == "ConveyorCellInteractionHandler")
        {
            TakeFromConveyorCell(senderClientId, remote, uid);
            return;
        }
        // An object the host doesn't have is refused, and the requester is told to remove its own
        // copy.
        if (MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) == null)
        {
            Refuse(senderClientId, "That isn't there in the host's game; nothing happened.");
            WorldSync.SendRemove(uid, senderClientId);
            CoopLog.Info($"{whoLabel}'s zombie interaction with {uid}: it isn't in our world; their copy goes.");
            return;
        }
        // The host must have the object's view loaded. Zombie work needs the view's handler, so
        // anything that isn't loaded is refused.
        Wgo wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
        if (wgo == null || wgo.Data == null)
        {
            string host = Plugin.PlayerName.Value ?? "the host";
            Refuse(senderClientId, $"Zombie work runs in {host}'s game, which needs that area loaded: do it while {host} is in the same area.");
            CoopLog.Info($"{whoLabel}'s zombie interaction with {uid}: not loaded here.");
            return;
        }
        ViewKeeper.Keep(wgo);
        // The view's handler is used when it has one.
        WGOInteractionHandlerBase handler = wgo.InteractionHandler as WGOInteractionHandlerBase;
        // A zombie's view may have no handler yet; the game's own is built for it.
        if (handler == null && handlerType == "ZombieInteractionHandler"
            && wgo.Data is ZombieWgoData && wgo.Data.IsInteractable)
        {
            handler = new ZombieInteractionHandler().Init(wgo);
        }
        if (handler == null && handlerType == "ReservoirInteractionHandler")
        {
            string host = Plugin.PlayerName.Value ?? "the host";
            Refuse(senderClientId, $"Zombie work runs in {host}'s game, which needs that area loaded: do it while {host} is in the same area.");
            CoopLog.Info($"{whoLabel}'s zombie for {uid}: the water isn't loaded here yet.");
            return;
        }
        // The handler type name must match the one the client sent; otherwise nothing runs.
        if (handler == null || handler.GetType().Name != handlerType)
        {
            Refuse(senderClientId, "That object works differently in the host's game; nothing happened.");
            CoopLog.Warn($"{whoLabel}'s zombie interaction: expected {handlerType}, the host has {handler?.GetType().Name ?? "none"}.");
            return;
        }
        var standIn = remote.Controller.PlayerData;
        standIn.position.Value = remote.Position;
        standIn.currentGameSceneId = remote.Scene;
        List<Item> carried;
        try
        {
            var received = remote.CarryBytes != null
                ? SafeOdin.Deserialize<List<Item>>(remote.CarryBytes) ?? new List<Item>()
                : new List<Item>();
            carried = ZombieStore.AsHostItems(received);
        }
        catch { carried = new List<Item>(); }
        OverheadField(standIn) = carried;

        // The handler works the station's own craft component.
        if (handler is CraftInteractionHandler craftHandler)
            HandlerCraftField(craftHandler) = wgo.Data.CraftComponent;

        var realData = MainGame.PlayerData;
        // The handler's own interactor is saved, and the handler then works for the partner's
        // controller. The finally block puts the interactor back before it restores PlayerData.
        PlayerController realInteractor = InteractorField(handler);
        string before = Signature(carried);
        // Counts of the bag before the run, compared afterwards by SendBagGains.
        var baggedBefore = BagCounts(standIn);
        bool fishing = false;
        Running = true;
        PlayerDataSetter.Invoke(null, new object[] { standIn });
        InteractorField(handler) = remote.Controller;
        try
        {
            string refusedWork = null;
            if (handler is ReservoirInteractionHandler reservoir)
            {
                var pulled = CarriedZombie(standIn);
                // The fishing is mod code: without a stored zombie, a free spot and the mod,
                // nothing is done.
                if (pulled == null || ZombieStore.Stored(pulled.UniqueId) == null || !ViewHasWorkerSpot(wgo, remote.Position)
                    || !ModCompat.ZombieGoesFishing(reservoir))
                {
                    refusedWork = "ZombieGoesFishing";
                    CoopLog.Info($"{whoLabel}'s zombie can't go fishing at {wgo.Data.id}.");
                    Refuse(senderClientId, "The zombie can't go fishing there right now.");
                }
                else
                {
                    fishing = true;
                    handler.Interact(remote.Controller);
                }
            }
            else if (handler is CraftInteractionHandler && CarriedZombie(standIn) != null
                     && !ViewHasWorkerSpot(wgo, remote.Position))
            {
                // The view has no free spot for a worker near them: the zombie goes on from
                // the station's data, or else on one of its view's spots.
                refusedWork = InsertZombieByData(remote, wgo.Data, standIn, whoLabel);
                if (refusedWork != null)
                    refusedWork = InsertZombieAtHiddenSpot(remote, wgo, standIn, whoLabel, refusedWork);
                if (refusedWork != null)
                {
                    CoopLog.Warn($"Couldn't put {whoLabel}'s zombie on {wgo.Data.id}: {refusedWork}.");
                    Refuse(senderClientId, "The zombie can't go on that station right now.");
                }
            }
            else
            {
                // Every other case runs the game's own interaction for the partner's controller.
                handler.Interact(remote.Controller);
            }
            // Only a run with no refusal reason counts as proxied.
            if (refusedWork == null)
                Proxied++;
        }
        catch (Exception ex)
        {
            CoopLog.Error($"Running {whoLabel}'s zombie interaction with {wgo.Data.id} failed", ex);
            Refuse(senderClientId, "The host's game couldn't do that (see the host's co-op log).");
        }
        finally
        {
            InteractorField(handler) = realInteractor;
            PlayerDataSetter.Invoke(null, new object[] { realData });
            Running = false;
            try { RefreshOverheadMethod?.Invoke(realData, null); }
            catch (Exception ex) { CoopLog.Warn("Redrawing the host's carried items failed: " + ex.Message); }
        }
        // Same filter as SendCarry: null and empty items are dropped.
        var after = (OverheadField(standIn) ?? new List<Item>()).Where(i => i != null && !i.IsEmpty).ToList();
        // What the work changed on the station reaches the clients with the usual message.
        WorldSync.MarkStateDirty(wgo.Data);
        CoopLog.Info($"Ran {whoLabel}'s {handlerType} on {wgo.Data.id}; they carry [{Signature(after)}] (was [{before}]).");
        // Fishing that left the carried items unchanged is reported to the client as refused,
        // although it already counted as proxied.
        if (fishing && Signature(after) == before)
            Refuse(senderClientId, "The zombie can't go fishing there right now.");
        // What landed in the stand-in's bag goes to its player.
        SendBagGains(senderClientId, standIn, baggedBefore, wgo.Data.id);
        // If nothing changed, no OpOverhead is sent. The client's pending ask then lapses after
        // its two seconds unless a refusal cleared it.
        if (Signature(after) == before)
            return; // nothing to send back
        byte[] blob = Sirenix.Serialization.SerializationUtility.SerializeValue(after, Sirenix.Serialization.DataFormat.Binary);
        remote.CarryBytes = blob;
        PlayerSync.RefreshCarry(remote);
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpOverhead);
            CoopMessages.WriteBytes(ref message, blob);
            CoopMessages.SendTo("GK2Coop.Zombies", senderClientId, message, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>How many of each item lie in a stand-in's bag.</summary>
    private static Dictionary<string, int> BagCounts(PlayerData standIn)
    {
        // Counts are summed per item id over the whole bag. For example, stacks of "stone" with 3
        // and 5 give stone: 8.
        var counts = new Dictionary<string, int>();
        var bag = standIn.Inventory?.Data?.Inventory ?? new List<Item>();
        foreach (Item item in bag)
            if (item != null && !item.IsEmpty)
            {
                counts.TryGetValue(item.id, out int had);
                counts[item.id] = had + item.Count;
            }
        return counts;
    }

    /// <summary>What the work added to a stand-in's bag is taken out of it and sent to its
    /// player's bag.</summary>
    private static void SendBagGains(ulong sender, PlayerData standIn, Dictionary<string, int> before, string from)
    {
        var gained = new List<Item>();
        foreach (KeyValuePair<string, int> pair in BagCounts(standIn))
        {
            before.TryGetValue(pair.Key, out int had);
            if (pair.Value > had)
            {
                standIn.Inventory.RemoveItemById(pair.Key, pair.Value - had, null, null, false);
                gained.Add(new Item(pair.Key, pair.Value - had));
            }
        }
        // Nothing is sent when no count grew.
        if (gained.Count > 0)
        {
            CraftSync.SendToBag(sender, gained, from);
            CoopLog.Info("Sent what landed in a stand-in's bag to its player: " + Signature(gained) + ".");
        }
    }

    /// <summary>
    /// Needs the view's main part and dock points set up. Any exception counts as no spot.
    /// </summary>
    private static bool ViewHasWorkerSpot(Wgo wgo, Vector3 near)
    {
        try
        {
            return wgo.MainWgoPart != null && wgo.DockPoints != null && wgo.TryGetDockPointForWorker(true, near) != null;
        }
        catch
        {
            return false;
        }
    }

    private static Item CarriedZombie(PlayerData standIn)
    {
        if (!standIn.TryGetOverheadItem(item => item.Definition.itemGroupIds.Contains("zombie"), out Item zombie))
            return null;
        return zombie;
    }

    /// <summary>Why a station can't take a zombie now, or null when it can.</summary>
    private static string CantTakeZombie(WgoData station)
    {
        // The checks run in order and the first one that applies gives the reason, so a station
        // that takes no zombies is reported as such even when it also has a worker.
        CraftComponent craft = station.CraftComponent;
        if (station.Definition == null || !station.Definition.canInsertZombie)
            return "it doesn't take zombies";
        if (craft == null || !craft.HasCraftsByBalance)
            return "it has no crafts";
        if (craft.IsDestroyingCraftActive)
            return "it's being taken down";
        if (craft.IsStarted)
        {
            // A started craft blocks only when it is a one-time craft.
            if (craft.CurrentCraftElement?.Def is CraftDef def && def.isOneTimeCraft)
                return "its one-time craft is running";
        }
        // An auto-crafting conveyor crafter takes no zombie.
        if (station.Definition.conveyorType == ConveyorElementType.CRAFTER && station.Definition.isAutoCrafter)
            return "it works on its own";
        if (station.Worker != null)
            return (station.Worker is ZombieWgoData ? "a zombie" : "someone") + " already works it";
        return null;
    }

    /// <summary>
    /// Puts the stand-in's carried zombie on a station from the station's data: a spot a
    /// worker may use, zombie spots first, nearest the player. Returns why not, or null.
    /// </summary>
    private static string InsertZombieByData(RemotePlayer remote, WgoData station, PlayerData standIn, string who)
    {
        // The same checks as CantTakeZombie come first, then the carried zombie, then the station
        // data's spots.
        CraftComponent craft = station.CraftComponent;
        string guard = CantTakeZombie(station);
        if (guard != null)
            return guard;
        Item zombie = CarriedZombie(standIn);
        if (zombie == null)
            return "they carry no zombie here";
        WgoPartData part = station.MainWgoPartData;
        if (part == null || part.DockPointsCount == 0)
            return "its data has no spots";
        DockPointData target = null;
        bool toZombie = false;
        float best = float.MaxValue;
        // Spots marked unusable for workers are skipped. A zombie spot always beats a non-zombie
        // one, and among spots of the same kind the nearest wins. For example, a plain spot at 1
        // unit loses to a zombie spot at 5, and a second zombie spot at 3 then replaces it.
        for (int i = 0; i < part.DockPointsCount; i++)
        {
            DockPointData dock = part.GetDockPointByIndex(i);
            DockPointData.Baked baked = dock?.BakedData;
            if (baked == null || baked.DontUseForWorkerPlacement)
                continue;
            // A spot's position is taken from the station's position, and its distance is measured
            // to the partner's last known position.
            float d = Vector3.Distance(dock.GetPosFrom(station.Position), remote.Position);
            if ((baked.IsForZombie && !toZombie) || (baked.IsForZombie == toZombie && d < best))
            {
                target = dock;
                toZombie = baked.IsForZombie;
                best = d;
            }
        }
        if (target == null)
            return "its data has no spot a worker can use";

        ZombieWgoData put = MainGame.ZombieSystemData.PutZombieFromStoreToGameSceneAsCommon(standIn, zombie,
            standIn.currentGameSceneId, target.GetPosFrom(station.Position), target.Direction);
        // Conveyor stations and other stations use different attach calls; both get the same
        // zombie item and spot.
        if (station.CraftableType == CraftableType.CONVEYOR)
            put.AttachToConveyorCraftWgoData(station.UniqueId, zombie, target);
        else
            put.AttachToCraftWgoData(station.UniqueId, zombie, target);
        // What base does once the click lands.
        craft.UpdateCanContinueManualCraftState(Time.deltaTime);
        // Null means success, and RunFor then counts the run as proxied.
        CoopLog.Info($"Put {who}'s zombie on {station.id} from its data (its view has no spot for it here).");
        return null;
    }

    /// <summary>
    /// Puts the stand-in's carried zombie on one of the station view's spots a worker may
    /// use, zombie spots first, nearest the player. Returns why not, or null.
    /// </summary>
    private static string InsertZombieAtHiddenSpot(RemotePlayer remote, Wgo wgo, PlayerData standIn, string who, string why)
    {
        WgoData station = wgo.Data;
        // Uses the view's spots. A view without a main part, or with no spots, adds that to the
        // earlier reason.
        IReadOnlyList<DockPoint> docks = wgo.MainWgoPart != null ? wgo.DockPoints : null;
        if (docks == null)
            return why + "; its view isn't set up here";
        if (docks.Count == 0)
            return why + "; its view has no spots";
        Item zombie = CarriedZombie(standIn);
        // With no carried zombie, or a station that refuses, the earlier reason comes back
        // unchanged.
        if (zombie == null || CantTakeZombie(station) != null)
            return why;
        DockPoint target = null;
        bool toZombie = false;
        float best = float.MaxValue;
        foreach (DockPoint dock in docks)
        {
            if (dock == null || dock.DontUseForWorkerPlacement)
                continue;
            // Same choice rule as InsertZombieByData, but distances come from the view's transform
            // positions.
            float d = Vector3.Distance(dock.transform.position, remote.Position);
            if ((dock.IsForZombie && !toZombie) || (dock.IsForZombie == toZombie && d < best))
            {
                target = dock;
                toZombie = dock.IsForZombie;
                best = d;
            }
        }
        if (target == null)
            return why + "; its view has no spot a worker can use";
        var put = MainGame.ZombieSystemData.PutZombieFromStoreToGameSceneAsCommon(standIn, zombie,
            standIn.currentGameSceneId, target.transform.position, target.Direction);
        // The chosen view spot is turned into its data before attaching, so the zombie is tied to
        // the station's data.
        var dockData = wgo.GetDockPointData(target);
        if (station.CraftableType == CraftableType.CONVEYOR)
            put.AttachToConveyorCraftWgoData(station.UniqueId, zombie, dockData);
        else
            put.AttachToCraftWgoData(station.UniqueId, zombie, dockData);
        // The station's manual craft state is updated and its widgets are redrawn.
        station.CraftComponent.UpdateCanContinueManualCraftState(Time.deltaTime);
        wgo.DrawWidgets();
        CoopLog.Info($"Put {who}'s zombie on {station.id} at one of its view's hidden spots ({why}).");
        return null;
    }

    /// <summary>
    /// Item ids joined by commas, with nulls skipped: [bone, skull] gives "bone,skull". Counts are
    /// not included, so a change only in count compares equal before and after.
    /// </summary>
    private static string Signature(List<Item> items)
    {
        return string.Join(",", items.Where(i => i != null).Select(i => i.id));
    }

    /// <summary>
    /// Counts the refusal and sends the text to that one client, which shows it as a thought and
    /// clears its pending asks.
    /// </summary>
    internal static void Refuse(ulong sender, string text)
    {
        Refused++;
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpRefused);
            CoopMessages.WriteString(ref message, text);
            CoopMessages.SendTo("GK2Coop.Zombies", sender, message, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Each op checks the local role, so a message meant for the other side is dropped without
    /// reading the rest of it.
    /// </summary>
    public static void OnZombies(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte op);
        switch (op)
        {
            case OpInteract:
                if (CoopSession.Role == CoopRole.Host)
                {
                    string handlerType = CoopMessages.ReadString(ref reader);
                    string uid = CoopMessages.ReadString(ref reader);
                    WgoData wgo = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                    // Water requests may come from up to 100 units away; everything else uses the
                    // guard's default range. A sender too far from an existing object gets no
                    // answer.
                    float range = handlerType == "ReservoirInteractionHandler" ? 100f : HostGuard.DefaultRange;
                    if (wgo != null && !HostGuard.Near(sender, wgo.Position, wgo.id, range, null))
                        return;
                    RunFor(sender, handlerType, uid);
                }
                return;
            case OpOverhead:
                if (CoopSession.Role == CoopRole.Client)
                {
                    // Any carry answer clears every pending ask, not only the one it belongs to.
                    takesAsked.Clear();
                    // The local carried list is replaced wholesale and redrawn; null
                    // deserialization gives an empty list.
                    var carried = SafeOdin.Deserialize<List<Item>>(CoopMessages.ReadBytes(ref reader)) ?? new List<Item>();
                    PlayerData data = MainGame.PlayerData;
                    if (data != null)
                    {
                        OverheadField(data) = carried;
                        RefreshOverheadMethod?.Invoke(data, null);
                        CoopLog.Info("The host's game says we now carry [" + Signature(carried) + "].");
                    }
                }
                return;
            case OpRefused:
                if (CoopSession.Role == CoopRole.Client)
                {
                    takesAsked.Clear();
                    string text = CoopMessages.ReadString(ref reader);
                    CoopRunner.Think(text);
                    CoopLog.Info("Zombie interaction refused: " + text);
                }
                return;
            case OpCustom:
                if (CoopSession.Role == CoopRole.Host)
                {
                    string uid = CoopMessages.ReadString(ref reader);
                    WgoData wgo = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
                    if (wgo != null && !HostGuard.Near(sender, wgo.Position, wgo.id, HostGuard.DefaultRange, null))
                        return;
                    RunCustomFor(sender, uid);
                }
                return;
            case OpExhume:
                if (CoopSession.Role == CoopRole.Host)
                    ExhumeFor(sender, CoopMessages.ReadString(ref reader));
                return;
            case OpResurrect:
                if (CoopSession.Role == CoopRole.Host)
                    PrepareResurrectionFor(sender, ref reader);
                return;
            case OpCarry:
                if (CoopSession.Role == CoopRole.Client)
                    ApplyCarry(ref reader);
                return;
            // Ops owned by other classes go to them. Sheets and station orders are handled on both
            // sides, and the receiving method decides.
            case ZombieSheets.OpSheet:
                ZombieSheets.OnSheet(sender, ref reader);
                return;
            case ZombieSheets.OpTalent:
                if (CoopSession.Role == CoopRole.Host)
                    ZombieSheets.OnTalent(sender, ref reader);
                return;
            case ZombieStore.OpStored:
                if (CoopSession.Role == CoopRole.Client)
                    ZombieStore.OnStored(ref reader);
                return;
            case StationOrders.OpOrders:
            case StationOrders.OpHandOver:
            case StationOrders.OpHandedOver:
            case StationOrders.OpOperatedOrders:
                StationOrders.OnMessage(op, sender, ref reader);
                return;
            case OpWorkState:
                if (CoopSession.Role == CoopRole.Client)
                    ApplyWorkState(ref reader);
                return;
            case FisherView.OpFishers:
                if (CoopSession.Role == CoopRole.Client)
                    FisherView.OnMessage(ref reader);
                return;
            // Unknown ops are ignored.
            default:
                return;
        }
    }

    /// <summary>On the host, a zombie's carried item changed: its clients are told.</summary>
    public static void OnCarryChanged(ZombieWgoData zombie, byte kind)
    {
        // Nothing is sent without ready clients or without a zombie uid.
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || zombie?.UniqueId == null)
            return;
        Item carried = kind == CarryConveyor ? zombie.ConveyorTransporterPortableItem : zombie.CaretakerPortableItem;
        bool empty = carried == null || carried.IsEmpty;
        // Message layout: op, zombie uid, kind, item id ("" when empty), count (0 when empty).
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpCarry);
            CoopMessages.WriteString(ref message, zombie.UniqueId.Id);
            message.WriteValueSafe(kind);
            CoopMessages.WriteString(ref message, empty ? "" : carried.id);
            message.WriteValueSafe(empty ? 0 : carried.Count);
            CoopMessages.SendToReadyClients("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced, null);
        }
    }

    private static void ApplyCarry(ref FastBufferReader reader)
    {
        string uid = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out byte kind);
        string id = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out int count);
        // The whole message is read before the checks, so the reader stays in step. Nothing is
        // applied unless the client is in the world and the uid names a zombie there.
        if (!CoopSession.ClientInWorld || !(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ZombieWgoData zombie))
            return;
        Item carried = string.IsNullOrEmpty(id) ? Item.Empty : new Item(id, count);
        Item had = kind == CarryConveyor ? zombie.ConveyorTransporterPortableItem : zombie.CaretakerPortableItem;
        bool hadNothing = had == null || had.IsEmpty;
        // When the carried item is unchanged by id and count, nothing is written, which also keeps
        // the debug log quiet.
        if ((hadNothing && carried.IsEmpty)
            || (!hadNothing && !carried.IsEmpty && had.id == carried.id && had.Count == carried.Count))
            return;
        if (kind == CarryConveyor)
            zombie.ConveyorTransporterPortableItem = carried;
        else
            zombie.CaretakerPortableItem = carried;
        string what = carried.IsEmpty ? "nothing" : $"{carried.id} x{carried.Count}";
        CoopLog.Debug($"{zombie.id} ({uid}) now carries {what} (host).");
    }

    /// <summary>
    /// The chosen state enum as an int; unknown kinds give the quarryman state.
    /// </summary>
    public static int WorkState(ZombieWgoData zombie, byte kind)
    {
        switch (kind)
        {
            case WorkGardener:
                return (int)zombie.GardenerState;
            case WorkCaretaker:
                return (int)zombie.CaretakerState;
            case WorkTransporter:
                return (int)zombie.ConveyorTransporterState;
            default:
                return (int)zombie.QuarrymanState;
        }
    }

    /// <summary>
    /// Only the host with ready clients sends, and only for zombies that have a uid.
    /// </summary>
    public static void OnWorkStateChanged(ZombieWgoData zombie, byte kind)
    {
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || zombie?.UniqueId == null)
            return;
        SendWorkState(zombie, kind, null);
    }

    /// <summary>A client that just became ready gets the work states of the zombies on the scene.</summary>
    public static void OnClientReady(ulong clientId)
    {
        ZombieSystemData zombieSystem = MainGame.ZombieSystemData;
        if (zombieSystem?.zombieOnSceneWgoIds == null)
            return;
        // Walks a copy of the on-scene id list. Quarryman and gardener states always go; caretaker
        // or transporter state goes only for that zombie type.
        foreach (SGuid id in zombieSystem.zombieOnSceneWgoIds.ToList())
        {
            ZombieWgoData zombie = zombieSystem.GetZombie(id);
            if (zombie?.UniqueId == null)
                continue;
            SendWorkState(zombie, WorkQuarryman, clientId);
            SendWorkState(zombie, WorkGardener, clientId);
            if (zombie.ZombieType == ZombieType.CARETAKER)
                SendWorkState(zombie, WorkCaretaker, clientId);
            else if (zombie.ZombieType == ZombieType.CONVEYOR_TRANSPORTER)
                SendWorkState(zombie, WorkTransporter, clientId);
        }
    }

    /// <summary>
    /// With a client id, the state goes to that client alone; with null, it goes to every ready
    /// client.
    /// </summary>
    private static void SendWorkState(ZombieWgoData zombie, byte kind, ulong? onlyTo)
    {
        using (var writer = CoopMessages.NewWriter())
        {
            var message = writer;
            message.WriteValueSafe(OpWorkState);
            CoopMessages.WriteString(ref message, zombie.UniqueId.Id);
            message.WriteValueSafe(kind);
            message.WriteValueSafe(WorkState(zombie, kind));
            if (onlyTo.HasValue)
            {
                CoopMessages.SendTo("GK2Coop.Zombies", onlyTo.Value, message, NetworkDelivery.ReliableSequenced);
                return;
            }
            CoopMessages.SendToReadyClients("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced, null);
        }
    }

    private static void ApplyWorkState(ref FastBufferReader reader)
    {
        string uid = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out byte kind);
        reader.ReadValueSafe(out int state);
        // All fields are read first. States are applied only while the client follows the host's
        // NPCs and the uid names a zombie locally.
        if (!NpcSync.ClientFollowsHost || !(MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)) is ZombieWgoData zombie))
            return;
        if (kind == WorkGardener)
        {
            zombie.GardenerState = (ZombieWgoData.ZombieGardenerState)state;
            CoopLog.Debug($"{zombie.id} ({uid}) is now {zombie.GardenerState} (host).");
            return;
        }
        if (kind == WorkCaretaker)
        {
            zombie.CaretakerState = (ZombieWgoData.ZombieCaretakerState)state;
            CoopLog.Debug($"{zombie.id} ({uid}) is now {zombie.CaretakerState} (host).");
            return;
        }
        if (kind == WorkTransporter)
        {
            zombie.ConveyorTransporterState = (ZombieWgoData.ZombieConveyorTransporterState)state;
            CoopLog.Debug($"{zombie.id} ({uid}) is now {zombie.ConveyorTransporterState} (host).");
            return;
        }
        // Any kind other than gardener, caretaker or transporter sets the quarryman state, through
        // its reflected setter.
        QuarrymanStateSetter?.Invoke(zombie, new object[] { (ZombieWgoData.ZombieQuarrymanState)state });
        CoopLog.Debug($"{zombie.id} ({uid}) is now {zombie.QuarrymanState} (host).");
    }

    /// <summary>
    /// One line for status output, from the two counters.
    /// </summary>
    public static string Describe()
    {
        return $"proxied={Proxied} refused={Refused}";
    }
}
