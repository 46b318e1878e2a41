using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using static LazyBearTechnology.LLBase;

namespace GK2Coop;

/// <summary>
///     Keeping the panic reduction machine together: its window works on the player it's opened at (loading
///     takes the material out of that backpack and upgrading charges that player), which would be a two-way
///     street in co-op — so the partner's loading and its upgrades are run by the host, and the machine's
///     widgets are redrawn on both sides when the days left or the upgrade change.
/// </summary>
internal static class PrMachineSync
{
    /// <summary>
    /// These bytes are the first value of each message this class sends on "GK2Coop.Session", and
    /// OnMessage dispatches on them. OpLoad and OpUpgrade go from the partner to the host. OpDone
    /// and OpNotice go from the host back to the partner.
    /// </summary>
    public const byte OpLoad = 15;
    public const byte OpUpgrade = 16;
    public const byte OpDone = 17;
    public const byte OpNotice = 20;

    private const string DaysLeft = "pr_machine_left_active_days";
    private const string Zone = "resurrection";

    private static readonly MethodInfo TryRemoveMethod = AccessTools.Method(typeof(UIPanicReductionMachineWindowData),
        "TryRemoveLoadedItem");

    private static readonly AccessTools.FieldRef<UIPanicReductionMachineWindowData, Action> UpdateDataField =
        AccessTools.FieldRefAccess<UIPanicReductionMachineWindowData, Action>("onUpdateDataAction");

    private static readonly AccessTools.FieldRef<LazyBearTechnology.LazyWidget<UIPanicReductionMachineWindowData>,
        UIPanicReductionMachineWindowData> WindowDataField =
        AccessTools.FieldRefAccess<LazyBearTechnology.LazyWidget<UIPanicReductionMachineWindowData>,
            UIPanicReductionMachineWindowData>("data");

    private static float nextCheck;
    private static int lastDays = -1;
    private static float redrawAt = -1f;

    public static UIPanicReductionMachineWindow KnownWindow;

    public static void Reset()
    {
        // A value of -1 means there is no previous reading yet.
        lastDays = -1;
        nextCheck = 0f;
        redrawAt = -1f;
    }

    /// <summary>
    /// This is true only on a client already in the world. Otherwise the patches let the game's own
    /// methods run.
    /// </summary>
    private static bool PartnerActive => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;

    /// <summary>The machine's own definition of that material, if it's one it accepts right now.</summary>
    private static PrMachineDef FindLoadDef(string itemId)
    {
        List<PrMachineDef> defs = GameBalance.Me?.prMachineDefs;
        // Returns null when the balance data or the item id is missing.
        if (defs == null || string.IsNullOrEmpty(itemId)) return null;
        foreach (PrMachineDef def in defs)
            if (def != null && def.interactionType == PrMachineDef.PrMachineInteractionType.Load && def.itemId == itemId)
                return def;
        return null;
    }

    /// <summary>The machine's own upgrade definition, as the game names them: machine id plus the level suffix.</summary>
    private static PrMachineDef UpgradeFor(WgoData machine)
    {
        string id = machine?.id;
        int i = id?.LastIndexOf('_') ?? -1;
        // Returns null when the id has no underscore or ends in one, since there is no suffix to
        // append.
        return i < 0 || i == id.Length - 1
            ? null
            : GameBalance.Me.GetDataOrNull<PrMachineDef>("upgrade_pr_machine_" + id.Substring(i + 1));
    }

    private static WgoData FindMachine(string uid)
    {
        if (string.IsNullOrEmpty(uid)) return null;
        try
        {
            // A uid that fails to parse is caught and yields null, as does any object that isn't a
            // panic reduction machine.
            WgoData data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid));
            return data?.Definition?.interactionType == WGODef.InteractionType.PanicReductionMachine ? data : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool LoadingDay()
    {
        // Loading is allowed only on the day given by the "day_gluttony" constant.
        return MainGame.Instance.GameSave.environmentData.CurrentDayNumber == ConstDef.Get("day_gluttony").IntValue;
    }

    private static int ZoneExtra()
    {
        return MainGame.Instance?.GameSave?.worldData?.GetWorldZoneDataById(Zone)?.AdditionalQuality ?? 0;
    }

