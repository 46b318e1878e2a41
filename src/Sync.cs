using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// On a client, a dialogue bubble of an NPC without a portrait is placed at the
/// NPC's bubble position when the line's target position is below the NPC's
/// head height.
/// </summary>
[HarmonyPatch(typeof(UIBasicBubble), "UpdatePositionAndCorner",
    new[] { typeof(Vector3), typeof(UIBasicBubble.ForceCornerPosition) })]
internal static class BubblesAboveTheSpeaker
{
    private const float MinHeight = 0.8f;
    private static readonly AccessTools.FieldRef<UIDialogBubble, PhraseData> PhraseField
        = AccessTools.FieldRefAccess<UIDialogBubble, PhraseData>("phraseData");

    private static void Prefix(UIBasicBubble __instance, ref Vector3 screenPos)
    {
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || __instance is not UIDialogBubble dialog)
            return;

        try
        {
            var phrase = PhraseField(dialog);
            WgoData speaker = phrase.npcWgoData;
            if (phrase.isPlayer || speaker?.Definition == null
                || speaker.Definition.usePortraitInDialogues
                || speaker.id == "player_wisp")
                return;

            Vector3 feet = phrase.GetTargetPos();
            // Only a target below the speaker's head height (0.8 above its position) is moved;
            // higher targets keep their own place.
            if (feet.y < speaker.Position.y + MinHeight)
                screenPos = CameraSystem.WorldToScreenPoint(speaker.BubblePos);
        }
        catch (Exception e)
        {
            // A failure only costs the moved bubble; the game's own position is used.
            CoopLog.Debug("Placing an NPC's bubble failed: " + e.Message);
        }
    }
}

/// <summary>
/// CheckSkip reads the keys directly, so a keypress on the guest could skip the
/// host's line there as well; a skip only happens where StorySync allows it.
/// </summary>
[HarmonyPatch(typeof(UISpeechBubble), "CheckSkip")]
internal static class HostOnlySkips
{
    private static bool Prefix() => StorySync.ClientMaySkip;
}

/// <summary>
/// Every speech bubble that is dismissed is reported to StorySync, so the line
/// end reaches the partner.
/// </summary>
[HarmonyPatch(typeof(UISpeechBubble), "DisableBubble")]
internal static class MirrorLineEnd
{
    private static void Prefix(UISpeechBubble __instance)
    {
        try
        {
            StorySync.HostLineEnded(__instance);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Mirroring a line ending failed: " + e.Message);
        }
    }
}

/// <summary>
/// Hovering an answer runs only where StorySync allows it, and a local hover is
/// passed on to the partner.
/// </summary>
[HarmonyPatch(typeof(UIMultiAnswerOption), "OnItemOver")]
internal static class MirrorAnswerHover
{
    private static bool Prefix(UIMultiAnswerOption __instance) => StorySync.AllowLocalHover(__instance);

    private static void Postfix(UIMultiAnswerOption __instance)
    {
        try
        {
            StorySync.OnLocalHover(__instance, true);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Mirroring an answer hover failed: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(UIMultiAnswerOption), "OnItemOut")]
internal static class MirrorAnswerHoverOut
{
    private static bool Prefix(UIMultiAnswerOption __instance) => StorySync.AllowLocalHover(__instance);

    private static void Postfix(UIMultiAnswerOption __instance)
    {
        try
        {
            StorySync.OnLocalHover(__instance, false);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Mirroring an answer hover failed: " + e.Message);
        }
    }
}

/// <summary>
/// A story step that the partner may not fire is skipped and reported as done.
/// </summary>
[HarmonyPatch(typeof(WgoData), "FireInteractionEvent")]
internal static class HostDoesStorySteps
{
    private static bool Prefix(WgoData __instance, ref bool __result)
    {
        try
        {
            if (!StorySync.PartnerMayFire(__instance))
            {
                // The skipped step reports success so the caller goes on as if it ran.
                __result = true;
                return false;
            }
        }
        catch (Exception e)
        {
            // On an error the step runs, so a failed check never blocks the story.
            CoopLog.Error("Checking a story step failed; letting it run", e);
        }
        return true;
    }
}

/// <summary>
/// An HP or craft activity cannot start on an object that StorySync has locked
/// for a story.
/// </summary>
[HarmonyPatch]
internal static class HostWorksStoryProps
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerHPActivity), "CanStartActivity");
        yield return AccessTools.Method(typeof(PlayerCraftActivity), "CanStartActivity");
    }

    private static void Postfix(PlayerActivity __instance, ref bool __result)
    {
        try
        {
            // Only a start that would otherwise be allowed is refused, and only then noted.
            if (__result && StorySync.StoryLocked(__instance?.WgoData))
            {
                __result = false;
                StorySync.NoteStoryLocked(__instance.WgoData);
            }
        }
        catch (Exception e)
        {
            CoopLog.Debug("Checking a story prop failed: " + e.Message);
        }
    }
}

