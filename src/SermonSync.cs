using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>Sermons held by a partner in the host's world.
///
/// The sermon runs in the partner's own game; the week's sermon flags and the collection go to
/// the host, and a reward box's take step is done by the host's game. The parishioners who took
/// part stay the partner's for a while after the sermon, walking out. The host's sermon icon
/// is mirrored over a partner standing in for the host.</summary>
internal static class SermonSync
{
    private const byte OpFlags = 1;
    private const byte OpReward = 2;
    private const byte OpTake = 3;
    private const byte OpTaken = 4;
    private const float MaxLength = 300f;
    /// <summary>How long the parishioners who were ours stay ours after our sermon ended, while
    /// they walk out.</summary>
    private const float LeaveSeconds = 120f;

    private static readonly string[] RewardSteps = { "sermon_reward", "palette_trading_reward" };

    /// <summary>The week's sermon flags sent to the host.</summary>
    private static readonly string[] Flags = { "sermon_ready", "last_sermon_with_organ_activity", "last_sermon_with_choir_activity" };

    private static readonly AccessTools.FieldRef<MovementComponent, IMovable> MovableField =
        AccessTools.FieldRefAccess<MovementComponent, IMovable>("assignedMovableObject");

    /// <summary>When our last sermon ended.</summary>
    private static float endedAt = -1f;

    /// <summary>Parishioners who were ours are still ours until then.</summary>
    private static float actorsUntil = -1f;

    /// <summary>Who's ours at the sermon going on, by uid.</summary>
    private static readonly HashSet<string> actors = new HashSet<string>();

    private static readonly AccessTools.FieldRef<PlayerView, Transform> SermonContainerField =
        AccessTools.FieldRefAccess<PlayerView, Transform>("sermonContainer");

    /// <summary>The host's sermon icon and whether the sermon went well, as last told by the
    /// host.</summary>
    private static string hostIcon = "";
    private static bool hostSuccess = true;
    /// <summary>A sermon of ours has started and not yet finished.
    /// Set by <see cref="BeforeStart"/>, off at <see cref="AfterFinish"/>.</summary>
    private static bool ownRunning;
    private static float ownSince;

    /// <summary>The icon shown when the host's one can't be found.</summary>
    private const string FallbackIcon = "i_b_base_act";

    // Stray icon checks.
    private static float nextStrayCheck;
    private static int strayChecks;

    public static bool LocalCraft;
    public static int Sent;

    private static bool ClientActive => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

    /// <summary>A sermon of ours running in the host's world, for at most <see cref="MaxLength"/>
    /// seconds.</summary>
    public static bool Active => active && (Time.unscaledTime - startedAt) < MaxLength;
    private static bool active;
    private static float startedAt;
    /// <summary>Whether the sermon running or just ended reports its own rewards.</summary>
    private static bool reportOpen;
    private static bool OwnSermon => ownRunning && (Time.unscaledTime - ownSince) < MaxLength;

    /// <summary>Parishioners stay ours after our sermon has ended too.</summary>
    private static bool ActorsAround => Active || Time.unscaledTime < actorsUntil;

    public static void Reset()
    {
        active = false;
        endedAt = -1f;
        reportOpen = false;
        actorsUntil = -1f;
        actors.Clear();
        LocalCraft = false;
        Sent = 0;
        hostIcon = "";
        hostSuccess = true;
        ownRunning = false;
        strayChecks = 0;
    }

    /// <summary>A sermon is about to start in our game; when we're a client in the host's world,
    /// it's one of ours there.</summary>
    public static void BeforeStart()
    {
        ownRunning = true;
        ownSince = Time.unscaledTime;
        if (!ClientActive) return;

        active = true;
        startedAt = Time.unscaledTime;
        actorsUntil = -1f;
        actors.Clear();
        CoopLog.Info("Our sermon starts: it plays in our game; the week's flags and the collection go to the host.");
    }

    /// <summary>Once our sermon has started, sends its flags to the host.</summary>
    public static void AfterStart()
    {
        if (active && ClientActive)
            SendFlags("started");
    }