    /// <summary>
    ///     Ours: the whole stack is taken out of our backpack into the partner's room and the host's game is
    ///     asked (which puts the machine's own rolled result back if it refuses). A stack that won't come out
    ///     cleanly isn't asked at all — nothing is loaded.
    /// </summary>
    public static bool BeforeLoad(UIPanicReductionMachineWindowData window, UIItemCell cell, int count)
    {
        if (!PartnerActive) return true;
        try
        {
            Item item = cell?.DisplayingItem;
            WgoData machine = window?.WgoData;
            if (item != null && !item.IsEmpty && count > 0 && machine?.UniqueId != null)
            {
                // The count is clamped to the stack, so the host is never told about more than was
                // removed.
                count = Mathf.Min(count, item.Count);
                string itemId = item.id;
                if (FindLoadDef(itemId) == null)
                    CoopLog.Info(itemId + " doesn't go into the panic reduction machine; left in our bag.");
                else if (TryRemoveMethod == null)
                    CoopLog.Warn(
                        "The panic reduction machine's window has changed (TryRemoveLoadedItem is gone); nothing loaded.");
                else if ((bool)TryRemoveMethod.Invoke(window, new object[] { item, count }))
                {
                    using (FastBufferWriter buffer = CoopMessages.NewWriter())
                    {
                        FastBufferWriter writer = buffer;
                        writer.WriteValueSafe(OpLoad);
                        CoopMessages.WriteString(ref writer, machine.UniqueId.Id);
                        CoopMessages.WriteString(ref writer, itemId);
                        writer.WriteValueSafe(count);
                        CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
                    }

                    CoopLog.Info(
                        $"Loading the panic reduction machine with {itemId} x{count}: asked the host's game.");
                }
                else
                    CoopLog.Warn($"Couldn't take {itemId} x{count} out of our bag for the panic reduction machine.");
            }
        }
        catch (Exception e)
        {
            CoopLog.Warn("Loading the panic reduction machine failed: " + e.Message);
        }

        // This runs on every path, including the ones that sent nothing, so the window and the bag
        // always reflect the attempt.
        try
        {
            LazyBearTechnology.LazyUI.GetWindow<UIPanicReductionMachineWindow>().Redraw();
            LazyBearTechnology.LazyUI.GetWindow<UIMultiInventoryWindow>().Close();
        }
        catch (Exception e)
        {
            CoopLog.Debug("Closing the bag after loading the machine failed: " + e.Message);
        }

        // Returning false skips the game's own OnResourcePicked, so the partner's machine is never
        // loaded locally. Only the host's reply changes the days.
        return false;
    }

    /// <summary>Ours: the host's game runs (and charges for) the partner's upgrade at the machine's position.</summary>
    public static bool BeforeUpgrade(UIPanicReductionMachineWindowData window)
    {
        if (!PartnerActive) return true;
        PrMachineDef def = window?.UpgradePrMachineDef;
        WgoData machine = window?.WgoData;
        // Even with no definition or machine id this returns false, so the partner never upgrades
        // locally.
        if (def == null || machine?.UniqueId == null) return false;
        using (FastBufferWriter buffer = CoopMessages.NewWriter())
        {
            FastBufferWriter writer = buffer;
            writer.WriteValueSafe(OpUpgrade);
            CoopMessages.WriteString(ref writer, machine.UniqueId.Id);
            CoopMessages.WriteString(ref writer, def.id ?? "");
            CoopMessages.SendToHost("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
        }

        CoopLog.Info($"Upgrading the panic reduction machine ({def.id}): asked the host's game.");
        return false;
    }

    /// <summary>Host side: a partner's load or upgrade of the machine.</summary>
    public static void OnMessage(byte op, ulong sender, ref FastBufferReader reader)
    {
        if (CoopSession.Role == CoopRole.Host)
        {
            // The host handles only load and upgrade requests. The partner handles only replies
            // and notices.
            if (op == OpLoad) HostLoad(sender, ref reader);
            else if (op == OpUpgrade) HostUpgrade(sender, ref reader);
            return;
        }

        if (op == OpDone)
            OnDone(ref reader);
        else if (op == OpNotice)
            OnNotice(ref reader);
    }

    private static void HostLoad(ulong sender, ref FastBufferReader reader)
    {
        string uid = CoopMessages.ReadString(ref reader);
        string itemId = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out int count);
        // A sender that isn't ready, or a count of zero or less, gets no reply at all.
        if (!CoopSession.ReadyClients.Contains(sender) || count <= 0)
            return;
        string who = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
        PrMachineDef def = FindLoadDef(itemId);
        WgoData machine = FindMachine(uid);
        string refused = null;
        // The first failing check sets the message. Within is consulted only when Near passes.
        if (def == null || count > 9999) refused = "That doesn't go into the panic reduction machine.";
        else if (machine == null) refused = "The panic reduction machine isn't there any more.";
        else if (!LoadingDay())
            refused = L("pr_machine_can_load_only_on_day") + UIExtensions.FontIcon("day_gluttony");
        else if (!HostGuard.Near(sender, machine.Position, "the panic reduction machine",
                     30f) ||
                 !HostGuard.Within(sender, "prmachine", 20, 60f,
                     "loaded the panic reduction machine"))
            refused = "The panic reduction machine couldn't be loaded from where you are.";
        if (refused != null)
        {
            CoopLog.Info(
                $"{who} wanted to load the panic reduction machine with {itemId} x{count}: refused ({refused}); the items go back.");
            // The item and count go back with the refusal so the partner can be given them again.
            SendDone(sender, OpLoad, false, itemId, count, refused);
            return;
        }

        int daysAdded = Load(def, count);
        CoopLog.Info(
            $"{who} loaded the panic reduction machine with {itemId} x{count}: {daysAdded} day(s) more, {MainGame.PlayerData.GetResInt(DaysLeft)} left.");
        SendDone(sender, OpLoad, true, itemId, count, "");
        CoopRunner.Feed($"{who} loaded the panic reduction machine.", 5f);
    }