/// <summary>
/// The host sends its day, time of day, pause state, lack-of-sleep debuff and
/// day length once a second. A client follows them: it pauses with the host,
/// takes over the day length and the debuff, and snaps its clock when it
/// drifts more than two seconds.
/// </summary>
internal static class TimeSync
{
    private const float SendInterval = 1f;
    private const float MaxDriftSeconds = 2f;

    private static float nextSend;
    private static bool warnedAhead;
    private static bool pausedForHost;
    private const string LackOfSleep = "lack_of_sleep_debuff";

    // How far a client's clock may run ahead of the host's last time before it is held.
    private const float HoldAheadSeconds = 1.5f;

    // The longest day the setting may ask for, as a multiple of the normal one.
    private const float MaxDayLength = 4f;

    private static readonly AccessTools.FieldRef<EnvironmentData, int> DayField
        = AccessTools.FieldRefAccess<EnvironmentData, int>("day");

    private static float ownDayMinutes = -1f;

    private static bool HasLackOfSleep()
    {
        return MainGame.Instance?.GameSave?.perkSystemData?.HasPerk(LackOfSleep) == true;
    }

    /// <summary>A client's clock may not run more than a moment ahead of the host's,
    /// nor into the next day before the host has.</summary>
    public static bool AllowClockUpdate(EnvironmentEngine engine, float deltaTime)
    {
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld
            || LastHostDay <= 0 || engine.IsPaused)
            return true;
        EnvironmentData data = MainGame.Instance?.GameSave?.environmentData;
        if (data == null)
            return true;
        float proposed = engine.timeOfDay + engine.ConvertDeltaTimeToGameplayTime01(deltaTime);
        // A sleeping client is never held back.
        EnergySystem energy = MainGame.PlayerData?.energySystem;
        bool sleeping = SleepSync.InSharedSleep || (energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep));
        // The hold applies only on the same day and once a host time is known; a zero host time
        // means nothing has arrived yet.
        if (!sleeping && LastHostDay == data.Day && LastHostTime > 0f && proposed < 1f)
        {
            // Seconds the proposed clock would lead the host's last time: a lead of 0.01 of a
            // 24-minute day is 0.01 * 24 * 60 = 14.4 seconds.
            float deltaSeconds = (proposed - LastHostTime) * engine.gameplayDayInMinutes * 60f;
            // A lead of half a day or more is not held, since that gap is read as the host having
            // wrapped past midnight rather than as the client running ahead.
            if (deltaSeconds > HoldAheadSeconds && deltaSeconds < engine.gameplayDayInMinutes * 30f)
                return false;
        }
        // Past midnight (proposed reaching 1) is allowed only once the host reports a later day,
        // so the host decides when the day changes.
        return proposed < 1f || LastHostDay > data.Day;
    }

    public static int LastHostDay { get; private set; }

    public static float LastHostTime { get; private set; }

    public static void Tick()
    {
        if (CoopSession.Role != CoopRole.Host || !CoopSession.IsInGame
            || Time.unscaledTime < nextSend)
            return;

        nextSend = Time.unscaledTime + SendInterval;

        EnvironmentData data = MainGame.Instance.GameSave?.environmentData;
        EnvironmentEngine engine = EnvironmentEngine.Instance;
        if (data == null || engine == null)
            return;

        using FastBufferWriter writer = CoopMessages.NewWriter();
        int day = data.Day;
        writer.WriteValueSafe(ref day);
        float timeOfDay = data.TimeOfDay;
        writer.WriteValueSafe(ref timeOfDay);
        byte paused = engine.IsPaused ? (byte)1 : (byte)0;
        writer.WriteValueSafe(ref paused);
        byte debuff = HasLackOfSleep() ? (byte)1 : (byte)0;
        writer.WriteValueSafe(ref debuff);
        // The host's engine clock: while a scene pauses the simulation, the
        // client shows this time instead of its own.
        writer.WriteValueSafe(ref engine.timeOfDay);
        // Sends the day length at the host's factor: a 24-minute day with a factor of 0.5 is sent
        // as 48 minutes.
        float sent = engine.gameplayDayInMinutes / DayFactor;
        writer.WriteValueSafe(ref sent);
        CoopMessages.SendToReadyClients("GK2Coop.Time", writer, NetworkDelivery.ReliableSequenced);
    }

    public static void OnTime(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int day);
        reader.ReadValueSafe(out float timeOfDay);
        reader.ReadValueSafe(out byte hostPaused);
        reader.ReadValueSafe(out byte hostDebuff);
        reader.ReadValueSafe(out float hostEngineTime);
        // The host's day length; a message without it leaves the client's own clock alone.
        float hostDayMinutes = 0f;
        // The day length is the last value and optional: four more bytes must remain for it to be
        // read.
        if (reader.Position + 4 <= reader.Length)
            reader.ReadValueSafe(out hostDayMinutes);
        // Stored before the role check, so AllowClockUpdate and Describe see the host's latest
        // values even before the client is in the world.
        LastHostDay = day;
        LastHostTime = timeOfDay;

        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
            return;

        EnvironmentData data = MainGame.Instance.GameSave?.environmentData;
        EnvironmentEngine engine = EnvironmentEngine.Instance;
        if (data == null || engine == null)
            return;

        // A change under 0.0005 minutes is ignored so float noise does not rewrite the setting
        // every second.
        if (hostDayMinutes > 0.01f && Mathf.Abs(engine.gameplayDayInMinutes - hostDayMinutes) > 0.0005f)
        {
            // Only the first override saves the client's own day length, so Reset restores the
            // original and not an earlier host value.
            if (ownDayMinutes < 0f)
                ownDayMinutes = engine.gameplayDayInMinutes;
            CoopLog.Info($"A day lasts {hostDayMinutes:0.###} minutes in the host's game ({engine.gameplayDayInMinutes:0.###} here): the same here.");
            engine.gameplayDayInMinutes = hostDayMinutes;
        }

        // While we sleep, our clock must run.
        EnergySystem energy = MainGame.PlayerData?.energySystem;
        bool sleeping = SleepSync.InSharedSleep || (energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep));
        // Sleep needs a running clock, so a pause taken for the host is lifted while the client
        // sleeps and is not taken again.
        if (sleeping && pausedForHost)
        {
            pausedForHost = false;
            engine.IsPaused = false;
            CoopLog.Debug("Sleeping: our clock runs (sleep needs it).");
        }

        // A scene on the host (hostPaused) stops the client's clock too, and it
        // resumes on the host's cue.
        if (hostPaused != 0 && !engine.IsPaused && !sleeping)
        {
            engine.IsPaused = true;
            pausedForHost = true;
            CoopLog.Debug("The host's clock stopped (a scene); stopped ours too.");
        }
        else if (hostPaused == 0 && pausedForHost)
        {
            pausedForHost = false;
            engine.IsPaused = false;
            CoopLog.Debug("The host's clock runs again; so does ours.");
        }

        ApplyLackOfSleep(hostDebuff != 0);

        // While paused, show the host's scene time; the GameSave clock is written too.
        if (hostPaused != 0 && engine.IsPaused && Mathf.Abs(engine.timeOfDay - hostEngineTime) > 0.002f)
        {
            engine.SetTimeOfDay(hostEngineTime);
            data.SetTimeOfDay(timeOfDay);
            CoopLog.Debug($"Showing the host's scene time {hostEngineTime:0.000} (real clock {timeOfDay:0.000}).");
        }

        int guestDay = data.Day;
        float guestTime = data.TimeOfDay;

        // The host's day wins: behind it, we roll over to the next day; ahead
        // of it, our day is set back through its field.
        if (day > guestDay && !engine.IsPaused)
        {
            CoopLog.Info($"Host is on day {day}, we're on {guestDay}: rolling over to the next day.");
            // Setting the time just short of 1 lets the engine's own update cross midnight and run
            // its day change, instead of the day being written directly.
            engine.SetTimeOfDay(0.99999f);
            return;
        }

        if (day < guestDay)
        {
            // Written through the field because the day here is only read through a getter; no
            // day-change logic runs for going back.
            DayField(data) = day;
            if (!warnedAhead)
            {
                warnedAhead = true;
                CoopLog.Warn($"This game was on day {guestDay} but the host is on {day}; set our day back to the host's.");
            }
        }

        float diff = Mathf.Abs(timeOfDay - guestTime);
        // Distance on a circular day: host 0.98 and client 0.02 differ by 0.96, taken as 0.04 of a
        // day.
        diff = Mathf.Min(diff, 1f - diff);
        // Example: 0.001 of a 24-minute day is 0.001 * 24 * 60 = 1.44 seconds, under the
        // two-second limit, so no snap.
        float seconds = diff * engine.gameplayDayInMinutes * 60f;
        if (seconds > MaxDriftSeconds)
        {
            CoopLog.Debug($"Time drift {seconds:0.0}s (host {timeOfDay:0.0000}, us {guestTime:0.0000}, host clock paused {hostPaused != 0}, ours {engine.IsPaused}); snapping to host.");
            // A paused engine only gets the saved clock written, so a shown scene time set above
            // is kept.
            if (engine.IsPaused)
                data.SetTimeOfDay(timeOfDay);
            else
                engine.SetTimeOfDay(timeOfDay);
        }
    }

    // The host's clock runs at 1 / the day-length setting (capped at four)
    // while a client is ready and nobody on the host sleeps; otherwise at 1.
    public static float DayFactor
    {
        get
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || Plugin.CoopDayLength == null)
                return 1f;
            float setting = Plugin.CoopDayLength.Value;
            // NaN or a setting of 1 or less leaves the clock at normal speed.
            if (float.IsNaN(setting) || setting <= 1.001f)
                return 1f;
            EnergySystem energy = MainGame.PlayerData?.energySystem;
            // While anyone sleeps on the host the clock runs at full speed, so sleep is not
            // stretched.
            if (SleepSync.InSharedSleep || energy is { IsSleeping: true } or { IsInTransitionBetweenSleep: true })
                return 1f;
            // A setting of 2 gives a factor of 0.5; a setting of 10 is capped to 4, giving 0.25.
            return 1f / Mathf.Min(setting, MaxDayLength);
        }
    }

    /// <summary>For diagnostics: this side's clock state, plus the host's
    /// last announcement on a client.</summary>
    public static string Describe()
    {
        try
        {
            EnvironmentData data = MainGame.Instance?.GameSave?.environmentData;
            EnvironmentEngine engine = EnvironmentEngine.Instance;
            var result = data != null && engine != null
                ? $"day {data.Day} t={engine.timeOfDay:0.0000} paused={engine.IsPaused}"
                : "n/a";
            return CoopSession.Role == CoopRole.Client
                ? result + $" (host day {LastHostDay} t={LastHostTime:0.0000})"
                : result;
        }
        catch (Exception e)
        {
            return "n/a: " + e.Message;
        }
    }

    // The client copies the host's lack-of-sleep debuff, except during a shared sleep.
    private static void ApplyLackOfSleep(bool hostHasIt)
    {
        if (SleepSync.InSharedSleep)
            return;
        PerkSystemData perks = MainGame.Instance?.GameSave?.perkSystemData;
        if (perks == null || perks.HasPerk(LackOfSleep) == hostHasIt)
            return;
        if (hostHasIt)
            perks.AddPerk(LackOfSleep);
        else
            perks.RemovePerk(LackOfSleep, canOverride: false);
        CoopLog.Info("Lack of sleep " + (hostHasIt ? "on" : "off") + ", as for the host.");
    }

    // Only the host, or a client not yet in the world, counts the time awake.
    public static bool CountsTimeAwake =>
        CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld;

    public static void Reset()
    {
        // Only a pause set for the host is lifted; a pause the client made itself is left.
        if (pausedForHost)
        {
            if (EnvironmentEngine.Instance != null)
                EnvironmentEngine.Instance.IsPaused = false;
        }

        pausedForHost = false;
        warnedAhead = false;
        // ownDayMinutes is -1 unless a host's day length was taken over, so a client's own length
        // is restored only then.
        if (ownDayMinutes > 0f && EnvironmentEngine.Instance != null)
        {
            EnvironmentEngine.Instance.gameplayDayInMinutes = ownDayMinutes;
            CoopLog.Info($"Our own day length is back ({ownDayMinutes:0.###} minutes).");
        }

        ownDayMinutes = -1f;
        LastHostDay = 0;
        LastHostTime = 0f;
    }
}