    /// <summary>Our sermon has ended: its flags go to the host, and our parishioners stay ours
    /// for <see cref="LeaveSeconds"/> while they walk out.</summary>
    public static void AfterFinish()
    {
        ownRunning = false;
        if (!active) return;

        if (ClientActive)
            SendFlags("over");
        active = false;
        endedAt = Time.unscaledTime;
        actorsUntil = Time.unscaledTime + LeaveSeconds;
        CoopLog.Info($"Our sermon is over ({actors.Count} parishioner(s) were ours; they walk out now).");
    }

    /// <summary>Opening: whether the sermon running or just ended is ours to report. Closing:
    /// whether it was, once.</summary>
    public static bool OwnReport(bool opening)
    {
        if (opening)
        {
            reportOpen = ClientActive && (active || (endedAt >= 0f && (Time.unscaledTime - endedAt) < 10f));
            return reportOpen;
        }

        var was = reportOpen;
        reportOpen = false;
        return was;
    }

    /// <summary>Checks for a stray sermon icon, and runs our parishioners' delayed events while
    /// they are ours.</summary>
    public static void Tick()
    {
        CheckStrayIcon();
        if (!ClientActive || actors.Count == 0 || !ActorsAround) return;

        float delta = Time.deltaTime;
        foreach (string id in new List<string>(actors))
        {
            WgoData data = null;
            try { data = MainGame.WorldData?.GetWgoData(SGuid.Parse(id)); } catch { continue; }
            data?.UpdateDelayedEvents(delta);
        }
    }

    /// <summary>Called for NPCs added to our sermon while it runs: they become ours.</summary>
    public static void NoteLocalAdd(string uid, string id)
    {
        if (Active && ClientActive && !string.IsNullOrEmpty(uid) && actors.Add(uid))
            CoopLog.Debug($"{id} ({uid}) is one of our sermon's parishioners.");
    }

    /// <summary>Whether the NPC is one of our sermon's parishioners.</summary>
    public static bool IsActor(string uid) => ActorsAround && uid != null && actors.Contains(uid);

    public static bool IsActorMover(MovementComponent component)
    {
        if (!ActorsAround || component == null) return false;
        return MovableField(component) is WgoData data && data.UniqueId != null
            && actors.Contains(data.UniqueId.Id);
    }