    /// <summary>The machine's own loading path, with what the partner put in: days added, the extra zombies allowed, and the widgets redrawn.</summary>
    private static int Load(PrMachineDef def, int count)
    {
        PlayerData resources = MainGame.PlayerData;
        // This is read before AddRes. The zone's extra quality is raised only when the machine
        // stood at zero days, so loads on a running machine don't stack the raise.
        bool wasActive = resources.GetResInt(DaysLeft) > 0;
        // For example, with dayIncreasePerItem 2 and 3 items, add is 6. If the load comes after
        // 0.9 of the day and the bonus flag is unset, it becomes 7 and the flag is set. Later
        // loads that day don't get the bonus while the flag is above zero.
        int add = count * def.dayIncreasePerItem;
        if (EnvironmentEngine.Instance.Data.TimeOfDay > 0.9f &&
            resources.GetRes("pr_machine_additional_day_added") <= 0f)
        {
            add++;
            resources.SetRes("pr_machine_additional_day_added", 1f);
        }

        if (!wasActive)
        {
            WorldZoneData zone = MainGame.Instance.GameSave.worldData.GetWorldZoneDataById(Zone);
            if (zone != null)
                zone.AdditionalQuality += resources.GetResInt("pr_machine_zombie_cap_raise");
        }

        resources.AddRes(DaysLeft, add);
        // This keeps Tick's one-day-drop check measured from the loaded value.
        lastDays = resources.GetResInt(DaysLeft);
        Wgo.RedrawPanicReductionMachineWidgets();
        foreach (LazyExpression expression in def.expressionsOnSelect) expression?.Evaluate();
        RedrawOpenWindow();
        return add;
    }

    private static void HostUpgrade(ulong sender, ref FastBufferReader reader)
    {
        string uid = CoopMessages.ReadString(ref reader);
        string upgradeId = CoopMessages.ReadString(ref reader);
        if (!CoopSession.ReadyClients.Contains(sender))
            return;
        string who = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
        WgoData machine = FindMachine(uid);
        // The expected upgrade is derived from the machine's current id. After an upgrade the id's
        // suffix no longer leads to the upgrade the partner saw, so a repeat request is refused.
        PrMachineDef def = UpgradeFor(machine);
        string refused = null;
        if (machine == null) refused = "The panic reduction machine isn't there any more.";
        else if (def == null || def.id != upgradeId) refused = "The panic reduction machine has been upgraded already.";
        else if (!MainGame.PlayerData.IsEnoughRes(def.needRes))
            refused = "The graveyard isn't good enough for that upgrade yet.";
        else if (!HostGuard.Near(sender, machine.Position, "the panic reduction machine",
                     30f) || !HostGuard.Within(sender, "prmachine",
                     20, 60f, "upgraded the panic reduction machine"))
            refused = "The panic reduction machine couldn't be upgraded from where you are.";
        if (refused != null)
        {
            CoopLog.Info(who + " wanted to upgrade the panic reduction machine (" + upgradeId + "): refused (" +
                         refused + ").");
            SendDone(sender, OpUpgrade, false, "", 0, refused);
            return;
        }

        // The id is captured before the upgrade's expressions run, so the log can show it before
        // and after.
        string from = machine.id;
        foreach (LazyExpression expression in def.expressionsOnSelect) expression?.Evaluate();
        CoopLog.Info(
            who + " upgraded the panic reduction machine (" + from + " -> " + machine.id + ").");
        RedrawOpenWindow();
        SendDone(sender, OpUpgrade, true, "", 0, "");
        CoopRunner.Feed(who + " upgraded the panic reduction machine.", 5f);
    }