/// <summary>
/// The host's day factor scales the clock's frame time, and a client's clock
/// update is allowed only as TimeSync decides.
/// </summary>
[HarmonyPatch(typeof(EnvironmentEngine), nameof(EnvironmentEngine.CustomUpdate))]
internal static class HostDecidesMidnight
{
    private static bool Prefix(EnvironmentEngine __instance, ref float deltaTime)
    {
        float factor = TimeSync.DayFactor;
        if (factor < 1f)
        {
            deltaTime *= factor;
            // The conversion below must not scale it a second time.
            CoopDayLength.Applied = true;
        }
        // The scaled delta is what AllowClockUpdate tests, so the hold check uses the time the
        // update will really add.
        return TimeSync.AllowClockUpdate(__instance, deltaTime);
    }

    /// <summary>The flag only lasts for one update.</summary>
    private static void Finalizer() => CoopDayLength.Applied = false;
}

/// <summary>
/// Other conversions of frame time to day time are scaled by the host's day
/// factor too.
/// </summary>
[HarmonyPatch(typeof(EnvironmentEngine), nameof(EnvironmentEngine.ConvertDeltaTimeToGameplayTime01))]
internal static class CoopDayLength
{
    /// <summary>Set while the clock update has already scaled its frame time.</summary>
    public static bool Applied;