    /// <summary>Sends the week's sermon flags from our account to the host.</summary>
    private static void SendFlags(string when)
    {
        var data = MainGame.PlayerData;
        if (data == null) return;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpFlags);
            writer.WriteValueSafe(Flags.Length);
            foreach (var flag in Flags)
            {
                CoopMessages.WriteString(ref writer, flag);
                float value = data.GetRes(flag, 0f);
                writer.WriteValueSafe(value);
            }
            CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
        CoopLog.Info($"Sermon {when}: sent the week's flags ({string.Join(", ", Array.ConvertAll(Flags, f => $"{f}={data.GetRes(f, 0f):0}"))}) to the host.");
    }

    /// <summary>Our sermon's collection goes into the host's box instead of ours. Returns false
    /// to skip our own storing.</summary>
    public static bool BeforeStoreResult(WgoData box, SermonResultData result)
    {
        if (!ClientActive || box?.UniqueId == null || result == null) return true;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpReward);
            CoopMessages.WriteString(ref writer, box.UniqueId.Id);
            writer.WriteValueSafe(result.Money);
            CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
        CoopLog.Info($"Our sermon's collection ({result.Money}) goes into the host's {box.id}.");
        return false;
    }

    /// <summary>A reward box's take step run in our game: the host's game does the taking.
    /// False when we aren't a client in the host's world or the step isn't a reward step.</summary>
    public static bool TryTakeReward(WgoData box, string step)
    {
        if (!ClientActive || box?.UniqueId == null) return false;
        if (Array.IndexOf(RewardSteps, step) < 0) return false;

        using (var buffer = CoopMessages.NewWriter())
        {
            var writer = buffer;
            writer.WriteValueSafe(OpTake);
            CoopMessages.WriteString(ref writer, box.UniqueId.Id);
            CoopMessages.WriteString(ref writer, step);
            CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
        }
        Sent++;
        CoopLog.Info($"Taking the money from {box.id} ({box.GetGameResInt("money")}): the host's game does it.");
        return true;
    }

    /// <summary>Whether the view is the local player's own.</summary>
    private static bool IsOwn(PlayerView view)
    {
        var player = MainGame.PlayerController;
        return player != null && view != null && ReferenceEquals(view, player.View);
    }

    public static void HostIconSet(PlayerView view, Sprite sprite)
    {
        if (CoopSession.Role == CoopRole.Host && IsOwn(view))
            StandIn.HostEffect(20, sprite != null ? sprite.name.Replace("(Clone)", "") : "",
                MainGame.PlayerData?.currentSermon?.success != false ? 1 : 0);
    }

    public static void HostFinished(PlayerView view, bool success)
    {
        if (CoopSession.Role == CoopRole.Host && IsOwn(view))
            StandIn.HostEffect(20, "", 0f, 0f, 0f, success ? 1 : 2);
    }

    public static bool BeforeIconShown(PlayerView view, bool show)
    {
        if (CoopSession.Role == CoopRole.None || MainGame.PlayerController == null)
            return true;
        if (!IsOwn(view))
            return false;
        if (CoopSession.Role != CoopRole.Client || OwnSermon || !StandIn.ActsAsHost)
        {
            return true;
        }

        var icon = SermonContainerField(view);
        if (icon == null) return false;
        if (show && !string.IsNullOrEmpty(hostIcon))
        {
            var sprite = LazySingletonSO<EasySpritesCollection>.Instance?.GetSprite(hostIcon, FallbackIcon);
            if (sprite != null) view.SetSermonIcon(sprite);
        }
        icon.gameObject.SetActive(show);
        if (show)
        {
            CoopSounds.BeginFromOthers();
            try { LazyAudio.PlayAndForget(hostSuccess ? "sermon_success" : "sermon_fail"); }
            finally { CoopSounds.EndFromOthers(); }
        }
        CoopLog.Info($"The host's sermon icon ('{hostIcon}', {(hostSuccess ? "success" : "fail")}) {(show ? "shows over" : "leaves")} our stand-in.");
        return false;
    }

    /// <summary>Kind 0 keeps the host's sermon icon and success; kind 1/2 is the host's sermon
    /// finishing, well or not: shown over our stand-in, or the icon taken away. Not while a
    /// sermon of ours runs.</summary>
    public static void OnHostIcon(string sprite, float success, int kind)
    {
        if (kind == 0) { hostIcon = sprite ?? ""; hostSuccess = success > 0.5f; return; }

        var icon = OwnIcon(); if (icon == null || !icon.gameObject.activeSelf || OwnSermon) return;
        bool ok = kind == 1;

        if (StandIn.ActsAsHost)
        {
            MainGame.PlayerController.View.FinishSermon(ok); // shows and plays the result itself, then ends
            CoopLog.Info("The host's sermon " + (ok ? "went well" : "failed") + ": its icon over our stand-in shows it and goes.");
            return;
        }

        icon.gameObject.SetActive(false);
        CoopLog.Info("The host's sermon ended: took its icon from over our character.");
    }

    /// <summary>A sermon icon still standing when it is out of place here (not ours): off.</summary>
    public static void HideStrayIcon(string why)
    {
        if (CoopSession.Role != CoopRole.Client || OwnSermon) return;
        var icon = OwnIcon();
        if (icon != null && icon.gameObject.activeSelf)
        {
            icon.gameObject.SetActive(false);
            CoopLog.Info($"A sermon icon was still over our character ({why}): took it away.");
        }
    }

    /// <summary>Once a second: an icon over our character with no sermon of ours and no standing
    /// in, seen twice in a row, is taken away.</summary>
    static void CheckStrayIcon()
    {
        if (CoopSession.Role != CoopRole.Client || Time.unscaledTime < nextStrayCheck) return;
        nextStrayCheck = Time.unscaledTime + 1f;

        var icon = OwnIcon();
        if (icon == null || !icon.gameObject.activeSelf || OwnSermon || StandIn.Active)
        { strayChecks = 0; return; }
        if (++strayChecks >= 2)
        {
            strayChecks = 0;
            HideStrayIcon("no sermon of ours, not standing in");
        }
    }

    private static Transform OwnIcon()
    {
        var view = MainGame.PlayerController?.View;
        return view != null ? (SermonContainerField(view)?.transform) : null;
    }

    /// <summary>Sermon messages: on the host, a partner's flags, collection and take requests;
    /// on a partner, the host's word that a box was taken.</summary>
    public static void OnSermons(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte operation);
        if (operation == OpTaken)
        {
            reader.ReadValueSafe(out int coins);
            if (CoopSession.Role == CoopRole.Client)
            {
                LazyAudio.PlayAndForget("coins_sound");
                CoopLog.Info($"Took {coins} from the box in the host's game.");
            }
            return;
        }
        if (CoopSession.Role != CoopRole.Host) return;
        var sender_label = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";

        switch (operation)
        {
            case OpFlags:
            {
                reader.ReadValueSafe(out int count);
                var data = MainGame.PlayerData;
                for (int i = 0; i < count; i++)
                {
                    var flag = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out float value);
                    if (data != null && Array.IndexOf(Flags, flag) >= 0)
                        data.SetRes(flag, value);
                }
                CoopLog.Info($"{sender_label}'s sermon: the week's flags set here (sermon_ready={data?.GetRes("sermon_ready", 0f):0}).");
                break;
            }
            case OpReward:
            {
                var id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int money);
                var box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                if (box == null)
                {
                    CoopLog.Warn($"{sender_label}'s sermon collection: reward box {id} isn't here.");
                    break;
                }
                // Put the money in, and give the box its reward step once.
                box.AddGameRes("money", money);
                bool marked = false;
                foreach (var ev in box.Events)
                    if (ev != null && ev.str == "sermon_reward") { marked = true; break; }
                if (!marked) box.AddInteractionEvent("sermon_reward");
                CoopRunner.Think($"{sender_label}'s sermon collected {money}. It's in the church's box.");
                CoopLog.Info($"{sender_label}'s sermon collection ({money}) put in {box.id}.");
                break;
            }
            case OpTake:
            {
                var id = CoopMessages.ReadString(ref reader);
                var step = CoopMessages.ReadString(ref reader);
                var box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                var current = (box?.Events != null && box.Events.Count > 0) ? box.Events[0] : null;
                if (current == null || current.isFake || current.str != step || Array.IndexOf(RewardSteps, step) < 0)
                {
                    CoopLog.Info($"{sender_label} took the money from {box?.id ?? id}, but its step here is '{current?.str ?? "none"}'; nothing to take.");
                    break;
                }
                int money = box.GetGameResInt("money");
                box.FireInteractionEvent();
                using (var writer = CoopMessages.NewWriter())
                {
                    writer.WriteValueSafe(OpTaken);
                    writer.WriteValueSafe(money);
                    CoopMessages.SendTo("GK2Coop.Sermons", sender, writer, NetworkDelivery.ReliableSequenced);
                }
                CoopLog.Info($"{sender_label} took {money} from {box.id} (ran its '{step}' here).");
                break;
            }
        }
    }

    public static string Describe() =>
        $"active={Active} actors={actors.Count}{(ActorsAround && !Active ? " (walking out)" : "")} sent={Sent}";
}

/// <summary>A sermon started from the prayer window: our sermon's start, marked as the local
/// craft while it is one of ours, with item scripts told about it.</summary>
[HarmonyPatch(typeof(UIPrayWindowData), "StartCraft")]
static class PartnerSermonStart
{
    static void Prefix()
    {
        SermonSync.BeforeStart();
        SermonSync.LocalCraft = SermonSync.Active;
        ItemScripts.Begin("A sermon's start");
    }

    static void Postfix() => SermonSync.AfterStart();

    static void Finalizer()
    {
        SermonSync.LocalCraft = false;
        ItemScripts.End();
    }
}

[HarmonyPatch(typeof(UIPrayWindowData), "OnPrayFinished")]
static class PartnerSermonEnd
{
    static void Prefix() => ItemScripts.Begin("A sermon's end");

    static void Finalizer()
    {
        ItemScripts.End();
        SermonSync.AfterFinish();
    }
}