    /// <summary>To one client: whether the host's game ran the partner's load or upgrade of the machine, and the days, item and zone quality it left.</summary>
    private static void SendDone(ulong to, byte what, bool ok, string itemId, int count, string message)
    {
        using (FastBufferWriter buffer = CoopMessages.NewWriter())
        {
            FastBufferWriter writer = buffer;
            writer.WriteValueSafe(OpDone);
            writer.WriteValueSafe(what);
            writer.WriteValueSafe((byte)(ok ? 1 : 0));
            CoopMessages.WriteString(ref writer, itemId ?? "");
            writer.WriteValueSafe(count);
            // The host's days and zone quality go out with every reply, refusals included. The
            // partner's copy is then overwritten with them.
            int days = MainGame.PlayerData.GetResInt(DaysLeft);
            writer.WriteValueSafe(days);
            int extra = ZoneExtra();
            writer.WriteValueSafe(extra);
            CoopMessages.WriteString(ref writer, message ?? "");
            CoopMessages.SendTo("GK2Coop.Session", to, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>Client side: the partner's own machine widgets; host side: the two warnings.</summary>
    public static void Tick()
    {
        // This is throttled to once a second on unscaled time, so it keeps running while game time
        // is scaled down.
        if (Time.unscaledTime < nextCheck || MainGame.PlayerData == null ||
            MainGame.Instance?.GameSave == null) return;
        nextCheck = Time.unscaledTime + 1f;
        int days = MainGame.PlayerData.GetResInt(DaysLeft);
        if (CoopSession.Role == CoopRole.Client)
        {
            // A lastDays of -1 after Reset skips the redraw on the first reading.
            if (CoopSession.ClientInWorld && days != lastDays && lastDays >= 0)
            {
                Wgo.RedrawPanicReductionMachineWidgets();
                RedrawOpenWindow();
            }

            lastDays = days;
            // This is the delayed redraw that OnDone schedules one second after a successful
            // upgrade.
            if (redrawAt > 0f && Time.unscaledTime >= redrawAt)
            {
                redrawAt = -1f;
                RedrawOpenWindow();
            }

            return;
        }

        if (CoopSession.Role != CoopRole.Host)
            return;
        // A warning is sent only when the days dropped by exactly one since the last reading. The
        // first reading after Reset and any increase from a load never warn.
        if (lastDays >= 0 && days == lastDays - 1 && CoopSession.HasReadyClients)
        {
            // "machine stopped" on zero, "almost stopped" on the last five days.
            if (days == 0) SendNotice("pr_machine_stopped");
            else if (days <= 5 && LoadingDay()) SendNotice("pr_machine_almost_stopped", days);
        }

        lastDays = days;
    }

    private static void SendNotice(string key, int value = -1)
    {
        using (FastBufferWriter buffer = CoopMessages.NewWriter())
        {
            FastBufferWriter writer = buffer;
            writer.WriteValueSafe(OpNotice);
            CoopMessages.WriteString(ref writer, key);
            // The default of -1 tells the partner to use the one-time notification without a
            // number.
            writer.WriteValueSafe(value);
            CoopMessages.SendToReadyClients("GK2Coop.Session", writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>Client side: the host's game done with its load or upgrade of the machine.</summary>
    private static void OnDone(ref FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte what);
        reader.ReadValueSafe(out byte success);
        string itemId = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out int count);
        reader.ReadValueSafe(out int days);
        reader.ReadValueSafe(out int extra);
        string message = CoopMessages.ReadString(ref reader);
        // All fields are read before this check, in the order SendDone writes them.
        if (!CoopSession.ClientInWorld)
            return;
        try
        {
            // The partner's own resource is set to the host's number rather than adjusted.
            MainGame.PlayerData.SetRes(DaysLeft, days);
            WorldZoneData zone = MainGame.Instance.GameSave.worldData.GetWorldZoneDataById(Zone);
            if (zone != null) zone.AdditionalQuality = extra;
            lastDays = days;
            Wgo.RedrawPanicReductionMachineWidgets();
        }
        catch (Exception e)
        {
            CoopLog.Debug("Showing the machine's days from the host failed: " + e.Message);
        }

        if (success == 0)
        {
            CoopLog.Info("The host's game refused our " + (what == OpLoad ? "load" : "upgrade") +
                         " of the panic reduction machine: " + message);
            // Nothing went into the machine, so the materials go back — but only when the machine still
            // accepts that material.
            if (what == OpLoad && FindLoadDef(itemId) != null && count > 0)
                CraftSync.GiveMade(new List<Item> { new(itemId, count) });
            if (!string.IsNullOrEmpty(message)) CoopRunner.Notify(message);
        }
        else
        {
            CoopLog.Info($"The host's game {(what == OpLoad ? $"loaded the panic reduction machine with our {itemId} x{count}" : "upgraded the panic reduction machine")}: {days} day(s) left.");
            if (what == OpUpgrade) redrawAt = Time.unscaledTime + 1f;
        }

        RedrawOpenWindow();
    }

    /// <summary>Client side: the host's warnings that the partner's machine is about to stop.</summary>
    private static void OnNotice(ref FastBufferReader reader)
    {
        string key = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out int value);
        // Only the two warning keys this class sends are shown; any other key is ignored.
        if (!CoopSession.ClientInWorld || key != "pr_machine_stopped" && key != "pr_machine_almost_stopped")
            return;
        try
        {
            UINotificator notices = UINotificator.Instance;
            if (value < 0)
                notices.ShowSimpleTextNotificationOneTime(key);
            else
                notices.ShowSimpleTextNotification(key, value);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Showing the machine's notice '" + key + "' failed: " + e.Message);
        }
    }

    /// <summary>The partner's open machine window, shown again with the machine's data behind it (the days, the materials, or whether the next upgrade is possible).</summary>
    private static void RedrawOpenWindow()
    {
        try
        {
            UIPanicReductionMachineWindow window = KnownWindow;
            if (window == null || !window.IsShown)
                return;
            UIPanicReductionMachineWindowData data = WindowDataField(window);
            // The window's data is refreshed through its update action before Redraw, so the days
            // and upgrade state are current.
            if (data != null) UpdateDataField(data)?.Invoke();
            window.Redraw();
        }
        catch (Exception e)
        {
            CoopLog.Debug("Drawing the machine's window again failed: " + e.Message);
        }
    }
}

/// <summary>
///     A partner's own way of loading the panic reduction machine sends the material to the host's game (which
///     runs the machine's own loading path); ours takes the whole stack out of our backpack and asks.
/// </summary>
[HarmonyPatch(typeof(UIPanicReductionMachineWindowData), nameof(UIPanicReductionMachineWindowData.OnResourcePicked))]
internal static class PrMachineLoadOnHost
{
    private static bool Prefix(UIPanicReductionMachineWindowData __instance, UIItemCell uiItemCell, int count)
    {
        return PrMachineSync.BeforeLoad(__instance, uiItemCell, count);
    }
}

/// <summary>The machine window's Redraw keeps the window remembered so it is redrawn when the machine changes.</summary>
[HarmonyPatch(typeof(UIPanicReductionMachineWindow), nameof(UIPanicReductionMachineWindow.Redraw))]
internal static class PrMachineWindowSeen
{
    private static void Postfix(UIPanicReductionMachineWindow __instance)
    {
        // This remembers the last window redrawn. RedrawOpenWindow still checks IsShown before
        // using it.
        PrMachineSync.KnownWindow = __instance;
    }
}

/// <summary>A partner's way of upgrading the machine sends the upgrade to the host's game; ours goes there.</summary>
[HarmonyPatch(typeof(UIPanicReductionMachineWindowData), nameof(UIPanicReductionMachineWindowData.UpgradePrMachine))]
internal static class PrMachineUpgradeOnHost
{
    private static bool Prefix(UIPanicReductionMachineWindowData __instance)
    {
        return PrMachineSync.BeforeUpgrade(__instance);
    }
}