    private static void Postfix(ref float __result)
    {
        // Skipped inside a clock update whose delta was already scaled, so the factor is applied
        // only once.
        if (Applied)
            return;
        float factor = TimeSync.DayFactor;
        if (factor < 1f)
            __result *= factor;
    }
}

/// <summary>
/// Crafting on this machine type runs at the host's day factor while a longer
/// day is set.
/// </summary>
[HarmonyPatch(typeof(CraftComponent), "Update")]
internal static class PanicMachineKeepsToTheWeek
{
    private static void Prefix(CraftComponent __instance, ref float deltaTime)
    {
        if (Plugin.CoopDayLength != null && Plugin.CoopDayLength.Value > 1.001f
            && __instance.CraftableObject is WgoData data
            && data.Definition?.interactionType
               is WGODef.InteractionType.Machine_Waterworks_GeneratorAcis)
            deltaTime *= TimeSync.DayFactor;
    }
}

/// <summary>
/// A client in the world does not count its own time awake; the host's counter
/// decides.
/// </summary>
[HarmonyPatch(typeof(EnergySystem), nameof(EnergySystem.TrackTimeWithoutSleep))]
internal static class HostDecidesLackOfSleep
{
    private static bool Prefix() => TimeSync.CountsTimeAwake;
}

/// <summary>
/// Town building links are saved ids that differ between the machines. When a
/// town building is made, every object whose links changed has its state sent
/// at once.
/// </summary>
[HarmonyPatch(typeof(TownSystem), nameof(TownSystem.CreateTownBuildingOnWgo))]
internal static class TownLinks
{
    private static void Prefix(out Dictionary<string, string> __state)
    {
        __state = null;
        try
        {
            // Links are read before the building is made so the postfix can compare; a null state
            // means nothing is sent afterwards.
            __state = WorldSync.ShouldBroadcast ? Links() : null;
        }
        catch (Exception e)
        {
            CoopLog.Warn("Reading the town links before a town building failed: " + e.Message);
        }
    }

