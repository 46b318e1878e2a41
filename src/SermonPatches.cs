/*
 * Keeps a client's sermon in the client's own game while its shared effects go to the host over
 * one message channel. Harmony patches on the pray window's start, end and craft methods, and on
 * the storing of a sermon's result, call into SermonSync. SermonSync tracks whether our sermon is
 * on and which parishioners it brought in. It also sends the host the week's flags, the collection
 * and requests to take a box's money. The host applies these in OnSermons and answers a take with
 * the amount taken. Every message begins with one op byte, and the fields after it must be read in
 * the order they were written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop;

/// <summary>
/// A client's sermon plays in the client's own game. The week's sermon flags are sent
/// to the host at its start and at its end. Its collection goes into the host's box,
/// and taking the money from a box is done in the host's game.
/// </summary>
internal static class SermonSync
{
    /// <summary>
    /// Flags, reward and take go from a client to the host; taken goes back from the host to the
    /// client that asked.
    /// </summary>
    const byte OpFlags = 1;
    const byte OpReward = 2;
    const byte OpTake = 3;
    const byte OpTaken = 4;

    const string Channel = "GK2Coop.Sermons";

    /// <summary>The box's interaction steps that hand out the money in it.</summary>
    static readonly string[] RewardSteps = { "sermon_reward", "palette_trading_reward" };

    /// <summary>
    /// The longest time a sermon counts as on. If OnPrayFinished never runs, it stops
    /// counting after this.
    /// </summary>
    const float MaxLength = 300f;

    /// <summary>
    /// How long after the sermon its parishioners still count as ours while they walk out.
    /// </summary>
    const float LeaveSeconds = 120f;

    /// <summary>
    /// Only these flags are sent, and the host sets only flags named in this list.
    /// </summary>
    static readonly string[] Flags =
    {
        "sermon_ready",
        "last_sermon_with_organ_activity",
        "last_sermon_with_choir_activity",
    };

    /// <summary>The game's private field that holds a movement component's mover.</summary>
    static readonly AccessTools.FieldRef<MovementComponent, IMovable> MovableField
        = AccessTools.FieldRefAccess<MovementComponent, IMovable>("assignedMovableObject");

    static bool active;
    static float startedAt;
    /// <summary>
    /// Whether the end's report is ours; OwnReport sets it when the report opens and clears it when
    /// it closes.
    /// </summary>
    static bool reportOpen;
    /// <summary>
    /// Stays -1 until a sermon ends; OwnReport lets the report open for 10 seconds after this time.
    /// </summary>
    static float endedAt = -1f;
    /// <summary>
    /// Until this time IsActor and IsActorMover still answer for the last sermon's parishioners; -1
    /// means there is no such window.
    /// </summary>
    static float actorsUntil = -1f;

    /// <summary>The unique ids of the parishioners our sermon brought in.</summary>
    static readonly HashSet<string> actors = new();

    /// <summary>
    /// Set while our sermon's craft is created, started or erased in our own game.
    /// </summary>
    public static bool LocalCraft;

    /// <summary>How many messages we have sent to the host.</summary>
    public static int Sent;

    /// <summary>
    /// True only on a client that is in the world while the host runs it; every send below checks
    /// this first.
    /// </summary>
    static bool ClientActive => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

    /// <summary>Our sermon is on, for at most its longest time.</summary>
    public static bool Active => active && Time.unscaledTime - startedAt < MaxLength;

    /// <summary>The sermon, or the time just after it, while the parishioners are still leaving.</summary>
    static bool ActorsAround => Active || Time.unscaledTime < actorsUntil;

    /// <summary>
    /// Clears all sermon state and the sent count; startedAt is left as it is but has no effect
    /// while active is false.
    /// </summary>
    public static void Reset()
    {
        active = false;
        endedAt = -1f;
        reportOpen = false;
        actorsUntil = -1f;
        actors.Clear();
        LocalCraft = false;
        Sent = 0;
    }

    #region The sermon's start and end

    public static void BeforeStart()
    {
        // Starting a new sermon drops the last sermon's leave window and actors, so those
        // parishioners stop counting as ours at once.
        if (!ClientActive) return;
        active = true;
        startedAt = Time.unscaledTime;
        actorsUntil = -1f;
        actors.Clear();
        CoopLog.Info("Our sermon starts: it plays in our game; the week's flags and the collection go to the host.");
    }

    public static void AfterStart()
    {
        // Runs only after BeforeStart marked our sermon on, so a host's sermon sends nothing.
        if (!active || !ClientActive) return;
        SendFlags("started");
    }

    public static void AfterFinish()
    {
        if (!active) return;
        // The end is recorded even if we are no longer a client in the world; only the message
        // needs ClientActive. Example: a sermon ending at 500 keeps its actors counting until 620.
        if (ClientActive) SendFlags("over");
        active = false;
        endedAt = Time.unscaledTime;
        actorsUntil = Time.unscaledTime + LeaveSeconds;
        CoopLog.Info($"Our sermon is over ({actors.Count} parishioner(s) were ours; they walk out now).");
    }

    /// <summary>The game's menu asks whether to open the end's report: opening is allowed while ours is on screen.</summary>
    public static bool OwnReport(bool opening)
    {
        if (opening)
        {
            // Example: a sermon ended at 200. Asked at 207, 7 < 10, so the report opens as ours;
            // asked at 211, it does not.
            reportOpen = ClientActive && (active || endedAt >= 0f && Time.unscaledTime - endedAt < 10f);
            return reportOpen;
        }

        // On closing, answers whether the report being closed was ours and clears the mark, so a
        // second close answers false.
        var was = reportOpen;
        reportOpen = false;
        return was;
    }
    #endregion

    #region The parishioners

    /// <summary>Our sermon brought this one in: it walks out with the others when the sermon is over.</summary>
    public static void NoteLocalAdd(string uid, string id)
    {
        if (!Active || !ClientActive || string.IsNullOrEmpty(uid)) return;
        // HashSet.Add returns false for a uid already noted, so each parishioner is logged once.
        if (actors.Add(uid)) CoopLog.Debug($"{id} ({uid}) is one of our sermon's parishioners.");
    }

    public static bool IsActor(string uid) => ActorsAround && uid != null && actors.Contains(uid);

    /// <summary>The friar's mover is one of the sermon's parishioners'.</summary>
    public static bool IsActorMover(MovementComponent component)
    {
        if (!ActorsAround || component == null) return false;
        // Reads the private mover through the field ref; only a mover that is a WgoData whose
        // unique id is in our actors counts.
        return MovableField(component) is WgoData wgo && wgo.UniqueId != null && actors.Contains(wgo.UniqueId.Id);
    }
    #endregion

    #region The messages
    static void SendFlags(string when)
    {
        // Without player data nothing is sent and Sent stays as it is.
        var data = MainGame.PlayerData;
        if (data == null) return;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpFlags);
            // The layout is op, count, then a name and a value for each flag, matching the host's
            // reads in OnSermons.
            writer.WriteValueSafe(Flags.Length);
            foreach (var flag in Flags)
            {
                CoopMessages.WriteString(ref writer, flag);
                var value = data.GetRes(flag);
                writer.WriteValueSafe(value);
            }

            CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
        }

        Sent++;
        // Reads the flags again for the log after the send.
        CoopLog.Info($"Sermon {when}: sent the week's flags ({string.Join(", ", Array.ConvertAll(Flags, f => $"{f}={data.GetRes(f):0}"))}) to the host.");
    }

    /// <summary>Sends our sermon's collection to the host's box instead of storing it in our game.</summary>
    public static bool BeforeStoreResult(WgoData box, SermonResultData result)
    {
        // Returning true lets the game store the result itself. As a Harmony prefix, returning
        // false skips the game's method, so the collection reaches only the host.
        if (!ClientActive) return true;
        if (box?.UniqueId == null || result == null) return true;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpReward);
            CoopMessages.WriteString(ref writer, box.UniqueId.Id);
            writer.WriteValueSafe(result.Money);
            CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
        }

        Sent++;
        CoopLog.Info($"Our sermon's collection ({result.Money}) goes into the host's {box.id}.");
        return false;
    }

    /// <summary>
    /// Taking the money from a box at one of its reward steps: the host's game runs the
    /// step and reports back what was taken.
    /// </summary>
    public static bool TryTakeReward(WgoData box, string step)
    {
        // Returns false on a host, for a box without a unique id, or for a step outside
        // RewardSteps; returns true once the request has been sent.
        if (!ClientActive || box?.UniqueId == null || Array.IndexOf(RewardSteps, step) < 0) return false;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpTake);
            CoopMessages.WriteString(ref writer, box.UniqueId.Id);
            CoopMessages.WriteString(ref writer, step);
            CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
        }

        Sent++;
        CoopLog.Info($"Taking the money from {box.id} ({box.GetGameResInt("money")}): the host's game does it.");
        return true;
    }
    #endregion

    public static void OnSermons(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte op);

        // Taken is the host's reply, so it is handled before the host check; only a client plays
        // the coins sound.
        if (op == OpTaken)
        {
            reader.ReadValueSafe(out int taken);
            if (CoopSession.Role == CoopRole.Client)
            {
                LazyAudio.PlayAndForget("coins_sound");
                CoopLog.Info($"Took {taken} from the box in the host's game.");
            }
            return;
        }

        if (CoopSession.Role != CoopRole.Host) return;
        // The sending player's label, or its client id if PlayerSync doesn't know it, used in the
        // log and the thought.
        var who = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";

        switch (op)
        {
            case OpFlags:
            {
                // Every name and value is read, even for unknown flags or missing data, so the
                // reader stays in step; only listed flags are set.
                reader.ReadValueSafe(out int count);
                var data = MainGame.PlayerData;
                for (var i = 0; i < count; i++)
                {
                    var flag = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out float value);
                    if (data != null && Array.IndexOf(Flags, flag) >= 0) data.SetRes(flag, value);
                }

                CoopLog.Info($"{who}'s sermon: the week's flags set here (sermon_ready={data?.GetRes("sermon_ready"):0}).");
                break;
            }
            case OpReward:
            {
                var id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int money);

                var box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                if (box == null)
                {
                    CoopLog.Warn($"{who}'s sermon collection: reward box {id} isn't here.");
                    break;
                }

                // The money is added first. The sermon_reward step is queued only if the box has
                // none yet, so two collections before a take share one step that hands out their
                // sum.
                box.AddGameRes("money", money);
                var queued = false;
                foreach (var ev in box.Events)
                {
                    if (ev != null && ev.str == "sermon_reward") { queued = true; break; }
                }
                if (!queued) box.AddInteractionEvent("sermon_reward");
                CoopRunner.Think($"{who}'s sermon collected {money}. It's in the church's box.");
                CoopLog.Info($"{who}'s sermon collection ({money}) put in {box.id}.");
                break;
            }
            case OpTake:
            {
                var id = CoopMessages.ReadString(ref reader);
                var step = CoopMessages.ReadString(ref reader);
                var box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                InteractionEvent top = box?.Events != null && box.Events.Count > 0 ? box.Events[0] : null;
                // Runs only if the box's first event is this same listed reward step and isn't
                // fake; otherwise nothing is taken and no reply is sent.
                if (top == null || top.isFake || top.str != step || Array.IndexOf(RewardSteps, step) < 0)
                {
                    CoopLog.Info($"{who} took the money from {box?.id ?? id}, but its step here is '{top?.str ?? "none"}'; nothing to take.");
                    break;
                }

                // Read before firing the step, which hands the money out, so the reply carries the
                // amount taken.
                var taken = box.GetGameResInt("money");
                box.FireInteractionEvent();
                using (var buffer = CoopMessages.NewWriter())
                {
                    var writer = buffer;
                    writer.WriteValueSafe(OpTaken);
                    writer.WriteValueSafe(taken);
                    // The reply goes only to the client that asked.
                    CoopMessages.SendTo(Channel, sender, writer, NetworkDelivery.ReliableSequenced);
                }

                CoopLog.Info($"{who} took {taken} from {box.id} (ran its '{step}' here).");
                break;
            }
        }
    }

    /// <summary>
    /// A one-line status: whether our sermon is on, how many parishioners it has, whether they are
    /// still walking out, and how many messages were sent.
    /// </summary>
    public static string Describe() =>
        $"active={Active} actors={actors.Count}{(ActorsAround && !Active ? " (walking out)" : "")} sent={Sent}";
}

/// <summary>Our sermon's start: its flags go to the host, and its craft stays in our game.</summary>
[HarmonyPatch(typeof(UIPrayWindowData), "StartCraft")]
internal static class PartnerSermonStart
{
    static void Prefix()
    {
        SermonSync.BeforeStart();
        // LocalCraft is set only when BeforeStart has just marked our sermon on, so the craft it
        // starts stays in our game.
        SermonSync.LocalCraft = SermonSync.Active;
        ItemScripts.Begin("A sermon's start");
    }

    static void Postfix()
    {
        SermonSync.AfterStart();
    }

    /// <summary>
    /// Finalizer runs even if StartCraft throws, so LocalCraft is always cleared and
    /// ItemScripts.Begin is always matched by End.
    /// </summary>
    static void Finalizer()
    {
        SermonSync.LocalCraft = false;
        ItemScripts.End();
    }
}

/// <summary>Our sermon's end: its flags go to the host, and its parishioners walk out.</summary>
[HarmonyPatch(typeof(UIPrayWindowData), "OnPrayFinished")]
internal static class PartnerSermonEnd
{
    static void Prefix()
    {
        ItemScripts.Begin("A sermon's end");
    }

    /// <summary>
    /// ItemScripts is closed before the sermon is marked over, and both happen even if
    /// OnPrayFinished throws.
    /// </summary>
    static void Finalizer()
    {
        ItemScripts.End();
        SermonSync.AfterFinish();
    }
}

/// <summary>Creating or erasing the chosen sermon's craft on a client stays in the client's own game.</summary>
[HarmonyPatch]
internal static class PartnerSermonCraftStaysHere
{
    /// <summary>
    /// Both methods get the same prefix and finalizer.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(UIPrayWindowData), "CreateCraftElementForChosenSermon");
        yield return AccessTools.Method(typeof(UIPrayWindowData), "EraseNonStartedCraft");
    }

    static void Prefix()
    {
        // Set only on a client, but the finalizer clears the flag on every role.
        if (CoopSession.Role == CoopRole.Client) SermonSync.LocalCraft = true;
    }

    static void Finalizer()
    {
        SermonSync.LocalCraft = false;
    }
}

/// <summary>The sermon's collection goes to the host's box.</summary>
[HarmonyPatch(typeof(WgoDataExtensions), "StoreSermonResult")]
internal static class PartnerSermonCollection
{
    static bool Prefix(WgoData data, SermonResultData sermonResultData)
    {
        try
        {
            return SermonSync.BeforeStoreResult(data, sermonResultData);
        }
        catch (Exception ex)
        {
            CoopLog.Error("Sending the sermon's collection to the host failed", ex);
            // On a failure the game stores the result in our own game, so the collection isn't
            // lost.
            return true;
        }
    }
}