    private static void Postfix(WgoData wgoData, Dictionary<string, string> __state)
    {
        if (__state == null || !WorldSync.ShouldBroadcast)
            return;
        try
        {
            // New objects are sent first so the partner knows them before their link state
            // arrives.
            WorldSync.FlushNewObjects();
            var changed = new List<string>();
            foreach (var link in Links())
                if (!__state.TryGetValue(link.Key, out string before) || before != link.Value)
                {
                    var link_wgo = MainGame.WorldData.GetWgoData(SGuid.Parse(link.Key));
                    // An id that no longer finds an object is skipped.
                    if (link_wgo == null)
                        continue;
                    WorldSync.SendStateNow(link_wgo);
                    changed.Add(link_wgo.id);
                }
            CoopLog.Info("Town building made on " + wgoData?.id + ": sent the new links of "
                         + (changed.Count == 0 ? "nothing" : string.Join(", ", changed)) + ".");
        }
        catch (Exception e)
        {
            CoopLog.Warn("Sending the town links after " + wgoData?.id + " failed: " + e.Message);
        }
    }

    private static Dictionary<string, string> Links()
    {
        var result = new Dictionary<string, string>();
        // Scan the objects of every scene.
        foreach (GameSceneData world in MainGame.WorldData?.gameSceneDataList ?? new List<GameSceneData>())
            if (world?.wgoDataList != null)
                foreach (WgoData data in world.wgoDataList)
                    if (data?.UniqueId != (SGuid)null)
                    {
                        string toward = WorldSync.LinkText(data.LinkedToTownBuildingUniqueId);
                        string from = WorldSync.LinkText(data.LinkedFromTownBuildingUniqueId);
                        if (toward != "" || from != "")
                            result[data.UniqueId.Id] = toward + "|" + from;
                    }
        return result;
    }
}
